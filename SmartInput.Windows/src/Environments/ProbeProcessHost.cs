using System.Collections.Concurrent;
using System.Diagnostics;

using SmartInput.Core.Diagnostics;
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;
using SmartInput.Windows.Environments.Interop;

namespace SmartInput.Windows.Environments;

/// Owns one probe helper child process, its job object, and its
/// framed stdin/stdout channel, and the ≤1 probe in flight + 1 coalesced next
/// request discipline.
public sealed class ProbeProcessHost : IAsyncDisposable
{
    private readonly string _executablePath;
    private readonly IReadOnlyList<string> _arguments;
    private readonly EnvironmentObservationOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly Action<string>? _diagnosticSink;

    private Process? _process;
    private JobObjectOwner? _job;
    private Stream? _stdin;
    private Stream? _stdout;
    private int _helperGeneration;
    private CancellationTokenSource? _lifetimeCts;
    private int _launchesInProgress;

    // Dispatch state, all guarded by _gate.
    private readonly object _gate = new();
    private int _readyGeneration = -1;
    private int _nextRequestId;
    private int _pendingRequestId = -1;
    private TaskCompletionSource<ProbeOutcome>? _inFlight;
    private (ProbeRequestPayload Request, TaskCompletionSource<ProbeOutcome> Tcs)? _queuedNext;
    private CancellationTokenSource? _pendingWatchdogCts;
    private readonly List<long> _restartTimestampsUtcTicks = new();
    private DateTimeOffset? _cooldownUntilUtc;
    private bool _disposed;
    private bool _stopRequested;

    public ProbeProcessHost(
        string executablePath,
        IReadOnlyList<string>? arguments = null,
        EnvironmentObservationOptions? options = null,
        TimeProvider? timeProvider = null,
        Action<string>? diagnosticSink = null)
    {
        // An empty or whitespace path is rejected here, before any launch.
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        _executablePath = executablePath;
        _arguments = arguments ?? Array.Empty<string>();
        _options = options ?? EnvironmentObservationOptions.Default;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _diagnosticSink = diagnosticSink;
    }

    /// Last successfully completed process generation. Incremented once
    /// per successful `LaunchAsync`.
    public int HelperGeneration { get { lock (_gate) return _helperGeneration; } }

    /// True only when unavailable cooldown is active.
    public bool IsUnavailable
    {
        get { lock (_gate) return IsCooldownActiveLocked(); }
    }

    /// Count of successful restarts inside the current rolling window.
    public int RestartCount
    {
        get { lock (_gate) return _restartTimestampsUtcTicks.Count; }
    }

    internal Func<Task>? TestOnlyAfterRestartLaunchHookAsync { get; set; }

