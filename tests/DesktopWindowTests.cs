/*
 * Drives the real window through loading and a setup click, pumping messages with
 * Application.DoEvents instead of a message loop, and reads the outcome from the status label, the
 * setup button and the progress bar. Each test gets a fresh LOCALAPPDATA from AppDataTest, so the
 * window starts with no runtime found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SpareMesh.Desktop.Tests
{
    public class DesktopWindowTests : AppDataTest
    {
        private static DesktopWindow ShowWindow()
        {
            // Application.Run would install this context; the window's setup must come back to
            // its own thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            DesktopWindow window = new DesktopWindow();
            window.Show();
            // Processes queued window messages so the controls are settled before a test reads
            // them.
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// Single throws unless the window holds exactly one Label, so adding a second label to
        /// DesktopWindow breaks every test here.
        /// </summary>
        private static Label Status(Form window) { return window.Controls.OfType<Label>().Single(); }

        private static Button Setup(Form window)
        {
            // The button is found by its caption, so changing the text in DesktopWindow breaks
            // these lookups.
            return window.Controls.OfType<Button>().Single(button => button.Text == "Set up Node.js");
        }

        [Fact]
        public void LoadShowsNodeNotSetUp()
        {
            using (DesktopWindow window = ShowWindow())
            {
                Assert.StartsWith("Node.js 22.23.5 is not set up", Status(window).Text);
                Assert.True(Setup(window).Enabled);
            }
        }

        [Fact]
        public void SetupShowsErrorWithoutDriveRootedAppData()
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", "/tmp/daltato-not-a-drive");
            using (DesktopWindow window = ShowWindow())
            {
                Setup(window).PerformClick();
                // A single pass is enough only because setup fails quickly when LOCALAPPDATA is
                // not drive-rooted.
                Application.DoEvents();
                Assert.Equal("Windows did not provide a local app-data folder.", Status(window).Text);
                Assert.True(Setup(window).Enabled);
            }
        }

        [Fact]
        public void SetupInstallsNodeFromTheReleaseServer()
        {
            using (DesktopWindow window = ShowWindow())
            {
                Setup(window).PerformClick();
                Stopwatch wait = Stopwatch.StartNew();
                // Pumps messages every 10 ms so progress reports and the continuation posted after
                // the await can run on this thread. The loop stops once the status says ready,
                // once the setup button is enabled again after a failure or cancel, or after 120
                // seconds, and the asserts below show which one happened.
                while (!Setup(window).Enabled && !Status(window).Text.Contains("ready") && wait.Elapsed.TotalSeconds < 120)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.Equal("Node.js 22.23.5 is ready: " + Path.Combine(RuntimeFolder, "node.exe"), Status(window).Text);
                Assert.Equal(100, window.Controls.OfType<ProgressBar>().Single().Value);
                // Close runs OnFormClosed, which disposes the runtime stream the window holds open
                // before AppDataTest.Dispose deletes the app-data folder.
                window.Close();
            }
        }
    }
}
