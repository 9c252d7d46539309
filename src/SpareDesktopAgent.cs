/*
 * Data types for sponsored native sessions and reward tracking, plus helpers for earnings display
 * and market flavor. In NativeRewardSession, a caller feeds Pulse with visibility and idle time.
 * Once the continuous qualifying time reaches the threshold, one signed "threshold_met" event is
 * sent; EndAsync then waits for that send and sends one "session_end". Signing, sending, identity
 * checks and the clock are all injected as delegates.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal sealed class NativeBrowserSession
    {
        public string SourceId;
        public string PlatformId;
        public string PlatformLabel;
        public string BrowserSurface;
        public IntPtr WindowHandle;
        public DateTime StartedAt;
        public int Actions;
        public SponsorOverlay Overlay;
    }

    /// <summary>
    /// The query is copied into a case-insensitive dictionary. Completed starts unset, so a waiter
    /// blocks until it is set alongside Response.
    /// </summary>
    internal sealed class NativeBrowserRequest
    {
        public readonly string Action;
        public readonly Dictionary<string, string> Query;
        public readonly ManualResetEvent Completed = new ManualResetEvent(false);
        public Dictionary<string, object> Response;
        public NativeBrowserRequest(string action, Dictionary<string, string> query)
        {
            Action = action ?? "";
            Query = query == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(query, StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class NativeRewardSession
    {
        /// <summary>
        /// Property names mirror the JSON keys of the offer.
        /// </summary>
        internal sealed class Offer
        {
            public string sessionToken { get; set; }
            public string expiresAt { get; set; }
            public int viewThresholdMs { get; set; }
            public Creative[] ads { get; set; }
            public Kill kill { get; set; }
        }
        internal sealed class Kill { public bool killed { get; set; } }
        internal sealed class Creative
        {
            public string adId { get; set; }
            public string campaignId { get; set; }
            public string surface { get; set; }
            public string brand { get; set; }
            public string adLine { get; set; }
            public string clickUrl { get; set; }
            public bool billable { get; set; }
        }
        internal sealed class Receipt
        {
            public bool accepted { get; set; }
            public bool billable { get; set; }
            public string reason { get; set; }
        }

        private readonly Offer offer; private readonly string deviceId; private readonly string paneId;
        private readonly Func<byte[], string> sign;
        private readonly Func<Dictionary<string, object>, Task<Receipt>> send;
        private readonly Func<bool> currentIdentity;
        private readonly Func<long> elapsed;
        /// <summary>
        /// Default time source, used when no elapsed delegate is injected.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly DateTime expires;
        /// <summary>
        /// continuousMs is the current unbroken qualifying streak; previousVisible records whether
        /// the last pulse qualified.
        /// </summary>
        private long lastPulse; private int continuousMs; private bool previousVisible;
        private bool attempted; private bool ended;
        /// <summary>
        /// Starts completed, so EndAsync can await it even when no threshold event was sent.
        /// </summary>
        private Task pending = Task.CompletedTask;

        internal NativeRewardSession(Offer offer, string deviceId, string paneId, Func<byte[], string> sign,
            Func<Dictionary<string, object>, Task<Receipt>> send, Func<bool> currentIdentity, Func<long> elapsed = null)
        {
            this.offer = offer; this.deviceId = deviceId; this.paneId = paneId;
            this.sign = sign; this.send = send; this.currentIdentity = currentIdentity;
            this.elapsed = elapsed ?? (() => clock.ElapsedMilliseconds);
            // An expiresAt value that cannot be parsed makes the constructor throw; a parsed value
            // is adjusted to UTC.
            expires = DateTime.Parse(offer.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
        internal SponsorCreative DisplayCreative
        {
            get { var creative = offer.ads[0]; return new SponsorCreative { Label = "广告", Brand = creative.brand, Title = creative.adLine, Body = "", Cta = "了解更多", Url = creative.clickUrl }; }
        }
        /// <summary>
        /// The gap is measured on every call, even an ignored one, so lastPulse stays current. A
        /// pulse qualifies when the pane is visible, idle is under 120000 ms and the gap is 0 to
        /// 1500 ms. Time accrues only when both this pulse and the previous one qualified, and any
        /// break resets it. Example: with 1000 ms pulses and an 8000 ms offer threshold, the
        /// effective threshold is 10000, so the eleventh consecutive qualifying pulse triggers the
        /// send.
        /// </summary>
        internal void Pulse(bool visible, int idleMs)
        {
            var now = elapsed(); var gap = now - lastPulse; lastPulse = now;
            if (ended || attempted || !currentIdentity() || DateTime.UtcNow >= expires) return;
            var qualified = visible && idleMs < 120000 && gap >= 0 && gap <= 1500;
            continuousMs = qualified && previousVisible ? continuousMs + (int)gap : 0;
            previousVisible = qualified;
            if (continuousMs < Math.Max(10000, offer.viewThresholdMs)) return;
            // Set before sending, so later pulses never send again; retries happen only inside
            // DeliverAsync.
            attempted = true;
            pending = DeliverAsync(Event("threshold_met", continuousMs, true, idleMs));
        }
        /// <summary>
        /// A second call returns at once. After the threshold send, Pulse stops counting, so
        /// session_end carries the streak at that moment, or the streak so far if nothing was sent.
        /// </summary>
        internal async Task EndAsync()
        {
            if (ended) return; ended = true; await pending;
            if (currentIdentity() && DateTime.UtcNow < expires) await DeliverAsync(Event("session_end", continuousMs, false, 0));
        }
        /// <summary>
        /// data is what gets sent. payload repeats the same values in a fixed order, with -1 and
        /// empty entries in fixed slots, and its UTF-8 JSON is what gets signed, so reordering it
        /// changes the signature. Idle under 5000 ms is "active", under 30000 ms "recent",
        /// otherwise "idle"; for example, 12000 gives "recent".
        /// </summary>
        private Dictionary<string, object> Event(string type, int visibleMs, bool visible, int idleMs)
        {
            var creative = offer.ads[0]; var version = ForcedUpdateGate.LocalVersion; const string host = "desktop";
            var data = new Dictionary<string, object> { ["eventUuid"] = Guid.NewGuid().ToString(), ["eventType"] = type, ["sessionToken"] = offer.sessionToken, ["deviceId"] = deviceId, ["adId"] = creative.adId, ["campaignId"] = creative.campaignId, ["surface"] = creative.surface, ["occurredAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture), ["visibleMs"] = visibleMs, ["viewable"] = visible, ["documentHidden"] = !visible, ["documentFocused"] = visible, ["paneId"] = paneId, ["extensionVersion"] = version, ["hostVersion"] = host, ["pointerIdleMs"] = idleMs, ["keyboardIdleMs"] = idleMs, ["attentionState"] = idleMs < 5000 ? "active" : idleMs < 30000 ? "recent" : "idle" };
            var payload = new object[] { data["eventUuid"], type, offer.sessionToken, deviceId, creative.adId, creative.campaignId, creative.surface, data["occurredAt"], visibleMs, visible, !visible, visible, paneId, -1, -1, version, host, "", idleMs, idleMs, data["attentionState"], "" };
            data["deviceSignature"] = sign(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload)));
            return data;
        }
        /// <summary>
        /// Makes at most two tries, waiting 1 s after a first failure, and stops early once
        /// identity no longer holds or the offer has expired. A second failure is swallowed, and
        /// the receipt is discarded.
        /// </summary>
        private async Task DeliverAsync(Dictionary<string, object> data)
        {
            for (var attempt = 0; attempt < 2 && currentIdentity() && DateTime.UtcNow < expires; attempt++)
            {
                try { await send(data); return; } catch { if (attempt == 0) await Task.Delay(1000); }
            }
        }
    }

    /// <summary>
    /// Amounts arrive as strings of integer micros.
    /// </summary>
    internal sealed class NativeEarnings
    {
        public string pendingMicros { get; set; }
        public string availableMicros { get; set; }
        public string paidMicros { get; set; }
        public string todayMicros { get; set; }
        public string accountStatus { get; set; }

        /// <summary>
        /// Divides by one million and shows two to four decimals: "1234567" gives "¥1.2346" and
        /// "500000" gives "¥0.50". Signed, empty or non-numeric input gives "—".
        /// </summary>
        internal static string Yuan(string micros)
        {
            decimal amount;
            if (!decimal.TryParse(micros, NumberStyles.None, CultureInfo.InvariantCulture, out amount)
                || amount < 0)
            {
                return "—";
            }
            return "¥" + (amount / 1000000m).ToString("0.00##", Localizer.DisplayCulture);
        }
    }

    internal static class ProductMarket
    {
        /// <summary>
        /// Reads version.json beside the executable on every access. It is true only when "market"
        /// equals "international", ignoring case; a missing file or any failure gives false.
        /// </summary>
        internal static bool IsInternational
        {
            get
            {
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
                    if (!File.Exists(path)) return false;
                    var values = new JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                    object market;
                    return values != null && values.TryGetValue("market", out market) &&
                        string.Equals(Convert.ToString(market), "international", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
