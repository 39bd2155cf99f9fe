/*
 * Defines the polymorphic payload for region-to-region traffic. ProtoInclude tags 1 and 2 on the
 * base pick GlobalObjectMessage or RemoteObjectMessage, so a field typed as the base round-trips
 * its concrete subtype. Each subtype's own tags sit in a nested sub-message, so they do not clash
 * with the base's include tags.
 */
using System;
using CoreUtil;
using CoreUtil.ShardEngineMath;
using ProtoBuf;

namespace ShardsMessages.RegionToRegion
{
    // base class for region-to-region messages
    // only for organization purposes
    [ProtoContract]
    [ProtoInclude(1, typeof(GlobalObjectMessage))]
    [ProtoInclude(2, typeof(RemoteObjectMessage))]
    public class RegionToRegionMessage
    {

    }

    [ProtoContract]
    public class GlobalObjectMessage : RegionToRegionMessage
    {
        [ProtoMember(1)]
        public ulong TargetObject;
        [ProtoMember(2)]
        public string Message;
        [ProtoMember(3)]
        public byte[] MessageArgs;

        public static string MessageName = "Gameplay.GlobalObjectMessage";
    }

    [ProtoContract]
    public class RemoteObjectMessage : RegionToRegionMessage
    {
        [ProtoMember(1)]
        public Vec3 Location;

        [ProtoMember(2)]
        public float Range;

        [ProtoMember(3)]
        public string Message;

        [ProtoMember(4)]
        public byte[] MessageArgs;

        public static string MessageName = "Gameplay.RemoteObjectMessage";
    }
}
