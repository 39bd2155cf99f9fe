/*
 * Protobuf contract with the same fields and tags as the login-side AccountPropertyRequestMessage.
 * Only the namespace and MessageName tell the two apart.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
    [ProtoContract]
    public class AccountPropertyRequestMessage
    {
        [ProtoMember(1)]
        public string userId;

        [ProtoMember(2)]
        public string propertyName;
      
        public static string MessageName
        {
            get { return "ClusterControl.AccountPropertyRequest"; }
        }
    }
}
