/*
 * Holds the browser-page tables and settings file paths, the closing and ad-blocking flow, and
 * small handler classes that carry a form or page reference into event callbacks. Each handler
 * class is built with its fields set, and its method is then wired as a delegate, so a callback
 * can reach `MainForm` state such as `adsEnabled`, `closing`, `environment` and `Current`. Both
 * the managed `CoreWebView2` event and the raw COM callback decide blocking through
 * `AdBlocker.IsBlockedUrl` and answer matches with an empty 204 reply. `OnFormClosing` may cancel
 * and retry the close before it tears down the shortcuts, tray, pages and native environment.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Controls;
using Microsoft.Web.WebView2.Core;
using Widgets;

namespace Automation {
    internal partial class MainForm : Form {
        /// <summary>
        /// Both settings files sit in the same per-user local application data subfolder, so any
        /// writer must create that directory first, as `ToggleAds` does.
        /// </summary>
        static readonly string ShortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PoEHub", "shortcut.txt");
        /// <summary>
        /// Display titles, matched by index to `Urls`; both arrays have eight entries, so a new
        /// page needs an entry added to each at the same position.
        /// </summary>
        static readonly string[] Names = {
            @"Торговля PoE 2",
            @"Билды PoE 2",
            @"Craft of Exile",
            @"PoE2DB RU",
            @"YouTube",
            @"Twitch",
            @"Трекер тайника",
            @"Калькулятор крафта"
        };

        static readonly string[] Urls = {
            "https://ru.pathofexile.com/trade2",
            "https://poe.ninja/poe2/builds",
            "https://www.craftofexile.com/?game=poe2",
            "https://poe2db.tw/",
            "https://www.youtube.com/",
            "https://www.twitch.tv/",
            "",
            ""
        };
        static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PoEHub", "adblock.txt");
        /// <summary>
        /// Six codes, with "auto" at index 0.
        /// </summary>
        static readonly string[] ritualTooltipCodes = new[] { "auto", "en", "ru", "de", "fr", "es" };
        /// <summary>
        /// A reordering of page indices 0 to 7; each index appears exactly once.
        /// </summary>
        static readonly int[] overlayNavigationPages = new[] { 6, 7, 2, 1, 3, 0, 5, 4 };
        /// <summary>
        /// Gives a currency its display text: the three codes "Divine", "Exalted" and "Chaos" take
        /// fixed keys from `StashText`, and any other code falls back to translating `Title`.
        /// </summary>
        sealed class CurrencyInfo {
            public string Code;
            public string Title;
            public override string ToString() {
                if (Code == "Divine")
                    return StashText.Translate("DivineName");
                if (Code == "Exalted")
                    return StashText.Translate("ExaltedName");
                if (Code == "Chaos")
                    return StashText.Translate("ChaosName");
                return Localizer.Translate(Title);
            }
        }

        /// <summary>
        /// Resizes the address box against the tool strip's width; `shell` must be set before the
        /// handler fires.
        /// </summary>
        sealed class AddressBarResizer {
            public FlowLayoutPanel tools;
            public MainForm shell;

            public void ResizeAddressBar(object sender, EventArgs e) {
                // Leaves 520 pixels for the other tools, with a floor of 160: a 1000-pixel strip
                // gives 480, while a 600-pixel strip would give 80 and is clamped to 160.
                shell.address.Width = Math.Max(160, tools.ClientSize.Width - 520);
            }
        }

        /// <summary>
        /// Binds one page index to a click handler, so each tab button navigates to its own page
        /// through the shell.
        /// </summary>
        sealed class TabSelector {
            public AddressBarResizer resizer;
            public int tab;

            public void SelectTab(object sender, EventArgs e) {
                resizer.shell.NavigateToPage(tab);
            }
        }

        /// <summary>
        /// Keeps one page's browser view placed inside its host control, both when the page is
        /// shown and when a window is attached.
        /// </summary>
        sealed class PageHostInitializer {
            public AddressBarResizer resizer;
            public WebViewPane page;

            public void ShowPage(object sender, EventArgs e) {
                page.UpdateBounds();
            }

            /// <summary>
            /// Resets the viewport first, then re-parents whichever controller the page holds
            /// (managed, native pointer or both) onto the current `ViewHost` handle.
            /// </summary>
            public void AttachWindow(object sender, EventArgs e) {
                page.ResetViewport();
                if (page.ManagedController != null)
                    page.ManagedController.ParentWindow = page.ViewHost.Handle;
                // The native controller is reached through a raw COM interface slot; a failed
                // HRESULT is turned into an exception by `ThrowIfFailed`.
                if (page.Controller != IntPtr.Zero)
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetHandle>(
                        page.Controller, 22).Invoke(page.Controller, page.ViewHost.Handle));
            }
        }

        void HandleTabChanged(object sender, EventArgs e) {
            UpdateOverlayIconLabels();
        }

        void HandleSettingsChanged(object sender, EventArgs e) {
            UpdateOverlayIconLabels();
        }

        void FinishShellAnimation() {
            shellAnimating = false;
            ClearSlideAnimation();
            UpdateHeading();
        }

        /// <summary>
        /// Skipped until the shell is ready and while it is animating; otherwise the highlight
        /// follows the selected tab's slot, or is cleared while settings are open.
        /// </summary>
        void OnShellLayout(object sender, LayoutEventArgs e) {
            if (shellReady && !shellAnimating)
                shellLinks.SetHighlight(settingsOpen ? RectangleF.Empty
                    : shellLinks.GetSlotBounds(tabs[selected]));
        }

        void OnFormClosed(object sender, FormClosedEventArgs e) {
            shellTips.Dispose();
            if (shellAnimation != null)
                shellAnimation.Dispose();
        }

        static bool IsSymbolEmpty(IconButton button) {
            return button.Symbol == 0;
        }

        static int GetTop(IconButton button) {
            return button.Top;
        }

        static int GetSymbol(IconButton button) {
            return button.Symbol;
        }

        static bool IsSelectedOrShown(IconButton button) {
            return button.Selected || button.VisualSelection != 0f;
        }

        static bool IsSelectedOrFaded(IconButton button) {
            return button.Selected || button.VisualSelection != 0f;
        }

        static bool IsSelected(IconButton button) {
            return button.Selected;
        }

        static bool HasNoCountOrUnknown(ItemReading reading) {
            return !reading.Empty || reading.Count != 0;
        }

        /// <summary>
        /// True only once page 5 is ready and no longer being created.
        /// </summary>
        bool IsPageFiveReady() {
            return pages[5].IsReady && !pages[5].Creating;
        }

        static bool IsNotLocalPage(WebViewPane page) {
            return !page.IsLocal;
        }

        static bool IsReadyOrCreatingPage(WebViewPane page) {
            return page.IsReady || page.Creating;
        }

        bool IsFirstPageReady() {
            return pages[0].IsReady;
        }

        static bool IsNotLocalTab(WebViewPane page) {
            return !page.IsLocal;
        }

        static bool IsReadyOrCreatingTab(WebViewPane page) {
            return page.IsReady || page.Creating;
        }

        /// <summary>
        /// The predicate delegates are created on first use and cached, so repeated calls do not
        /// allocate. `All` over an empty sequence is true, so with no non-local pages this returns
        /// true.
        /// </summary>
        bool AreAllNonLocalSuspended() {
            if (notLocalWhereCache == null)
                notLocalWhereCache = IsNotLocalFilter;
            if (allSuspendedCache == null)
                allSuspendedCache = IsSuspendedPage;
            return pages.Where(notLocalWhereCache).All(allSuspendedCache);
        }

        /// <summary>
        /// Returns false as soon as the first page is suspended; otherwise it checks only the pages
        /// after index 0, ignoring local ones.
        /// </summary>
        bool AreSecondaryPagesSuspended() {
            if (pages[0].Suspended)
                return false;
            if (pageNeedsRefresh == null)
                pageNeedsRefresh = IsNotLocalSkip;
            if (pageIsBrowserBacked == null)
                pageIsBrowserBacked = IsSuspendedSkip;
            return pages.Skip(1).Where(pageNeedsRefresh).All(pageIsBrowserBacked);
        }

        bool IsFourthPageActive() {
            return !pages[4].Suspended;
        }

        bool IsNonLocalOtherPage(WebViewPane page) {
            return !page.IsLocal && page != Current;
        }

        bool IsFifthPageActive() {
            return !pages[5].Suspended;
        }

        bool AreAllRemoteSuspended() {
            if (pageCanNavigate == null)
                pageCanNavigate = IsNotLocalScan;
            if (pageHasMessage == null)
                pageHasMessage = IsSuspendedScan;
            return pages.Where(pageCanNavigate).All(pageHasMessage);
        }

        bool IsCurrentActive() {
            return !Current.Suspended;
        }

        bool AreAllTabsSuspended() {
            if (checkNotLocalCache == null)
                checkNotLocalCache = IsNotLocalCheck;
            if (checkAllSuspendedCache == null)
                checkAllSuspendedCache = IsSuspendedCheck;
            return pages.Where(checkNotLocalCache).All(checkAllSuspendedCache);
        }

        bool IsCurrentRunning() {
            return !Current.Suspended;
        }

        bool AreAllLocalSuspended() {
            if (orderedNotLocalCache == null)
                orderedNotLocalCache = IsNotLocalOrdered;
            if (orderedAllSuspendedCache == null)
                orderedAllSuspendedCache = IsSuspendedOrdered;
            return pages.Where(orderedNotLocalCache).All(orderedAllSuspendedCache);
        }

        static bool IsNotLocalFilter(WebViewPane page) {
            return !page.IsLocal;
        }

        static bool IsSuspendedPage(WebViewPane page) {
            return page.Suspended;
        }

        static bool IsNotLocalSkip(WebViewPane page) {
            return !page.IsLocal;
        }

        static bool IsSuspendedSkip(WebViewPane page) {
            return page.Suspended;
        }

        static bool IsNotLocalScan(WebViewPane page) {
            return !page.IsLocal;
        }

        static bool IsSuspendedScan(WebViewPane page) {
            return page.Suspended;
        }

        static bool IsNotLocalCheck(WebViewPane page) {
            return !page.IsLocal;
        }

        static bool IsSuspendedCheck(WebViewPane page) {
            return page.Suspended;
        }

        static bool IsNotLocalOrdered(WebViewPane page) {
            return !page.IsLocal;
        }

        static bool IsSuspendedOrdered(WebViewPane page) {
            return page.Suspended;
        }

        /// <summary>
        /// With a tray icon, a user close that is not an explicit exit is cancelled and the window
        /// only collapses to the overlay.
        /// </summary>
        async void OnFormClosing(object sender, FormClosingEventArgs e) {
            if (tray != null && !exitRequested && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                CollapseOverlay();
                return;
            }
            // The close is held until the craft tracker finishes: it is cancelled, the task is
            // awaited, and `Close` is posted again afterwards.
            var craftWait = craftTracker.CloseAsync();
            if (!craftWait.IsCompleted) {
                e.Cancel = true;
                // `waitingForCraft` makes sure that repeated close attempts during the wait do not
                // start a second await.
                if (!waitingForCraft) {
                    waitingForCraft = true;
                    await craftWait;
                    // `BeginInvoke` queues the retry on the UI thread instead of re-entering the
                    // closing handler from inside it.
                    if (!closing && !IsDisposed)
                        BeginInvoke(new Action(Close));
                }
                return;
            }
            // Set before teardown so that callbacks which check `closing`, such as resource
            // blocking and source-change handling, stop acting on objects that are being released.
            closing = true;
            timer.Stop();
            if (overlayNavigation != null)
                overlayNavigation.Dispose();
            if (shortcut != null)
                shortcut.Dispose();
            if (cycleShortcut != null)
                cycleShortcut.Dispose();
            if (watchShortcut != null)
                watchShortcut.Dispose();
            if (tray != null) {
                tray.Visible = false;
                tray.Dispose();
            }
            foreach (WebViewPane page in pages)
                page.ReleaseResources();
            // Pages release their resources first, and only then is the form's own reference to
            // the native environment released.
            if (environment != IntPtr.Zero)
                Marshal.Release(environment);
        }
        /// <summary>
        /// Flips ad blocking, saves the choice and applies it to every page. If saving fails, only
        /// a status message is shown and the new state still takes effect for this session.
        /// </summary>
        async void ToggleAds(object sender, EventArgs e) {
            adsEnabled = !adsEnabled;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(
                    SettingsPath));
                // Written as the plain text "on" or "off".
                File.WriteAllText(SettingsPath, adsEnabled ? "on"
                    : "off");
            } catch (Exception ex) {
                status.Text = Localizer.Translate("Не удалось сохранить настройку: ") + ex.Message;
            }
            // Each page's blocked counter is reset. A failure on one page is stored in its
            // `FilterError` and does not stop the loop over the remaining pages.
            foreach (WebViewPane page in pages) {
                page.Blocked = 0;
                try {
                    if (page.Extension != null) {
                        await page.Extension.EnableAsync(adsEnabled);
                    }
                    page.SendNavigationCommand(31);
                } catch (Exception ex) {
                    page.FilterError = ex.Message;
                }
            }
            UpdateUi();
        }

        /// <summary>
        /// Handles a web-resource request arriving as a raw COM pointer: it reads the request URI
        /// and resource context, and when the URL is to be blocked it sets an empty 204 response
        /// and counts the block on the page.
        /// </summary>
        sealed class ResourceBlocker {
            public MainForm shell;
            public WebViewPane page;

            public void BlockResources(IntPtr value) {
                // Returns at once while blocking is off or the form is closing, which also keeps
                // the callback from touching `environment` during teardown.
                if (!shell.adsEnabled || shell.closing)
                    return;
                IntPtr args = IntPtr.Zero;
                IntPtr deferral = IntPtr.Zero;
                IntPtr response = IntPtr.Zero;
                try {
                    // Each step goes through a numbered COM interface slot. The three pointers
                    // start as zero, so the finally block frees only those actually obtained.
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetStringResult>(value,
                        3).Invoke(value, out args));
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetStringResult>(args,
                        3).Invoke(args, out deferral));
                    int resourceContext;
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetInt>(value,
                        7).Invoke(value, out resourceContext));
                    // The pointer held in `deferral` is read as a Unicode string and used as the
                    // request URI; it is then freed with `FreeCoTaskMem` rather than released as a
                    // COM object.
                    string uri = Marshal.PtrToStringUni(deferral);
                    if (!AdBlocker.IsBlockedUrl(uri, resourceContext, shell.adsEnabled))
                        return;
                    // Builds a 204 "No Content" response with no body. The `no-store` header keeps
                    // the browser from caching the empty reply.
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.CreateWithOptions>(shell.environment,
                        4).Invoke(shell.environment, IntPtr.Zero, 204, "No Content",
                            "Cache-Control: no-store\r\n", out response));
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetHandle>(value,
                        5).Invoke(value, response));
                    page.Blocked++;
                } catch (Exception ex) {
                    page.FilterError = ex.Message;
                } finally {
                    if (deferral != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(deferral);
                    if (args != IntPtr.Zero)
                        Marshal.Release(args);
                    if (response != IntPtr.Zero)
                        Marshal.Release(response);
                }
            }
        }

        sealed class NavigationHandler {
            public MainForm shell;
            public WebViewPane page;

            public void OnNavigationCompleted(object sender,
                CoreWebView2NavigationCompletedEventArgs e) {
                // Stored either as "success" or as "error " followed by the web error status, for
                // example "error ConnectionAborted".
                page.NavigationResult = e.IsSuccess ? "success"
                    : "error " + e.WebErrorStatus;
                page.InvalidateActivity();
                if (e.IsSuccess)
                    page.ApplyScrollStyleAsync();
                shell.UpdatePageVisibility();
            }

            public void OnSourceChanged(object sender, object value) {
                // Fullscreen state is refreshed only for the page on screen, and never once
                // closing has begun.
                if (!shell.closing && page == shell.Current)
                    shell.UpdateFullscreenState();
            }
        }

        sealed class WebViewEventHandler {
            public NavigationHandler navigationHandler;
            public CoreWebView2Environment mediaEnvironment;
            public CoreWebView2 core;

            public void OnNewWindowRequested(object sender,
                CoreWebView2NewWindowRequestedEventArgs e) {
                // Marking the request as handled suppresses the separate popup window. Absolute
                // http or https targets open in the same view instead, and any other scheme or
                // malformed URI is dropped.
                e.Handled = true;
                Uri target;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target)
                    && (target.Scheme == "http" || target.Scheme == "https"))
                    core.Navigate(e.Uri);
            }

            /// <summary>
            /// The managed counterpart of `ResourceBlocker`. `IsBlockedUrl` receives the current
            /// `adsEnabled` flag, and any exception is stored in the page's `FilterError` so the
            /// request continues unanswered.
            /// </summary>
            public void OnWebResourceRequested(object sender,
                CoreWebView2WebResourceRequestedEventArgs e) {
                try {
                    if (AdBlocker.IsBlockedUrl(e.Request.Uri,
                        (int)e.ResourceContext, navigationHandler.shell.adsEnabled)) {
                        e.Response = mediaEnvironment.CreateWebResourceResponse(
                            null, 204, "No Content",
                            "Cache-Control: no-store\r\n");
                        navigationHandler.page.Blocked++;
                    }
                } catch (Exception ex) {
                    navigationHandler.page.FilterError = ex.Message;
                }
            }
        }
    }
}