    /// Test seam: the OS process id of the current helper process, or null
    /// if there is no child. Test-only — does not affect production behavior.
    public int? CurrentProcessId
    {
        get
        {
            lock (_gate)
            {
                if (_process is null) return null;
                try
                {
                    // Id throws InvalidOperationException when the process has no associated OS
                    // process, and null is returned in that case.
                    return _process.Id;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await LaunchAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed start leaves no helper, so a request queued during the start would
            // otherwise wait forever.
            FailQueuedAsUnavailable();
            throw;
        }
        // A request may have been queued while the startup handshake was running.
        PromoteQueuedIfReady();
    }

    /// Submits one observation request. At most one waits in flight; a
    /// second becomes the queued next (that replaces an unstarted older
    /// one, completing the older with `Superseded`). When a response arrives
    /// and a queued request exists for the same generation, it is sent
    /// without reverting to idle.
    public Task<ProbeOutcome> ProbeAsync(ObservationMode mode, EnvironmentTokens tokens)
    {
        var request = new ProbeRequestPayload { Mode = mode, Tokens = tokens };
        // Outcomes are often completed while _gate is held. Running continuations asynchronously
        // keeps caller code from running inline under the lock.
        var tcs = new TaskCompletionSource<ProbeOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        DispatchTicket? ticket = null;
        var relaunchNeeded = false;
        lock (_gate)
        {
            if (_disposed)
            {
                tcs.SetResult(ProbeOutcome.Unavailable(EnvironmentFailureKind.ObserverUnavailable));
                return tcs.Task;
            }
            if (IsCooldownActiveLocked())
            {
                tcs.SetResult(ProbeOutcome.Unavailable(EnvironmentFailureKind.ObserverUnavailable));
                return tcs.Task;
            }
            if (_inFlight is null && IsReadyLocked())
            {
                _inFlight = tcs;
                ticket = TakeTicketLocked(request, tcs);
            }
            else
            {
                // Related: a second becomes the queued next, replacing an
                // unstarted older one. A later component in the same stream
                // wins; the loser resolves Superseded.
                _queuedNext?.Tcs.TrySetResult(ProbeOutcome.Superseded());
                // Only one request is ever queued, and the newest one wins.
                _queuedNext = (request, tcs);

                // Child lost with no idle launch in flight — start one so the
                // queued request is not stranded.
                relaunchNeeded = _inFlight is null
                    && _launchesInProgress == 0
                    && _process is null;
                if (relaunchNeeded)
                {
                    // The count is taken under the same lock as the decision.
                    // RelaunchIdleHelperAsync passes alreadyCounted, so the finally block in
                    // LaunchAsync releases exactly this count.
                    _launchesInProgress++;
                }
            }
        }
        if (ticket is { } dispatch)
        {
            _ = SendRequestAsync(dispatch);
        }
        else if (relaunchNeeded)
        {
            _ = RelaunchIdleHelperAsync();
        }
        return tcs.Task;
    }

    /// Dispatch is ready when an ordered, unkilled child with live lifetime
    /// resources is installed for the same generation recorded by its startup
    /// handshake. Holds `_gate`.
    private bool IsReadyLocked() =>
        !_disposed &&
        _process is not null &&
        _lifetimeCts is not null &&
        _readyGeneration == _helperGeneration;

    /// Builds a `DispatchTicket` carrying the exact stream/lifetime that
    /// belonged to the caller's generation at dispatch time. Holds `_gate`.
    private DispatchTicket TakeTicketLocked(
        ProbeRequestPayload request,
        TaskCompletionSource<ProbeOutcome> tcs) =>
        new(request, tcs, _helperGeneration, _stdin!, _lifetimeCts!.Token);

    /// Sends a queued next request, if any, when the ready gate allows it
    /// without reverting to idle.
    private void PromoteQueuedIfReady()
    {
        DispatchTicket? ticket = null;
        lock (_gate)
        {
            if (_inFlight is null && _queuedNext is { } next && IsReadyLocked())
            {
                _inFlight = next.Tcs;
                _queuedNext = null;
                ticket = TakeTicketLocked(next.Request, next.Tcs);
            }
        }
        if (ticket is { } dispatch)
        {
            _ = SendRequestAsync(dispatch);
        }
    }

    private async Task RelaunchIdleHelperAsync()
    {
        try
        {
            await LaunchAsync(CancellationToken.None, alreadyCounted: true).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _diagnosticSink?.Invoke("Probe helper launch failed: " + exception.Message);
            lock (_gate)
            {
                // A failed idle launch enters cooldown directly without being added to the restart
                // budget.
                _cooldownUntilUtc = _timeProvider.GetUtcNow() + _options.RestartCooldown;
            }
            FailQueuedAsUnavailable();
            return;
        }
        PromoteQueuedIfReady();
    }

    private async Task LaunchAsync(
        CancellationToken cancellationToken,
        bool alreadyCounted = false)
    {
        if (!alreadyCounted)
        {
            lock (_gate)
            {
                _launchesInProgress++;
            }
        }
        try
        {
            await LaunchCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                _launchesInProgress--;
            }
        }
    }

    /// Post-handshake / pre-readiness yield barrier — a transition-race test
    /// seam proving a disposal genuinely interleaves into pending connection.
    internal Func<int, Task>? TestOnlyAfterHandshakeHookAsync { get; set; }

    private async Task LaunchCoreAsync(CancellationToken cancellationToken)
    {
        var job = JobObjectOwner.Create();
        var startInfo = new ProcessStartInfo
        {
            FileName = _executablePath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var argument in _arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        try
        {
            if (!process.Start())
            {
                job.Dispose();
                throw new InvalidOperationException(
                    "Failed to start probe helper at '" + _executablePath + "'.");
            }

            Log($"Child started, pid={process.Id}");
            // The child runs briefly before it is placed in the job. If assignment fails, the
            // catch below kills its whole process tree.
            job.Assign(process.SafeHandle.DangerousGetHandle());
            Log($"Child pid={process.Id} assigned to job object");
        }
        catch
        {
            job.Dispose();
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
            throw;
        }

        // Publish this generation. A superseding termination can invalidate it
        // before the startup handshake completes.
        var lifetimeCts = new CancellationTokenSource();
        int myGeneration;
        Stream stdin;
        Stream stdout;
        lock (_gate)
        {
            _process = process;
            _job = job;
            _stdin = process.StandardInput.BaseStream;
            _stdout = process.StandardOutput.BaseStream;
            stdin = _stdin;
            stdout = _stdout;
            _lifetimeCts = lifetimeCts;
            // Each launch gets a new generation number, taken under the lock together with the
            // streams it owns. Frames, exit events, readiness and dispatch tickets are all
            // compared against this number to tell the live child from an older one.
            _helperGeneration++;
            myGeneration = _helperGeneration;

            // A freshly launched generation is never dispatchable until its
            // handshake completes and stamps the matching readiness generation.
            // The dispatch guard alone cannot stop a late strict response from
            // a dying previous generation, so accepted responses bind to a
            // specific in-flight id and helper generation.
            _readyGeneration = -1;
            // A response carrying an id from the previous generation cannot match the next
            // request, because the next request sets a new pending id.
            _pendingRequestId = -1;
            _stopRequested = false;
        }
        // The handler captures this launch's generation, so an exit reported after a newer launch
        // is ignored by the generation check in HandleFatalChildConditionAsync.
        process.Exited += (_, _) => OnProcessExited(myGeneration, ExitCodeOf(process));

        // stderr drain as a fire-and-forget background task — the descendant-
        // inherited-pipe risk means we must NOT await this to EOF.
        _ = DrainStandardErrorAsync(process.StandardError, lifetimeCts.Token);

        using var startupDeadline = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, lifetimeCts.Token);
        // The deadline also fires when the caller's token or the lifetime is canceled.
        // HandshakeAsync reports every such cancellation as a TimeoutException.
        startupDeadline.CancelAfter(_options.HelperStartupDeadline);

        try
        {
            await HandshakeAsync(startupDeadline.Token, myGeneration, stdout, stdin)
                .ConfigureAwait(false);
            Log($"Handshake complete, generation={myGeneration}");
        }
        catch
        {
            AbandonFailedLaunch(myGeneration, lifetimeCts, process, job);
            throw;
        }

        // Post-handshake / pre-readiness yield barrier — test seam. A disposal
        // fired inside Task.Yield genuinely interleaves into the pending
        // connection window, not via timing luck.
        var preAssignmentHook = TestOnlyAfterHandshakeHookAsync;
        if (preAssignmentHook is not null)
        {
            await preAssignmentHook(myGeneration).ConfigureAwait(false);
        }

        // Reconfirm after the handshake under _gate, then stamp readiness.
        // Restart coalescing may start a newer generation during the
        // StartAsync-to-reader handoff gap; a completed older handshake must
        // be discarded before it can make a queued request dispatchable.
        bool dispatchable;
        lock (_gate)
        {
            // Disposal or a newer launch may have happened during the handshake or the hook. In
            // that case this generation stays unready and its reader is never started.
            dispatchable = !_disposed
                && _helperGeneration == myGeneration
                && ReferenceEquals(_lifetimeCts, lifetimeCts);
            if (dispatchable)
            {
                _readyGeneration = myGeneration;
            }
        }
        if (!dispatchable)
        {
            Log($"Handshake completed for obsolete generation={myGeneration}; not ready");
            return;
        }

        // The reader loop starts only after readiness is set, so _stdout still holds this
        // generation's stream when the loop reads it.
        _ = Task.Run(() => ReaderLoopAsync(lifetimeCts.Token, myGeneration));
    }

    /// Kills and reaps a failed launch unless disposal already claimed it.
    private void AbandonFailedLaunch(
        int generation,
        CancellationTokenSource lifetimeCts,
        Process process,
        JobObjectOwner job)
    {
        lock (_gate)
        {
            // The fields are cleared only if this launch still owns them. Disposal or a newer
            // generation may already have taken them over, and those values are left alone.
            if (_helperGeneration == generation && ReferenceEquals(_lifetimeCts, lifetimeCts))
            {
                _process = null;
                _job = null;
                _lifetimeCts = null;
                _stdin = null;
                _stdout = null;
                _readyGeneration = -1;
            }
        }

        try
        {
            // The launch's own process, job and lifetime are always released, even when it no
            // longer owns the fields.
            lifetimeCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        job.Dispose();
        try
        {
            process.Dispose();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task HandshakeAsync(
        CancellationToken cancellationToken,
        int generation,
        Stream stdout,
        Stream stdin)
    {
        ProbeFrame frame;
        try
        {
            frame = await ProbeFrameCodec.ReadFrameAsync(stdout, _options, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException(
                "The probe helper did not complete its handshake within the startup deadline.");
        }
        if (frame.MessageKind != ProbeMessageKind.Hello)
        {
            throw new InvalidOperationException(
                $"Expected a Hello frame first, got {frame.MessageKind}.");
        }
        // The acknowledgement echoes this generation and uses request id 0, which request dispatch
        // never produces because ids are pre-incremented from 0.
        var ack = ProbeFrameCodec.EncodePayload(
            generation, 0, ProbeMessageKind.HelloAccepted,
            new HelloAcceptedPayload { AcceptedProtocolVersion = 1 },
            _options);
        await ProbeFrameCodec.WriteFrameAsync(stdin, ack, _options, cancellationToken)
            .ConfigureAwait(false);
    }

    /// Writes one request and arms the watchdog. The caller already reserved
    /// `_inFlight`, so no second request can enter while this one waits.
    /// `ticket` carries the exact stream/lifetime that belonged to the
    /// caller's helper generation at dispatch time, so a later same-generation
    /// connection cannot adopt this request.
    private async Task SendRequestAsync(DispatchTicket ticket)
    {
        var stdin = ticket.Stdin;
        var requestLifetime = ticket.Lifetime;
        var generation = ticket.Generation;
        int requestId;
        CancellationTokenSource watchdogCts;
        lock (_gate)
        {
            // Defensive: disposed (or replaced) between caller and dispatcher.
            if (_disposed || _helperGeneration != generation)
            {
                if (ReferenceEquals(_inFlight, ticket.Tcs))
                {
                    _inFlight = null;
                }
                ticket.Tcs.TrySetResult(ProbeOutcome.Unavailable(EnvironmentFailureKind.ObserverUnavailable));
                return;
            }
            // Request ids only increase for the life of the host and are never reset per
            // generation. Matching therefore also compares the generation.
            requestId = ++_nextRequestId;
            _pendingRequestId = requestId;
            // The watchdog is linked to the generation's lifetime, so tearing the child down also
            // ends the wait below. Completing the request cancels it through _pendingWatchdogCts.
            watchdogCts = CancellationTokenSource.CreateLinkedTokenSource(requestLifetime);
            _pendingWatchdogCts = watchdogCts;
        }

        Log($"Dispatching probe request requestId={requestId} generation={generation}");
        try
        {
            var frame = ProbeFrameCodec.EncodePayload(
                generation, requestId, ProbeMessageKind.ProbeRequest,
                ticket.Request, _options);
            // Only the lifetime token bounds the write. The watchdog starts after the frame has
            // been written.
            await ProbeFrameCodec.WriteFrameAsync(stdin, frame, _options, requestLifetime)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Complete the in-flight now and mark this generation unusable;
            // the queued next (if any) waits for the respawned helper.
            CompletePendingAndAdvance(requestId, generation,
                ProbeOutcome.Failed(EnvironmentFailureKind.ObserverUnavailable),
                helperUnusable: true);
            // This generation is permanently dead, not just the one request.
            // Tear it down so the relaunch restores the channel instead of
            // leaving readiness pinned on a broken stream.
            await HandleFatalChildConditionAsync(generation, "SendFailed").ConfigureAwait(false);
            ReleaseWatchdog(watchdogCts);
            return;
        }

        try
        {
            await Task.Delay(_options.HelperRequestWatchdog, _timeProvider, watchdogCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A canceled wait means the request completed or its generation ended, and neither
            // case needs the watchdog.
            ReleaseWatchdog(watchdogCts);
            return; // completed normally, or the generation ended
        }

        // Watchdog expired: treat as a hung child, kill, and respawn.
        Log($"Watchdog expired requestId={requestId} generation={generation}");
        // The child is killed only if this call actually completed the request. If the result
        // arrived first and took the slot, the watchdog does nothing more.
        if (CompletePendingAndAdvance(requestId, generation,
            ProbeOutcome.TimedOut(EnvironmentFailureKind.ProviderTimeout),
            helperUnusable: true))
        {
            await HandleFatalChildConditionAsync(generation, "Watchdog").ConfigureAwait(false);
        }
        ReleaseWatchdog(watchdogCts);
    }

    /// Detaches the request's watchdog source under `_gate` and disposes it,
    /// removing its registration on the generation lifetime token.
    private void ReleaseWatchdog(CancellationTokenSource watchdogCts)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_pendingWatchdogCts, watchdogCts))
            {
                _pendingWatchdogCts = null;
            }
        }
        watchdogCts.Dispose();
    }

    /// Raised (fire-and-forget, on the thread pool) when the helper
    /// sends a context-changed notice. The owner — not the host — decides
    /// whether to re-probe and what to do about any failure; the host does no
    /// teardown of its own here.
    public event Action<ContextChangedPayload>? ContextChanged;

    private void HandleContextChangedFrame(ProbeFrame frame, int readerGeneration)
    {
        lock (_gate)
        {
            if (_disposed || readerGeneration != _helperGeneration
                || frame.HelperGeneration != _helperGeneration)
            {
                _diagnosticSink?.Invoke(
                    "Discarded a context-changed notice from a stale or mismatched helper generation.");
                return;
            }
        }

        ContextChangedPayload payload;
        try
        {
            payload = ProbeFrameCodec.DecodePayload<ContextChangedPayload>(frame, _options);
        }
        catch (ProbeProtocolException)
        {
            return;
        }
        var handler = ContextChanged;
        if (handler is null)
        {
            return;
        }
        // Fan out on the thread pool rather than invoking on the reader
        // loop — a subscriber must not sit on the request/response path
        // waiting on this.
        ThreadPool.UnsafeQueueUserWorkItem(state =>
        {
            try
            {
                state.Handler.Invoke(state.Payload);
            }
            catch (Exception)
            {
                // A faulting subscriber never takes down the reader task.
            }
        }, (Handler: handler, Payload: payload), preferLocal: false);
    }

    private async Task ReaderLoopAsync(CancellationToken cancellationToken, int myGeneration)
    {
        Stream stdout;
        lock (_gate)
        {
            stdout = _stdout!;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            ProbeFrame frame;
            try
            {
                frame = await ProbeFrameCodec.ReadFrameAsync(stdout, _options, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Log("Reader loop canceled (lifetime ended)");
                break; // generation ended (disposal or superseding termination)
            }
            catch (ProbeProtocolException exception)
            {
                Log($"Reader loop protocol violation: {exception.FailureKind}");
                // Bind the fatal completion to the reader's own generation.
                CompletePendingAndAdvance(-1, myGeneration,
                    ProbeOutcome.Failed(EnvironmentFailureKind.ObserverUnavailable),
                    acceptAnyPending: true, helperUnusable: true);
                await HandleFatalChildConditionAsync(
                    myGeneration,
                    exception.FailureKind == ProbeProtocolFailureKind.StreamClosed
                        ? "StreamClosed"
                        : "MalformedFrame")
                    .ConfigureAwait(false);
                break;
            }

            // The context-changed notice is recognized before generation/
            // request-id matching and handled without completing a request,
            // advancing the next pending call, or killing the helper — this
            // branch runs independently of any pending request state.
            if (frame.MessageKind == ProbeMessageKind.ContextChanged)
            {
                // Notices go to subscribers only if both the reader's generation and the frame's
                // generation are current.
                HandleContextChangedFrame(frame, myGeneration);
                continue;
            }

            if (frame.MessageKind != ProbeMessageKind.ProbeResult)
            {
                // Frames of other kinds, including Hello sent again, are skipped without ending
                // the helper.
                continue; // unexpected kinds are ignored, not accepted
            }
            ProbeResultPayload result;
            try
            {
                result = ProbeFrameCodec.DecodePayload<ProbeResultPayload>(frame, _options);
            }
            catch (ProbeProtocolException)
            {
                // A result whose payload cannot be decoded is skipped. The pending request stays
                // open until a matching result or the watchdog ends it.
                continue;
            }

            lock (_gate)
            {
                // Strict match only: a result whose helper generation and
                // request id do not match the *current* pending request — a
                // late response from a dying previous generation — is
                // discarded, not accepted as fresh.
                if (frame.RequestId != _pendingRequestId
                    || frame.HelperGeneration != _helperGeneration)
                {
                    _diagnosticSink?.Invoke(
                        "Discarded a late probe response whose tokens no longer match.");
                    // continue leaves the lock before the next read.
                    continue;
                }
            }
            CompletePendingAndAdvance(frame.RequestId, frame.HelperGeneration,
                ProbeOutcome.Succeeded(result));
        }
    }

    /// Completes the in-flight of the given generation and then either sends
    /// a queued next or triggers a respawn for that same generation.
    ///
    /// `acceptAnyPending` is set only on the fatal paths tied to a specific
    /// generation (protocol violation, stream closed, process exit): anything
    /// observed there as permanently broken belongs to that generation and is
    /// safe to fatally complete even if `_inFlight` or `_helperGeneration`
    /// has already moved. Every other caller keeps the strict match — a stale
    /// timeout or teardown from a dead generation must never complete the
    /// *current* generation's request.
    /// `helperUnusable` clears readiness when the given generation is still
    /// current, so the queued next is not sent to a broken helper.
    /// Returns `true` if a request was actually completed by this call.
    private bool CompletePendingAndAdvance(
        int requestId, int generation, ProbeOutcome outcome,
        bool acceptAnyPending = false, bool helperUnusable = false)
    {
        TaskCompletionSource<ProbeOutcome>? toComplete = null;
        DispatchTicket? ticket = null;
        lock (_gate)
        {
            // A strict match needs both the pending id and the current generation.
            // acceptAnyPending skips both checks, so it completes whatever is in flight.
            var matched = acceptAnyPending
                || (requestId == _pendingRequestId && generation == _helperGeneration);
            if (_inFlight is not null && matched)
            {
                toComplete = _inFlight;
                _inFlight = null;
                _pendingRequestId = -1;
                _pendingWatchdogCts?.Cancel();
                _pendingWatchdogCts = null;
                // Readiness is cleared only when the failing generation is still the current one.
                // This keeps a stale failure from making a newer, ready child non-dispatchable.
                if (helperUnusable && generation == _helperGeneration)
                {
                    _readyGeneration = -1;
                }
                // When a request is queued and the helper is still ready, it is promoted in the
                // same locked step. The host never passes through idle, so a concurrent ProbeAsync
                // cannot dispatch ahead of it.
                if (_queuedNext is { } next && IsReadyLocked())
                {
                    _inFlight = next.Tcs;
                    _queuedNext = null;
                    ticket = TakeTicketLocked(next.Request, next.Tcs);
                }
            }
        }
        toComplete?.TrySetResult(outcome);
        if (ticket is { } dispatch)
        {
            _ = SendRequestAsync(dispatch);
        }
        return toComplete is not null;
    }

    private void OnProcessExited(int myGeneration, int? exitCode = null)
    {
        try
        {
            OnProcessExitedCore(myGeneration, exitCode);
        }
        catch (Exception exception)
        {
            FaultRing.Note(FaultSite.ProbeHostExitHandler, exception);
            Log($"Child process exit handling failed ({exception.GetType().FullName})");
        }
    }

    private static int? ExitCodeOf(Process process)
    {
        try
        {
            // ExitCode throws if the process has not exited or cannot be queried, and null then
            // logs as unknown.
            return process.ExitCode;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void OnProcessExitedCore(int myGeneration, int? exitCode)
    {
        bool stopRequested;
        lock (_gate)
        {
            // Only DisposeAsync sets _stopRequested. A relaunch resets it, so only the disposed
            // child's exit is treated as intentional.
            stopRequested = _stopRequested;
        }
        Log(
            $"Child process exited, generation={myGeneration}, "
            + $"wasStopRequested={stopRequested}, "
            + $"exitCode={(exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown")}");
        if (stopRequested)
        {
            return; // intentional stop
        }
        // Exit fails the in-flight request with ElementGone. The failures that follow report
        // ObserverUnavailable.
        CompletePendingAndAdvance(-1, myGeneration,
            ProbeOutcome.Failed(EnvironmentFailureKind.ElementGone),
            acceptAnyPending: true, helperUnusable: true);
        _ = HandleFatalChildConditionAsync(myGeneration, "ProcessExited");
    }

    /// Fatal child conditions converge here — exit, stream close, malformed
    /// frame, or watchdog expiry — recording a restart attempt against the
    /// rolling budget before deciding whether to relaunch.
    private async Task HandleFatalChildConditionAsync(int generationAtFailure, string reason)
    {
        Process? deadProcess;
        JobObjectOwner? deadJob;
        CancellationTokenSource? deadLifetime;
        TaskCompletionSource<ProbeOutcome>? deadInFlight;
        lock (_gate)
        {
            // Several fatal signals for one generation, such as exit, stream close and watchdog,
            // can arrive together. Only the first one that still matches the current generation
            // tears it down and counts a restart; the generation number moves only when the
            // relaunch starts, so a later one finds that generation's child already taken.
            if (_disposed || _helperGeneration != generationAtFailure || _process is null)
            {
                return; // already superseded or disposed
            }
            deadProcess = _process;
            deadJob = _job;
            deadLifetime = _lifetimeCts;
            _process = null;
            _job = null;
            _lifetimeCts = null;
            _stdin = null;
            _stdout = null;
            _readyGeneration = -1;
            deadInFlight = _inFlight;
            _inFlight = null;
            _pendingRequestId = -1;
            _pendingWatchdogCts?.Cancel();
            _pendingWatchdogCts = null;

            // This path owns the relaunch it is about to start, so it must be
            // accounted (and visible to the probe gate) before the child-less
            // window opens — otherwise a concurrent probe reading IsReady=false
            // would spawn a second, untracked process.
            _launchesInProgress++;
        }

        try
        {
            // Caller fails immediately; the queued one (if any) is preserved
            // for the relaunch, or explicitly failed below when the
            // budget/cooldown blocks relaunch.
            deadInFlight?.TrySetResult(ProbeOutcome.Failed(EnvironmentFailureKind.ObserverUnavailable));
            // Canceling the lifetime ends the reader loop, the stderr drain and any watchdog of
            // this generation.
            deadLifetime?.Cancel();

            deadJob?.Dispose();
            deadProcess?.Dispose();

            // Record this attempt against the rolling budget and decide
            // whether relaunch is still allowed. This is deliberately NOT
            // derived from "was _queuedNext there?": a probe can arrive at any
            // time on another thread, so the decision is made once, under one
            // lock, before anything else is torn down.
            bool relaunchAllowed;
            lock (_gate)
            {
                PruneOldRestartTimestampsLocked();
                _restartTimestampsUtcTicks.Add(_timeProvider.GetUtcNow().Ticks);
                // The restart is recorded even when it is refused. With a maximum of 3, the fourth
                // failure inside one window gives a count of 4, which is more than 3, so the host
                // enters cooldown instead of relaunching.
                relaunchAllowed = _restartTimestampsUtcTicks.Count
                    <= _options.MaxAutomaticRestartsPerRollingWindow;
                if (!relaunchAllowed)
                {
                    _cooldownUntilUtc = _timeProvider.GetUtcNow() + _options.RestartCooldown;
                }
            }

            _diagnosticSink?.Invoke(
                $"Probe helper generation {generationAtFailure} ended ({reason}); restart={relaunchAllowed}");

            if (!relaunchAllowed)
            {
                // The queued request fails only here, when no successor will be launched. On a
                // relaunch it is kept for the new generation.
                FailQueuedAsUnavailable();
                return;
            }

            lock (_gate)
            {
                // Disposal may have run after the budget check. If so, no successor is started.
                if (_disposed)
                {
                    // Disposal already ran; no successor is launched.
                    return;
                }
            }
            try
            {
                await LaunchAsync(CancellationToken.None, alreadyCounted: false)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _diagnosticSink?.Invoke("Probe helper restart failed: " + exception.Message);
                lock (_gate)
                {
                    _cooldownUntilUtc = _timeProvider.GetUtcNow() + _options.RestartCooldown;
                }
                FailQueuedAsUnavailable();
                return;
            }

            var restartHook = TestOnlyAfterRestartLaunchHookAsync;
            if (restartHook is not null)
            {
                await restartHook().ConfigureAwait(false);
            }

            // The relaunch task can resume after the owner's disposal has
            // already returned. Closing the successor here has no disposer
            // left to miss it.
            bool disposedAfterLaunch;
            lock (_gate)
            {
                disposedAfterLaunch = _disposed;
            }
            // Disposal may run while the launch is awaited. It would then have missed the new
            // child, so this path closes that child itself.
            if (disposedAfterLaunch)
            {
                await TearDownCurrentChildAsync().ConfigureAwait(false);
                return;
            }

            PromoteQueuedIfReady();
        }
        finally
        {
            lock (_gate)
            {
                _launchesInProgress--;
            }
        }
    }

    private void Log(string message)
    {
        _diagnosticSink?.Invoke(
            $"{_timeProvider.GetUtcNow():HH:mm:ss.fff} {message}");
    }

    /// Fails any queued next request (used ONLY when no replacement helper
    /// can be launched — respawn failure or restart budget exhaustion — never
    /// on a normal relaunch path, where the queued one must survive to be sent
    /// to the new generation). Safe to call under or outside `_gate`.
    private void FailQueuedAsUnavailable()
    {
        TaskCompletionSource<ProbeOutcome>? queued;
        lock (_gate)
        {
            queued = _queuedNext?.Tcs;
            _queuedNext = null;
        }
        queued?.TrySetResult(ProbeOutcome.Unavailable(EnvironmentFailureKind.ObserverUnavailable));
    }

    /// Removes restart timestamps older than the rolling window. Holds `_gate`.
    private void PruneOldRestartTimestampsLocked()
    {
        // Timestamps older than now minus the window are dropped. With a 60 s window at 12:01:00,
        // a restart recorded at 12:00:30 is kept and one recorded at 11:59:59 is removed.
        var cutoff = (_timeProvider.GetUtcNow() - _options.RestartRollingWindow).Ticks;
        _restartTimestampsUtcTicks.RemoveAll(ticks => ticks < cutoff);
    }

    /// True while the current unavailability cooldown has not yet expired.
    /// Holds `_gate`.
    private bool IsCooldownActiveLocked()
    {
        // The comparison is strict, so a request at exactly the cooldown end is accepted.
        return _cooldownUntilUtc is { } until && until > _timeProvider.GetUtcNow();
    }

    /// stderr is a diagnostic stream only: drained in the background, never
    /// awaited to EOF nor retained as authoritative data.
    private async Task DrainStandardErrorAsync(StreamReader stderr, CancellationToken cancellationToken)
    {
        var buffer = new System.Text.StringBuilder();
        try
        {
            var charBuffer = new char[256];
            while (!cancellationToken.IsCancellationRequested)
            {
                var read = await stderr.ReadAsync(charBuffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                buffer.Append(charBuffer, 0, read);
                // Only the last 4096 characters are kept. For example, after 5000 characters the
                // first 904 are removed.
                if (buffer.Length > 4096)
                {
                    buffer.Remove(0, buffer.Length - 4096);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            // The kept tail is reported once, when the stream ends or the lifetime is canceled.
            if (buffer.Length > 0)
            {
                _diagnosticSink?.Invoke(
                    "Probe helper stderr (sanitized): "
                    + DiagnosticLog.Visible(buffer.ToString()));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Process? process;
        JobObjectOwner? job;
        CancellationTokenSource? lifetimeCts;
        Stream? stdin;
        int generation;
        lock (_gate)
        {
            // Disposal runs only once, and later calls return at once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _stopRequested = true;
            process = _process;
            job = _job;
            lifetimeCts = _lifetimeCts;
            stdin = _stdin;
            generation = _helperGeneration;
            _process = null;
            _job = null;
            _lifetimeCts = null;
            _stdin = null;
            _stdout = null;
            _readyGeneration = -1;
            // Both pending outcomes are completed under the lock. Continuations run
            // asynchronously, so no caller code runs while _gate is held.
            _inFlight?.TrySetResult(ProbeOutcome.Unavailable(EnvironmentFailureKind.ObserverUnavailable));
            _inFlight = null;
            _queuedNext?.Tcs.TrySetResult(ProbeOutcome.Unavailable(EnvironmentFailureKind.ObserverUnavailable));
            _queuedNext = null;
        }

        Log($"Disposal starting, generation={generation}");
        await TearDownChildAsync(process, job, lifetimeCts, stdin, generation).ConfigureAwait(false);
        Log("Disposal complete");
    }

    /// Detaches and tears down the *current* child while leaving the owner
    /// available for a successor generation. Used only after a fatal child
    /// condition has already completed its caller.
    private async Task TearDownCurrentChildAsync()
    {
        Process? process;
        JobObjectOwner? job;
        CancellationTokenSource? lifetimeCts;
        Stream? stdin;
        int generation;
        lock (_gate)
        {
            process = _process;
            job = _job;
            lifetimeCts = _lifetimeCts;
            stdin = _stdin;
            generation = _helperGeneration;
            _process = null;
            _job = null;
            _lifetimeCts = null;
            _stdin = null;
            _stdout = null;
            _readyGeneration = -1;
        }
        await TearDownChildAsync(process, job, lifetimeCts, stdin, generation).ConfigureAwait(false);
    }

    private async Task TearDownChildAsync(
        Process? process,
        JobObjectOwner? job,
        CancellationTokenSource? lifetimeCts,
        Stream? stdin,
        int generation)
    {
        // Best-effort graceful stop, then cancel and close the job object for
        // escalation and descendant cleanup (dispose here; also relied on by
        // the Windows job-close semantics). The bounded grace delay runs
        // inside this async task — never on the caller's UI thread.
        if (stdin is not null && IsRunning(process))
        {
            try
            {
                Log($"Sending shutdown Stop frame, generation={generation}");
                // The Stop write is bounded by the grace period. The full grace delay follows
                // whether or not the child exits earlier.
                using var stopCts = new CancellationTokenSource(_options.ShutdownGrace);
                var stop = ProbeFrameCodec.EncodePayload(
                    generation, 0, ProbeMessageKind.Stop, new StopPayload(), _options);
                await ProbeFrameCodec.WriteFrameAsync(stdin, stop, _options, stopCts.Token)
                    .ConfigureAwait(false);
                await Task.Delay(_options.ShutdownGrace, _timeProvider, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }

        lifetimeCts?.Cancel();
        Log($"Closing job object, generation={generation}");
        // Closing the job comes before the explicit kill so that descendants in the job are ended
        // too. The kill then covers the child if it is still running.
        job?.Dispose();
        if (process is not null)
        {
            try
            {
                if (IsRunning(process))
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
            try
            {
                process.Dispose();
            }
            catch
            {
            }
        }
        // The token source is disposed only after the last cancel. Later cancel attempts elsewhere
        // catch ObjectDisposedException.
        lifetimeCts?.Dispose();
    }

    private static bool IsRunning(Process? process)
    {
        if (process is null) return false;
        try
        {
            // HasExited throws when no process is associated, which counts as not running.
            return !process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private readonly record struct DispatchTicket(
        ProbeRequestPayload Request,
        TaskCompletionSource<ProbeOutcome> Tcs,
        int Generation,
        Stream Stdin,
        CancellationToken Lifetime);
}
