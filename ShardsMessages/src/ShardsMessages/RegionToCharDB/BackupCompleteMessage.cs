/*
 * Protobuf contract reporting that a backup under a given tag finished for a named region.
 * BackupRequestMessage in the same namespace carries no fields.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class BackupCompleteMessage
    {
        [ProtoMember(1)]
        public string BackupTag;

        [ProtoMember(2)]
        public string RegionName;

        public static string MessageName
        {
            get { return "CharDB.BackupComplete"; }

        }

    }
}
