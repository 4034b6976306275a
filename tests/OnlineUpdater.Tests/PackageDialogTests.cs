/*
 * Runs the download and extract dialogs on their own against the stub server, each through
 * ShowDialog, which returns once the dialog closes itself. Then checks the status getters, for a
 * package that exists and for failures.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MelleRix.Tests
{
    [Collection("stub server")]
    public class PackageDialogTests
    {
        private readonly StubServer m_server;
        /// <summary>
        /// A new random path for each test, since xUnit creates the class anew for every test.
        /// </summary>
        private readonly string m_zip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");

        public PackageDialogTests(StubServer server)
        {
            m_server = server;
        }

        [Fact]
        public void DownloadsAPackageAndExtractsItIntoTheFolderGiven()
        {
            DownloadFileForm download = new DownloadFileForm(m_server.BaseUrl + "/files/SampleToolPatch.zip", m_zip);
            download.ShowDialog();
            Assert.True(download.GetDownloadIsCompleted());
            Assert.Equal((int)StatusCode.success, download.GetDownloadStatus());

            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            UnCompressionForm extract = new UnCompressionForm(m_zip, folder);
            extract.ShowDialog();
            Assert.Equal((int)StatusCode.success, extract.GetUncompressStatus());
            // The package holds exactly these two files.
            Assert.Equal(new[] { "export.dll", "readme.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReportsAMissingPackageAndAFileThatIsNoZip()
        {
            DownloadFileForm download = new DownloadFileForm(m_server.BaseUrl + "/files/NoSuchPackage.zip", m_zip);
            download.ShowDialog();
            // The download ran to its end without a cancel, yet the server's error for the missing
            // file gives generalError.
            Assert.True(download.GetDownloadIsCompleted());
            Assert.Equal((int)StatusCode.generalError, download.GetDownloadStatus());

            File.WriteAllText(m_zip, "no zip");
            // An empty extract path means m_zip without ".zip"; text that is no zip makes
            // extraction fail.
            UnCompressionForm extract = new UnCompressionForm(m_zip, "");
            extract.ShowDialog();
            Assert.Equal((int)StatusCode.generalError, extract.GetUncompressStatus());
            File.Delete(m_zip);
        }
    }
}
