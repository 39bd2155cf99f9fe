/*
 * Protobuf contract asking to add an amount of a named currency to a user, keyed by a transaction
 * id. An amount of zero is not written and reads back as zero.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class AddCurrencyRequestMessage
    {
        [ProtoMember(1)]
        public string userId;

        [ProtoMember(2)]
        public string currencyType;

        [ProtoMember(3)]
        public int amount;

        [ProtoMember(4)]
        public string transactionId;

        public static string MessageName
        {
            get { return "Login.AddCurrencyRequestMessage"; }
        }
    }
}
