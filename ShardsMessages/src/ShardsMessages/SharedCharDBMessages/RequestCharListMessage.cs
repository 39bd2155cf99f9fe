/*
 * Protobuf contract carrying only the user id whose character list is wanted.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class RequestCharListMessage
    {
        [ProtoMember(1)]
        public string UserId;

        public static string MessageName
        {
            get { return "CharDB.RequestCharList"; }
        }
    }
}
