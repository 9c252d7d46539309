using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Events that terminal tools post to the bridge on port 17321. Kept in memory only: they are
    /// relayed to whoever polls /events and are not part of the ledger.
    /// </summary>
    internal sealed class TerminalBridgeStore
    {
        // The newest items are kept; a chatty tool cannot grow the list without bound.
        private const int Capacity = 1000;
        private readonly object gate = new object();
        private readonly List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
        private long lastId;

        public int Count { get { lock (gate) return items.Count; } }

        public Dictionary<string, object> Append(string state, string sourceId, string platformId, string platformLabel)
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
                    { "createdAt", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) }
                };
                items.Add(item);
                if (items.Count > Capacity) items.RemoveRange(0, items.Count - Capacity);
                return item;
            }
        }

        public List<Dictionary<string, object>> Since(long after)
        {
            lock (gate) return items.Where(item => (long)item["id"] > after).ToList();
        }
    }
}
