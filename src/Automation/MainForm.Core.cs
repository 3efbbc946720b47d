using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Tracking;
using App.Vision;
using Controls;
using Hotkeys;
using Widgets;

namespace Automation
{
    internal partial class MainForm : Form
    {
        bool selfTest, testing, closing, overlayEnabled, settingsOpen, watchMode, videoFullscreen, adsEnabled = true, shortcutEnabled = true;
        bool browserStarted, environmentCreating, browserLayoutQueued, exitRequested, waitingForCraft, updatingStashSettings;
        bool shellAnimating, shellNavigating, shellReady, allowShellMotionForTest, overlayWindowCollapsed, extensionEnableTestStarted, filterTestPassed;
        int selected, ticks, overlayPage, normalPage, overlayOpacity = 85, overlayIconSize = 40, overlayIconTransparency, filterTestBlocked, shellDirection;
        float shellGearStart;
        uint shortcutModifiers = 6, shortcutKey = (uint)Keys.Space, cycleModifiers = 6, cycleKey = (uint)Keys.Right, watchModifiers = 6, watchKey = (uint)Keys.W;
        DockSide overlayIconEdge;
        string lastSource = "";
        IntPtr environment, previousForeground;
        EnvironmentReady environmentReady;
        Size normalMinimum;
        Rectangle normalBounds, slidingBounds;
        RectangleF shellStartHighlight;
        FormWindowState normalState;
        readonly Color gold = Theme.Gold, background = Theme.Background;
        WebViewPane[] pages;
        IconButton[] tabs;
        OverlayForm stashTracker;
        CraftingChecks craftTracker;
        NotifyIcon tray;
        PageStrip overlayNavigation;
        HotkeyListener shortcut, cycleShortcut, watchShortcut;
        System.Windows.Forms.Timer timer;
        Animator shellAnimation;
        ToolTip shellTips;
        HighlightPanel shellLinks;
        Control slidingPage, shellBackdrop;
        FadingLabel shellTitle;
        Label brand, shellSubtitle, status, settingsMessage, opacityLabel, overlayIconSizeLabel, overlayIconTransparencyLabel;
        Image brandLogo, smallLogo;
        Panel header, footer, content, tabBar, overlayBox, settingsPage, resizeGrip;
        FlowLayoutPanel browserTools;
        ToggleSwitch overlayToggle;
        IconButton settingsButton;
        TextBox address;
        NavButton back, forward;
        Button adButton;
        RoundedComboBox languageChoice, overlayPageChoice, overlayIconEdgeChoice, ritualTooltipLanguages, stashLeague, stashCurrency;
        SwitchCheckBox shortcutOn, stashAutomatic, stashBackgroundProfit, stashRitual, stashExpedition, stashTablets;
        HotkeyBox showModifiers, showKey, cycleModifiersField, cycleKeyField, watchModifiersField, watchKeyField;
        TrackBar opacityChoice, overlayIconSizeChoice, overlayIconTransparencyChoice;
        Func<WebViewPane, bool> notLocalWhereCache, allSuspendedCache, pageNeedsRefresh, pageIsBrowserBacked, pageCanNavigate, pageHasMessage,
            checkNotLocalCache, checkAllSuspendedCache, orderedNotLocalCache, orderedAllSuspendedCache;

        WebViewPane Current { get { return pages[selected]; } }
        bool ShellMotionRunning { get { return shellAnimation != null && shellAnimation.Running; } }

        internal MainForm(bool selfTest) : this(selfTest, false, null) { }

