/*
 * Protobuf contract carrying a command string and the name of the shard it targets, both as plain
 * strings.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.WebToClusterControl
{
    [ProtoContract]
    public class ServerCommandMessage
    {
        [ProtoMember(1)]
        public string TargetShard;

        [ProtoMember(2)]
        public string CommandString;

        public static string MessageName
        {
            get { return "ClusterControl.ServerCommand"; }
        }
    }
}
