/*
 * Protobuf contract asking to add an amount of a named fulfillment to a user under a transaction
 * id. Its tags match AddCurrencyRequestMessage, with fulfillmentName in place of currencyType.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class AddItemFulfillmentRequestMessage
    {
        [ProtoMember(1)]
        public string userId;

        [ProtoMember(2)]
        public string fulfillmentName;

        [ProtoMember(3)]
        public int amount;

        [ProtoMember(4)]
        public string transactionId;

        public static string MessageName
        {
            get { return "Login.AddItemFulfillmentRequestMessage"; }
        }
    }
}
