/*
 * Wraps one browser pane that runs either on the managed WebView2 objects
 * (ManagedCore/ManagedController) or on raw COM pointers (Web/Controller); every operation checks
 * for the managed object first and otherwise calls native vtable slots. The pane can also be
 * local, with an OverlayForm tracker in place of a browser. UpdateVisibility drives
 * SetActivityAsync, which pauses or resumes page media and suspends or resumes the browser. Bounds
 * and visibility writes are cached per controller and skipped when nothing changed, and
 * ReleaseResources tears everything down.
 */
using System;
using System.Runtime.InteropServices;

namespace Automation
{
    internal class WebViewPane
    {
        /// <summary>
        /// Adds currently playing video/audio to the elements kept from earlier pauses that are
        /// still in the document, removes duplicates through a Set, and pauses them all, so
        /// repeated hides do not lose track of media paused earlier.
        /// </summary>
        const string PauseMedia="(()=>{const before=(window.__poeHubPausedMedia||[]).filter(m=>m.isConnected);const playing=Array.from(document.querySelectorAll('video,audio')).filter(m=>!m.paused&&!m.ended);window.__poeHubPausedMedia=Array.from(new Set(before.concat(playing)));window.__poeHubPausedMedia.forEach(m=>m.pause());return true;})()";
        /// <summary>
        /// Clears the stored list before replaying its still-connected elements; rejected play()
        /// promises are caught so autoplay refusals raise no unhandled error.
        /// </summary>
        const string ResumeMedia="(()=>{const list=window.__poeHubPausedMedia||[];delete window.__poeHubPausedMedia;list.forEach(m=>{if(m.isConnected){const p=m.play();if(p&&p.catch)p.catch(()=>{});}});return true;})()";
        /// <summary>
        /// Interface pointer obtained by EnsureActivity from Web; it holds a reference until
        /// ReleaseActivity releases it.
        /// </summary>
        nint activity=IntPtr.Zero;
        bool wantedActive,activityInitialized,activityBusy,activitySettled;
        /// <summary>
        /// Bumped on every wanted-state change and by InvalidateActivity/ReleaseActivity; a running
        /// SetActivityAsync compares it with its captured copy to detect that it is stale.
        /// </summary>
        int activityVersion;
        public bool Creating;
        public bool IsLocal;
        public OverlayForm LocalTracker;
        public Microsoft.Web.WebView2.Core.CoreWebView2 ManagedCore;
        public Microsoft.Web.WebView2.Core.CoreWebView2Controller ManagedController;
        public Microsoft.Web.WebView2.Core.CoreWebView2BrowserExtension Extension;
        public System.Windows.Forms.Panel Host;
        public System.Windows.Forms.Label Message;
        public IntPtr Controller,Web;
        public ControllerReady Ready;
        public NewWindow Popup;
        public NavigationDone Done;
        public ResourceRequested Resource;
        public int Blocked;
        public bool FilterReady;
        public string Home;
        public string ActivityError="",FilterError="",NavigationResult="pending";
        /// <summary>
        /// Native vtable signatures take the interface pointer as their first argument; the result
        /// objects are handed to the browser as completion callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SuspendCompletedCallback(IntPtr self,ISuspendResult handler);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ScriptCompletedCallback(IntPtr self,[MarshalAs(UnmanagedType.LPWStr)]string script,IScriptResult handler);
        /// <summary>
        /// Only needed on the native path: local and managed panes, or a pane with no Web, never
        /// query it, and an already-held pointer is reused.
        /// </summary>
        void EnsureActivity(){if(IsLocal||ManagedCore!=null||Web==IntPtr.Zero||activity!=IntPtr.Zero)return;
            var transferId=new Guid("A0D6DF20-3B92-416D-AA0C-437A9C727857");
            WebView2Native.ThrowIfFailed(Marshal.QueryInterface(Web,ref transferId,out activity));}
        /// <summary>
        /// Any failure, including a failed interface query, reads as not suspended.
        /// </summary>
        public bool Suspended{get{try{if(!IsReady||IsLocal)return false;if(ManagedCore!=null)return ManagedCore.IsSuspended;EnsureActivity();int result;WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetInt>(activity,70).Invoke(activity,out result));return result!=0;}catch{return false;}}}
        /// <summary>
        /// Local or not-ready panes get the string "null" without running anything; the native path
        /// completes the returned task from ScriptResultWaiter.
        /// </summary>
        public System.Threading.Tasks.Task<string>RunScriptAsync(string script){var box=new ScriptResultWaiter();if(!IsReady||IsLocal)return System.Threading.Tasks.Task.FromResult("null");if(ManagedCore!=null)return ManagedCore.ExecuteScriptAsync(script);EnsureActivity();
            box.result=new System.Threading.Tasks.TaskCompletionSource<string>();
            WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<ScriptCompletedCallback>(Web,29).Invoke(Web,script,new ScriptResult{Completed=new Action<int,string>(box.OnScriptCompleted)}));return box.result.Task;}
        System.Threading.Tasks.Task<bool>TrySuspendAsync(){var box=new SuspendResultWaiter();if(ManagedCore!=null)return ManagedCore.TrySuspendAsync();EnsureActivity();
            box.result=new System.Threading.Tasks.TaskCompletionSource<bool>();
            WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<SuspendCompletedCallback>(activity,68).Invoke(activity,new SuspendResult{Completed=new Action<int,int>(box.OnSuspendCompleted)}));return box.result.Task;}
        void Resume(){if(!IsReady||IsLocal)return;if(ManagedCore!=null){ManagedCore.Resume();return;}EnsureActivity();WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.Close>(activity,69).Invoke(activity));}
        /// <summary>
        /// A negative HRESULT faults the task with the matching exception; otherwise the returned
        /// text becomes the result.
        /// </summary>
        sealed class ScriptResultWaiter{public System.Threading.Tasks.TaskCompletionSource<string> result;public void OnScriptCompleted(int errorCode,string text){if(errorCode<0){result.TrySetException(Marshal.GetExceptionForHR(errorCode));return;}result.TrySetResult(text);}}
        /// <summary>
        /// Never faults: a failing HRESULT or a zero success flag both yield false.
        /// </summary>
        sealed class SuspendResultWaiter{public System.Threading.Tasks.TaskCompletionSource<bool> result;public void OnSuspendCompleted(int errorCode,int successful){result.TrySetResult(errorCode>=0&&successful!=0);}}
        /// <summary>
        /// Applies the latest wanted state one operation at a time. Example: hide starts (version
        /// 1); during the media pause a show arrives, sets wantedActive and version 2, and returns
        /// because busy; the hide sees the changed version, skips suspending, and the finally
        /// re-runs with true.
        /// </summary>
        public async void SetActivityAsync(bool active)
        {
            if(IsLocal)return;
            var changed=wantedActive!=active;
            if(changed){wantedActive=active;activityVersion++;}
            if(!IsReady||activityBusy)return;
            // UpdateVisibility calls this on every pass, so an unchanged, already settled state
            // does no work; an unsettled one (suspend returned false) is retried.
            if(!changed&&activityInitialized&&activitySettled)return;
            activityInitialized=true;activityBusy=true;var version=activityVersion;
            try {
                if(active){
                    Resume();await RunScriptAsync(ResumeMedia);activitySettled=true;
                }else{
                    // Already suspended means media was handled before, so the state counts as
                    // settled without rerunning the pause script.
                    if(Suspended){activitySettled=true;ActivityError="";return;}
                    await RunScriptAsync(PauseMedia);
                    // Short delay between pausing media and suspending; the version check after it
                    // drops the suspend if the wish changed meanwhile.
                    await System.Threading.Tasks.Task.Delay(100);
                    if(version!=activityVersion||wantedActive)return;
                    activitySettled=await TrySuspendAsync();
                }ActivityError="";
            }catch(Exception ex){ActivityError=ex.Message;activityInitialized=false;activitySettled=false;}
            finally{activityBusy=false;
                // Catches requests that arrived while busy; clearing activityInitialized prevents
                // the unchanged-state shortcut from skipping the rerun.
                if(IsReady&&version!=activityVersion){activityInitialized=false;SetActivityAsync(wantedActive);}
            }
        }
        /// <summary>
        /// Forces the next SetActivityAsync to reapply the state; a call in progress also sees the
        /// bumped version and re-runs when it ends.
        /// </summary>
        public void InvalidateActivity(){activityVersion++;activityInitialized=false;activitySettled=false;}
        /// <summary>
        /// Also drops the bounds and visibility caches, so a later controller gets fresh writes.
        /// </summary>
        public void ReleaseActivity(){activityVersion++;activityInitialized=false;activitySettled=false;ResetViewport();if(activity!=IntPtr.Zero){Marshal.Release(activity);activity=IntPtr.Zero;}}
        public async void ApplyScrollStyleAsync(){try{
            // Reuses one style element by id, so repeated calls replace its rules instead of
            // adding more; errors are ignored.
            const string Script="(()=>{let s=document.getElementById('__poeHubScrollStyle');if(!s){s=document.createElement('style');s.id='__poeHubScrollStyle';(document.head||document.documentElement).appendChild(s);}s.textContent=':root,*{scrollbar-width:thin!important;scrollbar-color:#9d8961 #171611!important}::-webkit-scrollbar{width:10px;height:10px}::-webkit-scrollbar-track{background:#171611}::-webkit-scrollbar-thumb{background:#9d8961;border:3px solid #171611;border-radius:8px}::-webkit-scrollbar-thumb:hover{background:#e3c58e}::-webkit-scrollbar-button{display:none}::-webkit-scrollbar-corner{background:#171611}';return true;})()";
            await RunScriptAsync(Script);
        }catch{}}
        public void NavigateToHtml(string html){if(ManagedCore!=null){ManagedCore.NavigateToString(html);return;} WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetText>(Web,6).Invoke(Web,html));}
        /// <summary>
        /// A local pane counts as ready without any browser object.
        /// </summary>
        public bool IsReady{get{return IsLocal||Web!=IntPtr.Zero||ManagedCore!=null;}}
        /// <summary>
        /// Before a native Web exists, Home stands in as the source.
        /// </summary>
        public string Source{get{return ManagedCore==null?(Web==IntPtr.Zero?Home:WebView2Native.GetString(Web)):ManagedCore.Source;}}
        /// <summary>
        /// Without Web the value stays 0, so the native path reports false.
        /// </summary>
        public bool CanGoBack{get{if(ManagedCore!=null)return IsReady&&ManagedCore.CanGoBack;int v=0;if(Web!=IntPtr.Zero)WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetInt>(Web,38).Invoke(Web,out v));return v!=0;}}
        public bool CanGoForward{get{if(ManagedCore!=null)return IsReady&&ManagedCore.CanGoForward;int v=0;if(Web!=IntPtr.Zero)WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.GetInt>(Web,39).Invoke(Web,out v));return v!=0;}}
        /// <summary>
        /// On the managed path only 31, 40 and 41 do anything (reload, back, forward); on the
        /// native path the command number is used directly as the vtable slot to call.
        /// </summary>
        public void SendNavigationCommand(int command){if(IsLocal||!IsReady)return;if(ManagedCore!=null){if(command==31)ManagedCore.Reload();if(command==40&&CanGoBack)ManagedCore.GoBack();if(command==41&&CanGoForward)ManagedCore.GoForward();}else WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.Close>(Web,command).Invoke(Web));}
        /// <summary>
        /// A FramedPanel hosts the browser in its inner View, so sizing uses that panel instead of
        /// the frame.
        /// </summary>
        public System.Windows.Forms.Panel ViewHost{get{var framed=Host as global::Controls.FramedPanel;return framed!=null?framed.View:Host;}}
        IntPtr viewportController,visibleController;
        Microsoft.Web.WebView2.Core.CoreWebView2Controller viewportManaged,visibleManaged;
        System.Drawing.Rectangle viewportBounds;bool hasViewport;bool? lastVisible;
        internal int BoundsWrites,VisibilityWrites;
        public void ResetViewport(){hasViewport=false;lastVisible=null;viewportManaged=visibleManaged=null;viewportController=visibleController=IntPtr.Zero;}
        /// <summary>
        /// Local panes only resize the tracker to the host's client area. Otherwise zero-sized
        /// areas are skipped, and a write happens only when the controller or the bounds differ
        /// from the cached ones.
        /// </summary>
        public void UpdateBounds(){
            if(IsLocal&&LocalTracker!=null){var size=new System.Drawing.Rectangle(System.Drawing.Point.Empty,Host.ClientSize);if(LocalTracker.Bounds!=size){LocalTracker.Bounds=size;LocalTracker.PerformLayout();}return;}
            var client=ViewHost.ClientRectangle;
            if(client.Width<=0||client.Height<=0)return;
            if(hasViewport&&viewportController==Controller&&ReferenceEquals(viewportManaged,ManagedController)&&viewportBounds==client)return;
            if(ManagedController!=null){ManagedController.Bounds=client;BoundsWrites++;} else if(Controller!=IntPtr.Zero&&ViewHost.IsHandleCreated){
                // The rectangle starts at the origin, so Right/Bottom equal the client
                // width/height.
                WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetBounds>(Controller,6).Invoke(Controller,new WebView2Native.Rect(){Right=client.Width,Bottom=client.Height}));BoundsWrites++;
            }else return;
            // Cached only after a real write; when no controller or handle exists the method
            // returns earlier and the next call tries again.
            viewportController=Controller;viewportManaged=ManagedController;viewportBounds=client;hasViewport=true;
        }
        public void UpdateVisibility(bool visible)
        {
            if(Host.Visible!=visible)Host.Visible=visible;
            // Shown only if requested, the host is actually visible (which includes its parents),
            // and the form is not minimized.
            var form=Host.FindForm();var show=visible&&Host.Visible&&(form==null||form.WindowState!=System.Windows.Forms.FormWindowState.Minimized);
            // Writes again whenever the shown state changes or either controller object has been
            // swapped.
            if(!lastVisible.HasValue||lastVisible.Value!=show||visibleController!=Controller||!ReferenceEquals(visibleManaged,ManagedController)){
                if(ManagedController!=null){ManagedController.IsVisible=show;VisibilityWrites++;}
                if(Controller!=IntPtr.Zero){WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.Localizer>(Controller,4).Invoke(Controller,show?1:0));VisibilityWrites++;}
                lastVisible=show;visibleController=Controller;visibleManaged=ManagedController;
            }
            // Runs on every call; SetActivityAsync itself ignores repeats that are already
            // settled.
            SetActivityAsync(show);
        }
        public void Navigate(string s)
        {if(ManagedCore!=null&&IsReady)ManagedCore.Navigate(s);else if(Web!=IntPtr.Zero)WebView2Native.ThrowIfFailed(WebView2Native.GetComDelegate<WebView2Native.SetText>(Web,5).Invoke(Web,s));}
        public void ReleaseResources()
        {ReleaseActivity();if(LocalTracker!=null){LocalTracker.Close();LocalTracker.Dispose();LocalTracker=null;}
            if(ManagedController!=null){ManagedController.Close();ManagedController=null;ManagedCore=null;Extension=null;}
            if(Controller!=IntPtr.Zero)WebView2Native.GetComDelegate<WebView2Native.Close>(Controller,24).Invoke(Controller);
            if(Web!=IntPtr.Zero){Marshal.Release(Web);Web=IntPtr.Zero;}
            if(Controller!=IntPtr.Zero){Marshal.Release(Controller);Controller=IntPtr.Zero;}
        }
    }
}
