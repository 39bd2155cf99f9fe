/*
 * Protobuf contract giving a new name for a character identified by user id and character id. Name
 * takes tag 1, ahead of both ids.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class UpdateCharacterNameMessage
    {
        [ProtoMember(1)]
        public string Name;

        [ProtoMember(2)]
        public string UserId;

        [ProtoMember(3)]
        public ulong CharacterId;
      
        public static string MessageName
        {
            get { return "CharDB.UpdateCharacterName"; }
        }
    }
}
