/*
 * Protobuf contract with the same single field as the login-side GetItemFulfillmentsMessage. It
 * differs only in namespace and MessageName.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
    [ProtoContract]
    public class GetItemFulfillmentsMessage
    {
        [ProtoMember(1)]
        public string userId;

        public static string MessageName
        {
            get { return "ClusterControl.GetItemFulfillmentsMessage"; }
        }
    }
}
