/*
 * Protobuf contract for a region's login handshake. It carries the server address and port, an
 * access code and a cluster id; all of these are strings except the int port.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToLogin
{
    [ProtoContract]
    public class RegionLoginHandshakeMessage
    {
        [ProtoMember(1)]
        public string serverAddress;

        [ProtoMember(2)]
        public int port;

        [ProtoMember(3)]
        public string serverAccessCode;

        [ProtoMember(4)]
        public string clusterId;

        public static string MessageName
        {
            get { return "Login.RegionLoginHandshake"; }
        }
    }
}
