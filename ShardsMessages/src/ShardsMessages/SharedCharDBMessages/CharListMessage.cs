/*
 * Protobuf contracts for a user's character list. Each CharacterHeader gives a character's id,
 * name, immortal flag, region address and raw header bytes, and CharListMessage pairs a user id
 * with an array of them. An empty Characters array is not written, so it can arrive as null.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class CharacterHeader
    {
        [ProtoMember(1)]
        public ulong CharacterId;

        [ProtoMember(2)]
        public string CharacterName;

        [ProtoMember(3)]
        public bool IsImmortal;

        [ProtoMember(4)]
        public string RegionAddress;

        [ProtoMember(5)]
        public byte[] CharacterHeaderData;
    }

    [ProtoContract]
    public class CharListMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public CharacterHeader[] Characters;
      
        public static string MessageName
        {
            get { return "SharedCharDB.CharList"; }
        }
    }
}
