// Stand-in for the Spare service, which these machines cannot reach: the account API (guest,
// e-mail register / sign-in / bind / reset with mailed codes, overview and earnings), reward offers
// and device-signed receipts, the public market history, the device link with its web login page,
// and the update manifest. Its state (users, devices, tokens, challenges, offers, receipts,
// earnings, market samples, link requests) lives in memory for the life of the process, and every
// answer is computed from it. Its stdout is the mail: each verification code is printed as
//   mail to=<email> code=<6 digits> purpose=<intent> challenge=<id>
//
// Start alone:  dotnet run --project stubs/SpareService -- --port 18080 --version 0.7.0
// and point the program at it:
//   SPARE_API_BASE=http://127.0.0.1:18080 SPARE_WEB_BASE=http://127.0.0.1:18080
//   SPARE_UPDATE_ENDPOINT=http://127.0.0.1:18080/v1/client/update
// Options (or environment): --port (SPARE_SERVICE_PORT, 18080); --version (SPARE_SERVICE_VERSION,
// 0.7.0), the release the manifest offers; --package PATH (SPARE_SERVICE_PACKAGE), a release file
// whose SHA-256 the manifest carries (without one the manifest has none and the client refuses to
// install). Admin, so refused and re-authorized devices can be seen: GET /__admin/devices, /__admin/links;
// POST /__admin/revoke?device=ID (its tokens answer 401), /__admin/reauthorize?device=ID (409 until
// a signed version upgrade), /__admin/release?version=X (no version: the manifest answers 503);
// send admin POSTs with a body, even an empty one (curl -d ''): the listener refuses a POST with no length.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace SpareService;

static class Program
{
    static void Main(string[] args)
    {
        string Option(string name, string variable, string fallback)
        {
            var at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(variable) ?? fallback;
        }
        var port = int.Parse(Option("--port", "SPARE_SERVICE_PORT", "18080"), CultureInfo.InvariantCulture);
        var service = new Service(Version.Parse(Option("--version", "SPARE_SERVICE_VERSION", "0.7.0")),
            Option("--package", "SPARE_SERVICE_PACKAGE", null));
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Spare stand-in on http://127.0.0.1:{port}, offering release {service.Release}");
        // The market is sampled every minute the service runs; a 5 s tick catches each new minute.
        using var sampler = new Timer(_ => service.Sample(DateTime.UtcNow), null, 0, 5000);
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => service.Handle(context));
        }
    }
}

sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

sealed record Html(int Status, string Body);

sealed class Service(Version release, string package)
{
    sealed class User { public string Id, Email, DisplayName; public byte[] Salt, Hash; public List<(DateTime At, long Micros)> Credits = new(); }
    sealed class Device
    {
        public string Id, UserId, PublicKey, Label, Platform, ClientVersion; public bool Linked, Reauthorize;
        public JsonObject Consent, Status; public Dictionary<string, JsonObject> Attention = new(); public HashSet<string> Nonces = new();
    }
    sealed class Challenge { public string Id, Code, Email, Intent, PublicKey, GuestUserId; public byte[] Salt, Hash; public DateTime Expires; public int Attempts; }
    sealed class Campaign { public string Id, Brand, AdLine; public long BidMicros, BudgetMicros; }
    sealed class Offer { public string Token, DeviceId, Surface; public Campaign Campaign; public long PriceMicros, UnitMicros; public DateTime Expires; public bool Credited, Ended; }
    sealed class Link { public string Id, Secret, PublicKey, Label, Platform, ClientVersion, DeviceId; public DateTime Expires; public bool Completed; }

