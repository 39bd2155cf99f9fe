/*
 * Protobuf contract naming one character to delete, by user id and numeric character id.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class DeleteCharacterMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public ulong CharacterId;

        public static string MessageName
        {
            get { return "CharDB.DeleteCharacter"; }
        }
    }
}
