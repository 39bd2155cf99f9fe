/*
 * Protobuf contract carrying only a user id. MessageName is a static field, so it stays off the
 * wire.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
    [ProtoContract]
    public class ClientTransferSuccessMessage
    {
        [ProtoMember(1)]
        public string UserId;

        public static string MessageName = "ClusterControl.ClientTransferSuccess";
    }
}
