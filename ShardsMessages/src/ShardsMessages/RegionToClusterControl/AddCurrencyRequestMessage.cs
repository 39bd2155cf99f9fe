/*
 * Protobuf contract with the same four fields and tags as the login-side
 * AddCurrencyRequestMessage: user id, currency type, amount and transaction id. Only the namespace
 * and MessageName differ.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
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
            get { return "ClusterControl.AddCurrencyRequestMessage"; }
        }
    }
}
