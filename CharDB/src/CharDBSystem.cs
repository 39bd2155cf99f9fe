/*
 * Plain data carriers passed between the character database's storage layer and its callers:
 * character headers, creation entries, full character records and item storage results.
 * CharacterRecord uses signed long ids, matching the SQLite row type it is copied to and from,
 * while the header and create entry use ulong.
 */
using CoreUtil;
using MessageCore;
using ShardsInternalMessages;
using CharDB.SQLite;
using CoreUtil.XML.ClusterConfig;


namespace CharDB
{
    public class CharacterHeader
    {
        public ulong CharacterId;
        public ulong PlayerObjectId;
        public string CharacterName;
        public bool IsImmortal;
        public string RegionAddress;
        public byte[] CharacterHeaderData;
    }

    public class CharCreateEntry
    {
        public string UserId;
        public ulong CharacterId;
        public ulong PlayerObjectId;
        public string CharacterName;
        public bool IsImmortal;

        /// <summary>
        /// PlayerObjectId is not a constructor argument and stays 0 until assigned; the SQLite
        /// store writes whatever value it holds when creating a record from this entry.
        /// </summary>
        public CharCreateEntry(string _userId, ulong _characterId, string _characterName, bool _isImmortal)
        {
            UserId = _userId;
            CharacterId = _characterId;
            CharacterName = _characterName;
            IsImmortal = _isImmortal;
        }
    }

    public class CharacterRecord
    {
        public long CharacterId { get; set; }
        public string UserId { get; set; }
        public string CharacterName { get; set; }
        public string RegionAddress { get; set; }
        public bool IsImmortal { get; set; }

        public long PlayerObjectId { get; set; }
        public byte[] CharacterData { get; set; }
        public byte[] CharacterHeaderData { get; set; }
    }

    public class ItemStorageResult
    {
        public byte[] Header;
        public byte[] Data;
        public ulong ObjectId;
    }

}//end namespace
