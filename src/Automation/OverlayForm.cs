/*
 * Captures the game's client area, matches stash screenshots against layout templates and shows
 * price overlays over the game, with several feature overlays that share one screen-capture
 * policy. InitializeGameCapture gives WindowFrameCapture a capture-state factory, the
 * ApplyCaptureAffinity callback and CaptureScreen. ApplyCaptureAffinity then switches every live
 * overlay window between capture-excluded and capture-visible, and removes any overlay whose
 * switch fails. ScanStashWindow checks that the foreground window belongs to the game, captures
 * its client area, reads the stash and places the HUD. Tablet overlays run on two WinForms timers,
 * and ResetTabletOverlays bumps a generation counter each time it clears them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// Win32 and DWM imports for setting and reading capture exclusion, finding the client area
        /// on screen and identifying the foreground window's process. The bool-returning calls
        /// report failure with false, and callers here check that. DwmFlush returns an HRESULT,
        /// where a negative value means failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint dwAffinity);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetClientRect(IntPtr hWnd, out NativeRect p);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point p);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("dwmapi.dll", CharSet = CharSet.Unicode)]
        static extern int DwmFlush();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);

        const int MarketImageLimit = 384;
        /// <summary>
        /// WinForms timer intervals in milliseconds. The tablet timer ticks every 65 ms while no
        /// tablet is shown and every 33 ms (about 30 per second) while one is shown;
        /// UpdateGradeOverlay switches between them.
        /// </summary>
        const int TabletIdleInterval = 65;
        const int TabletVisibleInterval = 33;

        WindowFrameCapture gameCapture;
        StashReader matcher;
        string matchedTemplate;
        Bitmap testFrame;
        bool expeditionTracking;
        bool expeditionBusy;
        int expeditionGeneration;
        PanelScanner expeditionReader;
        global::Widgets.OverlayForm expeditionOverlay;
        global::Widgets.OverlayForm expeditionRuneOverlay;
        bool expeditionPresentationValid;
        Rectangle expeditionShownBounds;
        string expeditionShownLanguage;
        ulong expeditionShownKey;
        object expeditionShownMarket;
        string expeditionShownMode;
        DateTime expeditionSearchAt;
        Size expeditionSearchSize;
        internal int ExpeditionReads;
        /// <summary>
        /// Settings files live under local application data; LocalFile only builds the path, so
        /// writers such as SetTabletTracking create the directory first.
        /// </summary>
        static readonly string ExpeditionAutoPath = LocalFile("expedition-auto.txt");
        AtlasDetector atlasDetector;
        RumourReader atlasReader;
        global::Widgets.OverlayForm atlasRumourOverlay;
        Rectangle atlasPanel;
        Rectangle atlasGameBounds;
        RouteStoneTracker.RouteStone atlasStone;
        int atlasGeneration;
        int atlasPanelMisses;
        bool atlasReading;
        DateTime nextAtlasSearch;
        string atlasLanguage;
        IconMatcher lineageGridIcons;
        GemRecognizer gemReader;
        bool imageWorkQueued;
        internal Func<string, Task<byte[]>> marketImageLoader;
        int categoryOffset;
        string marketLeague;
        static readonly string RitualTooltipLanguagePath = LocalFile("ritual-tooltip-language.txt");
        OverlaySettings ritualGameOptions;
        TooltipResolver ritualTooltipReader;
        Rectangle ritualTooltipCell;
        DateTime retryRitualTooltipUtc;
        int ritualTooltipAttempts;
        object ritualTooltipMarket;
        ItemSnapshot lastRitualTooltip;
        Bitmap lastRitualTooltipHeader;
        Bitmap lastRitualTooltipCell;
        bool ritualTracking;
        RewardMatcher ritualLocator;
        OmenScanner ritualReader;
        Task<OmenScanner> ritualReaderTask;
        BoardSnapshot ritualScene;
        BoardSnapshot ritualPendingScene;
        bool ritualSettled;
        int ritualSuccessfulReads;
        volatile int ritualRevision;
        long ritualObservedVersion;
        static readonly string RitualAutoPath = LocalFile("ritual-auto.txt");
        bool changingGroupLanguage;
        GridRecognizer uniqueReader;
        StashLayoutMatcher stashHeader;
        global::Widgets.DigitReader quantityReader;
        bool layoutBusy;
        bool countBusy;
        bool previewCaptureExcluded;
        bool layoutResolving;
        LayoutMatch activeLayout;
        Bitmap trackingFrame;
        Bitmap referenceFrame;
        long frameSerial;
        long lastReadSerial;
        long trackingFrameVersion;
        DateTime trackingFrameUtc;
        int captureGeneration;
        PixelBuffer tabStrip;
        PixelBuffer trackingTabStrip;
        Rectangle gameBounds;
        bool stashTooltipPaused;
        ScanContext confirmedStashRead;
        int stashBindingRevision;
        int testStashRecognitionRuns;
        PriceBook presentedStashMarket;
        string presentedStashCurrency;
        DateTime lastStashVisibleUtc;
        DateTime unmatchedSinceUtc;
        bool testNavigation;
        bool testHover;
        bool showSlotIds;
        static readonly Color DarkBackground = Theme.Background;
        static readonly Color Gold = Theme.Gold;
        Form overlay;
        Label overlayTotal;
        Rectangle sampleArea;
        Bitmap template;
        bool testMode;
        bool loading;
        bool closing;
        PriceBook prices;
        League league;
        Button settingsButton;
        Button refreshButton;
        int requestVersion;
        static readonly string SettingsPath = LocalFile("tracker-settings.txt");
        static readonly string[] OverviewSocketMembers = { "template-01", "template-11", "template-13", "template-14" };
        static readonly string[][] OverviewTabs = { new[] { "template-07", "Cat.Currency" }, new[] { "template-12", "Cat.Essences" }, new[] { "stash-gems", "Cat.UncutGems" }, new[] { "socketables", "OverviewSocketables" } };
        static readonly HashSet<string> OverviewSources = new HashSet<string>(OverviewTabs.Select(GetTabKey).Where(IsNotSocketTab).Concat(OverviewSocketMembers));
        static readonly Color[] OverviewColors = { Color.FromArgb(214, 170, 84), Color.FromArgb(112, 170, 214), Color.FromArgb(120, 190, 110), Color.FromArgb(196, 108, 160) };
        string overviewLeague;
        string overviewSignature;
        decimal? overviewProfit;
        bool overviewProfitStale;
        BufferedPanel overviewPie;
        DataGridView overviewRows;
        Label overviewTitle;
        Label overviewTotal;
        Label overviewListTitle;
        Label overviewNote;
        Label overviewEmpty;
        Label overviewSummaryValue;
        Label overviewSummaryProfit;
        LeagueCache overviewCache;
        bool integrated;
        bool integratedStarted;
        bool integratedRefreshPending;
        bool backgroundProfit;
        static readonly string MarketCachePath = LocalFile("market-cache.db");
        internal static readonly TimeSpan OmenRefreshInterval = TimeSpan.FromHours(1);
        PriceBook ritualMarketPart;
        string omenRefreshLeague;
        DateTime nextOmenRefreshUtc;
        static readonly string AutoPath = LocalFile("tracker-auto.txt");
        static readonly string BackgroundProfitPath = LocalFile("background-profit.txt");
        Action DeferredAction;
        Font scaledTotalFont;
        float scaledTotalPixels;
        static readonly string BindingsPath = LocalFile("slot-bindings.json");
        string lastReadingTemplate;
        IconMatcher catalogIcons;
        Rectangle stashTooltipCell;
        string stashTooltipTemplate;
        object stashTooltipMarket;
        DateTime retryStashTooltipUtc;
        int stashTooltipAttempts;
        ItemSnapshot lastStashTooltip;
        Bitmap lastStashTooltipHeader;
        Bitmap lastStashTooltipCell;
        global::Widgets.OverlayForm templatePreview;
        bool previewBusy;
        bool restoreWatchAfterPreview;
        global::Widgets.OverlayForm totalHud;
        string totalHudKey;
        string totalHudCaption;
        float totalHudContentWidth;
        Panel stashTotalsPage;
        Panel stashHourlyPage;
        HighlightPanel stashSectionStrip;
        Animator sectionAnimation;
        CrossfadeView sectionCanvas;
        bool sectionReady;
        bool sectionWasHourly;
        bool allowSectionMotionForTest;
        RadioButton stashTotalsTab;
        RadioButton stashHourlyTab;
        Action<int, float> SectionProgressAction;
        static readonly string TabletAutoPath = LocalFile("tablet-auto.txt");
        System.Windows.Forms.Timer tabletTimer;
        System.Windows.Forms.Timer tabletBadgeTimer;
        TabletReader tabletReader;
        TabletReader.TabletReading shownTablet;
        global::Widgets.OverlayForm tabletOverlay;
        global::Widgets.OverlayForm tabletGradeOverlay;
        Rectangle shownTabletBounds;
        IntPtr tabletWindow;
        DateTime? tabletFrameUnavailableSince;
        DateTime nextTabletScan;
        bool tabletReading;
        /// <summary>
        /// Incremented by every ResetTabletOverlays call, so the value changes whenever tablet
        /// overlays are cleared.
        /// </summary>
        int tabletGeneration;

        /// <summary>
        /// Combines the per-user local application data folder with a fixed app folder and the
        /// given file name; no file or folder is touched here.
        /// </summary>
        static string LocalFile(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHub", name);

        static IWindowCapture CreateDefaultState() => new global::Capture.WindowCapture();

        void InitializeGameCapture()
        {
            // The lambda forwards WindowFrameCapture's bool unchanged as the exclude argument and
            // returns ApplyCaptureAffinity's result; CaptureScreen is passed as a method group.
            gameCapture = new WindowFrameCapture(CreateDefaultState, allow => ApplyCaptureAffinity(allow), CaptureScreen, null);
        }

        /// <summary>
        /// Sets each live overlay window to WDA_EXCLUDEFROMCAPTURE (0x11) when exclude is true,
        /// otherwise to WDA_NONE (0). Any window Windows refuses is closed or reset instead of
        /// being left under the old policy. The result is true when every call succeeded, and also
        /// true when some failed but no overlay is still visible afterwards. For example, if only
        /// totalHud refuses, CloseTotalHud runs, and with nothing else visible the method still
        /// returns true.
        /// </summary>
        bool ApplyCaptureAffinity(bool exclude)
        {
            // Records which overlays were visible on entry, before any refusal closes them below;
            // the flush step uses this to decide whether visible windows need their new policy
            // composed.
            bool preview = templatePreview != null && templatePreview.Visible || totalHud != null && totalHud.Visible
                || expeditionOverlay != null && expeditionOverlay.Visible || expeditionRuneOverlay != null && expeditionRuneOverlay.Visible
                || atlasRumourOverlay != null && atlasRumourOverlay.Visible || TabletOverlayVisible;
            bool complete = true;
            // A failed affinity call closes the preview rather than leaving it capturable (or
            // hidden from capture) against the requested mode.
            if (templatePreview != null && !templatePreview.IsDisposed && !SetWindowDisplayAffinity(templatePreview.Handle, exclude ? (uint)0x11 : 0))
            {
                CloseTemplatePreview();
                complete = false;
            }
            if (totalHud != null && !totalHud.IsDisposed && !SetWindowDisplayAffinity(totalHud.Handle, exclude ? (uint)0x11 : 0))
            {
                CloseTotalHud();
                complete = false;
            }
            if (expeditionOverlay != null && !expeditionOverlay.IsDisposed && !SetWindowDisplayAffinity(expeditionOverlay.Handle, exclude ? (uint)0x11 : 0))
            {
                ResetExpeditionPresentation();
                complete = false;
            }
            if (expeditionRuneOverlay != null && !expeditionRuneOverlay.IsDisposed && !SetWindowDisplayAffinity(expeditionRuneOverlay.Handle, exclude ? (uint)0x11 : 0))
            {
                ResetExpeditionPresentation();
                complete = false;
            }
            if (atlasRumourOverlay != null && !atlasRumourOverlay.IsDisposed && !SetWindowDisplayAffinity(atlasRumourOverlay.Handle, exclude ? (uint)0x11 : 0))
            {
                DisposeAtlasRumourOverlay();
                complete = false;
            }
            // Tablet overlays follow the same refuse-and-remove rule, handled in
            // ValidateTabletOverlays.
            if (!ValidateTabletOverlays(exclude))
                complete = false;
            // Only when excluding while something was visible, DwmFlush waits for the next
            // composition pass. If it fails, by a negative HRESULT or a thrown exception, every
            // overlay is removed, because the exclusion may not have taken effect on screen yet.
            if (exclude && preview)
            {
                bool flushed;
                try { flushed = DwmFlush() >= 0; } catch { flushed = false; }
                if (!flushed)
                {
                    CloseTemplatePreview();
                    CloseTotalHud();
                    ResetExpeditionPresentation();
                    DisposeAtlasRumourOverlay();
                    ResetTabletOverlays();
                }
            }
            // Stores the requested mode even when some windows failed, since those windows have
            // been closed rather than left in the other mode.
            previewCaptureExcluded = exclude;
            return complete || !(expeditionOverlay != null && expeditionOverlay.Visible
                || expeditionRuneOverlay != null && expeditionRuneOverlay.Visible
                || atlasRumourOverlay != null && atlasRumourOverlay.Visible
                || templatePreview != null && templatePreview.Visible
                || totalHud != null && totalHud.Visible || TabletOverlayVisible);
        }

        /// <summary>
        /// Test mode skips the native call and reports success. Otherwise a window gets WDA_NONE
        /// when gameCapture captures directly, and WDA_EXCLUDEFROMCAPTURE when there is no
        /// gameCapture or it falls back to screen capture.
        /// </summary>
        bool ApplyWindowAffinity(IntPtr handle)
        {
            return testMode || SetWindowDisplayAffinity(handle, gameCapture != null && gameCapture.Direct ? 0u : 0x11u);
        }

        /// <summary>
        /// Builds two 8x8 overlay windows, applies the visible policy and then the excluded policy,
        /// and reads each affinity back after each step. It returns an UNVERIFIED message when
        /// Windows refuses a change or a read, and throws when a read-back value is wrong. The
        /// finally block closes both windows whatever the outcome.
        /// </summary>
        public string RunNativeAffinityTest()
        {
            // Both fields must be empty first, because the test overwrites them and closes them in
            // finally.
            if (templatePreview != null || totalHud != null) throw new System.InvalidOperationException("Test requires no existing guide");
            try
            {
                using (var image = new Bitmap(8, 8))
                {
                    templatePreview = new global::Widgets.OverlayForm(image, false);
                    totalHud = new global::Widgets.OverlayForm(image, false);
                    // Handles are taken now because ApplyCaptureAffinity can close an overlay on
                    // failure; the null checks after each Apply call detect that case.
                    IntPtr previewWindow = templatePreview.Handle, totalWindow = totalHud.Handle;
                    if (!ApplyCaptureAffinity(false) || templatePreview == null || totalHud == null)
                        return "UNVERIFIED native affinity: Windows refused mode change";
                    if (!GetWindowDisplayAffinity(previewWindow, out uint previewVisible)
                        || !GetWindowDisplayAffinity(totalWindow, out uint totalVisible))
                        return "UNVERIFIED native affinity: Windows refused affinity read";
                    if (previewVisible != 0 || totalVisible != 0) throw new System.Exception("Visible capture policy did not clear both affinities");
                    if (!ApplyCaptureAffinity(true) || templatePreview == null || totalHud == null)
                        return "UNVERIFIED native affinity: Windows refused fallback protection";
                    if (!GetWindowDisplayAffinity(previewWindow, out uint previewExcluded)
                        || !GetWindowDisplayAffinity(totalWindow, out uint totalExcluded))
                        return "UNVERIFIED native affinity: Windows refused affinity read";
                    if (previewExcluded != 0x11 || totalExcluded != 0x11) throw new System.Exception("Screen fallback did not exclude both overlays");
                    return "PASS: real native capture affinities: slot guide and total HUD are WDA_NONE in direct mode and WDA_EXCLUDEFROMCAPTURE for screen fallback";
                }
            }
            finally { CloseTemplatePreview(); CloseTotalHud(); }
        }

        /// <summary>
        /// Loads layout templates from a Templates folder beside the executable, then initialises
        /// services. The save-frame button is added only outside integrated mode, and the status
        /// line reports matcher.Count.
        /// </summary>
        void LoadTemplates()
        {
            matcher = new StashReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"));
            InitializeServices();
            if (!integrated)
                AddSaveFrameButton();
            watch.Text = "Автоматически: тайник 1 раз/с • вкладка 10 раз/с • количество 2 раза/с";
            overlayTotal.Font = new Font("Segoe UI", 10f);
            overlayTotal.Padding = new Padding(8);
            status.Text = "Загружено трафаретов: " + matcher.Count + ". Названия вкладок не используются.";
        }

        /// <summary>
        /// Runs one stash check against the foreground window. Anything other than an accepted
        /// match hides the overlay, and any exception also clears the watch checkbox and shows the
        /// error message in the status line.
        /// </summary>
        void ScanStashWindow()
        {
            try
            {
                IntPtr window = GetForegroundWindow();
                uint processId;
                GetWindowThreadProcessId(window, out processId);
                // Process.GetProcessById throws if the process has already exited; that exception
                // goes to the catch below like any other failure.
                string processName = Process.GetProcessById((int)processId).ProcessName;
                // Case-insensitive substring test on the process name, so any process whose name
                // contains the game's executable name qualifies.
                if (processName.IndexOf("PathOfExile", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    HideOverlay();
                    status.Text = "Ожидание активного окна PoE.";
                    return;
                }
                NativeRect client;
                System.Drawing.Point origin = System.Drawing.Point.Empty;
                if (!GetClientRect(window, out client) || !ClientToScreen(window, ref origin))
                    throw new Exception("Не удалось определить область игры.");
                // Client size placed at the client origin in screen coordinates; a 1920x1080
                // client whose origin maps to (100, 50) gives Rectangle(100, 50, 1920, 1080).
                var area = new Rectangle(origin, new Size(client.Right - client.Left, client.Bottom - client.Top));
                // A minimized or collapsed window yields a zero or negative size, which would give
                // an unusable capture area.
                if (area.Width <= 0 || area.Height <= 0)
                {
                    HideOverlay();
                    return;
                }
                // Closes the template preview before capturing the screen so that it cannot appear
                // in the captured pixels.
                CloseTemplatePreview();
                using (Bitmap frame = CaptureScreen(area))
                {
                    // The header check runs first, so ReadStash is skipped, and an empty
                    // LayoutMatch is used instead, whenever the stash header is not found.
                    LayoutMatch match = stashHeader.IsStashOpen(frame) ? matcher.ReadStash(frame, true) : new LayoutMatch();
                    status.Text = "Проверка тайника " + DateTime.Now.ToLongTimeString() + ": "
                        + (match.Accepted ? match.Name : "тайник не распознан") + " • сходство " + match.Score.ToString("P0");
                    if (!match.Accepted)
                    {
                        HideOverlay();
                        return;
                    }
                    matchedTemplate = match.Name;
                    overlay.FormBorderStyle = FormBorderStyle.None;
                    // HUD bounds come back relative to the client area and are offset by the
                    // client's screen origin before being applied to the form.
                    Rectangle bounds = LayoutScale.ComputeHudBounds(match.Area, area.Size);
                    bounds.Offset(origin);
                    overlay.MinimumSize = Size.Empty;
                    overlay.Bounds = bounds;
                    UpdateTotals();
                    // UpdateTotals writes overlayTotal.Text first, so this line must run after it
                    // to prefix the template name onto the fresh totals.
                    overlayTotal.Text = matchedTemplate + " • по введённым количествам\n" + overlayTotal.Text;
                    if (!overlay.Visible)
                        ShowOverlay();
                }
            }
            catch (Exception ex)
            {
                HideOverlay();
                watch.Checked = false;
                status.Text = "Проверка остановлена: " + ex.Message;
            }
        }

        /// <summary>
        /// Clears matchedTemplate together with hiding, so a later totals update cannot label the
        /// overlay with a stale layout name.
        /// </summary>
        void HideOverlay()
        {
            matchedTemplate = null;
            overlay.Hide();
        }

        /// <summary>
        /// Lets the user pick an image file and shows it through ShowTemplatePreview. Load or
        /// preview errors are shown in a message box, and the bitmap is disposed once the preview
        /// call returns.
        /// </summary>
        void CheckScreenshotFile()
        {
            using (var dialog = new OpenFileDialog { Title = "Проверить разметку на скриншоте", Filter = "Изображения|*.png;*.jpg;*.bmp" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    using (var image = new Bitmap(dialog.FileName))
                        ShowTemplatePreview(image);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Не удалось проверить скриншот");
                }
            }
        }

        /// <summary>
        /// Builds a 1920x1080 test frame by drawing the stash header image at (180, 20) and the
        /// named item image at (14, 121), both loaded from the executable's folder. A missing file
        /// throws. The caller owns the returned bitmap and must dispose it.
        /// </summary>
        System.Drawing.Bitmap ComposeStashImage(string name)
        {
            var layout = new System.Drawing.Bitmap(1920, 1080);
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            using (Graphics gr = Graphics.FromImage(layout))
            using (Bitmap header = new Bitmap(Path.Combine(directory, "stash-header.png")))
            using (Bitmap item = new Bitmap(Path.Combine(directory, name))) { gr.DrawImageUnscaled(header, 180, 20); gr.DrawImageUnscaled(item, 14, 121); }
            return layout;
        }

        /// <summary>
        /// Draws the characters of icon as white glyphs from DigitSamples.json into the quantity
        /// box of one cell. The box is scaled from reference coordinates using activeLayout.Area
        /// and referenceFrame.Size, so both must already be set. Glyphs start 2 px right of and 3
        /// px below the box's top-left corner, and each advances by its width plus 2. With two
        /// 5-px-wide glyphs, the first is drawn at area.Left+2 and the second at area.Left+9.
        /// </summary>
        void RenderDigitSamples(Bitmap image, string icon)
        {
            var samples = new JavaScriptSerializer().Deserialize<System.Collections.Generic.List<global::App.Vision.DigitReader.GlyphSample>>(System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DigitSamples.json")));
            var area = GemRecognizer.ScaleRectangle(new System.Drawing.Rectangle(259, 166, 54, 53), activeLayout.Area, referenceFrame.Size);
            using (var gr = Graphics.FromImage(image))
            {
                // Blacks out a fixed 23x15 block first, so glyphs are drawn on a uniform
                // background whatever the cell showed.
                gr.FillRectangle(Brushes.Black, area.Left, area.Top, 23, 15);
            }
            int x = area.Left + 2;
            foreach (char c in icon)
            {
                // Every character needs a sample whose digit starts with it. Otherwise First
                // throws InvalidOperationException.
                var digit = samples.First(p => p.digit[0] == c);
                // Bits is a row-major string of '0'/'1' of length Width*Height, and only '1' sets
                // a pixel. SetPixel throws if a glyph runs past the image edge.
                for (int y = 0; y < digit.Height; y++)
                    for (int dx = 0; dx < digit.Width; dx++)
                        if (digit.Bits[y * digit.Width + dx] == '1') image.SetPixel(x + dx, area.Top + 3 + y, Color.White);
                x += digit.Width + 2;
            }
        }

        public bool IntegratedTabletTracking { get { return tabletTracking; } }

        bool TabletOverlayVisible { get { return tabletOverlay != null && tabletOverlay.Visible || tabletGradeOverlay != null && tabletGradeOverlay.Visible; } }

        /// <summary>
        /// Both timers start at the idle interval and are not enabled here; SetTabletTracking
        /// enables the scan timer. Closing handlers are attached once, so this should run a single
        /// time per form.
        /// </summary>
        void CreateTabletTimers()
        {
            tabletTimer = new System.Windows.Forms.Timer { Interval = TabletIdleInterval };
            tabletBadgeTimer = new System.Windows.Forms.Timer { Interval = TabletIdleInterval };
            tabletTimer.Tick += OnTabletTick; tabletBadgeTimer.Tick += OnTabletBadgeTick;
            FormClosing += OnTabletClosing;
            FormClosed += DisposeTabletTimers;
        }

        /// <summary>
        /// Does nothing while the form is closing. Disabling stops the scan timer and removes any
        /// tablet overlays. Outside test mode the choice is saved as on/off, and a failed write
        /// shows a status message rather than throwing.
        /// </summary>
        public void SetTabletTracking(bool enabled)
        {
            if (closing) return;
            tabletTracking = enabled;
            if (tabletTimer != null) tabletTimer.Enabled = enabled;
            if (!enabled) ResetTabletOverlays();
            if (testMode) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TabletAutoPath));
                File.WriteAllText(TabletAutoPath, enabled ? "on" : "off");
            }
            catch { SetPriceStatus("SaveFailed", new object[0]); }
        }

        void UpdateGradeOverlay()
        {
            // With no tablet shown there is nothing to validate, so a scan runs instead, and the
            // interval switch at the end is skipped on that path.
            if (closing || !tabletTracking) return; if (shownTablet == null) { ScanTablet(); return; }
            using (Bitmap frame = CaptureGameFrame(out Rectangle bounds, TabletVisibleInterval))
            {
                // A shown tablet stays only while its pixels are still on screen in the same game window.
                if (frame == null || bounds != shownTabletBounds || !TabletReader.IsValidTablet(shownTablet, frame))
                    ResetTabletOverlays();
            }
            // Ticks at 33 ms while a tablet stays shown so it disappears quickly when it leaves
            // the screen, and drops back to 65 ms once it is reset.
            tabletTimer.Interval = shownTablet != null ? TabletVisibleInterval : TabletIdleInterval;
        }

        /// <summary>
        /// Same rule as ApplyCaptureAffinity: a tablet overlay whose affinity Windows refuses is removed.
        /// </summary>
        bool ValidateTabletOverlays(bool exclude)
        {
            // The first refusal resets both overlays and returns false, so the second window is
            // not attempted in that case.
            foreach (var overlay in new[] { tabletOverlay, tabletGradeOverlay })
                if (overlay != null && !overlay.IsDisposed && !SetWindowDisplayAffinity(overlay.Handle, exclude ? (uint)0x11 : 0))
                {
                    ResetTabletOverlays();
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Invalidates the current tablet display: it bumps the generation, forgets the shown
        /// tablet and its window bounds, stops the badge timer and disposes both overlay windows.
        /// With nothing shown, a call only increments the generation.
        /// </summary>
        void ResetTabletOverlays()
        {
            tabletGeneration++;
            shownTablet = null;
            shownTabletBounds = Rectangle.Empty;
            if (tabletBadgeTimer != null) tabletBadgeTimer.Stop();
            if (tabletOverlay != null) { tabletOverlay.Dispose(); tabletOverlay = null; }
            if (tabletGradeOverlay != null) { tabletGradeOverlay.Dispose(); tabletGradeOverlay = null; }
        }
    }
}
