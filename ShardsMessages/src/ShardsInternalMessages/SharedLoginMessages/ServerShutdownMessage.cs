/*
 * Protobuf contract with no serialized fields, so its encoded body is empty and only MessageName
 * tells it apart.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsInternalMessages.SharedLoginMessages
{
    [ProtoContract]
    public class ServerShutdownMessage
    {
        public static string MessageName
        {
            get { return "LoginShared.ServerShutdown"; }
        }
    }
}
