using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Automation;

namespace App.Tracking
{
    /// <summary>
    /// Runs one CaptureSession per record. A new Spend stops the running session and chains onto
    /// its completion.
    /// </summary>
    internal sealed class StackTracker : ICurrencyListener
    {
        internal const int ConfirmDelayMs = 32;
        internal const int MaximumBurstMs = 64;
        internal const int SettlePollMs = 25;
        internal const int MaximumSettleMs = 500;
        private const int StashSettlePollMs = 125;
        private const int MaximumStashSettleMs = 3000;
        internal const int StashCaptureIntervalMs = 8;
        internal const int StashCaptureWindowMs = 240;
        internal static int ComputeBurstDelay(long total, long age)
        {
            // Waits until the last press is ConfirmDelayMs old, but never past MaximumBurstMs
            // after the burst began. A burst 50 ms old with its last press 10 ms ago gives min(22,
            // 14) = 14 ms. Negative results clamp to 0.
            return (int)Math.Max(0L, Math.Min(ConfirmDelayMs - age, MaximumBurstMs - total));
        }
        internal static int ComputeCaptureDelay(long total, long intervalAge)
        {
            // Paces stash frames to one per StashCaptureIntervalMs without passing the deadline. A
            // frame that took 3 ms with 100 ms left gives a 5 ms wait; a 10 ms frame gives 0.
            return (int)Math.Max(0L, Math.Min(StashCaptureIntervalMs - intervalAge, total));
        }
        public event Func<Expense, Task> CurrencySpent;
        internal event Action<long, string, string, long?> StatusChanged;
        readonly Lazy<ItemLocator> stackReader;
        CaptureSession session;
        Task stopped = Task.FromResult(0);

        public void Spend(long recordId)
        {
            CraftLog.LogInfo("tracker.start", "record", recordId);
            // Stops any running session first. Its Completion becomes stopped, which the new
            // session awaits before consuming anything.
            Refresh();
            session = new CaptureSession(recordId, stackReader, stopped,
                capturedSpend => CurrencySpent == null ? Task.FromResult(0) : Task.WhenAll(Array.ConvertAll(CurrencySpent.GetInvocationList(), handler => ((Func<Expense, Task>)handler)(capturedSpend))),
                (record, status, item, count) => StatusChanged?.Invoke(record, status, item, count));
        }

        public void Refresh()
        {
            if (session == null)
            {
                return;
            }
            CraftLog.LogInfo("tracker.stop");
            session.RequestStop();
            stopped = session.Completion;
            session = null;
        }

        /// <summary>
        /// Returns the completion of the last stopped session. Once it finishes, every queued frame
        /// has been processed or disposed.
        /// </summary>
        internal Task Drain()
        {
            CraftLog.LogInfo("tracker.drain");
            Refresh();
            return stopped;
        }

        public StackTracker()
        {
            // The reader is built on first use and shared by all sessions of this tracker.
            stackReader = new Lazy<ItemLocator>(() =>
            {
                var reader = new ItemLocator();
                reader.Diagnostic = text => CraftLog.LogInfo("stack.read", "reason", text);
                return reader;
            });
        }

        /// <summary>
        /// Each session owns one listener thread with global hooks, a set of burst timers, and a
        /// screenshot queue drained by one consumer task. captureGate guards the shared state
        /// below.
        /// </summary>
        sealed class CaptureSession
        {
            /// <summary>
            /// These are the low-level mouse and keyboard hook identifiers. The message values that
            /// follow are the standard window messages those hooks receive.
            /// </summary>
            const int MouseHook = 14;
            const int KeyboardHook = 13;
            const int LeftButtonDown = 0x0201;
            const int RightButtonDown = 0x0204;
            const int MouseWheel = 0x020A;
            const int KeyDown = 0x0100;
            const int SystemKeyDown = 0x0104;
            const int Quit = 18;
            const int MaximumPendingFrames = 48;
            const int EnqueueRetryMs = 50;
            const int MaximumEnqueueRetries = 30;
            const long MaximumPendingBytes = 128L * 1024 * 1024;
            /// <summary>
            /// This combines both injected flags of low-level mouse data: injected by any process,
            /// and injected from a lower integrity level.
            /// </summary>
            const uint Injected = 1u | 2u;
            const int ShiftKey = 0x10;
            const int ControlKey = 0x11;
            const int AltKey = 0x12;
            const int TabKey = 0x09;
            const int EscapeKey = 0x1B;
            const int PageUpKey = 0x21;
            const int DownKey = 0x28;
            const int KeyPressed = 0x8000;
            const uint RootWindow = 2;
            const uint HighResolutionTimer = 2;
            const uint SynchronizeAccess = 0x00100000;
            const uint TimerModifyState = 0x0002;
            readonly long recordId;
            /// <summary>
            /// Keeping the hook delegates in fields holds them alive for the whole session. The
            /// native hooks call through them, and a delegate collected while still hooked would
            /// leave the hook calling freed code.
            /// </summary>
            readonly HookProcedure procedure;
            readonly HookProcedure keyboardProcedure;
            readonly Action<long, string, string, long?> report;
            readonly LinkedList<CaptureSample> samples = new LinkedList<CaptureSample>();
            readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
            readonly object captureGate = new object();
            readonly Dictionary<StackTarget, Timer> scheduled = new Dictionary<StackTarget, Timer>();
            readonly Dictionary<Rectangle, ArmedOmen> armedOmens = new Dictionary<Rectangle, ArmedOmen>();
            /// <summary>
            /// The hook thread, the timer callbacks and the consumer all read this, not always
            /// under captureGate.
            /// </summary>
            volatile bool recording = true;
            bool listenerFinished;
            bool queueClosed;
            bool scanningStash;
            long pendingBytes;
            StackTarget active;
            uint threadId;
            uint knownProcess;
            IntPtr knownWindow;
            bool knownGame;
            bool tracksKeyboardNavigation;
            readonly long id = CraftLog.NextSequence();
            readonly Stopwatch sessionClock = Stopwatch.StartNew();
            internal Task Completion { get; private set; }

