using System;
using System.Threading;
using SmartInput.Core.Diagnostics;

namespace SmartInput.App.Services;

/// <summary>
/// Editor work can outlive Windows' low-level hook callback budget, so it
/// runs on a dedicated MTA background thread that may block without holding
/// up keystrokes.
///
/// A second, higher-priority thread is the held-key watchdog. Once armed by a
/// signal it wakes every <see cref="WatchdogPeriodMilliseconds"/> milliseconds
/// and runs the watchdog callback, and it disarms itself when no key is held.
/// It is deliberately separate from the work thread, so a drain that blocks
/// cannot delay it.
/// </summary>
internal sealed class DedicatedEditorWorker : IEditorWorkScheduler, IDisposable
{
    /// <summary>
    /// The event is auto-reset, so several Signal calls before the worker wakes give a single
    /// drain. The drain must take everything that is queued.
    /// </summary>
    private readonly AutoResetEvent _signal = new(initialState: false);
    private readonly ManualResetEventSlim _watchdogArmed = new(initialState: false);
    private readonly object _watchdogGate = new object();
    private readonly CancellationTokenSource _stop = new();
    private Thread? _thread;
    private Thread? _watchdogThread;
    private Action? _drain;
    private Action? _watchdog;
    /// <summary>
    /// With this default, a disarm that runs before Start always clears the armed state.
    /// </summary>
    private Func<bool> _keysHeld = static () => false;
    private const int WatchdogPeriodMilliseconds = 25;

    public long NowMilliseconds => Environment.TickCount64;

    public void Start(Action drain, Action watchdog, Func<bool> keysHeld)
    {
        _drain = drain;
        _watchdog = watchdog;
        _keysHeld = keysHeld;
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Fennovo editor work"
        };
        _thread.Start();

        _watchdogThread = new Thread(Watch)
        {
            IsBackground = true,
            Name = "Fennovo held-key watchdog",
            Priority = ThreadPriority.AboveNormal
        };
        _watchdogThread.Start();
    }

    public void Signal()
    {
        // Arming is part of signaling so that work queued while the watchdog
        // is asleep cannot wait for a hook callback that may never come.
        lock (_watchdogGate)
        {
            // Setting inside the gate keeps this Set from landing between a disarm's held-key
            // check and its Reset.
            _watchdogArmed.Set();
        }

        _signal.Set();
    }

    private void Run()
    {
        var waits = new WaitHandle[] { _signal, _stop.Token.WaitHandle };
        // WaitAny returns the lowest signaled index. A pending signal therefore wins over stop and
        // gets one more drain before the loop exits.
        while (WaitHandle.WaitAny(waits) == 0)
        {
            try
            {
                _drain?.Invoke();
            }
            catch (Exception exception)
            {
                Fault(FaultSite.WorkerDrain, exception, "editor work");
            }
            finally
            {
                // In finally so the watchdog can still disarm after a drain throws.
                DisarmIfNothingHeld();
            }
        }
    }

    private void Watch()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // This throws OperationCanceledException on stop, which the outer catch turns into
                // a normal exit.
                _watchdogArmed.Wait(_stop.Token);
                // Waiting on the stop handle doubles as the period sleep. It returns true only
                // when stopping.
                if (_stop.Token.WaitHandle.WaitOne(WatchdogPeriodMilliseconds))
                {
                    return; // Shutting down.
                }

                try
                {
                    _watchdog?.Invoke();
                    // Disarming runs only after a successful callback, so a throwing watchdog
                    // stays armed and retries next period.
                    DisarmIfNothingHeld();
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Fault(FaultSite.WatchdogDrain, exception, "held-key watchdog");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation while waiting to be armed means the same as the
            // stop handle being set: stop.
        }
    }

    private static void Fault(FaultSite site, Exception exception, string what)
    {
        FaultRing.Note(site, exception);
        DiagnosticLog.Write("Typing",
            $"The {what} failed ({exception.GetType().FullName}, 0x{exception.HResult:X8}); Fennovo goes on.");
    }

    private void DisarmIfNothingHeld()
    {
        // Holding the gate keeps a concurrent Signal from being undone by a
        // disarm that checked the held keys just before it.
        lock (_watchdogGate)
        {
            if (!_keysHeld())
            {
                _watchdogArmed.Reset();
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Each join waits at most two seconds. Both threads are background threads, so neither
        // keeps the process alive.
        var workStopped = _thread?.Join(TimeSpan.FromSeconds(2)) ?? true;
        var watchdogStopped = _watchdogThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
        // A thread still running may yet wait on these handles, so they are left to it then.
        if (workStopped && watchdogStopped)
        {
            _signal.Dispose();
            _watchdogArmed.Dispose();
            _stop.Dispose();
        }
    }
}
