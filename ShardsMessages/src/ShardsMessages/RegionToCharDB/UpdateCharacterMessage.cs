using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class UpdateCharacterMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public ulong CharacterId;

        /// <summary>
        /// PlayerObjectId differs from CharacterId; it is the in-world object id.
        /// </summary>
        [ProtoMember(3)]
        public ulong PlayerObjectId;

        [ProtoMember(4)]
        public string CurrentRegionAddress;

        /// <summary>
        /// CharacterData and CharacterHeaderData are opaque byte blobs, passed through untouched.
        /// </summary>
        [ProtoMember(5)]
        public byte[] CharacterData;

        [ProtoMember(6)]
        public byte[] CharacterHeaderData;
      
        // when a character is saved as a part of the world state backup, it should generally not
        // update the primary character record. This allows us to differentiate between backups
        // caused by transferring clusters and backups caused by the server going down.
        [ProtoMember(7)]
        public bool WorldSyncBackup; 

        public static string MessageName
        {
            get { return "CharDB.UpdateCharacter"; }
        }
    }
}
