/*
 * Calls CheckVersion directly against the stub server, with the registry key and cached tool list
 * reset before each test. It checks the returned ReturnCode, the versions, patch and relevant
 * tools the updater keeps, and the values it saves in the registry. The tests cover the check at
 * the tool's start and from its toolbar, the fallback to the cached tool list, and one case for
 * each failure code.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MelleRix.Tests
{
    [Collection("stub server")]
    public class VersionCheckTests
    {
        private readonly StubServer m_server;

        public VersionCheckTests(StubServer server)
        {
            m_server = server;
            m_server.Reset("SampleTool");
            m_server.Reset("ViewerTool");
        }

        [Fact]
        public void FindsTheNewerVersionItsPatchAndTheRelevantToolsAndRecordsTheCheck()
        {
            OnlineUpdater updater = new OnlineUpdater();

            Assert.Equal(ReturnCode.scanVerNum_OKOlder, m_server.Check(updater, "SampleTool", "2.0.0", 0));

            Assert.Equal("SampleTool", updater.ToolName);
            // Versions are packed 16 bits per part, highest part first, so 2.1.0 is 2<<48 | 1<<32.
            Assert.Equal(2UL << 48 | 1UL << 32, updater.LatestVersion.lLatestVersion);
            Assert.Equal(m_server.BaseUrl + "/files/SampleTool.zip", updater.LatestVersion.csDownloadURL);
            Assert.Equal("SampleTool 2.1.0 Patch", updater.LatestPatch.csSWToolName);
            // The patch is 2.1.0 with 1002 in the lowest part, which is the version "2.1.0.1002"
            // in the theory below.
            Assert.Equal((2UL << 48 | 1UL << 32) + 1002, updater.LatestPatch.lLatestVersion);
            Assert.Equal(2, updater.RelativeTools.Count);
            VersionInfo helper = (VersionInfo)updater.RelativeTools[0];
            Assert.Equal("HelperTool 1.5.0 Patch", helper.csSWToolName);
            Assert.Equal(m_server.BaseUrl + "/download/HelperToolPatch.html", helper.csFileURL);
            Assert.Equal("ViewerTool", ((VersionInfo)updater.RelativeTools[1]).csSWToolName);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Solbenia\\OnlineUpdate\\SampleTool"))
            {
                // The last check is saved as the day in yyyyMMdd followed by "_1", and CheckPeriod
                // starts at 7 days.
                Assert.Equal(DateTime.Now.ToString("yyyyMMdd") + "_1", key.GetValue("Checked"));
                Assert.Equal(7, key.GetValue("CheckPeriod"));
            }
        }

        [Fact]
        public void UpToDateWithoutPatch()
        {
            OnlineUpdater updater = new OnlineUpdater();

            Assert.Equal(ReturnCode.scanVerNum_OKNewer, m_server.Check(updater, "ViewerTool", "3.0.0", 0));
            // Without a patch, LatestPatch keeps version 0.
            Assert.Equal(0UL, updater.LatestPatch.lLatestVersion);
            Assert.Empty(updater.RelativeTools);
        }

        [Theory]
        [InlineData("2.1.0", ReturnCode.scanVerNum_OKOlder)]        // the patch of the current version is newer
        [InlineData("2.1.0.1002", ReturnCode.scanVerNum_OKNewer)]   // the latest patch is installed
        [InlineData("2.1.0.1", ReturnCode.scanVerNum_OKNewer)]      // a build of the latest version
        public void ComparesTheCurrentVersionWithTheLatestPatch(string current, ReturnCode expected)
        {
            Assert.Equal(expected, m_server.Check(new OnlineUpdater(), "SampleTool", current, 0));
        }

        [Fact]
        public void AtTheToolsStartChecksOnlyWhenThePeriodSays()
        {
            Assert.Equal(ReturnCode.scanVerNum_OKOlder, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 1));
            // A second start check on the same day is skipped.
            Assert.Equal(ReturnCode.needNotCheck, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 1));
            // The toolbar check, startup 0, runs whatever the period says.
            Assert.Equal(ReturnCode.scanVerNum_OKOlder, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 0));

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Solbenia\\OnlineUpdate\\SampleTool", true))
            {
                // Backdating the last check by the 7-day period makes the next start check run
                // again.
                key.SetValue("Checked", DateTime.Now.AddDays(-7).ToString("yyyyMMdd") + "_1");
            }
            Assert.Equal(ReturnCode.scanVerNum_OKOlder, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 1));
        }

        [Fact]
        public void UsesTheCachedToolListWhenTheDownloadFails()
        {
            // This successful check stores the tool list in the cache.
            Assert.Equal(ReturnCode.scanVerNum_OKOlder, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 0));

            // With the list gone from the server, the cached copy gives the same result.
            m_server.Without("SELLERIOToolData.xml", () =>
                Assert.Equal(ReturnCode.scanVerNum_OKOlder, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 0)));
        }

        [Fact]
        public void ReportsEachFailure()
        {
            // A tool missing from the tool list fails while the list is analysed.
            Assert.Equal(ReturnCode.decodeIntNo_Analyze, m_server.Check(new OnlineUpdater(), "NoSuchTool", "1.0.0", 0));
            // A current version that is no number fails the parse.
            Assert.Equal(ReturnCode.scanVerNum_ErrCurVer, m_server.Check(new OnlineUpdater(), "SampleTool", "current", 0));
            // Without the version information, the web service query fails.
            m_server.Without("VersionInfo.xml", () =>
                Assert.Equal(ReturnCode.queryWebService, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 0)));

            m_server.Without("SELLERIOToolData.xml", () =>
            {
                // A cached file that can't be decrypted gives decodeIntNo_Decrypt.
                File.WriteAllText(m_server.CachePath, "not encrypted");
                Assert.Equal(ReturnCode.decodeIntNo_Decrypt, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 0));
                File.Delete(m_server.CachePath);
                // With neither a download nor a cache, there is nothing to read.
                Assert.Equal(ReturnCode.decodeIntNo_Access, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 0));
            });
        }
    }
}
