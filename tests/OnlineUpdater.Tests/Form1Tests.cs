/*
 * Drives the result window Form1 on the test thread against the shared stub server. Each test runs
 * a real version check, builds the form from its result, and reads or clicks controls found by
 * name. Work that buttons start in the background is awaited by pumping messages until a file
 * appears or Form1's private flow field is cleared. DialogWatcher answers the message boxes and
 * the folder picker that the flow opens. Installers and browsers are replaced by a recorder that
 * writes the path it was started by.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MelleRix.Tests
{
    /// <summary>
    /// Shares one StubServer with the other classes of the collection; xUnit does not run them in
    /// parallel, which the shared registry keys and cache need.
    /// </summary>
    [Collection("stub server")]
    public class Form1Tests
    {
        private readonly StubServer m_server;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts without registry keys or
        /// a cached tool list for both tools it uses.
        /// </summary>
        public Form1Tests(StubServer server)
        {
            m_server = server;
            m_server.Reset("SampleTool");
            m_server.Reset("ViewerTool");
        }

        private Form1 Open(string toolName, string version)
        {
            OnlineUpdater updater = new OnlineUpdater();
            // startup 0 is the toolbar case, which always checks.
            ReturnCode code = m_server.Check(updater, toolName, version, 0);
            return new Form1(ref code, ref updater);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested containers such as tab pages. Single throws when the name matches no
            // control or several controls.
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Runs the test thread's messages, as the program's message loop would, for at most 30 s.</summary>
        private static void PumpUntil(Func<bool> done)
        {
            // 300 rounds of 100 ms give the 30 s. It returns early once done is true and never
            // fails by itself, so the caller's assertion reports a timeout.
            for (int i = 0; i < 300 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        private static string WaitForRecord(string record)
        {
            // The recorder creates the file before it writes the name.
            PumpUntil(() => File.Exists(record) && new FileInfo(record).Length > 0);
            return File.ReadAllText(record);
        }

        /// <summary>Runs the messages until the download flow that a button started has ended.</summary>
        private static void WaitForTheDownloadFlow()
        {
            // Reads the private static field by name. The wait ends once Form1 has set it back to
            // null.
            FieldInfo flow = typeof(Form1).GetField("runGetInstaller", BindingFlags.NonPublic | BindingFlags.Static);
            PumpUntil(() => flow.GetValue(null) == null);
        }

        [Fact]
        public void ShowsTheResultAndSwitchesTheRelevantTool()
        {
            using (Form1 form = Open("SampleTool", "2.0.0"))
            {
                Assert.Equal("SampleTool", Find<Label>(form, "label_ToolName").Text);
                Assert.Equal("2.0.0", Find<Label>(form, "label_CurVer").Text);
                Assert.StartsWith("New version detected!", Find<Label>(form, "label_msg").Text);
                Assert.Equal("2.1.0", Find<Label>(form, "label_NewVer1").Text);
                Assert.Equal("Update", Find<Button>(form, "button_package1").Text);
                Assert.Equal("2.1.0 Patch 002", Find<Label>(form, "label_NewVer2").Text);
                Assert.Equal("1.5.0 Patch 001", Find<Label>(form, "label_NewVer3").Text);
                Assert.Equal("Get Installation Package", Find<Button>(form, "button_package3").Text);

                // Picking the second relevant tool replaces the version shown on the
                // relevant-tools tab, here with ViewerTool's 3.0.0.
                Find<ComboBox>(form, "comboBox_rel").SelectedIndex = 1;
                Assert.Equal("3.0.0", Find<Label>(form, "label_NewVer3").Text);
            }
        }

        [Fact]
        public void ShowsUpToDateWithoutPatchOrRelevantTools()
        {
            using (Form1 form = Open("ViewerTool", "3.0.0"))
            {
                Assert.Equal("ViewerTool is up-to-date!", Find<Label>(form, "label_msg").Text);
                Assert.Equal("No patch existed.", Find<Label>(form, "label_NewVer2").Text);
                Assert.Equal("No relative tools existed.", Find<Label>(form, "label_NewVer3").Text);
            }
        }

        [Fact]
        public void CloseSavesTheCheckPeriodForTheNextStart()
        {
            Form1 form = Open("SampleTool", "2.0.0");
            form.Show();
            // The period typed here is saved when the window closes, and the next check reads it
            // as Duration.
            Find<TextBox>(form, "textBox_period").Text = "3";
            Find<Button>(form, "button_Close").PerformClick();
            OnlineUpdater next = new OnlineUpdater();
            m_server.Check(next, "SampleTool", "2.0.0", 0);
            Assert.Equal(3, next.Duration);

            form = Open("SampleTool", "2.0.0");
            form.Show();
            // Unchecking this box and closing turns off the check at the tool's start. Even with
            // the last check backdated 30 days, a start check returns needNotCheck, while the
            // 7-day case in VersionCheckTests checks again.
            Find<CheckBox>(form, "checkBox1").Checked = false;
            Find<Button>(form, "button_Close").PerformClick();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Solbenia\\OnlineUpdate\\SampleTool", true))
            {
                key.SetValue("Checked", DateTime.Now.AddDays(-30).ToString("yyyyMMdd") + "_1");
            }
            Assert.Equal(ReturnCode.needNotCheck, m_server.Check(new OnlineUpdater(), "SampleTool", "2.0.0", 1));
        }

        [Fact]
        public void GetInstallationPackageRemindsThenOpensTheRecordsUrl()
        {
            // Under Mono, Process.Start looks for a name it can't open as a program below the current folder:
            // a recorder there shows which URL the button hands to Process.Start.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The same URL is the first relevant tool's csFileURL in VersionCheckTests.
            string url = m_server.BaseUrl + "/download/HelperToolPatch.html";
            // Joined with "/", the URL becomes a path below the folder, which is where the
            // relative lookup finds the recorder.
            StubServer.WriteRecorder(folder + "/" + url);
            Environment.SetEnvironmentVariable("RECORD", Path.Combine(folder, "record.txt"));
            string current = Environment.CurrentDirectory;
            // The current folder is process-wide, so it is restored in finally even when an
            // assertion fails.
            Environment.CurrentDirectory = folder;
            try
            {
                using (Form1 form = Open("SampleTool", "2.0.0"))
                using (DialogWatcher boxes = new DialogWatcher())
                {
                    form.Show();
                    // The third tab holds the relevant tool; DoEvents handles the switch's
                    // messages before the click.
                    Find<TabControl>(form, "tabControl1").SelectedIndex = 2;
                    Application.DoEvents();
                    Find<Button>(form, "button_package3").PerformClick();

                    // Exactly one message box, titled Remind, was shown and answered during the
                    // click.
                    Assert.Equal(new[] { "Remind" }, boxes.Captions);
                    Assert.Equal(folder + "/" + url, WaitForRecord(Path.Combine(folder, "record.txt")));
                }
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UpdateDownloadsExtractsAndStartsTheInstaller()
        {
            string record = Path.Combine(m_server.DataPath, "record.txt");
            // The recorder stands in the data folder under the installer's name. The installer
            // that the flow starts is then the recorder, and it writes the path it ran from.
            StubServer.WriteRecorder(Path.Combine(m_server.DataPath, "packages", "SampleTool", "SampleTool_2.1.0.msi"));
            Environment.SetEnvironmentVariable("RECORD", record);

            using (Form1 form = Open("SampleTool", "2.0.0"))
            using (DialogWatcher boxes = new DialogWatcher())
            {
                form.Show();
                Button update = Find<Button>(form, "button_package1");
                update.PerformClick();
                // PerformClick returns while the flow runs in the background; the button keeps
                // this label until the flow ends.
                Assert.Equal("Upgrading ...", update.Text);

                string started = WaitForRecord(record);
                WaitForTheDownloadFlow();
                Assert.Equal("Update", update.Text);
                Assert.Empty(boxes.Captions);
                // The installer ran from a path under a GPTemp folder, not from the server's data
                // folder.
                Assert.Contains("GPTemp", started);
                Assert.EndsWith("SampleTool_2.1.0.msi", started);
            }
        }

        [Fact]
        public void UpdateWithoutInstallerMovesThePackageIntoThePickedFolder()
        {
            // /dev/shm is another file system than the temp folder, as another drive would be.
            string folder = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(), Path.GetRandomFileName());
            // The package's folder, which the flow creates inside the picked folder.
            string saved = Path.Combine(folder, "SampleToolPatch");
            Directory.CreateDirectory(folder);
            try
            {
                using (Form1 form = Open("SampleTool", "2.0.0"))
                using (DialogWatcher boxes = new DialogWatcher(folder))
                {
                    form.Show();
                    Find<TabControl>(form, "tabControl1").SelectedIndex = 1;
                    Application.DoEvents();
                    Button update = Find<Button>(form, "button_package2");
                    update.PerformClick();
                    WaitForTheDownloadFlow();
                    // No message box was shown, and the package's two files are now in the picked
                    // folder.
                    Assert.Empty(boxes.Captions);
                    Assert.Equal(new[] { "export.dll", "readme.txt" }, Directory.GetFiles(saved).Select(Path.GetFileName).OrderBy(name => name));

                    // A file of the package's name in the folder keeps it from being saved: the user is told.
                    Directory.Delete(saved, true);
                    // An empty file, not a folder, with the package's name.
                    File.WriteAllText(saved, "");
                    update.PerformClick();
                    WaitForTheDownloadFlow();
                    // The failed save shows one message box, titled Error.
                    Assert.Equal(new[] { "Error" }, boxes.Captions);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Answers the message boxes that the updater shows, keeping their captions, and the folder picker with the folder given.</summary>
        private class DialogWatcher : IDisposable
        {
            /// <summary>
            /// Captions in the order the boxes were answered. They are read on the test thread,
            /// where the timer also runs.
            /// </summary>
            public readonly List<string> Captions = new List<string>();
            /// <summary>
            /// Each form is handled once. A box stays open for a while after BeginInvoke(Close) or
            /// after DialogResult is set, and later ticks see it again.
            /// </summary>
            private readonly HashSet<Form> m_answered = new HashSet<Form>();
            /// <summary>
            /// A Windows Forms timer ticks on the thread that pumps messages: here the test thread,
            /// in DoEvents or in a modal dialog's loop.
            /// </summary>
            private readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

            public DialogWatcher(string folder = null)
            {
                m_timer.Interval = 200;
                m_timer.Tick += delegate
                {
                    Form[] forms;
                    lock (Application.OpenForms)
                    {
                        // The download flow's thread opens and closes its dialogs meanwhile.
                        forms = Application.OpenForms.Cast<Form>().ToArray();
                    }
                    foreach (Form box in forms)
                    {
                        // Message boxes are matched by the type name of their form. Visible skips
                        // a box that is not shown yet or is already hidden.
                        if (box.GetType().Name == "MessageBoxForm" && box.Visible && m_answered.Add(box))
                        {
                            Captions.Add(box.Text);
                            // Close runs on the box's own thread through its message queue, which
                            // matters for boxes opened by the download flow's thread.
                            box.BeginInvoke(new MethodInvoker(box.Close));
                        }
                        // The folder picker is recognised as a form that holds a tree control of
                        // this type name.
                        Control tree = box.Controls.Cast<Control>().FirstOrDefault(control => control.GetType().Name == "FolderBrowserTreeView");
                        if (tree != null && box.Visible && m_answered.Add(box))
                        {
                            // The dialog object is read from the tree's private field, so its
                            // SelectedPath can be set to the folder given to the watcher.
                            FolderBrowserDialog picker = (FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree);
                            picker.SelectedPath = folder;
                            // Setting DialogResult on a modal form ends it, as pressing OK would.
                            box.DialogResult = DialogResult.OK;
                        }
                    }
                };
                m_timer.Start();
            }

            public void Dispose()
            {
                // Stops the ticks; boxes opened after this are no longer answered.
                m_timer.Dispose();
            }
        }
    }
}
