/*
 * Manages the desktop agent's account identity: a device key pair and access token, stored
 * encrypted for the current Windows user. The identity comes either from an anonymous guest call
 * or from an email flow for sign-in, registration, binding or password reset, which may need a
 * six-digit emailed code. Every change to State goes through Publish, which stamps the latest
 * market, earnings and identity data onto a fresh NativeAccountState and raises StateChanged. A
 * shared lock guards credentials and the pending-flow fields. A generation counter is bumped by
 * each new flow, cancel, sign-out and dispose, so replies belonging to a superseded flow are
 * dropped. A one-second timer refreshes market history and, at most every five minutes, the
 * account overview; the service also reports ad attention and builds signed reward sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace SpareDesktopAgent
{
    internal sealed class NativeAccountService : IDisposable
    {
        internal event EventHandler StateChanged;
        /// <summary>
        /// Read once when the type initialises; the environment variable overrides the built-in
        /// default for every request and for the market client.
        /// </summary>
        private static readonly string ApiBase = Environment.GetEnvironmentVariable("SPARE_API_BASE") ?? "https://api.agent-service.example";
        /// <summary>
        /// Guards credentials, the pending flow fields, the generation counter, the disposed flag
        /// and State; it is a Monitor lock, so methods that already hold it can call Publish or
        /// Complete and take it again.
        /// </summary>
        private readonly object gate = new object();
        private NativeAccountState state = new NativeAccountState();
        /// <summary>
        /// Null means no identity yet. The object reference itself identifies a session: async work
        /// snapshots it and later compares with ReferenceEquals to detect sign-out or re-login in
        /// between.
        /// </summary>
        private DeviceCredentials credentials;
        /// <summary>
        /// Together with pendingEmail, pendingChallenge and pendingIntent, this carries an
        /// email-code flow from AuthenticateAsync to VerifyAsync. They are cleared when a flow
        /// starts, completes, is cancelled, or the user signs out.
        /// </summary>
        private Ed25519PrivateKeyParameters pendingKey;
        private string pendingEmail;
        private string pendingChallenge;
        private NativeAccountIntent pendingIntent;

        private Timer marketTimer;
        private readonly MarketHistoryClient marketClient = new MarketHistoryClient(
            json => new JavaScriptSerializer().Deserialize<PublicMarketHistory>(json),
            ApiBase);
        private readonly MarketHistoryStore market;
        /// <summary>
        /// The first timed overview refresh is due five minutes after construction; StartAsync
        /// performs its own immediate refresh separately.
        /// </summary>
        private DateTime nextOverviewUtc = DateTime.UtcNow.AddMinutes(5);
        private NativeEarnings earnings;
        /// <summary>
        /// Set when the last overview came back without earnings or failed outright, letting the UI
        /// tell "no earnings" apart from "could not load".
        /// </summary>
        private bool earningsConnectionFailed;
        private NativeAccountIdentities identities;
        private bool disposed;
        /// <summary>
        /// Only compared for equality: a reply whose captured generation no longer matches belongs
        /// to an abandoned flow and is ignored.
        /// </summary>
        private long authenticationGeneration;

        internal NativeAccountState State
        {
            get { return state; }
            private set { state = value; }
        }

        /// <summary>
        /// The market store must exist before ResetAccountData, which resets it. Publishing during
        /// construction notifies nobody, because no handler can be attached to StateChanged before
        /// the constructor returns.
        /// </summary>
        internal NativeAccountService()
        {
            market = new MarketHistoryStore(marketClient.LoadAsync);
            market.Changed += MarketChanged;
            credentials = LoadCredentials();
            ResetAccountData();
            if (credentials != null) PublishFromCredentials("准备同步");
        }

        /// <summary>
        /// The timer is created only once, however often this is called; it first fires after one
        /// second, then every second. The returned task covers the initial market refresh plus
        /// either guest provisioning or an overview refresh.
        /// </summary>
        internal Task StartAsync()
        {
            lock (gate)
            {
                if (disposed) return Task.CompletedTask;
                if (marketTimer == null)
                    marketTimer = new Timer(_ => PollAccountAsync(), null,
                        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            return Task.WhenAll(RefreshMarketIndexAsync(), credentials == null ? ProvisionGuestAsync() : RefreshOverviewAsync(false));
        }

        /// <summary>
        /// Timer callback; the Timer ignores the returned task. Due time is pushed five minutes
        /// ahead inside the lock, so overlapping ticks cannot both start an overview: a tick at T
        /// sets the next due time to T+5 min, and ticks before that refresh the market only.
        /// </summary>
        private Task PollAccountAsync()
        {
            bool refreshOverview;
            lock (gate)
            {
                if (disposed) return Task.CompletedTask;
                // Skipped while a sign-in is in progress or a code is awaited, so a background
                // refresh cannot overwrite those screens.
                refreshOverview = credentials != null && DateTime.UtcNow >= nextOverviewUtc
                    && !State.IsBusy && !State.VerificationRequired;
                if (refreshOverview) nextOverviewUtc = DateTime.UtcNow.AddMinutes(5);
            }
            return refreshOverview
                ? Task.WhenAll(RefreshMarketIndexAsync(), RefreshOverviewAsync(false))
                : RefreshMarketIndexAsync();
        }

        /// <summary>
        /// Does nothing when busy, already signed in or disposed. A new key is generated each time,
        /// and Complete receives a null email, so a guest's email can only come from the server
        /// reply.
        /// </summary>
        internal async Task ProvisionGuestAsync()
        {
            long generation;
            lock (gate)
            {
                if (State.IsBusy || credentials != null || disposed) return;
                // unchecked lets the counter wrap instead of throwing; only equality matters, so
                // wrapping keeps the comparison working.
                generation = unchecked(++authenticationGeneration);
                Publish(new NativeAccountState { IsBusy=true, IsGuest=true, AccountLabel="游客账户", Message="正在建立本机游客身份…" });
            }
            try
            {
                var key = GenerateKey();
                Complete(await PostAsync<AuthenticationResponse>("/v1/auth/native/guest", new
                {
                    publicKey = PublicKeyPem(key),
                    clientVersion = ForcedUpdateGate.LocalVersion,
                    platform = "windows",
                    label = "Spare for Windows",
                }, null), key, null, generation);
            }
            catch (Exception error)
            {
                // The offline guest state is published only if no newer flow, cancel or sign-out
                // has happened since this attempt began.
                lock (gate)
                {
                    if (!disposed && generation == authenticationGeneration)
                        Publish(new NativeAccountState
                        {
                            IsGuest=true, AccountLabel="游客账户",
                            Message="游客身份暂时离线", Error=Friendly(error),
                        });
                }
            }
        }

        internal static bool ValidCredentials(string email, string password,
            NativeAccountIntent intent, string confirmation, bool acceptedTerms)
        {
            email=(email??"").Trim();
            var at=email.IndexOf('@');
            if(at<=0||at!=email.LastIndexOf('@')||email.IndexOf('.',at)<=at+1
                || email.EndsWith(".", StringComparison.Ordinal) || email.IndexOf(' ')>=0) return false;
            if(string.IsNullOrEmpty(password)||password.Length<8) return false;
            if(intent!=NativeAccountIntent.SignIn&&password!=confirmation) return false;
            return (intent!=NativeAccountIntent.Bind&&intent!=NativeAccountIntent.Register)||acceptedTerms;
        }

        /// <summary>
        /// The explicit range check admits only ASCII 0-9, so a six-character code in other digit
        /// scripts is rejected.
        /// </summary>
        internal static bool ValidVerificationCode(string code)
        {
            return code!=null&&code.Length==6&&code.All(character=>character>='0'&&character<='9');
        }

        internal async Task AuthenticateAsync(string email, string password,
            NativeAccountIntent intent, string confirmation, bool acceptedTerms)
        {
            // Lower-casing happens before validation and before the email is sent or stored, so
            // the same address always reaches the server in one form.
            email=(email??"").Trim().ToLowerInvariant();
            if(!ValidCredentials(email,password,intent,confirmation,acceptedTerms))
            { PublishError("请检查邮箱、密码确认及协议选项。"); return; }
            string token;
            Ed25519PrivateKeyParameters key;
            long generation;
            lock (gate)
            {
                // A second request while one is running is ignored rather than queued.
                if (disposed || State.IsBusy) return;
                generation = unchecked(++authenticationGeneration);
                // Bind keeps the existing device key and sends the current token (below), so the
                // email is attached to this signed-in device. The other intents start from a fresh
                // key.
                key=intent==NativeAccountIntent.Bind&&credentials!=null?KeyFromCredentials(credentials):GenerateKey();
                token=intent==NativeAccountIntent.Bind?credentials?.accessToken:null;
                pendingKey=null;pendingEmail=null;pendingChallenge=null;
                // Keeps the current guest flag and label so the UI does not flip accounts while
                // waiting.
                Publish(new NativeAccountState{IsBusy=true,IsGuest=State.IsGuest,AccountLabel=State.AccountLabel,Message="正在安全验证账户…"});
            }
            try
            {
                var body=new Dictionary<string,object>{["email"]=email,["password"]=password,
                ["publicKey"]=PublicKeyPem(key),["clientVersion"]=ForcedUpdateGate.LocalVersion,["platform"]="windows",
                ["label"]="Spare for Windows"};
                // A password reset posts to its own endpoint and sends neither accountType nor
                // intent.
                var reset=intent==NativeAccountIntent.ResetPassword;
                if(!reset)
                {
                    body["accountType"]="publisher";
                    body["intent"]=intent==NativeAccountIntent.Bind?"bind":intent==NativeAccountIntent.Register?"register":"sign_in";
                }
                var response=await PostAsync<AuthenticationResponse>(reset?"/v1/auth/native/email/password/reset":
                    "/v1/auth/native/email/password",body,token);
                lock(gate)
                {
                    // A reply that arrives after cancel, sign-out, dispose or a newer flow is
                    // dropped here.
                    if(disposed||generation!=authenticationGeneration) return;
                // Complete runs while gate is held and locks it again; it re-checks the same
                // generation, so it cannot be overtaken in between.
                if(response.authenticated) Complete(response,key,email,generation);
                else if(response.verificationRequired&&!string.IsNullOrWhiteSpace(response.challengeId))
                {
                    pendingKey=key;pendingEmail=email;pendingChallenge=response.challengeId;pendingIntent=intent;
                    Publish(new NativeAccountState{IsGuest=State.IsGuest,AccountLabel=State.AccountLabel,
                    Message=reset?"验证码已发送，验证后新密码立即生效。":"验证码已发送到邮箱",VerificationRequired=true});
                }
                else throw new InvalidOperationException("登录服务没有返回有效验证流程。");
                }
            }
            catch (Exception error)
            {
                lock(gate)
                {
                    if(!disposed&&generation==authenticationGeneration) PublishError(Friendly(error));
                }
            }
        }

        /// <summary>
        /// Format and pending-flow checks run before the generation bump, so a mistyped code does
        /// not invalidate the flow. The pending fields stay set on failure, so the user can retry
        /// with the same challenge until cancel or success clears them.
        /// </summary>
        internal async Task VerifyAsync(string code)
        {
            code=(code??"").Trim();
            string challenge,binding; Ed25519PrivateKeyParameters key; string email;
            long generation;
            lock(gate)
            {
                if(disposed) return;
                if(pendingKey==null||string.IsNullOrWhiteSpace(pendingChallenge))
                { PublishError("验证流程已失效，请重新开始。"); return; }
                if(!ValidVerificationCode(code))
                { PublishError("请输入 6 位验证码。"); return; }
                generation=unchecked(++authenticationGeneration);
                key=pendingKey;email=pendingEmail;challenge=pendingChallenge;
                // Binding sends the current token again so the server links the verified email to
                // this device's account.
                binding=pendingIntent==NativeAccountIntent.Bind?credentials?.accessToken:null;
                Publish(new NativeAccountState{IsBusy=true,IsGuest=State.IsGuest,AccountLabel=State.AccountLabel,Message="正在验证…",VerificationRequired=true});
            }
            try
            {
                Complete(await PostAsync<AuthenticationResponse>("/v1/auth/native/email/verify", new
                {
                    challengeId = challenge,
                    code,
                    publicKey = PublicKeyPem(key),
                    clientVersion = ForcedUpdateGate.LocalVersion,
                    platform = "windows",
                    label = "Spare for Windows",
                }, binding), key, email, generation);
            }
            catch (Exception error)
            {
                lock(gate)
                {
                    // verification:true keeps the code-entry screen open after the error.
                    if(!disposed&&generation==authenticationGeneration)
                         PublishError(Friendly(error),verification:true);
                }
            }
        }

        /// <summary>
        /// Bumping the generation makes any in-flight authentication reply be ignored. The state
        /// falls back to the stored account if there is one, otherwise to an empty state.
        /// </summary>
        internal void CancelAuthentication()
        {
            lock (gate)
            {
                if(disposed) return;
                authenticationGeneration++;
                pendingKey = null; pendingEmail = null; pendingChallenge = null;
                if (credentials != null) PublishFromCredentials("状态正常");
                else Publish(new NativeAccountState());
            }
        }

        /// <summary>
        /// Works on a snapshot of credentials. After the await, results apply only if that same
        /// object is still current, so a sign-out or new login during the request discards them.
        /// </summary>
        internal async Task RefreshOverviewAsync(bool refreshMarket=true)
        {
            DeviceCredentials current;
            lock (gate)
            {
                current = credentials;
                if (current == null || disposed) return;
            }
            try
            {
                var response = await GetAsync<AccountOverview>("/v1/native/account/overview", current.accessToken);
                lock (gate)
                {
                    if (!ReferenceEquals(credentials,current) || disposed) return;
                    // Missing fields in the reply keep the stored values rather than blanking
                    // them.
                    current.accountEmail = response.user?.email ?? current.accountEmail;
                    current.accountDisplayName = response.user?.displayName ?? current.accountDisplayName;
                    // This runs inside the try, so a failure writing the credential file lands in
                    // the catch below and is shown as an error.
                    SaveCredentials(current);
                    // A reply without earnings is treated the same as a failed connection for the
                    // earnings display.
                    earnings = response.earnings;identities=response.identities;earningsConnectionFailed=earnings==null;
                    if (!State.IsBusy && !State.VerificationRequired)
                        PublishFromCredentials("状态正常", response.user?.earningsEligible ?? false);
                }
            }
            catch (Exception error)
            {
                // Errors are shown only for the still-current session and never over a busy or
                // verification screen, where they would replace the in-progress message.
                lock(gate) if(ReferenceEquals(credentials,current)&&!disposed&&!State.IsBusy&&!State.VerificationRequired)
                {earningsConnectionFailed=true;PublishError(Friendly(error));}
            }
            // The market refresh is skipped when the session changed during the overview request.
            lock(gate) if(!ReferenceEquals(credentials,current)||disposed) return;
            if(refreshMarket) await RefreshMarketIndexAsync();
        }

        internal Task RefreshMarketIndexAsync() { return market.RefreshAsync(); }

        /// <summary>
        /// Changes the range first, then starts a refresh without waiting for it; the store's
        /// Changed event later republishes state.
        /// </summary>
        internal void SelectMarketRange(string range)
        {
            market.SelectRange(range);
            market.RefreshAsync();
        }

        /// <summary>
        /// Republishing copies the current state so that Publish stamps the new market snapshot
        /// onto it.
        /// </summary>
        private void MarketChanged(object sender, EventArgs args)
        {
            lock(gate) if(!disposed) PublishMarketState();
        }

        /// <summary>
        /// The report is sent with whatever credentials are current when the call starts; a null
        /// item or no identity sends nothing.
        /// </summary>
        internal async Task UploadAttentionAsync(NativeAttentionCompletedEventArgs item)
        {
            var current = credentials;if(current==null||item==null)return;
            try
            {
                // total is clamped to 0–3,600,000 ms and visible to 0..total+3000. For example,
                // duration 5000 and visible 9000 give total 5000 and visible 8000, so backgroundMs
                // is max(0, 5000−8000) = 0.
                int total=Math.Max(0,Math.Min(3600000,item.DurationMilliseconds));
                int visible=Math.Max(0,Math.Min(total+3000,item.VisibleMilliseconds));
                await PostAsync<object>("/v1/native-attention",new
                {
                    clientSessionId=item.ClientSessionId,
                    surface=SurfaceFor(item.PlatformId),
                    source="spare-windows-native",
                    runtimeType="ad",
                    visibleMs=visible,
                    backgroundMs=Math.Max(0,total-visible),
                    activeMs=total,
                    inputIdleMs=Math.Max(0,Math.Min(86400000,item.InputIdleMilliseconds)),
                    maxInputIdleMs=Math.Max(0,Math.Min(86400000,item.InputIdleMilliseconds)),
                    activityState=item.InputIdleMilliseconds<8000?"recent":"idle",
                    closeReason=CloseReason(item.CloseReason),
                    focused=0,
                    hovered=0,
                    actionCount=Math.Max(0,Math.Min(100,item.ActionCount)),
                    attentionModel=2,
                },current.accessToken);
            }
            catch
            {
                // Advertising playback must never depend on telemetry delivery.
            }
        }

        /// <summary>
        /// Returns null when there is no identity, the service is disposed, the account is not
        /// earnings-eligible, the offer fails any check below, or any exception occurs; callers
        /// therefore see only a valid session or null.
        /// </summary>
        internal async Task<NativeRewardSession> PrepareRewardAsync(string platformId, string paneId)
        {
            DeviceCredentials current;
            lock (gate)
            {
                current = credentials;
                if (current == null || disposed || !State.EarningsEligible) return null;
            }
            try
            {
                var offer = await PostAsync<NativeRewardSession.Offer>(
                    "/v2/serve", new {
                        surface = SurfaceFor(platformId),appVersion=ForcedUpdateGate.LocalVersion,
                        platform="desktop",senderId=paneId,
                    }, current.accessToken);
                // An offer is accepted only with a kill object present and not set, exactly one
                // billable ad, a view threshold of at least 10 seconds, and an absolute https
                // click URL.
                if (offer == null || offer.kill == null || offer.kill.killed
                    || offer.ads == null || offer.ads.Length != 1 || !offer.ads[0].billable
                    || offer.viewThresholdMs < 10000 || !Uri.TryCreate(offer.ads[0].clickUrl,
                    UriKind.Absolute, out var click) || click.Scheme != "https")
                {
                    return null;
                }
                // Lets the session check later, from inside the lock, that the same credentials
                // are still active; the check is also done once now, before building the session.
                Func<bool> isCurrent = () => { lock (gate) return !disposed && ReferenceEquals(credentials, current); };
                if (!isCurrent()) return null;
                var key = KeyFromCredentials(current);
                return new NativeRewardSession(offer, current.deviceId, paneId,
                    bytes => {
                        var signer = new Ed25519Signer();signer.Init(true,key);
                        signer.BlockUpdate(bytes,0,bytes.Length);
                        return Convert.ToBase64String(signer.GenerateSignature());
                }, async data => {
                        // Posts with the token of the snapshotted credentials. An accepted receipt
                        // triggers an overview refresh, without the market, only if the session is
                        // still current.
                        var receipt=await PostAsync<NativeRewardSession.Receipt>("/v1/metrics",data,current.accessToken);
                        if(receipt.accepted&&isCurrent())
                            await RefreshOverviewAsync(refreshMarket:false);
                        return receipt;
                    },isCurrent);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The stored credential file is deleted, and any error doing so is ignored. Guest
        /// provisioning then starts outside the lock without being awaited. Because credentials are
        /// now null and the published state is not busy, it runs unless the service has been
        /// disposed.
        /// </summary>
        internal void SignOutToGuest()
        {
            lock (gate)
            {
                if (disposed) return;
                authenticationGeneration++;
                credentials = null;
                ResetAccountData();
                pendingKey = null; pendingEmail = null; pendingChallenge = null;
                try{var path=CredentialPath();if(File.Exists(path))File.Delete(path);}catch{}
                Publish(new NativeAccountState{IsGuest=true,AccountLabel="游客账户",Message="正在切换到新的游客身份…"});
            }
            ProvisionGuestAsync();
        }

        /// <summary>
        /// Validation happens before taking the lock and throws, so the caller's catch reports a
        /// malformed reply. The credentials are saved to disk before being assigned, so if the
        /// write throws, the in-memory identity stays unchanged. Account data is reset because it
        /// belonged to the previous identity. The market refresh afterwards is not awaited.
        /// </summary>
        private void Complete(AuthenticationResponse response, Ed25519PrivateKeyParameters key, string email,
            long generation)
        {
            if (response == null || !response.authenticated
                || string.IsNullOrWhiteSpace(response.accessToken)
                || response.user == null || response.device == null)
                throw new InvalidOperationException("登录服务没有返回有效设备凭证。");
            DeviceCredentials value;
            lock (gate)
            {
                if (disposed || generation != authenticationGeneration) return;
                value = new DeviceCredentials
                {
                    accessToken = response.accessToken,
                    deviceId = response.device.id,
                    userId = response.user.id,
                    privateKeyBase64 = Convert.ToBase64String(key.GetEncoded()),
                    publicKey = PublicKeyPem(key),
                    accountDisplayName = response.user.displayName,
                    accountEmail = response.user.email ?? email,
                };
                SaveCredentials(value);
                credentials = value;
                ResetAccountData();
                pendingKey = null; pendingEmail = null; pendingChallenge = null;
                PublishFromCredentials("状态正常", response.user.earningsEligible);
            }
            RefreshMarketIndexAsync();
        }

        /// <summary>
        /// JavaScriptSerializer turns anonymous objects and dictionaries alike into a JSON body.
        /// </summary>
        private static async Task<T> PostAsync<T>(string path, object body, string token)
        {
            return await RequestAsync<T>(path, "POST", new JavaScriptSerializer().Serialize(body), token);
        }

        private static async Task<T> GetAsync<T>(string path, string token)
        {
            return await RequestAsync<T>(path, "GET", null, token);
        }

        /// <summary>
        /// Runs the blocking HttpWebRequest on the thread pool. TLS 1.2 is added to, not
        /// substituted for, the process-wide allowed protocols. Connect and read/write both time
        /// out after 20 seconds.
        /// </summary>
        private static Task<T> RequestAsync<T>(string path, string method, string body, string token)
        {
            return Task.Run(delegate
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(ApiBase + path);
                request.Method = method;
                request.Accept = "application/json";
                request.UserAgent = "Spare/" + ForcedUpdateGate.LocalVersion + " Windows";
                request.Timeout = 20000;
                request.ReadWriteTimeout = 20000;
                if (!string.IsNullOrWhiteSpace(token))
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (body != null)
                {
                    var data = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/json";
                    request.ContentLength = data.Length;
                    using (var output = request.GetRequestStream())
                        output.Write(data, 0, data.Length);
                }
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        return new JavaScriptSerializer().Deserialize<T>(reader.ReadToEnd());
                }
                catch (WebException error) when (error.Response != null)
                {
                    using (var reader = new StreamReader(error.Response.GetResponseStream()))
                    {
                        var text = reader.ReadToEnd();
                        ApiError envelope = null;
                        try { envelope = new JavaScriptSerializer().Deserialize<ApiError>(text); }
                        catch { }
                        throw new InvalidOperationException(envelope?.message ?? "Spare API 返回错误。", error);
                    }
                }
            });
        }

        /// <summary>
        /// An identity without an email counts as a guest, including when credentials is null.
        /// Eligibility defaults to "not a guest" when the server gave no flag. Guests see a
        /// bind-email hint instead of detail.
        /// </summary>
        private void PublishFromCredentials(string detail, bool? eligible = null)
        {
            bool guest = string.IsNullOrWhiteSpace(credentials?.accountEmail);
            Publish(new NativeAccountState
            {
                IsGuest = guest,
                EarningsEligible = eligible ?? !guest,
                AccountLabel = guest ? "游客账户" : credentials.accountEmail,
                Message = guest ? "建议绑定邮箱 · 未绑定邮箱无法获取收益" : detail,
            });
        }

        /// <summary>
        /// IsBusy is not copied, so any error ends the busy state. The verification flag is sticky:
        /// it stays set if it was already set.
        /// </summary>
        private void PublishError(string error, bool verification = false)
        {
            var current = State;
            Publish(new NativeAccountState
            {
                IsGuest = current.IsGuest,
                EarningsEligible = current.EarningsEligible,
                AccountLabel = current.AccountLabel,
                Message = current.Message,
                Error = error,
                VerificationRequired = verification || current.VerificationRequired,
            });
        }

        /// <summary>
        /// Copies every field, including busy and error, so a market update changes nothing else on
        /// screen.
        /// </summary>
        private void PublishMarketState()
        {
            var current = State;
            Publish(new NativeAccountState
            {
                IsBusy=current.IsBusy,IsGuest=current.IsGuest,EarningsEligible=current.EarningsEligible,
                AccountLabel=current.AccountLabel,Message=current.Message,Error=current.Error,
                VerificationRequired=current.VerificationRequired,
            });
        }

        /// <summary>
        /// Callers either hold gate or are the constructor.
        /// </summary>
        private void ResetAccountData()
        {
            earnings=null;identities=null;earningsConnectionFailed=false;
            market.Reset();
        }

        /// <summary>
        /// Market, earnings and identity data are attached here for every published state. The
        /// event is raised after this method's own lock is released, but when the caller already
        /// holds gate, handlers still run with it held.
        /// </summary>
        private void Publish(NativeAccountState state)
        {
            lock (gate)
            {
                if (disposed) return;state.Market=market.Snapshot;state.Earnings=earnings;state.EarningsConnectionFailed=earningsConnectionFailed;state.Identities=identities;
                State = state;
            }
            var handler = StateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marking disposed first makes later Publish calls and late replies no-ops, and the
        /// generation bump invalidates any flow in flight. Market objects are unhooked and disposed
        /// outside the lock.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                authenticationGeneration++;
                if (marketTimer!=null)
                {
                    marketTimer.Dispose();
                    marketTimer=null;
                }
            }
            market.Changed -= MarketChanged;
            market.Dispose();marketClient.Dispose();
        }

        /// <summary>
        /// Matching ignores case. Listed platform ids map to their surface names; any other id, or
        /// null, falls to the default surface.
        /// </summary>
        private static string SurfaceFor(string platformId)
        {
            switch ((platformId ?? "").ToLowerInvariant())
            {
                case "claude-desktop":    return "desktop_claude";
                case "doubao-desktop":    return "desktop_doubao";
                case "kimi-desktop":      return "desktop_kimi";
                case "qwen-desktop":      return "desktop_qwen";
                case "deepseek-desktop":  return "desktop_deepseek";
                default:                  return "desktop_codex";
            }
        }

        /// <summary>
        /// Several host reasons can share one reported value, and unknown or null reasons map to
        /// "unknown".
        /// </summary>
        private static string CloseReason(string reason)
        {
            switch (reason)
            {
            case "generation-complete": case "signals-settled": return "generation_complete";
            case "foreground-lost": return "focus_lost";
            case "max-duration": return "timeout";
            // These are host-policy stops, not intent or exposure defects.
            case "service-paused": case "surface-disabled": return "host_hidden";
            default: return "unknown";
            }
        }

        /// <summary>
        /// Network-level failures get a generic retry hint. Other exceptions, including the server
        /// messages wrapped by RequestAsync, show their own text.
        /// </summary>
        private static string Friendly(Exception error)
        {
            return error is WebException ? "暂时无法连接 Spare，请检查网络后重试。" : error.Message;
        }

        private static Ed25519PrivateKeyParameters GenerateKey()
        {
            return new Ed25519PrivateKeyParameters(new SecureRandom());
        }

        /// <summary>
        /// The stored private key bytes are decoded from offset 0.
        /// </summary>
        private static Ed25519PrivateKeyParameters KeyFromCredentials(DeviceCredentials value)
        {
            return new Ed25519PrivateKeyParameters(Convert.FromBase64String(value.privateKeyBase64), 0);
        }

        /// <summary>
        /// A fixed prefix is prepended to the raw public key bytes to form the DER body. It is
        /// base64-encoded with line breaks, CRLF is normalised to LF, and the result is wrapped in
        /// PEM markers.
        /// </summary>
        private static string PublicKeyPem(Ed25519PrivateKeyParameters key)
        {
            var raw = key.GeneratePublicKey().GetEncoded();
            var prefix = new byte[] { 0x30, 0x2a, 0x30, 0x05, 0x06, 0x03, 0x2b, 0x65, 0x70, 0x03, 0x21, 0x00 };
            var der = new byte[prefix.Length + raw.Length];
            Buffer.BlockCopy(prefix, 0, der, 0, prefix.Length);
            Buffer.BlockCopy(raw, 0, der, prefix.Length, raw.Length);
            return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks)
                .Replace("\r\n", "\n") + "\n-----END PUBLIC KEY-----";
        }

        private static string CredentialPath()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "Spare", "desktop-agent", "account.dat");
        }

        /// <summary>
        /// Any failure, such as a missing or corrupt file, data protected for another user, or bad
        /// JSON, yields null, which leads to guest provisioning.
        /// </summary>
        private static DeviceCredentials LoadCredentials()
        {
            try
            {
                var path = CredentialPath();
                if (!File.Exists(path)) return null;
                var encrypted = File.ReadAllBytes(path);
                var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return new JavaScriptSerializer().Deserialize<DeviceCredentials>(Encoding.UTF8.GetString(plain));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DPAPI with CurrentUser scope ties the file to this Windows user. Writing to a temporary
        /// file first and then replacing or moving it means an interrupted write leaves the
        /// previous file intact.
        /// </summary>
        private static void SaveCredentials(DeviceCredentials value)
        {
            var path = CredentialPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Serialised to JSON for the encrypted file, so these property names are the stored keys;
        /// renaming them would make existing files load without those values.
        /// </summary>
        private sealed class DeviceCredentials
        {
            public string accessToken { get; set; }
            public string deviceId { get; set; }
            public string userId { get; set; }
            public string privateKeyBase64 { get; set; }
            public string publicKey { get; set; }
            public string accountDisplayName { get; set; }
            public string accountEmail { get; set; }
        }

        /// <summary>
        /// A reply is either authenticated, with token, user and device, or asks for verification
        /// with a challengeId; Complete and AuthenticateAsync reject any other shape.
        /// </summary>
        private sealed class AuthenticationResponse
        {
            public bool authenticated { get; set; }
            public bool verificationRequired { get; set; }
            public string challengeId { get; set; }
            public string accessToken { get; set; }
            public AccountDevice device { get; set; }
            public AccountUser user { get; set; }
        }

        private sealed class AccountDevice { public string id { get; set; } }

        private sealed class AccountUser
        {
            public string id { get; set; }
            public string displayName { get; set; }
            public string email { get; set; }
            public bool earningsEligible { get; set; }
        }

        private sealed class AccountOverview
        {
            public AccountUser user { get; set; }
            public NativeEarnings earnings { get; set; }
            public NativeAccountIdentities identities { get; set; }
        }

        private sealed class ApiError { public string message { get; set; } public string error { get; set; } }
    }
}
