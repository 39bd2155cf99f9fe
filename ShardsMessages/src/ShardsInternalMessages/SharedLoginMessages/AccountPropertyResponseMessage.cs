/*
 * Protobuf contract returning one account property of a user as a name and a value. A null string
 * field is not written, so it arrives as null.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class AccountPropertyResponseMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string Name;

        [ProtoMember(3)]
        public string Value;

        public static string MessageName
        {
            get { return "LoginShared.AccountPropertyResponse"; }
        }
    }
}
