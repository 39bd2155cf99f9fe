/*
 * Holds a protobuf-serializable vector of three floats and conversions between DateTime and whole
 * Unix seconds.
 */
using System;
using ProtoBuf;

namespace CoreUtil.ShardEngineMath
{
    [ProtoContract]
    public class Vec3
    {
        [ProtoMember(1)]
        public float X;
        [ProtoMember(2)]
        public float Y;
        [ProtoMember(3)]
        public float Z;
    }

    public static class DateTimeHelpers
    {
        static readonly DateTime c_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Whole seconds since the Unix epoch, in UTC.
        /// </summary>
        public static long ToUnixTime(DateTime _time)
        {
            // The value is converted to UTC first, and the cast truncates toward zero. Example:
            // 1.9 s after the epoch gives 1, and 1.9 s before it gives -1.
            return (long)(_time.ToUniversalTime() - c_epoch).TotalSeconds;
        }

        public static DateTime FromUnixTime(long _unixTime)
        {
            return c_epoch.AddSeconds(_unixTime);
        }
    }
}