    const int ThresholdMs = 10000;
    const long FloorMicros = 12000;
    static readonly TimeSpan Settlement = TimeSpan.FromDays(7);
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly object gate = new();
    readonly Dictionary<string, User> users = new();
    readonly Dictionary<string, Device> devices = new();
    readonly Dictionary<string, string> tokens = new(); // token -> device id; the device names the user
    readonly Dictionary<string, Challenge> challenges = new();
    readonly Dictionary<string, Offer> offers = new();
    readonly Dictionary<string, Link> links = new();
    readonly HashSet<string> receipts = new(); // event uuids already answered
    readonly SortedDictionary<DateTime, long> samples = new(); // minute -> unit micros paid per accepted view
    readonly Dictionary<DateTime, (long Sum, int Count)> paid = new();
    readonly string packageHash = package == null ? null : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant();
    // The advertisers whose budgets pay for views; the price moves as their budgets run out.
    readonly List<Campaign> campaigns = new()
    {
        new() { Id = "cmp-notes", Brand = "墨记笔记", AdLine = "把 AI 的回答一键存进知识库", BidMicros = 36000, BudgetMicros = 3_000_000 },
        new() { Id = "cmp-cloud", Brand = "云栈算力", AdLine = "按秒计费的 GPU，跑模型不排队", BidMicros = 30000, BudgetMicros = 3_000_000 },
        new() { Id = "cmp-learn", Brand = "知行课堂", AdLine = "用 AI 学编程，七天入门", BidMicros = 24000, BudgetMicros = 3_000_000 },
    };

    public Version Release { get; private set; } = release;

    public void Handle(HttpListenerContext context)
    {
        int status = 200; string type = "application/json; charset=utf-8", text;
        try
        {
            var reply = Route(context.Request);
            if (reply is Html html) { status = html.Status; type = "text/html; charset=utf-8"; text = html.Body; }
            else text = JsonSerializer.Serialize(reply, Json);
        }
        catch (Exception error)
        {
            status = error is ApiException api ? api.Status : error is JsonException or FormatException ? 400 : 500;
            text = JsonSerializer.Serialize(new { error = ((HttpStatusCode)status).ToString(), message = status == 400 && error is not ApiException ? "请求格式不正确。" : error.Message }, Json);
        }
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {status}");
        var bytes = Encoding.UTF8.GetBytes(text);
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        // A caller that hung up, or a request the listener already refused itself (a POST with
        // no length gets its 411), must not end the service.
        catch (Exception error) when (error is ObjectDisposedException or HttpListenerException or IOException) { }
    }

