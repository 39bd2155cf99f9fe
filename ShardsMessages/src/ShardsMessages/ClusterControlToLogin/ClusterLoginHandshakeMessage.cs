/*
 * Protobuf contracts for a cluster's identity, address, port, access code, listing details and
 * version, plus a message carrying a character database timestamp; each has a static MessageName
 * that is not serialized.
 */
using ProtoBuf;


namespace ShardsMessages.ClusterControlToLogin
{
  [ProtoContract]
  public class ClusterLoginHandshakeMessage
  {
    [ProtoMember(1)]
    public string clusterId;
    [ProtoMember(2)]
    public string clusterAddress;
    /// <summary>
    /// Signed int on the wire; the contract does not restrict it to the port range 0 to 65535.
    /// </summary>
    [ProtoMember(3)]
    public int port;
    [ProtoMember(4)]
    public string clusterAccessCode;
    [ProtoMember(5)]
    public bool serverListVisibility;
    [ProtoMember(6)]
    public string serverName;
    [ProtoMember(7)]
    public string serverDescription;
    [ProtoMember(8)]
    public string modName;
    [ProtoMember(9)]
    public bool whitelistRequired;
    [ProtoMember(10)]
    public string serverVersion;
    public static string MessageName
    {
      get { return "Login.ClusterLoginHandshake"; }
    }
  }

    [ProtoContract]
    public class ClusterCharDBTimestampMessage
    {
        [ProtoMember(1)]
        public ulong charDBTimestamp;

        public static string MessageName
        {
            get { return "Login.ClusterLoginCharDBTimestamp"; }
        }
    }
}
