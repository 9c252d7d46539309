/*
 * Checks that an installer address is HTTPS on one expected host, then shows a modal dialog that
 * downloads the file, verifies its publisher signature, runs it and waits for it to exit. Install
 * performs the first address check; the dialog's Shown event starts DownloadAndLaunchAsync, which
 * calls DownloadWithResumeAsync for retried, resumable transfer. That method sends through
 * SendFollowingApprovedRedirectsAsync, which checks every redirect hop against
 * IsApprovedDownloadUri. The downloaded file is deleted in a finally block once the flow ends.
 * BrowserExtensionSetupForm is a separate dialog that shows an extension folder and manager
 * address, with copy and recheck buttons and a periodic status refresh.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal static class AIInstallationManager
    {
        /// <summary>
        /// Returns without showing the dialog when the address fails the check. Otherwise it blocks
        /// in ShowDialog until the dialog closes; completed is handed to the dialog, which invokes
        /// it only after the installer exits with code 0.
        /// </summary>
        internal static void Install(
            IWin32Window owner,
            string productName,
            string sourceUrl,
            Action completed)
        {
            // The host must match exactly, ignoring case, so subdomains are rejected here even
            // though the redirect check later accepts a wider set of hosts.
            if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(uri.Host, "app-downloads.example", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(owner,
                    Localizer.T("下载地址未通过安全检查。"),
                    "Spare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A modal form is not disposed by Close, so the using block disposes it after
            // ShowDialog returns.
            using (var form = new InstallationProgressForm(productName, uri, completed))
            {
                form.ShowDialog(owner);
            }
        }

        private sealed class InstallationProgressForm : Form
        {
            readonly Uri source;
            readonly string productName;
            readonly Action completed;
            readonly ProgressBar progress;
            readonly Label status;
            readonly Button cancel;
            /// <summary>
            /// Null until the download starts and reset to null in the finally block, so the Cancel
            /// handler's null-conditional call only closes the form outside that window.
            /// </summary>
            CancellationTokenSource downloadCancellation;
            /// <summary>
            /// Set as soon as the target path is chosen, so the finally block can delete a partial
            /// file after a failure or cancellation.
            /// </summary>
            string downloadedPath;

            internal InstallationProgressForm(string productName, Uri source, Action completed)
            {
                this.productName = productName;
                this.source = source;
                this.completed = completed;
                var palette = SpareForgeTokens.SystemPalette;
                Text = "Spare · " + Localizer.T(productName);
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                // Hides the title-bar buttons, leaving the Cancel button as the on-form way to
                // close the dialog.
                ControlBox = false;
                ClientSize = new Size(520, 260);
                BackColor = palette.Canvas;
                ForeColor = palette.Text;
                Font = new Font("Segoe UI", 10);

                var mark = new SpareLogoMark { Location = new Point(36, 30), Size = new Size(52, 52) };
                Controls.Add(mark);

                var title = new Label {
                    Text = string.Format(Localizer.T("正在安装 {0}"), Localizer.T(productName)),
                    Font = new Font("Segoe UI", 17, FontStyle.Bold),
                    ForeColor = palette.Text, BackColor = Color.Transparent,
                    Bounds = new Rectangle(108, 34, 370, 34)
                };
                Controls.Add(title);

                status = new Label {
                    Text = Localizer.T("正在安全下载…"), ForeColor = palette.TextSecondary,
                    BackColor = Color.Transparent,
                    Bounds = new Rectangle(38, 104, 440, 26)
                };
                Controls.Add(status);

                progress = new ProgressBar {
                    Bounds = new Rectangle(38, 140, 440, 12),
                    Style = ProgressBarStyle.Continuous
                };
                Controls.Add(progress);

                cancel = new Button {
                    Text = Localizer.T("取消"), Bounds = new Rectangle(354, 184, 124, 40),
                    FlatStyle = FlatStyle.Flat, BackColor = palette.SurfaceInteractive,
                    ForeColor = palette.Text
                };
                cancel.FlatAppearance.BorderSize = 0;
                // Cancelling makes the pending download await throw OperationCanceledException,
                // which DownloadAndLaunchAsync swallows; the form closes at once without waiting
                // for that.
                cancel.Click += (s, e) => { downloadCancellation?.Cancel(); Close(); };
                Controls.Add(cancel);

                // Starting on Shown makes the dialog visible before the first progress update. The
                // awaits resume on the WinForms UI context, so the control updates later in the
                // flow run on the UI thread.
                Shown += async (s, e) => await DownloadAndLaunchAsync();
            }

            async System.Threading.Tasks.Task DownloadAndLaunchAsync()
            {
                try
                {
                    // OR-ing adds TLS 1.2 to the process-wide protocol set without removing
                    // protocols already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    // The extension comes from the path only, so a query string is ignored:
                    // "/a/setup.msi?x=1" yields ".msi". Redirects do not change it, because it is
                    // taken from the original address.
                    var extension = Path.GetExtension(source.AbsolutePath);
                    if (!string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(extension, ".ps1", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(Localizer.T("安装文件类型不受支持。"));
                    }

                    var folder = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "Spare", "Downloads");
                    Directory.CreateDirectory(folder);
                    // Invalid name characters become '-', then a 14-digit UTC timestamp and the
                    // extension are appended; product "A/B" becomes "A-B-" plus the timestamp plus
                    // ".msi". The timestamp keeps repeated runs from reusing a name.
                    downloadedPath = Path.Combine(folder, SanitizeFileName(productName)
                        + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + extension);
                    // Created only after the path is known, so pressing Cancel earlier just closes
                    // the dialog.
                    downloadCancellation = new CancellationTokenSource();

                    await DownloadWithResumeAsync(
                        source,
                        downloadedPath,
                        downloadCancellation.Token,
                        value => HandleProgress(value));

                    status.Text = Localizer.T("正在验证安装文件…");
                    // Installers and scripts alike run only with a valid publisher signature.
                    VerifyPublisherSignature(downloadedPath);
                    // Scripts get an extra content check after the signature check.
                    if (string.Equals(extension, ".ps1", StringComparison.OrdinalIgnoreCase))
                        VerifyScript(downloadedPath);

                    status.Text = Localizer.T("安装程序已启动，完成后 Spare 会自动识别。 ");
                    progress.Style = ProgressBarStyle.Marquee;
                    // Once the installer runs, cancelling would no longer stop anything, because
                    // the wait below does not observe the token.
                    cancel.Enabled = false;
                    using (var process = LaunchInstaller(downloadedPath, extension))
                    {
                        // Waiting on a thread-pool thread keeps the dialog responsive. Any
                        // non-zero exit code is reported as a failure with that code.
                        await System.Threading.Tasks.Task.Run(() => process.WaitForExit());
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException(string.Format(
                                Localizer.T("安装程序返回错误代码 {0}。"), process.ExitCode));
                    }
                    status.Text = Localizer.T("安装完成");
                    progress.Style = ProgressBarStyle.Continuous;
                    progress.Value = 100;
                    // Invoked before the short pause, so the caller reacts while the "done" state
                    // is still on screen.
                    completed?.Invoke();
                    await System.Threading.Tasks.Task.Delay(700);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                    // Exception messages are passed through Localizer, so messages thrown as
                    // Chinese keys can be shown translated.
                    status.Text = Localizer.T("安装未完成") + " · " + Localizer.T(exception.Message);
                    status.ForeColor = SpareForgeTokens.SystemPalette.Danger;
                    progress.Style = ProgressBarStyle.Continuous;
                    // The button is re-enabled and renamed to Close; its handler still works
                    // because the token is null by then.
                    cancel.Enabled = true;
                    cancel.Text = Localizer.T("关闭");
                }
                finally
                {
                    // Runs on success as well, so the installer file is removed even after a clean
                    // install. Delete errors are ignored so they cannot mask the outcome.
                    downloadCancellation?.Dispose();
                    downloadCancellation = null;
                    if (!string.IsNullOrWhiteSpace(downloadedPath) && File.Exists(downloadedPath))
                    {
                        try { File.Delete(downloadedPath); } catch { }
                    }
                }
            }

            void HandleProgress(int percentage)
            {
                // Clamped to 0..100 because ProgressBar throws outside its default range; the
                // label shows the unclamped value.
                progress.Value = Math.Max(0, Math.Min(100, percentage));
                status.Text = string.Format(Localizer.T("正在安全下载… {0}%"), percentage);
            }

            /// <summary>
            /// Makes up to six attempts. Each one resumes from the current file length with a Range
            /// request, and each ends by returning or by throwing an error that is then retried.
            /// </summary>
            static async System.Threading.Tasks.Task DownloadWithResumeAsync(
                Uri initialUri,
                string destination,
                CancellationToken cancellationToken,
                Action<int> reportProgress)
            {
                // Automatic redirects are off so that every hop passes the allow-list check.
                // Decompression is off so byte counts match Content-Length and Content-Range.
                using (var handler = new HttpClientHandler {
                    AllowAutoRedirect = false,
                    AutomaticDecompression = DecompressionMethods.None
                })
                using (var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd(
                        "Spare/" + ForcedUpdateGate.LocalVersion + " Windows");
                    http.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/octet-stream"));

                    Exception lastError = null;
                    // Backoff between attempts is 1000, 2000, 4000, 8000 and 8000 ms; there is no
                    // delay after the sixth.
                    for (var attempt = 0; attempt < 6; attempt++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Re-read on every attempt, so bytes kept from a failed attempt are
                        // resumed rather than fetched again.
                        var existing = File.Exists(destination) ? new FileInfo(destination).Length : 0L;
                        try
                        {
                            using (var response = await SendFollowingApprovedRedirectsAsync(
                                http, initialUri, existing, cancellationToken))
                            {
                                // 416 means the stored offset is past the server's file. The file
                                // is truncated to zero and the loop continues, which skips the
                                // backoff delay but still uses up an attempt.
                                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                                {
                                    using (File.Create(destination)) { }
                                    continue;
                                }

                                // 408, 429 and 5xx become HttpRequestException carrying the
                                // numeric code; the catch below records them and retries.
                                if (response.StatusCode == HttpStatusCode.RequestTimeout
                                    || response.StatusCode == (HttpStatusCode)429
                                    || (int)response.StatusCode >= 500)
                                {
                                    throw new HttpRequestException("HTTP " + ((int)response.StatusCode));
                                }

                                response.EnsureSuccessStatusCode();
                                // Appends only when there were stored bytes and the server
                                // answered 206. A 200 means the Range was ignored, so the offset
                                // resets and FileMode.Create truncates the file.
                                var append = existing > 0L
                                    && response.StatusCode == HttpStatusCode.PartialContent;
                                if (!append) existing = 0L;
                                // The Content-Range total is preferred: "bytes 1000-4999/5000"
                                // gives 5000. Otherwise stored bytes plus Content-Length are used,
                                // for example 0 + 5000 on a plain 200. If neither header is
                                // present the total stays unknown.
                                var total = response.Content.Headers.ContentRange?.Length
                                    ?? (response.Content.Headers.ContentLength.HasValue
                                        ? existing + response.Content.Headers.ContentLength.Value
                                        : (long?)null);

                                using (var input = await response.Content.ReadAsStreamAsync())
                                using (var output = new FileStream(
                                    destination,
                                    append ? FileMode.Append : FileMode.Create,
                                    FileAccess.Write,
                                    FileShare.None,
                                    65536,
                                    true))
                                {
                                    var buffer = new byte[65536];
                                    var written = existing;
                                    int read;
                                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                                    {
                                        await output.WriteAsync(buffer, 0, read, cancellationToken);
                                        written += read;
                                        // Reported only when the total is known and positive: 2500
                                        // of 5000 written gives 50.
                                        if ((total ?? 0L) > 0)
                                            reportProgress((int)Math.Min(100L, written * 100L / total.Value));
                                    }
                                    // A short body throws IOException, which leads to a retry that
                                    // resumes from the new length. With an unknown total, end of
                                    // stream counts as complete.
                                    if (total.HasValue && written < total.Value)
                                        throw new IOException("下载连接提前中断，正在自动续传。");
                                    reportProgress(100);
                                    return;
                                }
                            }
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation that the user did not request, such as an internal
                            // HttpClient timeout, is recorded as a timeout and retried. A
                            // user-requested cancellation is matched by neither filter and leaves
                            // the loop.
                            lastError = new TimeoutException("下载连接超时。");
                        }
                        catch (Exception exception) when (!(exception is OperationCanceledException))
                        {
                            lastError = exception;
                        }

                        if (attempt < 5)
                            await System.Threading.Tasks.Task.Delay(
                                Math.Min(1000 << attempt, 8000), cancellationToken);
                    }
                    // Reached after six failed attempts, with the last error as the inner
                    // exception; that can be null if the last attempt ended through the 416 path.
                    throw new InvalidOperationException("下载多次中断，自动续传仍未完成。", lastError);
                }
            }

            /// <summary>
            /// Sends at most nine requests (hops 0 to 8) and checks each address before sending.
            /// The Range header is repeated on every hop. A relative Location is resolved against
            /// the current address. The non-3xx response is returned undisposed, and the caller
            /// owns it.
            /// </summary>
            static async System.Threading.Tasks.Task<HttpResponseMessage> SendFollowingApprovedRedirectsAsync(
                HttpClient http,
                Uri initialUri,
                long existing,
                CancellationToken cancellationToken)
            {
                var current = initialUri;
                for (var redirect = 0; redirect <= 8; redirect++)
                {
                    if (!IsApprovedDownloadUri(current))
                        throw new InvalidOperationException(Localizer.T("下载地址未通过安全检查。"));
                    using (var request = new HttpRequestMessage(HttpMethod.Get, current))
                    {
                        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                        var response = await http.SendAsync(
                            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                        var code = (int)response.StatusCode;
                        if (code < 300 || code >= 400) return response;
                        var location = response.Headers.Location;
                        // Intermediate 3xx responses are disposed once their Location has been
                        // read, so only the final response stays open.
                        response.Dispose();
                        if (location == null) throw new HttpRequestException("下载跳转缺少目标地址。");
                        current = location.IsAbsoluteUri ? location : new Uri(current, location);
                    }
                }
                throw new HttpRequestException("下载跳转次数过多。");
            }

            /// <summary>
            /// Requires HTTPS and a host that is either an exact listed name or a listed suffix.
            /// For a suffix s, the host must equal s or end in "." plus s, so a host that merely
            /// ends with the letters of s does not pass.
            /// </summary>
            static bool IsApprovedDownloadUri(Uri uri)
            {
                if (uri == null || uri.Scheme != Uri.UriSchemeHttps) return false;
                var host = uri.Host.ToLowerInvariant();
                var allowed = new[] {
                    "app-downloads.example", "get.microsoft.com", "persistent.oaistatic.com",
                    "downloads.claude.ai", "api.anthropic.com", "claude.ai",
                    "dl.google.com", "storage.googleapis.com"
                };
                foreach (var item in allowed) if (host == item) return true;
                var suffixes = new[] {
                    "moonshot.cn", "qwen.ai", "qwenwork.cn", "doubao.com",
                    "microsoft.com", "microsoftusercontent.com", "amazonaws.com",
                    "cloudfront.net", "googleusercontent.com"
                };
                foreach (var item in suffixes)
                    if (host == item || host.EndsWith("." + item, StringComparison.Ordinal)) return true;
                return false;
            }

            /// <summary>
            /// msi files run through msiexec /i, scripts through powershell -File with profiles
            /// skipped, and anything else is started directly. The path is wrapped in quotes so
            /// spaces survive.
            /// </summary>
            static Process LaunchInstaller(string path, string extension)
            {
                var start = new ProcessStartInfo { UseShellExecute = true };
                if (string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
                {
                    start.FileName = "msiexec.exe";
                    start.Arguments = "/i \"" + path + "\"";
                }
                else if (string.Equals(extension, ".ps1", StringComparison.OrdinalIgnoreCase))
                {
                    start.FileName = "powershell.exe";
                    start.Arguments = "-NoProfile -ExecutionPolicy RemoteSigned -File \"" + path + "\"";
                }
                else
                {
                    start.FileName = path;
                }
                // With shell execute, Process.Start can return null when no new process is
                // created; that case is turned into an error here.
                return Process.Start(start) ?? throw new InvalidOperationException(
                    Localizer.T("安装程序无法启动。"));
            }

            /// <summary>
            /// Runs three checks in order: the file must carry a signer certificate, WinVerifyTrust
            /// must accept it without UI, and the certificate's chain must build with online
            /// revocation. Each failure throws.
            /// </summary>
            static void VerifyPublisherSignature(string path)
            {
                X509Certificate certificate;
                try { certificate = X509Certificate.CreateFromSignedFile(path); }
                catch { throw new InvalidOperationException(Localizer.T("安装文件没有有效的发布者签名。")); }
                // The certificate alone does not show that the file is unchanged since signing;
                // WinVerifyTrust checks the signature against the file's contents.
                var file = new WinTrustFileInfo { Size = Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
                // WinTrustData holds a pointer to the file info, so the struct is copied to
                // unmanaged memory. DestroyStructure frees the marshalled path string before the
                // block itself is freed.
                var fileInfo = Marshal.AllocHGlobal(file.Size);
                try
                {
                    Marshal.StructureToPtr(file, fileInfo, false);
                    var data = new WinTrustData { Size = Marshal.SizeOf(typeof(WinTrustData)), UiChoice = 2, UnionChoice = 1, FileInfo = fileInfo };
                    var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                    // Any non-zero result counts as a trust failure.
                    if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0)
                        throw new InvalidOperationException(Localizer.T("无法验证安装文件的发布者签名。"));
                }
                finally
                {
                    Marshal.DestroyStructure(fileInfo, typeof(WinTrustFileInfo));
                    Marshal.FreeHGlobal(fileInfo);
                }
                using (var certificate2 = new X509Certificate2(certificate))
                using (var chain = new X509Chain())
                {
                    // Revocation is checked online for every certificate except the root, so this
                    // step needs network access, and a failed revocation lookup can make Build
                    // return false.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    if (!chain.Build(certificate2))
                        throw new InvalidOperationException(Localizer.T("无法验证安装文件的发布者签名。"));
                }
            }

            [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
            static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

            /// <summary>
            /// Sequential layout with Unicode CharSet marshals FilePath as a wide string pointer;
            /// Size must be the struct's marshalled size.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct WinTrustFileInfo
            {
                public int Size;
                public string FilePath;
                public IntPtr File, KnownSubject;
            }

            // WINTRUST_DATA with no UI (UiChoice 2) over one file (UnionChoice 1).
            [StructLayout(LayoutKind.Sequential)]
            struct WinTrustData
            {
                public int Size;
                public IntPtr PolicyCallbackData, SipClientData;
                public int UiChoice, RevocationChecks, UnionChoice;
                public IntPtr FileInfo;
                public int StateAction;
                public IntPtr StateData, UrlReference;
                public int ProviderFlags, UiContext;
                public IntPtr SignatureSettings;
            }

            /// <summary>
            /// Accepts scripts from 32 bytes to 4 MiB (4 × 1024 × 1024). It rejects any script
            /// containing "&lt;html" in any case, since a downloaded error page would otherwise be
            /// run as a script.
            /// </summary>
            static void VerifyScript(string path)
            {
                var info = new FileInfo(path);
                if (info.Length < 32L || info.Length > 4194304L)
                    throw new InvalidOperationException(Localizer.T("安装脚本内容无效。"));
                string content;
                using (var reader = new StreamReader(path))
                    content = reader.ReadToEnd();
                if (content.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidOperationException(Localizer.T("下载服务返回了错误页面。"));
            }

            /// <summary>
            /// Each invalid character is replaced one for one, so the length is unchanged; a null
            /// value would throw on the first Replace.
            /// </summary>
            static string SanitizeFileName(string value)
            {
                foreach (var invalid in Path.GetInvalidFileNameChars())
                    value = value.Replace(invalid, '-');
                return value;
            }
        }
    }

    /// <summary>
    /// Dialog that shows an extension folder and the browser's extension-manager address, with
    /// buttons to open the browser, copy either value and recheck status. The browser value "edge"
    /// selects the Edge title and address; any other value selects the other variant.
    /// </summary>
    internal sealed class BrowserExtensionSetupForm : Form
    {
        readonly System.Windows.Forms.Timer statusTimer;

        internal BrowserExtensionSetupForm(string browser, string extensionPath, Action openBrowser, bool verifyOnly = false)
        {
            Text = "Spare · " + (browser == "edge" ? "Edge" : "Chrome");
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = WorkspaceFonts.Create(10F, FontStyle.Regular, Localizer.DisplayCulture.Name);
            var palette = WorkspaceAppearance.CurrentPalette;
            BackColor = palette.Canvas;
            ForeColor = palette.Text;
            ClientSize = new Size(620, 600);
            MinimumSize = new Size(400, 360);

            var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24) };
            Controls.Add(root);
            var content = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 0
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(content);

            // Declared before the local functions so their closures can use them. actions must be
            // assigned before the first button call and status before any click.
            Label status = null;
            FlowLayoutPanel actions = null;

            // Labels are appended to the one-column table in call order, so the order of calls
            // below sets their vertical order.
            Label text(string key, bool heading = false)
            {
                var label = new Label {
                    Text = Localizer.T(key), AutoSize = true, Dock = DockStyle.Top,
                    Margin = new Padding(0, 0, 0, 16),
                    ForeColor = heading ? palette.Text : palette.TextSecondary
                };
                if (heading) label.Font = WorkspaceFonts.Create(18, FontStyle.Bold, Localizer.DisplayCulture.Name);
                content.Controls.Add(label);
                return label;
            }

            // Any exception from a button action is swallowed and replaced by a generic retry
            // message in the status label, for example when the clipboard is unavailable.
            void safe(Action action)
            {
                try { action(); }
                catch { status.Text = Localizer.T("操作未完成，请重试；也可以手动复制目录并打开扩展管理页。"); }
            }

            Button button(string key, Action action)
            {
                var item = new Button {
                    Text = Localizer.T(key), AutoSize = true, MinimumSize = new Size(100, 40),
                    Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 0, 10, 10),
                    FlatStyle = FlatStyle.Flat, BackColor = palette.SurfaceRaised,
                    ForeColor = palette.Accent
                };
                item.FlatAppearance.BorderColor = palette.Rule;
                item.Click += (_, __) => safe(action);
                actions.Controls.Add(item);
                return item;
            }

            text("", heading: true);
            text("");
            text("");
            var path = new TextBox {
                Name = "extensionInstallPath", Text = extensionPath, ReadOnly = true,
                Dock = DockStyle.Top, AccessibleName = Localizer.T("扩展目录"),
                Margin = new Padding(0, 0, 0, 16), BackColor = palette.SurfaceRaised, ForeColor = palette.Text
            };
            content.Controls.Add(path);
            text("");
            var managerUrl = browser == "edge" ? "edge://extensions/" : "chrome://extensions/";
            var managerLink = new TextBox {
                Name = "extensionManagerUrl", Text = managerUrl, ReadOnly = true,
                Dock = DockStyle.Top, AccessibleName = Localizer.T("扩展管理页地址"),
                Margin = new Padding(0, 0, 0, 16), BackColor = palette.SurfaceRaised, ForeColor = palette.Text
            };
            content.Controls.Add(managerLink);
            actions = new FlowLayoutPanel {
                AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = Padding.Empty
            };
            content.Controls.Add(actions);
            // Created here but added to the table after the button row, so it appears below the
            // buttons.
            status = new Label {
                Name = "extensionInstallStatus", AutoSize = true, Dock = DockStyle.Top,
                Margin = new Padding(0, 12, 0, 16),
                ForeColor = palette.AccentStrong
            };
            button("", openBrowser);
            button("复制管理页地址", () => { Clipboard.SetText(managerUrl); status.Text = Localizer.T("地址已复制。请粘贴到浏览器地址栏并按回车。"); }).Name = "copyExtensionManagerUrl";
            button("复制目录", () => { Clipboard.SetText(extensionPath); status.Text = Localizer.T("目录已复制。请在浏览器加载此目录。"); });
            button("重新检查", () => {
                SpareSetupManager.RecheckBrowsers(); status.Text = Localizer.T(SpareSetupManager.BrowserExtensionStatus(browser));
            });
            // Also set as CancelButton, so Esc closes the dialog.
            var close = button("稍后完成", Close);
            CancelButton = close;
            content.Controls.Add(status);
            text("");
            status.Text = Localizer.T("安装尚未确认。请完成浏览器内操作后重新检查。");
            // Capping each label's width to the table's width makes the auto-sized labels wrap.
            // Math.Max keeps the width at least 1, because a width of 0 would mean no limit.
            content.SizeChanged += (_, __) => {
                foreach (var control in content.Controls)
                    if (control is Label item) item.MaximumSize = new Size(Math.Max(1, content.ClientSize.Width), 0);
            };

            // In verify-only mode the timer is created but gets no handler and is never started,
            // and the screen-fit step is skipped.
            statusTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            if (!verifyOnly) statusTimer.Tick += (_, __) => {
                status.Text = Localizer.T(SpareSetupManager.BrowserExtensionStatus(browser));
            };
            if (!verifyOnly) statusTimer.Start();
            if (!verifyOnly) Shown += (_, __) => {
                // Shrinks the form to the working area of its screen, then centres it there.
                var screen = Screen.FromHandle(Handle).WorkingArea;
                Size = new Size(Math.Min(Width, screen.Width), Math.Min(Height, screen.Height));
                Location = new Point(
                    screen.Left + (screen.Width - Width) / 2,
                    screen.Top + (screen.Height - Height) / 2);
            };
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer also stops it.
            if (disposing) statusTimer?.Dispose();
            base.Dispose(disposing);
        }
    }
}
