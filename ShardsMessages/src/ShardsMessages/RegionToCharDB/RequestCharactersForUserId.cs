/*
 * Protobuf contract asking for a user's characters. LuaRequestId is a ulong sent along with the
 * user id, and it reads as zero when not set.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class RequestCharactersForUserID
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public ulong LuaRequestId;

        public static string MessageName
        {
            get { return "CharDB.RequestCharactersForUserID"; }
        }
    }
}
