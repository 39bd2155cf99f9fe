/*
 * Protobuf contract with the same three fields and tags as the login-side
 * SetAccountPropertyMessage: user id, property name and property value. Only the namespace and
 * MessageName differ.
 */
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;

namespace ShardsMessages.RegionToClusterControl
{
    // Set an account property on global clusters. 
   
    [ProtoContract]
    public class SetAccountPropertyMessage
    {
        [ProtoMember(1)]
        public string userId;
      
        [ProtoMember(2)]
        public string propertyName;
      
        [ProtoMember(3)]
        public string propertyValue;
      
        public static string MessageName
        {
            get { return "ClusterControl.SetAccountProperty"; }
        }
    }
}
