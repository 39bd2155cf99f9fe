using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    /// <summary>
    /// RequestIdentifier and RequestObject let the reply be routed back to whoever made the
    /// request.
    /// </summary>
    [ProtoContract]
    public class SaveItemToStorageMessage
    {
        [ProtoMember(1)]
        public string RequestIdentifier;        // request identifier set by the object making the request

        [ProtoMember(2)]
        public ulong RequestObject;             // the object making the request

        [ProtoMember(3)]
        public string StorageKey;               // the account name or other key value that will be used for storage

        /// <summary>
        /// Child objects travel within the root's data instead of as separate entries.
        /// </summary>
        [ProtoMember(4)]
        public ulong ObjectId;                  // object identifier - must be the root of an object hierarchy

        [ProtoMember(5)]
        public byte[] ObjectHeader;             // The header data for the object (used for listings)

        [ProtoMember(6)]
        public byte[] ObjectData;               // the Lua persistence table for the contained object


        public static string MessageName
        {
            get { return "CharDB.SaveItemToStorage"; }
        }
    }
}
