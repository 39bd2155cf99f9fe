/*
 * Protobuf contract reporting whether the server runs, its player count and maximum, with a
 * static, unserialized MessageName.
 */
using ProtoBuf;


namespace ShardsMessages.ClusterControlToWeb
{
  [ProtoContract]
  public class ClusterStatusResponseMessage
  {
    [ProtoMember(1)]
    public bool ServerRunning;
    [ProtoMember(2)]
    public int PlayerCount;
    [ProtoMember(3)]
    public int MaxPlayers;

    public static string MessageName
    {
      get { return "ClusterControlResponse.ClusterStatusResponse"; }
    }
  }
}
