/*
 * Protobuf contract with no serialized fields, so its payload is empty and MessageName alone
 * identifies it.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class BackupRequestMessage
    {
        public static string MessageName
        {
            get { return "CharDB.BackupRequest"; }
        }
    }
}
