/*
 * Protobuf contract asking to move a character, given by numeric id and owning user, to another
 * cluster. Its premium and noDelete flags read back as false when absent.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;


namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class InitiateCharacterTransfer
    {
        [ProtoMember(1)]
        public ulong characterID;

        [ProtoMember(2)]
        public string userID;

        [ProtoMember(3)]
        public string toClusterID;

        [ProtoMember(4)]
        public bool premium;

        [ProtoMember(5)]
        public bool noDelete;

        public static string MessageName
        {
            get { return "CharDB.InitiateCharacterTransfer"; }
        }
    }
}
