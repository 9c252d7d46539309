/*
 * Links this device to a remote account and reports activity to an HTTP JSON API in the
 * background. Linking creates an RSA key pair and posts the public key. It then opens the browser
 * at the returned authorization page and polls until approval, storing the token, identities and
 * private key in a file encrypted with DPAPI for the current Windows user. Pulse starts a sync
 * only when none is running and the heartbeat time has passed; a sync posts consent, uploads
 * qualifying events after a saved watermark, then posts a status snapshot. One lock guards all
 * mutable state, and network calls run on pool threads outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Carries the HTTP status of a failed API call so callers can branch on it: Pulse treats 401
    /// and 403 as revoked and 409 as needing signed re-authorization, and link polling retries on
    /// 429 and 5xx.
    /// </summary>
    internal sealed class SpareTelemetryException : Exception
    {
        internal int StatusCode { get; }

        internal SpareTelemetryException(int statusCode, string message, Exception inner)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Dispose only sets a flag. That stops new syncs and links and ends a link poll at its next
    /// round, but requests already in flight are not cancelled.
    /// </summary>
    internal sealed class SpareTelemetryClient : IDisposable
    {
        /// <summary>
        /// DPAPI additional entropy used by both save and load; if it changes, existing files fail
        /// to decrypt and LoadCredentials returns null, as if never linked.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("cool.spare.windows.device.v1");
        /// <summary>
        /// Read once per process; request paths all start with a slash and are appended directly,
        /// so a value ending in a slash yields a double slash.
        /// </summary>
        private static readonly string ApiBase = Environment.GetEnvironmentVariable("SPARE_API_BASE") ?? "https://api.agent-service.example";
        private static readonly string WebBase = Environment.GetEnvironmentVariable("SPARE_WEB_BASE") ?? "https://agent-service.example";
        private readonly string credentialPath;
        /// <summary>
        /// Guards every mutable field below; it is held only for short reads and writes, never
        /// across an await.
        /// </summary>
        private readonly object gate = new object();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Null while unlinked. A new link replaces the whole object, while a running sync mutates
        /// LastUploadedEventId on the instance it read.
        /// </summary>
        private DeviceCredentials credentials;
        private bool connecting;
        private bool synchronizing;
        private bool disposed;
        /// <summary>
        /// UTC time before which Pulse starts no sync; MinValue lets the next Pulse sync at once.
        /// </summary>
        private DateTime nextHeartbeatAt = DateTime.MinValue;
        private string status = "未连接账户";
        /// <summary>
        /// Message of the latest failure; cleared when a link starts, on recovery after a 409 and
        /// on disconnect.
        /// </summary>
        private string lastError;

        internal SpareTelemetryClient()
        {
            // OR-ing adds TLS 1.2 to the process-wide set without removing other protocols, and
            // affects every HttpWebRequest in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spare", "desktop-agent");
            Directory.CreateDirectory(directory);
            credentialPath = Path.Combine(directory, "device-auth.dat");
            // A missing, undecryptable or malformed file gives null, so construction doesn't throw
            // and the client starts unlinked.
            credentials = LoadCredentials();
            if (credentials != null)
            {
                status = "已登录 · 准备同步";
            }
        }

        internal bool IsConnected { get { lock (gate) return credentials != null; } }
        internal bool IsConnecting { get { lock (gate) return connecting; } }
        internal string Status { get { lock (gate) return status; } }
        internal string LastError { get { lock (gate) return lastError; } }

        /// <summary>
        /// The early checks under the lock make most calls return at once. Both factories run on a
        /// pool thread: eventsFactory gets the watermark and a limit of 50, and statusFactory's
        /// dictionary is then modified and sent.
        /// </summary>
        internal void Pulse(Func<Dictionary<string, object>> statusFactory, Func<long, int, List<Dictionary<string, object>>> eventsFactory)
        {
            lock (gate)
            {
                if (disposed || credentials == null || synchronizing || DateTime.UtcNow < nextHeartbeatAt)
                {
                    return;
                }
                synchronizing = true;
                // Set when the sync starts, not when it ends, so a failed sync is not retried for
                // five minutes either.
                nextHeartbeatAt = DateTime.UtcNow.AddMinutes(5);
            }
            Task.Run(async () =>
            {
                try
                {
                    await SynchronizeAsync(statusFactory, eventsFactory).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Timeouts, connection failures and other non-API exceptions map to 0 and fall
                    // into the generic branch.
                    int statusCode = exception is SpareTelemetryException telemetry ? telemetry.StatusCode : 0;
                    // The token is no longer accepted: it is forgotten in memory and on disk, so
                    // the user must link again.
                    if (statusCode == 401 || statusCode == 403)
                    {
                        lock (gate)
                        {
                            credentials = null;
                            status = "连接失效，请重新登录";
                            lastError = "Spare 账户已移除后续上报权限。";
                        }
                        // Done outside the lock; a failed delete is ignored and leaves a file that
                        // loads again at the next start.
                        try
                        {
                            if (File.Exists(credentialPath))
                            {
                                File.Delete(credentialPath);
                            }
                        }
                        catch
                        {
                        }
                        return;
                    }
                    // A 409 triggers a signed re-authorization for the current client version; the
                    // failed sync is not repeated, and the next one waits for the heartbeat.
                    if (statusCode == 409)
                    {
                        try
                        {
                            DeviceCredentials active;
                            // Re-read under the lock, because a disconnect may have happened while
                            // the sync ran.
                            lock (gate) active = credentials;
                            await UpgradeAuthorizationAsync(active).ConfigureAwait(false);
                            lock (gate)
                            {
                                status = "已连接 · 已恢复上报权限";
                                lastError = null;
                            }
                            return;
                        }
                        catch (Exception upgradeException)
                        {
                            lock (gate)
                            {
                                lastError = upgradeException.Message;
                                status = "自动恢复上报权限失败";
                            }
                        }
                    }
                    else
                    {
                        lock (gate)
                        {
                            lastError = exception.Message;
                            status = "自动上报暂不可用";
                        }
                    }
                }
                finally
                {
                    // Runs on every path, including the early returns above, so a later Pulse can
                    // start again.
                    lock (gate) synchronizing = false;
                }
            });
        }

        /// <summary>
        /// Returns at once and ignores calls while a link is in progress; progress and failures
        /// reach the caller only through Status and LastError.
        /// </summary>
        internal void BeginAccountLink()
        {
            lock (gate)
            {
                if (disposed || connecting)
                {
                    return;
                }
                connecting = true;
                lastError = null;
                status = "正在打开 Spare 安全登录…";
            }
            Task.Run(async () =>
            {
                try
                {
                    await LinkAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    lock (gate)
                    {
                        lastError = exception.Message;
                        status = "连接失败";
                    }
                }
                finally
                {
                    lock (gate) connecting = false;
                }
            });
        }

        /// <summary>
        /// Nothing cancels a sync that is already running; it keeps the credentials it read before
        /// this call, but no longer saves them.
        /// </summary>
        internal void Disconnect()
        {
            // The file is deleted under the lock so it can't interleave with the watermark save in
            // SynchronizeAsync, which only writes while credentials are still the object it read.
            lock (gate)
            {
                credentials = null;
                status = "未连接账户";
                lastError = null;
                // Clears the old schedule so a later link is not held back by it.
                nextHeartbeatAt = DateTime.MinValue;
                try
                {
                    if (File.Exists(credentialPath))
                    {
                        File.Delete(credentialPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The key pair made here is kept only if the link is approved; its private part is then
        /// stored with the token. The server returns a link id, a secret each poll must present,
        /// and an authorization path that is opened relative to the web root.
        /// </summary>
        private async Task LinkAsync()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var started = await PostAsync("/v1/devices/link/start", new Dictionary<string, object>
                {
                    ["publicKey"] = ExportPublicKeyPem(rsa),
                    ["clientVersion"] = ForcedUpdateGate.LocalVersion,
                    ["platform"] = "windows",
                    ["label"] = "Spare for Windows"
                }, null).ConfigureAwait(false);
                // ReadString returns an empty string for missing keys, so the checks below never
                // see null.
                string linkId = ReadString(started, "linkId");
                string completionSecret = ReadString(started, "completionSecret");
                string authorizationUrl = ReadString(started, "authorizationUrl");
                // Only a path starting with a slash is passed on as the next target; an absolute
                // URL from the server is rejected.
                if (string.IsNullOrWhiteSpace(linkId) || string.IsNullOrWhiteSpace(completionSecret) || !authorizationUrl.StartsWith("/", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("登录服务没有返回有效的设备授权流程。");
                }
                DesktopShell.Open(WebBase + "/login/user?next=" + Uri.EscapeDataString(authorizationUrl));
                lock (gate) status = "请在浏览器中确认当前账户";
                DateTime expiresAt = DateTime.UtcNow.AddMinutes(10);
                // Ten minutes by default; a parsable server expiry replaces it after conversion to
                // UTC, while an empty or unparsable one keeps the default.
                if (DateTime.TryParse(ReadString(started, "expiresAt"), out DateTime parsed)) expiresAt = parsed.ToUniversalTime();
                while (DateTime.UtcNow < expiresAt)
                {
                    // Ends quietly once disposed; the finally in BeginAccountLink still clears
                    // connecting.
                    lock (gate) if (disposed) return;
                    // The two-second wait comes before each poll, the first included.
                    await Task.Delay(2000).ConfigureAwait(false);
                    Dictionary<string, object> result;
                    try
                    {
                        result = await PostAsync("/v1/devices/link/complete", new Dictionary<string, object>
                        {
                            ["linkId"] = linkId,
                            ["completionSecret"] = completionSecret
                        }, null).ConfigureAwait(false);
                    }
                    catch (SpareTelemetryException exception) when (exception.StatusCode == 429 || exception.StatusCode >= 500)
                    {
                        lock (gate) status = "服务暂时波动，正在自动重试…";
                        continue;
                    }
                    // A missing status or any value other than approved, in any case, means keep
                    // polling.
                    if (!string.Equals(ReadString(result, "status"), "approved", StringComparison.OrdinalIgnoreCase)) continue;
                    string accessToken = ReadString(result, "accessToken");
                    var device = ReadDictionary(result, "device");
                    var user = ReadDictionary(result, "user");
                    if (string.IsNullOrWhiteSpace(accessToken) || device == null || user == null)
                    {
                        throw new InvalidOperationException("登录服务没有返回有效的设备凭证。");
                    }
                    // Missing fields inside device or user become empty strings; only the token
                    // and the presence of both objects are checked. The watermark starts at 0, so
                    // the first sync asks for events after id 0.
                    var saved = new DeviceCredentials
                    {
                        AccessToken = accessToken,
                        DeviceId = ReadString(device, "id"),
                        UserId = ReadString(user, "id"),
                        DisplayName = ReadString(user, "displayName"),
                        Email = ReadString(user, "email"),
                        PrivateKeyBlobBase64 = Convert.ToBase64String(rsa.ExportCspBlob(true)),
                        LastUploadedEventId = 0
                    };
                    // Saved before it is published in memory: if writing fails, the exception
                    // surfaces as a link failure and the client stays unlinked.
                    SaveCredentials(saved);
                    lock (gate)
                    {
                        credentials = saved;
                        status = "已登录 · 准备同步";
                        nextHeartbeatAt = DateTime.MinValue;
                    }
                    return;
                }
                throw new InvalidOperationException("网页登录已超时，请重新点击登录 Spare。");
            }
        }

        /// <summary>
        /// Uses the credentials reference read at the start. A failing request throws out of the
        /// method, skipping every later step of the round, the status post included.
        /// </summary>
        private async Task SynchronizeAsync(Func<Dictionary<string, object>> statusFactory, Func<long, int, List<Dictionary<string, object>>> eventsFactory)
        {
            DeviceCredentials active;
            lock (gate) active = credentials;
            if (active == null) return;
            // Sent first on every sync with fixed values; if it fails, nothing else is sent that
            // round.
            await PostAsync("/v1/device/consent", new Dictionary<string, object> { ["base"] = true, ["enhanced"] = false }, active.AccessToken).ConfigureAwait(false);
            var events = eventsFactory(active.LastUploadedEventId, 50) ?? new List<Dictionary<string, object>>();
            // Sorted so the watermark only rises. A missing or non-numeric id reads as 0, and
            // since the watermark never drops below 0, the check below skips such events.
            foreach (var item in events.OrderBy(ReadEventId))
            {
                long eventId = ReadEventId(item);
                if (eventId <= active.LastUploadedEventId) continue;
                // Only idle events with positive visible time are uploaded; other events still
                // advance the watermark, so they are never offered again.
                if (string.Equals(ReadString(item, "state"), "idle", StringComparison.OrdinalIgnoreCase) && ReadInt(item, "visibleMs") > 0)
                {
                    await PostAsync("/v1/native-attention", BuildAttention(active, item), active.AccessToken).ConfigureAwait(false);
                }
                // The watermark moves and is persisted after each event, so a failure mid-batch
                // resumes after the last sent one and none is sent twice. Only while these are still
                // the current credentials: a disconnect or a new link meanwhile must not be undone.
                active.LastUploadedEventId = eventId;
                lock (gate) if (credentials == active) SaveCredentials(active);
            }
            // Keys the factory set with the same names are overwritten below.
            var nativeStatus = statusFactory() ?? new Dictionary<string, object>();
            nativeStatus["appVersion"] = ForcedUpdateGate.LocalVersion;
            nativeStatus["platform"] = "windows";
            nativeStatus["architecture"] = Environment.Is64BitOperatingSystem ? "x86_64" : "unknown";
            nativeStatus["osVersion"] = Environment.OSVersion.VersionString;
            // Counts returned events beyond 50; with the factory given a limit of 50, this is 0
            // unless it returns more.
            nativeStatus["queueDepth"] = Math.Max(0, events.Count - 50);
            nativeStatus["telemetryVersion"] = 2;
            await PostAsync("/v1/native-status", nativeStatus, active.AccessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Signs the device id, client version, UTC timestamp and a fresh nonce, joined by
        /// newlines, with SHA-256 and the private key stored at link time, then posts them with the
        /// current token. The server must rebuild the same text, so changing the order, separator
        /// or format breaks verification. A blank key blob is rejected before any request.
        /// </summary>
        private async Task UpgradeAuthorizationAsync(DeviceCredentials active)
        {
            if (string.IsNullOrWhiteSpace(active.PrivateKeyBlobBase64))
            {
                throw new InvalidOperationException("本机设备密钥格式无效。");
            }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(Convert.FromBase64String(active.PrivateKeyBlobBase64));
                // The exact text is part of the signed message and is also sent, so both sides use
                // the same string.
                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                // A new GUID on each call, so no two signed messages are alike.
                string nonce = Guid.NewGuid().ToString();
                string message = active.DeviceId + "\n" + ForcedUpdateGate.LocalVersion + "\n" + timestamp + "\n" + nonce;
                var signature = rsa.SignData(Encoding.UTF8.GetBytes(message), CryptoConfig.MapNameToOID("SHA256"));
                await PostAsync("/v1/device/version-upgrade", new Dictionary<string, object>
                {
                    ["clientVersion"] = ForcedUpdateGate.LocalVersion,
                    ["timestamp"] = timestamp,
                    ["nonce"] = nonce,
                    ["signature"] = Convert.ToBase64String(signature)
                }, active.AccessToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Clamps the event's numbers and maps them to an attention record. Example: visibleMs
        /// 5000, durationMs 3000 and actions 0 give visible 5000, duration raised to 5000, hidden
        /// 0, both idle times 5000 and state unknown; visibleMs 7200000 is cut to 3600000.
        /// </summary>
        private Dictionary<string, object> BuildAttention(DeviceCredentials active, Dictionary<string, object> item)
        {
            int visible = Math.Min(3600000, Math.Max(1, ReadInt(item, "visibleMs")));
            int duration = Math.Min(3600000, Math.Max(visible, ReadInt(item, "durationMs")));
            int actions = Math.Min(100, Math.Max(0, ReadInt(item, "actions")));
            // ReadString never returns null, so lowering a missing id gives an empty string.
            string platformId = ReadString(item, "platformId").ToLowerInvariant();
            // Substrings are tested in the order written and the first match wins; anything
            // unmatched, an empty id included, gets the last value.
            string surface = platformId.Contains("claude") ? "cli_claude" : platformId.Contains("deepseek") ? "web_deepseek" : platformId.Contains("kimi") ? "web_kimi" : platformId.Contains("doubao") ? "web_doubao" : platformId.Contains("qwen") ? "web_qwen" : "cli_codex";
            string seed = active.DeviceId + "|" + ReadEventId(item) + "|" + ReadString(item, "createdAt");
            string clientSessionId;
            // Deterministic for device, event id and creation time, so the same event always gets
            // the same id: a fixed prefix plus the first 40 of the 64 lowercase hex characters of
            // the SHA-256 digest.
            using (var sha = SHA256.Create()) clientSessionId = "win-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(seed))).Replace("-", "").ToLowerInvariant().Substring(0, 40);
            return new Dictionary<string, object>
            {
                ["clientSessionId"] = clientSessionId,
                ["surface"] = surface,
                ["adId"] = "spare-native-windows",
                ["experience"] = "ad",
                ["visibleMs"] = visible,
                ["hiddenMs"] = Math.Max(0, duration - visible),
                ["durationMs"] = duration,
                ["pointerIdleMs"] = actions > 0 ? 0 : duration,
                ["keyboardIdleMs"] = actions > 0 ? 0 : duration,
                ["attentionState"] = actions > 0 ? "active" : "unknown",
                ["closeReason"] = "generation_complete",
                ["focusLossCount"] = 0,
                ["occlusionChangeCount"] = 0,
                ["ctaClickCount"] = actions,
                ["telemetryVersion"] = 2
            };
        }

        /// <summary>
        /// Wraps a blocking HttpWebRequest in Task.Run so callers can await it. Each call is a JSON
        /// POST, with a Bearer header when a token is given. A success body is deserialized, and a
        /// null result becomes an empty dictionary. An HTTP error becomes SpareTelemetryException,
        /// while timeouts and connection failures propagate as WebException.
        /// </summary>
        private async Task<Dictionary<string, object>> PostAsync(string path, Dictionary<string, object> body, string token)
        {
            return await Task.Run(() =>
            {
                byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                var request = (HttpWebRequest)WebRequest.Create(ApiBase + path);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.UserAgent = "Spare/" + ForcedUpdateGate.LocalVersion + " Windows";
                // 20 seconds for getting the request stream and the response, and for each read or
                // write on those streams.
                request.Timeout = 20000;
                request.ReadWriteTimeout = 20000;
                if (!string.IsNullOrWhiteSpace(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                // Runs before the try, so a failure while connecting here escapes as a plain
                // exception rather than a status error.
                using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        return serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
                    }
                }
                catch (WebException exception) when (exception.Response is HttpWebResponse failed)
                {
                    // Default text with the numeric status, replaced by the server's message field
                    // when one is present.
                    string message = "Spare API 返回错误 " + (int)failed.StatusCode + "。";
                    // An unreadable or non-JSON error body is ignored and the default text is
                    // kept.
                    try
                    {
                        using (var reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8))
                        {
                            var failure = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                            if (failure != null && failure.TryGetValue("message", out object value) && value != null)
                            {
                                message = Convert.ToString(value);
                            }
                        }
                    }
                    catch
                    {
                    }
                    throw new SpareTelemetryException((int)failed.StatusCode, message, exception);
                }
            }).ConfigureAwait(false);
        }

        private DeviceCredentials LoadCredentials()
        {
            try
            {
                if (!File.Exists(credentialPath)) return null;
                byte[] encrypted = File.ReadAllBytes(credentialPath);
                // CurrentUser scope: the file decrypts only for the same Windows user, and any
                // other user gets null through the catch.
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return serializer.Deserialize<DeviceCredentials>(Encoding.UTF8.GetString(plain));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Encrypts with the same entropy and scope LoadCredentials uses. Writing the temporary
        /// file first means a failure during that write leaves the previous file intact; exceptions
        /// propagate to the caller.
        /// </summary>
        private void SaveCredentials(DeviceCredentials value)
        {
            byte[] plain = Encoding.UTF8.GetBytes(serializer.Serialize(value));
            byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            string temporary = credentialPath + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            File.Copy(temporary, credentialPath, true);
            File.Delete(temporary);
        }

        /// <summary>
        /// Builds a PEM public key as DER by hand. The modulus and exponent are INTEGERs in a
        /// SEQUENCE, wrapped in a BIT STRING after a zero unused-bits byte, then placed after the
        /// fixed block from Hex in an outer SEQUENCE.
        /// </summary>
        private static string ExportPublicKeyPem(RSACryptoServiceProvider rsa)
        {
            RSAParameters parameters = rsa.ExportParameters(false);
            byte[] rsaKey = Sequence(Integer(parameters.Modulus), Integer(parameters.Exponent));
            byte[] oid = Hex("300d06092a864886f70d0101010500");
            byte[] bitString = Tag(3, new byte[1].Concat(rsaKey).ToArray());
            string base64 = Convert.ToBase64String(Sequence(oid, bitString));
            var pem = new StringBuilder("-----BEGIN PUBLIC KEY-----\n");
            // Wraps Base64 at 64 characters. Example: a 2048-bit key with exponent 65537 gives 294
            // DER bytes, 392 characters, six full lines and one of 8.
            for (int index = 0; index < base64.Length; index += 64) pem.Append(base64.Substring(index, Math.Min(64, base64.Length - index))).Append('\n');
            return pem.Append("-----END PUBLIC KEY-----").ToString();
        }

        private static byte[] Integer(byte[] value)
        {
            // Strips leading zero bytes but keeps the last one, so a zero value stays a single 00
            // byte.
            value = value.SkipWhile((item, index) => item == 0 && index < value.Length - 1).ToArray();
            // DER integers are signed, so a set high bit would read as negative and a 00 byte is
            // prepended; a 256-byte modulus starting above 0x7F becomes 257 bytes.
            if ((value[0] & 0x80) != 0) value = new byte[1].Concat(value).ToArray();
            return Tag(2, value);
        }

        private static byte[] Sequence(params byte[][] values) => Tag(0x30, values.SelectMany(value => value).ToArray());

        private static byte[] Tag(byte tag, byte[] value) => new[] { tag }.Concat(Length(value.Length)).Concat(value).ToArray();

        /// <summary>
        /// DER definite length: short form below 128, one length byte up to 255, two bytes above
        /// that. Example: 270 encodes as 82 01 0E.
        /// </summary>
        private static byte[] Length(int value)
        {
            if (value < 0x80) return new[] { (byte)value };
            if (value < 0x100) return new byte[] { 0x81, (byte)value };
            return new byte[] { 0x82, (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Two hex digits per byte; an odd trailing character is dropped.
        /// </summary>
        private static byte[] Hex(string value) => Enumerable.Range(0, value.Length / 2).Select(index => Convert.ToByte(value.Substring(index * 2, 2), 16)).ToArray();

        /// <summary>
        /// A null dictionary, missing key or null value gives an empty string, so callers can
        /// compare and call string methods directly.
        /// </summary>
        private static string ReadString(Dictionary<string, object> value, string key)
        {
            if (value == null || !value.TryGetValue(key, out object item) || item == null) return "";
            return Convert.ToString(item);
        }

        /// <summary>
        /// Null unless the value is a nested JSON object, which JavaScriptSerializer yields as
        /// Dictionary&lt;string, object&gt;.
        /// </summary>
        private static Dictionary<string, object> ReadDictionary(Dictionary<string, object> value, string key)
        {
            if (value == null || !value.TryGetValue(key, out object item)) return null;
            return item as Dictionary<string, object>;
        }

        /// <summary>
        /// Parses the value's text form, so numeric strings work too. Missing, fractional or
        /// out-of-range values give 0; for example, 12.5 gives 0.
        /// </summary>
        private static int ReadInt(Dictionary<string, object> value, string key)
        {
            if (value == null || !value.TryGetValue(key, out object item) || item == null) return 0;
            return int.TryParse(Convert.ToString(item), out int parsed) ? parsed : 0;
        }

        /// <summary>
        /// Same rules as ReadInt, applied to the id key and parsed as a long.
        /// </summary>
        private static long ReadEventId(Dictionary<string, object> value)
        {
            if (value == null || !value.TryGetValue("id", out object item) || item == null) return 0;
            return long.TryParse(Convert.ToString(item), out long parsed) ? parsed : 0;
        }

        public void Dispose()
        {
            lock (gate) disposed = true;
        }

        /// <summary>
        /// Stored as JavaScriptSerializer JSON inside the encrypted file, so renaming a property
        /// loses that value when existing files are loaded.
        /// </summary>
        private sealed class DeviceCredentials
        {
            public string AccessToken { get; set; }
            public string DeviceId { get; set; }
            public string UserId { get; set; }
            public string DisplayName { get; set; }
            public string Email { get; set; }
            /// <summary>
            /// CSP blob with the private key; the signed re-authorization needs it.
            /// </summary>
            public string PrivateKeyBlobBase64 { get; set; }
            /// <summary>
            /// Highest event id already handled; raised and saved after each event during a sync.
            /// </summary>
            public long LastUploadedEventId { get; set; }
        }
    }
}
