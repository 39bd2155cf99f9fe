/*
 * Protobuf-serializable records for a character's profile-picture header: a header holds an array
 * of object entries, each with an identifier, hue, scale, variation and color.
 */
using ProtoBuf;

using CoreUtil.ShardEngineMath;

namespace ServerShared
{
    /// <summary>
    /// Captures header data for a character's profile picture.
    /// </summary>

    [ProtoContract]
    public class CharDBCharacterHeaderObjectData
    {
        /// <summary>
        /// Member numbers are the protobuf field tags, so renumbering them breaks reading data
        /// written with the old tags.
        /// </summary>
        [ProtoMember(1)]
        public uint ClientId;
        [ProtoMember(2)]
        public uint Hue;
        [ProtoMember(3)]
        public Vec3 Scale;
        [ProtoMember(4)]
        public string Variation;
        [ProtoMember(5)]
        public uint Color;
        public CharDBCharacterHeaderObjectData() { }
    }

    [ProtoContract]
    public class CharDBCharacterHeaderData
    {
        [ProtoMember(1)]
        public CharDBCharacterHeaderObjectData[] HeaderObjects;
        public CharDBCharacterHeaderData() { }
    }
}
