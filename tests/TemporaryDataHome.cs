using System;
using System.IO;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// Points the per-user data folder (LocalApplicationData, which Mono takes from XDG_DATA_HOME)
    /// at an empty temporary folder for the duration of a test. A core built on the folder's
    /// settings sets the display language from them; the one found before comes back at the end.
    /// </summary>
    internal sealed class TemporaryDataHome : IDisposable
    {
        private readonly string previousXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string previousLanguage = Localizer.Language;
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "spare-tests-" + Guid.NewGuid().ToString("N"));

        internal TemporaryDataHome()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousXdg);
            Localizer.SetLanguage(previousLanguage);
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
