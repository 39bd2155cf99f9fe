using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    /// <summary>
    /// HeaderOnly true skips the object data and returns only what listings need.
    /// </summary>
    [ProtoContract]
    public class RetrieveItemFromStorageRequestMessage
    {
        [ProtoMember(1)]
        public string RequestIdentifier;        // request identifier set by the object making the request

        [ProtoMember(2)]
        public ulong RequestObject;             // the object making the request

        [ProtoMember(3)]
        public string StorageKey;               // the account name or other key value that will be used for storage

        [ProtoMember(4)]
        public bool HeaderOnly;                 // get the header only or the full object

        /// <summary>
        /// A value of zero means there is no container, and the object goes to limbo.
        /// </summary>
        [ProtoMember(5)]
        public ulong DestinationContainer;           // destination object identifier - optional, rezzes in a limbo location if zero

        /// <summary>
        /// This location is used together with DestinationContainer.
        /// </summary>
        [ProtoMember(6)]
        public Vec3 DestinationLocation;

        public static string MessageName
        {
            get { return "CharDB.RetrieveItemFromStorage"; }
        }
    }
}
