/*
 * Protobuf contract with no serialized fields; MessageName alone identifies it.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.WebToClusterControl
{
    [ProtoContract]
    public class ClusterStatusMessage
    {
        public static string MessageName
        {
            get { return "ClusterControl.ClusterStatus"; }
        }
    }
}
