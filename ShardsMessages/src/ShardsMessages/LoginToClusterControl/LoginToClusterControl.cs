/*
 * Protobuf contracts for a handshake reply with success flag and reason, and for details linking a
 * user and cluster to a server address; MessageName is static and not serialized.
 */
using ProtoBuf;


namespace ShardsMessages.LoginToClusterControl
{
  [ProtoContract]
  public class ClusterLoginHandshakeResponseMessage
  {
    [ProtoMember(1)]
    public bool Success;

    [ProtoMember(2)]
    public string Reason;

    public static string MessageName
    {
      get { return "ClusterControl.ClusterLoginHandshakeResponse"; }
    }
  }


  [ProtoContract]
  public class RegionDetailsMessage
  {
    [ProtoMember(1)]
    public string UserId;
    [ProtoMember(2)]
    public string ClusterId;
    [ProtoMember(3)]
    public string ServerAddress;

    public static string MessageName
    {
      get { return "ClusterControl.RegionDetails"; }
    }
  }
}
