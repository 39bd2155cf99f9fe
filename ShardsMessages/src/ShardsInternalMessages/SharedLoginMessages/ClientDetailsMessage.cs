using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    /// <summary>
    /// This is one name/value pair; a repeated Name within one array is not rejected by the
    /// contract itself.
    /// </summary>
    [ProtoContract]
    public class AccountPropEntry
    {
        [ProtoMember(1)]
        public string Name;

        [ProtoMember(2)]
        public string Value;
    }

    // Client details messages are used as part of the login process to set up the client
    // information within the user tracking module. Any data that needs to be available to
    // a client inside a cluster should be set in the client details message
    [ProtoContract]
    public class ClientDetailsMessage
    {
        [ProtoMember(1)]
        public string UserId;

        [ProtoMember(2)]
        public string UserName;

        [ProtoMember(3)]
        public string GlobalAccessLevel;

        /// <summary>
        /// protobuf-net writes nothing for a null or empty array, so a receiver may see null rather
        /// than an empty array.
        /// </summary>
        [ProtoMember(4)]
        public AccountPropEntry[] PropEntries;

        /// <summary>
        /// The "LoginShared" prefix differs from the "Login" prefix used by the request messages.
        /// </summary>
        public static string MessageName
        {
            get { return "LoginShared.ClientDetails"; }
        }
    }
}
