using System;

namespace CoreUtil
{
    public class ShardsException : Exception
    {
        public ShardsException(string _message) : base(_message)
        {
        }
    }

    public static class VersionExtensions
    {
        /// <summary>
        /// Compares only the first _fieldCount fields (major, minor, build, revision); a field
        /// that one version lacks counts as -1, so "1.4" does not equal "1.4.1" on three fields.
        /// </summary>
        public static bool Equals(this Version _version, Version _other, int _fieldCount)
        {
            if (_other == null)
            {
                return false;
            }
            int[] mine = { _version.Major, _version.Minor, _version.Build, _version.Revision };
            int[] theirs = { _other.Major, _other.Minor, _other.Build, _other.Revision };
            for (int i = 0; i < _fieldCount && i < mine.Length; i++)
            {
                if (mine[i] != theirs[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}

