/*
 * Runs the config factories of SettingsCommon, Mod and CharDBSettings against small ClusterConfig
 * XML fragments. Load wraps each fragment in a root element and writes it to a temp file. Each
 * test pairs a well-formed case with an empty or malformed one and checks how that case is
 * handled: a shared default, zeroed values, null, or an ArgumentException.
 */
using System;
using System.IO;
using CharDB;
using CoreUtil;
using CoreUtil.XML.ClusterConfig;
using ServerShared;
using Xunit;

namespace ShardsServer.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void StartingTemplatesFromConfig()
        {
            // With none configured, every caller gets the one shared default
            var defaults = SettingsCommon.CreateStartingTemplatesFromConfig(Load(""));
            // Assert.Single both checks that there is exactly one default entry and returns it, so
            // Assert.Same can compare it by reference with the entry from a second, separate call.
            Assert.Same(Assert.Single(defaults), SettingsCommon.CreateStartingTemplatesFromConfig(Load(""))[0]);
            Assert.Equal("playertemplate_default", defaults[0].TemplateName);

            // The element text becomes TemplateName, while the DisplayName and AccessLevel
            // attributes fill the other two fields.
            var template = Assert.Single(SettingsCommon.CreateStartingTemplatesFromConfig(Load("<StartingTemplate DisplayName=\"Knight\" AccessLevel=\"CounselorPlus\">knight_template</StartingTemplate>")));
            Assert.Equal(new object[] { "knight_template", "Knight", AccessLevel.CounselorPlus }, new object[] { template.TemplateName, template.DisplayName, template.AccessLevel });

            // The AccessLevel "Admin" makes the whole call throw, rather than the entry being
            // skipped or given a default level.
            Assert.Throws<ArgumentException>(() => SettingsCommon.CreateStartingTemplatesFromConfig(Load("<StartingTemplate AccessLevel=\"Admin\">god_template</StartingTemplate>")));
        }

        [Fact]
        public void ClientFloodProtectionFromConfig()
        {
            var protection = SettingsCommon.CreateClientFloodProtectionFromConfig(Load("<ClientFloodProtection MessageMax=\"50\" WindowSizeMS=\"1000\" />"));
            // The MessageMax attribute feeds MaxEvents as an int, and WindowSizeMS is a ulong,
            // hence 1000UL in the expected values.
            Assert.Equal(new object[] { 50, 1000UL }, new object[] { protection.MaxEvents, protection.WindowSizeMS });

            // Malformed values give 0
            var malformed = SettingsCommon.CreateClientFloodProtectionFromConfig(Load("<ClientFloodProtection MessageMax=\"many\" WindowSizeMS=\"-5\" />"));
            // "-5" counts as malformed because WindowSizeMS is unsigned, so both fields fall back
            // to 0.
            Assert.Equal(new object[] { 0, 0UL }, new object[] { malformed.MaxEvents, malformed.WindowSizeMS });
        }

        [Fact]
        public void ModFromConfig()
        {
            // A config with no Mod element yields null, not an empty Mod.
            Assert.Null(Mod.CreateFromConfig(Load("")));

            var mod = Mod.CreateFromConfig(Load("<Mod Name=\"Islands\"><ClientBundle Type=\"Scene\" Name=\"isle\">bundles/isle</ClientBundle></Mod>"));
            var bundle = Assert.Single(mod.Bundles);
            Assert.Equal(new object[] { "Islands", ModType.Scene, "isle", "bundles/isle" }, new object[] { mod.Name, bundle.Type, bundle.Name, bundle.Path });

            // A ClientBundle Type outside the accepted values, here "Music" where "Scene" works,
            // throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Mod.CreateFromConfig(Load("<Mod Name=\"Islands\"><ClientBundle Type=\"Music\">bundles/music</ClientBundle></Mod>")));
        }

        [Fact]
        public void CharDBSettingsFromConfig()
        {
            Assert.Equal(10, CharDBSettings.CreateFromConfig(Load("<BackupFrequency>10</BackupFrequency>")).BackupFrequencyMins);

            // Edit mode turns scheduled backups off
            var settings = CharDBSettings.CreateFromConfig(Load("<ServerIndex>2</ServerIndex><BackupFrequency>10</BackupFrequency><EditMode>true</EditMode>"));
            // ServerIndex 2 produces ListenPort 3052. BackupFrequency is still given as 10 but
            // reads back as 0 once EditMode is true.
            Assert.Equal(new[] { 3052, 0 }, new[] { settings.ListenPort, settings.BackupFrequencyMins });
        }

        /// <summary>
        /// ClusterConfig.Load takes a file path, so each fragment goes into its own new temp file
        /// inside a ClusterConfig root element.
        /// </summary>
        private static ClusterConfig Load(string _settings)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<ClusterConfig>" + _settings + "</ClusterConfig>");
            return ClusterConfig.Load(path);
        }
    }
}
