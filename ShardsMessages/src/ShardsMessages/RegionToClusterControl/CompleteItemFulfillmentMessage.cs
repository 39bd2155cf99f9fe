/*
 * Protobuf contract with the same two fields and tags as the login-side
 * CompleteItemFulfillmentMessage. It differs only in namespace and MessageName.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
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
            get { return "ClusterControl.CompleteItemFulfillmentMessage"; }
        }
    }
}
