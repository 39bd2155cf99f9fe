/*
 * Protobuf contract sent from a region to cluster control. It carries a user id, the region
 * address, world and subregion names, a maximum user count, and a server address and port.
 * MessageName is a static field and is not serialized.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
    [ProtoContract]
    public class RegionClusterHandshakeMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string RegionAddress;

        [ProtoMember(3)]
        public string WorldName;

        [ProtoMember(4)]
        public string SubregionName;

        [ProtoMember(5)]
        public int MaxUsers;

        [ProtoMember(6)]
        public string ServerAddress;

        [ProtoMember(7)]
        public int Port;

        public static string MessageName = "ClusterControl.RegionClusterHandshake";
    }
}
