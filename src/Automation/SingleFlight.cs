/*
 * Runs the screen-capture permission request at most once and shares its result among all callers.
 * SingleFlight caches the first task its factory produces. CaptureAccess builds one SingleFlight
 * around a background permission check, which first confirms the needed capture APIs exist, then
 * asks for borderless capture access and records any exception text in Error.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation.Metadata;
using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace Automation {

/// <summary>
/// The cached task is never reset, so a false or faulted result is returned to every later caller.
/// </summary>
sealed class SingleFlight {
  private readonly Func<Task<bool>> request;
  private Task<bool> pending;
  private readonly object sync = new object();
  public SingleFlight(Func<Task<bool>> factory) { request = factory; }

  public Task<bool> GetPendingTask() {
    lock(sync) {
      if(pending == null) {
        // A factory that throws synchronously is turned into a task completed with false.
        try { pending = request(); } catch { pending = Task.FromResult(false); }
      }
      return pending;
    }
  }
}

static class CaptureAccess {
  /// <summary>
  /// Holds the type and message of the last exception from the access request, or "" if none
  /// occurred.
  /// </summary>
  public static string Error = "";
  /// <summary>
  /// Task.Run moves the whole check off the caller's thread.
  /// </summary>
  private static readonly SingleFlight access = new SingleFlight(() => Task.Run(() => EnsureAccessAsync()));
  public static Task<bool> RequestAccess() { return access.GetPendingTask(); }

  static async Task<bool> EnsureAccessAsync() {
    try {
      if(!ApiInformation.IsMethodPresent("Windows.Graphics.Capture.GraphicsCaptureAccess","RequestAccessAsync") ||
          !ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired")) {
        return false; // No API.
      }

      if(await RequestCaptureAsync()) return true;
    } catch (Exception ex) {
      Error = ex.GetType().Name + ": " + ex.Message;
    }
    return false;
  }

  /// <summary>
  /// NoInlining keeps the capture types in their own method, so they are only touched after the
  /// presence check passes.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  static async Task<bool> RequestCaptureAsync() {
    var operation = GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless);
    try {
      while(operation.Status == Windows.Foundation.AsyncStatus.Started) await Task.Delay(100).ConfigureAwait(false);
      var status = operation.GetResults();
      return status == AppCapabilityAccessStatus.Allowed;
    } finally {
      // The operation is closed whether the result was read or an exception escaped.
      operation.Close();
    }
  }
}
}
