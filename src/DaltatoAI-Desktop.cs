/*
 * Locates, verifies and installs a pinned Node.js executable under the user's local app-data
 * folder, then starts the Windows Forms message loop. A runtime counts only if it sits in the
 * exact runtime folder, has an accepted file name, and matches the expected byte count and SHA-256
 * digest. Every folder on that path must be a real directory, not a link. Installation holds an
 * exclusive lock file, first recovers verified leftovers of earlier downloads, and otherwise
 * streams a fresh download into a uniquely named partial file. A finished file is published by
 * renaming it.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SpareMesh.Desktop
{
    internal static class PortableNodeRuntime
    {
        /// <summary>
        /// The version feeds both the download URL and the runtime folder name, so a change moves
        /// installs to a new folder.
        /// </summary>
        internal const string Version = "22.23.5";
        /// <summary>
        /// Exact byte count of the release; downloads and existing files of any other size are
        /// rejected before hashing.
        /// </summary>
        internal const int DownloadBytes = 87077704;
        private const string ReleaseHash = "247e9693d316da9857e44990e5e11709f596f18112251b8026ec6eed80bdf38a";
        private static string ReleaseUrl { get { return (Environment.GetEnvironmentVariable("NODEJS_ORG_MIRROR") ??
            "https://nodejs.org/dist") + "/v" + Version + "/win-x64/node.exe"; } }
        private const string DirectoryName = "node-v" + Version + "-win-x64";
        private const string BinaryName = "node.exe";
        /// <summary>
        /// HRESULT values that a sharing or lock violation puts on IOException; only these mean
        /// another process holds the install lock.
        /// </summary>
        private const int SharingViolation = unchecked((int)0x80070020);
        private const int LockViolation = unchecked((int)0x80070021);
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// One minute longer than a full download, so a waiter can outlast another process that
        /// downloads right up to its own timeout.
        /// </summary>
        private static readonly TimeSpan InstallLockTimeout = DownloadTimeout + TimeSpan.FromMinutes(1);

        /// <summary>
        /// Accepts only drive-rooted paths such as "C:\x" or "C:/x", so UNC, relative and empty
        /// values give null. Normalisation errors also give null rather than throwing.
        /// </summary>
        private static string LocalPath(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 3 ||
                value[1] != ':' || (value[2] != '\\' && value[2] != '/')) return null;
            try { return Path.GetFullPath(value); }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (IOException) { return null; }
        }

        private static void CheckRuntimeDirectory(string directory)
        {
            FileAttributes attributes = File.GetAttributes(directory);
            // Both flags are masked, so the check passes only when Directory is set and
            // ReparsePoint is not. Plain files, junctions and symbolic links are all rejected.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                FileAttributes.Directory)
                throw new IOException("Daltato AI needs a regular folder for its portable runtime.");
        }

        private static string RuntimeDirectory(bool create)
        {
            // Falls back to the special-folder lookup when the environment variable is missing or
            // not drive-rooted.
            string local = LocalPath(Environment.GetEnvironmentVariable("LOCALAPPDATA")) ??
                LocalPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            if (local == null) throw new IOException("Windows did not provide a local app-data folder.");
            // Each level is checked, not just the last one, so a link anywhere below app-data
            // stops the lookup. When create is false and a level is missing, GetAttributes throws
            // an IOException subclass, which callers catch.
            foreach (string part in new[] { "SpareMesh", "runtime", DirectoryName })
            {
                local = Path.Combine(local, part);
                if (create) Directory.CreateDirectory(local);
                CheckRuntimeDirectory(local);
            }
            return local;
        }

        /// <summary>
        /// Accepts "node.exe" or "node-" plus 32 hex GUID digits plus ".exe" in any case. That
        /// second form is 5 + 32 + 4 = 41 characters, the shape that PublishStage produces.
        /// </summary>
        private static bool ManagedName(string name)
        {
            if (string.Equals(name, BinaryName, StringComparison.OrdinalIgnoreCase)) return true;
            Guid ignored;
            return name.Length == 41 && name.StartsWith("node-", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParseExact(name.Substring(5, 32), "N", out ignored);
        }

        private static bool ReleaseMatches(byte[] digest)
        {
            // BitConverter yields "AB-CD-..." in upper case; dropping the dashes and comparing
            // without case matches the lower-case expected hex.
            return string.Equals(BitConverter.ToString(digest).Replace("-", ""),
                ReleaseHash, StringComparison.OrdinalIgnoreCase);
        }

        private static FileStream OpenVerifiedFile(string path)
        {
            FileStream file = null;
            try
            {
                // Refuses directories and reparse points before opening, so a link cannot redirect
                // verification to another file.
                if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    return null;
                // FileShare.Read blocks writers while the stream stays open, so the caller can use
                // the bytes just verified without them changing.
                file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    65536, FileOptions.SequentialScan);
                using (SHA256 hash = SHA256.Create())
                {
                    // A wrong length short-circuits the comparison, so a mismatched file is never
                    // hashed.
                    if (file.Length != DownloadBytes || !ReleaseMatches(hash.ComputeHash(file))) return null;
                }
                // Hashing leaves the stream at its end, so it is rewound for the caller.
                file.Position = 0;
                FileStream verified = file;
                // Clearing the local variable hands ownership to the caller and keeps the finally
                // block from disposing the returned stream.
                file = null;
                return verified;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            finally { if (file != null) file.Dispose(); }
        }

        internal static FileStream OpenVerified(string path)
        {
            string local = LocalPath(path);
            // A path is trusted only if it names a managed file whose parent folder is exactly the
            // runtime folder, compared without case.
            if (local == null || !ManagedName(Path.GetFileName(local))) return null;
            try
            {
                return string.Equals(Path.GetDirectoryName(local), RuntimeDirectory(false), StringComparison.OrdinalIgnoreCase)
                    ? OpenVerifiedFile(local) : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static string FindInDirectory(string directory)
        {
            // node.exe is tried first. Published copies named node-<guid>.exe are checked only
            // when it is missing or fails verification. Each stream is closed again, so callers
            // receive only a path.
            string current = Path.Combine(directory, BinaryName);
            using (FileStream stream = OpenVerifiedFile(current)) if (stream != null) return current;
            // The wildcard can match other names, so ManagedName filters to the exact GUID form.
            foreach (string staged in Directory.EnumerateFiles(directory, "node-*.exe"))
                if (ManagedName(Path.GetFileName(staged)))
                    using (FileStream stream = OpenVerifiedFile(staged))
                        if (stream != null) return staged;
            return null;
        }

        internal static string FindVerified()
        {
            // A missing runtime folder surfaces as an IOException here and simply means no runtime
            // is installed.
            try { return FindInDirectory(RuntimeDirectory(false)); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static async Task<FileStream> OpenInstallLockAsync(string directory, CancellationToken token)
        {
            string path = Path.Combine(directory, "install.lock");
            Stopwatch wait = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    try
                    {
                        // A missing lock file is expected on first use. A folder or link in its
                        // place is a hard error, not something to wait on.
                        if ((File.GetAttributes(path) &
                            (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                            throw new IOException("The portable runtime setup lock must be a regular file.");
                    }
                    catch (FileNotFoundException) { }
                    // FileShare.None makes the open itself the lock. A second process gets a
                    // sharing violation until the first disposes the stream.
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException exception)
                {
                    // Only contention is retried, every 250 ms. Other IO failures propagate at
                    // once, and waiting past the timeout becomes a TimeoutException.
                    if (exception.HResult != SharingViolation && exception.HResult != LockViolation) throw;
                    if (wait.Elapsed >= InstallLockTimeout)
                        throw new TimeoutException("Another Daltato AI window is still setting up Node.js. Try again when it finishes.", exception);
                }
                await Task.Delay(250, token).ConfigureAwait(false);
            }
        }

        private static string PublishStage(string directory, string stage)
        {
            // Re-checks the folder chain right before the move, since a folder could have been
            // replaced since the lock was taken.
            RuntimeDirectory(false);
            string destination = Path.Combine(directory, BinaryName);
            // File.Move does not overwrite, so an existing node.exe, even an unverified one, makes
            // the new copy take a unique node-<guid>.exe name.
            if (File.Exists(destination) || Directory.Exists(destination))
                destination = Path.Combine(directory, "node-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Move(stage, destination);
            return destination;
        }

        private static string DiscoverAndRecoverRuntime(string directory, CancellationToken token)
        {
            RuntimeDirectory(false);
            string discovered = FindInDirectory(directory);
            foreach (string staged in Directory.EnumerateFiles(directory, "setup-*.partial"))
            {
                token.ThrowIfCancellationRequested();
                string name = Path.GetFileName(staged);
                Guid guid;
                // Accepts only "setup-" plus 32 lower-case hex digits plus ".partial" (6 + 32 + 8
                // = 46 characters). The round trip through ToString("N") rejects upper-case or
                // braced forms that TryParseExact alone would allow.
                if (name.Length != 46 || !Guid.TryParseExact(name.Substring(6, 32), "N", out guid) ||
                    !string.Equals(name, "setup-" + guid.ToString("N") + ".partial",
                        StringComparison.Ordinal)) continue;
                try
                {
                    if ((File.GetAttributes(staged) &
                        (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        continue;
                    // A leftover partial file that already verifies in full is published instead
                    // of downloaded again, but only while no runtime has been found.
                    if (discovered == null)
                    {
                        bool verified;
                        using (FileStream stream = OpenVerifiedFile(staged)) verified = stream != null;
                        if (verified)
                        {
                            token.ThrowIfCancellationRequested();
                            discovered = PublishStage(directory, staged);
                            continue;
                        }
                    }
                    // Any partial file left over, whether incomplete, corrupt or not needed, is
                    // deleted. A failure on one file skips it without stopping the scan.
                    File.Delete(staged);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return discovered;
        }

        internal static async Task<string> InstallAsync(IProgress<int> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string directory = RuntimeDirectory(true);
            // Discovery, download and publishing all run while the lock is held, so two processes
            // never stage or rename at the same time.
            using (FileStream installLock = await OpenInstallLockAsync(directory, token).ConfigureAwait(false))
            {
                string discovered = await Task.Run(() => DiscoverAndRecoverRuntime(directory, token), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                if (discovered != null)
                {
                    if (progress != null) progress.Report(100);
                    return discovered;
                }
                // A fresh GUID name with CreateNew never reuses another file, and it matches the
                // pattern that recovery later scans for.
                string temporary = Path.Combine(directory, "setup-" + Guid.NewGuid().ToString("N") + ".partial");
                bool cleanup = false;
                try
                {
                    using (FileStream file = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 65536,
                        FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        // Set only after the file exists, so a failed CreateNew never deletes a
                        // file this call did not create.
                        cleanup = true;
                        await DownloadAsync(file, progress, token).ConfigureAwait(false);
                        // Flushing to disk before the rename means a published file is never
                        // backed only by cached writes.
                        file.Flush(true);
                    }
                    token.ThrowIfCancellationRequested();
                    string destination = PublishStage(directory, temporary);
                    // The file is now the published runtime, so the finally block must not delete
                    // it.
                    cleanup = false;
                    if (progress != null) progress.Report(100);
                    return destination;
                }
                finally { if (cleanup) { try { RuntimeDirectory(false); File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
            }
        }

        private static async Task DownloadAsync(FileStream file, IProgress<int> progress, CancellationToken token)
        {
            // Redirects, compression, credentials and connection reuse are all off, so only a
            // direct, uncompressed response from this exact URL is accepted.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ReleaseUrl);
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.UseDefaultCredentials = false;
            request.KeepAlive = false;
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(DownloadTimeout);
                CancellationToken downloadToken = timeout.Token;
                // GetResponseAsync takes no token, so cancellation or the timeout aborts the
                // request through this registration.
                using (CancellationTokenRegistration cancellation = downloadToken.Register(request.Abort))
                {
                    try
                    {
                        HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                        using (response)
                        using (Stream source = response.GetResponseStream())
                        using (SHA256 hash = SHA256.Create())
                        {
                            // Anything but 200 is rejected, as is a declared length or encoding
                            // other than expected. A length of -1, meaning unknown, is allowed and
                            // checked after reading.
                            if (response.StatusCode != HttpStatusCode.OK ||
                                (response.ContentLength >= 0 && response.ContentLength != DownloadBytes) ||
                                (!string.IsNullOrEmpty(response.ContentEncoding) &&
                                !string.Equals(response.ContentEncoding, "identity", StringComparison.OrdinalIgnoreCase)))
                                throw new IOException("Node.js sent an unexpected runtime response.");
                            byte[] buffer = new byte[65536];
                            long downloaded = 0;
                            int percent = 0;
                            if (progress != null) progress.Report(0);
                            while (true)
                            {
                                int read = await source.ReadAsync(buffer, 0, buffer.Length, downloadToken).ConfigureAwait(false);
                                if (read == 0) break;
                                downloaded += read;
                                // The size limit is checked before hashing or writing, so bytes
                                // beyond the expected size never reach the file.
                                if (downloaded > DownloadBytes) throw new IOException("The runtime download exceeded its expected size.");
                                hash.TransformBlock(buffer, 0, read, buffer, 0);
                                await file.WriteAsync(buffer, 0, read, downloadToken).ConfigureAwait(false);
                                // Progress is capped at 99 because 100 is reported only after
                                // publishing. For example, 43,538,852 of 87,077,704 bytes gives
                                // 50, and a progress report happens only when the value rises.
                                int downloadPercent = Math.Min(99, (int)(downloaded * 100L / DownloadBytes));
                                if (progress != null && downloadPercent > percent) progress.Report(downloadPercent);
                                percent = downloadPercent;
                            }
                            // Hashing while streaming lets the final digest be checked without
                            // reading the written file again.
                            hash.TransformFinalBlock(new byte[0], 0, 0);
                            if (downloaded != DownloadBytes || !ReleaseMatches(hash.Hash))
                                throw new IOException("The Node.js download did not match the verified release.");
                        }
                    }
                    catch (Exception exception)
                    {
                        WebException webException = exception as WebException;
                        // An error response carries an open connection, which is closed before
                        // translating the exception.
                        if (webException != null && webException.Response != null) webException.Response.Close();
                        // Cancellation is checked before the WebException case because aborting
                        // the request also surfaces as a WebException. Caller cancellation wins,
                        // and any other cancellation of the linked token is the timeout.
                        token.ThrowIfCancellationRequested();
                        if (downloadToken.IsCancellationRequested)
                            throw new TimeoutException("The Node.js download timed out. Try setup again.", exception);
                        if (webException != null)
                            throw new IOException("Could not download Node.js from its official server.", webException);
                        throw;
                    }
                }
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks and runs the message loop until the main window closes.
            Application.Run(new DesktopWindow());
        }
    }
}
