/*
 * Protobuf contract carrying a record name, a transaction id, a success flag and the record's
 * bytes. A null or empty RecordData writes nothing, so a receiver can see null.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToCharDB
{
    [ProtoContract]
    public class GlobalVarWriteMessage
    {
        [ProtoMember(1)]
        public string RecordName;

        [ProtoMember(2)]
        public string TransactionId;

        [ProtoMember(3)]
        public bool Success;

        [ProtoMember(4)]
        public byte[] RecordData;

        public static string MessageName
        {
            get { return "CharDB.GlobalVarWriteMessage"; }

        }
    }
}
