using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALDALIA.Share.Helper.Tests
{
    /// <summary>
    /// Each test gets its own AppData (under Mono: XDG_CONFIG_HOME, read at each call).
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string Root;
        protected readonly string AppDataDir;

        protected TestBase()
        {
            Root = Path.Combine(Path.GetTempPath(), "gsh-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALDALIA.Share.Helper");
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
