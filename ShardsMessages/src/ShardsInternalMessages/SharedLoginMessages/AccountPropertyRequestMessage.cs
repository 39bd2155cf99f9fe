/*
 * Protobuf contract naming one user and one account property to look up. MessageName is static and
 * has no ProtoMember, so it is never written to the wire.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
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
            get { return "Login.AccountPropertyRequest"; }
        }
    }
}
