/*
 * Holds configuration shared by server processes: connection, logging, character creation, listing
 * and flood-protection settings. Static helpers turn parsed cluster config into the nested setting
 * types. When a config section is absent, they fall back to defaults: a single default starting
 * template, or flood protection with zero limits. IsStandaloneRegion is virtual and returns false
 * here, so subclasses can override it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CoreUtil;
using CoreUtil.Logging;
using CoreUtil.ShardEngineMath;
using CoreUtil.XML;
using CoreUtil.XML.ClusterConfig;


namespace ServerShared
{
    //
    // Common configuration settings for all server processes
    //
    public class SettingsCommon
    {
        #region Members
        public static readonly Version c_clientVersion = new Version("1.4.1");
        public static readonly string c_loginServerAddress = "login.gameservice.example:4004";

        public static readonly string c_defaultLogPath = "./logs";

        // connection settings
        public string LoginServerAddress;   //!< address of the login server
        public string ServerAccessCode;     //!< access code to hand to the login server
        public string ServerAddress;        //!< address informs client where to connect for char server 
        public int ListenPort;              //!< port to accept people on
        public int MaxUsers;                //!< maximum number of connections to accept

        public int AllowedCharacterSlots;

        // logging/tracing settings
        public SourceLevels LogLevel;       //!< trace source levels to output trace messages for
        public string LogPath;              //!< path to where log files are output
        public string ClusterId;            //!< what is the overall cluster this server is working under

        // lua settings
        public bool LuaProfilingEnabled;

        //
        // character creation options
        internal static readonly StartingTemplateInfo c_defaultTemplate = new StartingTemplateInfo { TemplateName = "playertemplate_default", DisplayName = "Default", AccessLevel = AccessLevel.Player };
        public StartingTemplateInfo[] StartingTemplates;

        public class StartingTemplateInfo
        {
            public string TemplateName;
            public string DisplayName;
            public AccessLevel AccessLevel;
        }

        public static StartingTemplateInfo[] CreateStartingTemplatesFromConfig(ClusterConfig _config)
        {
            if(_config.StartingTemplate == null || _config.StartingTemplate.Length == 0)
            {
                // With no starting templates configured, the shared static default instance is
                // returned, so every caller receives the same object and a change to it is seen by
                // all.
                return new StartingTemplateInfo[] { c_defaultTemplate };
            }
            else
            {
                // Each config item's Value becomes the template name, and its AccessLevel text
                // must name an AccessLevel member or Enum.Parse throws, aborting the whole
                // conversion.
                return _config.StartingTemplate
                    .Select(item => new StartingTemplateInfo { DisplayName = item.DisplayName, TemplateName = item.Value, AccessLevel = (AccessLevel)Enum.Parse(typeof(AccessLevel), item.AccessLevel) }).ToArray();
            }
        }

        public string ServerName;
        public string ServerDescription;
        public string ContactEmail;
        public Mod Mod;

        public string AccessRestriction;
        public int ProductLevelRestriction;
        public bool AuthenticationEnabled;
        public bool ServerListVisibility;
        public bool WhitelistRequired;

        public bool StatsEnabled;
        #endregion //Members

        public class ClientFloodProtection
        {
            /// <summary>
            /// Zero is the default for both limits and is also what a failed parse leaves behind.
            /// </summary>
            public int MaxEvents = 0;
            public ulong WindowSizeMS = 0;
        }

        public ClientFloodProtection FloodProtection;

        static public ClientFloodProtection CreateClientFloodProtectionFromConfig(ClusterConfig _config)
        {
            var toReturn = new ClientFloodProtection();
            // Only the first ClientFloodProtection entry is read, and any further entries are
            // ignored.
            if (_config.ClientFloodProtection != null && _config.ClientFloodProtection.Length > 0)
            {
                if (_config.ClientFloodProtection[0].MessageMax != null && _config.ClientFloodProtection[0].MessageMax != "")
                {
                    // TryParse writes directly into the field and sets it to 0 on text that is not
                    // a valid int, such as "ten", instead of throwing.
                    int.TryParse(_config.ClientFloodProtection[0].MessageMax, out toReturn.MaxEvents);
                }
                if (_config.ClientFloodProtection[0].WindowSizeMS != null && _config.ClientFloodProtection[0].WindowSizeMS != "")
                {
                    // The window follows the same pattern as a ulong, so negative text such as
                    // "-100" fails to parse and leaves 0.
                    ulong.TryParse(_config.ClientFloodProtection[0].WindowSizeMS, out toReturn.WindowSizeMS);
                }
            }
            return toReturn;
        }

        public virtual bool IsStandaloneRegion { get { return false; } }
    }

}
