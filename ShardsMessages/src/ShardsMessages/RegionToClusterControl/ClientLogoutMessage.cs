/*
 * Protobuf contract carrying only a user id. MessageName here is a static field, which
 * protobuf-net does not serialize.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
    [ProtoContract]
    public class ClientLogoutMessage
    {
        [ProtoMember(1)]
        public string UserId;


        public static string MessageName = "ClusterControl.ClientLogout";
    }
}
