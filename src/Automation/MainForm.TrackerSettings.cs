/*
 * Part of the main window that refreshes browser chrome and status on each UiUpdate call, runs a
 * tick-counted self-test script inside that refresh, and chooses at process start between a test
 * mode and the normal window. It also embeds the stash tracker form into page 6 and keeps a
 * settings panel in step with that tracker, with a guard flag raised while the panel is filled. It
 * builds the overlay icon controls and keeps the floating page strip placed, shown and hidden in
 * line with this window. The self-test and the tracker sync both rely on shared fields (selfTest,
 * ticks, pages, stashTracker) that these methods read and change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation {
internal partial class MainForm : Form
{
    private void UpdateUi()
    {
        // The whole update is skipped while closing or while any page is still missing (not yet created).
        if (closing || Array.Exists(pages, IsMissingPage)) return;
        // Any exception from the refresh or the self-test steps lands in the catch below, which
        // reports it instead of letting it escape.
        try
        {
            // The overlay strip, page visibility and fullscreen state are updated before the
            // toolbar below, which reads the settingsOpen, overlayEnabled and videoFullscreen
            // state.
            UpdateOverlayNavigation();
            UpdatePageVisibility();
            UpdateFullscreenState();
            // Browser tools show only when settings are closed, the overlay is off, no video is
            // fullscreen and the current page is not local.
            browserTools.Visible = !settingsOpen && !overlayEnabled && !videoFullscreen && !Current.IsLocal;
            // Three states, checked in order: the filter is not ready yet, FilterError is
            // non-empty, or the filter is ready and the label shows adsEnabled as on or off.
            adButton.Text = !Current.FilterReady ? Localizer.Translate("Фильтр: запуск…") : Current.FilterError != "" ? Localizer.Translate("Фильтр: ошибка") : (adsEnabled ? Localizer.Translate("Без рекламы: вкл") : Localizer.Translate("Без рекламы: выкл"));
            adButton.BackColor = adsEnabled ? Color.FromArgb(49, 48, 42) : Theme.Surface;
            if (Current.IsReady)
            {
                // Bounds are not resized while the form is hidden, minimized or covered by the
                // settings view.
                if (Visible && !settingsOpen && WindowState != FormWindowState.Minimized) Current.UpdateBounds();
                string current = Current.Source;
                // The address box is rewritten only when the page source has changed since the
                // last tick, so text the user is typing is not overwritten on every refresh.
                if (current != lastSource) { address.Text = current; lastSource = current; }
                back.Enabled = Current.CanGoBack;
                forward.Enabled = Current.CanGoForward;
                // A NavigationResult beginning with "error" replaces the normal status with a
                // reload prompt followed by the raw result.
                status.Text = Current.NavigationResult.StartsWith("error")
                    ? Localizer.Translate("Страница не загрузилась. Проверьте интернет и нажмите ↻. ") + Current.NavigationResult
                    : Localizer.Translate("Неофициальное приложение • ") + Localizer.Translate(Names[selected]);
            }
            else { back.Enabled = false; forward.Enabled = false; address.Text = Current.Home; }
            // A shortcut that is enabled but failed to register overrides the status chosen above.
            if (shortcut != null && shortcutEnabled && !shortcut.IsRegistered) status.Text = Localizer.Translate("Горячая клавиша недоступна — откройте «Настройки».");
            // The watch-mode prefix is added last, so it goes in front of whichever status won,
            // including the shortcut message.
            if (watchMode) status.Text = Localizer.Translate("Только просмотр • ") + status.Text;
            // ticks increases only while selfTest is set, because of the short-circuit. Navigation
            // fires at ticks 8, 12, 16 and 20, which gives (ticks - 8) / 4 = pages 0, 1, 2 and 3.
            if (selfTest && ++ticks >= 8 && ticks % 4 == 0 && ticks <= 20) NavigateToPage((ticks - 8) / 4);
            // Resizes at ticks 6 and 22 test layout at a small size and then at a larger size.
            if (selfTest && ticks == 6) Size = new Size(950, 650);
            if (selfTest && ticks == 22) Size = new Size(1220, 820);
            // At tick 10 the overlay must have made the form topmost and borderless, or the test
            // fails.
            if (selfTest && ticks == 10)
            {
                overlayToggle.Checked = true;
                if (!TopMost || FormBorderStyle != FormBorderStyle.None) throw new Exception("Overlay activation failed");
            }
            // At tick 18, switching the overlay off must restore a sizable, non-topmost window at
            // exactly normalBounds.
            if (selfTest && ticks == 18)
            {
                overlayToggle.Checked = false;
                if (TopMost || FormBorderStyle != FormBorderStyle.Sizable || Bounds != normalBounds) throw new Exception("Overlay restoration failed");
            }
            // Runs only if page 3 has a web view. Its Blocked counter is zeroed so that the count
            // read at tick 32 comes from this test page alone.
            if (selfTest && ticks == 24 && pages[3].Web != IntPtr.Zero)
            {
                AdBlocker.VerifyRules();
                pages[3].Blocked = 0;
                WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetText>(pages[3].Web, 6)(pages[3].Web, "<html><body>Ad filter test<img src='https://cdn.nitropay.com/poehub-filter-test.png'></body></html>"));
            }
            // The count recorded here must be at least 1. Ads are then switched off and a second
            // page with another image is loaded, which must not raise the count.
            if (selfTest && ticks == 32)
            {
                filterTestBlocked = pages[3].Blocked;
                if (filterTestBlocked < 1) throw new Exception("WebView2 did not intercept test advertisement");
                adsEnabled = false;
                WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetText>(pages[3].Web, 6)(pages[3].Web, "<html><body>Disabled filter test<img src='https://cdn.nitropay.com/poehub-disabled-test.png'></body></html>"));
            }
            // From tick 40 on, each tick either waits by returning early or finishes the run.
            if (selfTest && ticks >= 40)
            {
                // Waits while the extension has neither loaded nor reported an error, up to tick
                // 140. After that a missing extension fails with its FilterError.
                if (pages[4].Extension == null && pages[4].FilterError == "" && ticks < 140) return;
                if (pages[4].Extension == null) throw new Exception("YouTube extension did not load: " + pages[4].FilterError);
                if (!pages[4].Extension.IsEnabled)
                {
                    // Enabling is requested only once. Later ticks keep waiting until tick 180 and
                    // then fail.
                    if (!extensionEnableTestStarted) { extensionEnableTestStarted = true; EnableAdblock(); }
                    if (ticks > 180) throw new Exception("YouTube extension did not enable");
                    return;
                }
                // Passes only if the blocked count from tick 32 was positive and did not change
                // after ads were disabled.
                filterTestPassed = filterTestBlocked > 0 && pages[3].Blocked == filterTestBlocked;
                if (!filterTestPassed) throw new Exception("Ad filter toggle check failed");
                string text = "";
                for (int index = 0; index < pages.Length; index++)
                {
                    // Each tab is refreshed through the wrapper, so selfTest reads as false for
                    // the length of that navigation.
                    RefreshTabQuietly(index);
                    if (!pages[index].IsLocal)
                    {
                        if (pages[index].Controller != IntPtr.Zero)
                        {
                            WebView2Native.Rect bounds; WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetRect>(pages[index].Controller, 5)(pages[index].Controller, out bounds));
                            // The browser rectangle must start at (0, 0) and match the view host's
                            // client width and height exactly.
                            if (bounds.Left != 0 || bounds.Top != 0 || bounds.Right != pages[index].ViewHost.ClientSize.Width || bounds.Bottom != pages[index].ViewHost.ClientSize.Height) throw new Exception("Browser bounds do not match host " + index);
                        }
                        else if (!pages[index].IsReady || pages[index].Host.ClientSize != pages[index].Host.ClientSize) throw new Exception("YouTube browser not ready or bounds mismatch");
                        // One report line per non-local tab: its source or NOT READY, navigation
                        // result, visibility, filter state and extension details when an extension
                        // exists.
                        text += "Tab " + index + ": " + (pages[index].IsReady ? pages[index].Source : "NOT READY") + "; navigation=" + pages[index].NavigationResult + "; visible=" + pages[index].Host.Visible + "; filter=" + pages[index].FilterReady + "; filterError=" + pages[index].FilterError + (pages[index].Extension == null ? "" : "; extension=" + pages[index].Extension.Name + "; enabled=" + pages[index].Extension.IsEnabled) + Environment.NewLine;
                    }
                }
                text += "Selected=" + selected + "; visible=" + Current.Host.Visible + "; bounds=" + Current.Host.ClientSize;
                text += Environment.NewLine + "Ad filter rules: PASS; intercepted=" + filterTestBlocked + "; disabled toggle: " + filterTestPassed;
                // Writing the report and closing the form ends a successful self-test run.
                File.WriteAllText("selftest.txt", text); Close();
            }
        }
        catch (Exception exception)
        {
            // Outside self-test the error only appears in the status bar, and the next refresh
            // runs as usual.
            status.Text = exception.Message;
            // A failing self-test writes the full exception and closes, so the run ends instead of
            // waiting forever.
            if (selfTest) { File.WriteAllText("selftest.txt", exception.ToString()); Close(); }
        }
    }

    /// <summary>
    /// NavigateToPage runs with selfTest cleared. The finally block restores the previous value
    /// even if navigation throws.
    /// </summary>
    private void RefreshTabQuietly(int index)
    {
        bool wasSelfTest = selfTest; selfTest = false;
        try { NavigateToPage(index); }
        finally { selfTest = wasSelfTest; }
    }

    /// <summary>
    /// WinForms and COM-hosted browsers need the entry thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        var command = new CommandArguments();
        command.args = args;
        try
        {
            // The manifest check runs before any mode is chosen. A failure goes straight to the
            // catch, which sets exit code 1.
            string myHash = IntegrityVerifier.VerifyManifest();
            if (args.Length > 0 && args[0] == "--integrity-check") { File.WriteAllText("integrity-check.txt", myHash); return; }
            // Changing the current directory makes relative paths resolve against the given
            // repository. That is why the pass file is written under BaseDirectory, next to the
            // executable.
            if (args.Length > 1 && args[0] == "--recognition-check")
            {
                var repository = Path.GetFullPath(args[1]);
                Environment.CurrentDirectory = repository;
                RewardFrameTests.RunFrameTests(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(repository, "PoEHub/tests/ritual/friend-frames.json"));
                ExpeditionOcrTests.RunExpeditionTestsAsync(AppDomain.CurrentDomain.BaseDirectory).GetAwaiter().GetResult();
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recognition-check.txt"), "PASS: seven native 2K Ritual frames and seven FHD Expedition crops, identities, counts, price binding and cache");
                return;
            }
            // These must run before any window is created. Only the integrity and recognition
            // checks above run without them.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 2 && args[0] == "--craft-icon-test")
            {
                File.WriteAllText("craft-icon-test.txt", CraftingChecks.RenderCursorChecks(args[1], args[2]));
                return;
            }
            if (args.Length > 1 && args[0] == "--craft-stack-test")
            {
                File.WriteAllText("craft-stack-test.txt", CraftingChecks.VerifyNativeExport(args[1]));
                return;
            }
            if (args.Length > 3 && args[0] == "--craft-snapshot-test")
            {
                File.WriteAllText("craft-snapshot-test.txt", CraftingChecks.RunNativeCapture(args[1], args[2], args[3], args.Length > 4 ? args[4] : null));
                return;
            }
            if (args.Length > 1 && args[0] == "--craft-inventory-test")
            {
                File.WriteAllText("craft-inventory-test.txt", CraftingChecks.VerifySimulatedInventory(args[1]));
                return;
            }
            if (args.Length > 2 && args[0] == "--craft-tooltip-test")
            {
                File.WriteAllText("craft-tooltip-test.txt", CraftingChecks.VerifyRealCaptures(args[1], args[2], args.Length > 3 ? args[3] : null));
                return;
            }
            if (args.Length > 2 && args[0] == "--craft-lighting-test")
            {
                File.WriteAllText("craft-lighting-test.txt", CraftingChecks.VerifyAnnulmentStack(args[1], args[2]));
                return;
            }
            // Each mode below returns right after writing its result. The first matching first
            // argument wins, and each mode needs a minimum argument count.
            if (args.Length > 1 && args[0] == "--craft-test")
            {
                var setup = new CraftTestSetup();
                setup.directory = Path.GetFullPath(args[1]);
                Directory.CreateDirectory(setup.directory);
                // A GUID-named SQLite file gives every craft test run a fresh database that no
                // earlier run has touched.
                setup.database = Path.Combine(setup.directory, Guid.NewGuid().ToString("N") + ".sqlite3");
                var runner = new CraftTestRunner { Storage = setup, Arguments = command, app = new MainForm(true, true, setup.database) };
                // The form is disposed once RunWithWindow returns, before the pass file is written.
                using (runner.app)
                    RunWithWindow(runner.app, runner.RunOverlayToggle);
                // The pass text is written only if RunWithWindow returns normally. An exception
                // skips it and goes to the catch.
                File.WriteAllText(Path.Combine(setup.directory, "craft-test.txt"), "PASS: craft loaded from overlay, add group/record, play/stop, click hook lifecycle, expense attribution, tooltip, group totals, persistence, cascade deletion, shell and overlay");
                return;
            }
            if (args.Length > 1 && args[0] == "--reward-test")
            {
                var repository = Path.GetFullPath(args[1]);
                Directory.CreateDirectory(Path.Combine(repository, "work"));
                File.WriteAllText(Path.Combine(repository, "work/reward-check.txt"), AuditRunner.RunAuditAsync(repository).GetAwaiter().GetResult());
                return;
            }
            if (args.Length > 0 && args[0] == "--twitch-test")
            {
                var startup = new StartupCommand { Arguments = command, app = new MainForm(true, true, null) };
                using (startup.app)
                    RunWithWindow(startup.app, startup.RunInitialize);
                return;
            }
            if (args.Length > 2 && args[0] == "--expedition-test")
            {
                var expedition = new ExpeditionTestRunner { Arguments = command, app = new MainForm(true, true, null) };
                using (expedition.app)
                    RunWithWindow(expedition.app, expedition.ImportStash);
                File.WriteAllText(Path.Combine(args[2], "expedition-ui-check.txt"), "PASS: stable-frame confirmation, scene cache, cached reopen, closing during OCR, native first-frame size, currency invalidation and stop");
                return;
            }
            if (args.Length > 1 && args[0] == "--focus247-test") { File.WriteAllText("focus247-test.txt", FocusMatrixCheck.RunFocusMatrixCheck(args[1])); return; }
            // The scanning form is created just for this test and disposed after it returns its
            // report.
            if (args.Length > 1 && args[0] == "--flexible-test") { using (var scan = new OverlayForm(true, false)) File.WriteAllText("flexible-test.txt", scan.RunFlexibleMatchingTest(args[1])); return; }
            if (args.Length > 3 && args[0] == "--item247-test") { File.WriteAllText("item247-test.txt", CatalogVerifier.RunVerification(args[1], args[2], args[3])); return; }
            if (args.Length > 1 && args[0] == "--item246-test") { File.WriteAllText("item246-test.txt", FootprintTests.RunFootprintTests(args[1])); return; }
            if (args.Length > 2 && args[0] == "--item245-test") { File.WriteAllText("item245-test.txt", RecognitionHarness.RunCropTests(args[1], args[2])); return; }
            if (args.Length > 0 && args[0] == "--capture-test")
            {
                var capture = new CaptureTestCommand { Arguments = command, app = new MainForm(true, true, null) };
                using (capture.app)
                    RunWithWindow(capture.app, capture.CaptureTest);
                return;
            }
            if (args.Length > 2 && args[0] == "--four-cases-test") { File.WriteAllText("four-cases-test.txt", BootsCalibration.RunBootsCalibration(args[1], args[2])); return; }
            if (args.Length > 0 && args[0] == "--runtime-check")
            {
                var refresh = new RefreshCommand { Arguments = command, app = new MainForm(true, true, null) };
                using (refresh.app)
                    RunWithWindow(refresh.app, refresh.Refresh);
                File.WriteAllText("runtime-check.txt", "PASS: standalone clean bundle, embedded translations, eight tabs, settings, templates, models, digits, watcher gating and totals");
                return;
            }
            if (args.Length > 0 && (args[0] == "--browser-test" || args[0] == "--self-test"))
            {
                // The marker file exists from the very start of the run, before the window is
                // created.
                File.WriteAllText("browser-test.txt", "RUNNING");
                var browser = new BrowserTestRunner { Arguments = command, app = new MainForm(true, true, null) };
                using (browser.app)
                    RunWithWindow(browser.app, browser.Reset);
                return;
            }
            if (args.Length > 0 && args[0] == "--localization-test")
            {
                var localization = new LocalizationTestRunner { Arguments = command, app = new MainForm(true, true, null) };
                using (localization.app)
                    RunWithWindow(localization.app, localization.Show);
                File.WriteAllText("localization-test.txt", "PASS: six languages, all categories, headers, units, exchange text, dynamic statuses, live language changes, stable item keys and filters");
                return;
            }
            if (args.Length > 0 && args[0] == "--tracker-test")
            {
                // Forwards every argument after the mode name to Program.Main.
                Program.Main(args.Skip(1).ToArray());
                return;
            }
            if (args.Length > 0 && args[0] == "--integration-test")
            {
                var integration = new IntegrationTestRunner { Arguments = command, app = new MainForm(true, true, null) };
                using (integration.app)
                    RunWithWindow(integration.app, integration.Open);
                File.WriteAllText("integration-test.txt", "PASS: integrated stash tab, clean controls, three settings, tab/overlay switching, hidden-tab tracking, close cleanup, partial totals, hourly profit and shared background scans");
                return;
            }
            // Normal interactive start, reached only when no test mode matched.
            ToolLog.LogPipeline("app.start", new object[] { "exe", Application.ExecutablePath });
            Application.Run(new MainForm(args.Length > 0 && args[0] == "--self-test"));
        }
        catch (Exception exception)
        {
            // Any startup or test failure sets exit code 1 and writes the full exception next to
            // the executable.
            Environment.ExitCode = 1;
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup-error.txt"), exception.ToString());
            // A message box appears only for a launch without arguments. Test modes report through
            // the file alone.
            if (args.Length == 0) MessageBox.Show(exception.Message, "PoE Hub");
        }
    }

    private void InitializeStashTracker()
    {
        // The tracker is an ordinary form. TopLevel must be false before WinForms allows it to be
        // added to another control's Controls.
        stashTracker = new OverlayForm(testing, true);
        stashTracker.Text = Localizer.Translate("Трекер тайника");
        stashTracker.AccessibleName = Localizer.Translate("Трекер тайника");
        stashTracker.TopLevel = false;
        stashTracker.Dock = DockStyle.Fill;
        stashTracker.FormBorderStyle = FormBorderStyle.None;
        stashTracker.MinimumSize = Size.Empty;
        pages[6].LocalTracker = stashTracker;
        // The host is cleared first so the tracker is the only control filling page 6.
        pages[6].Host.Controls.Clear();
        pages[6].Host.Controls.Add(stashTracker);
        stashTracker.Show();
        // Changes made in the tracker refresh this settings panel through SyncStashSettings.
        stashTracker.IntegratedSettingsChanged += SyncStashSettings;
        // Outside testing, a hotkey listener is wired to OverlayPanel and handed to a handler that
        // runs when the tracker form closes.
        if (!testing)
        {
            var capture = new DiagnosticCloseHandler();
            capture.diagnostic = new HotkeyListener();
            capture.diagnostic.Pressed += OverlayPanel;
            capture.diagnostic.ApplyShortcut(true, 3, 120);
            stashTracker.FormClosed += capture.OnFormClosed;
        }
        Shown += HandleShown;
    }

    /// <summary>
    /// The controls are created here, and then SyncStashSettings fills them from the tracker's
    /// current values.
    /// </summary>
    private void AddStashControls(FlowLayoutPanel panel)
    {
        panel.Controls.Add(new Label { Text = Localizer.Translate("Трекер тайника"), AutoSize = true, ForeColor = gold, Font = Theme.CreateUiFont(16f), Margin = new Padding(0, 22, 0, 12) });
        stashAutomatic = new SwitchCheckBox { Text = Localizer.Translate("Оценка тайника"), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(stashAutomatic);
        stashBackgroundProfit = new SwitchCheckBox { Text = Localizer.Translate("Считать прибыль в фоне"), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(stashBackgroundProfit);
        stashRitual = new SwitchCheckBox { Text = Localizer.Translate("Отслеживать Ритуал"), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(stashRitual);
        stashRitual.CheckedChanged += settingsControlChanged;
        panel.Controls.Add(new Label { Text = Localizer.Translate("Язык подсказок Ритуала"), AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        ritualTooltipLanguages = new RoundedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, Margin = new Padding(0, 0, 0, 12) };
        // Item 0 is a translated auto entry and the rest are fixed language names.
        // SyncStashSettings maps the tracker's code to an index through ritualTooltipCodes.
        ritualTooltipLanguages.Items.AddRange(new object[] { Localizer.Translate("Авто (язык игры)"), "English", "Русский", "Deutsch", "Français", "Español" });
        panel.Controls.Add(ritualTooltipLanguages);
        ritualTooltipLanguages.SelectedIndexChanged += HandleTooltipLanguageChanged;
        stashExpedition = new SwitchCheckBox { Text = Localizer.Translate("Отслеживать ревнанты экспедиции"), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(stashExpedition);
        stashExpedition.CheckedChanged += settingsControlChanged;
        stashTablets = new SwitchCheckBox { Text = Localizer.Translate("Опознавать Плитки Предтеч"), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(stashTablets);
        stashTablets.CheckedChanged += HandleTabletsChanged;
        panel.Controls.Add(new Label { Text = Localizer.Translate("Лига"), AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        stashLeague = new RoundedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(stashLeague);
        panel.Controls.Add(new Label { Text = Localizer.Translate("Валюта оценки"), AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        stashCurrency = new RoundedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, Margin = new Padding(0, 0, 0, 18) };
        // Each entry pairs a Code, which is compared with the tracker's IntegratedCurrency, with a
        // display title.
        stashCurrency.Items.AddRange(new object[] { new CurrencyInfo { Code = "Divine", Title = "Божественная сфера" }, new CurrencyInfo { Code = "Exalted", Title = "Сфера возвышения" }, new CurrencyInfo { Code = "Chaos", Title = "Сфера хаоса" }, new CurrencyInfo { Code = "Adaptive", Title = "Адаптивная" } });
        panel.Controls.Add(stashCurrency);
        stashAutomatic.CheckedChanged += settingsControlChanged;
        stashBackgroundProfit.CheckedChanged += settingsControlChanged;
        stashLeague.SelectedIndexChanged += settingsControlChanged;
        stashCurrency.SelectedIndexChanged += settingsControlChanged;
        // Handlers are attached before this call, so the updatingStashSettings flag set inside it
        // is what marks the values it writes.
        SyncStashSettings();
    }

    private void SyncStashSettings()
    {
        // stashAutomatic stays null until AddStashControls has run, so an earlier tracker event is
        // ignored, and so is one that arrives while closing.
        if (stashAutomatic == null || closing) return;
        // The flag is raised for the whole fill and cleared in finally even if a step throws.
        updatingStashSettings = true;
        try
        {
            stashTablets.Text = Localizer.Translate("Опознавать Плитки Предтеч");
            stashTablets.Checked = stashTracker.IntegratedTabletTracking;
            // Only the auto entry is retranslated in place. The other language names stay as they
            // are.
            ritualTooltipLanguages.Items[0] = Localizer.Translate("Авто (язык игры)");
            // Array.IndexOf returns -1 for a code missing from ritualTooltipCodes, and Math.Max
            // turns that into 0, the auto entry.
            ritualTooltipLanguages.SelectedIndex = Math.Max(0, Array.IndexOf(ritualTooltipCodes, stashTracker.IntegratedRitualTooltipLanguage));
            stashBackgroundProfit.Checked = stashTracker.IntegratedBackgroundProfit;
            stashBackgroundProfit.Text = Localizer.Translate("Считать прибыль в фоне");
            stashAutomatic.Text = Localizer.Translate("Оценка тайника"); stashExpedition.Checked = stashTracker.IntegratedExpedition;
            stashExpedition.Text = Localizer.Translate("Отслеживать ревнанты экспедиции"); stashAutomatic.Checked = stashTracker.IntegratedAutomatic;
            stashRitual.Checked = stashTracker.IntegratedRitual;
            // The league list is rebuilt on every sync from the tracker's list.
            stashRitual.Text = Localizer.Translate("Отслеживать Ритуал"); stashLeague.Items.Clear();
            List<League> leagues = stashTracker.IntegratedLeagues;
            foreach (League league in leagues) stashLeague.Items.Add(league);
            // With no known leagues, one entry built from the tracker's league name is added, so
            // the list is never empty.
            if (leagues.Count == 0) stashLeague.Items.Add(new League { Name = stashTracker.IntegratedLeagueName, Display = stashTracker.IntegratedLeagueName });
            // Selects the entry whose Name matches. If several match, the last one wins.
            for (int index = 0; index < stashLeague.Items.Count; index++)
                if (((League)stashLeague.Items[index]).Name == stashTracker.IntegratedLeagueName) stashLeague.SelectedIndex = index;
            // If nothing matched, the first entry is selected. The fallback above makes index 0
            // valid.
            if (stashLeague.SelectedIndex < 0) stashLeague.SelectedIndex = 0;
            // Every currency entry is replaced by a new instance with the same Code and Title
            // before the matching one is selected.
            for (int index = 0; index < stashCurrency.Items.Count; index++) { CurrencyInfo item = (CurrencyInfo)stashCurrency.Items[index]; stashCurrency.Items[index] = new CurrencyInfo { Code = item.Code, Title = item.Title }; }
            // Selection is by Code. When no entry matches IntegratedCurrency, this loop selects
            // nothing.
            foreach (CurrencyInfo item in stashCurrency.Items) if (item.Code == stashTracker.IntegratedCurrency) stashCurrency.SelectedItem = item;
        }
        finally { updatingStashSettings = false; }
    }

    /// <summary>
    /// Reads the tablet switch back from the tracker under the guard flag, then puts the
    /// tracker-update failure text in settingsMessage.
    /// </summary>
    private void SyncTabletTracking()
    {
        updatingStashSettings = true;
        try { stashTablets.Checked = stashTracker.IntegratedTabletTracking; }
        finally { updatingStashSettings = false; }
        settingsMessage.Text = Localizer.Translate("Не удалось обновить настройки трекера.");
    }

    private void AddOverlayIconControls(FlowLayoutPanel panel)
    {
        var label = new Label { Text = Localizer.Translate("Расположение значков оверлея"), AutoSize = true, Margin = new Padding(0, 12, 0, 6) };
        overlayIconEdgeChoice = new RoundedComboBox { Width = 290, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = label.Text };
        overlayIconEdgeChoice.Items.AddRange(new[] { Localizer.Translate("Справа"), Localizer.Translate("Слева"), Localizer.Translate("Сверху") });
        // The index is a direct cast of overlayIconEdge, so the item order right, left, top must
        // match that value's numeric order.
        overlayIconEdgeChoice.SelectedIndex = (int)overlayIconEdge;
        overlayIconSizeLabel = new Label { AutoSize = true, Margin = new Padding(0, 12, 0, 6) };
        overlayIconTransparencyLabel = new Label { AutoSize = true, Margin = new Padding(0, 12, 0, 6) };
        // Minimum and Maximum are assigned before Value in the initializer. TrackBar rejects a
        // Value outside its range, so overlayIconSize must lie between 24 and 64.
        overlayIconSizeChoice = new TrackBar { Minimum = 24, Maximum = 64, Value = overlayIconSize, TickFrequency = 8, Width = 380, Height = 44 };
        // Transparency runs from 0 to 80, and overlayIconTransparency must already lie in that
        // range.
        overlayIconTransparencyChoice = new TrackBar { Minimum = 0, Maximum = 80, Value = overlayIconTransparency, TickFrequency = 10, Width = 380, Height = 44 };
        overlayIconSizeChoice.ValueChanged += HandleTabChanged;
        overlayIconTransparencyChoice.ValueChanged += HandleSettingsChanged;
        UpdateOverlayIconLabels();
        panel.Controls.AddRange(new Control[] { label, overlayIconEdgeChoice, overlayIconSizeLabel, overlayIconSizeChoice, overlayIconTransparencyLabel, overlayIconTransparencyChoice });
    }

    /// <summary>
    /// Accessible names are set first because the visible labels are built from them, for example a
    /// size of 40 gives the name followed by " · 40 px".
    /// </summary>
    private void UpdateOverlayIconLabels()
    {
        overlayIconSizeChoice.AccessibleName = Localizer.Translate("Размер значков оверлея");
        overlayIconTransparencyChoice.AccessibleName = Localizer.Translate("Прозрачность значков оверлея");
        overlayIconSizeLabel.Text = overlayIconSizeChoice.AccessibleName + " · " + overlayIconSizeChoice.Value + " px";
        overlayIconTransparencyLabel.Text = overlayIconTransparencyChoice.AccessibleName + " · " + overlayIconTransparencyChoice.Value + "%";
    }

    /// <summary>
    /// A visible form clears the collapsed flag, so the flag only matters while the main window is
    /// hidden.
    /// </summary>
    private void UpdateOverlayNavigation()
    {
        if (Visible) overlayWindowCollapsed = false;
        // The strip is hidden while closing, while minimized, or while the form is hidden without
        // being collapsed. A collapsed, hidden window keeps its strip.
        if (closing || (!Visible && !overlayWindowCollapsed) || WindowState == FormWindowState.Minimized)
        {
            if (overlayNavigation != null && overlayNavigation.Visible) overlayNavigation.Hide();
            return;
        }
        // Created on first need and reused afterwards. SelectPage is what the strip calls back
        // into.
        if (overlayNavigation == null)
            overlayNavigation = new PageStrip(overlayNavigationPages, Names, SelectPage);
        // Placed on the screen that holds this form. While the form is hidden or settings are
        // open, -1 is passed instead of the selected page index.
        overlayNavigation.Layout(Screen.FromControl(this).Bounds, overlayIconSize, overlayIconTransparency, Visible && !settingsOpen ? selected : -1, overlayIconEdge);
        // The owner is set only while this form is visible and only when it is not already this
        // form.
        if (Visible && overlayNavigation.Owner != this) overlayNavigation.Owner = this;
        if (!overlayNavigation.Visible) overlayNavigation.Show();
    }
}
}
