using System;
using System.IO;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// Points the per-user data folder (LocalApplicationData, which Mono takes from XDG_DATA_HOME)
    /// at an empty temporary folder for the duration of a test.
    /// </summary>
    internal sealed class TemporaryDataHome : IDisposable
    {
        private readonly string previousXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "spare-tests-" + Guid.NewGuid().ToString("N"));

        internal TemporaryDataHome()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousXdg);
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
