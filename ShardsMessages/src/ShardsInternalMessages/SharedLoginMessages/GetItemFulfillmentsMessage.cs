/*
 * Protobuf contract holding only a user id. MessageName is the only other member, and it is not
 * serialized.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class GetItemFulfillmentsMessage
    {
        [ProtoMember(1)]
        public string userId;

        public static string MessageName
        {
            get { return "Login.GetItemFulfillments"; }
        }
    }
}
