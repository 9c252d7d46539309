/*
 * Fetches market index history over HTTP, keeps the latest result per range in memory with paced
 * retries, and persists local market observations to a per-account binary file.
 * MarketHistoryClient requests one range, checks the media type and hands the JSON text to an
 * injected decoder. MarketHistoryStore drives an injected load delegate under one lock, a
 * generation counter and a single active CancellationTokenSource, and exposes immutable
 * MarketHistorySnapshot values for the selected range. MarketObservationCache stands apart: Append
 * builds a bounded chronological list, Save writes it through a temporary file, and Load reads it
 * back as an empty list whenever the file does not check out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SpareDesktopAgent {
    internal sealed class PublicMarketHistory {
        public int version { get; set; }
        public string market { get; set; }
        public string range { get; set; }
        public int intervalSeconds { get; set; }
        public string snapshotAt { get; set; }
        public string windowStart { get; set; }
        public string windowEnd { get; set; }
        public string nextUpdateAt { get; set; }
        public string baselineAt { get; set; }
        public string latestAt { get; set; }
        public bool available { get; set; }
        public string status { get; set; }
        public double? changePercent { get; set; }
        public Coverage coverage { get; set; }
        public Point[] points { get; set; }
        /// <summary>
        /// Maps the five accepted range codes to window lengths. Any other code throws
        /// FormatException, so callers also use it purely as a validator.
        /// </summary>
        internal static TimeSpan Duration(string range) {
            switch (range) {
            case "1h": return TimeSpan.FromHours(1); case "5h": return TimeSpan.FromHours(5); case "1d": return TimeSpan.FromDays(1); case "7d": return TimeSpan.FromDays(7); case "30d": return TimeSpan.FromDays(30); default: throw new FormatException("Unknown market range");
            }
        }
        /// <summary>
        /// Only UTC text ending in a literal Z matches, with up to seven optional fractional
        /// digits; offsets such as +02:00 are rejected. AssumeUniversal plus UtcDateTime yields a
        /// DateTime of kind Utc.
        /// </summary>
        internal static DateTime Date(string value) {
            DateTimeOffset parsed;
            if (!DateTimeOffset.TryParseExact(value, new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" }, CultureInfo.InvariantCulture,
                                              DateTimeStyles.AssumeUniversal, out parsed)) throw new FormatException("Invalid market timestamp");
            return parsed.UtcDateTime; }
        public sealed class Point { public string timestamp { get; set; } public double? index { get; set; } public int segment { get; set; }
        }
        public sealed class Coverage { public int sampleCount { get; set; } public double observedSeconds { get; set; } public bool fullWindow
        { get; set; } }
    }

    internal sealed class MarketHistoryClient:IDisposable {
        private readonly HttpClient client; private readonly Uri origin; private readonly Func<string, PublicMarketHistory> decode;
        /// <summary>
        /// A supplied handler replaces the default one, which sends no cookies and no default
        /// credentials.
        /// </summary>
        internal MarketHistoryClient(Func<string, PublicMarketHistory> decode, string origin = "https://api.market-feed.example", HttpMessageHandler handler = null) {
            this.decode = decode; this.origin = new Uri(origin);
            // Bodies larger than 524288 bytes fail while being buffered, and each request is
            // limited to 20 seconds.
            client = new(handler ?? new HttpClientHandler { UseCookies = false, UseDefaultCredentials = false }) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize =  524288
};
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json"); } internal async Task<PublicMarketHistory> LoadAsync(string range, CancellationToken cancellation) {
            // Called only for its exception, so an unknown range throws before any request is
            // sent.
            PublicMarketHistory.Duration(range);
            // A non-success status throws HttpRequestException before the body is read.
            using (var response = await client.GetAsync(new Uri(origin, "/v1/public/market/history?range=" + Uri.EscapeDataString(range)), cancellation).ConfigureAwait(false)) { response.EnsureSuccessStatusCode();
                // MediaType excludes parameters such as charset, but the comparison is exact, so a
                // missing header or another JSON type is rejected.
                if (response.Content.Headers.ContentType?.MediaType != "application/json") throw new FormatException("Expected market JSON");
                // ReadAsStringAsync takes no token here, so cancellation is checked again before
                // the injected decoder runs.
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false); cancellation.ThrowIfCancellationRequested(); return decode(json);
            } } public void Dispose() =>
            client.Dispose(); }

    /// <summary>
    /// History, Series and ReceivedUtc stay null until a load for that range has succeeded.
    /// </summary>
    internal sealed class MarketHistorySnapshot {
        internal string Range { get; } internal PublicMarketHistory History { get; } internal RelativeMarketSeries Series { get; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so either the server's stale status or data received
        /// more than 90 seconds ago is enough. With no history and no receive time, the result is
        /// false.
        /// </summary>
        internal DateTime? ReceivedUtc { get; } internal bool ConnectionFailed { get; } internal bool IsLoading { get; } internal bool IsStale(DateTime now) =>
            History?.status== "stale"||ReceivedUtc.HasValue&&(now-ReceivedUtc.Value).TotalSeconds>90;
        internal MarketHistorySnapshot(string range,PublicMarketHistory history,RelativeMarketSeries series,DateTime?received,bool failed,bool loading){
            Range=range;History=history;Series=series;ReceivedUtc=received;ConnectionFailed=failed;IsLoading=loading; } }

    internal sealed class MarketHistoryStore:IDisposable {
        private readonly object gate = new(); private readonly Func<string,CancellationToken,Task<PublicMarketHistory>> load;
        /// <summary>
        /// nextAttempts holds, per range, the earliest time RefreshAsync may start another load.
        /// </summary>
        private readonly Func<DateTime> clock; private readonly Dictionary<string,MarketHistorySnapshot> snapshots=new(); private readonly
            Dictionary<string,DateTime> nextAttempts=new();
        /// <summary>
        /// active is non-null only while a load is in flight; generation is bumped by range changes
        /// and Reset so results of older loads are discarded.
        /// </summary>
        private CancellationTokenSource active; private long generation; private bool disposed; internal event EventHandler Changed; private string selected = "1h";
        internal MarketHistoryStore(Func<string,CancellationToken,Task<PublicMarketHistory>> load,Func<DateTime> clock = null)
        {
            // Each read builds a fresh snapshot under the lock. SelectRange clears active, so
            // IsLoading refers to a load for the selected range.
            this.load=load;this.clock=clock??(()=>DateTime.UtcNow);} internal MarketHistorySnapshot Snapshot { get { lock(gate){
                MarketHistorySnapshot current;snapshots.TryGetValue(selected,out current);return new(selected,current?.History,current?.Series,current?.ReceivedUtc,current?.ConnectionFailed??false,active!=null);}
                } } internal void SelectRange(string range) {
            // Validation runs before the lock, so an unknown range throws. Selecting the current
            // range, or selecting after disposal, does nothing. An interrupted range loses its
            // retry time so switching back can load at once.
            PublicMarketHistory.Duration(range); CancellationTokenSource stop; lock(gate) { if (disposed || range == selected) return; if (active != null) nextAttempts.Remove(selected); generation++;
                stop= System.Threading.Interlocked.Exchange(ref active, null); selected= range
; }
            // Cancelling runs token callbacks synchronously, so this and the Changed handlers run
            // after the lock is released.
            stop?.Cancel(); Changed?.Invoke(this, EventArgs.Empty);
        }
        internal void Reset() {
            CancellationTokenSource stop;
            // Clears every cached snapshot and retry time and invalidates any in-flight load
            // through generation.
            lock(gate){ generation++; stop=System.Threading.Interlocked.Exchange(ref active,null); snapshots.Clear(); nextAttempts.Clear(); }
            stop?.Cancel(); Changed?.Invoke(this,EventArgs.Empty); }

        internal
async Task RefreshAsync() {
            // Returns at once when disposed, when a load is already running, or when the selected
            // range's next attempt time has not arrived.
            string range; long revision; CancellationTokenSource request; lock(gate) { if (disposed||active!=null||(nextAttempts.TryGetValue(selected,out var next)&&clock()<next))return;
                // The 60-second default is recorded before loading, so a failed load also waits 60
                // seconds before a retry.
                range=selected;revision=generation;request=new();active=request;nextAttempts[range]=clock().AddSeconds(60);}
            // Raised here so listeners see IsLoading become true.
            Changed?.Invoke(this,EventArgs.Empty);
            // A result is stored only if generation is unchanged and the request was not
            // cancelled. Any exception from the load, FromHistory or the date parsing below marks
            // ConnectionFailed while keeping the previous history. finally releases active only if
            // it still belongs to this request.
            try { var history=await load(range,request.Token).ConfigureAwait(false); var series=RelativeMarketSeries.FromHistory(history,range); lock(gate){ if(disposed||generation!=revision||request.IsCancellationRequested)return;var now=clock();snapshots[range]=new(range,history,series,now,false,false);
                    // When the server snapshot is within 120 seconds of the local clock, the next
                    // attempt follows nextUpdateAt clamped to 1–60 seconds: 15 seconds ahead gives
                    // 15, a past time gives 1, five minutes ahead gives 60. Otherwise the
                    // 60-second default stays.
                    if(Math.Abs((now-
PublicMarketHistory.Date(history.snapshotAt)).TotalSeconds)<120)nextAttempts[range]=now.AddSeconds(Math.Max(1,Math.Min(60,(PublicMarketHistory.Date(history.nextUpdateAt)-now).TotalSeconds))); } }
            catch { lock(gate){ if(disposed||generation!=revision||request.IsCancellationRequested)return; snapshots.TryGetValue(range,out var current);snapshots[range]=new(range,current?.History,current?.Series,current?.ReceivedUtc,true,false);}
            } finally { lock(gate) { if(ReferenceEquals(active,request))active=null; } Changed?.Invoke(this,EventArgs.Empty); }
        } public void Dispose() { lock(gate) disposed = true; Reset(); }
    }

    /// <summary>
    /// File layout: a 44-byte header of magic, version, a 32-byte scope hash and a record count,
    /// then 17-byte records of ticks, micros and a flag byte.
    /// </summary>
    internal sealed class MarketObservationCache {
        /// <summary>
        /// The file limit is 8 MiB, and 32 MiB for everything in the directory.
        /// </summary>
        internal const int MaximumSamples = 43202, MaximumFileBytes = 8 * 1024 * 1024, MaximumDirectoryBytes = 32 * 1024 * 1024; const int Magic = 0x534D4B54, Version = 1,
            HeaderBytes = 44, RecordBytes = 17; internal static readonly TimeSpan Retention = TimeSpan.FromDays(30); private readonly string directory; private readonly byte[] scopeHash; internal string
                  ScopeId { get; } internal string FilePath { get; } internal MarketObservationCache(string userId, string deviceId, string directory = null) {
            // Both IDs must be non-empty and at most 1024 UTF-8 bytes each.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(deviceId) || System.Text.Encoding.UTF8.GetByteCount(userId) > 1024 || System.Text.Encoding.UTF8.GetByteCount(deviceId) > 1024)
                throw new ArgumentException("Market cache requires bounded public account and device IDs.");
            // Byte-length prefixes keep scopes distinct: user "a:b" with device "c" gives
            // "v1:3:a:b:1:c", while user "a" with device "b:c" gives "v1:1:a:3:b:c".
            string scope = "v1:" + System.Text.Encoding.UTF8.GetByteCount(userId) + ":" + userId + ":" + System.Text.Encoding.UTF8.GetByteCount(deviceId) + ":" + deviceId;
            using (var sha = System.Security.Cryptography.SHA256.Create()) scopeHash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(scope));
            // ScopeId is the hash as 64 lowercase hex characters and names the file, so the raw
            // IDs never appear in the path.
            ScopeId = BitConverter.ToString(scopeHash).Replace("-", "").ToLowerInvariant();
            this.directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spare", "desktop-agent", "market-observations-v1");
            FilePath = Path.Combine(this.directory, ScopeId + ".bin"); } internal IReadOnlyList<MarketObservation> Load(DateTime nowUtc) {
            // A missing directory or file, a reparse point, or a directory at the file path all
            // yield an empty list.
            try { if (!SafeDirectory() || !SafeFile(FilePath)) return Array.Empty<MarketObservation>();
                using (var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (file.Length < HeaderBytes || file.Length > MaximumFileBytes) return Array.Empty<MarketObservation>();
                    using (var reader = new BinaryReader(file, System.Text.Encoding.UTF8, false)) {
                        // The stored hash must equal this instance's, so a file written for
                        // another scope is ignored.
                        if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version || !reader.ReadBytes(32).SequenceEqual(scopeHash))
    return Array.Empty<MarketObservation>();
                        // The length must match the count exactly: two records need 44 + 2 × 17 =
                        // 78 bytes.
                        int count = reader.ReadInt32(); if (count < 0 || count > MaximumSamples || file.Length != HeaderBytes + (long)count * RecordBytes) return Array.Empty<MarketObservation>();
                        var samples = new List<MarketObservation>(count);
                        var previous = DateTime.MinValue; var cutoff = MarketObservation.AsUtc(nowUtc).Subtract(Retention);
                        for (int i = 0; i < count; i++) {
                            long ticks = reader.ReadInt64(); long micros = reader.ReadInt64();
                            // Only flag values 0 and 1 are accepted.
                            byte flags = reader.ReadByte(); if (flags > 1) return Array.Empty<MarketObservation>();
                            var value = new MarketObservation(new DateTime(ticks, DateTimeKind.Utc), micros, flags == 1);
                            // One invalid or non-increasing record discards the whole file, not
                            // just that record.
                            if (!MarketObservation.IsValid(value, nowUtc) || value.TimestampUtc <= previous) return Array.Empty<MarketObservation>();
                            // Records older than 30 days still take part in the ordering check but
                            // are not returned.
                            previous = value.TimestampUtc; if (value.TimestampUtc >= cutoff) samples.Add(value); }
                        return samples.AsReadOnly(); } }
            } catch { return Array.Empty<MarketObservation>(); }
        } internal void Save(IReadOnlyList<MarketObservation> observations, DateTime nowUtc) {
            if (observations == null || observations.Count > MaximumSamples) throw new InvalidDataException("Invalid market sample count.");
            var previous = DateTime.MinValue; var cutoff = MarketObservation.AsUtc(nowUtc).Subtract(Retention);
            var retained = new List<MarketObservation>(observations.Count);
            foreach (var value in observations) {
                // Unlike Load, Save throws on bad input instead of skipping it.
                if (!MarketObservation.IsValid(value, nowUtc) || value.TimestampUtc <= previous) throw new InvalidDataException("Market samples must be valid and strictly chronological.");
                previous = value.TimestampUtc; if (value.TimestampUtc >= cutoff) retained.Add(value);
            } long size = HeaderBytes + (long)retained.Count * RecordBytes;
            if (size > MaximumFileBytes) throw new IOException("Market cache file quota exceeded.");
            Directory.CreateDirectory(directory);
            if (!SafeDirectory() || (File.Exists(FilePath) && !SafeFile(FilePath))) throw new IOException("Invalid market cache location.");
            // Every entry counts against the quota, including other scopes' files, this scope's
            // current file and leftover temporary files. A subdirectory or reparse point aborts
            // the save. Subtracting from the limit avoids overflow.
            long sum = 0; foreach (var path in Directory.EnumerateFileSystemEntries(directory)) { if (!SafeFile(path)) throw new IOException("Invalid market cache directory entry."); long length = new FileInfo(path).Length; if (length > MaximumDirectoryBytes - sum) throw new IOException("Market cache directory quota exceeded."); sum += length; }
            if (size > MaximumDirectoryBytes - sum) throw new IOException("Market cache directory quota exceeded.");
            // The random name and CreateNew keep concurrent saves from sharing a temporary file.
            string temp = Path.Combine(directory, ScopeId + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try { using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { using (var writer = new BinaryWriter(file, System.Text.Encoding.UTF8, false)) {
                    writer.Write(Magic); writer.Write(Version); writer.Write(scopeHash); writer.Write(retained.Count);
                    // Unavailable samples are written with zero micros.
                    foreach (var value in retained) { writer.Write(value.TimestampUtc.Ticks); writer.Write(value.Available ? value.UnitMicros : 0L); writer.Write((byte)(value.Available ? 1 : 0)); }
                    // Data reaches the disk before the temporary file replaces the real one.
                    writer.Flush(); file.Flush(true);
                } }
                // Replace swaps over an existing file and Move handles the first save. If either
                // fails, finally deletes the temporary file.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null); else File.Move(temp, FilePath);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        } internal static IReadOnlyList<MarketObservation> Append(IReadOnlyList<MarketObservation> history, MarketObservation sample, DateTime nowUtc) {
            // Unlike Save, Append never throws for bad elements; it filters them.
            history = history ?? Array.Empty<MarketObservation>(); var cutoff = MarketObservation.AsUtc(nowUtc).Subtract(Retention);
            var kept = new List<MarketObservation>(Math.Min(MaximumSamples + 1, history.Count + 1));
            // Invalid, expired or out-of-order entries are dropped silently. Of equal timestamps,
            // only the first is kept.
            foreach (var value in history) if (MarketObservation.IsValid(value, nowUtc) && value.TimestampUtc >= cutoff && (kept.Count == 0 || value.TimestampUtc > kept[kept.Count - 1].TimestampUtc)) kept.Add(value);
            if (MarketObservation.IsValid(sample, nowUtc) && sample.TimestampUtc >= cutoff && (kept.Count == 0 || sample.TimestampUtc > kept[kept.Count - 1].TimestampUtc)) kept.Add(sample);
            // Drops the oldest entries so at most MaximumSamples remain.
            if (kept.Count > MaximumSamples) kept.RemoveRange(0, kept.Count - MaximumSamples);
            // When nothing was dropped or added, the original instance is returned unchanged.
            return kept.Count == history.Count && kept.SequenceEqual(history) ? history : kept.AsReadOnly();
        }
        /// <summary>
        /// A directory that is a reparse point is rejected.
        /// </summary>
        private bool SafeDirectory() => Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0;
        /// <summary>
        /// Rejects missing paths, directories and reparse points.
        /// </summary>
        private static bool SafeFile(string path) => File.Exists(path) && (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
    }
}