    object Route(HttpListenerRequest request)
    {
        var raw = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        var form = request.ContentType?.StartsWith("application/x-www-form-urlencoded") == true ? HttpUtility.ParseQueryString(raw) : null;
        var body = form == null && raw.Trim().Length > 0 ? JsonNode.Parse(raw) as JsonObject ?? throw new ApiException(400, "请求体必须是 JSON 对象。") : new JsonObject();
        var query = request.QueryString;
        var header = request.Headers["Authorization"];
        var bearer = header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : null;
        lock (gate)
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /v1/auth/native/guest": return Guest(body);
                case "POST /v1/auth/native/email/password": return Password(body, bearer);
                case "POST /v1/auth/native/email/password/reset": return Reset(body);
                case "POST /v1/auth/native/email/verify": return Verify(body, bearer);
                case "GET /v1/native/account/overview": return Overview(Authorize(bearer));
                case "POST /v2/serve": return Serve(Authorize(bearer), body);
                case "POST /v1/metrics": return Metrics(Authorize(bearer), body);
                case "POST /v1/native-attention": return Attention(Authorize(bearer), body);
                case "GET /v1/public/market/history": return History(query["range"]);
                case "POST /v1/devices/link/start": return LinkStart(body);
                case "POST /v1/devices/link/complete": return LinkComplete(body);
                case "GET /login/user": return LoginPage(query["next"], null, 200);
                case "POST /login/user": return Login(form ?? new());
                case "POST /v1/device/consent":
                {
                    var device = Authorize(bearer);
                    device.Consent = body;
                    return new { @base = Flag(body, "base"), enhanced = Flag(body, "enhanced") };
                }
                case "POST /v1/native-status":
                {
                    Authorize(bearer).Status = body;
                    return new { accepted = true, receivedAt = Stamp(DateTime.UtcNow) };
                }
                case "POST /v1/device/version-upgrade": return Upgrade(Authorize(bearer, upgrading: true), body);
                case "GET /v1/client/update": return Manifest(query);
                case "GET /__admin/devices":
                    return devices.Values.Select(d => new
                    {
                        id = d.Id, userId = d.UserId, email = users[d.UserId].Email, kind = d.Linked ? "linked" : "native",
                        clientVersion = d.ClientVersion, reauthorize = d.Reauthorize, tokens = tokens.Count(t => t.Value == d.Id),
                        consent = d.Consent, status = d.Status, attention = d.Attention.Keys,
                    }).ToList();
                case "GET /__admin/links":
                    return links.Values.Select(l => new
                    {
                        linkId = l.Id, authorizationUrl = "/devices/link/" + l.Id, label = l.Label,
                        status = l.Completed ? "completed" : l.DeviceId != null ? "approved" : DateTime.UtcNow >= l.Expires ? "expired" : "pending",
                    }).ToList();
                case "POST /__admin/revoke":
                {
                    var device = Find(query["device"]);
                    var revoked = tokens.Where(t => t.Value == device.Id).Select(t => t.Key).ToList();
                    revoked.ForEach(t => tokens.Remove(t));
                    return new { device = device.Id, revoked = revoked.Count };
                }
                case "POST /__admin/reauthorize":
                {
                    var device = Find(query["device"]);
                    device.Reauthorize = true;
                    return new { device = device.Id, reauthorize = true };
                }
                case "POST /__admin/release":
                    // Without a version the release is withdrawn and the manifest answers 503.
                    Release = query["version"] == null ? null : Version.TryParse(query["version"], out var version) ? version : throw new ApiException(400, "版本号无效。");
                    return new { release = Release?.ToString() };
                default: throw new ApiException(404, "没有这个接口。");
            }
    }

    // ---- accounts ----

    object Guest(JsonObject body)
    {
        var user = NewUser(null);
        return Authenticated(user, NewDevice(user, body, Ed25519Key(Text(body, "publicKey"))));
    }

    object Password(JsonObject body, string bearer)
    {
        var email = Email(body); var password = NewPassword(body); var key = Ed25519Key(Text(body, "publicKey"));
        var intent = Text(body, "intent"); var existing = FindUser(email); string guest = null;
        switch (intent)
        {
            case "register":
                if (existing != null) throw new ApiException(409, "该邮箱已注册，请直接登录。");
                break;
            case "sign_in":
                if (existing == null || !Matches(existing, password)) throw new ApiException(401, "邮箱或密码不正确。");
                break;
            case "bind":
                var device = Authorize(bearer);
                if (users[device.UserId].Email != null) throw new ApiException(409, "当前账户已绑定邮箱。");
                if (existing != null) throw new ApiException(409, "该邮箱已被其他账户使用。");
                // Binding makes the guest device the account's device, so it must keep its key.
                if (device.PublicKey != key) throw new ApiException(400, "绑定必须沿用本机设备密钥。");
                guest = device.UserId;
                break;
            default: throw new ApiException(400, "未知的登录方式。");
        }
        return Mail(email, intent, intent == "sign_in" ? null : password, key, guest);
    }

    object Reset(JsonObject body)
    {
        var email = Email(body); var password = NewPassword(body); var key = Ed25519Key(Text(body, "publicKey"));
        if (FindUser(email) == null) throw new ApiException(404, "该邮箱尚未注册。");
        return Mail(email, "reset", password, key, null);
    }

    object Mail(string email, string intent, string password, string key, string guest)
    {
        var challenge = new Challenge
        {
            Id = NewId("ch"), Code = RandomNumberGenerator.GetInt32(1000000).ToString("D6", CultureInfo.InvariantCulture),
            Email = email, Intent = intent, PublicKey = key, GuestUserId = guest, Expires = DateTime.UtcNow.AddMinutes(10),
        };
        // The new password is held only as a hash until the code proves the mailbox.
        if (password != null) (challenge.Salt, challenge.Hash) = HashPassword(password);
        challenges[challenge.Id] = challenge;
        Console.WriteLine($"mail to={email} code={challenge.Code} purpose={intent} challenge={challenge.Id}");
        return new { authenticated = false, verificationRequired = true, challengeId = challenge.Id };
    }

    object Verify(JsonObject body, string bearer)
    {
        if (!challenges.TryGetValue(Text(body, "challengeId") ?? "", out var challenge) || DateTime.UtcNow >= challenge.Expires)
            throw new ApiException(400, "验证码已失效，请重新获取。");
        if (Text(body, "code") != challenge.Code)
        {
            // Five wrong codes spend the challenge, so a code cannot be guessed.
            if (++challenge.Attempts >= 5) { challenges.Remove(challenge.Id); throw new ApiException(400, "验证码错误次数过多，请重新获取。"); }
            throw new ApiException(400, "验证码不正确。");
        }
        if (Text(body, "publicKey") != challenge.PublicKey) throw new ApiException(400, "设备密钥与验证请求不一致。");
        challenges.Remove(challenge.Id);
        var user = FindUser(challenge.Email);
        Device device;
        switch (challenge.Intent)
        {
            case "register":
            case "bind":
                if (user != null) throw new ApiException(409, "该邮箱已注册，请直接登录。");
                if (challenge.Intent == "register") { user = NewUser(challenge.Email); device = NewDevice(user, body, challenge.PublicKey); }
                else
                {
                    device = Authorize(bearer);
                    if (device.UserId != challenge.GuestUserId) throw new ApiException(403, "绑定请求与当前游客身份不符。");
                    user = users[device.UserId];
                    user.Email = challenge.Email; user.DisplayName = NameOf(challenge.Email);
                }
                (user.Salt, user.Hash) = (challenge.Salt, challenge.Hash);
                break;
            case "reset":
                (user.Salt, user.Hash) = (challenge.Salt, challenge.Hash);
                device = NewDevice(user, body, challenge.PublicKey);
                break;
            default:
                device = NewDevice(user, body, challenge.PublicKey);
                break;
        }
        return Authenticated(user, device);
    }

    object Overview(Device device)
    {
        var user = users[device.UserId]; var now = DateTime.UtcNow;
        string Sum(Func<(DateTime At, long Micros), bool> which) => user.Credits.Where(which).Sum(c => c.Micros).ToString(CultureInfo.InvariantCulture);
        return new
        {
            user = UserJson(user),
            // Credits stay pending for the settlement period, then become available; nothing is
            // paid out here, since withdrawals are not part of this service.
            earnings = new
            {
                pendingMicros = Sum(c => now - c.At < Settlement), availableMicros = Sum(c => now - c.At >= Settlement),
                paidMicros = "0", todayMicros = Sum(c => c.At.Date == now.Date),
                accountStatus = user.Email != null ? "normal" : "unverified",
            },
            identities = new { email = user.Email, emailVerified = user.Email != null, guest = user.Email == null, devices = devices.Values.Count(d => d.UserId == user.Id) },
        };
    }

    // ---- rewards ----

    object Serve(Device device, JsonObject body)
    {
        if (users[device.UserId].Email == null) throw new ApiException(403, "绑定邮箱后才能获得收益。");
        var quote = Quote();
        if (quote == null) return new { kill = new { killed = false }, ads = Array.Empty<object>(), viewThresholdMs = ThresholdMs };
        var offer = new Offer
        {
            Token = NewId("ses"), DeviceId = device.Id, Surface = Text(body, "surface") ?? "desktop_codex", Campaign = quote.Value.Campaign,
            PriceMicros = quote.Value.Price, UnitMicros = quote.Value.Unit, Expires = DateTime.UtcNow.AddMinutes(15),
        };
        offers[offer.Token] = offer;
        var campaign = offer.Campaign;
        return new
        {
            sessionToken = offer.Token, expiresAt = Stamp(offer.Expires, true), viewThresholdMs = ThresholdMs, kill = new { killed = false },
            ads = new[] { new { adId = "ad-" + campaign.Id, campaignId = campaign.Id, surface = offer.Surface, brand = campaign.Brand, adLine = campaign.AdLine, clickUrl = "https://advertiser.example/" + campaign.Id, billable = true } },
        };
    }

    object Metrics(Device device, JsonObject body)
    {
        string S(string key) => Text(body, key);
        if (!offers.TryGetValue(S("sessionToken") ?? "", out var offer) || offer.DeviceId != device.Id || S("deviceId") != device.Id)
            throw new ApiException(403, "广告会话不属于这台设备。");
        var type = S("eventType");
        if (type != "threshold_met" && type != "session_end") throw new ApiException(400, "未知的事件类型。");
        if (S("adId") != "ad-" + offer.Campaign.Id || S("campaignId") != offer.Campaign.Id || S("surface") != offer.Surface)
            throw new ApiException(400, "事件与广告会话不符。");
        // The device signs a positional array (NativeRewardSession.Event); it is rebuilt from the
        // received fields and serialized as the client's JavaScriptSerializer does.
        var payload = new object[]
        {
            S("eventUuid"), type, S("sessionToken"), S("deviceId"), S("adId"), S("campaignId"), S("surface"), S("occurredAt"),
            Number(body, "visibleMs"), Flag(body, "viewable"), Flag(body, "documentHidden"), Flag(body, "documentFocused"), S("paneId"),
            -1, -1, S("extensionVersion"), S("hostVersion"), "", Number(body, "pointerIdleMs"), Number(body, "keyboardIdleMs"), S("attentionState"), "",
        };
        if (!SignedBy(device.PublicKey, Encoding.UTF8.GetBytes(JavaScript(payload)), S("deviceSignature"))) return Receipt(false, false, "invalid_signature");
        if (string.IsNullOrEmpty(S("eventUuid")) || !receipts.Add(S("eventUuid"))) return Receipt(false, false, "duplicate_event");
        if (DateTime.UtcNow >= offer.Expires) return Receipt(false, false, "session_expired");
        if (offer.Ended) return Receipt(false, false, "session_ended");
        if (type == "session_end") { offer.Ended = true; return Receipt(true, false, "session_closed"); }
        if (offer.Credited) return Receipt(false, false, "already_credited");
        if (Number(body, "visibleMs") < ThresholdMs || !Flag(body, "viewable")) return Receipt(false, false, "below_threshold");
        offer.Credited = true;
        var user = users[device.UserId];
        if (user.Email == null || offer.Campaign.BudgetMicros < offer.PriceMicros) return Receipt(true, false, "not_billable");
        var now = DateTime.UtcNow;
        offer.Campaign.BudgetMicros -= offer.PriceMicros;
        user.Credits.Add((now, offer.UnitMicros));
        // The minute's market sample becomes the mean unit actually paid in that minute.
        var minute = Minute(now);
        paid.TryGetValue(minute, out var sum);
        paid[minute] = sum = (sum.Sum + offer.UnitMicros, sum.Count + 1);
        samples[minute] = sum.Sum / sum.Count;
        return Receipt(true, true, "credited");
    }

    static object Receipt(bool accepted, bool billable, string reason) => new { accepted, billable, reason };

    // Second price: the winning campaign pays the runner-up's bid (or the floor), and the
    // publisher is paid 70% of it.
    (Campaign Campaign, long Price, long Unit)? Quote()
    {
        var open = campaigns.Where(c => c.BudgetMicros >= c.BidMicros).OrderByDescending(c => c.BidMicros).ToList();
        if (open.Count == 0) return null;
        var price = open.Count > 1 ? open[1].BidMicros : FloorMicros;
        return (open[0], price, price * 70 / 100);
    }

    object Attention(Device device, JsonObject body)
    {
        var id = Text(body, "clientSessionId");
        if (string.IsNullOrEmpty(id) || Text(body, "surface") == null || Number(body, "visibleMs") < 0)
            throw new ApiException(400, "注意力记录不完整。");
        // The client derives session ids deterministically, so a resent record replaces itself.
        var duplicate = device.Attention.ContainsKey(id);
        device.Attention[id] = body;
        return new { accepted = true, duplicate };
    }

    // ---- market ----

    public void Sample(DateTime now)
    {
        lock (gate)
        {
            // With no campaign budget left nothing is priced, so the market goes stale.
            var minute = Minute(now);
            if (!samples.ContainsKey(minute) && Quote() is { } quote) samples[minute] = quote.Unit;
        }
    }

    object History(string range)
    {
        var span = range switch
        {
            "1h" => TimeSpan.FromHours(1), "5h" => TimeSpan.FromHours(5), "1d" => TimeSpan.FromDays(1),
            "7d" => TimeSpan.FromDays(7), "30d" => TimeSpan.FromDays(30), _ => throw new ApiException(400, "未知的行情区间。"),
        };
        Sample(DateTime.UtcNow);
        var end = Minute(DateTime.UtcNow); var start = end - span;
        var window = samples.Where(s => s.Key >= start && s.Key <= end).ToList();
        // A gap over 90 s (a missed minute) starts a new segment and adds nothing to coverage.
        var segments = new int[window.Count]; double observed = 0;
        for (var i = 1; i < window.Count; i++)
        {
            var gap = (window[i].Key - window[i - 1].Key).TotalSeconds;
            segments[i] = segments[i - 1] + (gap > 90 ? 1 : 0);
            if (gap <= 90) observed += gap;
        }
        // At most 600 points: evenly spread, always the first (baseline) and the last.
        var picked = window.Count <= 600 ? Enumerable.Range(0, window.Count) : Enumerable.Range(0, 600).Select(i => (int)((long)i * (window.Count - 1) / 599));
        var points = picked.Select(i => new { timestamp = Stamp(window[i].Key), index = Math.Round(window[i].Value * 100.0 / window[0].Value, 6), segment = segments[i] }).ToList();
        DateTime? latest = window.Count > 0 ? window[^1].Key : null;
        var status = latest == null ? "unavailable" : latest == end ? "live" : "stale";
        return new
        {
            version = 1, market = "global", range, intervalSeconds = 60, snapshotAt = Stamp(end), windowStart = Stamp(start), windowEnd = Stamp(end),
            nextUpdateAt = Stamp(end.AddMinutes(1)), baselineAt = latest == null ? null : Stamp(window[0].Key), latestAt = latest == null ? null : Stamp(latest.Value),
            available = status == "live", status, changePercent = status == "live" ? points[^1].index - 100 : (double?)null,
            coverage = new { sampleCount = window.Count, observedSeconds = observed, fullWindow = observed == span.TotalSeconds },
            points,
        };
    }

    // ---- device link ----

    object LinkStart(JsonObject body)
    {
        var key = Text(body, "publicKey");
        try { using var rsa = RSA.Create(); rsa.ImportFromPem(key); }
        catch (Exception error) when (error is ArgumentException or CryptographicException) { throw new ApiException(400, "设备公钥无效。"); }
        var link = new Link
        {
            Id = NewId("lnk"), Secret = Secret(), PublicKey = key, Label = Text(body, "label"), Platform = Text(body, "platform"),
            ClientVersion = Text(body, "clientVersion"), Expires = DateTime.UtcNow.AddMinutes(10),
        };
        links[link.Id] = link;
        return new { linkId = link.Id, completionSecret = link.Secret, authorizationUrl = "/devices/link/" + link.Id, expiresAt = Stamp(link.Expires) };
    }

    object LinkComplete(JsonObject body)
    {
        if (!links.TryGetValue(Text(body, "linkId") ?? "", out var link)) throw new ApiException(404, "没有这个设备授权。");
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Text(body, "completionSecret") ?? ""), Encoding.UTF8.GetBytes(link.Secret)))
            throw new ApiException(403, "设备授权凭据不正确。");
        if (link.Completed) throw new ApiException(410, "设备授权已完成。");
        if (link.DeviceId == null)
            return DateTime.UtcNow < link.Expires ? new { status = "pending" } : throw new ApiException(410, "设备授权已过期，请重新登录。");
        link.Completed = true;
        var device = devices[link.DeviceId];
        return new { status = "approved", accessToken = NewToken(device), device = new { id = device.Id }, user = UserJson(users[device.UserId]) };
    }

    Link LinkFor(string next) =>
        next != null && next.StartsWith("/devices/link/", StringComparison.Ordinal) && links.TryGetValue(next.Substring(14), out var link) ? link : null;

    Html LoginPage(string next, string error, int status)
    {
        var link = LinkFor(next);
        var asking = link == null ? "登录 Spare 账户。" : $"“{link.Label}”（{link.Platform}，{link.ClientVersion}）请求连接到你的账户。";
        string E(string value) => WebUtility.HtmlEncode(value ?? "");
        return new Html(status, $@"<!doctype html><html lang=""zh-Hans""><head><meta charset=""utf-8""><title>登录 Spare</title></head><body>
<h1>登录 Spare</h1><p>{E(asking)}</p>{(error == null ? "" : $"<p role=\"alert\">{E(error)}</p>")}
<form method=""post"" action=""/login/user""><input type=""hidden"" name=""next"" value=""{E(next)}"">
<label>邮箱 <input name=""email"" type=""email"" required></label><br><label>密码 <input name=""password"" type=""password"" required></label><br>
<button type=""submit"">{(link == null ? "登录" : "批准连接")}</button></form></body></html>");
    }

    Html Login(System.Collections.Specialized.NameValueCollection form)
    {
        var next = form["next"]; var email = (form["email"] ?? "").Trim().ToLowerInvariant();
        var user = FindUser(email);
        if (user == null || !Matches(user, form["password"] ?? "")) return LoginPage(next, "邮箱或密码不正确。", 401);
        var link = LinkFor(next);
        if (link == null) return new Html(200, "<!doctype html><meta charset=\"utf-8\"><p>已登录 " + WebUtility.HtmlEncode(email) + "。</p>");
        if (link.DeviceId != null || link.Completed || DateTime.UtcNow >= link.Expires) return LoginPage(next, "此设备授权已失效，请在 Spare 中重新发起。", 410);
        // Approval makes the device: it keeps the RSA key it sent for its later signed upgrades.
        var device = new Device { Id = NewId("dev"), UserId = user.Id, PublicKey = link.PublicKey, Label = link.Label, Platform = link.Platform, ClientVersion = link.ClientVersion, Linked = true };
        devices[device.Id] = device;
        link.DeviceId = device.Id;
        return new Html(200, $"<!doctype html><meta charset=\"utf-8\"><p>已批准：{WebUtility.HtmlEncode(link.Label)} 已连接到 {WebUtility.HtmlEncode(email)}，可以回到 Spare。</p>");
    }

    object Upgrade(Device device, JsonObject body)
    {
        if (!device.Linked) throw new ApiException(400, "只有网页授权的设备可以恢复上报权限。");
        var version = Text(body, "clientVersion"); var timestamp = Text(body, "timestamp"); var nonce = Text(body, "nonce");
        if (!DateTime.TryParseExact(timestamp, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
            || Math.Abs((DateTime.UtcNow - at).TotalMinutes) > 5)
            throw new ApiException(400, "请求时间无效。");
        if (string.IsNullOrEmpty(nonce) || !device.Nonces.Add(nonce)) throw new ApiException(400, "请求已被使用。");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(device.PublicKey);
        byte[] signature;
        try { signature = Convert.FromBase64String(Text(body, "signature") ?? ""); } catch (FormatException) { signature = []; }
        var message = Encoding.UTF8.GetBytes(device.Id + "\n" + version + "\n" + timestamp + "\n" + nonce);
        if (!rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new ApiException(403, "设备签名无效。");
        device.Reauthorize = false; device.ClientVersion = version;
        return new { upgraded = true, clientVersion = version };
    }

    // ---- update manifest ----

    object Manifest(System.Collections.Specialized.NameValueCollection query)
    {
        if (!Version.TryParse(query["version"], out var client)) throw new ApiException(400, "版本号无效。");
        var release = Release ?? throw new ApiException(503, "暂无可发布的版本。");
        return new
        {
            currentVersion = release.ToString(),
            downloadUrl = $"https://agent-updates.example/releases/{release}/Spare-{release}-{query["platform"] ?? "windows"}-{query["architecture"] ?? "x86_64"}.zip",
            sha256 = packageHash,
            updateRequired = client < release,
        };
    }

    // ---- helpers ----

    Device Authorize(string token, bool upgrading = false)
    {
        if (token == null || !tokens.TryGetValue(token, out var id)) throw new ApiException(401, "登录已失效，请重新登录。");
        var device = devices[id];
        if (device.Reauthorize && !upgrading) throw new ApiException(409, "设备需要重新授权。");
        return device;
    }

    Device Find(string id) => id != null && devices.TryGetValue(id, out var device) ? device : throw new ApiException(404, "没有这台设备。");

    User NewUser(string email)
    {
        var user = new User { Id = NewId("usr"), Email = email };
        user.DisplayName = email == null ? "游客 " + user.Id.Substring(user.Id.Length - 4) : NameOf(email);
        users[user.Id] = user;
        return user;
    }

    Device NewDevice(User user, JsonObject body, string key)
    {
        var device = new Device { Id = NewId("dev"), UserId = user.Id, PublicKey = key, Label = Text(body, "label"), Platform = Text(body, "platform"), ClientVersion = Text(body, "clientVersion") };
        devices[device.Id] = device;
        return device;
    }

    string NewToken(Device device)
    {
        var token = Secret();
        tokens[token] = device.Id;
        return token;
    }

    object Authenticated(User user, Device device) =>
        new { authenticated = true, verificationRequired = false, accessToken = NewToken(device), device = new { id = device.Id }, user = UserJson(user) };

    static object UserJson(User user) => new { id = user.Id, displayName = user.DisplayName, email = user.Email, earningsEligible = user.Email != null };

    User FindUser(string email) => users.Values.FirstOrDefault(u => u.Email == email);

    static string NameOf(string email) => email.Substring(0, email.IndexOf('@'));

    static string Email(JsonObject body)
    {
        var email = (Text(body, "email") ?? "").Trim().ToLowerInvariant();
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$") ? email : throw new ApiException(400, "邮箱格式不正确。");
    }

    static string NewPassword(JsonObject body)
    {
        var password = Text(body, "password") ?? "";
        return password.Length >= 8 ? password : throw new ApiException(400, "密码至少需要 8 位。");
    }

    static (byte[] Salt, byte[] Hash) HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (salt, Rfc2898DeriveBytes.Pbkdf2(password, salt, 20000, HashAlgorithmName.SHA256, 32));
    }

    static bool Matches(User user, string password) =>
        user.Hash != null && CryptographicOperations.FixedTimeEquals(user.Hash, Rfc2898DeriveBytes.Pbkdf2(password, user.Salt, 20000, HashAlgorithmName.SHA256, 32));

    // Returns the PEM unchanged once it is known to hold an Ed25519 key; the devices keep it.
    static string Ed25519Key(string pem)
    {
        try { if (Ed25519(pem) != null) return pem; } catch (Exception) { }
        throw new ApiException(400, "设备公钥无效。");
    }

    static Ed25519PublicKeyParameters Ed25519(string pem)
    {
        var base64 = Regex.Replace(pem ?? "", "-----[A-Z ]+-----|\\s", "");
        return PublicKeyFactory.CreateKey(Convert.FromBase64String(base64)) as Ed25519PublicKeyParameters;
    }

    static bool SignedBy(string pem, byte[] data, string signature)
    {
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, Ed25519(pem));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signature ?? ""));
        }
        catch (FormatException) { return false; }
    }

    // JavaScriptSerializer's output for an array of strings, numbers, booleans and nulls: no
    // spaces, and strings escaped as HttpUtility.JavaScriptStringEncode does on .NET Framework.
    static string JavaScript(object[] values) => "[" + string.Join(",", values.Select(value => value switch
    {
        null => "null",
        string text => "\"" + string.Concat(text.Select(c => c switch
        {
            '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", '\b' => "\\b", '\f' => "\\f",
            _ when c < ' ' || c is '\'' or '<' or '>' or '&' or '\u0085' or '\u2028' or '\u2029' => "\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture),
            _ => c.ToString(),
        })) + "\"",
        bool flag => flag ? "true" : "false",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    })) + "]";

    static string Text(JsonObject body, string key) => body[key] is JsonValue value && value.TryGetValue(out string text) ? text : null;
    static long Number(JsonObject body, string key) => body[key] is JsonValue value && value.TryGetValue(out long number) ? number : 0;
    static bool Flag(JsonObject body, string key) => body[key] is JsonValue value && value.TryGetValue(out bool flag) && flag;
    static DateTime Minute(DateTime time) => new(time.Ticks - time.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
    static string Stamp(DateTime time, bool milliseconds = false) =>
        time.ToString(milliseconds ? "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    static string NewId(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    static string Secret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
}
