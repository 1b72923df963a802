using SmartInput.Core.Diagnostics;

namespace SmartInput.WinUI.Services;

// A controlled crash on demand. Setting the variable before launch turns the
// installed build into a test rig for its own crash recording.
//
// Only applied to a build that has an isolated settings store, and not to a
// verification run, so a stray variable in the environment cannot take down a real
// session.
internal static class CrashTestTrigger
{
    public const string Variable = "SMARTINPUT_CRASH_TEST";

    // The delay leaves room for the main window to come up before the crash.
    public static void Arm(MainWindow window, TypingSession session)
    {
        if (string.IsNullOrWhiteSpace(global::System.Environment.GetEnvironmentVariable(
                "SMARTINPUT_SETTINGS_DIRECTORY")))
        {
            return;
        }

        var site = global::System.Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrEmpty(site) || session.IsVerification)
        {
            return;
        }

        var queue = window.DispatcherQueue;
        // A Windows Forms timer ticks on the thread that created it, so the switch below runs on
        // that thread.
        var delay = new global::System.Windows.Forms.Timer { Interval = 2000 };
        delay.Tick += (_, _) =>
        {
            // Stopped and disposed before acting, so the crash happens once.
            delay.Stop();
            delay.Dispose();
            // Any other value arms the delay but then does nothing.
            switch (site)
            {
                // The crash is marshalled onto the main window's thread. TryEnqueue can
                // refuse while the dispatcher is being torn down; in that case nothing
                // crashes.
                case "ui":
                    queue.TryEnqueue(() => throw new CrashTestException(site));
                    break;
                // An exception escaping a System.Windows.Forms timer's Tick handler.
                case "winforms":
                    var tick = new global::System.Windows.Forms.Timer { Interval = 10 };
                    tick.Tick += (_, _) =>
                    {
                        tick.Stop();
                        throw new CrashTestException(site);
                    };
                    tick.Start();
                    break;
                case "task":
                    PlantUnobservedTask(site);
                    // Collecting and running finalizers now lets the faulted task's unobserved
                    // exception be reported at once rather than at some later collection.
                    global::System.GC.Collect();
                    global::System.GC.WaitForPendingFinalizers();
                    break;
                // A background thread of its own.
                case "pool":
                    var thread = new global::System.Threading.Thread(
                        () => throw new CrashTestException(site))
                    { IsBackground = true, Name = "Fennovo crash test" };
                    thread.Start();
                    break;
            }
        };
        delay.Start();
    }

    // Waits briefly for the task to fail without observing its exception.
    [global::System.Runtime.CompilerServices.MethodImpl(
        global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void PlantUnobservedTask(string site)
    {
        // Waiting on the handle rather than calling Task.Wait leaves the exception unobserved.
        // NoInlining keeps the task reference in this frame, so it is unreachable once the method
        // returns.
        var task = global::System.Threading.Tasks.Task.Run(
            new global::System.Action(() => throw new CrashTestException(site)));
        ((global::System.IAsyncResult)task).AsyncWaitHandle.WaitOne(global::System.TimeSpan.FromSeconds(2));
    }
}
