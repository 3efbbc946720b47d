/*
 * Partial form code that holds runtime self-checks and the form's event handlers. The checks drive
 * the overlay quick-access panel through simulated clicks, setting changes, hiding and minimizing,
 * and throw an Exception at the first mismatch; they save the overlay settings first and restore
 * them in a finally block. Other checks load the template images, model files and translations,
 * and cycle through every language, comparing against fixed counts. Most handlers only forward a
 * UI event to another method of the form, while shortcut registration and browser layout are
 * deferred or guarded by focus, closing and visibility state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Widgets;
using Controls;
using App.Vision;

namespace Automation;

internal partial class MainForm : global::System.Windows.Forms.Form
{

    private void RunOverlayIconChecks()
    {
        // The target screen sits left of the primary monitor at negative X. The expected
        // rectangles put the strip 10 pixels in from the chosen edge and centre it along that
        // edge: Right gives x = -1920 + 1920 - 10 - 40 = -50 and y = 120 + (1080 - 316) / 2 = 502,
        // and Top gives x = -1920 + (1920 - 316) / 2 = -1118 and y = 120 + 10 = 130.
        global::System.Drawing.Rectangle overlayTarget = new global::System.Drawing.Rectangle(-1920, 120, 1920, 1080);
        if (PageStrip.ComputeStripBounds(overlayTarget, 40, 7, DockSide.Right) != new global::System.Drawing.Rectangle(-50, 502, 40, 316) ||
            PageStrip.ComputeStripBounds(overlayTarget, 40, 7, DockSide.Left) != new global::System.Drawing.Rectangle(-1910, 502, 40, 316) ||
            PageStrip.ComputeStripBounds(overlayTarget, 40, 7, DockSide.Top) != new global::System.Drawing.Rectangle(-1118, 130, 316, 40))
        {
            throw new Exception("Overlay icons do not anchor to the selected screen");
        }
        // Precondition: the quick-access panel must already be visible while overlay mode is still
        // off.
        if (overlayNavigation is null || !overlayNavigation.Visible || overlayEnabled)
        {
            throw new Exception("Quick access must show before entering overlay mode");
        }
        // These four settings are changed below, and the finally block writes them back so the
        // check leaves the user's configuration as it found it.
        int savedSize = overlayIconSize;
        int savedTransparency = overlayIconTransparency;
        int savedPage = overlayPage;
        DockSide savedEdge = overlayIconEdge;
        try
        {
            // Size 48 and transparency 35 are what the later checks expect: a width of 48 and an
            // opacity of 1 - 0.35 = 0.65. Edge index 0 is checked against the right edge.
            overlayIconSizeChoice.Value = 48;
            overlayIconTransparencyChoice.Value = 35;
            overlayIconEdgeChoice.SelectedIndex = 0;
            overlayPageChoice.SelectedIndex = 0;
            ApplyShortcuts();
            // Single throws unless exactly one button satisfies IsSymbolEmpty, so this also checks
            // that such a button is unique.
            overlayNavigation.Controls.OfType<IconButton>().Single(IsSymbolEmpty).PerformClick();
            // Pumps pending messages so the click's effects are applied before the state is read.
            global::System.Windows.Forms.Application.DoEvents();
            if (!overlayEnabled || selected != 0)
            {
                throw new Exception("Quick access cannot open an overlay from the normal window");
            }
            global::System.Drawing.Rectangle screen = global::System.Windows.Forms.Screen.FromControl(this).Bounds;
            var panel = overlayNavigation;
            // Besides the owner, right inset and width, Top + Bottom must equal screen.Top +
            // screen.Bottom within 1 pixel, which means the panel is vertically centred on the
            // form's screen.
            if (panel is null || !panel.Visible || panel.Owner != this || panel.Bounds.Right != screen.Right - 10 ||
                panel.Bounds.Width != 48 || Math.Abs(panel.Opacity - .65) > .01 ||
                Math.Abs(panel.Top + panel.Bounds.Bottom - screen.Top - screen.Bottom) > 1)
            {
                throw new Exception("Overlay icon position, size or opacity");
            }
            // Point (24,24) lies inside the first 48-pixel icon and (24,49) just below it. The
            // region must exclude that gap so clicks between icons fall through the panel.
            if (panel.Region.IsVisible(24, 49) || !panel.Region.IsVisible(24, 24))
            {
                throw new Exception("Overlay icon gaps intercept pointer input");
            }
            // The icons are ordered by their Top, so this checks that the symbols are stacked in
            // exactly this sequence of eight.
            var icons = panel.Controls.OfType<IconButton>().OrderBy(GetTop).ToArray();
            if (!icons.Select(GetSymbol).SequenceEqual(new[] { 6, 7, 2, 1, 3, 0, 5, 4 }))
            {
                throw new Exception("Overlay icon order");
            }
            // Clicking each icon must select its page, move the page choice to the same index and
            // mark the icon as selected.
            foreach (var icon in icons)
            {
                icon.PerformClick();
                if (selected != icon.Symbol || overlayPageChoice.SelectedIndex != icon.Symbol || !icon.Selected)
                {
                    throw new Exception("Overlay icon cannot select page " + icon.Symbol);
                }
            }
            // The last icon (symbol 4) is already active after the loop. Clicking it again must
            // hide the form but keep the panel, now unowned and with no icon marked.
            var selectedIcon = icons[icons.Length - 1];
            selectedIcon.PerformClick();
            if (Visible || !panel.Visible || panel.Owner is not null || icons.Any(IsSelectedOrShown))
            {
                throw new Exception("Repeated icon click should hide only the overlay window");
            }
            // A second click on the same icon must bring the form back, owned again and showing
            // page 4.
            selectedIcon.PerformClick();
            if (!Visible || !panel.Visible || panel.Owner != this || selected != 4 || !selectedIcon.Selected)
            {
                throw new Exception("Active icon did not reopen the overlay window");
            }
            // The overlay shortcut hides the form in the same way, but must also leave no icon
            // selected or faded.
            ShowOrHideOverlay();
            if (Visible || !panel.Visible || icons.Any(IsSelectedOrFaded))
            {
                throw new Exception("The overlay shortcut should keep the shortcuts with no active icon");
            }
            // icons[1] carries symbol 7 in the order checked above.
            icons[1].PerformClick();
            if (!Visible || !panel.Visible || selected != 7 || !icons[1].Selected)
            {
                throw new Exception("Another icon did not open its section from quick access");
            }
            // Edge index 2 is the top edge. The icons must run horizontally, the panel must be 10
            // pixels below the screen top and centred horizontally, and (49,24), the gap right of
            // the first icon, must be outside the region.
            overlayIconEdgeChoice.SelectedIndex = 2;
            ApplyShortcuts();
            if (panel.Bounds.Top != screen.Top + 10 || Math.Abs(panel.Bounds.Left + panel.Bounds.Right - screen.Left - screen.Right) > 1 ||
                icons[1].Left <= icons[0].Left || icons[1].Top != icons[0].Top || panel.Region.IsVisible(49, 24))
            {
                throw new Exception("Overlay icons should be horizontal at the top");
            }
            // Edge index 1 is the left edge, with a vertical stack centred top to bottom.
            overlayIconEdgeChoice.SelectedIndex = 1;
            ApplyShortcuts();
            if (panel.Bounds.Left != screen.Left + 10 || Math.Abs(panel.Bounds.Top + panel.Bounds.Bottom - screen.Top - screen.Bottom) > 1 ||
                icons[1].Top <= icons[0].Top || icons[1].Left != icons[0].Left)
            {
                throw new Exception("Overlay icons should be vertical at the left edge");
            }
            // The panel must follow the form: it hides with Hide and on minimize, and returns
            // after Show and restore. DoEvents lets the visibility and resize messages arrive
            // first.
            Hide();
            if (panel.Visible)
            {
                throw new Exception("Overlay icons remain when hidden");
            }
            Show();
            global::System.Windows.Forms.Application.DoEvents();
            if (!panel.Visible)
            {
                throw new Exception("Overlay icons did not return");
            }
            WindowState = global::System.Windows.Forms.FormWindowState.Minimized;
            global::System.Windows.Forms.Application.DoEvents();
            if (panel.Visible)
            {
                throw new Exception("Overlay icons remain when minimized");
            }
            WindowState = global::System.Windows.Forms.FormWindowState.Normal;
            global::System.Windows.Forms.Application.DoEvents();
            if (!panel.Visible)
            {
                throw new Exception("Overlay icons did not restore after minimizing");
            }
        }
        finally
        {
            // Overlay mode is switched off before the settings are restored, so the panel is
            // rebuilt in normal mode even when a check above threw.
            overlayToggle.Checked = false;
            overlayIconSizeChoice.Value = savedSize;
            overlayIconTransparencyChoice.Value = savedTransparency;
            overlayIconEdgeChoice.SelectedIndex = (int)savedEdge;
            overlayPageChoice.SelectedIndex = savedPage;
            ApplyShortcuts();
        }
        if (!overlayNavigation.Visible)
        {
            throw new Exception("Quick access disappeared when leaving overlay mode");
        }
        // A temporary NotifyIcon is placed in the tray field so that closing has a tray to
        // collapse into. The field is cleared before the using block disposes the icon.
        using (tray = new NotifyIcon())
        {
            try
            {
                // Close must only hide the form: it stays undisposed, and the panel stays visible,
                // unowned and with no icon selected.
                Close();
                if (Visible || IsDisposed || !overlayNavigation.Visible || overlayNavigation.Owner is not null ||
                    overlayNavigation.Controls.OfType<IconButton>().Any(IsSelected))
                {
                    throw new Exception("Window close must collapse to tray with neutral quick access");
                }
                ExitWatchAndShow();
                if (!Visible || !overlayNavigation.Visible)
                {
                    throw new Exception("Tray did not restore the window");
                }
            }
            finally
            {
                tray = null;
            }
        }
    }

    private void VerifyBrightenedTemplates()
    {
        // The templates are read from the Templates folder beside the executable. Only .png files
        // are scanned, and names without an extension are used as keys for the reader.
        string templateDirectory = global::System.IO.Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, "Templates");
        StashReader templates = new(templateDirectory);
        var overlapScanner = new Widgets.DigitReader(null);
        foreach (string file in global::System.IO.Directory.GetFiles(templateDirectory, "*.png"))
        {
            string templateName = global::System.IO.Path.GetFileNameWithoutExtension(file);
            var interiors = templates.GetInteriors(templateName);
            // Templates with no interior cells have nothing to read and are skipped.
            if (interiors.Count == 0)
            {
                continue;
            }
            using var template = new global::System.Drawing.Bitmap(file);
            using var crop = new global::System.Drawing.Bitmap(template.Width, template.Height);
            var rectangle = new Rectangle(global::System.Drawing.Point.Empty, crop.Size);
            using (var graphics = global::System.Drawing.Graphics.FromImage(crop))
            using (var attributes = new global::System.Drawing.Imaging.ImageAttributes())
            {
                // A new ColorMatrix starts as identity, so only red, green and blue are scaled by
                // 2.1 and alpha is kept. For example, a channel of 100 becomes 210, and 128 would
                // give 268.8, which clips to 255.
                attributes.SetColorMatrix(new ColorMatrix { Matrix00 = 2.1f, Matrix11 = 2.1f, Matrix22 = 2.1f });
                graphics.DrawImage(template, rectangle, 0, 0, template.Width, template.Height, global::System.Drawing.GraphicsUnit.Pixel, attributes);
            }
            // The match area covers the whole brightened image, so every interior cell is read.
            var match = new LayoutMatch { Name = templateName, Area = rectangle };
            // The asynchronous read is blocked on synchronously, because this check runs as a
            // plain method.
            var overlaps = overlapScanner.ReadCellCounts(crop, match, template, interiors, false, null).GetAwaiter().GetResult();
            // Even after brightening, an empty template must produce no cell for which
            // HasNoCountOrUnknown holds.
            if (overlaps.Any(HasNoCountOrUnknown))
            {
                throw new Exception("Brightened empty stash: " + templateName);
            }
        }
    }

    public void RunRuntimeChecks()
    {
        // The window title and subtitle must both embed the assembly version, with a space or a "
        // · " separator.
        string version = IntegrityVerifier.GetAppVersion();
        if (Text != "PoE Hub " + version || shellSubtitle.Text != "PoE Hub · " + version)
        {
            throw new Exception("Shell version disagrees with assembly version");
        }
        this.VerifyBrightenedTemplates();
        selfTest = false;
        if (GemScanner.Instance is null)
        {
            throw new Exception("Gem stash controls missing");
        }
        // Fixed model counts act as a completeness check on the data files shipped beside the
        // executable. UniqueModels.json is loaded twice, once for each count.
        if (new GemRecognizer(global::System.AppDomain.CurrentDomain.BaseDirectory).Count != 43)
        {
            throw new Exception("Gem models missing");
        }
        if (new IconMatcher(global::System.IO.Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, "CatalogIconModels.json"), false, false).ModelCount != 1082)
        {
            throw new Exception("Catalogue icon models missing");
        }
        if (new GridRecognizer(global::System.IO.Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, "UniqueModels.json"), null, false).AspectCount != 17)
        {
            throw new Exception("Aspect models missing");
        }
        if (new GridRecognizer(global::System.IO.Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, "UniqueModels.json"), null, false).SupplementCount != 49)
        {
            throw new Exception("Supplemental icon models missing");
        }
        if (stashRitual is null)
        {
            throw new Exception("Ritual setting missing");
        }
        // These objects are built only so that their loading runs; any exception it throws ends
        // the check.
        new RewardMatcher(global::System.AppDomain.CurrentDomain.BaseDirectory);
        new OmenScanner(global::System.AppDomain.CurrentDomain.BaseDirectory, null);
        StashText.ValidateTranslations();
        ScaledDigitReader.Validate();
        stashTracker.RunSelfAudit();
        // The expected layout has eight pages. Page 7 must be local and host the craft tracker,
        // and the stash tracker must report IntegratedClean.
        if (pages.Length != 8 || !pages[7].IsLocal || craftTracker.Parent != pages[7].Host || !stashTracker.IntegratedClean)
        {
            throw new Exception("Runtime trackers missing");
        }
        // For every language, settings are opened on page 6 and the currency list must hold four
        // items. Settings are closed again before the next language.
        foreach (string code in Localizer.Codes)
        {
            languageChoice.SelectedIndex = Array.IndexOf(Localizer.Codes, code);
            NavigateToPage(6);
            SetSettingsOpen(true);
            if (stashCurrency.Items.Count != 4)
            {
                throw new Exception("Runtime settings missing");
            }
            SetSettingsOpen(false);
        }
        stashTracker.RunSelfCheck();
    }

    public void TranslationChecker()
    {
        selfTest = false;
        GameNameLocalizer.SelfTest();
        stashTracker.RunLocalizationTest();
        foreach (string code in Localizer.Codes)
        {
            // DoEvents lets queued work from the language change run before Localizer.Code and the
            // expedition text are compared.
            languageChoice.SelectedIndex = Array.IndexOf(Localizer.Codes, code);
            System.Windows.Forms.Application.DoEvents();
            if (Localizer.Code != code) { throw new Exception("Language selection"); }
            // The expedition setting must exist, and for any language other than ru its text must
            // have moved away from the Russian original.
            if (stashExpedition is null || (code != "ru" && stashExpedition.Text == "Отслеживать ревнанты экспедиции")) { throw new Exception("Expedition setting translation"); }
        }
        // Selection returns to the first language code after the loop.
        languageChoice.SelectedIndex = 0;
    }

    /// <summary>
    /// Runs an asynchronous test inside the window's own message loop. Shown starts the test, and
    /// closing the window on success or failure ends Application.Run. The captured exception is
    /// then thrown on the calling thread.
    /// </summary>
    private static void RunWithWindow(MainForm window, global::System.Func<Task> test)
    {
        global::System.Exception failure = null;
        window.Shown += async delegate
        {
            try
            {
                await test();
                window.Close();
            }
            catch (global::System.Exception exception)
            {
                failure = exception;
                window.Close();
            }
        };
        global::System.Windows.Forms.Application.Run(window);
        if (failure is not null)
        {
            throw failure;
        }
    }

    private static string CreateSilentAudioUri()
    {
        // Builds an in-memory WAV of mono, 8-bit, 8000 Hz PCM and returns it as a data URI.
        using var audio = new MemoryStream();
        using var writer = new BinaryWriter(audio);
        const int dataLength = 8000 * 2; // Two seconds of PCM silence.
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: 36 header bytes plus the data, which
        // is 36 + 16000 = 16036.
        writer.Write(36 + dataLength);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt chunk is 16 bytes long, uses format 1 (PCM) and has 1 channel.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(8000);
        // The byte rate equals the sample rate because each sample is one byte on one channel,
        // giving a block align of 1 and 8 bits per sample.
        writer.Write(8000);
        writer.Write((short)1);
        writer.Write((short)8);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataLength);
        // 128 is the midpoint of unsigned 8-bit samples, which is silence.
        writer.Write(Enumerable.Repeat((byte)128, dataLength).ToArray());
        return "data:audio/wav;base64," + Convert.ToBase64String(audio.ToArray());
    }

    private void OnEnvironmentCreated(int id, nint instance)
    {
        // The creating flag is cleared before any early return, so a later attempt is not blocked.
        environmentCreating = false;
        // A result that arrives after closing has begun is dropped without being stored.
        if (closing)
        {
            return;
        }
        // A negative id is treated as an error code and passed to the error display instead of
        // creating the browser.
        if (id < 0)
        {
            ShowBrowserError(id);
            return;
        }
        environment = instance;
        // The stored pointer takes its own COM reference so the environment outlives this
        // callback.
        global::System.Runtime.InteropServices.Marshal.AddRef(instance);
        EnsureBrowserCreated();
    }

    private void RefreshWindowChrome(object _, global::System.EventArgs __)
    {
        this.ApplyDwmAttributes();
        // The window style is reapplied only in watch mode, while the DWM attributes are refreshed
        // every time.
        if (watchMode)
        {
            this.ApplyWindowStyle();
        }
    }

    private void OnSettingsClicked(object _, global::System.EventArgs __) { this.SetSettingsOpen(!this.settingsOpen); }

    private void OnOverlayToggled(object _, global::System.EventArgs __) { this.SetOverlayEnabled(this.overlayToggle.Checked); }

    private void OnCaptionMouseDown(object _, global::System.Windows.Forms.MouseEventArgs __)
    {
        // Dragging starts only in overlay mode and only with the left button.
        if (overlayEnabled && __.Button == global::System.Windows.Forms.MouseButtons.Left)
        {
            StartWindowDrag(2);
        }
    }

    private void OnRetryClicked(object _, global::System.EventArgs __) { InitializeAsync(); }

    private void OnBackClicked(object _, global::System.EventArgs __) { this.ForwardToPage(40); }

    private void OnForwardClicked(object _, global::System.EventArgs __) { this.ForwardToPage(41); }

    private void OnReloadClicked(object _, global::System.EventArgs __) { this.ForwardToPage(31); }

    private void OnHomeClicked(object _, global::System.EventArgs __) { this.Current.Navigate(Current.Home); }

    private void OnOpenExternalClicked(object _, global::System.EventArgs __)
    {
        string candidate = this.address.Text;
        // Only absolute http and https addresses are handed to the shell; other text or schemes
        // are ignored.
        if (global::System.Uri.TryCreate(candidate, global::System.UriKind.Absolute, out global::System.Uri uri) &&
            (uri.Scheme == "https" || uri.Scheme == "http"))
        {
            global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(candidate) { UseShellExecute = true });
        }
    }

    private void OnGripMouseDown(object _, global::System.Windows.Forms.MouseEventArgs __)
    {
        if (overlayEnabled && __.Button == global::System.Windows.Forms.MouseButtons.Left)
        {
            StartWindowDrag(17);
        }
    }

    private void HandleShown(object _, global::System.EventArgs __)
    {
        FinishShellAnimation();
        UpdatePageVisibility();
        QueueBrowserLayout();
        UpdateOverlayNavigation();
    }

    private void HandleVisibilityChanged(object _, global::System.EventArgs __)
    {
        UpdatePageVisibility();
        // Browser layout is queued only when the form becomes visible. The page visibility and the
        // overlay panel are updated on both show and hide.
        if (this.Visible)
        {
            QueueBrowserLayout();
        }
        UpdateOverlayNavigation();
    }

    private void OnContentLayout(object _, global::System.Windows.Forms.LayoutEventArgs __) { QueueBrowserLayout(); }

    private void HandleSaveClick(object _, global::System.EventArgs __) { this.OnSaveClicked(); }

    private void HandleKeyDown(object _, global::System.Windows.Forms.KeyEventArgs __)
    {
        // While any shortcut entry field has focus, keys are left for that field to capture.
        if (showModifiers.Focused || showKey.Focused || cycleModifiersField.Focused || cycleKeyField.Focused || watchModifiersField.Focused || watchKeyField.Focused)
        {
            return;
        }
        if (__.KeyCode == global::System.Windows.Forms.Keys.F5)
        {
            ForwardToPage(31);
        }
        // Ctrl+1 gives index 0 and Ctrl+8 gives 7. F5 gives 116 - 49 = 67, which is outside the
        // page range, so it never navigates here.
        int index = (int)__.KeyCode - (int)global::System.Windows.Forms.Keys.D1;
        if (__.Control && index >= 0 && index < pages.Length)
        {
            NavigateToPage(index);
            __.Handled = true;
        }
    }

    private void HandleUiRefresh(object _, global::System.EventArgs __) { this.UpdateUi(); }

    private void OnWindowMoved(object _, global::System.EventArgs __)
    {
        // Each page is told the parent window moved, both through its managed controller and
        // through the native controller's COM interface. Null pages are skipped.
        foreach (WebViewPane page in this.pages)
        {
            if (page is null)
            {
                continue;
            }
            if (page.ManagedController is not null)
            {
                page.ManagedController.NotifyParentWindowPositionChanged();
            }
            if (page.Controller != global::System.IntPtr.Zero)
            {
                WebView2Native.GetComDelegate<WebView2Native.Close>(page.Controller, 23).Invoke(page.Controller);
            }
        }
        UpdateOverlayNavigation();
    }

    private void OnTrayOpen(object _, global::System.EventArgs __) { this.ExitWatchAndShow(); }

    private void OnTraySettings(object _, global::System.EventArgs __)
    {
        this.ExitWatchAndShow();
        this.SetSettingsOpen(true);
    }

    private void OnTrayExit(object _, global::System.EventArgs __) { this.ExitApplication(); }

    private void OnTrayDoubleClick(object _, global::System.EventArgs __) { this.ExitWatchAndShow(); }

    private static bool IsMissingPage(WebViewPane page) => page == null;

    private void ApplyBrowserLayout()
    {
        try
        {
            // Layout is skipped while closing, disposed, hidden or minimized, because the content
            // has no usable size then.
            if (closing || IsDisposed || !Visible || WindowState == global::System.Windows.Forms.FormWindowState.Minimized)
            {
                return;
            }
            content.PerformLayout();
            foreach (WebViewPane page in this.pages)
            {
                if (page.Host.Visible)
                {
                    page.UpdateBounds();
                }
            }
        }
        finally
        {
            // The queued flag is cleared in finally, so a new layout request can be queued even
            // after an early return or an exception.
            browserLayoutQueued = false;
        }
    }

    private void HandleLanguageChanged(object _, global::System.EventArgs __) { this.ChangeLanguage(); }

    private void UnregisterShortcuts(object _, global::System.EventArgs __)
    {
        if (shortcut is not null)
        {
            // Passing false releases each shortcut that exists, using its current modifiers and
            // key.
            shortcut.ApplyShortcut(false, shortcutModifiers, shortcutKey);
        }
        if (cycleShortcut is not null)
        {
            cycleShortcut.ApplyShortcut(false, cycleModifiers, cycleKey);
        }
        if (watchShortcut is not null)
        {
            watchShortcut.ApplyShortcut(false, watchModifiers, watchKey);
        }
    }

    /// <summary>
    /// BeginInvoke defers registration until the current message has finished.
    /// </summary>
    private void QueueShortcutRegistration(object _, global::System.EventArgs __) { this.BeginInvoke((global::System.Action)this.ScreenEdge); }

    private void HandleOpacityChanged(object _, global::System.EventArgs __) { opacityLabel.Text = Localizer.Translate("Прозрачность: ") + opacityChoice.Value + "%"; }

    private void HandleShortcutSettingChanged(object _, global::System.EventArgs __) { this.ApplyShortcuts(); }

    private void ScreenEdge()
    {
        // Registration waits while the form is closing or while a shortcut field is being edited.
        if (this.closing || this.showModifiers.Focused || this.showKey.Focused || cycleModifiersField.Focused || cycleKeyField.Focused || watchModifiersField.Focused || watchKeyField.Focused)
        {
            return;
        }
        // Each failed registration overwrites the settings message, so when several fail, the last
        // one checked is the one shown.
        if (shortcut is not null && !shortcut.ApplyShortcut(shortcutEnabled, shortcutModifiers, shortcutKey))
        {
            settingsMessage.Text = this.GetShortcutError();
        }
        if (cycleShortcut is not null && !cycleShortcut.ApplyShortcut(shortcutEnabled, cycleModifiers, cycleKey))
        {
            settingsMessage.Text = Localizer.Translate("Переключение сайтов: сочетание недоступно. Код Windows: ") + cycleShortcut.LastError;
        }
        if (watchShortcut is not null && !watchShortcut.ApplyShortcut(shortcutEnabled, watchModifiers, watchKey))
        {
            settingsMessage.Text = Localizer.Translate("Не удалось зарегистрировать сочетание. Код Windows: ") + watchShortcut.LastError;
        }
    }

    private static bool IsAbsentPage(WebViewPane page) => page == null;

    private void OverlayPanel()
    {
        // Writes both kinds of stash tracker diagnostics.
        stashTracker.SaveRitualDiagnostics();
        stashTracker.SaveStashTooltipDiagnostics();
    }

    private void HandleTooltipLanguageChanged(object _, global::System.EventArgs __)
    {
        // Changes are ignored while the settings are being filled in programmatically, while
        // closing, or when nothing is selected.
        if (this.updatingStashSettings || this.closing || ritualTooltipLanguages.SelectedIndex < 0)
        {
            return;
        }
        try
        {
            // The selected index maps into ritualTooltipCodes, so that array must line up with the
            // list items.
            stashTracker.SetTooltipLanguage(ritualTooltipCodes[ritualTooltipLanguages.SelectedIndex]);
        }
        catch (IOException) { this.settingsMessage.Text = Localizer.Translate("Не удалось обновить настройки трекера."); }
        catch (UnauthorizedAccessException) { this.settingsMessage.Text = Localizer.Translate("Не удалось обновить настройки трекера."); }
    }

    private void HandleTabletsChanged(object _, global::System.EventArgs __)
    {
        // On a file failure the checkbox is resynchronised through SyncTabletTracking instead of a
        // message being shown.
        if (this.updatingStashSettings || this.closing) { return; }
        try
        {
            stashTracker.SetTabletTracking(this.stashTablets.Checked);
        }
        catch (IOException) { SyncTabletTracking(); }
        catch (UnauthorizedAccessException) { SyncTabletTracking(); }
    }
}
