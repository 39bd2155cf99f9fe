/*
 * Protobuf contract pairing a user id with a numeric character id. The id is a ulong and is
 * encoded as an unsigned varint.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.SharedCharDBMessages
{
    [ProtoContract]
    public class CreateCharacterResponseMessage
    {
        [ProtoMember(1)]
        public string UserId;
      
        [ProtoMember(2)]
        public ulong CharacterId;
      
        public static string MessageName
        {
            get { return "SharedCharDB.CreateCharacterResponse"; }
        }
    }
}
