using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    /// <summary>
    /// The local ledger of waiting and idle events. It lives in the agent's data folder with the
    /// last id given out, so ids keep rising across a restart and a clear: the telemetry client's
    /// upload watermark is an id, and a reused one would never be sent.
    /// </summary>
    internal sealed class EventStore
    {
        // Only the newest items are kept, so the file stays small however long the agent runs.
        private const int Capacity = 3000;
        private readonly object gate = new object();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
        private readonly string path;
        private long lastId;

        // The same folder AgentCore.GetDataFolder names.
        public EventStore()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spare", "desktop-agent"))
        {
        }

        internal EventStore(string folder)
        {
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "events.json");
            if (!File.Exists(path)) return;
            var saved = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            lastId = Convert.ToInt64(saved["lastId"]);
            foreach (Dictionary<string, object> item in (ArrayList)saved["items"])
            {
                // The serializer reads small numbers back as int; readers expect the id as a long.
                item["id"] = Convert.ToInt64(item["id"]);
                items.Add(item);
            }
        }

        public long LastId { get { lock (gate) return lastId; } }

        public Dictionary<string, object> Append(string state, string sourceId, string platformId, string platformLabel,
            int score, Dictionary<string, object> evidence, int durationMs, int visibleMs, int actions)
        {
            lock (gate)
            {
                var item = new Dictionary<string, object>
                {
                    { "id", ++lastId },
                    { "state", state },
                    { "sourceId", sourceId },
                    { "platformId", platformId },
                    { "platformLabel", platformLabel },
                    { "score", score },
                    { "evidence", evidence ?? new Dictionary<string, object>() },
                    { "durationMs", durationMs },
                    { "visibleMs", visibleMs },
                    { "actions", actions },
                    { "createdAt", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) }
                };
                items.Add(item);
                if (items.Count > Capacity) items.RemoveRange(0, items.Count - Capacity);
                Save();
                return item;
            }
        }

        public List<Dictionary<string, object>> Since(long after, int limit)
        {
            lock (gate) return items.Where(item => (long)item["id"] > after).Take(limit).ToList();
        }

        public List<Dictionary<string, object>> Snapshot()
        {
            lock (gate) return new List<Dictionary<string, object>>(items);
        }

        public void Clear()
        {
            lock (gate)
            {
                items.Clear();
                Save();
            }
        }

        private void Save()
        {
            // Written beside and then swapped in, so a crash mid-write leaves the previous ledger.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, serializer.Serialize(new Dictionary<string, object> { { "lastId", lastId }, { "items", items } }));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
