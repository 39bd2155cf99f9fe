/*
 * Protobuf contract with no serialized fields; its encoded body is empty.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class RequestObjectIdBlockMessage
    {
        public static string MessageName
        {
            get { return "CharDB.RequestObjectIdBlock"; }
        }
    }
}