        internal MainForm(bool selfTest, bool testing, string database)
        {
            this.selfTest = selfTest;
            this.testing = testing;
            browserStarted = !testing;
            if (!testing) { Localizer.LoadLanguage(); LoadSettings(); }
            string version = IntegrityVerifier.GetAppVersion();
            Text = "PoE Hub " + version;
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PoEHub.ico");
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
                brandLogo = new Bitmap(Icon.ToBitmap(), 56, 56);
                smallLogo = new Bitmap(brandLogo, 28, 28);
            }
            BackColor = background; ForeColor = Theme.Text; Font = Theme.CreateUiFont(10f);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1220, 820);
            MinimumSize = normalMinimum = new Size(900, 600);
            KeyPreview = true;
            HandleCreated += RefreshWindowChrome;
            HandleDestroyed += UnregisterShortcuts;
            if (!testing)
            {
                shortcut = new HotkeyListener();
                shortcut.Pressed += ShowOrHideOverlay;
                cycleShortcut = new HotkeyListener();
                cycleShortcut.Pressed += CycleOverlayPage;
                watchShortcut = new HotkeyListener();
                watchShortcut.Pressed += ToggleWatchMode;
                HandleCreated += QueueShortcutRegistration;
            }
            shellTips = new ToolTip();
            shellAnimation = new Animator();
            BuildShell(version);
            shellSubtitle.Text = "PoE Hub · " + version;
            pages = new WebViewPane[Names.Length];
            for (int i = 0; i < pages.Length; i++) pages[i] = CreatePage(i);
            string ledger = database;
            if (ledger == null && !testing)
            {
                ledger = Path.Combine(Path.GetDirectoryName(ShortcutPath), "craft.sqlite3");
                Directory.CreateDirectory(Path.GetDirectoryName(ledger));
            }
            craftTracker = new CraftingChecks(ledger, new StackTracker()) { Dock = DockStyle.Fill };
            pages[7].Host.Bounds = content.DisplayRectangle;
            pages[7].Host.Controls.Add(craftTracker);
            InitializeStashTracker();
            BuildSettingsPage();
            if (!testing)
            {
                var menu = new ContextMenuStrip();
                menu.Items.Add(Localizer.Translate("Открыть"), null, OnTrayOpen);
                menu.Items.Add(Localizer.Translate("Настройки"), null, OnTraySettings);
                menu.Items.Add(Localizer.Translate("Выйти"), null, OnTrayExit);
                tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, ContextMenuStrip = menu, Visible = true,
                    Text = "PoE Hub — " + (shortcutEnabled ? GetShortcutText() : Localizer.Translate("горячая клавиша выкл")) };
                tray.DoubleClick += OnTrayDoubleClick;
            }
            KeyDown += HandleKeyDown;
            Move += OnWindowMoved;
            VisibleChanged += HandleVisibilityChanged;
            Resize += HandleVisibilityChanged;
            FormClosing += OnFormClosing;
            FormClosed += OnFormClosed;
            timer = new System.Windows.Forms.Timer { Interval = 250 };
            timer.Tick += HandleUiRefresh;
            NavigateToPage(0);
            shellReady = true;
            if (!testing) timer.Start();
        }

        void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath)) adsEnabled = File.ReadAllText(SettingsPath).Trim() != "off";
                if (!File.Exists(ShortcutPath)) return;
                string[] lines = File.ReadAllLines(ShortcutPath);
                Func<int, uint, uint> key = (i, value) => i < lines.Length && uint.TryParse(lines[i], out uint read) ? read : value;
                Func<int, int, int, int, int> number = (i, value, min, max) => i < lines.Length && int.TryParse(lines[i], out int read) ? Math.Max(min, Math.Min(max, read)) : value;
                if (lines.Length > 0) shortcutEnabled = lines[0].Trim() != "off";
                shortcutModifiers = key(1, shortcutModifiers); shortcutKey = key(2, shortcutKey);
                overlayOpacity = number(3, overlayOpacity, 30, 100);
                overlayPage = number(4, overlayPage, 0, Names.Length - 1);
                cycleModifiers = key(5, cycleModifiers); cycleKey = key(6, cycleKey);
                watchModifiers = key(7, watchModifiers); watchKey = key(8, watchKey);
                if (lines.Length > 9 && lines[9].StartsWith("page-v2:"))
                {
                    string page = lines[9].Substring(8);
                    int index = page == "stash" ? 6 : page == "craft" ? 7 : Array.IndexOf(Urls, page, 0, 6);
                    if (index >= 0) overlayPage = index;
                }
                overlayIconSize = number(10, overlayIconSize, 24, 64);
                overlayIconTransparency = number(11, overlayIconTransparency, 0, 80);
                overlayIconEdge = (DockSide)number(12, (int)overlayIconEdge, 0, 2);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        void BuildShell(string version)
        {
            var resizer = new AddressBarResizer { shell = this };
            header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Panel };
            brand = new Label { Dock = DockStyle.Left, Width = 140, Image = brandLogo, ImageAlign = ContentAlignment.MiddleCenter,
                ForeColor = gold, Font = Theme.CreateUiFont(13f), TextAlign = ContentAlignment.MiddleLeft };
            var titleBox = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 14, 0, 8) };
            shellTitle = new FadingLabel { Dock = DockStyle.Fill, ForeColor = gold, Font = Theme.CreateUiFont(16f), BackColor = Theme.Panel };
            shellSubtitle = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = Theme.Muted };
            titleBox.Controls.Add(shellTitle);
            titleBox.Controls.Add(shellSubtitle);
            overlayBox = new Panel { Dock = DockStyle.Right, Width = 170, Padding = new Padding(4, 14, 12, 0) };
            overlayToggle = new ToggleSwitch { Dock = DockStyle.Bottom, Height = 40, BackColor = Theme.Panel };
            overlayToggle.CheckedChanged += OnOverlayToggled;
            overlayBox.Controls.Add(overlayToggle);
            settingsButton = new IconButton(8) { Dock = DockStyle.Right, Width = 60, AccessibleName = Localizer.Translate("Настройки") };
            settingsButton.Click += OnSettingsClicked;
            shellTips.SetToolTip(settingsButton, settingsButton.AccessibleName);
            header.Controls.AddRange(new Control[] { titleBox, settingsButton, overlayBox, brand });
            header.MouseDown += OnCaptionMouseDown;
            brand.MouseDown += OnCaptionMouseDown;

            footer = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Theme.Panel };
            status = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
            resizeGrip = new Panel { Dock = DockStyle.Right, Width = 18, Cursor = Cursors.SizeNWSE, Visible = false };
            resizeGrip.MouseDown += OnGripMouseDown;
            footer.Controls.AddRange(new Control[] { status, resizeGrip });

            tabBar = new Panel { Dock = DockStyle.Left, Width = 78, BackColor = Theme.Panel };
            shellLinks = new HighlightPanel { Dock = DockStyle.Fill, Circles = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(12, 8, 0, 0), BackColor = Theme.Panel };
            tabs = new IconButton[Names.Length];
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i] = new IconButton(i) { AccessibleName = Localizer.Translate(Names[i]) };
                tabs[i].Click += new TabSelector { resizer = resizer, tab = i }.SelectTab;
                shellTips.SetToolTip(tabs[i], tabs[i].AccessibleName);
                shellLinks.Controls.Add(tabs[i]);
            }
            shellLinks.Resize += new RailBuilder { links = shellLinks, owner = this }.ResizeTabs;
            shellLinks.Layout += OnShellLayout;
            tabBar.Controls.Add(shellLinks);

            browserTools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, WrapContents = false, Padding = new Padding(12, 7, 12, 0), BackColor = background };
            resizer.tools = browserTools;
            back = new NavButton(0);
            back.Click += OnBackClicked;
            forward = new NavButton(1);
            forward.Click += OnForwardClicked;
            var reload = new NavButton(2);
            reload.Click += OnReloadClicked;
            Button home = CreateButton("⌂", 40);
            home.Click += OnHomeClicked;
            address = new TextBox { Width = 400, BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4, 6, 8, 0) };
            Button external = CreateButton("В браузере", 110);
            external.Click += OnOpenExternalClicked;
            adButton = CreateButton("Без рекламы: вкл", 160);
            adButton.Click += ToggleAds;
            browserTools.Controls.AddRange(new Control[] { back, forward, reload, home, address, external, adButton });
            browserTools.Resize += resizer.ResizeAddressBar;

            content = new Panel { Dock = DockStyle.Fill, BackColor = background, Padding = new Padding(0, 0, 12, 12) };
            content.Layout += OnContentLayout;
            Controls.AddRange(new Control[] { content, browserTools, tabBar, footer, header });
        }

        WebViewPane CreatePage(int index)
        {
            var page = new WebViewPane { Home = Urls[index], IsLocal = index >= 6 };
            page.Host = page.IsLocal ? new Panel { Dock = DockStyle.Fill, BackColor = background, Visible = false } : new FramedPanel { Dock = DockStyle.Fill, Visible = false };
            page.Message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted,
                Text = Localizer.Translate("Запуск встроенного браузера…"), Visible = !page.IsLocal };
            if (!page.IsLocal)
            {
                page.Message.Click += OnRetryClicked;
                page.ViewHost.Controls.Add(page.Message);
                var initializer = new PageHostInitializer { page = page };
                page.Host.VisibleChanged += initializer.ShowPage;
                page.ViewHost.Resize += initializer.ShowPage;
                page.ViewHost.HandleCreated += initializer.AttachWindow;
            }
            content.Controls.Add(page.Host);
            return page;
        }

        void BuildSettingsPage(FlowLayoutPanel panel)
        {
            Control[] items = panel.Controls.Cast<Control>().ToArray();
            int keysStart = Array.IndexOf(items, shortcutOn), overlayStart = Array.IndexOf(items, overlayPageChoice) - 1;
            int trackerStart = Array.IndexOf(items, stashAutomatic) - 1, actionsStart = Array.IndexOf(items, stashCurrency) + 1;
            var builder = new SettingsBuilder { owner = this, generalFlow = CreateCardFlow(), trackerFlow = CreateCardFlow(), hotFlow = CreateCardFlow(),
                actions = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left },
                board = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 },
                scroll = new Panel { BackColor = background, AutoScroll = true } };
            builder.board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            builder.board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            builder.general = CreateCard(builder.generalFlow);
            builder.tracking = CreateCard(builder.trackerFlow);
            builder.keys = CreateCard(builder.hotFlow);
            for (int i = 1; i < items.Length; i++)
                (i < keysStart || (i >= overlayStart && i < trackerStart) ? builder.generalFlow : i < overlayStart ? builder.hotFlow
                    : i < actionsStart ? builder.trackerFlow : builder.actions).Controls.Add(items[i]);
            items[0].Dock = DockStyle.Top;
            builder.scroll.Controls.Add(builder.board);
            builder.scroll.Controls.Add(items[0]);
            builder.resize = builder.RelayoutCards;
            builder.scroll.Resize += builder.OnScrollResized;
            settingsPage.Resize += builder.OnSettingsPageResized;
            settingsPage.Controls.Remove(panel);
            panel.Dispose();
            settingsPage.Controls.Add(new ScrollHost(builder.scroll) { Dock = DockStyle.Fill });
            builder.RelayoutCards();
        }

        static FlowLayoutPanel CreateCardFlow()
        {
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Location = new Point(20, 20), BackColor = Theme.Panel };
        }

        static RoundedPanel CreateCard(FlowLayoutPanel flow)
        {
            var card = new RoundedPanel { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 0, 12, 12), Padding = new Padding(20) };
            card.Controls.Add(flow);
            return card;
        }

        void SelectPage(int page)
        {
            if (closing) return;
            if (overlayEnabled && Visible && WindowState != FormWindowState.Minimized && page == selected && !settingsOpen)
            {
                CollapseOverlay();
                return;
            }
            if (settingsOpen) SetSettingsOpen(false);
            if (!overlayEnabled)
            {
                NavigateToPage(page);
                overlayToggle.Checked = true;
            }
            else SetOverlayPage(page);
            if (!Visible || WindowState == FormWindowState.Minimized) ShowWindow();
            UpdateOverlayNavigation();
        }

        void CollapseOverlay()
        {
            SetVideoFullscreen(false);
            overlayWindowCollapsed = true;
            if (overlayNavigation != null) overlayNavigation.Owner = null;
            Hide();
            UpdateOverlayNavigation();
        }

        void UpdatePageVisibility()
        {
            if (pages == null || closing) return;
            foreach (WebViewPane page in pages) page.UpdateVisibility(!settingsOpen && page == Current);
        }

        void QueueBrowserLayout()
        {
            if (browserLayoutQueued || closing || !IsHandleCreated) return;
            browserLayoutQueued = true;
            BeginInvoke((Action)ApplyBrowserLayout);
        }

        void InitializeAsync()
        {
            if (closing || environmentCreating) return;
            browserStarted = true;
            if (environment != IntPtr.Zero) { EnsureBrowserCreated(); return; }
            environmentCreating = true;
            status.Text = Localizer.Translate("Подключение…");
            try
            {
                environmentReady = new EnvironmentReady { Callback = OnEnvironmentCreated };
                string data = Path.Combine(Path.GetDirectoryName(ShortcutPath), "BrowserData");
                int result = WebView2Native.CreateCoreWebView2EnvironmentWithOptions(null, data, IntPtr.Zero, environmentReady);
                if (result < 0) OnEnvironmentCreated(result, IntPtr.Zero);
            }
            catch (Exception error) { OnEnvironmentCreated(error.HResult, IntPtr.Zero); }
        }

        void EnsureBrowserCreated()
        {
            if (closing || !browserStarted || pages == null) return;
            WebViewPane page = Current;
            if (page.IsLocal || page.IsReady || page.Creating) return;
            if (IsYouTubeOrTwitchPage(selected))
            {
                page.Creating = true;
                InitializeController(page);
                return;
            }
            if (environment == IntPtr.Zero) { InitializeAsync(); return; }
            page.Creating = true;
            page.Ready = new ControllerReady { Callback = new WebViewCallbacks { Owner = this, page = page }.OnControllerReady };
            try
            {
                WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.CreateController>(environment, 3)(environment, page.ViewHost.Handle, page.Ready));
            }
            catch (Exception error)
            {
                page.Creating = false;
                ShowBrowserError(error.HResult);
            }
        }

        static bool IsYouTubeOrTwitchPage(int page)
        {
            return page == 4 || page == 5;
        }

        void UpdateFullscreenState()
        {
            bool full = false;
            try { full = !settingsOpen && Current.ManagedCore != null && Current.ManagedCore.ContainsFullScreenElement; }
            catch (Exception) { }
            SetVideoFullscreen(full);
        }

        void SetVideoFullscreen(bool value)
        {
            if (videoFullscreen == value) return;
            videoFullscreen = value;
            header.Visible = footer.Visible = !value;
            tabBar.Visible = !value && !overlayEnabled;
            browserTools.Visible = !value && !overlayEnabled && !settingsOpen && !Current.IsLocal;
            RefreshLayout();
            QueueBrowserLayout();
        }

        void RefreshLayout()
        {
            foreach (WebViewPane page in pages)
            {
                var framed = page.Host as FramedPanel;
                if (framed != null) framed.SetFramed(!overlayEnabled && !videoFullscreen);
            }
            content.Padding = overlayEnabled || videoFullscreen ? Padding.Empty : new Padding(0, 0, 12, 12);
            PerformLayout();
        }

        void UpdateHeading()
        {
            if (shellTitle == null || pages == null) return;
            string text = settingsOpen ? Localizer.Translate("Настройки") : Localizer.Translate(Names[selected]);
            if (shellTitle.Text != text) shellTitle.Text = text;
        }

        bool TryBeginShellTransition(int target, bool openSettings)
        {
            if (shellAnimating) FinishShellAnimation();
            if (!shellReady || overlayEnabled || videoFullscreen || !Visible || WindowState == FormWindowState.Minimized
                || (testing && !allowShellMotionForTest) || (target == selected && openSettings == settingsOpen)) return false;
            shellDirection = openSettings ? 1 : settingsOpen ? -1 : target < selected ? -1 : 1;
            var image = new Bitmap(Math.Max(1, content.ClientSize.Width), Math.Max(1, content.ClientSize.Height));
            try { content.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); }
            catch (Exception) { }
            shellBackdrop = new ImageView(image);
            content.Controls.Add(shellBackdrop);
            shellBackdrop.BringToFront();
            shellStartHighlight = shellLinks.Highlight;
            shellGearStart = settingsButton.VisualSelection;
            shellTitle.StartTransition(shellTitle.Text, true, shellDirection);
            shellAnimating = true;
            return true;
        }

        void StartSlideAnimation(bool animate)
        {
            if (shellNavigating) return;
            if (!animate || !shellAnimating)
            {
                ClearSlideAnimation();
                return;
            }
            slidingPage = settingsOpen ? settingsPage : Current.Host;
            content.PerformLayout();
            slidingBounds = slidingPage.Bounds;
            slidingPage.BringToFront();
            content.SuspendLayout();
            var frame = new ShellSlideFrame { owner = this, start = shellStartHighlight, gear = settingsButton, title = shellTitle,
                target = settingsOpen ? RectangleF.Empty : shellLinks.GetSlotBounds(tabs[selected]), gearTarget = settingsOpen ? 1f : 0f };
            shellAnimation.Start(frame.Animate, FinishShellAnimation);
        }

        // Under Mono a page that is made and sized as its slide starts can keep a part laid out at its earlier size (short by
        // the address bar); laying the shown controls out again when the slide ends puts each in its place.
        static void LayOutAgain(Control control)
        {
            control.PerformLayout();
            foreach (Control child in control.Controls) if (child.Visible) LayOutAgain(child);
        }

        void ClearSlideAnimation()
        {
            if (shellAnimation != null) shellAnimation.Cancel();
            if (slidingPage != null) content.ResumeLayout(true);
            slidingPage = null;
            if (shellBackdrop != null) { shellBackdrop.Dispose(); shellBackdrop = null; }
            if (pages == null) return;
            if (settingsOpen) settingsPage.BringToFront(); else Current.Host.BringToFront();
            LayOutAgain(content);
            shellLinks.SetHighlight(settingsOpen ? RectangleF.Empty : shellLinks.GetSlotBounds(tabs[selected]));
            settingsButton.VisualSelection = settingsOpen ? 1f : 0f;
            settingsButton.Invalidate();
            shellTitle.SetProgress(1f);
        }

        string GetShortcutError()
        {
            int code = shortcut == null ? 0 : shortcut.LastError;
            if (code == 1409) return Localizer.Translate("Сочетание занято другой программой. Выберите другое.");
            if (code == 5) return Localizer.Translate("Windows запретила регистрацию горячей клавиши. Проверьте ограничения запуска приложения.");
            return Localizer.Translate("Не удалось зарегистрировать сочетание. Код Windows: ") + code;
        }

        string GetShortcutText()
        {
            return showModifiers.Text + " + " + showKey.Text;
        }

        static bool IsValidShortcut(uint modifiers, uint key)
        {
            return (modifiers & 7) != 0 && HotkeyBox.IsHotkeyKey(key);
        }

        void RunSelfChecks()
        {
            AdBlocker.VerifyRules();
            if (pages.Length != Names.Length || tabs.Length != pages.Length || !pages[6].IsLocal || !pages[7].IsLocal
                || stashTracker.Parent != pages[6].Host || craftTracker.Parent != pages[7].Host)
                throw new Exception("Shell pages");
        }
    }
}
