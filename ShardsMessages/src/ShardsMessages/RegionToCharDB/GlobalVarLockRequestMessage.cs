/*
 * Protobuf contract asking to lock a named global variable record under a transaction id.
 * GlobalVarWriteMessage reuses tags 1 and 2 for the same two fields.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class GlobalVarLockRequestMessage
    {
        [ProtoMember(1)]
        public string RecordName;

        [ProtoMember(2)]
        public string TransactionId;

        public static string MessageName
        {
            get { return "CharDB.GlobalVarLockRequest"; }

        }

    }
}
