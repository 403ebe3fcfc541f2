/*
 * Exercises PortableNodeRuntime's install, find and open paths inside the per-test app-data folder
 * from AppDataTest, steering downloads through NODEJS_ORG_MIRROR toward a missing path, a folder
 * of wrong bytes, or a loopback port nothing listens on. Each test checks the returned path or
 * error message and also what is left in the runtime folder: no setup-*.partial files, whether
 * node.exe exists, and the install.lock file. Release is the copy of node.exe whose bytes the
 * runtime accepts as verified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SpareMesh.Desktop.Tests
{
    public class PortableNodeRuntimeTests : AppDataTest
    {
        /// <summary>
        /// Records every reported value; when CancelOnProgress is set it cancels on the first
        /// positive report, so a sequence 0, 3 cancels at 3, after the download has begun rather
        /// than at the opening 0.
        /// </summary>
        private sealed class Recorder : IProgress<int>
        {
            internal readonly List<int> Values = new List<int>();
            internal CancellationTokenSource CancelOnProgress;

            public void Report(int value)
            {
                Values.Add(value);
                if (CancelOnProgress != null && value > 0) CancelOnProgress.Cancel();
            }
        }

        /// <summary>
        /// Binds an ephemeral loopback port, reads its number and stops listening, so requests to
        /// the returned address find no server unless another process takes the port in between.
        /// </summary>
        private static string ClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Directory.GetFiles throws if RuntimeFolder does not exist, so each caller relies on the
        /// folder having been created first.
        /// </summary>
        private string[] Partials() { return Directory.GetFiles(RuntimeFolder, "setup-*.partial"); }

        [Fact]
        public async Task InstallDownloadsAndPublishesNode()
        {
            Recorder progress = new Recorder();
            string path = await PortableNodeRuntime.InstallAsync(progress, CancellationToken.None);
            Assert.Equal(Path.Combine(RuntimeFolder, "node.exe"), path);
            // More than two reports, never decreasing and ending at 100.
            Assert.True(progress.Values.Count > 2);
            Assert.Equal(progress.Values.OrderBy(value => value), progress.Values);
            Assert.Equal(100, progress.Values.Last());
            Assert.Empty(Partials());
            // The lock file stays in the folder after a successful install.
            Assert.True(File.Exists(Path.Combine(RuntimeFolder, "install.lock")));
        }

        [Fact]
        public void FindVerifiedPrefersNodeThenAVerifiedPublishedCopy()
        {
            string node = Path.Combine(RuntimeFolder, "node.exe");
            Directory.CreateDirectory(RuntimeFolder);
            File.Copy(Release, node);
            Assert.Equal(node, PortableNodeRuntime.FindVerified());
            // Once node.exe no longer matches, FindVerified must fall back to a published node-<32
            // hex digits>.exe copy holding the release bytes.
            File.WriteAllText(node, "other bytes");
            string published = Path.Combine(RuntimeFolder, "node-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Release, published);
            Assert.Equal(published, PortableNodeRuntime.FindVerified());
        }

        [Fact]
        public void OpenVerifiedTrustsOnlyManagedFilesInTheRuntimeFolder()
        {
            string node = Path.Combine(RuntimeFolder, "node.exe");
            Directory.CreateDirectory(RuntimeFolder);
            File.Copy(Release, node);
            // A verified open returns a stream positioned at the start of the file.
            using (FileStream stream = PortableNodeRuntime.OpenVerified(node))
                Assert.Equal(0, stream.Position);
            // The same release bytes are rejected outside the runtime folder, under a name like
            // node-old.exe, and at their location in the stub tree.
            File.Copy(Release, Path.Combine(AppData, "node.exe"));
            Assert.Null(PortableNodeRuntime.OpenVerified(Path.Combine(AppData, "node.exe")));
            File.Copy(Release, Path.Combine(RuntimeFolder, "node-old.exe"));
            Assert.Null(PortableNodeRuntime.OpenVerified(Path.Combine(RuntimeFolder, "node-old.exe")));
            Assert.Null(PortableNodeRuntime.OpenVerified(Release));
        }

        [Fact]
        public async Task DownloadOfOtherBytesIsRejected()
        {
            string wrong = Path.Combine(StubDist, "wrong");
            string zeros = Path.Combine(wrong, "v22.23.5", "win-x64", "node.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(zeros));
            try
            {
                // The file is exactly DownloadBytes long, so only a check of its content, not its
                // size, can reject it.
                using (FileStream file = new FileStream(zeros, FileMode.Create)) file.SetLength(PortableNodeRuntime.DownloadBytes);
                // Relies on Mirror reaching StubDist, so this path serves the file written above.
                Environment.SetEnvironmentVariable("NODEJS_ORG_MIRROR", Mirror + "/wrong");
                // A null progress reporter must be accepted.
                IOException error = await Assert.ThrowsAsync<IOException>(() => PortableNodeRuntime.InstallAsync(null, CancellationToken.None));
                Assert.Equal("The Node.js download did not match the verified release.", error.Message);
                Assert.Empty(Partials());
                Assert.False(File.Exists(Path.Combine(RuntimeFolder, "node.exe")));
            }
            finally { Directory.Delete(wrong, true); }
        }

        [Fact]
        public async Task MissingReleaseAndClosedPortCannotBeDownloaded()
        {
            // A release missing from the server and a server that cannot be reached must surface
            // the same IOException message.
            foreach (string mirror in new[] { Mirror + "/missing", ClosedPort() })
            {
                Environment.SetEnvironmentVariable("NODEJS_ORG_MIRROR", mirror);
                IOException error = await Assert.ThrowsAsync<IOException>(() => PortableNodeRuntime.InstallAsync(null, CancellationToken.None));
                Assert.Equal("Could not download Node.js from its official server.", error.Message);
            }
        }

        [Fact]
        public async Task VerifiedLeftoverIsPublishedAndBrokenOneDeleted()
        {
            Directory.CreateDirectory(RuntimeFolder);
            File.Copy(Release, Path.Combine(RuntimeFolder, "setup-" + Guid.NewGuid().ToString("N") + ".partial"));
            File.WriteAllText(Path.Combine(RuntimeFolder, "setup-" + Guid.NewGuid().ToString("N") + ".partial"), "cut short");
            // With the server unreachable, the install can only succeed by publishing the leftover
            // partial that matches the release, and the truncated one must be deleted too.
            Environment.SetEnvironmentVariable("NODEJS_ORG_MIRROR", ClosedPort());
            string path = await PortableNodeRuntime.InstallAsync(null, CancellationToken.None);
            Assert.Equal(Path.Combine(RuntimeFolder, "node.exe"), path);
            Assert.Empty(Partials());
        }

        [Fact]
        public async Task UnverifiedNodeMakesInstallPublishAUniqueName()
        {
            Directory.CreateDirectory(RuntimeFolder);
            // An existing node.exe with other bytes is left in place, so the install publishes
            // next to it under node- plus 32 lowercase hex digits.
            File.WriteAllText(Path.Combine(RuntimeFolder, "node.exe"), "other bytes");
            string path = await PortableNodeRuntime.InstallAsync(null, CancellationToken.None);
            Assert.Matches("^node-[0-9a-f]{32}\\.exe$", Path.GetFileName(path));
            Assert.Equal(RuntimeFolder, Path.GetDirectoryName(path));
        }

        [Fact]
        public async Task InstallWaitsForTheLockUntilCancelled()
        {
            Directory.CreateDirectory(RuntimeFolder);
            // Without the wait, install would fail at once on the closed port.
            Environment.SetEnvironmentVariable("NODEJS_ORG_MIRROR", ClosedPort());
            // Holding the lock with FileShare.None keeps the install from acquiring it.
            using (new FileStream(Path.Combine(RuntimeFolder, "install.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                Task<string> install = PortableNodeRuntime.InstallAsync(null, cancellation.Token);
                await Task.Delay(1000);
                // One second later the install is still waiting rather than failing.
                Assert.False(install.IsCompleted);
                cancellation.Cancel();
                // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
            }
        }

        [Fact]
        public async Task CancellingTheDownloadLeavesNoPartialFile()
        {
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                Recorder progress = new Recorder();
                progress.CancelOnProgress = cancellation;
                // Cancellation fires from inside a progress report mid-download; afterwards no
                // partial file and no node.exe may remain.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PortableNodeRuntime.InstallAsync(progress, cancellation.Token));
                Assert.Empty(Partials());
                Assert.False(File.Exists(Path.Combine(RuntimeFolder, "node.exe")));
            }
        }
    }
}
