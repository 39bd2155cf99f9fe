/*
 * Protobuf contract setting one account property of a user to a value. Its three string fields use
 * tags 1 to 3, in the order id, name, value.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class SetAccountPropertyMessage
    {
        [ProtoMember(1)]
        public string userId;

        [ProtoMember(2)]
        public string propertyName;

        [ProtoMember(3)]
        public string propertyValue;

        public static string MessageName
        {
            get { return "Login.SetAccountProperty"; }
        }
    }
}
