/*
 * Protobuf contract requesting a shutdown of a given kind, with a flag for whether to restart.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class ShutdownRequestMessage
    {
        /// <summary>
        /// The implicit values are Partial 0 and Complete 1. protobuf-net sends the number, so
        /// reordering the members changes their meaning, and an absent field reads as Partial.
        /// </summary>
        public enum ShutdownType
        {
            Partial,
            Complete
        }

        [ProtoMember(1)]
        public ShutdownType RequestType;

        [ProtoMember(2)]
        public bool ShouldRestart;

        public static string MessageName
        {
            get { return "CharDB.ShutdownRequest"; }
        }
    }
}
