using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

// Mono's WindowsFormsSynchronizationContext posts every callback to the first thread that made a control, and xunit moves
// tests between threads. So one STA thread, started when the test assembly loads, makes the first control and runs every
// UI test body; between bodies it pumps messages, so posts and Invokes from background work always reach it.
static class UiThread
{
    static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start()
    {
        using (var ready = new ManualResetEventSlim())
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.Set();
                for (;;) if (Work.TryTake(out var work, 10)) work(); else Application.DoEvents();
            }) { IsBackground = true, Name = "UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo error = null;
        using (var done = new ManualResetEventSlim())
        {
            Work.Add(() =>
            {
                try { body(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { CleanUp(); done.Set(); }
            });
            done.Wait();
        }
        error?.Throw();
    }

    // Task.Wait(ms) for the UI thread: awaits inside the task post back here, so it pumps them while it waits.
    public static bool Wait(System.Threading.Tasks.Task task, int ms)
    {
        TestSupport.WaitFor(() => task.IsCompleted, ms);
        return task.Wait(0);
    }

    // What a test leaves must not act in the next: open forms are closed, and timers of forms disposed without a close stopped.
    static void CleanUp()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Reverse().ToList()) { form.Close(); form.Dispose(); }
        Application.DoEvents();
        var queues = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("MessageQueues", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var queue = queues[Thread.CurrentThread];
        foreach (System.Windows.Forms.Timer timer in ((ArrayList)queue.GetType().GetField("timer_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue)).ToArray()) timer.Stop();
    }
}
