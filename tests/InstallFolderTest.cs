using System;
using System.IO;
using Xunit;

// AppConfig's settings and the current directory are the process's own: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneVel.Tests
{
    /// <summary>
    /// each test runs in a new temporary install folder made current, as SetupAppBar does
    /// </summary>
    public abstract class InstallFolderTest : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder per test, so files left by one test never reach another.
        /// </summary>
        protected readonly string root = Path.Combine(Path.GetTempPath(), "cynevel-" + Guid.NewGuid().ToString("N"));
        protected readonly string install;
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        protected InstallFolderTest()
        {
            install = Path.Combine(root, "install");
            Directory.CreateDirectory(install);
            Directory.SetCurrentDirectory(install);
        }

        public virtual void Dispose()
        {
            // Restore the previous directory before deleting, since Windows cannot delete the
            // folder a process has as its current directory.
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(root, true);
        }
    }
}
