/*
 * Protobuf contract carrying a user id, a property name and a new value. Its fields and tags match
 * AccountPropertyResponseMessage, but its MessageName differs.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class AccountPropertyUpdateMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string Name;

        [ProtoMember(3)]
        public string Value;

        public static string MessageName
        {
            get { return "LoginShared.AccountPropertyUpdate"; }
        }
    }
}