            internal CaptureSession(long recordId, Lazy<ItemLocator> stackReader, Task previous,
                Func<Expense, Task> publish, Action<long, string, string, long?> status)
            {
                this.recordId = recordId;
                report = status;
                procedure = HandleMouse;
                keyboardProcedure = HandleKeyboard;
                var listener = new Thread(ListenForPresses);
                listener.IsBackground = true;
                listener.Name = "PoE Hub craft mouse capture";
                listener.Start();
                // Blocks until the mouse hook is installed or installation failed. GetResult
                // rethrows the failure here, so a session is either never constructed or has a
                // live mouse hook. threadId is set before this returns, which RequestStop relies
                // on.
                ready.Task.GetAwaiter().GetResult();
                CraftLog.LogInfo("session.start", "session", id, "record", recordId);
                Completion = Task.Run(async () =>
                {
                    // Each session waits for the previous one's Completion. Two sessions therefore
                    // never consume captures or publish expenses at the same time.
                    await (previous ?? Task.FromResult(0)).ConfigureAwait(false);
                    try
                    {
                        try
                        {
                            // Dequeue returns a default sample with a null Capture only when the
                            // queue is closed and empty; that ends the loop.
                            for (var sample = Dequeue(); sample.Capture != null; sample = Dequeue())
                            {
                                using (var capture = sample.Capture)
                                {
                                    var source = sample.Source;
                                    // Zero attempts marks a baseline sample, since AcceptSample
                                    // stores 0 when forceReplacement is set. Any other value is a
                                    // confirmation frame.
                                    if (sample.Attempts == 0)
                                    {
                                        var point = new Point(
                                            source.Point.X - source.Client.X,
                                            source.Point.Y - source.Client.Y);
                                        var stack = stackReader.Value.FindItem(capture, point);
                                        if (stack != null)
                                        {
                                            // The cell is moved to screen coordinates because
                                            // Press compares it directly with raw click points.
                                            var cell = ItemLocator.ToScreenArea(stack, source.Layout);
                                            cell.Offset(source.Client.Location);
                                            var stackCount = stackReader.Value.ReadItemQuantity(
                                                capture, stack, true, false);
                                            // The probe is only built for a positive count when a
                                            // tab header was located; CaptureWithStashBlend later
                                            // uses it to score stash frames.
                                            var byteProbe =
                                                stackCount > 0 && stack.TabTop != null
                                                ? new CountReader(
                                                    capture.Stash,
                                                    stack.Tab.Area,
                                                    stack.Area)
                                                : null;
                                            // These fields are written under the lock because
                                            // Press and the timer callbacks read them on other
                                            // threads.
                                            lock (captureGate)
                                            {
                                                source.Cell = cell;
                                                source.StashProbe = byteProbe;
                                                if (stack.InStash && stack.Tab != null)
                                                {
                                                    source.StashPanelTop =
                                                        source.Layout.Stash.Y + stack.Tab.Area.Top;
                                                }
                                            }
                                            // Omens never get a SpendRun. An inventory omen with a
                                            // positive count is armed instead and later checked by
                                            // ConfirmCapturedOmens. For other currency a null
                                            // count also passes the != 0 test, so an unreadable
                                            // baseline still gets a run; only a read of exactly
                                            // zero leaves the target untracked.
                                            if (CurrencyCatalog.IsOmen(stack.Name))
                                            {
                                                if (!stack.InStash &&
                                                    stackCount is long tracked && tracked > 0)
                                                {
                                                    RememberOmen(source, cell, stack, tracked);
                                                }
                                            }
                                            else if (stackCount != 0)
                                            {
                                                source.Run = new SpendRun(stackReader.Value,
                                                    capture, stack, stackCount);
                                            }
                                            CraftLog.LogInfo("baseline", "session", id, "stack", source.Id,
                                                "currency", stack.Name, "cell", stack.Area,
                                                "count", stackCount,
                                                "tracked", source.Run != null,
                                                "reserves", source.Run?.ReserveCount ?? 0);
                                            if (stackCount == null)
                                            {
                                                SaveDebug("baseline-unreadable", capture);
                                            }
                                            status(recordId,
                                                stackCount == null
                                                    ? "Количество не распознано"
                                                    : "Считан исходный стак",
                                                stack.Name, stackCount);
                                        }
                                        else
                                        {
                                            lock (captureGate)
                                            {
                                                source.StashProbe = null;
                                                source.UseStashBurst = false;
                                            }
                                            CraftLog.LogInfo("baseline", "session", id, "stack", source.Id,
                                                "currency", null, "count", null,
                                                "tracked", false, "reason", "stack-not-found");
                                            SaveDebug("baseline-no-stack", capture);
                                            status(recordId,
                                                "Стак под курсором не распознан",
                                                null, null);
                                        }
                                    }
                                    else if (source.Run != null && source.Run.HasNewAttempts(sample.Attempts))
                                    {
                                        var counts = source.Run.Spend(
                                            match => stackReader.Value.ReadItemQuantity(capture, match,
                                                false, sample.StashNavigationTracked),
                                            sample.Attempts, sample.Repeats, sample.Retryable,
                                            sample.CaptureOverlap);
                                        source.Run.MarkSeen(sample.Attempts, sample.Repeats,
                                            sample.ExpiredAttempts, sample.ExpiredRepeats);
                                        // The probe takes the confirming frame only when something
                                        // was counted and the stack is not depleted. The next
                                        // blend then compares against the latest image of the
                                        // stack.
                                        var stashProbe = counts.Count > 0 &&
                                                         !source.Run.Depleted &&
                                                         source.StashProbe != null
                                                         ? source.StashProbe.WithBitmap(capture.Stash)
                                                         : null;
                                        bool retryWithFreshBaseline;
                                        lock (captureGate)
                                        {
                                            source.PrimaryDepleted = source.Run.Depleted;
                                            if (stashProbe != null)
                                            {
                                                source.StashProbe = stashProbe;
                                            }
                                            // A retry needs attempts that are neither expired nor
                                            // already seen. Schedule also returns true when a
                                            // timer or queued frame already exists for the target.
                                            // That counts as a pending retry and suppresses the
                                            // unconfirmed status below.
                                            retryWithFreshBaseline =
                                                sample.Retryable &&
                                                source.Run.HasNewAttempts(sample.Attempts) &&
                                                Schedule(sample);
                                        }
                                        if (counts.Count != 0)
                                        {
                                            // Omens are checked only after the run counted a
                                            // spend. A confirmed omen adds one to counts, so it is
                                            // published with the same sample.
                                            ConfirmCapturedOmens(stackReader.Value, sample, counts);
                                        }
                                        foreach (var change in counts)
                                        {
                                            // Expenses are awaited one at a time, so the listener
                                            // receives them in order. A throwing publish ends the
                                            // session through the catch below.
                                            await publish(new Expense(
                                                recordId, change.Key, change.Value,
                                                sample.Time)).ConfigureAwait(false);
                                        }
                                        if (counts.Count > 0)
                                        {
                                            status(recordId, "Учтён расход",
                                                counts.Count == 1
                                                    ? counts.Keys.First() : null,
                                                counts.Values.Sum());
                                        }
                                        else if (!retryWithFreshBaseline)
                                        {
                                            status(recordId,
                                                source.Run.Unreadable
                                                    ? "Остаток не распознан"
                                                    : "Расход не подтверждён", null, null);
                                            SaveDebug(source.Run.Unreadable
                                                    ? "confirm-unreadable"
                                                    : "confirm-unconfirmed",
                                                capture);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CraftLog.LogError("session.failed", ex, "session", id);
                            this.report(recordId, "Ошибка захвата стака", null, null);
                        }
                    }
                    finally
                    {
                        CraftLog.LogInfo("session.end", "session", id,
                            "ms", sessionClock.ElapsedMilliseconds,
                            "dropped", CraftLog.Dropped);
                        // Unhooks first, then closes the queue under the lock, so a late
                        // AcceptSample refuses and disposes its own images. The session owns every
                        // timer and queued capture, so they are disposed here.
                        RequestStop();
                        lock (captureGate)
                        {
                            queueClosed = true;
                            foreach (var pending in scheduled.Values)
                            {
                                pending.Dispose();
                            }
                            scheduled.Clear();
                            foreach (var pending in samples)
                            {
                                pending.Capture.Dispose();
                            }
                            samples.Clear();
                            pendingBytes = 0;
                        }
                    }
                });
            }

            internal void RequestStop()
            {
                if (!recording)
                {
                    return;
                }
                recording = false;
                // Quit makes GetMessage return 0, which ends the pump in ListenForPresses; its
                // finally removes the hooks. The recording check means repeated calls post at most
                // once.
                PostThreadMessage(threadId, Quit, IntPtr.Zero, IntPtr.Zero);
            }

            void ListenForPresses()
            {
                var hook = IntPtr.Zero;
                var keyboardHook = IntPtr.Zero;
                Exception failure = null;
                try
                {
                    threadId = GetCurrentThreadId();
                    NativeMessage message;
                    // This forces the system to create this thread's message queue before the
                    // hooks go in, so the Quit posted by RequestStop has a queue to land in.
                    // Low-level hooks are only called while this thread keeps pumping messages in
                    // the loop below.
                    PeekMessage(out message, IntPtr.Zero, 0U, 0U, 0U);
                    hook = SetWindowsHookEx(MouseHook, procedure, GetModuleHandle(null), 0U);
                    if (hook == IntPtr.Zero)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    keyboardHook = SetWindowsHookEx(KeyboardHook, keyboardProcedure,
                        GetModuleHandle(null), 0U);
                    // The keyboard hook is optional. Without it, every sample carries
                    // StashNavigationTracked as false.
                    tracksKeyboardNavigation = keyboardHook != IntPtr.Zero;
                    ready.TrySetResult(true);
                    while (GetMessage(out message, IntPtr.Zero, 0U, 0U) > 0)
                    {
                        DispatchMessage(ref message);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    // Set before unhooking so that no press is recorded from here on.
                    // listenerFinished lets Shutdown close the queue once the timers drain. A
                    // failure after ready was already set leaves the finished constructor
                    // unaffected.
                    recording = false;
                    if (keyboardHook != IntPtr.Zero)
                    {
                        UnhookWindowsHookEx(keyboardHook);
                    }
                    if (hook != IntPtr.Zero)
                    {
                        UnhookWindowsHookEx(hook);
                    }
                    lock (captureGate)
                    {
                        listenerFinished = true;
                        Shutdown();
                    }
                    if (failure != null)
                    {
                        ready.TrySetException(failure);
                    }
                }
            }

            IntPtr HandleMouse(int code, IntPtr message, IntPtr data)
            {
                // Only action code 0 may be inspected. Every path reaches CallNextHookEx, so other
                // hooks and the game still receive the input.
                if (recording && code == 0 &&
                    (message == (IntPtr)LeftButtonDown || message == (IntPtr)RightButtonDown ||
                     message == (IntPtr)MouseWheel))
                {
                    try
                    {
                        var hook = (NativeMouseHook)Marshal.PtrToStructure(
                            data, typeof(NativeMouseHook));
                        // Synthesized input is skipped, so only physical clicks count as attempts.
                        if ((hook.Flags & Injected) != 0)
                        {
                            CraftLog.LogDebug("press.skipped", "session", id, "reason", "injected",
                                "at", hook.Point, "flags", hook.Flags);
                        }
                        else if (message == (IntPtr)MouseWheel)
                        {
                            lock (captureGate)
                            {
                                if (active != null && active.StashFirst &&
                                    GetForegroundWindow() == active.Window)
                                {
                                    var position = hook.Point;
                                    position.Offset(-active.Client.X, -active.Client.Y);
                                    // Ctrl with the wheel, or the wheel over the tab strip,
                                    // changes the visible stash tab, so the selection is dropped.
                                    if ((GetAsyncKeyState(ControlKey) & KeyPressed) != 0 ||
                                        active.Layout.IsInStashTab(position, active.StashPanelTop))
                                    {
                                        ResetAfterNavigation("wheel");
                                    }
                                }
                            }
                        }
                        else
                        {
                            Press(hook.Point, message == (IntPtr)RightButtonDown);
                        }
                    }
                    catch (Exception ex)
                    {
                        CraftLog.LogError("press.failed", ex, "session", id);
                        report(recordId, "Ошибка захвата стака", null, null);
                    }
                }
                return CallNextHookEx(IntPtr.Zero, code, message, data);
            }

            IntPtr HandleKeyboard(int code, IntPtr message, IntPtr data)
            {
                if (recording && code == 0 &&
                    (message.ToInt64() == KeyDown || message.ToInt64() == SystemKeyDown))
                {
                    // The first field of the low-level keyboard data is the virtual-key code. The
                    // range from PageUp to the Down arrow also covers PageDown, End, Home and the
                    // other arrows.
                    var key = Marshal.ReadInt32(data);
                    if (key == EscapeKey ||
                        key == TabKey ||
                        (key >= PageUpKey &&
                         key <= DownKey))
                    {
                        lock (captureGate)
                        {
                            if (active != null && active.StashFirst &&
                                GetForegroundWindow() == active.Window)
                            {
                                ResetAfterNavigation("keyboard");
                            }
                        }
                    }
                }
                return CallNextHookEx(IntPtr.Zero, code, message, data);
            }

            void ResetAfterNavigation(string input)
            {
                // The navigation changes the visible stash tab, so an in-flight or
                // unblended capture can no longer be attributed to the clicked cell.
                var window = active.Window;
                // ToArray is needed because Unschedule removes entries from scheduled during the
                // loop.
                foreach (var pending in scheduled.Keys.Where(source =>
                    source.StashFirst && source.Window == window).ToArray())
                {
                    Unschedule(pending);
                }
                active = null;
                CraftLog.LogInfo("stack.reset", "session", id,
                    "reason", "stash-navigation", "input", input);
                ReportActiveSelection();
            }

            void Press(Point click, bool transferAll)
            {
                // The root ancestor is what the game check and later captures compare against, so
                // a click on a child window still maps to its top-level window.
                var window = WindowFromPoint(click);
                window = GetAncestor(window, RootWindow);
                // Only PoE has the fixed stash/tab/inventory geometry. Ignore every
                // other window here.
                if (window == IntPtr.Zero || !IsGameWindow(window))
                {
                    CraftLog.LogDebug("press.ignored", "session", id,
                        "reason", "not-game", "at", click);
                    return;
                }
                var client = ClientRectangle(window);
                // A failed ClientRectangle returns an empty rectangle, which contains no point, so
                // it also lands here. Clients under 400 pixels tall are ignored.
                if (!client.Contains(click) || client.Height < 400)
                {
                    CraftLog.LogDebug("press.ignored", "session", id,
                        "reason", "outside-client", "at", click, "client", client);
                    return;
                }
                lock (captureGate)
                {
                    if (!recording)
                    {
                        CraftLog.LogDebug("press.ignored", "session", id,
                            "reason", "not-recording", "at", click);
                        return;
                    }
                    var sameSource = active != null && active.Window == window &&
                                     active.Client == client;
                    var relativeClick = new Point(click.X - client.X, click.Y - client.Y);
                    // A left click on the tab strip of a stash selection changes tabs, so it
                    // resets the selection instead of counting as an attempt.
                    if (!transferAll && sameSource && active.StashFirst &&
                        active.Layout.IsInStashTab(relativeClick, active.StashPanelTop))
                    {
                        ResetAfterNavigation("mouse");
                        return;
                    }
                    // For a 1080-pixel client this gives 1080 / 125 = 8 pixels. Any client under
                    // 625 pixels falls back to 5. nearOrigin uses this box around the selecting
                    // click until the baseline has resolved the cell.
                    var tolerance = Math.Max(5, client.Height / 125);
                    var nearOrigin = sameSource &&
                                     (!active.Cell.IsEmpty
                                          ? active.Cell.Contains(click)
                                          : Math.Abs(click.X - active.Point.X) <= tolerance &&
                                            Math.Abs(click.Y - active.Point.Y) <= tolerance);
                    var transferModifierDown =
                        (GetAsyncKeyState(ControlKey) & KeyPressed) != 0 ||
                        (GetAsyncKeyState(AltKey) & KeyPressed) != 0;
                    // A left click, or a right click with Ctrl or Alt, on an armed omen's cell
                    // disarms it. ConfirmCapturedOmens then never counts it.
                    if (armedOmens.Count > 0 && (transferModifierDown || !transferAll))
                    {
                        foreach (var key in armedOmens.Keys.Where(cell =>
                            cell.Contains(click)).ToArray())
                        {
                            armedOmens.Remove(key);
                        }
                    }
                    CraftLog.LogDebug("press", "session", id, "stack", active?.Id ?? 0L,
                        "button", transferAll ? "right" : "left", "at", click, "client", client,
                        "sameWindow", sameSource, "nearOrigin", nearOrigin,
                        "transfer", transferModifierDown, "attempts", active?.Attempts ?? 0,
                        "depleted", active?.PrimaryDepleted == true,
                        "baseline", active?.BaselineCaptured == true);
                    // Ctrl or Alt with a right click, or with a left click on the selected stack,
                    // resets the selection as a transfer. Later counts could not be attributed to
                    // that selection.
                    if (transferModifierDown)
                    {
                        if (transferAll || nearOrigin)
                        {
                            if (sameSource)
                            {
                                Unschedule(active);
                            }
                            active = null;
                            CraftLog.LogInfo("stack.reset", "session", id,
                                "reason", "modifier-transfer",
                                "button", transferAll ? "right" : "left");
                            ReportActiveSelection();
                            return;
                        }
                    }
                    // Left clicks on the selected stack are ignored until the run reports it
                    // depleted. After that, a left click there counts as an attempt.
                    if (!transferAll && nearOrigin && !active.PrimaryDepleted)
                    {
                        CraftLog.LogDebug("press.ignored", "session", id,
                            "stack", active.Id, "reason",
                            "repeat-on-primary-before-depletion");
                        return;
                    }
                    if (transferAll)
                    {
                        var layout = sameSource
                            ? active.Layout
                            : new WindowLayout(client.Size);
                        if (!layout.ContainsInteractivePoint(relativeClick))
                        {
                            active = null;
                            CraftLog.LogDebug("press.ignored", "session", id,
                                "reason", "outside-stash-and-inventory", "at", click);
                            return;
                        }
                        // A right click back on the same stack while its burst is pending keeps
                        // the existing target, so its attempts and baseline survive.
                        if (nearOrigin && !active.PrimaryDepleted && scheduled.ContainsKey(active))
                        {
                            CraftLog.LogDebug("press.ignored", "session", id,
                                "stack", active.Id, "reason", "reselect-during-burst");
                            return;
                        }
                        // A right click in the stash or inventory starts a new target. The
                        // baseline is captured on the thread pool so that the hook callback
                        // returns quickly.
                        active = new StackTarget
                        {
                            Window = window,
                            Client = client,
                            Point = click,
                            Layout = layout,
                            StashFirst = layout.Stash.Contains(relativeClick)
                        };
                        var selected = active;
                        CraftLog.LogInfo("stack.select", "session", id, "stack", selected.Id,
                            "at", click, "stash", layout.Stash, "inventory", layout.Inventory);
                        report(recordId, "Считываю исходный стак", null, null);
                        ThreadPool.QueueUserWorkItem(_ => CaptureBaseline(selected));
                        return;
                    }
                    if (!sameSource)
                    {
                        CraftLog.LogInfo("press.ignored", "session", id,
                            "reason", "different-window", "at", click);
                        ReportActiveSelection();
                        return;
                    }
                    // A target whose baseline finished without being captured is dropped. While
                    // the baseline is still pending, attempts accumulate and CaptureBaseline
                    // starts the burst once it lands.
                    if (!active.BaselineCaptured && !active.BaselinePending)
                    {
                        active = null;
                        CraftLog.LogInfo("press.ignored", "session", id,
                            "reason", "baseline-missing", "at", click);
                        ReportActiveSelection();
                        return;
                    }
                    active.Attempts++;
                    if ((GetAsyncKeyState(ShiftKey) & KeyPressed) != 0)
                    {
                        active.Repeats++;
                    }
                    active.LastPress = DateTimeOffset.UtcNow;
                    active.LastPressMs = sessionClock.ElapsedMilliseconds;
                    // Each press stores the cumulative counters. TrimExpiredPresses uses them to
                    // tell how many attempts are older than the settle limit.
                    active.Presses.Enqueue(new PressRecord
                    {
                        AtMs = active.LastPressMs,
                        Attempts = active.Attempts,
                        Repeats = active.Repeats
                    });
                    active.TrimExpiredPresses(active.LastPressMs);
                    var relative = new Point(click.X - client.X, click.Y - client.Y);
                    var itemClick = active.StashFirst &&
                                    !active.PrimaryDepleted &&
                                    active.Layout.IsInStashItems(relative);
                    // Only a left click on stash items sets the stash burst. It stays set until a
                    // capture consumes it.
                    active.UseStashBurst |= itemClick;
                    if (active.BaselineCaptured)
                    {
                        ScheduleBurst(active, active.LastPressMs);
                    }
                }
            }

            void RememberOmen(StackTarget source, Rectangle cell, ItemLocator.ItemMatch stack, long count)
            {
                lock (captureGate)
                {
                    // Armed omens belong to one window geometry at a time; an omen from another
                    // window or client rectangle clears the rest. Entries are keyed by cell, so
                    // rereading a cell replaces its entry.
                    if (armedOmens.Values.Any(armed =>
                        armed.Source.Window != source.Window || armed.Source.Client != source.Client))
                    {
                        armedOmens.Clear();
                    }
                    armedOmens[cell] = new ArmedOmen { Source = source, Cell = cell, Stack = stack, Count = count };
                }
            }

            void ConfirmCapturedOmens(ItemLocator reader, CaptureSample sample, Dictionary<string, int> counts)
            {
                // Without an inventory image no armed omen can be reread, so all of them stay
                // armed.
                if (sample.Capture.Inventory == null)
                {
                    return;
                }
                var window = sample.Source.Window;
                var client = sample.Source.Client;
                ArmedOmen[] pending;
                lock (captureGate)
                {
                    pending = armedOmens.Values.Where(armed =>
                        armed.Source.Window == window && armed.Source.Client == client).ToArray();
                }
                foreach (var omen in pending)
                {
                    var current = reader.ReadItemQuantity(sample.Capture, omen.Stack, false, false);
                    if (current == null || current.Value == omen.Count)
                    {
                        continue;
                    }
                    lock (captureGate)
                    {
                        // The omen is removed only if the same instance is still armed. If a press
                        // or RememberOmen replaced or disarmed it meanwhile, that change wins, so
                        // no omen is counted twice.
                        if (!armedOmens.TryGetValue(omen.Cell, out var armed) || !ReferenceEquals(armed, omen))
                        {
                            continue;
                        }
                        armedOmens.Remove(omen.Cell);
                    }
                    // Only a drop of exactly one counts; any other change just disarms. Armed at
                    // 5, a read of 4 counts one spend, while a read of 3 or 6 removes the omen and
                    // counts nothing.
                    if (current.Value == omen.Count - 1)
                    {
                        counts.TryGetValue(omen.Stack.Name, out var existing);
                        counts[omen.Stack.Name] = existing + 1;
                        CraftLog.LogInfo("omen.confirm", "session", id, "currency", omen.Stack.Name,
                            "before", omen.Count, "current", current.Value);
                    }
                }
            }

            void ScheduleBurst(StackTarget source, long sourceMs)
            {
                Timer timer;
                // There is at most one timer per target. Its presence in scheduled marks a live
                // burst, and Shutdown waits until the dictionary is empty. Callers hold
                // captureGate.
                if (!scheduled.TryGetValue(source, out timer))
                {
                    if (scheduled.Count >= MaximumPendingFrames)
                    {
                        CraftLog.LogWarning("burst.dropped", "session", id, "stack", source.Id,
                            "attempts", source.Attempts, "reason", "scheduled-full",
                            "scheduled", scheduled.Count);
                        return;
                    }
                    timer = new Timer(Capture, source, Timeout.Infinite, Timeout.Infinite);
                    scheduled.Add(source, timer);
                    // A new burst is timed from its first press, so the MaximumBurstMs cap in
                    // ComputeBurstDelay counts from there.
                    source.BurstStartedMs = source.LastPressMs;
                    CraftLog.LogInfo("burst.start", "session", id, "stack", source.Id,
                        "attempts", source.Attempts, "repeats", source.Repeats);
                    report(recordId, "Сверяю остаток", null, null);
                }
                // The timer is not moved while a capture runs. Presses during the capture surface
                // as CaptureOverlap and through the consumer's retry.
                if (!source.Capturing)
                {
                    timer.Change(Delay(source, sourceMs), Timeout.Infinite);
                }
            }

            void ReportActiveSelection()
            {
                report(recordId, "Выберите стак правым кликом", null, null);
            }

            void CaptureBaseline(StackTarget source)
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    // The client rectangle must be unchanged and the window must still lie under
                    // the selecting point. Otherwise the layout computed at the press no longer
                    // matches the screen.
                    if (source.Client != ClientRectangle(source.Window) ||
                        GetAncestor(WindowFromPoint(source.Point), RootWindow) != source.Window)
                    {
                        CraftLog.LogWarning("baseline.capture", "session", id, "stack", source.Id,
                            "reason", "window-changed", "client", source.Client,
                            "current", ClientRectangle(source.Window));
                        report(recordId, "Исходный стак вне захвата", null, null);
                        return;
                    }
                    var image = Capture(source);
                    CountReader stashProbe;
                    try
                    {
                        stashProbe = source.StashFirst
                            ? CountReader.Find(image,
                                new Point(source.Point.X - source.Client.X,
                                          source.Point.Y - source.Client.Y))
                            : null;
                    }
                    catch
                    {
                        image.Dispose();
                        throw;
                    }
                    lock (captureGate)
                    {
                        // The selection may have been replaced, or the session stopped, while
                        // capturing. The image is then dropped rather than queued as a baseline
                        // for a stale target.
                        if (!recording || !ReferenceEquals(source, active))
                        {
                            CraftLog.LogWarning("baseline.capture", "session", id, "stack", source.Id,
                                "reason", recording ? "selection-replaced" : "not-recording");
                            image.Dispose();
                            return;
                        }
                        source.StashProbe = stashProbe;
                        // forceReplacement skips superseding and stores zero attempts, which makes
                        // the consumer treat this frame as the baseline.
                        source.BaselineCaptured = AcceptSample(source, image, forceReplacement: true);
                        CraftLog.LogInfo("baseline.captured", "session", id, "stack", source.Id,
                            "bytes", image.Bytes, "ok", source.BaselineCaptured,
                            "ms", watch.ElapsedMilliseconds);
                        if (!source.BaselineCaptured)
                        {
                            report(recordId, "Ошибка захвата стака", null, null);
                        }
                        else if (source.Attempts > 0)
                        {
                            ScheduleBurst(source, sessionClock.ElapsedMilliseconds);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CraftLog.LogError("baseline.capture", ex, "session", id, "stack", source.Id);
                    report(recordId, "Ошибка захвата стака", null, null);
                }
                finally
                {
                    lock (captureGate)
                    {
                        // Cleared on every path, so Press can tell a failed baseline from one
                        // still in flight.
                        source.BaselinePending = false;
                    }
                }
            }

            static int Delay(StackTarget source, long sourceMs)
            {
                var total = sourceMs - source.BurstStartedMs;
                // Stash bursts capture immediately, because CaptureWithStashBlend spans its own
                // window of frames.
                return source.UseStashBurst
                    ? 0
                    : ComputeBurstDelay(total, sourceMs - source.LastPressMs);
            }

            bool Schedule(CaptureSample sample)
            {
                var source = sample.Source;
                if (!recording || !ReferenceEquals(source, active))
                {
                    return false;
                }
                // An existing timer or an already queued frame for this target will bring a fresh
                // sample anyway, so it counts as scheduled.
                if (scheduled.ContainsKey(source) || samples.Any(queued => ReferenceEquals(queued.Source, source)))
                {
                    return true;
                }
                if (scheduled.Count >= MaximumPendingFrames)
                {
                    return false;
                }
                var age = sessionClock.ElapsedMilliseconds;
                var timestampTotal = age - source.LastPressMs;
                // Retries poll every 25 ms for the first 500 ms after the last press, then every
                // 125 ms, and never past the target's settle limit. A non-stash target 480 ms
                // after its press gets min(25, 20) = 20 ms; from 500 ms on it gets 0.
                var settleLimit = timestampTotal < MaximumSettleMs
                    ? SettlePollMs
                    : StashSettlePollMs;
                var remaining = (int)Math.Min(settleLimit,
                    Math.Max(0L, source.SettleLimit - timestampTotal));
                var timer = new Timer(Capture, source, Timeout.Infinite, Timeout.Infinite);
                scheduled.Add(source, timer);
                // Resetting the start makes Delay measure from the retry rather than from the
                // original press.
                source.BurstStartedMs = age;
                timer.Change(remaining, Timeout.Infinite);
                return true;
            }

            static Rectangle ClientRectangle(IntPtr window)
            {
                NativeRect client;
                var origin = Point.Empty;
                if (!GetClientRect(window, out client) || !ClientToScreen(window, ref origin))
                {
                    return Rectangle.Empty;
                }
                // GetClientRect always reports a zero origin, so Right and Bottom are the width
                // and height. ClientToScreen supplies the screen origin.
                return new Rectangle(origin, new Size(client.Right, client.Bottom));
            }

            void Capture(object state)
            {
                var source = (StackTarget)state;
                int attempts;
                long captured;
                CountReader scan;
                lock (captureGate)
                {
                    // Capturing blocks a second timer callback for the same target. A target
                    // missing from scheduled has been cancelled.
                    if (source.Capturing || !scheduled.TryGetValue(source, out var current))
                    {
                        CraftLog.LogDebug("burst.skip", "session", id, "stack", source.Id,
                            "capturing", source.Capturing, "scheduled", scheduled.ContainsKey(source));
                        return;
                    }
                    var capturedAt = sessionClock.ElapsedMilliseconds;
                    var wait = Delay(source, capturedAt);
                    if (wait > 0)
                    {
                        CraftLog.LogDebug("burst.defer", "session", id, "stack", source.Id,
                            "wait", wait, "attempts", source.Attempts,
                            "ms", capturedAt - source.BurstStartedMs);
                        current.Change(wait, Timeout.Infinite);
                        return;
                    }
                    source.Capturing = true;
                    attempts = source.Attempts;
                    // Only one stash blend runs at a time across all targets. A target that cannot
                    // get it takes a single plain capture instead.
                    scan = source.UseStashBurst && !scanningStash ? source.StashProbe : null;
                    if (scan != null)
                    {
                        scanningStash = true;
                    }
                    // Cleared before capturing, so a stash-item press during the capture sets it
                    // again and triggers another round after enqueueing.
                    source.UseStashBurst = false;
                    captured = capturedAt;
                    source.TrimExpiredPresses(capturedAt);
                }
                Snapshot before = null;
                var capturedAttempts = attempts;
                var stashFrames = 0;
                var selectedStashFrame = false;
                string problem = null;
                var watch = Stopwatch.StartNew();
                try
                {
                    if (source.Client != ClientRectangle(source.Window) ||
                        GetAncestor(WindowFromPoint(source.Point), RootWindow) != source.Window)
                    {
                        problem = "Исходный стак вне захвата";
                    }
                    else
                    {
                        if (scan != null)
                        {
                            before = CaptureWithStashBlend(source, scan,
                                captured, out capturedAttempts,
                                out stashFrames);
                            selectedStashFrame = before != null;
                        }
                        if (before == null)
                        {
                            lock (captureGate)
                            {
                                capturedAttempts = source.Attempts;
                            }
                            before = Capture(source);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CraftLog.LogError("burst.capture", ex, "session", id, "stack", source.Id);
                    problem = "Ошибка захвата стака";
                }
                lock (captureGate)
                {
                    source.Capturing = false;
                    if (scan != null)
                    {
                        scanningStash = false;
                    }
                    // The target may have been unscheduled by navigation, reset or shutdown while
                    // the lock was released. The frame then belongs to nothing and is disposed.
                    if (!scheduled.TryGetValue(source, out var current))
                    {
                        CraftLog.LogWarning("burst.skip", "session", id, "stack", source.Id,
                            "reason", "cancelled-during-capture");
                        if (before != null)
                        {
                            before.Dispose();
                        }
                        return;
                    }
                    // Presses landed during the capture, so the frame may or may not show them.
                    // The consumer receives this as CaptureOverlap.
                    var overlap = source.Attempts != capturedAttempts;
                    CraftLog.LogInfo("burst.fire", "session", id, "stack", source.Id,
                        "attempts", source.Attempts, "repeats", source.Repeats,
                        "captureMs", watch.ElapsedMilliseconds,
                        "burstMs", sessionClock.ElapsedMilliseconds - source.BurstStartedMs,
                        "stashFrames", stashFrames,
                        "selectedStashFrame", selectedStashFrame,
                        "retryable", source.ExpiredAttempts < source.Attempts,
                        "overlap", overlap,
                        "problem", problem ?? "none");
                    if (problem != null)
                    {
                        report(recordId, problem, null, null);
                        Unschedule(source);
                    }
                    else if (!AcceptSample(source, before, overlap,
                                 selectedStashFrame,
                                 forceReplacement: false))
                    {
                        CraftLog.LogWarning("burst.enqueue", "session", id, "stack", source.Id,
                            "attempts", attempts,
                            "reason", "queue-full-or-memory-limit",
                            "queued", samples.Count,
                            "retries", source.EnqueueRetries);
                        report(recordId, "Ошибка захвата стака", null, null);
                        // Enqueue failures retry every 50 ms. After 30 retries, about 1.5 s, the
                        // target is unscheduled and the queue may close.
                        if (++source.EnqueueRetries > MaximumEnqueueRetries)
                        {
                            Unschedule(source);
                            Shutdown();
                            return;
                        }
                        current.Change(EnqueueRetryMs, Timeout.Infinite);
                    }
                    else
                    {
                        source.EnqueueRetries = 0;
                        if (source.UseStashBurst)
                        {
                            current.Change(Delay(source, sessionClock.ElapsedMilliseconds),
                                Timeout.Infinite);
                        }
                        else
                        {
                            Unschedule(source);
                        }
                    }
                    // Runs under captureGate after every outcome, so the last timer to finish
                    // closes the queue once the listener has ended.
                    Shutdown();
                }
            }

            void Unschedule(StackTarget source)
            {
                Timer timer;
                if (!scheduled.TryGetValue(source, out timer))
                {
                    return;
                }
                scheduled.Remove(source);
                source.UseStashBurst = false;
                timer.Dispose();
            }

            void Shutdown()
            {
                // The queue closes only after the listener thread has ended and no burst timer
                // remains, so in-flight captures can still enqueue. Must be called with
                // captureGate held, as PulseAll requires.
                if (!listenerFinished || scheduled.Count > 0)
                {
                    return;
                }
                queueClosed = true;
                Monitor.PulseAll(captureGate);
            }

            struct CaptureSample
            {
                internal Snapshot Capture;
                internal StackTarget Source;
                internal int Attempts;
                internal int Repeats;
                internal int ExpiredAttempts;
                internal int ExpiredRepeats;
                internal DateTimeOffset Time;
                internal bool CaptureOverlap;
                internal bool TimedStashFrame;
                internal bool StashNavigationTracked;
                /// <summary>
                /// True while at least one attempt in the sample is newer than the last expired
                /// press, that is, still inside the settle limit.
                /// </summary>
                internal bool Retryable { get { return ExpiredAttempts < Attempts; } }
            }

            CaptureSample Dequeue()
            {
                lock (captureGate)
                {
                    while (samples.Count == 0 && !queueClosed)
                    {
                        Monitor.Wait(captureGate);
                    }
                    if (samples.Count == 0)
                    {
                        return default(CaptureSample);
                    }
                    var sample = samples.First.Value;
                    samples.RemoveFirst();
                    // pendingBytes counts only frames still queued. A dequeued frame belongs to
                    // the consumer loop, which disposes it.
                    pendingBytes -= sample.Capture.Bytes;
                    return sample;
                }
            }

            /// <summary>
            /// The caller owns the returned bitmap; it is disposed here only if copying fails.
            /// </summary>
            static Bitmap Capture(Rectangle area)
            {
                var screenshot = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
                try
                {
                    using (var graphics = Graphics.FromImage(screenshot))
                    {
                        graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                    }
                    return screenshot;
                }
                catch
                {
                    screenshot.Dispose();
                    throw;
                }
            }

            static Snapshot Capture(StackTarget source)
            {
                // Snapshot captures each layout area through this callback, which shifts the area
                // to screen coordinates.
                return new Snapshot(source.Layout, area =>
                {
                    area.Offset(source.Client.Location);
                    return Capture(area);
                }, source.StashFirst);
            }

            /// <summary>
            /// Captures the stash repeatedly and keeps the frame the probe scores lowest, then
            /// captures the inventory once. The attempts out value is the count as of the chosen
            /// frame.
            /// </summary>
            Snapshot CaptureWithStashBlend(
                StackTarget source,
                CountReader scan,
                long captured,
                out int attempts,
                out int frames)
            {
                var stash = source.Layout.Stash;
                stash.Offset(source.Client.Location);
                var current = new Bitmap(stash.Width, stash.Height,
                    PixelFormat.Format32bppArgb);
                Bitmap selected = null;
                Graphics graphics = null;
                Graphics selectedGraphics = null;
                var bestScore = int.MaxValue;
                attempts = 0;
                frames = 0;
                try
                {
                    graphics = Graphics.FromImage(current);
                    using (var wake = CreateWaitableTimerExW(
                        IntPtr.Zero, null, HighResolutionTimer,
                        SynchronizeAccess |
                        TimerModifyState))
                    {
                        // The window is measured from the capture decision, not from the press. At
                        // 8 ms per frame it yields at most about 30 frames.
                        var deadline = captured + StashCaptureWindowMs;
                        while (sessionClock.ElapsedMilliseconds < deadline)
                        {
                            int snapshotAttempts;
                            lock (captureGate)
                            {
                                // Stops early once navigation or a reset unschedules the target.
                                if (!scheduled.ContainsKey(source))
                                {
                                    break;
                                }
                                snapshotAttempts = source.Attempts;
                            }
                            var frameStarted = sessionClock.ElapsedMilliseconds;
                            graphics.CopyFromScreen(stash.Location, Point.Empty, stash.Size);
                            frames++;
                            var score = scan.Score(current);
                            // The lowest score wins. On a tie, the later frame wins when it saw
                            // more attempts, so the chosen frame covers as many presses as
                            // possible.
                            if (score < bestScore ||
                                (score == bestScore && selected != null &&
                                 snapshotAttempts > attempts))
                            {
                                if (selected == null)
                                {
                                    selected = new Bitmap(stash.Width, stash.Height,
                                        PixelFormat.Format32bppArgb);
                                    selectedGraphics = Graphics.FromImage(selected);
                                }
                                // Swapping the two buffers is cheaper than copying
                                // the winning frame.
                                var surface = selected;
                                var drawing = selectedGraphics;
                                selected = current;
                                selectedGraphics = graphics;
                                current = surface;
                                graphics = drawing;
                                attempts = snapshotAttempts;
                                bestScore = score;
                            }
                            var frameFinished = sessionClock.ElapsedMilliseconds;
                            WaitUntil(wake, ComputeCaptureDelay(
                                deadline - frameFinished,
                                frameFinished - frameStarted));
                        }
                    }
                    // No frame means the loop never ran. The caller then falls back to a plain
                    // capture.
                    if (selected == null)
                    {
                        return null;
                    }
                    if (source.Client != ClientRectangle(source.Window) ||
                        GetAncestor(WindowFromPoint(source.Point), RootWindow) != source.Window)
                    {
                        throw new InvalidOperationException("Stash capture window moved");
                    }
                    var inventory = source.Layout.Inventory;
                    Bitmap inventoryImage = null;
                    if (!inventory.IsEmpty)
                    {
                        inventory.Offset(source.Client.Location);
                        // The inventory is captured once, after the stash frames, so it can be up
                        // to a whole window newer than the chosen stash frame.
                        inventoryImage = Capture(inventory);
                    }
                    var result = new Snapshot(source.Layout, selected, inventoryImage);
                    // Ownership of the bitmap passes to the Snapshot; clearing the local keeps
                    // finally from disposing it.
                    selected = null;
                    return result;
                }
                finally
                {
                    if (graphics != null)
                    {
                        graphics.Dispose();
                    }
                    if (selectedGraphics != null)
                    {
                        selectedGraphics.Dispose();
                    }
                    current.Dispose();
                    if (selected != null)
                    {
                        selected.Dispose();
                    }
                }
            }

            static void WaitUntil(Microsoft.Win32.SafeHandles.SafeWaitHandle wake,
                int milliseconds)
            {
                if (milliseconds <= 0)
                {
                    return;
                }
                // A high-resolution waitable timer has far less wake-up jitter
                // than Thread.Sleep.
                long due = -(long)milliseconds * 10000;
                // A negative due time is relative and counts 100 ns units, so 5 ms becomes
                // -50,000. If the timer could not be created or set, Thread.Sleep is the fallback.
                if (wake.IsInvalid ||
                    !SetWaitableTimer(
                        wake, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
                {
                    Thread.Sleep(milliseconds);
                    return;
                }
                // The timeout adds ConfirmDelayMs of slack, so a missed signal blocks for at most
                // that much longer.
                WaitForSingleObject(
                    wake, (uint)(milliseconds + ConfirmDelayMs));
            }

            static void SaveDebug(string prefix, Snapshot images)
            {
                CraftLog.SaveFrame(prefix + "-stash", images.Stash);
                CraftLog.SaveFrame(prefix + "-inventory", images.Inventory);
            }

            bool AcceptSample(
                StackTarget source,
                Snapshot images,
                bool captureOverlap = false,
                bool timedStashFrame = false,
                bool forceReplacement = false)
            {
                var previewByteCount = images.Bytes;
                if (!forceReplacement)
                {
                    var node = samples.First;
                    while (node != null)
                    {
                        // Next is read before removal, since a removed node no longer links into
                        // the list.
                        var following = node.Next;
                        var queued = node.Value;
                        // A newer frame replaces any queued non-baseline frame of the same target.
                        // A queued timed stash frame is only replaced by another timed one, so a
                        // plain capture never displaces a blended frame. Baseline frames (Attempts
                        // of zero) are never superseded.
                        if (ReferenceEquals(queued.Source, source) && queued.Attempts != 0 &&
                             (!queued.TimedStashFrame || timedStashFrame))
                        {
                            samples.Remove(node);
                            pendingBytes -= queued.Capture.Bytes;
                            queued.Capture.Dispose();
                            CraftLog.LogInfo("sample.supersede", "session", id, "stack", source.Id,
                                "attempts", source.Attempts);
                        }
                        node = following;
                    }
                }
                // The limits are 48 frames and 128 MiB, but an empty queue always accepts a frame,
                // however large. On refusal the images are disposed here, so the caller must not
                // touch them afterwards.
                if (queueClosed || samples.Count >= MaximumPendingFrames ||
                    (samples.Count > 0 &&
                     pendingBytes + previewByteCount > MaximumPendingBytes))
                {
                    CraftLog.LogWarning("sample.enqueue", "session", id, "stack", source.Id,
                        "attempts", source.Attempts, "queued", samples.Count,
                        "pendingBytes", pendingBytes, "bytes", previewByteCount);
                    images.Dispose();
                    return false;
                }
                samples.AddLast(new CaptureSample
                {
                    Capture = images,
                    Source = source,
                    Attempts = forceReplacement ? 0 : source.Attempts,
                    Repeats = source.Repeats,
                    Time = source.LastPress,
                    ExpiredAttempts = source.ExpiredAttempts,
                    ExpiredRepeats = source.ExpiredRepeats,
                    CaptureOverlap = captureOverlap,
                    TimedStashFrame = timedStashFrame,
                    StashNavigationTracked =
                        tracksKeyboardNavigation &&
                        source.StashFirst &&
                        ReferenceEquals(source, active)
                });
                // Only called with captureGate held, as Monitor.Pulse requires; the pulse wakes
                // the consumer waiting in Dequeue.
                pendingBytes += previewByteCount;
                Monitor.Pulse(captureGate);
                return true;
            }

            bool IsGameWindow(IntPtr window)
            {
                uint process;
                GetWindowThreadProcessId(window, out process);
                // Caches the answer for the last window and process pair, since this runs inside
                // the mouse hook on every click. A reused handle in a new process misses the cache
                // because the process id is compared too.
                if (window == knownWindow && process == knownProcess)
                {
                    return knownGame;
                }
                knownWindow = window;
                knownProcess = process;
                knownGame = false;
                if (process == 0)
                {
                    return false;
                }
                using (var owner = Process.GetProcessById((int)process))
                {
                    // Both the process name and the window title prefix must match, so other
                    // windows of the same process are rejected too.
                    if (!owner.ProcessName.StartsWith(
                            "PathOfExile", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                var title = new StringBuilder(128);
                GetWindowText(window, title, title.Capacity);
                var text = title.ToString();
                knownGame = text.StartsWith("Path of Exile 2",
                                StringComparison.OrdinalIgnoreCase);
                return knownGame;
            }

            [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
            static extern IntPtr SetWindowsHookEx(
                int hook, HookProcedure procedure, IntPtr instance, uint thread);

            [DllImport("user32.dll")]
            static extern bool UnhookWindowsHookEx(IntPtr hook);

            [DllImport("user32.dll")]
            static extern IntPtr CallNextHookEx(
                IntPtr hook, int code, IntPtr message, IntPtr data);

            [DllImport("user32.dll", EntryPoint = "GetMessageW")]
            static extern int GetMessage(
                out NativeMessage message, IntPtr window, uint minimum, uint maximum);

            [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
            static extern bool PeekMessage(
                out NativeMessage message, IntPtr window, uint minimum, uint maximum, uint remove);

            [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
            static extern IntPtr DispatchMessage(ref NativeMessage message);

            [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
            static extern bool PostThreadMessage(
                uint thread, uint message, IntPtr first, IntPtr second);

            [DllImport("user32.dll")]
            static extern short GetAsyncKeyState(int key);

            [DllImport("user32.dll")]
            static extern IntPtr WindowFromPoint(Point point);

            [DllImport("user32.dll")]
            static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            static extern IntPtr GetAncestor(IntPtr window, uint type);

            [DllImport("user32.dll")]
            static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

            [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
            static extern int GetWindowText(IntPtr window, StringBuilder text, int maximum);

            [DllImport("user32.dll")]
            static extern bool GetClientRect(IntPtr window, out NativeRect rectangle);

            [DllImport("user32.dll")]
            static extern bool ClientToScreen(IntPtr window, ref Point point);

            [DllImport("kernel32.dll")]
            static extern uint GetCurrentThreadId();

            [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
            static extern IntPtr GetModuleHandle(string name);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            static extern Microsoft.Win32.SafeHandles.SafeWaitHandle
                CreateWaitableTimerExW(
                    IntPtr attributes, string name, uint flags, uint access);

            [DllImport("kernel32.dll")]
            static extern bool SetWaitableTimer(
                Microsoft.Win32.SafeHandles.SafeWaitHandle timer,
                ref long due, int period, IntPtr routine,
                IntPtr context, bool resume);

            [DllImport("kernel32.dll")]
            static extern uint WaitForSingleObject(
                Microsoft.Win32.SafeHandles.SafeWaitHandle handle,
                uint milliseconds);

            delegate IntPtr HookProcedure(int code, IntPtr message, IntPtr data);

            sealed class StackTarget
            {
                internal readonly long Id = CraftLog.NextSequence();
                internal IntPtr Window;
                internal Rectangle Client;
                internal Rectangle Cell;
                internal WindowLayout Layout;
                internal Point Point;
                internal int Attempts;
                internal int Repeats;
                internal int EnqueueRetries;
                internal int StashPanelTop;
                internal int ExpiredAttempts;
                internal int ExpiredRepeats;
                internal bool PrimaryDepleted;
                /// <summary>
                /// Starts true because CaptureBaseline is queued right after a target is created.
                /// </summary>
                internal bool BaselinePending = true;
                internal bool BaselineCaptured;
                internal bool Capturing;
                internal bool StashFirst;
                internal bool UseStashBurst;
                internal DateTimeOffset LastPress;
                internal long LastPressMs;
                internal long BurstStartedMs;
                internal SpendRun Run;
                internal CountReader StashProbe;
                internal readonly Queue<PressRecord> Presses = new Queue<PressRecord>();
                internal int SettleLimit
                {
                    get { return StashFirst ? MaximumStashSettleMs : MaximumSettleMs; }
                }

                internal void TrimExpiredPresses(long age)
                {
                    // Presses older than SettleLimit expire: 500 ms, or 3000 ms for stash targets.
                    // ExpiredAttempts and ExpiredRepeats keep the cumulative counters of the
                    // newest expired press.
                    while (Presses.Count > 0 && age - Presses.Peek().AtMs >= SettleLimit)
                    {
                        var expired = Presses.Dequeue();
                        ExpiredAttempts = expired.Attempts;
                        ExpiredRepeats = expired.Repeats;
                    }
                }
            }

            sealed class ArmedOmen
            {
                internal StackTarget Source;
                internal Rectangle Cell;
                internal ItemLocator.ItemMatch Stack;
                internal long Count;
            }

            struct PressRecord
            {
                internal long AtMs;
                internal int Attempts;
                internal int Repeats;
            }

            struct NativeRect
            {
                internal int Left;
                internal int Top;
                internal int Right;
                internal int Bottom;
            }

            [StructLayout(LayoutKind.Sequential)]
            struct NativeMessage
            {
                internal IntPtr Window;
                internal uint Message;
                internal IntPtr WParam;
                internal IntPtr LParam;
                internal uint Time;
                internal Point Point;
                internal uint Private;
            }

            [StructLayout(LayoutKind.Sequential)]
            struct NativeMouseHook
            {
                internal Point Point;
                internal uint Data;
                internal uint Flags;
                internal uint Time;
                internal IntPtr Extra;
            }
        }
    }
}
