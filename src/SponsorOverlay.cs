/*
 * Draws custom WinForms controls for a workspace interface and a top-most sponsored card that
 * floats over another window without taking focus. WorkspaceAppButton owner-draws an icon,
 * caption, coloured status dot and optional action word, all scaled from 96-DPI design numbers;
 * SpareLogoMark paints a round plate with three arcs; WorkspaceLabel switches on anti-aliased
 * text. SponsorOverlay is driven from outside: ShowForTarget places and shows it over a window
 * handle, repeated Pulse calls add up seen time, and CloseForAgent or its close button end it. Its
 * texts come from a SponsorCreative through Localizer, and Relabel must run before Arrange
 * measures them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Owner-drawn row button; OnPaint paints everything, so the button's Text property is not
    /// drawn.
    /// </summary>
    internal sealed class WorkspaceAppButton : Button
    {
        /// <summary>
        /// Owned by the button and disposed in Dispose; when it stays null a filled circle is
        /// painted instead.
        /// </summary>
        private readonly Image brand;
        private readonly string caption;
        private readonly string status;
        private readonly Color tone;
        /// <summary>
        /// Reserves room at the top right for the action word, which narrows the caption.
        /// </summary>
        private readonly bool actionable;
        /// <summary>
        /// Set by mouse enter and leave; each change invalidates so the background is repainted in
        /// the hover colour.
        /// </summary>
        private bool hovered;

        public WorkspaceAppButton(string product, string caption, string status, Color tone, bool actionable)
        {
            this.caption = caption;
            this.status = status;
            this.tone = tone;
            this.actionable = actionable;
            this.DoubleBuffered = true;
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.Cursor = Cursors.Hand;
            this.TabStop = true;
            // Lookup order is WorkspaceBrandImages first, then the icon of the executable
            // DesktopAppLocator finds; any exception in that fallback leaves brand null instead of
            // failing construction.
            brand = WorkspaceBrandImages.Load(product);
            if (brand == null)
            {
                try
                {
                    var path = DesktopAppLocator.Find(product);
                    if (path != null)
                    {
                        // ToBitmap makes a separate bitmap, so the Icon itself can be disposed by
                        // the using while the bitmap is kept.
                        using (var icon = Icon.ExtractAssociatedIcon(path)) brand = icon?.ToBitmap();
                    }
                }
                catch { }
            }
        }

        protected override void OnMouseEnter(EventArgs e) { hovered = true; this.Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; this.Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Layout numbers are for 96 DPI; at 144 DPI scale is 1.5, so D(30) rounds to 45.
            var scale = WorkspaceDpi.Of(this) / 96f;
            int D(int value) { return (int)Math.Round(value * scale); }
            // Clear fills the whole client area, covering what the flat button painted underneath.
            e.Graphics.Clear(hovered ? WorkspaceAppearance.CurrentPalette.SurfaceInteractive : this.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (brand != null)
            {
                var state = e.Graphics.Save();
                // The icon box is 30 by 30 at (5, 12) in design units, beside the text column that
                // starts at 44.
                var rect = new Rectangle(D(5), D(12), D(30), D(30));
                int radius = D(12);
                using (var clip = new GraphicsPath())
                {
                    // Each arc's bounding box is radius wide, so the corners have a radius of 6 at
                    // 96 DPI; the four arcs go clockwise from top-left and CloseFigure joins them
                    // into a rounded rectangle.
                    clip.AddArc(rect.Left, rect.Top, radius, radius, 180.0f, 90.0f);
                    clip.AddArc(rect.Right - radius, rect.Top, radius, radius, 270.0f, 90.0f);
                    clip.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0.0f, 90.0f);
                    clip.AddArc(rect.Left, rect.Bottom - radius, radius, radius, 90.0f, 90.0f);
                    clip.CloseFigure();
                    e.Graphics.SetClip(clip, CombineMode.Intersect);
                    e.Graphics.DrawImage(brand, rect);
                    // Restoring the saved state drops the clip, so the text drawn afterwards is
                    // not cut to the icon.
                    e.Graphics.Restore(state);
                }
            }
            else using (var halo = new SolidBrush(WorkspaceAppearance.CurrentPalette.SurfaceInteractive)) e.Graphics.FillEllipse(halo, D(5), D(12), D(30), D(30));
            // Fonts are made for each paint from the display culture and disposed when it ends.
            using (var title = WorkspaceFonts.Create(9.5f, FontStyle.Bold, Localizer.DisplayCulture.Name))
            using (var detail = WorkspaceFonts.Create(8.2f, FontStyle.Regular, Localizer.DisplayCulture.Name))
            {
                // Leaves 58 design units at the right for the action word, or 6 otherwise; at 96
                // DPI a 300-wide button gives 198 or 250, and Max keeps at least 1 for very narrow
                // buttons.
                int textWidth = Math.Max(1, this.Width - D(actionable ? 102 : 50));
                DrawRowText(e.Graphics, caption, title, new Rectangle(D(44), D(7), textWidth, D(22)), this.ForeColor);
                using (var dot = new SolidBrush(tone)) e.Graphics.FillEllipse(dot, D(45), D(33), D(5), D(5));
                // Starts just after the dot at 54 and ends 4 units short of the right edge; it
                // lies below the action word, so the two do not overlap.
                DrawRowText(e.Graphics, status, detail, new Rectangle(D(54), D(27), Math.Max(1, this.Width - D(58)), D(21)), WorkspaceAppearance.CurrentPalette.TextSecondary);
                // Right-aligned in a 44-wide box ending 4 units from the right edge.
                if (actionable) DrawRowText(e.Graphics, Localizer.T("处理"), detail, new Rectangle(this.Width - D(48), D(8), D(44), D(20)), WorkspaceAppearance.CurrentPalette.Accent, StringAlignment.Far);
                // Drawn only while focused and when keyboard cues are shown.
                if (this.Focused && this.ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, this.ClientRectangle);
            }
        }

        private static void DrawRowText(Graphics graphics, string text, Font font, Rectangle bounds, Color color, StringAlignment alignment = StringAlignment.Near)
        {
            // One line, vertically centred, no wrapping, with an ellipsis when the text is longer
            // than bounds.
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat()) { format.Alignment = alignment; format.LineAlignment = StringAlignment.Center; format.Trimming = StringTrimming.EllipsisCharacter; format.FormatFlags = StringFormatFlags.NoWrap; graphics.DrawString(text, font, brush, bounds, format); }
        }

        protected override void Dispose(bool disposing)
        {
            // The bitmap is freed only on an explicit dispose, not from the finalizer path.
            if (disposing) brand?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The plate colour follows the background brightness: a dark plate on dark backgrounds, a
    /// light one on light.
    /// </summary>
    internal sealed class SpareLogoMark : Control
    {
        public SpareLogoMark()
        {
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var plate = new SolidBrush(BackColor.GetBrightness() < 0.5f
                ? Color.FromArgb(70, 72, 80)
                : Color.FromArgb(205, 209, 214)))
            e.Graphics.FillEllipse(plate, 0, 0, Width - 1, Height - 1);
            // The design is 46 units across and is scaled by width alone; height does not change
            // the arcs.
            float scale = Width / 46f;
            using (var pen = new Pen(ForeColor, 2.2f * scale)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            })
            {
                // Radii 8, 14 and 20 units around the point (9, 23), each sweeping from -42 to +42
                // degrees, so the arcs open towards the right.
                for (int index = 0; index < 3; index++)
                {
                    var radius = (8 + index * 6) * scale;
                    e.Graphics.DrawArc(pen, 9f * scale - radius, 23f * scale - radius,
                        radius * 2f, radius * 2f, -42f, 84f);
                }
            }
        }
    }
    internal sealed class WorkspaceLabel : Label
    {
        public WorkspaceLabel()
        {
            // Compatible rendering draws through GDI+, where the TextRenderingHint set in OnPaint
            // takes effect.
            this.UseCompatibleTextRendering = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// The sponsored card shown for a target window while its AI generates. It is top-most and never
    /// takes focus, so typing in the AI app goes on; it sits where the experience page's preview
    /// draws the chosen style.
    /// </summary>
    internal sealed class SponsorOverlay : Form
    {
        /// <summary>
        /// Top-most, tool window (no taskbar button) and no-activate extended styles, applied in
        /// CreateParams.
        /// </summary>
        private const int WsExTopmost = 0x00000008, WsExToolWindow = 0x00000080, WsExNoActivate = 0x08000000;
        // Poll runs about three times a second; a longer gap is a stalled UI thread, whose time is
        // not counted as seen.
        private const long MaxPulseGapMilliseconds = 1000;

        /// <summary>
        /// Sequential layout matches the Win32 RECT field order that GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);

        private readonly string label;
        private readonly string style;
        private readonly Action onAction;
        private readonly SponsorCreative creative;
        private readonly Label tag = new Label(), brand = new Label(), title = new Label(), body = new Label(), status = new Label();
        private readonly Button close = new Button(), cta = new Button();
        /// <summary>
        /// Measures the gap between pulses; restarted when shown and at every pulse.
        /// </summary>
        private readonly Stopwatch sincePulse = new Stopwatch();
        /// <summary>
        /// Taken once at construction; Dp uses it for all later layout.
        /// </summary>
        private readonly float scale;
        private Font smallFont, headingFont, textFont, actionFont;
        /// <summary>
        /// Window the card is placed over; IntPtr.Zero makes TargetBounds fall back to the primary
        /// screen.
        /// </summary>
        private IntPtr target;
        /// <summary>
        /// True from ShowForTarget until CloseForAgent; kept apart from Visible and IsDismissed so
        /// a hidden or closing card stops counting.
        /// </summary>
        private bool presented;

        public SponsorOverlay(string label, string style, Action onAction, SponsorCreative creative = null)
        {
            // Null label becomes empty and null style becomes miniWindow, which Place treats as
            // 300 wide at the bottom right.
            this.label = label ?? "";
            this.style = style ?? "miniWindow";
            this.onAction = onAction;
            this.creative = creative ?? SponsorCreative.Default();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            using (Graphics graphics = CreateGraphics()) scale = graphics.DpiX / 96f;
            SpareForgePalette palette = WorkspaceAppearance.CurrentPalette;
            BackColor = palette.SurfaceRaised;
            tag.BackColor = palette.AccentSoft;
            tag.ForeColor = palette.AccentStrong;
            tag.TextAlign = ContentAlignment.MiddleCenter;
            brand.ForeColor = palette.AccentStrong;
            brand.TextAlign = ContentAlignment.MiddleLeft;
            title.ForeColor = palette.Text;
            body.ForeColor = palette.TextSecondary;
            status.ForeColor = palette.TextTertiary;
            status.TextAlign = ContentAlignment.MiddleLeft;
            brand.AutoEllipsis = status.AutoEllipsis = true;
            foreach (Button button in new[] { close, cta })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                button.TabStop = false;
                button.Cursor = Cursors.Hand;
            }
            close.Text = "×";
            close.BackColor = palette.SurfaceRaised;
            close.ForeColor = palette.TextSecondary;
            cta.BackColor = palette.Accent;
            cta.ForeColor = palette.Surface;
            // Hides without disposing; IsDismissed makes every later ShowForTarget return early.
            close.Click += delegate { IsDismissed = true; Hide(); };
            cta.Click += delegate { Act(); };
            Controls.AddRange(new Control[] { tag, brand, close, title, body, status, cta });
            // Fonts and texts must exist before Place calls Arrange, which measures them.
            Relabel();
        }

        /// <summary>
        /// Changed only by Pulse.
        /// </summary>
        public int VisibleMilliseconds { get; private set; }
        public bool IsDismissed { get; private set; }
        /// <summary>
        /// All four must hold: a card hidden by its close button, closed by CloseForAgent or
        /// disposed no longer counts.
        /// </summary>
        public bool IsPresentationVisible { get { return presented && !IsDismissed && !IsDisposed && Visible; } }

        /// <summary>
        /// Together with the no-activate style, keeps keyboard focus in the target app when the
        /// card appears.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExTopmost | WsExToolWindow | WsExNoActivate;
                return parameters;
            }
        }

        public void ShowForTarget(IntPtr target)
        {
            // A card the user closed stays closed for its session.
            if (IsDismissed || IsDisposed) return;
            // Stored before Place, which reads it through TargetBounds.
            this.target = target;
            Place();
            Show();
            presented = true;
            // Restarted so time before the card appeared is not counted at the first pulse.
            sincePulse.Restart();
        }

        /// <summary>Counts the time since the last pulse as seen when the card is up and its window active.</summary>
        public void Pulse(bool targetActive)
        {
            // A 350 ms gap counts in full; a 4000 ms stall counts as 1000. The restart happens
            // either way, so time while inactive is never carried into a later pulse.
            long gap = Math.Min(sincePulse.ElapsedMilliseconds, MaxPulseGapMilliseconds);
            sincePulse.Restart();
            if (targetActive && IsPresentationVisible) VisibleMilliseconds += (int)gap;
        }

        public void CloseForAgent()
        {
            // Cleared before Close, so IsPresentationVisible is already false while the form
            // closes.
            presented = false;
            Close();
        }

        public void RefreshLanguage()
        {
            Relabel();
            // Text widths and wrapped heights change with the language, so a shown card is laid
            // out and placed again.
            if (presented) Place();
        }

        private void Act()
        {
            // The callback runs first, so it runs even when opening the link throws; exceptions
            // other than Win32Exception still propagate.
            onAction?.Invoke();
            try { DesktopShell.Open(creative.Url); }
            catch (Win32Exception) { } // no opener on this machine; the click is still counted
        }

        /// <summary>Sets every text from the creative's source strings and the fonts for the display language.</summary>
        private void Relabel()
        {
            string culture = Localizer.DisplayCulture.Name;
            // Old fonts are kept until every control holds a new one, then disposed, so no control
            // is left with a disposed font.
            Font[] previous = { smallFont, headingFont, textFont, actionFont };
            smallFont = WorkspaceFonts.Create(8f, FontStyle.Bold, culture);
            headingFont = WorkspaceFonts.Create(10.5f, FontStyle.Bold, culture);
            textFont = WorkspaceFonts.Create(9f, FontStyle.Regular, culture);
            actionFont = WorkspaceFonts.Create(9f, FontStyle.Bold, culture);
            tag.Font = brand.Font = smallFont;
            title.Font = headingFont;
            body.Font = status.Font = close.Font = textFont;
            cta.Font = actionFont;
            foreach (Font font in previous) font?.Dispose();
            Text = Localizer.T(creative.Title);
            tag.Text = Localizer.T(creative.Label);
            brand.Text = Localizer.T(creative.Brand);
            title.Text = Localizer.T(creative.Title);
            body.Text = Localizer.T(creative.Body);
            cta.Text = Localizer.T(creative.Cta);
            // Joins the localized label and a localized status phrase with a middle dot.
            status.Text = Localizer.T(label) + " · " + Localizer.T("AI 正在生成");
            close.AccessibleName = Localizer.T("关闭");
        }

        /// <summary>
        /// Sizes and places the card as AdPreviewControl draws it inside the window: menuBar 260 wide
        /// and the other styles 300, inline, notification and browser across the window; inline and
        /// browser centred, the rest at the right; menuBar and browser at the top, the rest at the bottom.
        /// </summary>
        private void Place()
        {
            Rectangle window = TargetBounds();
            Rectangle area = Screen.FromRectangle(window).WorkingArea;
            int margin = Dp(12);
            // The window less its title bar and a margin, as in the preview.
            var surface = new Rectangle(window.X + margin, window.Y + Dp(42), window.Width - 2 * margin, window.Height - Dp(42) - margin);
            bool across = style == "inline" || style == "notification" || style == "browser";
            // Never narrower than the card's own width, so a small window does not cut it off.
            int width = Math.Min(area.Width - 2 * margin, Math.Max(across ? surface.Width : 0, Dp(style == "menuBar" ? 260 : 300)));
            // Height depends on width through word wrapping, so it is known only after Arrange.
            int height = Arrange(width);
            int left = style == "inline" || style == "browser" ? surface.X + (surface.Width - width) / 2 : surface.Right - width;
            int top = style == "menuBar" || style == "browser" ? surface.Y : surface.Bottom - height;
            // Kept whole on the screen, also for a window partly off it.
            left = Math.Max(area.Left, Math.Min(left, area.Right - width));
            top = Math.Max(area.Top, Math.Min(top, area.Bottom - height));
            Bounds = new Rectangle(left, top, width, height);
        }

        private Rectangle TargetBounds()
        {
            try
            {
                NativeRect rect;
                // A failed call or an empty or inverted rect falls through to the fallback.
                if (target != IntPtr.Zero && GetWindowRect(target, out rect) && rect.Right > rect.Left && rect.Bottom > rect.Top)
                    return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // Without the window's rect the card is placed as if the window filled the screen.
            return Screen.PrimaryScreen.WorkingArea;
        }

        /// <summary>Lays the controls out for a card width and returns the height they need.</summary>
        private int Arrange(int width)
        {
            int pad = Dp(14);
            int inner = width - 2 * pad;
            // Sized to its text plus 4 units so the tag hugs its word.
            tag.SetBounds(pad, Dp(12), TextRenderer.MeasureText(tag.Text, tag.Font).Width + Dp(4), Dp(20));
            close.SetBounds(width - Dp(32), Dp(8), Dp(24), Dp(24));
            // Fills the gap between tag and close button, 8 units after the tag and ending 4
            // before the button; Max keeps at least 1 when the tag is wide.
            brand.SetBounds(tag.Right + Dp(8), Dp(12), Math.Max(1, close.Left - tag.Right - Dp(12)), Dp(20));
            int y = Dp(40);
            foreach (Label block in new[] { title, body })
            {
                // Measuring at the inner width with unlimited height and WordBreak gives the
                // wrapped height; 2 units are added below.
                int height = TextRenderer.MeasureText(block.Text, block.Font, new Size(inner, int.MaxValue), TextFormatFlags.WordBreak).Height + Dp(2);
                block.SetBounds(pad, y, inner, height);
                y += height + Dp(6);
            }
            // With the 6 from the loop this gives 12 units above the action row.
            y += Dp(6);
            int ctaWidth = TextRenderer.MeasureText(cta.Text, cta.Font).Width + Dp(24);
            cta.SetBounds(width - pad - ctaWidth, y, ctaWidth, Dp(30));
            // Takes what is left of the row, 8 units short of the button; AutoEllipsis trims long
            // status text.
            status.SetBounds(pad, y, Math.Max(1, cta.Left - pad - Dp(8)), Dp(30));
            // The row's bottom plus 12 units of bottom padding is the card's height.
            return y + Dp(30) + Dp(12);
        }

        /// <summary>
        /// Scales 96-DPI design units by the scale taken at construction, rounding to the nearest
        /// pixel.
        /// </summary>
        private int Dp(int value) { return (int)Math.Round(value * scale); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the one-pixel border inside the client area, since
            // DrawRectangle includes its right and bottom edge.
            using (var rule = new Pen(WorkspaceAppearance.CurrentPalette.Rule)) e.Graphics.DrawRectangle(rule, 0, 0, Width - 1, Height - 1);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing) return;
            // Fonts are freed after the base dispose has disposed the child controls that used
            // them.
            foreach (Font font in new[] { smallFont, headingFont, textFont, actionFont }) font?.Dispose();
        }
    }

    /// <summary>
    /// Source strings that Relabel passes through Localizer.T, plus the link Act opens.
    /// </summary>
    internal sealed class SponsorCreative
    {
        public string Label;
        public string Brand;
        public string Title;
        public string Body;
        public string Cta;
        public string Url;

        public static SponsorCreative Default()
        {
            // Used when no creative is given to SponsorOverlay.
            return new SponsorCreative { Label = "广告", Brand = "SPARE MEDIA", Title = "注意力，不必被浪费。", Body = "品牌内容只在 AI 等待期间展示。", Cta = "了解更多", Url = "https://sponsor.example/" };
        }

    }

}
