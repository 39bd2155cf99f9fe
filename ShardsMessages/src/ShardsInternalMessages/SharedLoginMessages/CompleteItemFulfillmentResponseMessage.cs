/*
 * Protobuf contract echoing a user id and a transaction id together with a Success flag. Tags 1
 * and 2 hold the same ids as in CompleteItemFulfillmentMessage.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class CompleteItemFulfillmentResponseMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string TransactionId;

        [ProtoMember(3)]
        public bool Success;

        public static string MessageName
        {
            get { return "LoginShared.CompleteItemFulfillmentResponse"; }
        }
    }
}
