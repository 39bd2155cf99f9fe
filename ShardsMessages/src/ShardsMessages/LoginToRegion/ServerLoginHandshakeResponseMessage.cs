using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.LoginToRegion
{
    /// <summary>
    /// Reason is meaningful only when Success is false.
    /// </summary>
    [ProtoContract]
    public class ServerLoginHandshakeResponseMessage
    {
        [ProtoMember(1)]
        public bool Success;

        [ProtoMember(2)]
        public string Reason; //the string we should send back to the login server for logging reasons in the case of a failure

        public static string MessageName
        {
            get { return "Gameplay.ServerLoginHandshakeResponse"; }
        }
    }
}
