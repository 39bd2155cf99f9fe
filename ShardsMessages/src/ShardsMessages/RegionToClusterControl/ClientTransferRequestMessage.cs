/*
 * Protobuf contract naming a user, a region address and a destination point given as a Vec3.
 * MessageName is a static field and is not serialized.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
    [ProtoContract]
    public class ClientTransferRequestMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string RegionAddress;

        [ProtoMember(3)]
        public Vec3 DestinationLoc;

      
        public static string MessageName = "ClusterControl.ClientTransferRequest";
    }
}
