/*
 * Arm checks the environment and session once, then starts a single two-second WinForms timer;
 * when it ticks, the timer disposes itself and throws a CrashTestException from whichever context
 * the site value selects.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Text;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;

namespace SmartInput.WinUI.Services;

/// <summary>Deterministic crash-capture tester. Armed only when the settings directory
/// is redirected and an explicit environment variable names a site, it throws two
/// seconds later from the UI dispatcher queue, a WinForms timer, a background thread
/// or an unobserved task.</summary>
internal static class CrashTestTrigger
{
    public const string Variable = "SMARTINPUT_CRASH_TEST";

    public static void Arm(MainWindow window, TypingSession session)
    {
        var redirected = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY"));
        var site = Environment.GetEnvironmentVariable(Variable);
        // Verification sessions never arm; an unrecognised site still starts the timer, but the
        // switch matches no case and nothing throws.
        if (!redirected || string.IsNullOrEmpty(site) || session.IsVerification)
            return;

        var queue = window.DispatcherQueue;
        var delay = new System.Windows.Forms.Timer { Interval = 2000 };
        delay.Tick += (_, _) =>
        {
            // Stopping and disposing first keeps the delay from firing a second time.
            delay.Stop();
            delay.Dispose();
            switch (site)
            {
                case "ui":
                    queue.TryEnqueue(() => { throw new CrashTestException(site); });
                    break;
                case "winforms":
                    var tick = new System.Windows.Forms.Timer { Interval = 10 };
                    tick.Tick += (_, _) => { tick.Stop(); throw new CrashTestException(site); };
                    tick.Start();
                    break;
                case "pool":
                    // An exception escaping a plain thread is caught by no dispatcher or timer
                    // loop, so it reaches process-level unhandled-exception handling.
                    new Thread(() => throw new CrashTestException(site))
                    {
                        IsBackground = true,
                        Name = "Fennovo crash test",
                    }.Start();
                    break;
                case "task":
                    PlantUnobservedTask(site);
                    // Forcing collection and finalizers lets the unreferenced faulted task be
                    // finalized, which raises TaskScheduler.UnobservedTaskException.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    break;
            }
        };
        delay.Start();
    }

    /// <summary>
    /// Not inlining keeps the task reference out of Arm's frame, and the two-second wait lets the
    /// task fault before the collection runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PlantUnobservedTask(string site)
    {
        ((IAsyncResult)Task.Run(() => throw new CrashTestException(site))).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2));
    }
}
