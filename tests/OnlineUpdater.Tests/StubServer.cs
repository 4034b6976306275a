using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace MelleRix.Tests
{
    [CollectionDefinition("stub server")]
    public class StubServerCollection : ICollectionFixture<StubServer>
    {
    }

    /// <summary>
    /// Runs stubs/server.py on a copy of stubs/data, at the address of the settings in src/App.config,
    /// and brings the updater's registry key and cached tool list back to a first start.
    /// </summary>
    public class StubServer : IDisposable
    {
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string BaseUrl;
        public readonly string CachePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Solbenia\\OnlineUpdater\\SELLERIOToolData.cpt";
        private readonly Process m_server;

        public StubServer()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "server.py")))
            {
                root = Path.GetDirectoryName(root);
            }
            string data = Path.Combine(root, "stubs", "data");
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                string copy = DataPath + file.Substring(data.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            Uri uri = new Uri(ConfigurationManager.AppSettings["ToolListUrl"]);
            BaseUrl = uri.GetLeftPart(UriPartial.Authority);
            ProcessStartInfo psi = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(root, "stubs", "server.py"), DataPath, uri.Port));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            m_server = Process.Start(psi);
            // The server says so once it listens; a port that is taken ends it before.
            Assert.StartsWith("stub server on", m_server.StandardOutput.ReadLine());
        }

        /// <summary>No registry key and no cached tool list, as before the tool's first check.</summary>
        public void Reset(string toolName)
        {
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Solbenia\\OnlineUpdate\\" + toolName, false);
            File.Delete(CachePath);
        }

        public ReturnCode Check(OnlineUpdater updater, string toolName, string version, byte startup)
        {
            bool log = true;
            return updater.CheckVersion(ref toolName, ref version, ref startup, ref log);
        }

        /// <summary>Runs the action while the data folder lacks the file, as if the server had lost it.</summary>
        public void Without(string file, Action action)
        {
            File.Move(Path.Combine(DataPath, file), Path.Combine(DataPath, file + ".away"));
            try
            {
                action();
            }
            finally
            {
                File.Move(Path.Combine(DataPath, file + ".away"), Path.Combine(DataPath, file));
            }
        }

        /// <summary>
        /// Writes a small program that, when started, writes the name it was started by into the file named by
        /// the environment variable RECORD: it stands where Process.Start looks for what it is to start.
        /// </summary>
        public static void WriteRecorder(string path)
        {
            CompilerParameters options = new CompilerParameters();
            options.GenerateExecutable = true;
            options.OutputAssembly = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exe");
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class Recorder { static void Main() { System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(\"RECORD\"), System.Environment.GetCommandLineArgs()[0]); } }");
            Assert.Empty(results.Errors);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(options.OutputAssembly, path, true);
        }

        public void Dispose()
        {
            m_server.Kill();
            Directory.Delete(DataPath, true);
        }
    }
}
