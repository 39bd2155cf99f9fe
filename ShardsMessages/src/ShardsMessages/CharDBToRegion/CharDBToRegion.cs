/*
 * Protobuf contracts for handshake replies, object id blocks, character and storage-item payloads,
 * backup requests, global variable updates and lock grants, and character lists. Each top-level
 * message pairs its ProtoMember fields with a static MessageName, which protobuf skips.
 * GlobalVarRecord has no name and only travels inside GlobalVarUpdateMessage. Tag numbers are the
 * wire identity of each field, so renaming a field is free but renumbering breaks peers built
 * against the old layout.
 */
using CoreUtil;
using ProtoBuf;
using ShardsInternalMessages.SharedLoginMessages;

namespace ShardsMessages.CharDBToRegion
{
  [ProtoContract]
  public class CharDBHandshakeResponse
  {
    public static string MessageName
    {
      get { return "Gameplay.CharDBHandshakeResponse"; }
    }
  }

  /// <summary>
  /// Carries a block as a first id plus a count rather than as a list of ids.
  /// </summary>
  [ProtoContract]
  public class AssignObjectIdsMessage
  {
    [ProtoMember(1)]
    public ulong StartObjectId; 
    [ProtoMember(2)]
    public uint BlockSize;

    public static string MessageName
    {
      get { return "Gameplay.AssignObjectIds"; }
    }
  }

  [ProtoContract]
  public class RetrieveCharacterResponseMessage
  {
    [ProtoMember(1)]
    public string UserId;
    [ProtoMember(2)]
    public ulong CharacterId;
    /// <summary>
    /// Opaque serialized character state; this contract only moves the bytes and does not read
    /// them.
    /// </summary>
    [ProtoMember(3)]
    public byte[] CharacterData;
    [ProtoMember(4)]
    public bool PendingRemap;
    [ProtoMember(5)]
    public int UsedCharacterSlots;

    public static string MessageName
    {
      get { return "Gameplay.RetrieveCharacterResponse"; }
    }
  }

  [ProtoContract]
  public class StartBackupMessage
  {
    [ProtoMember(1)]
    public string BackupTag;
    [ProtoMember(2)]
    public RequestedBackupType BackupType;
    [ProtoMember(3)]
    public bool ShutdownOnComplete;
    [ProtoMember(4)]
    public bool ShouldRestart;

    public static string MessageName
    {
      get { return "Gameplay.StartBackup"; }
    }

    /// <summary>
    /// Serialized by underlying value (Incremental 0, Hourly 1, Daily 2), so reordering or
    /// inserting members changes what existing senders mean.
    /// </summary>
    public enum RequestedBackupType
    {
      Incremental,
      Hourly,
      Daily
    }
  }

  [ProtoContract]
  public class GlobalVarRecord
  {
    [ProtoMember(1)]
    public string RecordName;
    [ProtoMember(2)]
    public byte[] RecordData;
  }

  [ProtoContract]
  public class GlobalVarUpdateMessage
  {
    /// <summary>
    /// Repeated field of nested records, each a name with an opaque byte payload.
    /// </summary>
    [ProtoMember(1)]
    public GlobalVarRecord[] Records;

    public static string MessageName
    {
      get { return "Gameplay.GlobalVarUpdate"; }
    }
  }
        
  [ProtoContract]
  public class GlobalVarLockGrantedMessage
  {
      [ProtoMember(1)]
      public string RecordName;
      [ProtoMember(2)]
      public string TransactionId;

      public static string MessageName
      {
          get { return "Gameplay.GlobalVarLockGranted"; }
      }
  }

    [ProtoContract]
    public class ResponseCharactersForUserID
    {
        /// <summary>
        /// Names and ids go as two separate repeated fields, so any pairing by index rests on
        /// sender and receiver keeping the same order.
        /// </summary>
        [ProtoMember(1)]
        public string[] CharacterNames;
        [ProtoMember(2)]
        public ulong[] CharacterIds;
        [ProtoMember(3)]
        public ulong LuaRequestId;

        public static string MessageName
        {
            get { return "Gameplay.ResponseCharactersForUserID"; }
        }
    }
    [ProtoContract]
    public class SaveItemToStorageResponseMessage
    {
        [ProtoMember(1)]
        public string RequestIdentifier;
        [ProtoMember(2)]
        public ulong RequestObject;
        [ProtoMember(3)]
        public bool Success;

        public static string MessageName
        {
            get { return "Gameplay.SaveItemToStorageResponse"; }
        }
    }
    [ProtoContract]
    public class RetrieveItemFromStorageResponseMessage
    {
        [ProtoMember(1)]
        public string RequestIdentifier;
        [ProtoMember(2)]
        public ulong RequestObject;
        [ProtoMember(3)]
        public string StorageKey;
        [ProtoMember(4)]
        public ulong ObjectId;
        [ProtoMember(5)]
        public byte[] ObjectHeader;
        [ProtoMember(6)]
        public byte[] ObjectData;
        [ProtoMember(7)]
        public ulong DestinationContainer;
        /// <summary>
        /// Vec3 is a CoreUtil type; protobuf-net can only write it if that type is itself a
        /// serializable contract.
        /// </summary>
        [ProtoMember(8)]
        public CoreUtil.ShardEngineMath.Vec3 DestinationLocation;

        public static string MessageName
        {
            get { return "Gameplay.RetrieveItemFromStorageResponse"; }
        }
    }
}
