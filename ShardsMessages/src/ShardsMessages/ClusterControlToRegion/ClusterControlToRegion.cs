/*
 * Protobuf contracts for server commands, region status broadcasts, the handshake reply, client
 * transfers with their replies, logouts and ban lists. RegionStatus carries no name and is
 * embedded singly in the status update and as an array in the handshake reply. TransferData is a
 * polymorphic base: ProtoInclude lets one ClientTransferMessage field hold any of four subtypes,
 * each adding its own destination details, and protobuf-net restores the concrete subtype on read.
 */
using ProtoBuf;
using CoreUtil;
using System;
using ShardsInternalMessages.SharedLoginMessages;
using ShardsMessages.ClusterControlToWeb;

namespace ShardsMessages.ClusterControlToRegion
{
    [ProtoContract]
    public class ServerCommandMessage
    {
        [ProtoMember(1)]
        public string CommandString;

        public static string MessageName
        {
            get { return "Gameplay.ServerCommand"; }
        }
    }


  [ProtoContract]
  public class RegionStatus
  {
    [ProtoMember(1)]
    public string RegionAddress;
    [ProtoMember(2)]
    public string WorldName;
    [ProtoMember(3)]
    public string SubregionName;
    [ProtoMember(4)]
    public bool IsActive;
  }

  [ProtoContract]
  public class ClusterRegionStatusUpdateMessage
  {
    [ProtoMember(1)]
    public RegionStatus RegionStatusUpdate;

    public static string MessageName
    {
      get { return "Gameplay.ClusterRegionStatusUpdate"; }
    }
  }


  [ProtoContract]
  public class RegionClusterHandshakeResponseMessage
  {
    [ProtoMember(1)]
    public bool Success;

    [ProtoMember(2)]
    public string Reason;

    [ProtoMember(3)]
    public RegionStatus[] RegionStatusUpdates;

    /// <summary>
    /// DateTime goes through protobuf-net's own DateTime encoding rather than a plain protobuf
    /// scalar, so peers must use a compatible serializer.
    /// </summary>
    [ProtoMember(4)]
    public DateTime ServerStartTime;

    [ProtoMember(5)]
    public ulong CharDBTimeStamp;

    public static string MessageName
    {
      get { return "Gameplay.RegionClusterHandshakeResponse"; }
    }
  }

    /// <summary>
    /// Tags 1 to 4 here identify the subtypes and share one number space with this type's own
    /// fields, so the base members must avoid them and start at 5; a new subtype needs a tag unused
    /// by either.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(1, typeof(TransferStoredPositionData))]
    [ProtoInclude(2, typeof(TransferCreateData))]
    [ProtoInclude(3, typeof(TransferDestinationNameData))]
    [ProtoInclude(4, typeof(TransferDestinationLocData))]
    public class TransferData
    {
        [ProtoMember(5)]
        public ulong CharacterId;
        [ProtoMember(6)]
        public string CharacterName;
        [ProtoMember(7)]
        public AccessLevel CharacterAccessLevel;
        [ProtoMember(8)]
        public bool IsConnect;
    }

    /// <summary>
    /// Adds no fields; the subtype tag alone tells the receiver which transfer kind was sent.
    /// </summary>
    [ProtoContract]
    public class TransferStoredPositionData : TransferData
    {
    }

    [ProtoContract]
    public class TransferCreateData : TransferData
    {
        [ProtoMember(20)]
        public string TemplateName;
    }

    [ProtoContract]
    public class TransferDestinationNameData : TransferData
    {
        [ProtoMember(30)]
        public string DestinationName;
    }

    [ProtoContract]
    public class TransferDestinationLocData : TransferData
    {
        [ProtoMember(40)]
        public CoreUtil.ShardEngineMath.Vec3 DestinationLoc;
    }

    [ProtoContract]
    public class ClientTransferMessage
    {
    [ProtoMember(1)]
    public string UserId;
    [ProtoMember(2)]
    public string UserName;
    [ProtoMember(3)]
    public AccessLevel GlobalAccessLevel;
    [ProtoMember(4)]
    public AccountPropEntry[] PropEntries;
    /// <summary>
    /// Declared as the base type; the serialized subtype tag decides which derived class is built
    /// on read, and a null value omits the field.
    /// </summary>
    [ProtoMember(5)]
    public TransferData TransferData;

    public static string MessageName
    {
      get { return "Gameplay.ClientTransfer"; }
    }
  }

  [ProtoContract]
  public class TransferRequestResponseMessage
  {
    [ProtoMember(1)]
    public string UserId;
    [ProtoMember(2)]
    public bool Success;
    [ProtoMember(3)]
    public string Reason;
    [ProtoMember(4)]
    public string ServerAddress;
    [ProtoMember(5)]
    public string RegionAddress;

    public static string MessageName
    {
      get { return "Gameplay.TransferRequestResponse"; }
    }
  }

    [ProtoContract]
    public class LogoutUserMessage
    {
        [ProtoMember(1)]
        public string UserId;
        [ProtoMember(2)]
        public string Reason;

        public static string MessageName
        {
            get { return "Gameplay.LogoutUserMessage"; }
        }
    }

    [ProtoContract]
    public class BanListDetailsMessage
    {
        [ProtoMember(1)]
        public string[] UserIds;
        /// <summary>
        /// UserIds, BanLengths and IPs are three independent repeated fields; matching entries by
        /// index is left to both ends.
        /// </summary>
        [ProtoMember(2)]
        public DateTime[] BanLengths;
        [ProtoMember(3)]
        public string[] IPs;
        [ProtoMember(4)]
        public ulong LuaRequestID;

        public static string MessageName
        {
            get { return "Gameplay.BanListDetailsMessage"; }
        }
    }
}
