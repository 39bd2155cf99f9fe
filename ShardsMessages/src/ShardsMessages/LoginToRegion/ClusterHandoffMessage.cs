/*
 * Protobuf contract giving a user id and the address and port of the cluster to hand off to. The
 * port travels as a plain int.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.LoginToRegion
{
    [ProtoContract]
    public class ClusterHandoffMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string ClusterAddress;

        [ProtoMember(3)]
        public int ClusterPort;
      
        public static string MessageName
        {
            get { return "Gameplay.ClusterHandoffMessage"; }
        }
    }
}
