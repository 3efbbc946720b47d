/*
 * Returns a bitmap of a window's area, preferring a per-window capture backend and otherwise
 * reading the screen through a callback. A backend is created lazily for each window handle. A
 * failure records LastError, disposes the backend and blocks recreation for 10 seconds. While a
 * new backend has produced no frame for under 1.5 seconds, the screen reader fills in unless
 * direct mode is already on. Direct mode changes only after the affinity callback, which receives
 * the negated flag, reports success.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Automation
{
 internal sealed class WindowFrameCapture:IDisposable
 {
  readonly Func<IWindowCapture>create;
  readonly Func<bool,bool>protect;
  readonly Func<Rectangle,Bitmap>screen;
  readonly Func<DateTime>clock;
  IWindowCapture backend;
  IntPtr window;
  DateTime waitingSince;
  DateTime retryAt;
  bool direct;
  bool disposed;
  bool protectionInitialized;
  long frameSequence;
  long backendFrameVersion;
  public long FrameVersion{get;private set;}
  public bool Direct{get{return direct;}}
  public string LastError="";

  public WindowFrameCapture(Func<IWindowCapture>createBackend,Func<bool,bool>setAffinity,Func<Rectangle,Bitmap>readScreen,Func<DateTime>utcNow=null)
  {
   create=createBackend;
   protect=setAffinity;
   screen=readScreen;
   clock=utcNow??(()=>DateTime.UtcNow);
  }

  bool SetDirectMode(bool enabled)
  {
   // The callback is skipped when the mode is already applied, but the first call after
   // initialization or Reset always invokes it.
   if(protectionInitialized&&direct==enabled)return true;
   if(!protect(!enabled))return false;
   direct=enabled;
   protectionInitialized=true;
   return true;
  }

  void ReleaseBackend()
  {
   backendFrameVersion=0;
   if(backend==null)return;
   try{backend.Dispose();}catch{}
   backend=null;
  }

  public Bitmap CaptureFrame(IntPtr handle,Rectangle bounds,int interval=100)
  {
   // Cleared first so that every null or screen-fallback return reports version 0.
   FrameVersion=0;
   if(disposed)throw new ObjectDisposedException("GameFrameCapture");
   if(handle==IntPtr.Zero||bounds.Width<1||bounds.Height<1){Reset();return null;}
   // A new handle drops the old backend and clears the retry delay, so the new window is attached
   // on this same call.
   if(window!=handle)
   {
    ReleaseBackend();
    window=handle;
    retryAt=DateTime.MinValue;
    waitingSince=DateTime.MinValue;
    if(!SetDirectMode(false))return null;
   }
   try
   {
    if(backend==null&&clock()>=retryAt)
    {
     backend=create();
     waitingSince=DateTime.MinValue;
     backend.Attach(handle);
    }
    if(backend!=null)
    {
     if(backend.Closed)throw new InvalidOperationException("Window capture ended");
    IErrorSink wc=backend as IErrorSink;
    if(wc!=null)wc.Report(interval);
     Bitmap frame=backend.Capture(bounds);
     if(frame!=null)
     {
      if(frame.Size!=bounds.Size)
      {
       frame.Dispose();
       throw new InvalidOperationException("Capture/client dimensions differ");
      }
      if(!SetDirectMode(true))
      {
       frame.Dispose();
       throw new InvalidOperationException("Overlay capture state could not be changed");
      }
     IFrameReuse resettable=backend as IFrameReuse;
     if(resettable!=null)
     {
      // A reused frame keeps the current version, which lets callers detect unchanged frames.
      if(!resettable.ReusedFrame||backendFrameVersion==0)
      {
       backendFrameVersion=++frameSequence;
      }
      FrameVersion=backendFrameVersion;
     }
     waitingSince=DateTime.MinValue;
     LastError="";
     return frame;
    }
    if(waitingSince==DateTime.MinValue)waitingSince=clock();
    // Example: waiting since t, a call at t+1.2s still falls back, while a call at t+1.6s throws
    // and is handled below.
    if((clock()-waitingSince).TotalMilliseconds<1500)
    {
     if(direct)return null;
     return SetDirectMode(false)?screen(bounds):null;
    }
    throw new TimeoutException("Window capture did not supply a frame");
    }
   }
   catch(Exception they)
   {
    LastError=they.GetType().Name+": "+they.Message;
    ReleaseBackend();
    // Further calls for this window skip backend creation until 10 seconds have passed.
    retryAt=clock().AddSeconds(10);
   }
   return SetDirectMode(false)?screen(bounds):null;
  }

  public void Reset()
  {
   ReleaseBackend();
   FrameVersion=0;
   window=IntPtr.Zero;
   retryAt=DateTime.MinValue;
   // Cleared together with protectionInitialized so the next SetDirectMode call invokes the
   // callback again.
   direct=false;
   protectionInitialized=false;
  }

  public void Dispose()
  {
   if(disposed)return;
   Reset();
   disposed=true;
  }
 }
}
