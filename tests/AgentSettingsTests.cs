using System;
using System.IO;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public class AgentSettingsTests
    {
        [Fact]
        public void LoadNormalisesUnknownValuesAndSurfacesSurviveARoundTripCaseInsensitively()
        {
            using (new TemporaryDataHome())
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spare", "desktop-agent");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "settings.json"),
                    "{\"Enabled\":false,\"Style\":\"banner\",\"Frequency\":7,\"AdSource\":\"x\",\"Language\":\"de\",\"Appearance\":\"dark\",\"PauseOnBattery\":true}");

                AgentSettings settings = AgentSettings.Load();
                Assert.False(settings.Enabled);
                Assert.Equal("miniWindow", settings.Style);
                Assert.Equal(1, settings.Frequency);
                Assert.Equal("rotation", settings.AdSource);
                Assert.Equal("system", settings.Language);
                Assert.Equal("dark", settings.Appearance);
                Assert.False(settings.ShouldMonitor(false));

                settings.Enabled = true;
                settings.Frequency = 5;
                settings.SetSurfaceEnabled("Claude-Desktop", false);
                settings.Save();

                AgentSettings reloaded = AgentSettings.Load();
                Assert.Equal(5, reloaded.Frequency);
                Assert.False(reloaded.IsSurfaceEnabled("claude-desktop"));
                Assert.True(reloaded.IsSurfaceEnabled("kimi-desktop"));
                Assert.True(reloaded.ShouldMonitor(false));
                Assert.False(reloaded.ShouldMonitor(true));

                // A file that does not parse is kept: Load gives defaults without saving them over it.
                string broken = "{\"Enabled\":false,\"Style\":\"inline\" \"Frequency\":5}";
                File.WriteAllText(Path.Combine(folder, "settings.json"), broken);
                Assert.True(AgentSettings.Load().Enabled);
                Assert.Equal(broken, File.ReadAllText(Path.Combine(folder, "settings.json")));
            }
        }
    }
}
