/*
 * Protobuf contract naming a user and the transaction id of one item fulfillment.
 * CompleteItemFulfillmentResponseMessage carries the same two ids under the same tags, plus a
 * Success flag.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class CompleteItemFulfillmentMessage
    {
        [ProtoMember(1)]
        public string userId;

        [ProtoMember(2)]
        public string transactionId;

        public static string MessageName
        {
            get { return "Login.CompleteItemFulfillment"; }
        }
    }
}
