using System.Threading;

namespace SmartInput.App.Services;

/// <summary>
/// What one explicit selection read amounted to.
/// </summary>
internal enum ExplicitSelectionAttemptState
{
    /// <summary>The producer ran to completion within its budget.</summary>
    Completed,

    /// <summary>The budget elapsed first; the producer may still be running on the worker thread.</summary>
    TimedOut,

    /// <summary>
    /// A previous read is still running, too many timed-out reads are outstanding, or the worker is
    /// disposed; this read was declined without being started.
    /// </summary>
    Busy,

    /// <summary>The producer raised an ordinary exception.</summary>
    Failed
}

/// <summary>One selection read together with what happened to it.</summary>
internal sealed record ExplicitSelectionAttempt(
    ExplicitSelectionAttemptState State,
    ExplicitSelectionRead Read);

/// <summary>
/// One bounded read together with its state and whatever it produced.
/// </summary>
/// <remarks>
/// The type parameter <typeparamref name="T"/> lets the same worker run any reference-typed
/// producer; the result is null unless the read completed.
/// </remarks>
internal sealed record WorkerAttempt<T>(ExplicitSelectionAttemptState State, T? Result)
    where T : class;

/// <summary>
/// Dedicated worker slot for the selection read.
/// </summary>
/// <remarks>
/// <para>
/// This owns one lazily created MTA background thread: a read runs there instead of the
/// apartment that must keep pumping messages. Only one read is in flight at a time; a call made
/// while another read is still running returns
/// <see cref="ExplicitSelectionAttemptState.Busy" /> without starting.
/// </para>
/// <para>
/// When a read exceeds its budget, <see cref="RunAsync{T}" /> reports
/// <see cref="ExplicitSelectionAttemptState.TimedOut" />, the slot is retired and its thread exits
/// once the straggler returns; the next call starts a fresh slot. While
/// <see cref="MaximumStuckReads" /> stragglers are still running, later calls return
/// <see cref="ExplicitSelectionAttemptState.Busy" /> without touching the platform. The budgeted
/// wait is asynchronous (<c>Task.WhenAny</c> on a <c>TaskCompletionSource</c>), so no caller ever
/// joins the worker thread.
/// </para>
/// </remarks>
internal sealed class ExplicitSelectionWorker : IDisposable
{
    /// <summary>
    /// Guards _slot, _inFlight, _stuck and _disposed, plus each slot's Pending and Retired and each
    /// request's Abandoned. The producer itself always runs outside it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Timed-out reads whose producer is still running. Once this many are outstanding,
    /// <see cref="ReadAsync"/> returns <c>Busy</c> until one of them finishes.
    /// </summary>
    private const int MaximumStuckReads = 2;

    /// <summary>
    /// The current worker slot, created on the first read and reused until a read times out. The
    /// event is set once per request, so an idle slot parks instead of spinning. A slot whose read
    /// timed out is retired and replaced by the next request.
    /// </summary>
    private Slot? _slot;

    /// <summary>The request currently queued or running, under <c>_gate</c>.</summary>
    private Request? _inFlight;

    /// <summary>
    /// A caller increments this when it abandons a request, and that request's own thread
    /// decrements it once the producer finally returns. It therefore counts threads still stuck
    /// inside a producer.
    /// </summary>
    private int _stuck;
    private bool _disposed;

    /// <summary>
    /// Reads the selection on the worker, bounded by <paramref name="timeout"/>.
    /// </summary>
    public async Task<ExplicitSelectionAttempt> ReadAsync(
        Func<ExplicitSelectionRead> work, TimeSpan timeout)
    {
        var attempt = await RunAsync(work, timeout).ConfigureAwait(true);

        // Read is null whenever the state is not Completed, including Failed, even though the
        // record's parameter type is non-nullable.
        return new ExplicitSelectionAttempt(attempt.State, attempt.Result!);
    }

