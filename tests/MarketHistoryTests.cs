/*
 * Exercises the relative market series and the history store that feeds it. Each test rebuilds a
 * consistent one-hour live history from a fixed end instant. That history is either parsed as it
 * is, or altered by one entry of the mutation table and expected to be refused with
 * FormatException. Local observations are turned into a series that splits into segments, and the
 * store is driven by a stub fetcher and a movable clock. Those store checks cover its back-off
 * after a failure and that a response for a range no longer selected is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public class MarketHistoryTests
    {
        private static readonly DateTime End = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Writes UTC with a literal T and trailing Z, the shape the parser accepts; one broken
        /// case swaps in a space-separated form to prove other shapes are refused.
        /// </summary>
        private static string Iso(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

        /// <summary>
        /// Every field agrees with the others. Two points one minute apart give observedSeconds 60
        /// of a 3600-second window, and a last index of 103.5 against a baseline of 100 gives
        /// changePercent 3.5. Each call builds new objects, so one case's mutation never reaches
        /// another.
        /// </summary>
        private static PublicMarketHistory LiveHour()
        {
            return new PublicMarketHistory
            {
                version = 1, market = "global", range = "1h", intervalSeconds = 60,
                windowStart = Iso(End.AddHours(-1)), windowEnd = Iso(End), snapshotAt = Iso(End),
                nextUpdateAt = Iso(End.AddMinutes(1)), baselineAt = Iso(End.AddMinutes(-1)), latestAt = Iso(End),
                available = true, status = "live", changePercent = 3.5,
                coverage = new PublicMarketHistory.Coverage { sampleCount = 2, observedSeconds = 60, fullWindow = false },
                points = new[]
                {
                    new PublicMarketHistory.Point { timestamp = Iso(End.AddMinutes(-1)), index = 100, segment = 0 },
                    new PublicMarketHistory.Point { timestamp = Iso(End), index = 103.5, segment = 0 }
                }
            };
        }

        [Fact]
        public void FromHistoryAcceptsAValidLiveHistory()
        {
            RelativeMarketSeries series = RelativeMarketSeries.FromHistory(LiveHour(), "1h");
            Assert.Equal(2, series.Points.Count);
            Assert.Equal(103.5, series.CurrentLevel);
            Assert.True(series.HasPartialCoverage);
            // Coverage fraction is observed seconds over window seconds: 60 / 3600 ≈ 0.016667,
            // compared to six decimal places.
            Assert.Equal(60.0 / 3600, series.CoverageFraction, 6);
        }

        // One case a rule group: contract, window, point, ordering, baseline.
        private static readonly Action<PublicMarketHistory>[] Breaks =
        {
            h => h.market = "cn",
            h => h.range = "5h",
            h => h.windowStart = Iso(End.AddMinutes(-59)),
            h => h.status = "stale",
            h => h.coverage.fullWindow = true,
            h => h.points[1].index = double.NaN,
            h => h.points[1].timestamp = h.points[0].timestamp,
            h => h.points[1].segment = -1,
            h => h.points[0].index = 99,
            h => h.changePercent = 4,
            h => h.snapshotAt = "2026-12-14 10:00:00"
        };

        /// <summary>
        /// Yields one index per entry in Breaks, so each mutation runs as its own theory case and
        /// adding an entry adds a case.
        /// </summary>
        public static IEnumerable<object[]> BrokenRules() => Enumerable.Range(0, Breaks.Length).Select(i => new object[] { i });

        [Theory]
        [MemberData(nameof(BrokenRules))]
        public void FromHistoryRefusesABrokenRule(int rule)
        {
            // A fresh history per case keeps each mutation the only difference from the valid one.
            PublicMarketHistory history = LiveHour();
            Breaks[rule](history);
            Assert.Throws<FormatException>(() => RelativeMarketSeries.FromHistory(history, "1h"));
        }

        [Fact]
        public void BuildSplitsSegmentsAtGapsAndUnavailableSamples()
        {
            var now = End;
            var observations = new List<MarketObservation>
            {
                new MarketObservation(now.AddMinutes(-10), 2000, true),
                new MarketObservation(now.AddMinutes(-9), 3000, true),
                new MarketObservation(now.AddMinutes(-8), 0, false),
                new MarketObservation(now.AddMinutes(-4), 1000, true),
                new MarketObservation(now.AddMinutes(-3), 2000, true)
            };
            // Levels are scaled to the first available value, 2000, so 3000 gives 150 and 1000
            // gives 50. The sample marked unavailable is dropped and the points after it start
            // segment 1. Only the two one-minute spans inside segments count, so 2 minutes are
            // observed out of the hour and coverage is partial.
            RelativeMarketSeries series = RelativeMarketSeries.Build(observations, TimeSpan.FromHours(1), now);
            Assert.Equal(new[] { 100.0, 150, 50, 100 }, series.Points.Select(p => p.Level));
            Assert.Equal(new[] { 0, 0, 1, 1 }, series.Points.Select(p => p.Segment));
            Assert.Equal(100.0, series.CurrentLevel);
            Assert.Equal(TimeSpan.FromMinutes(2), series.ObservedDuration);
            Assert.True(series.HasPartialCoverage);
        }

        [Fact]
        public async Task StoreBacksOffAfterAFailureAndDropsAResultOfARangeSwitchedAway()
        {
            // The clock lambda reads this local, so moving it forward moves the store's time
            // without waiting.
            DateTime clock = End;
            var calls = new List<string>();
            var gate = new TaskCompletionSource<PublicMarketHistory>();
            // The stub records each requested range. The five-hour range waits on gate so the test
            // decides when it completes, and any other range throws so the refresh fails.
            var store = new MarketHistoryStore((range, token) =>
            {
                calls.Add(range);
                if (range == "5h") return gate.Task;
                throw new InvalidOperationException("offline");
            }, () => clock);

            await store.RefreshAsync();
            Assert.True(store.Snapshot.ConnectionFailed);
            // A second refresh at the same instant is held back by the failure back-off, so no new
            // call is made.
            await store.RefreshAsync();
            Assert.Single(calls);
            // After 61 seconds the back-off has passed and the third refresh calls the fetcher
            // again.
            clock = clock.AddSeconds(61);
            await store.RefreshAsync();
            Assert.Equal(2, calls.Count);

            store.SelectRange("5h");
            // Not awaited, so the five-hour fetch stays in flight while the range is switched.
            Task pending = store.RefreshAsync();
            Assert.True(store.Snapshot.IsLoading);
            store.SelectRange("1h");
            // The late result arrives after the switch to 1h. Returning to 5h then shows no
            // history and no loading flag, so the stale response was discarded and its loading
            // state cleared.
            gate.SetResult(LiveHour());
            await pending;
            store.SelectRange("5h");
            Assert.Null(store.Snapshot.History);
            Assert.False(store.Snapshot.IsLoading);
            // A range outside the supported set is refused with FormatException rather than
            // selected.
            Assert.Throws<FormatException>(() => store.SelectRange("2h"));
        }
    }
}
