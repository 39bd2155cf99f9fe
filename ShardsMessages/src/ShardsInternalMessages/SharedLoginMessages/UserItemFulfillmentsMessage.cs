/*
 * Protobuf contracts listing a user's item fulfillments, each an ItemFulfillment that pairs a
 * transaction id with an item id. An empty ItemFulfillments array writes nothing and can read back
 * as null.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class ItemFulfillment
    {
        [ProtoMember(1)]
        public string TransactionId;

        [ProtoMember(2)]
        public string ItemId;
      
    }

    [ProtoContract]
    public class UserItemFulfillmentsMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public ItemFulfillment[] ItemFulfillments;

        public static string MessageName
        {
            get { return "LoginShared.UserItemFulfillments"; }
        }
    }
}
