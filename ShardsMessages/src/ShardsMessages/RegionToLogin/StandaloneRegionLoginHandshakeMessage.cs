using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToLogin
{
    // This will be sent between a standalone zone server and the login server.
    // This does the same thing as the other RegionLoginHandshakeMessage except it will
    // allow UserRouting to be set up for this messager to route users to this region.
    // A standalone region acts a bit like a mini cluster
    [ProtoContract]
    public class StandaloneRegionLoginHandshakeMessage
    {
        /// <summary>
        /// The first three fields carry the same numbers and meaning as in
        /// RegionLoginHandshakeMessage.
        /// </summary>
        [ProtoMember(1)]
        public string serverAddress; //sends along the server ip address

        [ProtoMember(2)]
        public int port;

        [ProtoMember(3)]
        public string serverAccessCode;

        /// <summary>
        /// serverName and serverDescription below matter only when this is true.
        /// </summary>
        [ProtoMember(4)]
        public bool serverListVisibility; //Will this server appear on the game server list?

        [ProtoMember(5)]
        public string serverName; //if it appears on the game server list, what name will it be given?

        [ProtoMember(6)]
        public string serverDescription; //if it appears on the game server list, what description will it be given?

        /// <summary>
        /// A null or empty value here means this is not a mod server.
        /// </summary>
        [ProtoMember(7)]
        public string modName;  //Is this a mod server?

        [ProtoMember(8)]
        public bool whitelistRequired; //does the user have to be in the region's whitelist to connect?

        /// <summary>
        /// The login server compares this value during its version check, so it must use the format
        /// the login server expects.
        /// </summary>
        [ProtoMember(9)]
        public string serverVersion; //used for version checking

        public static string MessageName
        {
            get { return "Login.StandaloneRegionLoginHandshake"; }
        }
    }

}
