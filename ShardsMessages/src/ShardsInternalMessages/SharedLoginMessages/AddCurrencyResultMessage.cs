/*
 * Protobuf contract reporting the outcome of a currency add by transaction id. Success defaults to
 * false, so a message without that field reads as a failure.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class AddCurrencyResultMessage
    {
        [ProtoMember(1)]
        public string TransactionId;

        [ProtoMember(2)]
        public bool Success;

        [ProtoMember(3)]
        public string ErrorMessage;

        public static string MessageName
        {
            get { return "LoginShared.AddCurrencyResult"; }
        }
    }
}
