/*
 * Turns market history into a relative series in which the first usable sample is level 100 and
 * later samples are percentages of it. FromHistory checks a server-sent history against a strict
 * contract and copies its points and coverage figures, throwing FormatException on any mismatch.
 * Build works out the same figures locally from raw observations over a window ending at a given
 * time. It splits the line into segments at gaps and unusable samples, then thins the points with
 * Reduce for plotting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Setters are private, so a series is filled once by one of the two factory methods and read
    /// only afterwards.
    /// </summary>
    internal sealed class RelativeMarketSeries
    {
        internal IReadOnlyList<RelativeMarketPoint> Points { get; private set; }
        internal DateTime WindowStartUtc { get; private set; }
        internal DateTime WindowEndUtc { get; private set; }
        internal DateTime? BaselineTimestampUtc { get; private set; }
        internal RelativeMarketPoint LatestPoint { get; private set; }
        /// <summary>
        /// Null when no current value can be vouched for: in FromHistory when the history is not
        /// available, in Build when the newest in-window observation produced no point.
        /// </summary>
        internal double? CurrentLevel { get; private set; }
        internal double? ChangePercent { get; private set; }
        internal bool IsStale { get; private set; }
        internal bool HasPartialCoverage { get; private set; }
        internal int ValidSampleCount { get; private set; }
        internal TimeSpan ObservedDuration { get; private set; }
        internal double CoverageFraction { get; private set; }

        internal static RelativeMarketSeries FromHistory(PublicMarketHistory history, string expectedRange)
        {
            bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
            var expected = PublicMarketHistory.Duration(expectedRange);
            // The contract is version 1, the global market, a one-minute interval, at most 600
            // points and exactly the requested range key.
            if (history == null || history.version != 1 || history.market != "global" ||
                history.range != expectedRange || history.intervalSeconds != 60 ||
                history.points == null || history.points.Length > 600 || history.coverage == null)
                throw new FormatException("Invalid market contract");
            var start = PublicMarketHistory.Date(history.windowStart);
            var end = PublicMarketHistory.Date(history.windowEnd);
            // For a one-hour range the window must span exactly 60 minutes ending on a whole
            // minute, sampleCount may be at most 61, observedSeconds at most 3600, and fullWindow
            // is true only when observedSeconds is exactly 3600; available must match status being
            // live.
            if (end - start != expected || end.Ticks % TimeSpan.TicksPerMinute != 0 || end.Year < 1971 ||
                PublicMarketHistory.Date(history.snapshotAt) != end ||
                PublicMarketHistory.Date(history.nextUpdateAt) != end.AddMinutes(1) ||
                history.available != (history.status == "live") ||
                (history.status != "live" && history.status != "stale" && history.status != "unavailable") ||
                history.coverage.sampleCount < history.points.Length ||
                history.coverage.sampleCount > expected.TotalMinutes + 1 ||
                !Finite(history.coverage.observedSeconds) || history.coverage.observedSeconds < 0 ||
                history.coverage.observedSeconds > expected.TotalSeconds ||
                history.coverage.fullWindow != (history.coverage.observedSeconds == expected.TotalSeconds))
                throw new FormatException("Invalid market window");
            var points = new List<RelativeMarketPoint>();
            foreach (var point in history.points)
            {
                // Timestamps must lie on whole minutes inside the window and strictly increase,
                // and segment numbers may not decrease.
                if (point == null || !point.index.HasValue || !Finite(point.index.Value) ||
                    point.index.Value < 0 || point.segment < 0) throw new FormatException("Invalid market point");
                var timestamp = PublicMarketHistory.Date(point.timestamp);
                var previous = points.LastOrDefault();
                if (timestamp < start || timestamp > end || timestamp.Ticks % TimeSpan.TicksPerMinute != 0 ||
                    previous != null && (timestamp <= previous.TimestampUtc || point.segment < previous.Segment))
                    throw new FormatException("Invalid market ordering");
                // The server index is already the level, so an index of 103.5 gives a change of
                // 3.5.
                points.Add(new RelativeMarketPoint(timestamp, point.index.Value, point.index.Value - 100, point.segment));
            }
            var historyBaseline = history.baselineAt != null ? (DateTime?)PublicMarketHistory.Date(history.baselineAt) : null;
            var historyLatest = history.latestAt != null ? (DateTime?)PublicMarketHistory.Date(history.latestAt) : null;
            var first = points.FirstOrDefault();
            var last = points.LastOrDefault();
            // baselineAt must equal the first point's time (both absent with no points), and that
            // point must be exactly 100. A live history must end with a point at windowEnd whose
            // changePercent matches index minus 100 within 0.00001; a history that is not live
            // must carry no changePercent.
            if (historyBaseline != first?.TimestampUtc || (first != null && first.Level != 100) ||
                (historyLatest.HasValue && (historyLatest.Value < start || historyLatest.Value > end)) ||
                (last != null && (!historyLatest.HasValue || last.TimestampUtc > historyLatest.Value)) ||
                (history.available ? historyLatest != end || last == null || last.TimestampUtc != end ||
                 !history.changePercent.HasValue || !Finite(history.changePercent.Value) ||
                 Math.Abs(history.changePercent.Value - last.ChangePercent) >= 0.00001 :
                 history.changePercent.HasValue))
                throw new FormatException("Invalid market baseline");
            return new RelativeMarketSeries
            {
                WindowStartUtc = start,
                WindowEndUtc = end,
                BaselineTimestampUtc = historyBaseline,
                Points = points.AsReadOnly(),
                LatestPoint = last,
                CurrentLevel = history.available ? last?.Level : null,
                ChangePercent = history.changePercent,
                IsStale = history.status == "stale",
                HasPartialCoverage = !history.coverage.fullWindow,
                ValidSampleCount = history.coverage.sampleCount,
                ObservedDuration = TimeSpan.FromSeconds(history.coverage.observedSeconds),
                CoverageFraction = history.coverage.observedSeconds / expected.TotalSeconds
            };
        }

        /// <summary>
        /// range must be positive and no longer than the cache retention; maxPlotPoints is clamped
        /// to 0..600 before thinning.
        /// </summary>
        internal static RelativeMarketSeries Build(IReadOnlyList<MarketObservation> observations,
            TimeSpan range, DateTime nowUtc, int maxPlotPoints = 600)
        {
            if (range <= TimeSpan.Zero || range > MarketObservationCache.Retention)
                throw new ArgumentOutOfRangeException("range");
            nowUtc = MarketObservation.AsUtc(nowUtc);
            var rangeStart = nowUtc.Subtract(range);
            var byTimestamp = new Dictionary<DateTime, MarketObservation>();
            DateTime? latestAccepted = null;
            // A null list acts as empty and future observations are skipped. latestAccepted also
            // counts samples before the window, so staleness reflects old data. Duplicate
            // timestamps keep the last occurrence.
            foreach (var value in observations ?? Array.Empty<MarketObservation>())
            {
                if (value == null || value.TimestampUtc > nowUtc) continue;
                if (!latestAccepted.HasValue || value.TimestampUtc > latestAccepted.Value)
                    latestAccepted = value.TimestampUtc;
                if (value.TimestampUtc >= rangeStart) byTimestamp[value.TimestampUtc] = value;
            }
            var ordered = byTimestamp.Values.OrderBy(value => value.TimestampUtc).ToList();
            // The baseline is the earliest in-window sample that is available with positive
            // UnitMicros; without one the series has no points.
            var baseline = ordered.FirstOrDefault(value => value.Available && value.UnitMicros > 0);
            var relative = new List<RelativeMarketPoint>(ordered.Count);
            var segment = 0;
            DateTime? previousTimestamp = null;
            var observedDuration = TimeSpan.Zero;
            if (baseline != null)
            {
                foreach (var observation in ordered)
                {
                    // Samples before the baseline, unavailable ones and those with negative
                    // UnitMicros are dropped and break the line: the segment number rises and the
                    // next kept sample measures no gap. A UnitMicros of zero is kept and plots at
                    // level 0.
                    if (observation.TimestampUtc < baseline.TimestampUtc || !observation.Available ||
                        observation.UnitMicros < 0)
                    {
                        previousTimestamp = null;
                        ++segment;
                        continue;
                    }
                    // With a baseline of 2,000,000 micros, a sample of 2,100,000 gives ratio 1.05,
                    // level 105 and change 5.
                    var ratio = (double)observation.UnitMicros / baseline.UnitMicros;
                    if (previousTimestamp.HasValue)
                    {
                        var gap = observation.TimestampUtc - previousTimestamp.Value;
                        // Gaps over 90 seconds open a new segment and add nothing to
                        // observedDuration.
                        if (gap.TotalSeconds > 90) ++segment;
                        else observedDuration += gap;
                    }
                    relative.Add(new RelativeMarketPoint(observation.TimestampUtc, ratio * 100,
                        (ratio - 1) * 100, segment));
                    previousTimestamp = observation.TimestampUtc;
                }
            }
            var first = relative.FirstOrDefault();
            var last = relative.LastOrDefault();
            // ordered.Last() runs only when last is non-null, so ordered has at least one element
            // there.
            var fullCoverage = last != null && last.TimestampUtc == ordered.Last().TimestampUtc;
            // Full only with at least two points, none dropped, one unbroken segment, and both
            // ends within 90 seconds of the window edges.
            var fullWindow = relative.Count >= 2 && relative.Count == ordered.Count &&
                             first.Segment == last.Segment &&
                             (first.TimestampUtc - rangeStart).TotalSeconds <= 90 &&
                             (nowUtc - last.TimestampUtc).TotalSeconds <= 90;
            return new RelativeMarketSeries
            {
                WindowStartUtc = rangeStart,
                WindowEndUtc = nowUtc,
                BaselineTimestampUtc = baseline?.TimestampUtc,
                Points = Reduce(relative, Math.Min(600, Math.Max(0, maxPlotPoints))),
                LatestPoint = last,
                CurrentLevel = fullCoverage ? (double?)last.Level : null,
                ChangePercent = fullCoverage ? (double?)last.ChangePercent : null,
                IsStale = latestAccepted.HasValue && (nowUtc - latestAccepted.Value).TotalSeconds > 150,
                HasPartialCoverage = !fullWindow,
                ValidSampleCount = relative.Count,
                ObservedDuration = observedDuration,
                CoverageFraction = Math.Min(1, Math.Max(0, observedDuration.TotalSeconds / range.TotalSeconds))
            };
        }

        /// <summary>
        /// Keeps the first and last points plus each bucket's lowest and highest level, so spikes
        /// survive thinning. With 1000 points and limit 600 there are 299 buckets over 998 interior
        /// points; the first covers indices 1 to 3, and at most 2 + 2 × 299 = 600 are kept. The
        /// SortedSet merges a bucket's minimum and maximum when they coincide and yields time
        /// order.
        /// </summary>
        private static IReadOnlyList<RelativeMarketPoint> Reduce(List<RelativeMarketPoint> points, int limit)
        {
            if (limit == 0) return Array.Empty<RelativeMarketPoint>();
            if (points.Count <= limit) return points.AsReadOnly();
            // One slot keeps the newest point; limits of 2 or 3 give zero buckets, leaving only
            // the first and last.
            if (limit == 1) return Array.AsReadOnly(new[] { points[points.Count - 1] });
            var selected = new SortedSet<int> { 0, points.Count - 1 };
            var buckets = (limit - 2) / 2;
            var span = points.Count - 2;
            for (var bucket = 0; bucket < buckets; ++bucket)
            {
                var start = 1 + bucket * span / buckets;
                var end = 1 + (bucket + 1) * span / buckets;
                var minimum = start;
                var maximum = start;
                for (var index = start; index < end; ++index)
                {
                    if (points[index].Level < points[minimum].Level) minimum = index;
                    // Ties resolve to the earliest minimum and the latest maximum in the bucket.
                    if (points[index].Level >= points[maximum].Level) maximum = index;
                }
                selected.Add(minimum);
                selected.Add(maximum);
            }
            return Array.AsReadOnly(selected.Select(index => points[index]).ToArray());
        }
    }
}
