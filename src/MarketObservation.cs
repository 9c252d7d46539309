/*
 * Turns a string timestamp and a string price in micros into a UTC observation, and discards it
 * unless it is well-formed and plausible. Sample returns null instead of throwing on bad input.
 * RelativeMarketPoint is a separate immutable holder for a level, a percent change and a segment
 * number.
 */
using System;
using System.Globalization;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    internal sealed class MarketObservation
    {
        /// <summary>
        /// Always UTC-kinded, because the constructor passes the value through AsUtc.
        /// </summary>
        internal DateTime TimestampUtc { get; }
        internal long UnitMicros { get; }
        internal bool Available { get; }

        internal MarketObservation(DateTime timestampUtc, long unitMicros, bool available)
        {
            TimestampUtc = AsUtc(timestampUtc);
            UnitMicros = unitMicros;
            Available = available;
        }

        /// <summary>
        /// Accepts only a "Z" suffix or a numeric offset, with or without fractional seconds;
        /// anything else gives null. unitMicros is parsed only when available is true, otherwise it
        /// stays 0. NumberStyles.None rejects signs, spaces and separators, so "-5" and " 5" both
        /// fail.
        /// </summary>
        internal static MarketObservation Sample(
            string updatedAt, string unitMicros, bool available, DateTime nowUtc)
        {
            string[] formats =
            {
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'",
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF" + "zzz", "yyyy-MM-dd'T'HH:mm:ss" + "zzz"
            };
            DateTimeOffset observedAt;
            if (!DateTimeOffset.TryParseExact(updatedAt, formats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out observedAt))
                return null;

            long value = 0;
            if (available && (!long.TryParse(unitMicros, NumberStyles.None,
                    CultureInfo.InvariantCulture, out value) || value < 0))
                return null;

            var sample = new MarketObservation(observedAt.UtcDateTime, value, available);
            return IsValid(sample, nowUtc) ? sample : null;
        }

        /// <summary>
        /// Requires a time after the Unix epoch and no later than nowUtc, so future-stamped
        /// readings are rejected.
        /// </summary>
        internal static bool IsValid(MarketObservation sample, DateTime nowUtc)
        {
            return sample != null &&
                sample.TimestampUtc > new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) &&
                sample.TimestampUtc <= AsUtc(nowUtc) &&
                sample.UnitMicros >= 0;
        }

        /// <summary>
        /// A value of unspecified kind is assumed to be UTC already and is relabelled rather than
        /// converted.
        /// </summary>
        internal static DateTime AsUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime()
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }

    internal sealed class RelativeMarketPoint
    {
        internal DateTime TimestampUtc { get; }
        internal double Level { get; }
        internal double ChangePercent { get; }
        internal int Segment { get; }

        internal RelativeMarketPoint(DateTime timestampUtc, double level, double changePercent, int segment)
        {
            TimestampUtc = timestampUtc;
            Level = level;
            ChangePercent = changePercent;
            Segment = segment;
        }
    }
}
