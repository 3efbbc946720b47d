/*
 * Opens the main window on the UI thread and drives its browser through private fields and methods
 * reached by the Field and Call helpers. The tests check the address bar and status text when
 * switching tabs, and how the back, forward and home buttons follow page history. They also check
 * the ad filter, by listening to resource requests through the web view's native COM interface.
 * Every test starts from Open, which waits until the first page has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Automation;
using Controls;
using Widgets;
using Xunit;
using static TestSupport;

public class BrowserTests
{
    // The window as the program's check modes make it; the browser starts the way its browser check starts it.
    static MainForm Open()
    {
        var form = new MainForm(true, true, null);
        form.Show();
        Call(form, "OnSaveClicked");
        // Waits up to 10 s, so every later assertion begins from a completed first navigation.
        Until(() => Field<WebViewPane[]>(form, "pages")[0].NavigationResult == "success", 10000);
        return form;
    }

    /// <summary>
    /// Runs UpdateUi and pumps pending messages before returning the address box, so each address
    /// assertion reads the bar after the latest change.
    /// </summary>
    static TextBox Refresh(MainForm form) { Call(form, "UpdateUi"); Application.DoEvents(); return Field<TextBox>(form, "address"); }

    [Fact]
    public void TabsOpenTheirPagesInTheRuntimeAndTheBarShowsTheUrl() => UiThread.Run(() =>
    {
        using (var form = Open())
        {
            var pages = Field<WebViewPane[]>(form, "pages");
            Assert.Equal("https://ru.pathofexile.com/trade2", Refresh(form).Text);
            Assert.Equal("Неофициальное приложение • Торговля PoE 2", Field<Label>(form, "status").Text);
            // The second page is not ready or being created before its tab is clicked; clicking it
            // starts the creation and load awaited below.
            Assert.False(pages[1].IsReady || pages[1].Creating);
            Field<IconButton[]>(form, "tabs")[1].PerformClick();
            Until(() => pages[1].NavigationResult == "success", 10000);
            Assert.Equal("https://poe.ninja/poe2/builds", Refresh(form).Text);
            Assert.Equal("Неофициальное приложение • Билды PoE 2", Field<Label>(form, "status").Text);
            // After the switch only the selected page's host is visible.
            Assert.True(pages[1].Host.Visible && !pages[0].Host.Visible);
            form.Close();
        }
    });

    [Fact]
    public void BackForwardAndHomeFollowThePageHistory() => UiThread.Run(() =>
    {
        using (var form = Open())
        {
            var page = Field<WebViewPane[]>(form, "pages")[0];
            Button back = Field<NavButton>(form, "back"), forward = Field<NavButton>(form, "forward");
            Button home = Field<FlowLayoutPanel>(form, "browserTools").Controls.OfType<Button>().Single(b => b.Text == "⌂");
            const string Home = "https://ru.pathofexile.com/trade2", Search = "https://ru.pathofexile.com/trade2/search/poe2/Standard";
            // Trace: Home then Search gives back only; back to Home gives forward only; forward
            // returns to Search; back goes to Home again, and Home then loads as a new entry,
            // which enables back and clears forward.
            page.Navigate(Search);
            Assert.Equal(Search, Refresh(form).Text);
            Assert.True(back.Enabled && !forward.Enabled);
            back.PerformClick();
            Assert.Equal(Home, Refresh(form).Text);
            Assert.True(!back.Enabled && forward.Enabled);
            forward.PerformClick();
            Assert.Equal(Search, Refresh(form).Text);
            back.PerformClick();
            // The address after this back step is not asserted; the bar is only refreshed before
            // Home is clicked.
            Refresh(form);
            home.PerformClick();
            Assert.Equal(Home, Refresh(form).Text);
            Assert.True(back.Enabled && !forward.Enabled);
            form.Close();
        }
    });

    [Fact]
    public void AdFilterAnswersBlockedHostsWith204AndTheButtonTurnsItOff() => UiThread.Run(() =>
    {
        using (var form = Open())
        {
            var page = Field<WebViewPane[]>(form, "pages")[0];
            Button ads = Field<Button>(form, "adButton");
            var answers = new List<string>();
            // A handler added after the program's own sees the response the browser would get.
            var probe = new ResourceRequested { Callback = args =>
            {
                IntPtr request, uri, response;
                // The request comes from the event args and its URI from the request; the response
                // also comes from the args, and a null response is recorded as status 0.
                WebView2Native.GetComDelegate<WebView2Native.GetStringResult>(args, 3)(args, out request);
                WebView2Native.GetComDelegate<WebView2Native.GetStringResult>(request, 3)(request, out uri);
                WebView2Native.GetComDelegate<WebView2Native.GetStringResult>(args, 4)(args, out response);
                int status = 0;
                if (response != IntPtr.Zero) { WebView2Native.GetComDelegate<WebView2Native.GetInt>(response, 6)(response, out status); Marshal.Release(response); }
                answers.Add(new Uri(Marshal.PtrToStringUni(uri)).Host + " " + status);
                // The URI string is freed and the request reference released; the response was
                // released above.
                Marshal.FreeCoTaskMem(uri); Marshal.Release(request);
            } };
            long token;
            // Registers the probe on the first page's web view so it sees both image requests of
            // the HTML below.
            WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.AddResourceRequested>(page.Web, 55)(page.Web, probe, out token));
            // Two images: the first on a host the filter blocks, the second on one it lets
            // through.
            const string Html = "<img src='https://cdn.nitropay.com/banner.png'><img src='https://poe2db.tw/logo.png'>";
            Refresh(form);
            Assert.Equal("Без рекламы: вкл", ads.Text);
            page.NavigateToHtml(Html);
            // With the filter on, the blocked host gets a 204 answer, the other host gets no
            // response (0), and exactly one block is counted.
            Assert.Equal(new[] { "cdn.nitropay.com 204", "poe2db.tw 0" }, answers);
            Assert.Equal(1, page.Blocked);
            Assert.Equal("", page.FilterError);

            ads.PerformClick();
            Refresh(form);
            Assert.Equal("Без рекламы: выкл", ads.Text);
            // Switching the filter off writes "off" to adblock.txt in local application data.
            Assert.Equal("off", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHub", "adblock.txt")));
            answers.Clear();
            page.NavigateToHtml(Html);
            // With the filter off, neither host is answered and the block count is back to 0.
            Assert.Equal(new[] { "cdn.nitropay.com 0", "poe2db.tw 0" }, answers);
            Assert.Equal(0, page.Blocked);

            ads.PerformClick();
            Refresh(form);
            Assert.Equal("Без рекламы: вкл", ads.Text);
            form.Close();
        }
    });
}
