using System.Collections.Generic;
using CoreUtil;
using CoreUtil.ShardEngineMath;
using CoreUtil.GeneralCollections;
using ProtoBuf;
using ShardsMessages.RegionToRegion;

namespace ShardsMessages.RegionToClusterControl
{
    /// <summary>
    /// RegionMessageName is sent alongside Message, and the receiver routes on it.
    /// </summary>
    [ProtoContract]
    public class SendRegionToRegionMessage
    {
        // List of regions UUIDs to which to send the message.
        // If this is left blank the messag will be sent to all
        // other regions
        [ProtoMember(1)]
        public string[] TargetRegions;

        [ProtoMember(2)]
        public string RegionMessageName;
        
        /// <summary>
        /// This is serialized polymorphically through the base type's ProtoInclude tags.
        /// </summary>
        [ProtoMember(3)]
        public RegionToRegionMessage Message;


        public static string MessageName = "ClusterControl.RegionToRegionMessage";
    }
}
