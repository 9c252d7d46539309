/*
 * Builds the integrations, ad experience, account, advanced settings and diagnostics pages of the
 * control panel form. Each page comes from NewPage, and panels are added to it in order through
 * page.Add, which is given each panel's height. Most cards lay out their children in a local
 * arrange delegate. That delegate runs once at build time and again on size, text, visibility or
 * font changes, behind a captured boolean that stops the delegate's own bound changes from
 * re-entering it. On the account card, RefreshAccountState chooses which inputs and actions exist
 * from the account state and accountIntent, and arrangeCard then places them by reading that
 * visibility back. Account events raised off the UI thread reach that refresh only through
 * HandleAccountStateChanged and BeginInvoke.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    internal sealed partial class SpareControlPanel : Form
    {
        /// <summary>
        /// Runs the setup manager on the calling thread and waits for its report before showing it.
        /// The report's display text goes through Localizer.T into setupHint.
        /// </summary>
        private void RunOneClickSetup()
        {
            SetupReport report = SpareSetupManager.Run();
            // The setup runs even when setupHint is null. In that case the report is simply not
            // shown.
            if (setupHint != null) setupHint.Text = Localizer.T(report.ToDisplayText());
        }
        /// <summary>
        /// Stacks one row per SurfaceDefinition in a single panel, then adds the web shortcuts and
        /// a fixed note below it.
        /// </summary>
        private void BuildIntegrationsPage()
        {
            PageLayout page = NewPage("integrations", "AI 集成", "按需启用各个 AI 客户端的等待状态识别。");
            RoundedPanel rows = new RoundedPanel { BackColor = Canvas, Radius = 16 };
            // rowTop grows by 110 per row, and after the loop it becomes the panel height passed
            // to page.Add. For example, four surfaces give rows at 0, 110, 220 and 330, and a
            // height of 440.
            int rowTop = 0;
            foreach (SurfaceDefinition surface in SurfaceDefinitions)
            {
                Control row = BuildIntegrationRow(surface);
                row.Location = new Point(0, rowTop);
                // Anchoring to the left and right lets each row stretch with the panel's width.
                row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                rows.Controls.Add(row);
                rowTop += 110;
            }
            // Rows are rearranged whenever the panel resizes.
            rows.Resize += delegate { ArrangeIntegrationRows(rows); };
            // This is hooked only after the loop, so each row added above gets exactly one
            // SizeChanged handler.
            foreach (Control row in rows.Controls) row.SizeChanged += delegate { ArrangeIntegrationRows(rows); };
            page.Add(rows, rowTop, 18);
            // Called once directly because both handlers above fire only on later changes.
            ArrangeIntegrationRows(rows);
            AddAIWebShortcuts(page);
            Label note = MakeLabel("Spare 只使用窗口、控件和状态变化等非语义信号；不读取 Prompt、答案、代码或截图。", 9f, FontStyle.Regular, Muted);
            // With AutoSize off, the label keeps the 72 px height reserved for it by page.Add and
            // wraps its text inside that box.
            note.AutoSize = false;
            page.Add(note, 72, 12);
        }
        /// <summary>
        /// Builds the preview, a panel of five style choice buttons, and two picker cards: one for
        /// frequency and one for ad source with commands.
        /// </summary>
        private void BuildExperiencePage()
        {
            PageLayout page = NewPage("experience", "广告体验", "选择独立显示容器的形态和出现频率。生成结束时自动关闭。 ");
            // The preview starts on miniWindow, which is one of the keys in the table below.
            preview = new AdPreviewControl { StyleKey = "miniWindow", Name = "experiencePreview" };
            page.Add(preview, 270, 22);
            RoundedPanel styles = new RoundedPanel { BackColor = Surface, Radius = 16, Name = "experienceStyles" };
            // Each row holds a key, a title and a description. The key names the button and
            // indexes styleButtons.
            string[,] values =
            {
                {"notification", "通知横幅", "轻量显示，不遮挡当前工作"},
                {"menuBar", "任务栏托盘", "安静常驻，点击展开"},
                {"inline", "AI 内部状态", "与等待状态自然衔接"},
                {"miniWindow", "独立迷你窗口", "信息完整，结束后自动关闭"},
                {"browser", "浏览器广告页", "适合图片、视频和互动内容"}
            };
            // GetLength(0) is the number of rows, five here.
            for (int index = 0; index < values.GetLength(0); index += 1)
            {
                string key = values[index, 0];
                Button option = StyleChoiceButton(key, values[index, 1], values[index, 2]);
                option.Name = "experienceStyle." + key;
                styles.Controls.Add(option);
                // The indexer assignment replaces any existing button for a key, so building the
                // page again does not throw on duplicate keys.
                styleButtons[key] = option;
            }
            page.Add(styles, 290, 18);
            // The choice buttons are rearranged when the panel is resized or any option's text
            // changes.
            styles.SizeChanged += delegate { ArrangeChoiceButtons(styles); };
            foreach (Control option in styles.Controls) option.TextChanged += delegate { ArrangeChoiceButtons(styles); };
            // Initial arrangement, because neither handler fires until something changes.
            ArrangeChoiceButtons(styles);

            frequencyPicker = new ComboBox
            {
                Name = "frequencyPicker",
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Font = WorkspaceFont(9.5f, FontStyle.Regular),
                AccessibleName = Localizer.T("出现频率")
            };
            // Four entries whose position gives the selected index. These strings are added as
            // they stand, without Localizer.T.
            frequencyPicker.Items.AddRange(new object[] { "每次生成", "每 3 次生成", "每 5 次生成", "每 10 次生成" });
            // A change does not save directly. It restarts frequencySaveDebounce each time.
            frequencyPicker.SelectedIndexChanged += delegate { frequencySaveDebounce.Restart(); };
            RoundedPanel frequencyCard = BuildPickerCard("出现频率", "频率越低，对工作流的打扰越少。", frequencyPicker);
            page.Add(frequencyCard, frequencyCard.Height, 18);

            adSourcePicker = new ComboBox
            {
                Name = "adSourcePicker",
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Font = WorkspaceFont(9.5f, FontStyle.Regular),
                AccessibleName = Localizer.T("广告源")
            };
            // Four source entries, added raw like the frequency items.
            adSourcePicker.Items.AddRange(new object[] { "自动轮播", "本地演示", "Spare 自营", "广告网络 A" });
            // Ad source changes restart their own debounce, separate from frequency.
            adSourcePicker.SelectedIndexChanged += delegate { adSourceSaveDebounce.Restart(); };
            Button previewCommand = FlatCommand("预览原生广告", SpareMorphIconKind.Preview, Accent, AccentText);
            previewCommand.Click += delegate { ShowRepresentativeAdPreview(); };
            Button folder = FlatCommand("打开本地数据", SpareMorphIconKind.Folder, PaleBlue, AccentStrong);
            // The folder command only switches to the diagnostics page. It opens no folder itself.
            folder.Click += delegate { ShowPage("diagnostics"); };
            FlowLayoutPanel actions = CreateCommandFlow(previewCommand, folder);
            experienceHint = MakeLabel("原生广告仅在 AI 等待期间出现。", 9f, FontStyle.Regular, Muted);
            // Passing both commands and a hint sends this card through BuildPickerCard's hint
            // layout. The frequency card has neither.
            RoundedPanel sourceCard = BuildPickerCard("广告源", "会同步给浏览器扩展的下一次等待会话。", adSourcePicker, actions, experienceHint);
            page.Add(sourceCard, sourceCard.Height, 0);
        }
        /// <summary>
        /// Returns an 840 by 144 card with a heading, a description and a picker, and optionally a
        /// command flow and a hint. Its arrange delegate uses fixed offsets. With a hint, it packs
        /// the commands against the right edge and fits the hint into the gap between the picker
        /// column and the commands. The card's height is never changed after creation, so callers
        /// can read card.Height for page.Add.
        /// </summary>
        private RoundedPanel BuildPickerCard(string title, string detail, ComboBox picker,
                                             FlowLayoutPanel commands = null, Label hint = null)
        {
            RoundedPanel card = new RoundedPanel { BackColor = Surface, Radius = 16, Width = 840, Height = 144 };
            Label heading = MakeLabel(title, 11f, FontStyle.Bold, MainText);
            Label copy = MakeLabel(detail, 9f, FontStyle.Regular, Muted);
            card.Controls.AddRange(new Control[] { heading, copy, picker });
            if (commands != null) card.Controls.Add(commands);
            if (hint != null) card.Controls.Add(hint);
            Action arrange = delegate
            {
                // The 40 px floor keeps the label widths positive on very narrow cards.
                heading.SetBounds(24, 24, Math.Max(40, card.ClientSize.Width - 48), 24);
                copy.SetBounds(24, 54, Math.Max(40, card.ClientSize.Width - 48), 20);
                // The picker spans x 24 to 244, which is why the commands column starts at 250.
                picker.SetBounds(24, 86, 220, 30);
                if (commands != null)
                {
                    commands.Location = new Point(250, 80);
                    // Setting the minimum and maximum to the same width pins the flow panel's
                    // width. The 274 is the 250 left edge plus a 24 right margin, so a client
                    // width of 840 gives 566.
                    commands.MaximumSize = new Size(Math.Max(220, card.ClientSize.Width - 274), 42);
                    commands.MinimumSize = new Size(Math.Max(220, card.ClientSize.Width - 274), 42);
                }
                if (hint != null)
                {
                    // The natural width of the commands is measured without the width pinned above.
                    if (commands != null) commands.MinimumSize = commands.MaximumSize = Size.Empty;
                    // Read after the constraints are cleared above, so this is the width the
                    // buttons want on one row.
                    int commandWidth = commands == null ? 0 : commands.PreferredSize.Width;
                    // The space left for the hint. For example, a width of 840 with 300 px of
                    // commands gives 840 − 274 − 300 − 12 = 254.
                    int hintWidth = card.ClientSize.Width - 274 - commandWidth - 12;
                    hint.Font = WorkspaceFont(9.5f, FontStyle.Regular);
                    // The unwrapped single-line text width plus 8 px of slack.
                    int requiredWidth = TextRenderer.MeasureText(hint.Text, hint.Font).Width + 8;
                    int preferredWidth = Math.Min(360, hintWidth);
                    // Counts as fitting only if the gap is at least 180 px and the word-wrapped
                    // text stays within one 22 px line.
                    bool fitsWhenWrapped = hintWidth >= 180
                        && TextRenderer.MeasureText(hint.Text, hint.Font, new Size(hintWidth, 0),
                            TextFormatFlags.WordBreak).Height <= 22;
                    // The full text width is used when it fits. Otherwise the whole gap is used if
                    // wrapping fits, and failing that min(360, gap). For example, a required width
                    // of 200 against a gap of 254 gives 200. A required width of 400 that does not
                    // wrap into one line gives 254.
                    int hintReserve = requiredWidth <= hintWidth ? requiredWidth
                        : fitsWhenWrapped ? hintWidth
                        : preferredWidth;
                    // When the reserved width is smaller than the text needs, the hint is clipped
                    // with an ellipsis and aligned left. When the full text fits, it is centered.
                    if (hintReserve < requiredWidth)
                    {
                        hint.AutoEllipsis = true;
                        hint.TextAlign = ContentAlignment.MiddleLeft;
                    }
                    else
                    {
                        hint.AutoEllipsis = false;
                        hint.TextAlign = ContentAlignment.MiddleCenter;
                    }
                    int commandLeft = 250;
                    if (commands != null)
                    {
                        // The commands sit flush against the right margin. For example, 840 − 24 −
                        // 300 = 516.
                        int actionLeft = card.ClientSize.Width - 24 - commandWidth;
                        // Pins the flow to its measured width before it is placed at y 82.
                        commands.MinimumSize = commands.MaximumSize = new Size(commandWidth, 42);
                        commands.Location = new Point(actionLeft, 82);
                        // The hint ends 12 px left of the commands. For example, with a 200 px
                        // reserve it spans 304 to 504.
                        hint.SetBounds(actionLeft - 12 - hintReserve, 86, hintReserve, 22);
                        commandLeft = actionLeft;
                    }
                    else
                    {
                        // Without commands, the hint itself sits flush right.
                        int hintLeft = card.ClientSize.Width - 24 - hintReserve;
                        hint.SetBounds(hintLeft, 86, hintReserve, 22);
                        commandLeft = Math.Min(card.ClientSize.Width, hint.Right) + 12;
                    }
                    // Gives the width from commandLeft to the right margin. With the numbers above
                    // that is 840 − 516 − 24 = 300, the same as the measured width.
                    if (commands != null) commands.SetBounds(
                        commandLeft, 82, Math.Max(40, card.ClientSize.Width - commandLeft - 24), 42);
                }
            };
            // This one flag is shared by all four handlers on this card, because arrange's own
            // SetBounds and size changes raise SizeChanged on the card and the flow.
            bool arranging = false;
            card.SizeChanged += delegate { if (!arranging) { arranging = true; arrange(); arranging = false; } };
            copy.TextChanged += delegate { if (!arranging) { arranging = true; arrange(); arranging = false; } };
            if (commands != null) commands.SizeChanged += delegate
            {
                if (!arranging)
                {
                    arranging = true;
                    arrange();
                    arranging = false;
                }
            };
            if (hint != null) hint.TextChanged += delegate
            {
                if (!arranging)
                {
                    arranging = true;
                    arrange();
                    arranging = false;
                }
            };
            // Initial layout at the card's starting 840 px width.
            arrange();
            return card;
        }
        /// <summary>
        /// Builds the account card and a privacy panel below it. RefreshAccountState decides which
        /// inputs, labels and actions are visible. arrangeCard then derives every position and the
        /// card height from that visibility. fitAccountLabel sizes and centers the title.
        /// </summary>
        private void BuildAccountPage()
        {
            PageLayout page = NewPage("account", "账户", "");
            RoundedPanel card = new RoundedPanel
            {
                Name = "accountCard",
                BackColor = Surface,
                BorderColor = Border,
                BorderWidth = 1,
                Radius = 16
            };
            // The logo and product name are added hidden, yet arrangeCard still gives them bounds.
            var accountLogo = WorkspaceBrandImages.Create("spare");
            Label productName = MakeLabel("Spare", 26f, FontStyle.Bold, MainText);
            productName.TextAlign = ContentAlignment.MiddleCenter;
            accountLogo.Visible = productName.Visible = false; card.Controls.AddRange(new Control[] { accountLogo, productName });
            accountLabel = MakeLabel("游客账户", 20f, FontStyle.Bold, MainText);
            accountLabel.TextAlign = ContentAlignment.MiddleCenter;
            // This is a temporary position. fitAccountLabel later sets the label's final bounds.
            accountLabel.Location = new Point(30, 28);
            card.Controls.Add(accountLabel);
            accountMessage = MakeLabel("建议绑定邮箱 · 未绑定邮箱无法获取收益", 10f, FontStyle.Regular, Muted);
            accountMessage.TextAlign = ContentAlignment.MiddleCenter;
            accountMessage.Location = new Point(31, 65);
            card.Controls.Add(accountMessage);
            // The placeholder also serves as the accessible name, as set in MakeAccountInput.
            accountEmail = MakeAccountInput("邮箱地址", false);
            accountEmail.Name = "accountEmail";
            accountEmail.SetBounds(32, 116, 370, 34);
            card.Controls.Add(accountEmail);
            accountPassword = MakeAccountInput("密码（至少 8 位）", true);
            accountPassword.Name = "accountPassword";
            accountPassword.SetBounds(32, 170, 370, 34);
            card.Controls.Add(accountPassword);
            accountConfirmation = MakeAccountInput("确认密码", true);
            accountConfirmation.Name = "accountConfirmation";
            // The confirmation input gets its bounds only from arrangeCard.
            card.Controls.Add(accountConfirmation);
            accountTerms = new CheckBox
            {
                Name = "accountTerms",
                Text = Localizer.T("我已阅读并同意"),
                AutoSize = true,
                Font = WorkspaceFont(9f, FontStyle.Regular),
                ForeColor = MainText,
                Checked = false
            };
            // The legal row is a flow that holds the terms checkbox followed by one link per
            // entry.
            accountLegal = CreateCommandFlow();
            accountLegal.Controls.Add(accountTerms);
            foreach (var entry in new[]
            {
                Tuple.Create("用户协议", "https://product.example/terms"),
                Tuple.Create("隐私政策", "https://product.example/privacy")
            })
            {
                LinkLabel legalLink = new LinkLabel
                {
                    Text = Localizer.T(entry.Item1),
                    AutoSize = true,
                    Font = WorkspaceFont(9f, FontStyle.Regular),
                    LinkColor = AccentStrong,
                    Margin = new Padding(6)
                };
                // The foreach variable is fresh on each iteration, so each link's closure opens
                // its own address.
                legalLink.LinkClicked += delegate { OpenExternal(entry.Item2); };
                accountLegal.Controls.Add(legalLink);
            }
            card.Controls.Add(accountLegal);
            // Any typing in the three inputs, or toggling the terms box, re-evaluates whether
            // submit is enabled.
            foreach (TextBox input in new[] { accountEmail, accountPassword, accountConfirmation })
                input.TextChanged += delegate { RefreshAccountSubmit(); };
            accountTerms.CheckedChanged += delegate { RefreshAccountSubmit(); };
            accountCode = MakeAccountInput("6 位验证码", false);
            accountCode.Name = "accountCode";
            accountCode.Visible = false;
            accountCode.SetBounds(32, 224, 200, 34);
            card.Controls.Add(accountCode);
            // The code field accepts at most six characters.
            accountCode.MaxLength = 6;
            accountActions = CreateCommandFlow();
            accountActions.Name = "accountActions";
            card.Controls.Add(accountActions);
            Label emailLabel = MakeLabel("邮箱地址", 9f, FontStyle.Regular, Muted);
            Label passwordLabel = MakeLabel("密码（至少 8 位）", 9f, FontStyle.Regular, Muted);
            Label codeLabel = MakeLabel("6 位验证码", 9f, FontStyle.Regular, Muted);
            Label confirmationLabel = MakeLabel("确认密码", 9f, FontStyle.Regular, Muted);
            card.Controls.AddRange(new Control[] { emailLabel, passwordLabel, codeLabel,
                confirmationLabel });
            accountError = MakeLabel("", 9f, FontStyle.Regular, Danger);
            // With AutoSize off, the error text wraps inside the fixed box instead of growing one
            // long line.
            accountError.AutoSize = false;
            accountError.SetBounds(32, 278, 788, 50);
            card.Controls.Add(accountError);
            page.Add(card, 350, 20);
            // Places every account control, in a fixed order: fonts first, then the width of the
            // side-label column, then the card height from the visible mode, then inputs, side
            // labels, error and actions. Finally it grows the card if the actions extend past it.
            Action arrangeCard = delegate
            {
                // Fonts are applied before any PreferredWidth below is read, so the measurements
                // match the fonts actually drawn.
                ApplyWorkspaceMeasuredFonts(card);
                accountLogo.SetBounds((card.ClientSize.Width - 128) / 2, 38, 128, 128);
                productName.SetBounds((card.ClientSize.Width - 320) / 2, 170, 320, 38);
                foreach (Label fieldLabel in new[] { emailLabel, passwordLabel, codeLabel, confirmationLabel })
                    ApplyWorkspaceMeasuredFonts(fieldLabel);
                // The field column leaves room for the widest of the confirmation, password, email and code
                // labels, plus 10, with a floor of 96. Example: client width 840 with 80 px labels
                // gives rightLabelWidth 96. The inputs are then 840 − 96 − 48 = 696 wide, ending
                // at x 732. The labels start at 744 with width min(180, 84) = 84.
                int rightLabelWidth = Math.Max(96, Math.Max(Math.Max(confirmationLabel.PreferredWidth, passwordLabel.PreferredWidth),
                    Math.Max(emailLabel.PreferredWidth, codeLabel.PreferredWidth)) + 10);
                accountLegal.Location = new Point(36, 278);
                accountLegal.MaximumSize = new Size(Math.Max(280,
                    card.ClientSize.Width - rightLabelWidth - 48), 38);
                accountLegal.Size = accountLegal.PreferredSize;
                // The mode is inferred from visibility that RefreshAccountState set. A visible
                // email means the guest credential form. A visible confirmation means an intent
                // other than sign-in.
                bool accountVisible = accountEmail.Visible;
                bool registerMode = accountConfirmation.Visible;
                // A visible error adds two 22 px lines, which is 44 px.
                int accountLines = accountError.Visible ? 2 : 0;
                // The base heights are 398 for the register-style form, 350 for sign-in, 326 with
                // only the code field and 300 otherwise. For example, register-style with an error
                // gives 398 + 44 = 442.
                int accountHeight = accountVisible
                    ? (registerMode ? 398 : 350) + accountLines * 22
                    : (accountCode.Visible ? 326 : 300) + accountLines * 22;
                card.Height = accountHeight;
                // The card must already have a parent when arrangeCard runs, which is why page.Add
                // comes before the first arrangeCard call and before the handlers are hooked. The
                // page layout restacks the rows below whenever the card height changes.
                accountEmail.SetBounds(36, 116,
                    Math.Max(0, card.ClientSize.Width - rightLabelWidth - 48), 34);
                accountPassword.SetBounds(36, 170,
                    Math.Max(0, card.ClientSize.Width - rightLabelWidth - 48), 34);
                accountConfirmation.SetBounds(36, 224,
                    Math.Max(0, card.ClientSize.Width - rightLabelWidth - 48), 34);
                // The code field goes at y 278 below the confirmation, at 224 when there is no
                // confirmation, or at 146 when the credential inputs are hidden. Its width is
                // capped at 280.
                accountCode.SetBounds(36, accountVisible
                    ? (registerMode ? 278 : 224) : 146,
                    Math.Min(280, Math.Max(0, card.ClientSize.Width - rightLabelWidth - 48)), 34);
                int labelTop = 122;
                emailLabel.SetBounds(Math.Max(440, accountEmail.Right + 12), labelTop,
                    Math.Min(180, card.ClientSize.Width - accountEmail.Right - 24), 24);
                // The side labels step down by 54 px, the same spacing as the inputs at 116, 170
                // and 224.
                passwordLabel.SetBounds(Math.Max(440, accountPassword.Right + 12), labelTop + 54,
                    Math.Min(180, card.ClientSize.Width - accountPassword.Right - 24), 24);
                confirmationLabel.SetBounds(Math.Max(440, accountConfirmation.Right + 12), labelTop + 108,
                    Math.Min(180, card.ClientSize.Width - accountConfirmation.Right - 24), 24);
                // The code label follows the code field wherever it moved, 6 px below the field's
                // top.
                codeLabel.SetBounds(Math.Max(440, accountCode.Right + 12), accountCode.Top + 6,
                    Math.Min(180, card.ClientSize.Width - accountCode.Right - 24), 24);
                // A label shows only beside its own input, not over the space a hidden one leaves.
                emailLabel.Visible = accountEmail.Visible; passwordLabel.Visible = accountPassword.Visible;
                confirmationLabel.Visible = accountConfirmation.Visible; codeLabel.Visible = accountCode.Visible;
                // The error row sits below the last visible input row, using the same mode choice
                // as the height.
                accountError.SetBounds(36, accountVisible
                    ? (registerMode ? 338 : 290) : (accountCode.Visible ? 308 : 278),
                    Math.Max(0, card.ClientSize.Width - 72), 44);
                // When the error is visible, the actions go below it. Otherwise they move up by 54
                // to 56 px, into the space the error would take.
                accountActions.Location = new Point(36, accountError.Visible ? (accountVisible
                    ? (registerMode ? 386 : 338) : (accountCode.Visible ? 356 : 326)) : (accountVisible
                        ? (registerMode ? 330 : 282) : (accountCode.Visible ? 302 : 272)));
                // The actions wrap onto a second row of alternatives; the card grows to hold them.
                card.Height = Math.Max(card.Height, accountActions.Bottom + 24);
            };
            // This flag is shared by every guarded handler below. The two TextChanged handlers on
            // the message and the error call arrangeCard without it.
            bool arrangingAccount = false;
            card.SizeChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeCard(); arrangingAccount = false; } };
            accountActions.SizeChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeCard(); arrangingAccount = false; } };
            accountCode.VisibleChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeCard(); arrangingAccount = false; } };
            foreach (Control input in new Control[] { accountEmail, accountPassword, accountConfirmation,
                accountLegal })
                input.VisibleChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeCard(); arrangingAccount = false; } };
            // Only controls already in the card are hooked, including accountActions and
            // accountLegal. Buttons later put inside accountActions are not children of the card.
            foreach (Control localized in card.Controls)
                localized.FontChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeCard(); arrangingAccount = false; } };
            accountMessage.TextChanged += delegate { arrangeCard(); };
            accountError.TextChanged += delegate { arrangeCard(); };
            // Tries a 20 pt bold title. If its preferred width is over the card width minus 64 (at
            // least 120), it falls back to 16 pt. It then centers the label at y 28, 34 px tall.
            // For example, a card 840 px wide allows 776 px.
            Action fitAccountLabel = delegate
            {
                // The font in use on entry is kept so it can be disposed once a new one has
                // replaced it.
                var originalFont = accountLabel.Font;
                accountLabel.Font = WorkspaceFont(20f, FontStyle.Bold);
                accountLabel.AutoSize = true;
                accountLabel.MaximumSize = new Size(Math.Max(120, card.ClientSize.Width - 64), 34);
                int width = accountLabel.PreferredWidth;
                if (width > accountLabel.MaximumSize.Width)
                {
                    // The 20 pt font created just above is disposed once the 16 pt font takes its
                    // place.
                    var tried = accountLabel.Font;
                    accountLabel.Font = WorkspaceFont(16f, FontStyle.Bold);
                    tried.Dispose();
                    width = accountLabel.PreferredWidth;
                }
                accountLabel.AutoSize = false;
                // Centering example: a 300 px title in an 840 px card starts at x 270.
                accountLabel.SetBounds((card.ClientSize.Width - width) / 2, 28, width, 34);
                originalFont.Dispose();
            };
            // The title is refitted only when its text changes, not when the card resizes.
            accountLabel.TextChanged += delegate { fitAccountLabel(); };
            RoundedPanel privacy = new RoundedPanel { BackColor = PaleBlue, Radius = 14 };
            Label privacyTitle = MakeLabel("设备凭证受 Windows 保护", 11f, FontStyle.Bold, AccentStrong);
            privacyTitle.Location = new Point(20, 16);
            privacy.Controls.Add(privacyTitle);
            Label privacyText = MakeLabel("账户令牌使用当前 Windows 用户的 DPAPI 加密保存。退出账户后会立即删除本机凭证，并自动创建新的游客身份。", 9f, FontStyle.Regular, Muted);
            privacyText.AutoSize = false;
            // An initial 820 px width, which the right anchor then stretches with the panel.
            privacyText.SetBounds(20, 44, 820, 48);
            privacyText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            privacy.Controls.Add(privacyText);
            page.Add(privacy, 104, 0);
            privacy.SizeChanged += delegate { ApplyWorkspaceMeasuredFonts(privacy); };
            privacyText.TextChanged += delegate { ApplyWorkspaceMeasuredFonts(privacyText); };
            // The order matters: the refresh sets the texts and visibility first, then arrangeCard
            // lays them out. fitAccountLabel is called explicitly as well, because TextChanged
            // does not fire when the text is already the same.
            RefreshAccountState();
            arrangeCard();
            fitAccountLabel();
        }
        /// <summary>
        /// Creates a bordered text box that optionally masks its input. Its placeholder is used
        /// both as the cue banner and, through Localizer.T, as the accessible name.
        /// </summary>
        private static TextBox MakeAccountInput(string placeholder, bool password)
        {
            TextBox input = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Font = WorkspaceFont(11.5f, FontStyle.Regular),
                BackColor = Surface,
                ForeColor = MainText,
                UseSystemPasswordChar = password,
                AccessibleName = Localizer.T(placeholder)
            };
            Localizer.BindCueBanner(input, placeholder);
            return input;
        }
        // Crosses from the account runtime onto the UI thread through
        // BeginInvoke only.
        private void HandleAccountStateChanged(object sender, EventArgs args)
        {
            // BeginInvoke needs a live window handle, so the refresh is dropped when the form is
            // closing or has no handle yet.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                // Covers the form closing between the check above and the marshalling call. The
                // refresh is then skipped.
                try { BeginInvoke(new Action(RefreshAccountStateOnUiThread)); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
            else
            {
                RefreshAccountStateOnUiThread();
            }
        }
        /// <summary>
        /// Requires the account UI to be initialized and an account object to exist. After
        /// refreshing the controls, it passes the same state on to UpdateRelativeMarket.
        /// </summary>
        private void RefreshAccountStateOnUiThread()
        {
            if (IsDisposed || Disposing || !IsHandleCreated
                || !accountUiInitialized || account == null) return;
            RefreshAccountState();
            UpdateRelativeMarket(account.State);
        }
        /// <summary>
        /// Rebuilds the account controls and the action flow from one state snapshot. It returns
        /// early with only a busy label, with the verify and change-email pair, or with the
        /// signed-in pair. Otherwise it builds the guest form with a primary button for
        /// accountIntent and one button for each other intent.
        /// </summary>
        private void RefreshAccountState(NativeAccountState fixture = null)
        {
            // Does nothing until BuildAccountPage has created the label and the action flow.
            if (accountLabel == null || accountActions == null) return;
            // A live account's state takes precedence. The fixture is used only when there is no
            // account, and a default state is used when both are missing.
            NativeAccountState state = account?.State ?? fixture ?? new NativeAccountState();
            accountLabel.Text = Localizer.T(state.AccountLabel ?? "游客账户");
            accountMessage.Text = Localizer.T(state.Message ?? "");
            accountError.Text = Localizer.T(state.Error ?? "");
            accountEmail.Enabled = !state.IsBusy;
            accountPassword.Enabled = !state.IsBusy;
            accountCode.Enabled = !state.IsBusy;
            accountCode.Visible = state.VerificationRequired;
            // The credential inputs show only for a guest who is not in the middle of code
            // verification.
            bool guestCredentialMode = state.IsGuest && !state.VerificationRequired;
            accountEmail.Visible = accountPassword.Visible = guestCredentialMode;
            // The confirmation shows for every intent except SignIn, so it covers Bind, Register
            // and ResetPassword.
            accountConfirmation.Visible = guestCredentialMode && accountIntent != NativeAccountIntent.SignIn;
            accountConfirmation.Enabled = accountTerms.Enabled = !state.IsBusy;
            // The terms row shows only when binding or registering.
            accountLegal.Visible = guestCredentialMode
                && (accountIntent == NativeAccountIntent.Bind
                    || accountIntent == NativeAccountIntent.Register);
            // Cleared first, so RefreshAccountSubmit changes nothing unless the guest branch
            // creates a new primary button.
            accountSubmit = null;
            // Password, confirmation and terms are wiped whenever the credential form is hidden,
            // unless the account is busy.
            if (!state.IsBusy && !guestCredentialMode)
            {
                accountPassword.Clear();
                accountConfirmation.Clear();
                accountTerms.Checked = false;
            }
            // Disposing a control removes it from its parent's collection, so this loop empties
            // the flow and also frees each old button.
            while (accountActions.Controls.Count > 0)
                accountActions.Controls[0].Dispose();
            // While busy, only a status label is shown. Submit stays null, so typing cannot enable
            // anything.
            if (state.IsBusy)
            {
                Label busy = MakeLabel("正在处理…", 11f, FontStyle.Bold, AccentStrong);
                AddAccountAction(busy, false);
                return;
            }
            if (state.VerificationRequired)
            {
                Button verify = FlatCommand("验证并继续", SpareMorphIconKind.Connect,
                    Accent, AccentText);
                verify.SetBounds(0, 0, 156, 42);
                // Reads the code text at click time and checks account again at that moment.
                verify.Click += async delegate
                {
                    if (account != null) await account.VerifyAsync(accountCode.Text);
                };
                AddAccountAction(verify, false);
                Button changeEmail = FlatCommand("更换邮箱", SpareMorphIconKind.Connect,
                    Surface, AccentStrong);
                // Cancels the pending authentication and clears the code, then rebuilds. The new
                // state decides what shows next.
                changeEmail.Click += delegate
                {
                    account?.CancelAuthentication();
                    accountCode.Clear();
                    RefreshAccountState();
                };
                AddAccountAction(changeEmail, false);
                return;
            }
            // A signed-in user sees the earnings eligibility line and a sign-out command, with no
            // inputs.
            if (!state.IsGuest)
            {
                Label eligibility = MakeLabel(state.EarningsEligible
                    ? "已绑定邮箱 · 可获取收益" : "账户收益资格待确认", 10f, FontStyle.Bold,
                    state.EarningsEligible ? Mint : Muted);
                AddAccountAction(eligibility, true);
                Button signOut = FlatCommand("退出并使用游客身份", SpareMorphIconKind.Connect, PaleBlue, AccentStrong);
                signOut.SetBounds(0, 48, 210, 42);
                signOut.Click += delegate { account?.SignOutToGuest(); };
                AddAccountAction(signOut, false);
                return;
            }
            // The primary title follows accountIntent. Any intent other than Bind, SignIn or
            // Register gets the reset-password title.
            string primaryTitle = accountIntent == NativeAccountIntent.Bind
                ? "绑定邮箱并保留数据" : accountIntent == NativeAccountIntent.SignIn
                    ? "登录 Spare" : accountIntent == NativeAccountIntent.Register ? "注册新账户" : "重置密码";
            Button primary = FlatCommand(primaryTitle, SpareMorphIconKind.Connect, Accent, AccentText);
            accountSubmit = primary;
            primary.Name = "accountSubmit";
            // Sends all five current field values together with the intent.
            primary.Click += async delegate
            {
                if (account != null)
                {
                    await account.AuthenticateAsync(accountEmail.Text, accountPassword.Text,
                        accountIntent, accountConfirmation.Text, accountTerms.Checked);
                }
            };
            AddAccountAction(primary, true);
            // One button for each intent other than the current one, which makes three buttons.
            foreach (var option in new[]
            {
                Tuple.Create(NativeAccountIntent.Bind, "绑定邮箱并保留数据"),
                Tuple.Create(NativeAccountIntent.SignIn, "登录其他账户"),
                Tuple.Create(NativeAccountIntent.Register, "注册新账户"),
                Tuple.Create(NativeAccountIntent.ResetPassword, "忘记密码")
            })
            {
                if (option.Item1 == accountIntent) continue;
                Button alternative = FlatCommand(option.Item2, SpareMorphIconKind.Connect, Surface, AccentStrong);
                alternative.Click += delegate
                {
                    // Switching intent clears the secrets, the code and the terms box before the
                    // rebuild, so values entered under one mode do not carry over to another.
                    accountIntent = option.Item1;
                    accountPassword.Clear();
                    accountConfirmation.Clear();
                    accountCode.Clear();
                    accountTerms.Checked = false;
                    RefreshAccountState();
                };
                AddAccountAction(alternative, false);
            }
            // Sets the new primary button's enabled state from the current fields right away.
            RefreshAccountSubmit();
        }
        /// <summary>
        /// Enables submit only while the account is not busy and
        /// NativeAccountService.ValidCredentials accepts the fields for the current intent.
        /// </summary>
        private void RefreshAccountSubmit()
        {
            if (accountSubmit == null) return;
            // With no account, busy counts as false, so only the validation decides.
            accountSubmit.Enabled = !(account?.State.IsBusy ?? false)
                && NativeAccountService.ValidCredentials(accountEmail.Text, accountPassword.Text,
                    accountIntent, accountConfirmation.Text, accountTerms.Checked);
        }
        /// <summary>
        /// Builds the mac settings page first, then an advanced page with five 60 px destination
        /// rows stacked at 0 to 240 in a 300 px panel.
        /// </summary>
        private void BuildSettingsPage()
        {
            BuildMacSettingsPage();
            PageLayout page = NewPage("settings-advanced", "连接与诊断", "账户、显示和连接选项。");
            RoundedPanel destinations = new RoundedPanel
            {
                BackColor = Surface,
                Radius = 16,
                BorderColor = Border,
                BorderWidth = 1
            };
            AddSettingsDestination(destinations, "account", SpareMorphIconKind.Connect, "账户", "绑定邮箱或切换账户", 0);
            AddSettingsDestination(destinations, "setup", SpareMorphIconKind.Configure, "快速设置", "本地服务与浏览器", 60);
            AddSettingsDestination(destinations, "integrations", SpareMorphIconKind.Connect, "AI 集成", "选择要识别的应用", 120);
            AddSettingsDestination(destinations, "experience", SpareMorphIconKind.Preview, "广告体验", "显示方式与频率", 180);
            AddSettingsDestination(destinations, "diagnostics", SpareMorphIconKind.Diagnose, "连接与诊断", "运行状态与本地数据", 240);
            page.Add(destinations, 300, 0);
        }
        /// <summary>
        /// Adds a full-width two-line button that switches to the given page. Every row except the
        /// first also gets a 1 px separator at its top edge.
        /// </summary>
        private void AddSettingsDestination(Panel parent, string page, SpareMorphIconKind kind,
            string title, string detail, int top)
        {
            MorphIconButton button = new MorphIconButton
            {
                Name = "settingsDestination." + page,
                IconKind = kind,
                IconSize = 17,
                IconGap = 9,
                CornerRadius = 11,
                Text = Localizer.T(title) + Environment.NewLine + Localizer.T(detail),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(48, 0, 18, 0),
                BackColor = Surface,
                ForeColor = MainText,
                FlatStyle = FlatStyle.Flat,
                Font = WorkspaceFont(10f, FontStyle.Regular),
                Cursor = Cursors.Hand,
                TabStop = true,
                AccessibleName = Localizer.T(title),
                AccessibleDescription = Localizer.T(detail),
                AccessibleRole = AccessibleRole.PushButton,
                Location = new Point(0, top),
                Height = 60,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // The starting width is at least 520. Later resizes set it to exactly the parent's
            // client width, with no floor.
            button.Width = Math.Max(520, parent.ClientSize.Width);
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = NavigationHover;
            button.FlatAppearance.MouseDownBackColor = PaleBlue;
            // The page name is captured per call, so each button opens its own page.
            button.Click += delegate { ShowPage(page); };
            parent.Resize += delegate { button.Width = parent.ClientSize.Width; };
            parent.Controls.Add(button);
            if (top > 0)
            {
                Panel line = new Panel
                {
                    BackColor = Border,
                    Height = 1,
                    Width = Math.Max(480, parent.ClientSize.Width - 32),
                    Location = new Point(16, top),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };
                parent.Controls.Add(line);
                // Brought to the front so the separator draws over the button that shares its top
                // edge.
                line.BringToFront();
            }
        }
        /// <summary>
        /// Builds the diagnostics page: a link to the activity page, a three-column signal card, a
        /// quick action card and an account card. The three cards each have their own arrange
        /// delegate and guard flag.
        /// </summary>
        private void BuildDiagnosticsPage()
        {
            PageLayout page = NewPage("diagnostics", "连接与诊断", "查看前台 AI 信号、本地服务和事件账本的实时状态。");
            Button activity = FlatCommand("本机记录", SpareMorphIconKind.Chart, Surface, MainText);
            activity.Click += delegate { ShowPage("activity"); };
            page.Add(activity, 38, 14);
            RoundedPanel signals = new RoundedPanel { BackColor = Surface, Radius = 16, Name = "diagnosticSignals" };
            Label surfaceHeading = MakeLabel("前台信号", 9f, FontStyle.Regular, Muted);
            Label scoreHeading = MakeLabel("检测评分", 9f, FontStyle.Regular, Muted);
            Label eventHeading = MakeLabel("事件帐本", 9f, FontStyle.Regular, Muted);
            diagnosticSurface = MakeLabel("正在读取...", 16f, FontStyle.Bold, MainText);
            // The values shown before the first status refresh replaces them.
            diagnosticScore = MakeLabel("0 / 9", 16f, FontStyle.Bold, AccentStrong);
            diagnosticEvents = MakeLabel("0", 16f, FontStyle.Bold, MainText);
            Label[] headings = { surfaceHeading, scoreHeading, eventHeading };
            Label[] values = { diagnosticSurface, diagnosticScore, diagnosticEvents };
            for (int index = 0; index < headings.Length; index += 1)
                signals.Controls.AddRange(new Control[] { headings[index], values[index] });
            Action arrangeSignals = delegate
            {
                // The three columns share the width left after 48 px of margins and two 12 px
                // gaps, with each column at least 180. For example, 840 gives 256, with columns
                // starting at 24, 292 and 560.
                int third = Math.Max(180, (signals.ClientSize.Width - 48 - 24) / 3);
                for (int index = 0; index < headings.Length; index += 1)
                {
                    int left = 24 + index * (third + 12);
                    headings[index].SetBounds(left, 22, third, 24);
                    values[index].SetBounds(left, 54, third, 34);
                }
            };
            bool arranging = false;
            signals.SizeChanged += delegate { if (!arranging) { arranging = true; arrangeSignals(); arranging = false; } };
            // Hooks all six labels, both headings and values.
            foreach (Label label in headings.Concat(values)) label.TextChanged += delegate { if (!arranging) { arranging = true; arrangeSignals(); arranging = false; } };
            page.Add(signals, 104, 24);
            arrangeSignals();
            RoundedPanel actions = new RoundedPanel { BackColor = Surface, Radius = 16, Name = "diagnosticActions" };
            Label actionTitle = MakeLabel("快速操作", 11f, FontStyle.Bold, MainText);
            Button refresh = FlatCommand("立即刷新", SpareMorphIconKind.Refresh, Accent, AccentText);
            refresh.Click += delegate { RefreshLifecycleStatus("diagnostics"); };
            Button ad = FlatCommand("预览广告", SpareMorphIconKind.Preview, PaleBlue, AccentStrong);
            ad.Click += delegate { ShowRepresentativeAdPreview(); };
            Button data = FlatCommand("打开数据目录", SpareMorphIconKind.Folder, Palette.Surface, MainText);
            data.Click += delegate { ShowPage("activity"); };
            FlowLayoutPanel commands = CreateCommandFlow(refresh, ad, data);
            diagnosticHint = MakeLabel("每秒自动更新，不会读取对话内容。", 9f, FontStyle.Regular, Muted);
            actions.Controls.AddRange(new Control[] { actionTitle, commands, diagnosticHint });
            Action arrangeActions = delegate
            {
                actionTitle.SetBounds(24, 18, Math.Max(40, actions.ClientSize.Width - 48), 24);
                // Both the commands and the hint start at x 126.
                int flowLeft = 126;
                commands.Location = new Point(flowLeft, 74);
                commands.MaximumSize = new Size(Math.Max(180, actions.ClientSize.Width - flowLeft - 24), 42);
                commands.MinimumSize = new Size(Math.Max(180, actions.ClientSize.Width - flowLeft - 24), 42);
                diagnosticHint.SetBounds(flowLeft, 126, Math.Max(40, actions.ClientSize.Width - flowLeft - 24), 24);
                // Each run sets the card's height back to 166.
                actions.Height = 166;
            };
            bool arrangingActions = false;
            actions.SizeChanged += delegate { if (!arrangingActions) { arrangingActions = true; arrangeActions(); arrangingActions = false; } };
            commands.SizeChanged += delegate { if (!arrangingActions) { arrangingActions = true; arrangeActions(); arrangingActions = false; } };
            actionTitle.TextChanged += delegate { if (!arrangingActions) { arrangingActions = true; arrangeActions(); arrangingActions = false; } };
            diagnosticHint.TextChanged += delegate { if (!arrangingActions) { arrangingActions = true; arrangeActions(); arrangingActions = false; } };
            page.Add(actions, 142, 24);
            arrangeActions();
            RoundedPanel accountPanel = new RoundedPanel { BackColor = Surface, Radius = 16, Name = "diagnosticAccount" };
            Label accountTitle = MakeLabel("账户与数据", 11f, FontStyle.Bold, MainText);
            Label accountCopy = MakeLabel("登录后，设备状态和有效等待事件会安全同步到运营后台。", 8.8f, FontStyle.Regular, Muted);
            accountStatus = MakeLabel("未连接账户", 9f, FontStyle.Bold, AccentStrong);
            accountConnectButton = FlatCommand("登录 Spare", SpareMorphIconKind.Wallet, Accent, AccentText);
            // Connecting switches to the account-link page instead of signing in here.
            accountConnectButton.Click += delegate
            {
                ShowPage("account-link");
            };
            accountDisconnectButton = FlatCommand("断开账户", SpareMorphIconKind.Connect, Palette.Surface, MainText);
            accountDisconnectButton.Click += delegate
            {
                // Ends the device link, as the account-link page's "clear access" does; the
                // diagnostics page refreshes at once rather than waiting for the next timed update.
                core?.DisconnectAccount();
                RefreshLifecycleStatus("diagnostics");
            };
            Button terms = FlatCommand("用户协议", SpareMorphIconKind.Browser, Palette.Surface, MainText);
            terms.Click += delegate { OpenPublicPage("terms"); };
            Button privacy = FlatCommand("隐私政策", SpareMorphIconKind.Browser, Palette.Surface, MainText);
            privacy.Click += delegate { OpenPublicPage("privacy"); };
            Button refund = FlatCommand("购买、取消与退款", SpareMorphIconKind.Browser, Palette.Surface, MainText);
            refund.Click += delegate { OpenPublicPage("refund"); };
            // Holds all five commands in a flow pinned to two 42 px rows inside 84 px.
            FlowLayoutPanel accountCommands = CreateCommandFlow(accountConnectButton, accountDisconnectButton, terms, privacy, refund);
            accountPanel.Controls.AddRange(new Control[] { accountTitle, accountCopy, accountStatus, accountCommands });
            Action arrangeAccount = delegate
            {
                accountTitle.SetBounds(24, 18, Math.Max(40, accountPanel.ClientSize.Width - 160), 24);
                accountCopy.SetBounds(24, 50, Math.Max(40, accountPanel.ClientSize.Width - 160), 22);
                // The status sits toward the right, never starting left of 420. For example, 840
                // gives a left edge of 516 and a width of 300.
                accountStatus.SetBounds(Math.Max(420, accountPanel.ClientSize.Width - 324), 18, 300, 24);
                accountCommands.Location = new Point(24, 76);
                accountCommands.MaximumSize = new Size(Math.Max(180, accountPanel.ClientSize.Width - 48), 84);
                accountCommands.MinimumSize = new Size(Math.Max(180, accountPanel.ClientSize.Width - 48), 84);
                // Each run keeps the card at 174 px.
                accountPanel.Height = 174;
            };
            bool arrangingAccount = false;
            accountPanel.SizeChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeAccount(); arrangingAccount = false; } };
            accountCommands.SizeChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeAccount(); arrangingAccount = false; } };
            foreach (Label text in new[] { accountTitle, accountCopy, accountStatus })
                text.TextChanged += delegate { if (!arrangingAccount) { arrangingAccount = true; arrangeAccount(); arrangingAccount = false; } };
            page.Add(accountPanel, 166, 0);
            arrangeAccount();
        }
        /// <summary>
        /// Opens the public page for the given key. The bare catch turns any failure into a warning
        /// dialog owned by this form.
        /// </summary>
        private void OpenPublicPage(string page)
        {
            try
            {
                // The desktop's opener shows the URL in the default browser. Any failure ends in
                // the warning box.
                DesktopShell.Open(Localizer.PublicUrl(page));
            }
            catch
            {
                // The warning text is the same whichever page was requested.
                MessageBox.Show(this, Localizer.T("无法打开下载页面。"), "Spare",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
