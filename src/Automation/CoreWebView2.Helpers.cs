/*
 * Decides whether a web request should be blocked by matching its host against a fixed list of
 * ad-serving domains, and provides native WebView2 interop helpers. IsBlockedUrl is a pure check:
 * VerifyRules runs it over fixed cases and throws if any result differs from the expected one.
 * WebView2Native declares the loader entry point and reads COM vtable slots into typed stdcall
 * delegates. Each of those delegates takes the COM object pointer first and returns an HRESULT,
 * which ThrowIfFailed turns into an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Automation {
  static class AdBlocker {
    /// <summary>
    /// Each entry matches the host itself or any subdomain of it, never a host that merely ends
    /// with the same characters.
    /// </summary>
    static readonly string[] Domains = {
      "doubleclick.net",
      "googlesyndication.com",
      "googleadservices.com",
      "adservice.google.com",
      "googletagservices.com",
      "googletagmanager.com",
      "adnxs.com",
      "adsrvr.org",
      "amazon-adsystem.com",
      "pubmatic.com",
      "rubiconproject.com",
      "openx.net",
      "casalemedia.com",
      "criteo.com",
      "criteo.net",
      "indexww.com",
      "smartadserver.com",
      "adform.net",
      "advertising.com",
      "bidswitch.net",
      "bidr.io",
      "sharethrough.com",
      "33across.com",
      "triplelift.com",
      "lijit.com",
      "sovrn.com",
      "yieldmo.com",
      "yieldlab.net",
      "media.net",
      "medianet.com",
      "nitropay.com",
      "nitrocdn.com",
      "freestar.com",
      "a-mo.net",
      "adthrive.com",
      "raptive.com",
      "mediavine.com",
      "monumetric.com",
      "snigelweb.com",
      "snigel.com",
      "playwire.com",
      "intergient.com",
      "connatix.com",
      "outbrain.com",
      "taboola.com",
      "teads.tv",
      "ad-delivery.net",
      "aniview.com",
      "adnimation.com",
      "ezoic.net"
    };

    /// <summary>
    /// A disabled filter or a context of 1 always lets the request through, before the URL is even
    /// parsed.
    /// </summary>
    public static bool IsBlockedUrl(string url, int context, bool enabled) {
      if(!enabled || context == 1)
        return false;

      Uri uri;
      // Since && binds tighter than ||, this rejects unparsable or relative URLs and any scheme
      // other than http or https, so such requests are never blocked.
      if(!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" && uri.Scheme != "http")
        return false;

      string host = uri.DnsSafeHost.TrimEnd('.');
      foreach(string domain in Domains) {
        // The leading dot keeps "notnitropay.com" from matching "nitropay.com". Only the host is
        // examined, so a listed domain that appears only in the path or query is ignored.
        if(host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Each case pins one rule: case folding and a trailing dot, a subdomain, context 1, the
    /// disabled flag, a suffix without a separating dot, a listed domain as a prefix of another
    /// host, and a domain in the query string. Any wrong result throws.
    /// </summary>
    public static void VerifyRules() {
      if(!IsBlockedUrl("https://pagead2.googlesyndication.com/pagead/js/adsbygoogle.js", 3, true) ||
          !IsBlockedUrl("https://CDN.NITROPAY.COM./ads.js", 3, true) ||
          IsBlockedUrl("https://poe.ninja/api/builds", 7, true) ||
          IsBlockedUrl("https://ru.pathofexile.com/trade2", 1, true) ||
          IsBlockedUrl("https://challenges.cloudflare.com/turnstile/v0/api.js", 3, true) ||
          IsBlockedUrl("https://cdn.nitropay.com/", 1, true) ||
          IsBlockedUrl("https://cdn.nitropay.com/ads.js", 3, false) ||
          IsBlockedUrl("https://notnitropay.com/ads.js", 3, true) ||
          IsBlockedUrl("https://nitropay.com.example.org/ads.js", 3, true) ||
          IsBlockedUrl("https://poe2db.tw/ru/?next=doubleclick.net", 7, true)) {
        throw new Exception("Ad filter rule checks failed");
      }
    }
  }

#pragma warning disable 649
  static class WebView2Native {
    [DllImport("WebView2Loader.dll", CharSet = CharSet.Unicode)]
    public static extern int CreateCoreWebView2EnvironmentWithOptions(string browserFolder, string userDataFolder, IntPtr options, IEnvironmentReady handler);

    /// <summary>
    /// Reads the object's first pointer (its vtable), then the entry at slot * IntPtr.Size, and
    /// wraps it as T; slot 4 on a 64-bit process reads offset 32. T must match the real signature
    /// at that slot.
    /// </summary>
    public static T GetComDelegate<T>(IntPtr comObject, int slot) where T : class {
      return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), slot * IntPtr.Size), typeof(T));
    }
    
    /// <summary>
    /// A success (non-negative) HRESULT returns normally; a failure code throws the matching
    /// exception.
    /// </summary>
    public static void ThrowIfFailed(int hresult) {
      Marshal.ThrowExceptionForHR(hresult);
    }

    /// <summary>
    /// Treats vtable slot 4 as a getter that returns a COM-allocated wide string. The string is
    /// copied into managed memory and freed in finally even if the copy throws; a null pointer
    /// yields "". If the call itself fails it throws before anything is allocated.
    /// </summary>
    public static string GetString(IntPtr comObject) {
      IntPtr value;
      ThrowIfFailed(GetComDelegate<GetStringResult>(comObject, 4)(comObject, out value));
      try {
        return Marshal.PtrToStringUni(value) ?? "";
      } finally {
        Marshal.FreeCoTaskMem(value);
      }
    }

#pragma warning disable 169, 649
    /// <summary>
    /// Four ints in Left, Top, Right, Bottom order, laid out sequentially, so it can be passed by
    /// value or returned through out.
    /// </summary>
    public struct Rect {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }
#pragma warning restore 169, 649

    /// <summary>
    /// Every delegate below is stdcall, takes the COM object as its first argument, and returns an
    /// HRESULT.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int Localizer(      IntPtr self, int value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CreateController(IntPtr self, IntPtr parentWindow, IControllerReady handler);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int GetStringResult(IntPtr self, out IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int GetInt(IntPtr self, out int value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int SetText(IntPtr self, [MarshalAs(UnmanagedType.LPWStr)] string value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int GetRect(IntPtr self, out Rect bounds);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int SetBounds(IntPtr self, Rect bounds);

    /// <summary>
    /// The out token is the registration value returned by the event subscription.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int AddNavigationCompleted(IntPtr self, INavigationDone handler, out Int64 token);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int AddNewWindowRequested(IntPtr self, INewWindow handler, out Int64 token);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int SetStringWithFlag(IntPtr self, [MarshalAs(UnmanagedType.LPWStr)] string value, int flag);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int SetHandle(IntPtr self, IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int AddResourceRequested(IntPtr self, IResourceRequested handler, out Int64 token);

    /// <summary>
    /// Both strings are marshalled as null-terminated wide strings; the created object comes back
    /// through result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CreateWithOptions(IntPtr self, IntPtr argument, Int32 kind,
      [MarshalAs(UnmanagedType.LPWStr)] string first,
      [MarshalAs(UnmanagedType.LPWStr)] string second,
      out IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int Close(IntPtr self);
  }
#pragma warning restore 649
}
