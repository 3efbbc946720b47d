/*
 * Creates and wires the embedded browser for each page, then holds small holder classes that run
 * diagnostic and test routines against the form. InitializeController builds a browser environment
 * in a per-page data folder, creates the controller inside the page's host control and hooks
 * navigation, fullscreen and new-window events. After each await it checks closing, because the
 * form can close while the browser is still being created. WebViewCallbacks is a second,
 * native-interop route to the same setup: it receives the finished controller and registers
 * handlers through WebView2Native. The command classes share a CommandArguments and forward to
 * MainForm routines.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Automation
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Async void, so any failure has to be caught here. The outer catch always clears
        /// Creating, and shows the error on the page only while the form is still open.
        /// page.NavigationResult records which stage was reached.
        /// </summary>
        private async void InitializeController(WebViewPane page)
        {
            NavigationHandler navigation = new NavigationHandler();
            navigation.page = page;
            navigation.shell = this;
            WebViewEventHandler events = new WebViewEventHandler();
            events.navigationHandler = navigation;
            // The page whose home equals Urls[4] gets its own profile folder and the
            // extension-based filter. Every other page shares the second folder and filters
            // requests in code instead.
            bool youtube = page.Home == Urls[4];
            string user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = "PoEHub";
            string profile = youtube ? "YouTubeBrowserData" : "TwitchBrowserData";
            string data = Path.Combine(user, root, profile);
            page.NavigationResult = "creating-environment";

            try
            {
                // The two Chromium flags keep the renderer running when the window is in the
                // background or covered. Without them, playback in a hidden page can be throttled.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, data, new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions
                {
                    AreBrowserExtensionsEnabled = true,
                    AdditionalBrowserArguments = "--disable-renderer-backgrounding --disable-backgrounding-occluded-windows"
                });

                events.mediaEnvironment = env;
                // Closing may have started during the await. Returning here stops a form that is
                // shutting down from getting a controller.
                if (closing) return;

                page.NavigationResult = "creating-view";
                page.ManagedController = await events.mediaEnvironment.CreateCoreWebView2ControllerAsync(page.ViewHost.Handle);
                // This controller was created after closing began, so it is closed at once rather
                // than left attached to a disposed host.
                if (closing)
                {
                    page.ManagedController.Close();
                    return;
                }

                // The first size matches the host's client area. QueueBrowserLayout at the end
                // adjusts it again with the rest of the layout.
                page.ManagedController.Bounds = page.ViewHost.ClientRectangle;
                page.ManagedController.DefaultBackgroundColor = Theme.Background;
                events.core = page.ManagedCore = page.ManagedController.CoreWebView2;
                events.core.NavigationCompleted += navigation.OnNavigationCompleted;
                // Fullscreen changes go to the same handler object as navigation completion.
                events.core.ContainsFullScreenElementChanged += navigation.OnSourceChanged;
                events.core.NewWindowRequested += events.OnNewWindowRequested;
                if (youtube)
                {
                    // An extension failure is kept inside this inner catch. The page still loads,
                    // but with FilterReady false and the message in FilterError.
                    try
                    {
                        // The extension folder is looked up next to the executable, not in the
                        // profile folder.
                        string extensionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YouTubeAdblock");
                        page.NavigationResult = "adding-extension";
                        page.Extension = await events.core.Profile.AddBrowserExtensionAsync(extensionPath);
                        // The starting enabled state comes from adsEnabled.
                        await page.Extension.EnableAsync(adsEnabled);
                        page.FilterReady = true;
                    }
                    catch (Exception ex)
                    {
                        page.FilterError = ex.Message;
                        page.FilterReady = false;
                    }
                }
                else
                {
                    // The "*" pattern over every resource context makes each request of this page
                    // raise WebResourceRequested, which OnWebResourceRequested then handles.
                    events.core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    events.core.WebResourceRequested += events.OnWebResourceRequested;
                    page.FilterReady = true;
                }
                if (closing) return;
                page.Creating = false;
                page.Message.Visible = false;
                page.Navigate(page.Home);
                UpdatePageVisibility();
                QueueBrowserLayout();
            }
            catch (Exception ex2)
            {
                page.Creating = false;
                if (!closing)
                {
                    page.Message.Text = ex2.Message;
                    page.Message.Visible = true;
                    page.Message.BringToFront();
                    page.FilterError = ex2.Message;
                }
            }
        }

        /// <summary>
        /// Native-callback route: Owner and page must both be set before the controller-ready
        /// callback fires.
        /// </summary>
        private sealed class WebViewCallbacks
        {
            public MainForm Owner;
            public WebViewPane page;

            public void OnControllerReady(int hr, IntPtr view)
            {
                if (Owner.closing) return;
                // A negative HRESULT means creation failed. The code goes to ShowBrowserError
                // instead of touching the pointer.
                if (hr < 0)
                {
                    Owner.ShowBrowserError(hr);
                    return;
                }
                try
                {
                    long token;
                    page.Creating = false;
                    page.Controller = view;
                    // The page keeps the raw controller pointer, so a reference is added to keep
                    // it alive for the page's use.
                    Marshal.AddRef(view);
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetStringResult>(view, 25)(view, out page.Web));
                    Owner.ConfigureResourceFilter(page);
                    // The handler objects are stored on the page so that they stay referenced
                    // while the native side can still call them. The registration tokens are not
                    // kept.
                    page.Popup = new NewWindow
                    {
                        Callback = OnNewWindowRequested
                    };
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.AddNewWindowRequested>(page.Web, 44)(page.Web, page.Popup, out token));
                    page.Done = new NavigationDone
                    {
                        Callback = OnNavigationDone
                    };
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.AddNavigationCompleted>(page.Web, 15)(page.Web, page.Done, out token));
                    page.Message.Visible = false;
                    page.UpdateBounds();
                    page.Navigate(page.Home);
                    Owner.UpdatePageVisibility();
                    Owner.QueueBrowserLayout();
                }
                catch (Exception ex)
                {
                    // The exception's HResult goes to the same error display as a failed creation
                    // result.
                    Owner.ShowBrowserError(ex.HResult);
                }
            }

            public void OnNewWindowRequested(IntPtr args)
            {
                try
                {
                    IntPtr ptr;
                    // The returned URL string is native memory. The finally below frees it even
                    // when conversion throws.
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetStringResult>(args, 3)(args, out ptr));
                    string url;
                    try
                    {
                        url = Marshal.PtrToStringUni(ptr);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(ptr);
                    }
                    WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.Localizer>(args, 6)(args, 1));
                    Uri parsed;
                    // Only absolute http or https URLs are opened, and in this same page rather
                    // than a new window. BeginInvoke runs Navigate on the form's UI thread.
                    if (Uri.TryCreate(url, UriKind.Absolute, out parsed) && (parsed.Scheme == "https" || parsed.Scheme == "http"))
                    {
                        Owner.BeginInvoke((Action)delegate
                        {
                            page.Navigate(url);
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while handling the request is shown in the status bar rather
                    // than thrown back into the native caller.
                    Owner.status.Text = ex.Message;
                }
            }

            public void OnNavigationDone(IntPtr args)
            {
                int ok;
                WebView2Native.GetComDelegate<WebView2Native.GetInt>(args, 3)(args, out ok);
                int err;
                WebView2Native.GetComDelegate<WebView2Native.GetInt>(args, 4)(args, out err);
                // For example, ok 0 with err 5 gives "error 5". Any non-zero ok counts as success.
                page.NavigationResult = ok != 0 ? "success" : "error " + err;
                page.InvalidateActivity();
                // The scroll style is applied only after a successful load, and is not awaited.
                if (ok != 0) page.ApplyScrollStyleAsync();
                Owner.UpdatePageVisibility();
                // The status message is shown only for the page that is currently selected, so
                // failures in background pages stay silent.
                if (ok == 0 && object.ReferenceEquals(page, Owner.Current)) Owner.status.Text = Localizer.Translate("Страница не загрузилась. Проверьте интернет и нажмите ↻. Код: ") + err;
            }
        }

        private async void EnableAdblock()
        {
            try
            {
                // A failure here, including a page that has no extension yet, is stored in
                // FilterError instead of being thrown.
                await pages[4].Extension.EnableAsync(true);
            }
            catch (Exception ex)
            {
                pages[4].FilterError = ex.Message;
            }
        }

        private sealed class CommandArguments
        {
            public string[] args;
        }

        private sealed class CraftTestSetup
        {
            public string directory;
            public string database;
        }

        private sealed class CraftTestRunner
        {
            public CraftTestSetup Storage;
            public CommandArguments Arguments;
            public MainForm app;

            /// <summary>
            /// Throws when the craft tab is not visible, or the browser tools are visible, either
            /// while the overlay is on or after it is turned off. The full checks run only once
            /// both states have passed.
            /// </summary>
            public async Task RunOverlayToggle()
            {
                app.selfTest = false;
                app.overlayToggle.Checked = true;
                app.SelectPage(7);
                if (!app.craftTracker.Visible || app.browserTools.Visible) throw new Exception("Craft tab visibility in overlay");
                // Waits for the tracker's pending work to finish before the overlay is switched
                // off.
                await app.craftTracker.Pending;
                app.overlayToggle.Checked = false;
                if (!app.craftTracker.Visible || app.browserTools.Visible) throw new Exception("Craft tab visibility after closing overlay");
                await app.craftTracker.RunAllChecksAsync(Storage.database, Storage.directory);
                app.RunSelfChecks();
                app.RunOverlayIconChecks();
            }
        }

        private sealed class StartupCommand
        {
            public CommandArguments Arguments;
            public MainForm app;

            public Task RunInitialize()
            {
                return app.RunTwitchHomeTest();
            }
        }

        private sealed class ExpeditionTestRunner
        {
            public CommandArguments Arguments;
            public MainForm app;

            public Task ImportStash()
            {
                // Needs at least three arguments; with fewer, indexing throws.
                return app.stashTracker.RunExpeditionTestAsync(Arguments.args[1], Arguments.args[2]);
            }
        }

        private sealed class CaptureTestCommand
        {
            public CommandArguments Arguments;
            public MainForm app;

            /// <summary>
            /// The report goes to a relative path, so it lands in the current working directory. It
            /// is the capture report followed by the affinity test output on the next line.
            /// </summary>
            public async Task CaptureTest()
            {
                string path = "capture-test.txt";
                string output = await CaptureTests.RunCaptureReportAsync(app);
                File.WriteAllText(path, output + Environment.NewLine + app.stashTracker.RunNativeAffinityTest());
            }
        }

        private sealed class RefreshCommand
        {
            public CommandArguments Arguments;
            public MainForm app;

            public Task Refresh()
            {
                app.RunRuntimeChecks();
                return Task.FromResult(0);
            }
        }

        private sealed class BrowserTestRunner
        {
            public CommandArguments Arguments;
            public MainForm app;

            public Task Reset()
            {
                return app.RunBrowserTestAsync();
            }
        }

        private sealed class LocalizationTestRunner
        {
            public CommandArguments Arguments;
            public MainForm app;

            public Task Show()
            {
                app.TranslationChecker();
                return Task.FromResult(0);
            }
        }

        private sealed class IntegrationTestRunner
        {
            public CommandArguments Arguments;
            public MainForm app;

            public Task Open()
            {
                // With only one argument, null is passed instead of a second value.
                return app.RunStashIntegrationTest(Arguments.args.Length > 1 ? Arguments.args[1] : null);
            }
        }

        private sealed class DiagnosticCloseHandler
        {
            public HotkeyListener diagnostic;

            public void OnFormClosed(object sender, FormClosedEventArgs e)
            {
                // Disposes the hotkey listener when the form closes.
                diagnostic.Dispose();
            }
        }

        /// <summary>
        /// Async void wrapper, so the awaited pass can be started from event handlers. An exception
        /// thrown inside it is raised on the UI synchronization context.
        /// </summary>
        private async void RefreshStashBounds()
        {
            await stashTracker.Watcher1PassAsync();
        }

        /// <summary>
        /// This wrapper and the two below run the same OnStashAutomaticChangedAsync and differ only
        /// in name.
        /// </summary>
        private async void OnOverlayChecked()
        {
            await OnStashAutomaticChangedAsync();
        }

        private async void FlushStashAutomatic()
        {
            await OnStashAutomaticChangedAsync();
        }

        private async void DrainStashAutomatic()
        {
            await OnStashAutomaticChangedAsync();
        }
    }
}
