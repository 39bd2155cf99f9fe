/*
 * Protobuf contract naming one character by user id and numeric character id. A CharacterId of
 * zero is not written and reads back as zero.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class RetrieveCharacterMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public ulong CharacterId;
      
        public static string MessageName
        {
            get { return "CharDB.RetrieveCharacter"; }
        }
    }
}
