/*
 * Holds a field-only dashboard snapshot and the agent's settings, which are stored as JSON under
 * local application data. Normalize replaces any unrecognised value with its default; it runs
 * after loading, before saving and before each surface lookup or update. Load writes a defaults
 * file only when none exists. Save writes a temporary file and copies it over the real one.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    internal sealed class AgentDashboardSnapshot
    {
        public bool Enabled;
        public bool PausedOnBattery;
        public bool Active;
        public string ActivePlatform;
        public string ActivePlatformId;
        public string SnapshotPlatform;
        public int SnapshotScore;
        public int ActiveVisibleMilliseconds;
        public int QualifiedViews, TodayQualifiedViews, TotalVisibleMilliseconds;
        public long LastEventId;
        public int Frequency;
        public string Style, AdSource;
        public List<Dictionary<string, object>> RecentEvents;
    }

    internal sealed class AgentSettings
    {
        const string SettingsFileName = "settings.json";
        public bool Enabled { get; set; }
        public string Appearance { get; set; } = "system";
        public string Style { get; set; }
        public int Frequency { get; set; }
        public string AdSource { get; set; }
        public string Language { get; set; }
        public bool LaunchAtLogin { get; set; } = true;
        public bool PauseOnBattery { get; set; }
        public bool ShowNotifications { get; set; } = true;
        public Dictionary<string, bool> Surfaces { get; set; }

        /// <summary>
        /// Enabled, PauseOnBattery and onBattery all true gives false; with PauseOnBattery false
        /// the battery state is ignored.
        /// </summary>
        internal bool ShouldMonitor(bool onBattery) => Enabled && !(PauseOnBattery && onBattery);

        /// <summary>
        /// The serializer creates the object through this constructor before setting properties, so
        /// keys absent from the file keep these defaults.
        /// </summary>
        public AgentSettings()
        {
            Enabled = true;
            Style = "miniWindow";
            Frequency = 1;
            AdSource = "rotation";
            Language = "system";
            Surfaces = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        public static AgentSettings Load()
        {
            var path = GetPath();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    var value = new JavaScriptSerializer().Deserialize<AgentSettings>(System.IO.File.ReadAllText(path));
                    // Deserialize returns null for a file whose content is the JSON literal null,
                    // and that case falls through to the defaults.
                    if (value != null) { value.Normalize(); return value; }
                }
            }
            catch { }

            // Defaults are written only where no file is; one that cannot be read now is kept.
            var settings = new AgentSettings();
            settings.Normalize();
            if (!System.IO.File.Exists(path)) settings.Save();
            return settings;
        }

        public void Save()
        {
            try
            {
                Normalize();
                var path = GetPath();
                var directory = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
                // Every failure is swallowed, so callers cannot tell whether the settings were
                // written; a leftover .tmp file is overwritten on the next save.
                var temporary = path + ".tmp";
                System.IO.File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(this));
                System.IO.File.Copy(temporary, path, overwrite: true);
                System.IO.File.Delete(temporary);
            }
            catch { }
        }

        public bool IsSurfaceEnabled(string id)
        {
            Normalize();
            // A null or empty id, or one that is not in the map, counts as enabled; only an
            // explicit false disables a surface.
            return string.IsNullOrEmpty(id) || !Surfaces.TryGetValue(id, out var enabled) || enabled;
        }

        public void SetSurfaceEnabled(string id, bool enabled)
        {
            Normalize();
            if (!string.IsNullOrEmpty(id)) Surfaces[id] = enabled;
        }

        void Normalize()
        {
            if (Appearance != "light" && Appearance != "dark") Appearance = "system";
            if (Style != "notification" && Style != "menuBar" && Style != "inline" &&
                Style != "miniWindow" && Style != "browser") Style = "miniWindow";
            if (AdSource != "rotation" && AdSource != "local-demo" && AdSource != "house" && AdSource != "network-a")
                AdSource = "rotation";
            if (Frequency != 1 && Frequency != 3 && Frequency != 5 && Frequency != 10) Frequency = 1;
            if (Language != "system" && Language != "zh-Hans" && Language != "en" && Language != "fr") Language = "system";
            // A deserialized map uses the default comparer, which is not a StringComparer, so it
            // is rebuilt as case-insensitive. Keys differing only in case, such as "Web" and
            // "web", make the rebuild throw.
            if (Surfaces == null) Surfaces = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            else if (!(Surfaces.Comparer is StringComparer))
                Surfaces = new Dictionary<string, bool>(Surfaces, StringComparer.OrdinalIgnoreCase);
        }

        static string GetPath() => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Spare", "desktop-agent", SettingsFileName);
    }
}
