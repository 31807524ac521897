/*
 * Tests drive the static Settings class through settings.json in the common configuration path.
 * Each test writes that file directly with Write, then calls GetValue or SetValue, and checks both
 * the returned values and, through Read, what was saved. File fields are camelCase while GetValue
 * and SetValue keys are PascalCase. Tests that count on values held in memory call GetValue first,
 * so the file is loaded before they delete or corrupt it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tekla.Warehouse.Common;
using Xunit;

// Settings is static and keeps its values in memory, so no two tests may run at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Tests
{
    /// <summary>
    /// Tests of the settings jobs: the folders, reading and changing a setting.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// settings.json in the common configuration path.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(Settings.GetCommonConfigurationPath(), "settings.json");

        /// <summary>
        /// Writes settings.json as another process would.
        /// </summary>
        private static void Write(int servicePort, int localSitePort, string localSiteContent, string logFile)
        {
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat and lets the first test run on a machine that has no such folder yet.
            Directory.CreateDirectory(Settings.GetCommonConfigurationPath());
            // The anonymous object's property names become the JSON fields servicePort,
            // localSitePort, localSiteContent and logFile, which the tests later index through
            // Read.
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(new { servicePort, localSitePort, localSiteContent, logFile }));
        }

        /// <summary>
        /// Reads settings.json back.
        /// </summary>
        private static JObject Read()
        {
            // This throws on a missing file or invalid JSON, so tests call it only at points where
            // Settings is expected to have rewritten the file.
            return JObject.Parse(File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void PathsLieUnderTheirSystemFolders()
        {
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Settings.GetLocalConfigurationPath());
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), Settings.GetCommonConfigurationPath());
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.GetLocalContentCollectionsPath());
            // The temp path is checked for exact equality, not just as a prefix like the paths
            // above.
            Assert.Equal(Path.Combine(Settings.GetCommonConfigurationPath(), "Temp"), Settings.GetTempPath());
        }

        [Fact]
        public void GetValueRereadsTheFileOnEveryCall()
        {
            Write(9001, 9002, "site.zip", "app.log");
            Assert.Equal(9001, Settings.GetValue("ServicePort"));
            Assert.Equal(9002, Settings.GetValue("LocalSitePort"));
            Assert.Equal("site.zip", Settings.GetValue("LocalSiteContent"));
            Assert.Equal("app.log", Settings.GetValue("LogFile"));

            // Only servicePort changes here, so a cached value would still return 9001 and fail
            // the next assert.
            Write(9003, 9002, "site.zip", "app.log");
            Assert.Equal(9003, Settings.GetValue("ServicePort"));
        }

        [Fact]
        public void SetValueSavesAllFieldsAndKeepsTheStoredOnes()
        {
            // No read first, as in a fresh process: the values no other test uses must survive
            Write(9011, 9012, "stored.zip", "app.log");

            Settings.SetValue("ServicePort", 9000);
            Settings.SetValue("LogFile", "other.log");

            var saved = Read();
            Assert.Equal(9000, (int)saved["servicePort"]);
            Assert.Equal(9012, (int)saved["localSitePort"]);
            Assert.Equal("stored.zip", (string)saved["localSiteContent"]);
            Assert.Equal("other.log", (string)saved["logFile"]);
            Assert.Equal(9000, Settings.GetValue("ServicePort"));
        }

        /// <summary>
        /// Each row puts 0 on one port and 65535 on the other, so both values are shown to be
        /// rejected for both ports.
        /// </summary>
        [Theory]
        [InlineData(0, 65535)]
        [InlineData(65535, 0)]
        public void OutOfRangePortsAndBlankContentAreRepairedAndSaved(int servicePort, int localSitePort)
        {
            // A content value of a single space counts as blank and is expected to become
            // local_site.zip.
            Write(servicePort, localSitePort, " ", "app.log");

            Assert.Equal(8091, Settings.GetValue("ServicePort"));
            Assert.Equal(8092, Settings.GetValue("LocalSitePort"));
            Assert.Equal("local_site.zip", Settings.GetValue("LocalSiteContent"));
            Assert.Equal("app.log", Settings.GetValue("LogFile"));

            // Returning repaired values is not enough; the repairs must also be written back to
            // the file.
            var saved = Read();
            Assert.Equal(8091, (int)saved["servicePort"]);
            Assert.Equal(8092, (int)saved["localSitePort"]);
            Assert.Equal("local_site.zip", (string)saved["localSiteContent"]);
            Assert.Equal("app.log", (string)saved["logFile"]);
        }

        [Fact]
        public void MissingOrCorruptFileIsRewrittenFromMemory()
        {
            Write(9001, 9002, "site.zip", "app.log");
            // This loads the values into memory so that the missing and corrupt files below can be
            // restored from them.
            Settings.GetValue("ServicePort");

            File.Delete(SettingsFile);
            Assert.Equal(9001, Settings.GetValue("ServicePort"));
            Assert.Equal(9001, (int)Read()["servicePort"]);

            File.WriteAllText(SettingsFile, "{ not json");
            Assert.Equal("site.zip", Settings.GetValue("LocalSiteContent"));
            Assert.Equal("site.zip", (string)Read()["localSiteContent"]);
        }

        [Fact]
        public void PortOfTheWrongTypeIsIgnored()
        {
            Write(9001, 9002, "site.zip", "app.log");
            Settings.GetValue("ServicePort");
            // The file text is saved so the test can show that a string given for a port writes
            // nothing.
            var before = File.ReadAllText(SettingsFile);

            Settings.SetValue("ServicePort", "abc");

            Assert.Equal(before, File.ReadAllText(SettingsFile));
            Assert.Equal(9001, Settings.GetValue("ServicePort"));
        }

        [Fact]
        public void UnknownKeyGivesNull()
        {
            Write(9001, 9002, "site.zip", "app.log");
            // An unknown key is expected to return null rather than throw.
            Assert.Null(Settings.GetValue("Unknown"));
        }
    }
}
