using System;
using System.IO;
using Xunit;

// The tests set process-wide environment variables, so they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpareMesh.Desktop.Tests
{
    /// <summary>
    /// Gives each test a fresh drive-rooted LOCALAPPDATA folder, and puts the environment back and
    /// removes the folder afterwards.
    /// </summary>
    public abstract class AppDataTest : IDisposable
    {
        internal static readonly string StubDist =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/dist"));
        internal static readonly string Release = Path.Combine(StubDist, "v22.23.5", "win-x64", "node.exe");
        internal readonly string Mirror = Environment.GetEnvironmentVariable("NODEJS_ORG_MIRROR");
        private readonly string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        internal readonly string AppData = "/:/tmp/daltato-tests/" + Guid.NewGuid().ToString("N");
        internal readonly string RuntimeFolder;

        protected AppDataTest()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", AppData);
            RuntimeFolder = Path.Combine(AppData, "SpareMesh", "runtime", "node-v22.23.5-win-x64");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NODEJS_ORG_MIRROR", Mirror);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", localAppData);
            Directory.Delete(AppData, true);
        }
    }
}
