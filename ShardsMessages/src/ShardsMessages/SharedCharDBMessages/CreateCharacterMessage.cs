/*
 * Protobuf contract asking to create a named character for a user, with an immortal flag. A false
 * IsImmortal is not written and reads back as false.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class CreateCharacterMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string CharacterName;

        [ProtoMember(3)]
        public bool IsImmortal;
      
        public static string MessageName
        {
            get { return "CharDB.CreateCharacter"; }
        }
    }
}
