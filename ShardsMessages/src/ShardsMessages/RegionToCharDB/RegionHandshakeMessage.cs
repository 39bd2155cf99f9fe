/*
 * Protobuf contract carrying only the sending region's address, as a string.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class RegionHandshakeMessage
    {
        [ProtoMember(1)]
        public string RegionAddress;

        public static string MessageName
        {
            get { return "CharDB.RegionHandshake"; }
        }
    }
}