    /// <summary>
    /// Runs <paramref name="work"/> on the dedicated slot within <paramref name="timeout"/>.
    /// </summary>
    /// <remarks>
    /// Only <see cref="MaximumStuckReads"/> timed-out reads can be outstanding at once; beyond
    /// that, and while another read is in flight, a call returns
    /// <see cref="ExplicitSelectionAttemptState.Busy"/> without touching the platform.
    /// Straggler results are discarded.
    /// </remarks>
    public async Task<WorkerAttempt<T>> RunAsync<T>(
        Func<T> work, TimeSpan timeout) where T : class
    {
        Request request;

        lock (_gate)
        {
            // The check and the claim happen under one lock, so two concurrent callers cannot both
            // start. The loser gets Busy and no thread is created.
            if (_disposed || _inFlight is not null || _stuck >= MaximumStuckReads)
            {
                return new WorkerAttempt<T>(ExplicitSelectionAttemptState.Busy, Result: null);
            }

            // Wrapping the producer as Func<object?> lets one Request and one Slot type serve
            // every T.
            request = new Request(() => work());
            _inFlight = request;

            // After a timeout _slot is null, so this starts a new thread while the retired one is
            // still inside its straggler.
            _slot ??= StartSlot();
            // Pending is written before Set, both under the lock. The woken thread reads Pending
            // under the same lock, so it always finds the request.
            _slot.Pending = request;
            _slot.Signal.Set();
        }

        // The slot cannot accept another request until this one finishes or is discarded.
        if (await Task.WhenAny(request.Result.Task, Task.Delay(timeout))
                .ConfigureAwait(true) == request.Result.Task)
        {
            var attempt = await request.Result.Task.ConfigureAwait(true);

            return Unwrap<T>(attempt);
        }

        // A result that arrived just after the budget is returned to this caller too; an
        // abandoned request discards any later result rather than storing stale text.
        lock (_gate)
        {
            // The worker completes the task under this same lock, so the check is decisive. Either
            // the result is already set and returned below, or the worker sees Abandoned before it
            // would publish.
            if (!request.Result.Task.IsCompleted)
            {
                request.Abandoned = true;
                // The retired slot's thread stays occupied by the straggler, then decrements
                // _stuck and exits. After two such timeouts, calls return Busy until one of those
                // producers returns.
                _stuck++;

                var slot = _slot;

                if (slot is not null)
                {
                    slot.Retired = true;
                    _slot = null;
                }

                if (_inFlight == request)
                {
                    _inFlight = null;
                }

                return new WorkerAttempt<T>(ExplicitSelectionAttemptState.TimedOut, Result: null);
            }
        }

        // The task completed between the budget expiring and taking the lock, so this await
        // finishes at once.
        var late = await request.Result.Task.ConfigureAwait(true);

        return Unwrap<T>(late);
    }

    private static WorkerAttempt<T> Unwrap<T>((ExplicitSelectionAttemptState State, object? Value) attempt)
        where T : class
    {
        // A Failed outcome carries null, so Result is null for both Failed and TimedOut.
        return new WorkerAttempt<T>(attempt.State, attempt.Value as T);
    }

    private Slot StartSlot()
    {
        var slot = new Slot();
        // A background thread, so a producer that never returns does not keep the process alive at
        // exit.
        var thread = new Thread(() => Run(slot))
        {
            IsBackground = true,
            Name = "Fennovo selection read"
        };

        thread.Start();

        return slot;
    }

    private void Run(Slot slot)
    {
        while (true)
        {
            // Auto-reset: several Set calls before the thread wakes collapse into one wake-up.
            // That is enough because at most one request is pending.
            slot.Signal.WaitOne();

            Request? request;

            lock (_gate)
            {
                // Dispose only wakes a parked slot; a body already running keeps its state until
                // it returns, then the next wake-up observes _disposed.
                if (_disposed)
                {
                    break;
                }

                request = slot.Pending;
                slot.Pending = null;
            }

            // A wake-up with nothing pending simply parks again.
            if (request is null)
            {
                continue;
            }

            ValueTuple<ExplicitSelectionAttemptState, object?> outcome;

            try
            {
                // The producer runs without the lock, so a slow read never blocks callers that are
                // deciding Busy.
                outcome = (ExplicitSelectionAttemptState.Completed, request.Work());
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                outcome = (ExplicitSelectionAttemptState.Failed, null);
            }

            lock (_gate)
            {
                if (request.Abandoned)
                {
                    // The caller has already returned TimedOut. Discard any late result and do
                    // not allow another caller to reuse a slot that still owns the straggler.
                    _stuck--;
                    break;
                }

                if (_inFlight == request)
                {
                    _inFlight = null;
                }

                // Published while holding the lock, which is what makes the caller's IsCompleted
                // check decisive. Continuations run asynchronously, so the caller does not resume
                // on this thread while _gate is held.
                request.Result.TrySetResult(outcome);

                if (slot.Retired)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Wakes a parked worker thread so it can exit. Nothing ever Joins it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Later calls return Busy. Only the current slot is woken; retired threads exit on
            // their own once their producer returns.
            _disposed = true;

            var slot = _slot;

            if (slot is null)
            {
                // No current slot means there is no parked thread to wake.
                return;
            }

            slot.Signal.Set();
        }
    }

    /// <summary>
    /// One selection read and the completion source its caller awaits; the caller abandons the
    /// task without waiting on the slot.
    /// </summary>
    private sealed class Request
    {
        public Request(Func<object?> work)
        {
            Work = work;
            // Needed because TrySetResult runs inside lock(_gate) on the worker thread, and
            // continuations would otherwise run inline there.
            Result = new TaskCompletionSource<ValueTuple<ExplicitSelectionAttemptState, object?>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Func<object?> Work { get; }

        public TaskCompletionSource<ValueTuple<ExplicitSelectionAttemptState, object?>> Result { get; }

        /// <summary>Set under the lock once the caller has stopped waiting; the result is discarded.</summary>
        public bool Abandoned;
    }

    private sealed class Slot
    {
        /// <summary>The request the slot should run next, replaced or cleared only under the lock.</summary>
        public Request? Pending;

        /// <summary>Set when the budget elapsed; the next request replaces this slot.</summary>
        public bool Retired;

        public readonly AutoResetEvent Signal = new(false);
    }
}
