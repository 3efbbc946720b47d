/*
 * Runs an end-to-end check of the form's embedded browser pages and throws an exception with a
 * descriptive message at the first expectation that fails. It first confirms that remote browsers
 * are created lazily. Then, for each of the first six pages, it loads a local test document,
 * checks bounds and write counting, hides the page to confirm that suspension freezes timers and
 * media, and shows it again to confirm that the DOM, form text and scroll survive. Later stages
 * cover hidden navigation, rapid switching, resource filtering, overlay mode, hiding, minimizing
 * and settings. Each stage waits through PollUntil with a timeout in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Automation
{
internal partial class MainForm : Form
{
    async Task RunBrowserTestAsync() {
        selfTest=false;
        // Shell motion is enabled here and cleared only at the very end of the run.
        allowShellMotionForTest=true;timer.Start();
        // Before anything is saved, no non-local page may be ready or creating, which shows that
        // browsers are not started eagerly.
        if(pages.Where(IsNotLocalPage).Any(IsReadyOrCreatingPage)) throw new Exception("Browser started before first use");
        // Saving is expected to start the first page, and it gets 15 seconds to become ready.
        OnSaveClicked();
        await PollUntil(IsFirstPageReady,"Trade initialization",15000);
        // Pages after the first that have not been visited yet must still have no tab browser.
        if(pages.Skip(1).Where(IsNotLocalTab).Any(IsReadyOrCreatingTab)) throw new Exception("Unvisited page allocated a browser");
        // Integrated tracking is turned on here so later checks can confirm that suspension and
        // settings never stop it. It is turned off again near the end.
        await stashTracker.ApplyModeAsync(true,stashTracker.IntegratedLeagueName,"Adaptive",false);
        var expected=new List<string>();
        for(int i=0;i<6;i++) {
            NavigateToPage(i);
            var page=pages[i];
            try {
                // This is each page's first creation, so it gets the longest wait in the run.
                await PollUntil(()=>page.IsReady&&!page.Creating,"Initialize page "+i,45000);
            } catch(Exception ex) {
                // Wraps the timeout with the page's state fields so the failure message shows
                // which stage stalled.
                throw new Exception("Initialize page "+i+"; ready="+page.IsReady+"; creating="+page.Creating+"; stage="+page.NavigationResult+"; error="+page.FilterError+"; message="+page.Message.Text,ex);
            }
            if(i==5&&(page.ManagedController==null||!page.FilterReady||page.Extension!=null)) throw new Exception("Twitch managed media profile/filter configuration");
            // Reset first so the poll waits for this navigation's own result rather than a stale
            // "success".
            page.NavigationResult="pending";
            page.NavigateToHtml("<!doctype html><input value='kept-"+i+"'><video muted autoplay loop src='"+CreateSilentAudioUri()+"'></video><div style='height:4000px'></div><script>window.tag='page-"+i+"';window.ticks=0;setInterval(()=>window.ticks++,50);document.querySelector('video').play();</script>");
            await PollUntil(()=>page.NavigationResult=="success","Local test navigation "+i,15000);
            page.UpdateBounds();
            // Bounds are checked through whichever controller the page uses. A native controller's
            // rectangle must start at the origin and match the host's width and height.
            if(page.ManagedController!=null) {
                if(page.ManagedController.Bounds!=page.ViewHost.ClientRectangle) throw new Exception("Managed framed bounds "+i);
            } else {
                WebView2Native.Rect bounds;
                WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetRect>(page.Controller,5).Invoke(page.Controller,out bounds));
                if(bounds.Left!=0||bounds.Top!=0||bounds.Right!=page.ViewHost.Width||bounds.Bottom!=page.ViewHost.Height) throw new Exception("Native framed bounds "+i);
            }
            // Scrolls to y=700 so the later resume check has a scroll position to compare. The 250
            // ms delay gives the scroll and the injected scrollbar style time to apply.
            await page.RunScriptAsync("scrollTo(0,700)");
            await Task.Delay(250);
            if(await page.RunScriptAsync("!!document.getElementById('__poeHubScrollStyle')")!="true") throw new Exception("Scrollbar theme missing on page "+i);
            // Takes a snapshot of both write counters: 100 updates with unchanged state must leave
            // both counters unchanged.
            var visibilityWrites=page.VisibilityWrites;
            var boundsWrites=page.BoundsWrites;
            for(int n=0;n<100;n++) {
                page.UpdateVisibility(true);
                page.UpdateBounds();
            }
            if(page.VisibilityWrites!=visibilityWrites||page.BoundsWrites!=boundsWrites) throw new Exception("Unchanged browser state still writes to controller");
            // After ResetViewport, one update of each kind must write exactly once. For example,
            // counters 7 and 3 must become 8 and 4.
            page.ResetViewport();
            page.UpdateBounds();
            page.UpdateVisibility(true);
            if(page.BoundsWrites!=boundsWrites+1||page.VisibilityWrites!=visibilityWrites+1) throw new Exception("Explicit viewport invalidation failed");
            var before=await LoadPageStateAsync(page);
            if((string)before["tag"]!="page-"+i) throw new Exception("Local page not ready");
            // Switching to page 6 hides page i, which must then report Suspended.
            NavigateToPage(6);
            try {
                await PollUntil(()=>page.Suspended,"Page did not suspend "+i,15000);
            } catch(Exception ex) {
                throw new Exception("Suspend page "+i+" error="+page.ActivityError+" host="+page.Host.Visible+" managed="+(page.ManagedController!=null?page.ManagedController.IsVisible.ToString():"native"),ex);
            }
            var whileAsleep=await LoadPageStateAsync(page);if(!page.Suspended||!Convert.ToBoolean(whileAsleep["paused"])) throw new Exception("Media not paused while asleep "+i);
            // If the page kept running, the 50 ms counter would gain about 13 in 650 ms. At most 1
            // is allowed. Reading state must also not wake the page.
            await Task.Delay(650);
            var unchanged=await LoadPageStateAsync(page);
            if(!page.Suspended) throw new Exception("Read-only probe woke browser "+i);
            if(stashTracker.IntegratedTracking==false) throw new Exception("Suspension stopped tracker");
            NavigateToPage(i);
            await PollUntil(()=>!page.Suspended,"Page did not resume "+i,15000);
            await Task.Delay(70);
            var after=await LoadPageStateAsync(page);
            // Tag, input text and scroll y, with 2 pixels of slack, must match the snapshot taken
            // before suspension.
            if((string)after["tag"]!=(string)before["tag"]||(string)after["text"]!=(string)before["text"]||Math.Abs(Convert.ToInt32(after["y"])-Convert.ToInt32(before["y"]))>2) throw new Exception("Page state reset "+i);
            var ticks=Convert.ToInt32(unchanged["ticks"])-Convert.ToInt32(whileAsleep["ticks"]);
            if(ticks>1) throw new Exception("Background script kept running "+i+" ticks="+ticks);
            // The video must be playing both before suspension and after resume. On failure, the
            // saved-media count and video state are added to the message.
            if((Convert.ToBoolean(before["paused"])||Convert.ToBoolean(after["paused"])))
                throw new Exception("Active media did not resume "+i+" before="+before["paused"]+" after="+after["paused"]+" details="+await page.RunScriptAsync("({saved:window.__poeHubPausedMedia?.length,muted:document.querySelector('video').muted,ready:document.querySelector('video').readyState,error:document.querySelector('video').error?.message})"));
            expected.Add("PASS page "+i+": suspended/resumed, DOM marker, form text, scroll and video element retained; 650ms background timer delta="+ticks);
            // Progress is rewritten after every page, so pages that passed stay on disk even if a
            // later one fails.
            File.WriteAllText("browser-progress.txt",string.Join(Environment.NewLine,expected));
        }
        // With every remote page asleep, page 0 is navigated while hidden. It must load, suspend
        // again, and keep the new document's tag once shown.
        NavigateToPage(6);
        await PollUntil(AreAllNonLocalSuspended,"Prepare hidden navigation",15000);
        var p=pages[0];p.NavigationResult="pending";
        p.NavigateToHtml("<input value='background-navigation'><script>window.tag='background-navigation';</script>");
        await PollUntil(()=>p.NavigationResult=="success","Hidden document navigation",15000);
        await PollUntil(()=>p.Suspended,"Navigated background page did not suspend",15000);
        NavigateToPage(0);
        await PollUntil(()=>!p.Suspended,"Navigated background page did not resume",15000);
        // The script result arrives JSON-encoded, so the expected string includes its quotes.
        if(await p.RunScriptAsync("window.tag")!="\"background-navigation\"") throw new Exception("Hidden document state lost");
        // The rapid sequence ends back on page 0, so only the secondary pages should end up
        // suspended.
        foreach(var i in new[]{0,1,2,3,4,0}) NavigateToPage(i);
        await PollUntil(AreSecondaryPagesSuspended,"Rapid switching left the wrong page asleep",15000);
        adsEnabled=true;
        int[] expectedBlocks=new[]{0,5};
        // Blocked is compared with a snapshot taken before navigation, so only blocks caused by
        // this image request count.
        foreach(var i in expectedBlocks) {
            NavigateToPage(i);
            var filtered=pages[i];var blocked=filtered.Blocked;
            filtered.NavigateToHtml("<img src='https://cdn.nitropay.com/poehub-suspend-test.png'>");
            await PollUntil(()=>filtered.Blocked>blocked,"Resource filter not restored "+i,15000);
        }
        // With the overlay on page 4, page 4 must stay active and every other non-local page must
        // suspend.
        NavigateToPage(4);overlayToggle.Checked=true;
        await PollUntil(IsFourthPageActive,"Visible overlay suspended",15000);
        foreach(var inactive in pages.Where(IsNonLocalOtherPage)) {
            await PollUntil(()=>inactive.Suspended,"Inactive overlay browser not suspended",15000);
        }
        // The overlay is turned off before switching and on again for page 5, whose layout must
        // match page 4's: half the normal minimum width and a 240-wide brand.
        overlayToggle.Checked=false;NavigateToPage(5);overlayToggle.Checked=true;
        await PollUntil(IsFifthPageActive,"Twitch overlay did not resume",15000);
        if(MinimumSize.Width!=normalMinimum.Width/2||brand.Width!=240) throw new Exception("Twitch overlay differs from YouTube");
        // Hiding, minimizing and opening settings must each suspend browsers. Showing and
        // restoring must resume the current one.
        Hide();
        await PollUntil(AreAllRemoteSuspended,"Hidden hub browsers active",15000);
        Show();
        await PollUntil(IsCurrentActive,"Restore did not resume overlay",15000);
        WindowState=FormWindowState.Minimized;
        await PollUntil(AreAllTabsSuspended,"Minimized hub browsers active",15000);
        WindowState=FormWindowState.Normal;
        await PollUntil(IsCurrentRunning,"Unminimize did not resume browser",15000);
        SetSettingsOpen(true);
        await PollUntil(AreAllLocalSuspended,"Settings did not suspend browsers",15000);
        // The tracker must still be running after all the suspensions, and only then is it
        // switched off.
        if(stashTracker.IntegratedTracking==false) throw new Exception("Tracker interrupted");
        await stashTracker.ApplyModeAsync(false,stashTracker.IntegratedLeagueName,"Adaptive",false);
        FinishShellAnimation();
        allowShellMotionForTest=false;
        // The final summary goes to a separate file from the per-page progress file.
        expected.Add("PASS lazy initialization, native WebView2 tabs, managed YouTube/Twitch, ad filter, active overlay, hide/restore, minimize/restore, settings and independent tracker");
        File.WriteAllText("browser-test.txt",string.Join(Environment.NewLine,expected));
    }
}
}
