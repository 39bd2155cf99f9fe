/*
 * Protobuf contracts for cached character headers. Each CachedCharacterHeader links a user id to a
 * player object id and a character name. The update message batches them in an array, which can
 * read back as null when it was sent empty.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class CachedCharacterHeader
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public ulong PlayerObjectId;

        [ProtoMember(3)]
        public string CharacterName;

    }

    [ProtoContract]
    public class CachedCharHeaderUpdateMessage
    {
        [ProtoMember(1)]
        public CachedCharacterHeader[] HeaderUpdates;

        public static string MessageName
        {
            get { return "SharedCharDB.CachedCharHeaderUpdate"; }
        }
    }
}
