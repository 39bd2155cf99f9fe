/*
 * Protobuf contracts for a timestamped handshake and two shutdown notices; the static MessageName
 * on each type is not serialized and only labels it.
 */
using ProtoBuf;

namespace ShardsMessages.CharDBToClusterControl
{
  [ProtoContract]
  public class CharDBHandshakeMessage
  {
    [ProtoMember(1)]
    public ulong CharDBTimeStamp;

    public static string MessageName
    {
      get { return "ClusterControl.CharDBHandshake"; }
    }
  }

  /// <summary>
  /// No serialized members, so the message body is empty and only its type signals the event.
  /// </summary>
  [ProtoContract]
  public class ShutdownInitiatedMessage 
  {
    public static string MessageName
    {
      get { return "ClusterControl.ShutdownInitiated"; }
    }
  }

  [ProtoContract]
  public class ShutdownCompleteMessage
  {
    [ProtoMember(1)]
    public bool ShouldRestart;

    public static string MessageName
    {
      get { return "ClusterControl.ShutdownComplete"; }
    }
  }
}
