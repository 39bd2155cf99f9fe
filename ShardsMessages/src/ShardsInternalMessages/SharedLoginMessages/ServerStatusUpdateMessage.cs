/*
 * Protobuf contract reporting a server's load: the current player count, free slots, a string of
 * current maps, whether users are accepted, and the average frame time in seconds as a float.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class ServerStatusUpdateMessage
    {
        [ProtoMember(1)]
        public int curPlayers;

        [ProtoMember(2)]
        public int availableSlots;

        [ProtoMember(3)]
        public string curMaps;

        [ProtoMember(4)]
        public bool acceptingUsers;

        [ProtoMember(5)]
        public float avgFrameTimeSecs;

        public static string MessageName
        {
            get { return "Login.ServerStatusUpdate"; }
        }
    }
}
