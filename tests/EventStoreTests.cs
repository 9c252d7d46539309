using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public class EventStoreTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "spare-events-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch { }
        }

        private static Dictionary<string, object> Append(EventStore store, string state)
        {
            return store.Append(state, "desktop:claude:1", "claude-desktop", "Claude", 7,
                new Dictionary<string, object> { { "endReason", "signals-settled" } }, 4000, 3000, 1);
        }

        [Fact]
        public void ItemsAndIdsHoldAcrossARestartAndIdsContinueAfterAClear()
        {
            var first = new EventStore(folder);
            Append(first, "waiting");
            Append(first, "idle");

            var restarted = new EventStore(folder);
            Assert.Equal(2L, restarted.LastId);
            Dictionary<string, object> idle = restarted.Snapshot().Last();
            Assert.Equal(2L, idle["id"]);
            Assert.Equal("idle", idle["state"]);
            Assert.Equal(3000, idle["visibleMs"]);
            Assert.Equal("signals-settled", ((Dictionary<string, object>)idle["evidence"])["endReason"]);
            Assert.EndsWith("Z", (string)idle["createdAt"]);

            // The upload watermark is an id: after a clear and a restart a new item must still be above it.
            restarted.Clear();
            var cleared = new EventStore(folder);
            Assert.Empty(cleared.Snapshot());
            Assert.Equal(3L, Append(cleared, "waiting")["id"]);
        }

        [Fact]
        public void SinceReturnsItemsAfterTheIdInOrderUpToTheLimit()
        {
            var store = new EventStore(folder);
            for (int index = 0; index < 5; index++) Append(store, "waiting");
            Assert.Equal(new[] { 3L, 4L }, store.Since(2, 2).Select(item => (long)item["id"]));
            Assert.Empty(store.Since(5, 50));
        }
    }
}
