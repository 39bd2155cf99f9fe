using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CoreUtil
{
    /// <summary>
    /// Access levels in rising order, so they can be compared as numbers.
    /// </summary>
    public enum AccessLevel
    {
        Player,
        CounselorPlus,
        CSR,
    }

    public class AccessEntry
    {
        public string UserName;
        public AccessLevel UserAccessLevel;
        // True for entries read from the access list file, false for those built at login
        public bool IsListEntry;

        public AccessEntry(string _userName, AccessLevel _userAccessLevel, bool _isListEntry)
        {
            UserName = _userName;
            UserAccessLevel = _userAccessLevel;
            IsListEntry = _isListEntry;
        }
    }

    /// <summary>
    /// Holds the access list read from an XML file of the form
    /// &lt;AccessList&gt;&lt;Entry UserId="..." UserName="..." AccessLevel="CSR" /&gt;&lt;/AccessList&gt;.
    /// </summary>
    public static class AccessListManager
    {
        static Dictionary<string, AccessEntry> entries = new Dictionary<string, AccessEntry>();

        public static void Load(string _fileName)
        {
            // An unknown AccessLevel makes Enum.Parse throw, so a bad file is not half loaded
            var loaded = XDocument.Load(_fileName).Root.Elements("Entry").ToDictionary(
                item => (string)item.Attribute("UserId"),
                item => new AccessEntry((string)item.Attribute("UserName"), (AccessLevel)Enum.Parse(typeof(AccessLevel), (string)item.Attribute("AccessLevel")), true));

            lock (entries)
            {
                entries = loaded;
            }
        }

        /// <summary>
        /// Returns the listed entry for the user, or null when the user is not listed.
        /// </summary>
        public static AccessEntry GetEntry(string _userId)
        {
            AccessEntry entry = null;
            lock (entries)
            {
                if (_userId != null)
                {
                    entries.TryGetValue(_userId, out entry);
                }
            }
            return entry;
        }
    }
}
