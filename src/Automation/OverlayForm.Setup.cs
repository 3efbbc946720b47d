/*
 * Builds the stash-tracker window and holds the state this part of the partial class shares:
 * timers, price and image caches, the recent-scan history and the grid of currency rows. The
 * constructor lays out the main form, creates a separate always-on-top overlay, wires the buttons
 * and events, and then hands off to the market layout, template loading and, when integrated, the
 * integrated startup. UpdateTotals multiplies each row's count by its per-unit rate, sums the
 * results and writes the total to both the main form and the overlay. Stash scans arrive through
 * ApplyStashReadings, which routes them by tab name and refreshes slot totals and the template
 * preview. Loading or resetting prices cascades into the grid, the overlays and the preview.
 * RunSelfTest checks totals, overlay visibility, price reset and CompareImages.
 */
using System;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using App.Vision;
using Widgets;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        Timer expeditionTimer = new Timer { Interval = 150 };
        List<ExpeditionEntry> expeditionCache = new List<ExpeditionEntry>();
        RouteStoneTracker atlasHistory = new RouteStoneTracker();
        /// <summary>
        /// Each of these arrays has exactly three slots, and the jagged byte arrays start with null
        /// rows, so any index must stay below 3 and every row must be allocated before it is read.
        /// </summary>
        string[] atlasRumourIds = new string[3];
        byte[][] atlasRowPixels = new byte[3][];
        byte[][] atlasPendingPixels = new byte[3][];
        SectionScanner gemOverview = new SectionScanner();
        List<Rectangle> gemHoverCells = new List<Rectangle>();
        LinkedList<string> imageRecency = new LinkedList<string>();
        /// <summary>
        /// Maps each key to its node in imageRecency, so a list entry can be found and removed in
        /// constant time; a key added to or removed from one collection but not the other leaves
        /// the two out of step.
        /// </summary>
        Dictionary<string, LinkedListNode<string>> imageNodes = new Dictionary<string, LinkedListNode<string>>();
        Dictionary<string, DateTime> imageRetryAfter = new Dictionary<string, DateTime>();
        readonly HashSet<string> pinnedMarketImages = new HashSet<string>();
        HashSet<string> wantedImages = new HashSet<string>();
        RoundedComboBox marketGroup = new RoundedComboBox();
        ListBox categories = new ListBox();
        PlaceholderTextBox search = new PlaceholderTextBox();
        Dictionary<string, object> quantities = new Dictionary<string, object>();
        Dictionary<string, Image> images = new Dictionary<string, Image>();
        HashSet<string> pendingImages = new HashSet<string>();
        /// <summary>
        /// Starts with a count of 4, so at most four callers can hold the gate at once before
        /// further waits block.
        /// </summary>
        System.Threading.SemaphoreSlim imageGate = new System.Threading.SemaphoreSlim(4);
        Dictionary<string, Image> currencyIcons = new Dictionary<string, Image>();
        string ritualTooltipLanguage = "auto";
        System.Threading.CancellationTokenSource ritualCancellation = new System.Threading.CancellationTokenSource();
        List<ItemReading> ritualRetainedPrices = new List<ItemReading>();
        ToolTip categoryTip = new ToolTip();
        string categoryTipText = "";
        string priceStatusKey = "Loading";
        object[] priceStatusArgs = new object[0];
        Timer watcher1 = new Timer { Interval = 500 };
        Timer watcher2 = new Timer { Interval = 100 };
        Timer watcher3 = new Timer { Interval = 500 };
        TemplateTracker watchState = new TemplateTracker();
        Dictionary<string, int> uniqueHits = new Dictionary<string, int>();
        List<ItemReading> slotReadings = new List<ItemReading>();
        CountConfirmer countStabilizer = new CountConfirmer();
        PanelDetector stashSlots = new PanelDetector();
        List<ScanContext> recentStashReads = new List<ScanContext>();
        DataGridView grid = new DataGridView();
        Label status = new Label();
        Label total = new Label();
        CheckBox watch = new CheckBox();
        List<League> leagues = new List<League>();
        Label priceStatus = new Label();
        string valuation = "Adaptive";
        List<OverviewEntry> overviewEntries = new List<OverviewEntry>();
        Timer overviewClock = new Timer { Interval = 1000 };
        /// <summary>
        /// This is internal and assignable, so code in the same assembly can swap in a different
        /// clock in place of GetUtcNow.
        /// </summary>
        internal Func<DateTime> OverviewUtcNow = GetUtcNow;
        /// <summary>
        /// DateTime.MinValue is earlier than any real timestamp, so any comparison against a real
        /// time treats the last save as long past.
        /// </summary>
        DateTime overviewLastSave = DateTime.MinValue;
        /// <summary>
        /// The cast to int drops any fractional milliseconds from SnapshotCache.RefreshInterval.
        /// </summary>
        Timer integratedRefresh = new Timer { Interval = (int)SnapshotCache.RefreshInterval.TotalMilliseconds };
        SnapshotCache priceCache = new SnapshotCache(MarketCachePath);
        string savedIntegratedLeague = "Forbidden Rites";
        Dictionary<string, string> slotBindings = new Dictionary<string, string>();
        Dictionary<string, string> hoverTooltipBindings = new Dictionary<string, string>();
        Timer previewExpiry = new Timer();
        /// <summary>
        /// The int.MinValue coordinates lie far outside any screen position, so the starting value
        /// cannot be confused with a real pointer reading.
        /// </summary>
        Point tabletPointer = new Point(int.MinValue, int.MinValue);
        List<TabletReader.TabletReading> tabletScanCache = new List<TabletReader.TabletReading>();
        bool tabletTracking = true;

        /// <summary>
        /// Both flags are stored before any layout code runs, because the integrated flag later
        /// decides whether BuildLayout runs and which startup path the Shown handler takes.
        /// </summary>
        public OverlayForm(bool testMode = false, bool integrated = false)
        {
            this.integrated = integrated;
            this.testMode = testMode;
            Text = "PoE Hub Experimental — трекер тайника";
            BackColor = DarkBackground;
            ForeColor = Gold;
            Font = new Font("Segoe UI", 10f);
            Size = new Size(850, 660);
            MinimumSize = new Size(760, 580);
            StartPosition = FormStartPosition.CenterScreen;
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PoEHub.ico");
            // The icon is loaded only if the file sits next to the executable; otherwise the
            // default form icon stays.
            if (File.Exists(iconPath)) Icon = new Icon(iconPath);

            // Seven rows, filled in the order controls are added: title 40px, description 62px,
            // grid taking the remaining height, total 42px, the action buttons at row 4, the watch
            // checkbox at row 5 and the status label at row 6.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 7 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "ТРЕКЕР ТАЙНИКА  /  EXPERIMENTAL 0.31", Dock = DockStyle.Fill, Font = new Font("Georgia", 16f), ForeColor = Gold });
            layout.Controls.Add(new Label
            {
                Text = "Цены: poe.ninja. Автопроверка накладывает трафарет и читает числа в слотах.\nOCR экспериментальное: сомнительные числа — «?», для оценки нужна привязка к предмету.",
                Dock = DockStyle.Fill,
                ForeColor = Color.Khaki
            });

            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = DarkBackground;
            grid.BorderStyle = BorderStyle.None;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.AllowUserToAddRows = true;
            grid.DefaultCellStyle.BackColor = Color.FromArgb(35, 34, 29);
            grid.DefaultCellStyle.ForeColor = Gold;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(75, 64, 45);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(47, 44, 36);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Gold;
            grid.Columns.Add("currency", "Валюта");
            grid.Columns.Add("count", "Количество");
            grid.Columns.Add("rate", "Курс в Exalted");
            grid.Columns.Add("sum", "Стоимость");
            grid.Columns[3].ReadOnly = true;
            // Three default currency rows start with count 0 and no rate, so UpdateTotals shows
            // them as unpriced without flagging an error.
            grid.Rows.Add(new object[] { "Exalted Orb", 0, null, null });
            grid.Rows.Add(new object[] { "Divine Orb", 0, null, null });
            grid.Rows.Add(new object[] { "Chaos Orb", 0, null, null });
            grid.Columns[2].HeaderText = "Цена за 1 ед.";
            grid.CellFormatting += OnPriceCellFormatting;
            grid.Columns[3].HeaderText = "Стоимость (выбранная валюта)";
            grid.Columns[2].DefaultCellStyle.Format = "0.########";
            grid.Columns[2].ReadOnly = true;
            // With columns 0, 2 and 3 read-only, the count column is the only one a user can edit.
            grid.Columns[0].ReadOnly = true;
            // This turns off the add-row that was enabled earlier, so no blank new row appears at
            // the bottom; UpdateTotals still skips IsNewRow in case one exists.
            grid.AllowUserToAddRows = false;
            grid.CellEndEdit += HandleCellClick;
            grid.DataError += SuppressDataError;
            layout.Controls.Add(grid);

            total.Dock = DockStyle.Fill;
            total.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            layout.Controls.Add(total);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            actions.Controls.Add(CreateButton("Показать / скрыть окно", ToggleOverlay));
            actions.Controls.Add(CreateButton("Проверить скриншот", CheckScreenshotFile));
            layout.Controls.Add(actions, 0, 4);
            layout.Controls.Add(watch, 0, 5);
            // Buttons added after the panel is already placed in the layout still appear, and
            // their flow order follows the order of the Add calls.
            actions.Controls.Add(CreateButton("Найти и наложить (3 сек)", RunMarketScanAsync));
            previewExpiry.Tick += OnPreviewExpiryTick;
            actions.Controls.Add(CreateButton("Скрыть трафарет", RestoreWatchAfterPreview));
            actions.Controls.Add(CreateButton("Количества и привязка", ShowSlotBindingDialog));
            watch.Text = "Проверять экран каждые 10 секунд (только активная PoE)";
            watch.AutoSize = true;
            watch.CheckedChanged += HandleWatchToggled;

            status.Dock = DockStyle.Fill;
            status.Text = "Выберите лигу в настройках и укажите количество валюты.";
            layout.Controls.Add(status, 0, 6);

            // The overlay is a separate top-most window, hidden from the taskbar and placed
            // manually at (80,100); it reuses the main form's font.
            overlay = new NoActivateForm
            {
                Text = "PoE Hub — оценка валюты (тест)",
                BackColor = DarkBackground,
                ForeColor = Gold,
                TopMost = true,
                ShowInTaskbar = false,
                Size = new Size(360, 190),
                MinimumSize = new Size(300, 170),
                StartPosition = FormStartPosition.Manual,
                Location = new Point(80, 100),
                Font = this.Font
            };
            overlayTotal = new Label { Dock = DockStyle.Fill, Padding = new Padding(18), ForeColor = Gold, Font = new Font("Segoe UI", 13f) };
            overlay.Controls.Add(overlayTotal);
            overlay.VisibleChanged += ShowOverlayIfHidden;
            overlay.FormClosing += HideOnUserClose;
            // This has to run after overlayTotal is created, because UpdateTotals writes to it on
            // every path.
            UpdateTotals();

            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 84, Padding = new Padding(16, 4, 16, 4) };
            // The settings task is started but not awaited, so the click handler returns at once.
            settingsButton = CreateButton("Настройки: лига", () => _ = ShowSettingsAsync());
            refreshButton = CreateButton("Обновить цены", StateSync);
            Button openSite = CreateButton("Открыть цены на сайте", OpenMarketPage);
            footer.Controls.Add(settingsButton);
            footer.Controls.Add(refreshButton);
            footer.Controls.Add(openSite);
            priceStatus.AutoSize = true;
            priceStatus.MaximumSize = new Size(740, 0);
            priceStatus.Text = "Цены не загружены.";
            footer.SetFlowBreak(openSite, true);
            footer.Controls.Add(priceStatus);
            Controls.Add(footer);
            // Index 1 keeps the footer behind the fill-docked layout at index 0. WinForms docks
            // from the highest index down, so the footer takes its bottom strip before the layout
            // fills the rest.
            Controls.SetChildIndex(footer, 1);

            BuildMarketLayout(layout);
            LoadTemplates();
            if (integrated) BuildLayout(layout);
            // This replaces the title set at the start of the constructor and is the title the
            // window ends up with.
            Text = "PoE Hub Experimental 0.31";
            // The Shown handler is an async lambda, so integrated startup begins only after the
            // window is first displayed; otherwise CaptureReadiness runs synchronously.
            Shown += async (sender, e) => { if (integrated) await StartIntegratedAsync(); else CaptureReadiness(); };
            FormClosing += MarkClosing;
            FormClosed += DisposeResources;
        }

        /// <summary>
        /// The result is a HashSet, so a cell found more than once is counted once.
        /// </summary>
        HashSet<Rectangle> GetSlotCells(PixelBuffer pixels, LayoutMatch layout)
        {
            return stashSlots.FindBorderedItems(pixels, layout.Area, referenceFrame.Size, GetLayoutCells(layout.Name));
        }

        /// <summary>
        /// Bumps stashBindingRevision and drops both the confirmed read and the scan history, so no
        /// earlier scan survives a reset.
        /// </summary>
        void ResetStashReads()
        {
            stashBindingRevision++;
            confirmedStashRead = null;
            recentStashReads.Clear();
        }

        /// <summary>
        /// Keeps the newest scan first, with at most one entry per market. For example, with
        /// markets [A,B,C,D], inserting B gives [B,A,C,D]; inserting E then gives [E,B,A,C,D], and
        /// D is dropped to bring the count back to four.
        /// </summary>
        void InsertStashReading(LayoutMatch layout, ScanContext source)
        {
            // Scans without a tab strip are ignored and never enter the history.
            if (source.TabStrip == null) return;
            recentStashReads.RemoveAll(old => old.Market == source.Market);
            var remembered = new ScanContext
            {
                Template = source.Template,
                Area = source.Area,
                Pixels = source.Pixels,
                TabStrip = source.TabStrip,
                Market = source.Market,
                Readings = source.Readings.Select(CopyReading).ToList(),
                HasEverySlot = source.HasEverySlot
            };
            recentStashReads.Insert(0, remembered);
            if (recentStashReads.Count > 4) recentStashReads.RemoveAt(4);
        }

        void ApplyStashReadings(string tab, List<ItemReading> readings, List<GemScanner.GemBand> gemCandidates, DateTime read, bool complete,
            bool diagnosticsOnly, bool updateOverlays = true)
        {
            // The list is stored by reference, so the caller's list becomes the live slot
            // readings.
            slotReadings = readings;
            if (!diagnosticsOnly && ToolLog.Enabled)
            {
                int counted = readings.Count(HasPositiveCount);
                int unconfirmed = readings.Count(HasNoCount);
                ToolLog.LogThrottled("read.published", tab + ":" + counted + ":" + unconfirmed, 4000,
                    new object[] { "tab", tab, "slots", readings.Count, "counted", counted,
                    "unconfirmed", unconfirmed, "complete", complete });
            }
            // Routing is by tab name. Ritual rewards only record a successful read. Gem tabs with
            // candidates feed the gem overview. Everything else, including a gem tab with null
            // candidates, goes to ApplyOverviewData when updateOverlays is set.
            if (tab == "ritual-rewards")
            {
                RecordSuccessfulRitualRead();
            }
            else if (tab == "stash-gems" && gemCandidates != null)
            {
                // Diagnostic passes leave the stored hover cells untouched but still update the
                // gem overview.
                if (!diagnosticsOnly)
                    gemHoverCells = gemCandidates.SelectMany(GetGemCellRects).ToList();
                ApplyGemOverview(gemCandidates, read);
            }
            else if (updateOverlays)
                ApplyOverviewData(tab, readings, read, default(DateTime?), complete);
            // A diagnostics-only read repaints totals only when the overlay is hidden, or when the
            // price book or valuation currency differs from the one last presented; normal reads
            // of tracked layouts always repaint.
            if (IsLayoutTracked(tab) &&
                (!diagnosticsOnly || !overlay.Visible || !ReferenceEquals(presentedStashMarket, prices) ||
                 presentedStashCurrency != valuation))
            {
                presentedStashMarket = prices;
                presentedStashCurrency = valuation;
                UpdateSlotTotals();
                // The rendered bitmap is disposed as soon as ReplaceImage returns, so ReplaceImage must not
                // keep a reference to it.
                if (templatePreview != null) using (Bitmap current = RenderTemplatePreview()) templatePreview.ReplaceImage(current);
            }
        }

        /// <summary>
        /// Clears everything that depends on prices, including all grid rows and the three
        /// defaults, so UpdateTotals then takes its no-prices path and returns 0.
        /// </summary>
        void ResetPrices()
        {
            BumpExpeditionGeneration();
            ClearRitualOverlays();
            prices = null;
            ResetSignature();
            grid.Rows.Clear();
            UpdateTotals();
            RefreshTemplatePreview();
        }

        /// <summary>
        /// Rebuilds the item index from the new book first, then applies the price list and
        /// repaints the currency overlays, ritual readings and preview. The status shows the league
        /// and the load time formatted as HH:mm.
        /// </summary>
        void OnPricesLoaded(PriceBook loaded)
        {
            MarketData.RebuildItemIndex(loaded);
            ApplyPriceList(loaded);
            PaintCurrencyOverlays();
            ApplyRitualReadings();
            RefreshTemplatePreview();
            SetPriceStatus("Loaded", new object[] { loaded.League, loaded.Loaded.ToString("HH:mm") });
        }

        Button CreateButton(string text, Action action)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(35, 34, 29),
                ForeColor = Gold
            };
            // Sender and event args are dropped; the action runs on every click.
            button.Click += (sender, e) => action();
            return button;
        }

        /// <summary>
        /// Commas are turned into dots before parsing, so "1,5" gives 1.5 and "1,000" gives 1. A
        /// null value becomes an empty string and fails the parse. Negative numbers are rejected.
        /// </summary>
        static bool TryParseCount(object value, out decimal count)
        {
            return decimal.TryParse(Convert.ToString(value).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out count) && count >= 0m;
        }

        /// <summary>
        /// Returns 0 without touching the grid when there are no prices. Otherwise each row gets
        /// its own value or error text. For example, counts 100, 2 and 10 at rates 1, 50 and 2 give
        /// 100 + 100 + 20 = 220.
        /// </summary>
        decimal UpdateTotals()
        {
            decimal sum = 0m;
            bool hasErrors = false;
            if (prices == null)
            {
                total.Text = "Итого: нет актуальных цен";
                overlayTotal.Text = "ОЦЕНКА ВАЛЮТЫ\n\nЦены не загружены\n" + (league == null ? "Выберите лигу" : league.Name);
                return 0m;
            }
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                try
                {
                    decimal count;
                    decimal rate;
                    // Throwing here sends an unparsable count to the catch block, which marks the
                    // row as BadCount.
                    if (!TryParseCount(row.Cells[1].Value, out count)) throw new FormatException();
                    if (!TryParseCount(row.Cells[2].Value, out rate))
                    {
                        row.Cells[3].Value = StashText.Translate("NoPrice");
                        // A row with no price is flagged as an error only when its count is above
                        // zero, so an empty row stays clean.
                        row.ErrorText = count > 0m ? StashText.Translate("MissingPrice") : "";
                        hasErrors |= count > 0m;
                        continue;
                    }
                    decimal value = count * rate;
                    sum += value;
                    row.Cells[3].Value = MarketData.FormatPrice(value, prices, valuation);
                    row.ErrorText = "";
                }
                catch
                {
                    row.Cells[3].Value = StashText.Translate("NoPrice");
                    row.ErrorText = StashText.Translate("BadCount");
                    hasErrors = true;
                }
            }
            grid.InvalidateColumn(2);
            grid.InvalidateColumn(7);
            string formatted = MarketData.FormatPrice(sum, prices, valuation);
            total.Text = "Итого: " + formatted + (hasErrors ? " • проверьте строки с ошибкой" : "");
            overlayTotal.Text = "ОЦЕНКА ВАЛЮТЫ\n\n" + formatted + "\n" + prices.League + " • poe.ninja" + (hasErrors ? " • есть ошибки" : "");
            return sum;
        }

        /// <summary>
        /// Turns off the watch checkbox and hides both windows so neither covers the area being
        /// chosen. The main form is shown and activated again whether or not a selection was made.
        /// </summary>
        void ChooseSampleArea()
        {
            watch.Checked = false;
            overlay.Hide();
            Hide();
            using (RegionSelectForm selector = new RegionSelectForm())
            {
                if (selector.ShowDialog() == DialogResult.OK)
                {
                    sampleArea = selector.Selected;
                    // Processing pending messages first lets the screen repaint after the selector
                    // closes, before the area is captured.
                    Application.DoEvents();
                    // The old template bitmap is disposed before it is replaced.
                    if (template != null) template.Dispose();
                    template = CaptureScreen(sampleArea);
                    status.Text = "Образец выбран. Не меняйте разрешение и положение тайника. Включите проверку.";
                }
            }
            base.Show();
            Activate();
        }

        /// <summary>
        /// If copying from the screen fails, the new bitmap is disposed and the exception is passed
        /// on, so the caller never receives a half-filled bitmap.
        /// </summary>
        static Bitmap CaptureScreen(Rectangle area)
        {
            Bitmap captured = new Bitmap(area.Width, area.Height);
            try
            {
                using (Graphics graphics = Graphics.FromImage(captured))
                    graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                return captured;
            }
            catch
            {
                captured.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Samples every third pixel in each direction and sums the absolute R, G and B differences
        /// (alpha is ignored), then scales by 765 per sample. Identical images give 1 and fully
        /// opposite colours give 0; images of different sizes always give 0. A 20x20 pair yields
        /// 7x7 = 49 samples.
        /// </summary>
        public static double CompareImages(Bitmap first, Bitmap second)
        {
            if (first.Size != second.Size) return 0d;
            double difference = 0d;
            int samples = 0;
            for (int y = 0; y < first.Height; y += 3)
            {
                for (int x = 0; x < first.Width; x += 3)
                {
                    Color a = first.GetPixel(x, y);
                    Color b = second.GetPixel(x, y);
                    difference += Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
                    samples++;
                }
            }
            return 1d - difference / (samples * 765d);
        }

        void RestoreLayout()
        {
            ScanStashWindow();
        }

        void ShowOverlay()
        {
            overlay.Show();
        }

        /// <summary>
        /// Replaces prices with a test book and overwrites the first three grid rows, so it expects
        /// the three default rows to exist.
        /// </summary>
        public void RunSelfTest()
        {
            prices = new PriceBook { League = "Test" };
            grid.Rows[0].Cells[1].Value = 100;
            grid.Rows[0].Cells[2].Value = 1;
            grid.Rows[1].Cells[1].Value = 2;
            grid.Rows[1].Cells[2].Value = 50;
            grid.Rows[2].Cells[1].Value = 10;
            grid.Rows[2].Cells[2].Value = 2;
            if (UpdateTotals() != 220m) throw new Exception("Total");
            grid.Rows[0].Cells[1].Value = "bad";
            // An unparsable count on row 0 drops its 100, leaving 100 + 20 = 120.
            if (UpdateTotals() != 120m) throw new Exception("Invalid");
            overlay.Show();
            Application.DoEvents();
            if (!overlay.Visible) throw new Exception("Show");
            overlay.Hide();
            ResetPrices();
            // After ResetPrices, prices is null and UpdateTotals must return 0.
            if (UpdateTotals() != 0m || prices != null) throw new Exception("Stale prices");
            using (Bitmap blank = new Bitmap(20, 20))
            using (Bitmap other = new Bitmap(20, 20))
            {
                if (CompareImages(blank, other) != 1d) throw new Exception("Match");
                using (Graphics graphics = Graphics.FromImage(other))
                    graphics.Clear(Color.White);
                // A new Bitmap starts fully transparent black, so every sample differs from white
                // by 765 and the score is 0.
                if (CompareImages(blank, other) > 0.1) throw new Exception("Mismatch");
            }
        }
    }
}
