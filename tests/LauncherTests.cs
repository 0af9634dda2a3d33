using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CalbeVio.Tests
{
    /// Drives the real MainForm against the server stand-in, started here over a programs folder of
    /// its own. Runs with the stand-in hosts file, DORNEZA_API and MONO_REGISTRY_PATH (README).
    public class LauncherTests
    {
        /// <summary>
        /// This one assembly serves as the server and, copied under each program's name, as every
        /// program the launcher starts.
        /// </summary>
        private static readonly string Stub = typeof(LauncherStub.Program).Assembly.Location;
        /// <summary>
        /// The folder name is the program ID the server is asked for, since the stub reads
        /// programsDir/ID.
        /// </summary>
        private static readonly string ShareTool = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "SHARETOOL_PROGRAM_ID");
        private static int messageBoxes;

        static LauncherTests()
        {
            AddProgram(ShareTool, "ShareTool.exe");
            // The stub locks the share tool's zip with this; extraction succeeds only when the
            // launcher's key matches.
            File.WriteAllText(Path.Combine(ShareTool, "key.txt"), "SHARETOOL_KEY");
            AddProgram(Path.Combine(ShareTool, "..", "UPDATER_PROGRAM_ID"), "6154AUpd.exe");
            // Started once for the whole class; the stub rereads key.txt and version.txt on every
            // request.
            LauncherStub.Program.Start(Path.GetDirectoryName(ShareTool));
        }

        private static void AddProgram(string dir, string exe)
        {
            Directory.CreateDirectory(Path.Combine(dir, "files"));
            // The server reports this version and the launcher's copy is compared against it.
            File.WriteAllText(Path.Combine(dir, "version.txt"), "version305");
            File.Copy(Stub, Path.Combine(dir, "files", exe));
        }

        [Fact]
        public void Window_ShowsItsPartsRefusesAPlainCloseDragsAndExitCloses()
        {
            // Writing HKLM and the elevated paths need the tests to run as administrator.
            Assert.True(AdminHelper.IsRunAsAdmin());
            MainForm form = Show();
            foreach (string text in new[] { "v3.0", "ShareTool", "6154Update", "Win Patch", "Error Fixes" })
                Assert.NotNull(Find(form, text));

            form.Close();
            // Waits a second to show that the close was refused.
            Pump(() => form.IsDisposed, 1);
            Assert.False(form.IsDisposed);

            Point start = form.Location;
            Mouse(form, "OnMouseDown", 10, 10);
            Mouse(form, "OnMouseMove", 60, 40);
            Mouse(form, "OnMouseUp", 60, 40);
            // A 50, 30 drag moves the form by the same amount.
            Assert.Equal(new Point(start.X + 50, start.Y + 30), form.Location);

            // Pressed on the overlay shown over a task, the drag goes on there and ends at the release.
            Control overlay = (Control)typeof(MainForm)
                .GetField("overlay", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            overlay.Visible = true;
            Mouse(overlay, "OnMouseDown", 10, 10);
            Mouse(overlay, "OnMouseMove", 60, 40);
            Mouse(overlay, "OnMouseUp", 60, 40);
            // A move after the release must not drag, so the position stays at +100, +60.
            Mouse(form, "OnMouseMove", 90, 90);
            Assert.Equal(new Point(start.X + 100, start.Y + 60), form.Location);
            overlay.Visible = false;

            Click(form, "Exit");
            Assert.True(Pump(() => form.IsDisposed));
        }

        [Fact]
        public void ShareTool_DownloadsTheLockedPackageAndStartsIt()
        {
            // Removing the folder forces the download path.
            if (Directory.Exists(Globals.TARGET_DIR))
                Directory.Delete(Globals.TARGET_DIR, true);
            ClickAndWaitForStart("ShareTool", Globals.TARGET_DIR, "ShareTool.exe");
            Assert.Equal("version305", File.ReadAllText(Path.Combine(Globals.TARGET_DIR, "version.txt")));
        }

        [Fact]
        public void ShareTool_SkipsTheDownloadOfACurrentCopy_AndAWrongKeyIsAnError()
        {
            // With the server's key wrong, only a skipped download can reach the start.
            Directory.CreateDirectory(Globals.TARGET_DIR);
            File.Copy(Stub, Globals.TARGET_EXE, true);
            File.WriteAllText(Path.Combine(Globals.TARGET_DIR, "version.txt"), "version305");
            File.WriteAllText(Path.Combine(ShareTool, "key.txt"), "WRONG_KEY");
            try
            {
                ClickAndWaitForStart("ShareTool", Globals.TARGET_DIR, "ShareTool.exe");
                // Without version.txt the copy is no longer current, so a download is tried and
                // the wrong key fails it.
                File.Delete(Path.Combine(Globals.TARGET_DIR, "version.txt"));
                ClickAndWaitForError("ShareTool", "Error: ");
            }
            finally
            {
                // Restored because the server rereads key.txt for every later test.
                File.WriteAllText(Path.Combine(ShareTool, "key.txt"), "SHARETOOL_KEY");
            }
        }

        [Fact]
        public void Updater_DownloadsIntoTheLauncherFolderAndStartsThere()
        {
            // File.Delete does not throw for a missing file; removing it forces the download.
            File.Delete(Globals.UPD6154_EXE);
            ClickAndWaitForStart("6154Update", Globals.BASE_DIR, "6154AUpd.exe");
        }

        [Fact]
        public void WinPatch_StartsThePatchToolBesideTheLauncher()
        {
            File.Copy(Stub, Globals.PATCH_EXE, true);
            ClickAndWaitForStart("Win Patch", Globals.BASE_DIR, "DORNEZA_Patch.exe");
        }

        [Fact]
        public void WinPatch_WithoutThePatchToolIsAnErrorAndTheButtonsComeBack()
        {
            File.Delete(Globals.PATCH_EXE);
            ClickAndWaitForError("Win Patch", "Error: DORNEZA_Patch.exe not found.");
        }

        [Fact]
        public void ErrorFixes_SetsTheTlsValuesThenStartsTheShareTool()
        {
            Directory.CreateDirectory(Globals.TARGET_DIR);
            File.Copy(Stub, Globals.TARGET_EXE, true);
            ClickAndWaitForStart("Error Fixes", Globals.TARGET_DIR, "ShareTool.exe");
            // Both the 64-bit node and the Wow6432Node copy must hold the values.
            foreach (string node in new[] { "", @"Wow6432Node\" })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + node + @"Microsoft\.NETFramework\v4.0.30319"))
                {
                    // A DWord reads back as a boxed int, so it compares equal to 1.
                    Assert.Equal(1, key.GetValue("SchUseStrongCrypto"));
                    Assert.Equal(1, key.GetValue("SystemDefaultTlsVersions"));
                }
            }
        }

        [Fact]
        public void ErrorFixes_WithoutTheShareToolShowsAMessageAndTheButtonsComeBack()
        {
            if (Directory.Exists(Globals.TARGET_DIR))
                Directory.Delete(Globals.TARGET_DIR, true);
            // The counter is static and shared across forms, so it is reset before counting.
            messageBoxes = 0;
            using (MainForm form = Show())
            {
                Click(form, "Error Fixes");
                Assert.True(Pump(() => messageBoxes == 1 && Find(form, "Error Fixes").Enabled));
            }
        }

        [Fact]
        public void VersionCheck_AnotherServerVersionAsksForAnUpdateAndOkCloses()
        {
            // Any server version other than version305 makes the launcher ask for an update; the
            // finally puts it back.
            File.WriteAllText(Path.Combine(ShareTool, "version.txt"), "version306");
            try
            {
                MainForm form = Show();
                Assert.True(Pump(() => Find(form, "version low,Update.") != null));
                Click(form, "OK");
                Assert.True(Pump(() => form.IsDisposed));
            }
            finally
            {
                File.WriteAllText(Path.Combine(ShareTool, "version.txt"), "version305");
            }
        }

        [Fact]
        public void Location_ShowsThePublicIpAndNamesThePlacesOfAnAddress()
        {
            using (MainForm form = Show())
                Assert.True(Pump(() => Find(form, "IP: 127.0.0.1") != null));
            // These places come from the rows of geo.csv beside the stub.
            Assert.Equal("United States, Virginia, Ashburn", IpLocationHelper.GetLocationDescription("8.8.8.8"));
            Assert.Equal("Monaco, Monaco", IpLocationHelper.GetLocationDescription("84.17.40.1"));
        }

        [Fact]
        public void SimpleJson_DecodesEscapesAndGivesNullForMissingKeysAndOtherValues()
        {
            string json = "{\"n\": 5, \"t\":\"s\", \"s\" : \"a\\\"b\\\\c\\/d\\n\\u00e9\"}";
            Assert.Equal("a\"b\\c/d\n\u00e9", SimpleJson.GetString(json, "s"));
            Assert.Null(SimpleJson.GetString(json, "n"));
            Assert.Null(SimpleJson.GetString(json, "x"));
            Assert.Null(SimpleJson.GetString(null, "s"));
        }

        private static MainForm Show()
        {
            MainForm form = new MainForm();
            // Closes and counts the launcher's message boxes, which would otherwise wait for a click.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 };
            closer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (open.Text == "DORNEZA Launcher")
                    {
                        messageBoxes++;
                        open.Close();
                        break;
                    }
                }
            };
            // Disposing the timer with the form stops it from acting on later forms.
            form.Disposed += delegate { closer.Dispose(); };
            closer.Start();
            form.Show();
            // Lets the form's start-up messages run before the test goes on.
            Application.DoEvents();
            return form;
        }

        // Clicks the button and waits until the program stand-in records its start in dir.
        private static void ClickAndWaitForStart(string button, string dir, string exe)
        {
            string started = Path.Combine(dir, "started.txt");
            // File.Delete throws when the folder is missing, hence the check.
            if (Directory.Exists(dir))
                File.Delete(started);
            using (MainForm form = Show())
            {
                Click(form, button);
                // started.txt is appended to, so the check looks for this program's line.
                Assert.True(Pump(() => File.Exists(started) && File.ReadAllText(started).Contains(exe + " started in")));
            }
        }

        // Clicks the button, waits for the overlay's error and for the buttons to come back.
        private static void ClickAndWaitForError(string button, string error)
        {
            using (MainForm form = Show())
            {
                Click(form, button);
                Assert.True(Pump(() => Find(form, error) != null));
                // The buttons come back enabled after an error.
                Assert.True(Pump(() => Find(form, button).Enabled));
            }
        }

        private static void Click(Control form, string text)
        {
            ((Button)Find(form, text)).PerformClick();
        }

        // The first visible control whose text starts with text.
        private static Control Find(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                // Visible is false under a hidden parent too, so hidden subtrees never match; a
                // prefix match lets "Error: " find a full message.
                Control found = c.Visible && c.Text.StartsWith(text) ? c : Find(c, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static bool Pump(Func<bool> done, int seconds = 30)
        {
            // Pumps messages every 20 ms and gives false once the time runs out, 30 s by default.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(20))
            {
                Application.DoEvents();
                if (done())
                    return true;
            }
            return false;
        }

        private static void Mouse(Control control, string method, int x, int y)
        {
            // The protected handlers are called by reflection with the left button; x and y are
            // relative to the control.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }
    }
}
