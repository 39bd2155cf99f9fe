/*
 * Protobuf contract echoing the user id and character id of a delete, with a Success flag. An
 * absent flag reads back as false.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class DeleteCharacterResponseMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public ulong CharacterId;
      
        [ProtoMember(3)]
        public bool Success;
      
        public static string MessageName
        {
            get { return "SharedCharDB.DeleteCharacterResponse"; }
        }
    }
}
