/*
 * Blocks startup until the installed build matches what the update service reports, and otherwise
 * runs a modal dialog that downloads, hash-checks and installs the new package.
 * RequireCurrentVersion loads saved settings so the dialog is localized and themed, then loops.
 * Check builds a query from architecture, version and market, parses the JSON manifest and
 * compares versions. ShowBlocking shows ForcedUpdateForm: its Retry result repeats the check, and
 * Cancel or OK ends the loop. For zip packages the form stages the files and hands the copy to a
 * hidden PowerShell process that waits for this process to exit. The same file also holds a
 * gradient panel control and the rule that picks the UI language.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    internal static class ForcedUpdateGate
    {
        /// <summary>
        /// Read once when the class is first used, and an environment variable overrides the
        /// built-in service address. The value must not carry its own query string, because Check
        /// appends one that starts with '?'.
        /// </summary>
        private static readonly string Endpoint = Environment.GetEnvironmentVariable("SPARE_UPDATE_ENDPOINT") ?? "https://agent-updates.example/v1/client/update";

        internal static string LocalVersion
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (informational != null)
                {
                    return informational;
                }
                return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            }
        }

        /// <summary>
        /// Restores the saved language and appearance first so the dialog appears localized and
        /// themed. It then runs the gate with a real network check and the modal dialog, and
        /// returns true when the caller may continue.
        /// </summary>
        internal static bool RequireCurrentVersion()
        {
            var saved = AgentSettings.Load();
            Localizer.SetLanguage(saved.Language);
            WorkspaceAppearance.UserAppearance = saved.Appearance;
            return RequireCurrentVersion(
                () =>
                {
                    // The check runs on the thread pool and is waited on for at most five seconds.
                    // A slower reply is treated as Unavailable, and the task is left to finish on
                    // its own.
                    var task = CheckAsync();
                    if (!task.Wait(TimeSpan.FromSeconds(5)))
                    {
                        return new SpareUpdateCheck { Status = SpareUpdateStatus.Unavailable, Error = "Update check timed out." };
                    }
                    return task.Result;
                },
                ShowBlocking);
        }

        /// <summary>
        /// Loops until the user stops retrying. Current returns true at once, and Required is
        /// remembered and shown. Unavailable returns true only if no Required result has been seen
        /// in this call; otherwise the last Required result is shown again, so a failed recheck
        /// cannot unlock the app. Any dialog result other than Retry returns false, including the
        /// OK sent after an install starts. For example, Required, then Retry, then Unavailable
        /// shows the Required dialog twice and follows the user's second choice.
        /// </summary>
        internal static bool RequireCurrentVersion(Func<SpareUpdateCheck> inspect, Func<SpareUpdateCheck, DialogResult> show)
        {
            var lastRequired = (SpareUpdateCheck)null;
            while (true)
            {
                var check = inspect();
                if (check.Status == SpareUpdateStatus.Current)
                {
                    return true;
                }
                if (check.Status == SpareUpdateStatus.Required)
                {
                    lastRequired = check;
                }
                if (check.Status == SpareUpdateStatus.Unavailable)
                {
                    if (lastRequired == null)
                    {
                        return true;
                    }
                    check = lastRequired;
                }
                var result = show(check);
                if (result != DialogResult.Retry)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True only for Required; Current and Unavailable results never interrupt.
        /// </summary>
        internal static bool MustInterrupt(SpareUpdateCheck check)
        {
            return check.Status == SpareUpdateStatus.Required;
        }

        /// <summary>
        /// Check turns every exception into an Unavailable result, so this task reports failure
        /// through Status rather than by faulting.
        /// </summary>
        internal static Task<SpareUpdateCheck> CheckAsync()
        {
            return Task.Run(Check);
        }

        /// <summary>
        /// Any network, parse or version error becomes Unavailable carrying the exception message.
        /// Required is returned when the manifest sets updateRequired or its currentVersion is
        /// newer, e.g. local 1.4.2 against remote 1.5.0. A local build newer than the remote one
        /// counts as Current.
        /// </summary>
        internal static SpareUpdateCheck Check()
        {
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Only the OS bitness is reported, so a 32-bit process on 64-bit Windows still
                // sends x86_64.
                var architecture = Environment.Is64BitOperatingSystem ? "x86_64" : "x86";
                // Produces the endpoint followed by
                // ?platform=windows&architecture=x86_64&version=1.4.2&market=domestic. The market
                // values are fixed literals and need no escaping.
                var endpoint = Endpoint + "?platform=windows&architecture=" + Uri.EscapeDataString(architecture)
                    + "&version=" + Uri.EscapeDataString(LocalVersion) + "&market=" + (ProductMarket.IsInternational ? "international" : "domestic");
                // UpdateClient limits both getting the response and each read to five seconds.
                using (var client = new UpdateClient())
                {
                    client.Headers[HttpRequestHeader.Accept] = "application/json";
                    client.Headers[HttpRequestHeader.UserAgent] = "Spare/" + LocalVersion + " Windows";
                    var response = client.DownloadString(endpoint);
                    var manifest = new JavaScriptSerializer().Deserialize<SpareUpdateManifest>(response);
                    // Both currentVersion and downloadUrl must be present even when no update is
                    // needed, so a manifest missing either one yields Unavailable.
                    if (manifest == null || string.IsNullOrWhiteSpace(manifest.currentVersion) || string.IsNullOrWhiteSpace(manifest.downloadUrl))
                    {
                        throw new InvalidOperationException("The update service returned an invalid response.");
                    }
                    var local = (Version)null;
                    var remote = (Version)null;
                    // Versions compare numerically part by part, so 1.10.0 is newer than 1.9.0. A
                    // two-part "1.5" has an undefined build and compares lower than 1.5.0.
                    if (!Version.TryParse(LocalVersion, out local) || !Version.TryParse(manifest.currentVersion, out remote))
                    {
                        throw new InvalidOperationException("The update service returned an invalid version.");
                    }
                    return new SpareUpdateCheck
                    {
                        Status = manifest.updateRequired || local < remote ? SpareUpdateStatus.Required : SpareUpdateStatus.Current,
                        Manifest = manifest
                    };
                }
            }
            catch (Exception ex)
            {
                return new SpareUpdateCheck { Status = SpareUpdateStatus.Unavailable, Error = ex.Message };
            }
        }

        /// <summary>
        /// WebClient has no timeout setting, so overriding GetWebRequest applies a 5000 ms limit to
        /// getting the response and to each stream read.
        /// </summary>
        private sealed class UpdateClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                request.Timeout = 5000;
                var http = request as HttpWebRequest;
                if (http != null)
                {
                    http.ReadWriteTimeout = 5000;
                }
                return request;
            }
        }

        /// <summary>
        /// Disposes the form once ShowDialog returns. The recheck button returns Retry, the quit
        /// button Cancel, and a started install OK.
        /// </summary>
        internal static DialogResult ShowBlocking(SpareUpdateCheck check)
        {
            using (var form = new ForcedUpdateForm(check))
            {
                return form.ShowDialog();
            }
        }

        /// <summary>
        /// Modal dialog for one check result. A Required result offers download and install, any
        /// other result offers a recheck, and both offer quit. Controls are first created with
        /// fixed bounds and then moved into an auto-sizing single-column layout inside a scrolling
        /// panel.
        /// </summary>
        private sealed class ForcedUpdateForm : Form
        {
            /// <summary>
            /// check supplies the manifest for the download. progress, progressLabel and primary
            /// are kept because DownloadAndInstallAsync updates them, and primary is either the
            /// install button or the recheck button.
            /// </summary>
            private readonly SpareUpdateCheck check;
            private readonly ProgressBar progress;
            private readonly Label progressLabel;
            private readonly Button primary;

            internal ForcedUpdateForm(SpareUpdateCheck check)
            {
                this.check = check;
                var palette = SpareForgeTokens.SystemPalette;
                Text = "Spare Update";
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                // Turning ControlBox off removes the title-bar buttons, so the dialog's own
                // buttons decide the result. TopMost keeps the window above others while the app
                // waits.
                ControlBox = false;
                ShowInTaskbar = true;
                TopMost = true;
                ClientSize = new Size(520, 370);
                BackColor = palette.Canvas;
                ForeColor = palette.Text;
                Font = new Font("Segoe UI", 10f, FontStyle.Regular);
                // Layout numbers are written for 96 DPI and scaled to the current DPI.
                AutoScaleDimensions = new SizeF(96f, 96f);
                AutoScaleMode = AutoScaleMode.Dpi;

                var logo = new SpareLogoMark { Location = new Point(38, 34), Size = new Size(58, 58) };
                Controls.Add(logo);
                var brand = Label("Spare", 22f, FontStyle.Bold, palette.Text, new Rectangle(112, 36, 330, 36));
                Controls.Add(brand);
                // Only the Required case shows a version number; a missing manifest version leaves
                // that slot empty.
                var required = check.Status == SpareUpdateStatus.Required;
                var title = required ? Localizer.T("必须更新 Spare") : Localizer.T("无法验证版本");
                var detail = required
                    ? String.Format(Localizer.T("已有新版本 {0}。更新完成后才能继续使用。"), check.Manifest?.currentVersion ?? "")
                    : Localizer.T("Spare 必须先确认当前版本。请检查网络后重试。");
                Controls.Add(Label(title, 17f, FontStyle.Bold, palette.Text, new Rectangle(40, 116, 440, 34)));
                var detailLabel = Label(detail, 10.5f, FontStyle.Regular, palette.TextSecondary, new Rectangle(40, 158, 440, 56));
                detailLabel.AutoEllipsis = true;
                Controls.Add(detailLabel);
                progressLabel = Label("", 9f, FontStyle.Regular, palette.TextSecondary, new Rectangle(40, 226, 440, 22));
                Controls.Add(progressLabel);
                progress = new ProgressBar { Bounds = new Rectangle(40, 252, 440, 10), Visible = false, Style = ProgressBarStyle.Continuous };
                Controls.Add(progress);
                var quit = Button(Localizer.T("退出 Spare"), palette.SurfaceInteractive, palette.Text, new Rectangle(40, 292, 132, 44));
                quit.Click += delegate
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };
                Controls.Add(quit);
                if (required)
                {
                    primary = Button(Localizer.T("下载并安装更新"), palette.Accent, Color.White, new Rectangle(284, 292, 196, 44));
                    // This async void handler cannot surface errors to the message loop, because
                    // DownloadAndInstallAsync catches all of its own exceptions.
                    primary.Click += async delegate { await DownloadAndInstallAsync(); };
                    Controls.Add(primary);
                }
                else
                {
                    primary = Button(Localizer.T("重新检查"), palette.Accent, Color.White, new Rectangle(332, 292, 148, 44));
                    // Closing with Retry makes RequireCurrentVersion call inspect again.
                    primary.Click += delegate { DialogResult = DialogResult.Retry; Close(); };
                    Controls.Add(primary);
                }

                // The fixed bounds above only fix the order. Every control is re-parented into a
                // scrolling panel holding a one-column auto-sizing table, so long translated text
                // wraps and scrolls instead of being cut off.
                var scroll = new Panel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    AutoScrollMargin = new Size(0, 24),
                    Name = "updateScroll"
                };
                var stack = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1,
                    Padding = new Padding(24),
                    BackColor = palette.Canvas
                };
                stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Copied into a list first, because Controls is cleared next and cannot be
                // modified while it is being enumerated.
                var controls = new System.Collections.Generic.List<Control>();
                foreach (Control control in Controls)
                {
                    controls.Add(control);
                }
                Controls.Clear();
                Controls.Add(scroll);
                scroll.Controls.Add(stack);
                foreach (var control in controls)
                {
                    // Every control spans the column with 12 px below it. The logo keeps its 58 px
                    // size, left-aligned; labels grow to fit their text; buttons get a height
                    // measured from their wrapped text.
                    control.Margin = new Padding(0, 0, 0, 12);
                    control.Dock = DockStyle.Top;
                    if (control is SpareLogoMark)
                    {
                        control.Dock = DockStyle.None;
                        control.Anchor = AnchorStyles.Left;
                    }
                    if (control is Label label)
                    {
                        label.AutoSize = true;
                        label.AutoEllipsis = false;
                    }
                    if (control is Button button)
                    {
                        button.AutoSize = false;
                        button.MinimumSize = new Size(0, 44);
                        // Recomputed whenever the table resizes or the button font changes, since
                        // the wrapped height depends on both.
                        stack.SizeChanged += delegate { AutoSizeButton(stack, button); };
                        button.FontChanged += delegate { AutoSizeButton(stack, button); };
                        AutoSizeButton(stack, button);
                    }
                    stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    // RowCount++ uses the current count as the row index and then grows it. This
                    // keeps creation order: logo, brand, title, detail, progress text, progress
                    // bar, quit, then primary.
                    stack.Controls.Add(control, 0, stack.RowCount++);
                }
                // Replaces the initial 520×370. When the form is Shown, the window is clamped to
                // the screen's working area and centered, so on a short screen the table scrolls
                // instead.
                ClientSize = new Size(520, 560);
                Shown += delegate
                {
                    var area = Screen.FromControl(this).WorkingArea;
                    Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
                    Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
                };
            }

            /// <summary>
            /// Available width is the table's client width minus its 24+24 padding and 16 more, so
            /// a 470 px table leaves 406 px. Text measuring 38 px high gives 38+16=54, which is
            /// above the 44 px floor.
            /// </summary>
            private static void AutoSizeButton(TableLayoutPanel stack, Button button)
            {
                var width = Math.Max(1, stack.ClientSize.Width - stack.Padding.Horizontal - 16);
                var measured = TextRenderer.MeasureText(button.Text, button.Font, new Size(width, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                button.Height = Math.Max(44, measured.Height + 16);
            }

            /// <summary>
            /// The steps run in order: the URL is validated before anything is written, the file is
            /// hashed before it is run or extracted, and OK is set only after an installer or the
            /// replacement script has started. Any failure shows its message in red and re-enables
            /// the button, leaving the dialog open for another try.
            /// </summary>
            private async Task DownloadAndInstallAsync()
            {
                try
                {
                    var downloadUri = ValidateUpdateUri(check.Manifest?.downloadUrl);
                    primary.Enabled = false;
                    progress.Visible = true;
                    progressLabel.Text = Localizer.T("正在下载更新…");
                    // Downloads go to a per-version folder under local app data, such as
                    // ...\Updates\1.5.0. The package keeps the URL path's extension, which later
                    // chooses how it is installed.
                    var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spare", "Updates", check.Manifest.currentVersion);
                    Directory.CreateDirectory(root);
                    var package = Path.Combine(root, "Spare-update" + Path.GetExtension(downloadUri.AbsolutePath));
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.UserAgent] = "Spare/" + LocalVersion + " Windows";
                        // WebClient raises progress events through the UI synchronization context
                        // it captured, so the bar and label can be set directly. The percent is
                        // clamped to 0–100 because ProgressBar.Value throws outside its range.
                        client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args)
                        {
                            progress.Value = Math.Max(0, Math.Min(100, args.ProgressPercentage));
                            progressLabel.Text = String.Format(Localizer.T("正在下载更新… {0}%"), args.ProgressPercentage);
                        };
                        await client.DownloadFileTaskAsync(downloadUri, package);
                    }
                    progressLabel.Text = Localizer.T("正在验证更新…");
                    // A mismatch throws here, so the package is run or extracted only if its hash
                    // matches.
                    VerifySha256(package, check.Manifest.sha256);
                    var extension = Path.GetExtension(package);
                    if (String.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) || String.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
                    {
                        // Installers are opened through the shell and left to run on their own,
                        // after which the dialog closes with OK.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(package) { UseShellExecute = true });
                    }
                    else if (String.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // The staging folder is emptied first so files from an earlier attempt are
                        // not copied along with this package.
                        var stage = Path.Combine(root, "staged");
                        if (Directory.Exists(stage))
                        {
                            Directory.Delete(stage, true);
                        }
                        Directory.CreateDirectory(stage);
                        ExtractValidated(package, stage);
                        // The copy into the app folder happens only after this process exits,
                        // through the script scheduled here.
                        SchedulePortableReplacement(stage, AppDomain.CurrentDomain.BaseDirectory);
                    }
                    else
                    {
                        throw new InvalidOperationException(Localizer.T("更新包格式不受支持。"));
                    }
                    progress.Value = 100;
                    progressLabel.Text = Localizer.T("更新已准备完成，Spare 将自动重启。 ");
                    // A short pause keeps the final message visible before the dialog closes.
                    await Task.Delay(650);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    progressLabel.Text = Localizer.T("更新未完成") + " · " + ex.Message;
                    progressLabel.ForeColor = SpareForgeTokens.SystemPalette.Danger;
                    primary.Enabled = true;
                }
            }

            /// <summary>
            /// Accepts only an absolute https URL on the one fixed update host. A null value,
            /// another scheme or another host throws before the download starts.
            /// </summary>
            private static Uri ValidateUpdateUri(string value)
            {
                Uri uri;
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !String.Equals(uri.Host, "agent-updates.example", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(Localizer.T("更新地址未通过安全检查。"));
                }
                return uri;
            }

            /// <summary>
            /// expected must be 64 characters, the length of a hex SHA-256. The computed hash is
            /// hex without dashes and is compared ignoring case, so an uppercase manifest value
            /// also matches.
            /// </summary>
            private static void VerifySha256(string path, string expected)
            {
                if (String.IsNullOrWhiteSpace(expected) || expected.Length != 64)
                {
                    throw new InvalidOperationException(Localizer.T("更新清单缺少有效校验值。"));
                }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (!String.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(Localizer.T("更新包校验失败，文件已被拒绝。"));
                    }
                }
            }

            /// <summary>
            /// Each entry's resolved path must lie under the destination; an entry such as ..\x
            /// resolves outside it and stops the whole extraction. Entries with an empty Name are
            /// directories, and extracted files overwrite existing ones.
            /// </summary>
            private static void ExtractValidated(string archivePath, string destination)
            {
                // The trailing separator stops a sibling folder such as staged2 from passing the
                // prefix test.
                var fullDestination = Path.GetFullPath(destination + Path.DirectorySeparatorChar);
                using (var archive = System.IO.Compression.ZipFile.OpenRead(archivePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                        if (!target.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(Localizer.T("更新包包含不安全路径。"));
                        }
                        if (String.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, true);
                        }
                    }
                }
            }

            /// <summary>
            /// If the zip holds a single top-level folder containing the running executable's file
            /// name, that folder is the source; otherwise the staging root is. Either way the
            /// executable must be present.
            /// </summary>
            private static void SchedulePortableReplacement(string stage, string target)
            {
                var exe = Path.GetFileName(Application.ExecutablePath);
                var sourceRoot = Directory.GetDirectories(stage).Length == 1 && File.Exists(Path.Combine(Directory.GetDirectories(stage)[0], exe))
                    ? Directory.GetDirectories(stage)[0] : stage;
                if (!File.Exists(Path.Combine(sourceRoot, exe)))
                {
                    throw new InvalidOperationException(Localizer.T("更新包中没有 Spare 主程序。"));
                }
                // The script waits for this process to exit, copies everything from the source
                // over the app folder, then starts the new executable. With ErrorActionPreference
                // set to Stop, a copy error ends the script before the restart.
                var script = "$ErrorActionPreference='Stop'; Wait-Process -Id " + System.Diagnostics.Process.GetCurrentProcess().Id
                    + " -ErrorAction SilentlyContinue; Get-ChildItem -LiteralPath '" + EscapePowerShell(sourceRoot) + "' -Force | Copy-Item -Destination '" + EscapePowerShell(target) + "' -Recurse -Force; Start-Process -FilePath '" + EscapePowerShell(Path.Combine(target, exe)) + "';";
                // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces,
                // so the paths need no command-line quoting.
                var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });
            }

            /// <summary>
            /// Doubles single quotes for PowerShell single-quoted literals and drops trailing
            /// separators. For example, a base directory ending in \ loses it, and it's becomes
            /// it''s.
            /// </summary>
            private static string EscapePowerShell(string value)
            {
                return value.Replace("'", "''").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            /// <summary>
            /// The bounds only matter until the constructor moves the label into the layout table.
            /// </summary>
            private static Label Label(string text, float size, FontStyle style, Color color, Rectangle bounds)
            {
                return new Label
                {
                    Text = text,
                    Font = new Font("Segoe UI", size, style),
                    ForeColor = color,
                    BackColor = Color.Transparent,
                    Bounds = bounds
                };
            }

            /// <summary>
            /// Builds a flat, borderless button with a hand cursor; the constructor later replaces
            /// its height with a measured one.
            /// </summary>
            private static Button Button(string text, Color background, Color foreground, Rectangle bounds)
            {
                return new Button
                {
                    Text = text, Bounds = bounds, BackColor = background, ForeColor = foreground, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                    FlatAppearance = { BorderSize = 0 }
                };
            }
        }
    }

    /// <summary>
    /// Panel that paints its own background: the parent's color behind it, then a rounded gradient
    /// card with a thin border, a faint accent glow at the top right and three wavy accent lines.
    /// </summary>
    internal sealed class GlassCommandPanel : Panel
    {
        public int Radius { get; set; } = 20;
        public Color StartColor { get; set; } = SpareForgeTokens.SystemPalette.Surface;
        public Color EndColor { get; set; } = SpareForgeTokens.SystemPalette.CanvasStrong;
        public Color BorderColor { get; set; } = Color.FromArgb(70, SpareForgeTokens.SystemPalette.Rule);

        public GlassCommandPanel()
        {
            // UserPaint, AllPaintingInWmPaint and double buffering make OnPaintBackground draw
            // everything without flicker. ResizeRedraw repaints on every size change because the
            // shapes scale with the width.
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.Clear(WorkspaceAppearance.BackgroundBehind(this));
            // Below 4 px the inset rectangle would be under 1 px wide or high, so only the cleared
            // background is drawn.
            if (ClientSize.Width < 4 || ClientSize.Height < 4)
            {
                return;
            }
            // Inset by 1 px and shrunk by 3 so the 1 px border stays inside the client area; a
            // 200×100 panel gives a 197×97 rectangle at (1,1).
            var rect = new Rectangle(1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
            using (var path = RoundRect(rect, Radius))
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, StartColor, EndColor, 8f))
            using (var line = new Pen(BorderColor, 1f))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(line, path);
                using (var glow = new SolidBrush(Color.FromArgb(24, SpareForgeTokens.SystemPalette.AccentBright)))
                {
                    // The glow ellipse is anchored to the right edge and starts above the top, so
                    // only its lower part shows.
                    e.Graphics.FillEllipse(glow, ClientSize.Width - 230, -96, 300, 190);
                    using (var wave = new Pen(Color.FromArgb(34, SpareForgeTokens.SystemPalette.Accent), 1f))
                    {
                        for (var index = 0; index < 3; index++)
                        {
                            // Waves sit at y = 54, 67 and 80. Each curve starts 20 px left of the
                            // panel and ends 20 px right of it, so its ends fall outside the drawn
                            // area.
                            var y = 54f + index * 13f;
                            using (var curve = new System.Drawing.Drawing2D.GraphicsPath())
                            {
                                curve.AddBezier(-20, y, ClientSize.Width * .25f, y - 7, ClientSize.Width * .55f, y + 8, ClientSize.Width + 20, y - 3);
                                e.Graphics.DrawPath(wave, curve);
                            }
                        }
                    }
                }
            }
        }

        private static System.Drawing.Drawing2D.GraphicsPath RoundRect(Rectangle rect, int radius)
        {
            // Corner diameter is twice the radius, capped by the shorter side and at least 2.
            // Radius 20 on a 197×30 rectangle gives 30, so the short sides become full
            // semicircles.
            var diameter = Math.Max(2, Math.Min(Math.Min(rect.Width, rect.Height), radius * 2));
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    internal static class LanguagePolicy
    {
        /// <summary>
        /// A saved value is used only if, after trimming, it exactly matches one of the three
        /// supported codes. Anything else, including null or "EN", falls back to the culture name.
        /// </summary>
        internal static string ResolvePreferredLanguage(string savedLanguage, string cultureName)
        {
            var saved = (savedLanguage ?? "").Trim();
            if (saved == "zh-Hans" || saved == "en" || saved == "fr")
            {
                return saved;
            }
            return ResolveSystemLanguage(cultureName);
        }

        /// <summary>
        /// Matches on the lowercased prefix, so fr-CA gives fr and zh-TW gives zh-Hans. Every other
        /// culture, and null, gives en.
        /// </summary>
        internal static string ResolveSystemLanguage(string cultureName)
        {
            var culture = (cultureName ?? "").Trim().ToLowerInvariant();
            if (culture.StartsWith("fr"))
            {
                return "fr";
            }
            if (culture.StartsWith("zh"))
            {
                return "zh-Hans";
            }
            return "en";
        }
    }
}
