/*
 * Keeps a typing-environment snapshot up to date by probing a helper process when focus moves,
 * when the helper reports a context change, when the session becomes available again, and on a
 * periodic reconciliation timer. Each trigger bumps or reads a focus epoch under _gate, optionally
 * debounces, then sends a token-stamped probe, and a result is published only if its epoch is
 * still current. The first successful probe of an epoch records a surface baseline, and a later
 * probe that does not match it starts a fresh epoch. StartAsync wires up all event sources and the
 * timer, and DisposeAsync unhooks them.
 */
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.Windows.Environments;

public sealed class EnvironmentObserverClient :
    ITypingEnvironmentSource,
    IAsyncDisposable
{
    private readonly ProbeProcessHost _probeHost;
    private readonly IForegroundSignalSource _foregroundSignal;
    private readonly EnvironmentSnapshotStore _store;
    private readonly EnvironmentObservationOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ObservationMode _mode;
    private readonly ISessionStateSource? _sessionState;
    /// <summary>
    /// Sent in every request and every invalidated snapshot, so all tokens from this client share
    /// one session id.
    /// </summary>
    private readonly Guid _observerSessionId = Guid.NewGuid();
    /// <summary>
    /// _gate guards all mutable fields below. The only nested locking in this class takes
    /// _publishGate first and then _gate.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _publishGate = new();
    private bool _sessionAvailable = true;
    /// <summary>
    /// Bumped on a focus hint, a discovered surface transition and a session change. Every probe
    /// carries the epoch it was scheduled under and is dropped once this value has moved on.
    /// </summary>
    private int _focusEpoch;
    private const int SurfaceEpoch = 0;
    private int _requestId;
    private CancellationTokenSource? _debounceCts;
    private CancellationTokenSource? _changeDebounceCts;
    /// <summary>
    /// Counts ContextChanged notifications. A coalesced reprobe runs only if no newer notification
    /// arrived while it waited.
    /// </summary>
    private int _observedChangeSequence;
    /// <summary>
    /// Baseline of surface serial and helper generation, set by the first successful probe in the
    /// current epoch.
    /// </summary>
    private bool _surfaceBaselineValid;
    private int _baselineSerial;
    private int _baselineGeneration;
    /// <summary>
    /// Stops timer-driven reconciliations from overlapping.
    /// </summary>
    private bool _reconcileInFlight;
    /// <summary>
    /// True from the start of an epoch until that epoch's debounce-and-probe finishes;
    /// reconciliation is skipped while it is set.
    /// </summary>
    private bool _baselinePending;
    private ITimer? _reconciliationTimer;
    private bool _started;
    private bool _disposed;

    public EnvironmentObserverClient(
        ProbeProcessHost probeHost,
        IForegroundSignalSource foregroundSignal,
        ObservationMode mode,
        EnvironmentObservationOptions? options = null,
        TimeProvider? timeProvider = null,
        ISessionStateSource? sessionState = null)
    {
        _sessionState = sessionState;
        // With no session source, the session is always treated as available.
        _sessionAvailable = sessionState is null || sessionState.Current == SessionAvailability.Available;
        _probeHost = probeHost ?? throw new ArgumentNullException(nameof(probeHost));
        _foregroundSignal = foregroundSignal
            ?? throw new ArgumentNullException(nameof(foregroundSignal));
        _mode = mode;
        _options = options ?? EnvironmentObservationOptions.Default;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Must come after the fields above, because BuildInvalidatedSnapshot reads the probe host,
        // session id and time provider.
        _store = new EnvironmentSnapshotStore(BuildInvalidatedSnapshot("ObserverUnavailable"));
    }

    public TypingEnvironmentSnapshot Current => _store.Current;
    public event EventHandler<TypingEnvironmentSnapshot>? SnapshotChanged
    {
        add => _store.Changed += value;
        remove => _store.Changed -= value;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Repeat calls, or calls after dispose, do nothing.
            if (_started || _disposed)
                return Task.CompletedTask;
            _started = true;
        }

        _foregroundSignal.FocusHintChanged += OnFocusHintChanged;
        _probeHost.ContextChanged += OnContextChanged;
        if (_sessionState is not null)
            _sessionState.SessionStateChanged += OnSessionStateChanged;
        // The due time and the period are the same interval. Each tick refreshes session state and
        // then fires a reconciliation without awaiting it.
        _reconciliationTimer = _timeProvider.CreateTimer(
            static state =>
            {
                var client = (EnvironmentObserverClient)state!;
                client._sessionState?.Refresh();
                _ = client.ReconcileNowAsync();
            },
            this,
            _options.MetadataFocusReconciliationInterval,
            _options.MetadataFocusReconciliationInterval);
        bool unavailable;
        // Re-reads session state after subscribing, so a change between construction and
        // subscription is not missed.
        lock (_gate)
        {
            if (_sessionState is not null)
                _sessionAvailable = _sessionState.Current == SessionAvailability.Available;
            unavailable = !_sessionAvailable;
        }
        if (unavailable)
        {
            // PublishIfCurrent would refuse while the session is unavailable, so the unavailable
            // snapshot bypasses the epoch check.
            PublishSerialized(BuildUnavailableSnapshot());
            return Task.CompletedTask;
        }
        // Start is treated as a focus change, which publishes an invalidated snapshot and
        // schedules the first baseline probe.
        OnFocusHintChanged(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    private void OnFocusHintChanged(object? sender, EventArgs e)
    {
        int epoch;
        CancellationTokenSource debounce;
        lock (_gate)
        {
            if (_disposed || !_sessionAvailable)
                return;
            // A new epoch makes every in-flight probe stale. Cancelling the previous debounce
            // collapses a burst of hints into a single probe.
            epoch = ++_focusEpoch;
            _surfaceBaselineValid = false;
            _baselinePending = true;
            _debounceCts?.Cancel();
            _debounceCts = debounce = new CancellationTokenSource();
        }

        // Consumers stop trusting the old context right away; if another hint has already bumped
        // the epoch, this publish is dropped.
        PublishIfCurrent(epoch, BuildInvalidatedSnapshot("FocusChanged"));
        _ = DebounceAndProbeAsync(epoch, debounce.Token);
    }

    private async Task DebounceAndProbeAsync(int focusEpochAtSchedule, CancellationToken debounceToken)
    {
        try
        {
            await DebounceAndProbeCoreAsync(focusEpochAtSchedule, debounceToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even after cancellation or an early return. The flag is cleared only when no
            // newer epoch has started, so an old probe cannot clear a newer epoch's pending
            // baseline.
            lock (_gate)
            {
                if (_focusEpoch == focusEpochAtSchedule)
                    _baselinePending = false;
            }
        }
    }

    private async Task DebounceAndProbeCoreAsync(int focusEpochAtSchedule, CancellationToken debounceToken)
    {
        try
        {
            // Waits on _timeProvider's clock; cancellation by a newer trigger ends this attempt
            // without publishing.
            await Task.Delay(_options.FocusProbeDebounce, _timeProvider, debounceToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        EnvironmentTokens request;
        lock (_gate)
        {
            if (_disposed || !_sessionAvailable || focusEpochAtSchedule != _focusEpoch)
                return;
            request = new EnvironmentTokens
            {
                ObserverSessionId = _observerSessionId,
                HelperGeneration = _probeHost.HelperGeneration,
                FocusEpoch = focusEpochAtSchedule,
                SurfaceEpoch = SurfaceEpoch,
                ObservedChangeSequence = _observedChangeSequence,
                RequestId = ++_requestId
            };
        }

        var outcome = await _probeHost.ProbeAsync(_mode, request).ConfigureAwait(false);
        lock (_gate)
        {
            // The epoch may have moved during the probe; a stale result is discarded here.
            if (_disposed || !_sessionAvailable || focusEpochAtSchedule != _focusEpoch)
                return;
        }
        if (outcome.Status == ProbeOutcomeStatus.Succeeded && outcome.Result is not null)
            AcceptProbeResult(focusEpochAtSchedule, outcome.Result);
        else
        {
            // An empty reason code falls back to "ObserverUnavailable".
            var reason = outcome.ReasonCode.Length > 0 ? outcome.ReasonCode : "ObserverUnavailable";
            PublishIfCurrent(focusEpochAtSchedule, BuildInvalidatedSnapshot(reason));
        }
    }

    /// <summary>
    /// Awaitable reconciliation entrypoint. Re-probes the current focus epoch and publishes
    /// the result, unless a baseline probe or another reconciliation is still pending.
    /// </summary>
    public async Task ReconcileNowAsync()
    {
        EnvironmentTokens request;
        int epoch;
        lock (_gate)
        {
            // Reconciliation never overlaps a pending baseline probe or another reconciliation.
            if (_disposed || !_started || !_sessionAvailable || _baselinePending || _reconcileInFlight)
                return;
            _reconcileInFlight = true;
            epoch = _focusEpoch;
            request = new EnvironmentTokens
            {
                ObserverSessionId = _observerSessionId,
                HelperGeneration = _probeHost.HelperGeneration,
                FocusEpoch = epoch,
                SurfaceEpoch = SurfaceEpoch,
                ObservedChangeSequence = _observedChangeSequence,
                RequestId = ++_requestId
            };
        }

        try
        {
            var outcome = await _probeHost.ProbeAsync(_mode, request).ConfigureAwait(false);
            lock (_gate)
            {
                if (_disposed || !_sessionAvailable || epoch != _focusEpoch)
                    return;
            }

            if (outcome.Status == ProbeOutcomeStatus.Succeeded && outcome.Result is not null)
                AcceptProbeResult(epoch, outcome.Result);
            else if (outcome.Status != ProbeOutcomeStatus.Superseded)
            {
                var reason = outcome.ReasonCode.Length > 0 ? outcome.ReasonCode : "ObserverUnavailable";
                PublishIfCurrent(epoch, BuildInvalidatedSnapshot(reason));
            }
        }
        finally
        {
            lock (_gate)
            {
                // Cleared on every exit path, including early returns and exceptions, so the next
                // timer tick can reconcile.
                _reconcileInFlight = false;
            }
        }
    }

    private void AcceptProbeResult(int epoch, ProbeResultPayload payload)
    {
        var surfaceDiscovered = false;
        lock (_gate)
        {
            if (_disposed || !_sessionAvailable || _focusEpoch != epoch)
                return;
            var generation = payload.Snapshot.Tokens.HelperGeneration;
            // A transition counts as discovered if either serial is zero, the serials differ, or
            // the helper generation changed. Example: with baseline serial 7 and generation 2, a
            // probe reporting 9/2 or 7/3 starts a new epoch, while 7/2 is published.
            if (_surfaceBaselineValid)
            {
                surfaceDiscovered = payload.SurfaceSerial == 0
                    || _baselineSerial == 0
                    || payload.SurfaceSerial != _baselineSerial
                    || generation != _baselineGeneration;
            }
            else
            {
                // A zero serial can still become the baseline, and in that case every later probe
                // in this epoch counts as a transition.
                _baselineSerial = payload.SurfaceSerial;
                _baselineGeneration = generation;
                _surfaceBaselineValid = true;
            }
        }

        if (surfaceDiscovered)
        {
            AdvanceForDiscoveredTransition(epoch);
            return;
        }
        PublishProbeResult(epoch, payload.Snapshot);
    }

    /// <summary>
    /// Acts like a focus hint, but only if the epoch that was probed is still current. It also
    /// cancels any pending change reprobe, whose epoch is now obsolete.
    /// </summary>
    private void AdvanceForDiscoveredTransition(int epochAtDiscovery)
    {
        int epoch;
        CancellationTokenSource debounce;
        lock (_gate)
        {
            if (_disposed || !_sessionAvailable || _focusEpoch != epochAtDiscovery)
                return;
            epoch = ++_focusEpoch;
            _surfaceBaselineValid = false;
            _baselinePending = true;
            _debounceCts?.Cancel();
            _changeDebounceCts?.Cancel();
            _debounceCts = debounce = new CancellationTokenSource();
        }
        PublishIfCurrent(epoch, BuildInvalidatedSnapshot("FocusChanged"));
        _ = DebounceAndProbeAsync(epoch, debounce.Token);
    }

    private void OnContextChanged(ContextChangedPayload payload)
    {
        int epoch;
        int sequence;
        CancellationTokenSource debounce;
        TypingEnvironmentSnapshot current;
        lock (_gate)
        {
            if (_disposed || !_sessionAvailable)
                return;
            epoch = _focusEpoch;
            // Each notification gets a new sequence number and restarts the coalescing delay.
            sequence = ++_observedChangeSequence;
            _changeDebounceCts?.Cancel();
            _changeDebounceCts = debounce = new CancellationTokenSource();
        }

        current = _store.Current;
        // Only a probe result from this epoch and helper generation is downgraded. Invalidated
        // snapshots carry RequestId 0 and have no evidence to withdraw. The store is read outside
        // _gate, and PublishIfCurrent re-checks the epoch.
        if (current.Tokens.FocusEpoch == epoch
            && current.Tokens.HelperGeneration == _probeHost.HelperGeneration
            && current.Tokens.RequestId != 0)
        {
            PublishIfCurrent(epoch, InvalidateContextEvidence(current, sequence));
        }

        _ = CoalesceAndReprobeAsync(epoch, sequence, debounce.Token);
    }

    /// <summary>
    /// Marks the context Unverified and adds "ContextChangeReported" only if it is missing. A
    /// suppressed assessment becomes Unverified with content reads off; any other kind keeps its
    /// kind and permission. Example: SuppressedSensitive becomes Unverified with reads false, while
    /// a kind that permitted reads keeps true.
    /// </summary>
    private static TypingEnvironmentSnapshot InvalidateContextEvidence(
        TypingEnvironmentSnapshot current,
        int sequence)
    {
        var assessment = current.Assessment;
        var wasSuppressed = assessment.Kind is AssessmentKind.SuppressedSensitive or AssessmentKind.SuppressedUntrusted;
        var reasons = assessment.ReasonCodes.Contains("ContextChangeReported")
            ? assessment.ReasonCodes
            : assessment.ReasonCodes.Add("ContextChangeReported");
        return current with
        {
            Tokens = current.Tokens with { ObservedChangeSequence = sequence },
            ContextHealth = ContextHealth.Unverified,
            Assessment = assessment with
            {
                Kind = wasSuppressed ? AssessmentKind.Unverified : assessment.Kind,
                ContentReadsPermitted = !wasSuppressed && assessment.ContentReadsPermitted,
                ReasonCodes = reasons
            }
        };
    }

    private async Task CoalesceAndReprobeAsync(int focusEpochAtSchedule, int sequenceAtSchedule, CancellationToken token)
    {
        try
        {
            // Each new notification cancels the previous token, so only the last one in a burst
            // reaches the probe.
            await Task.Delay(_options.TextSelectionEventCoalescing, _timeProvider, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        EnvironmentTokens request;
        lock (_gate)
        {
            // A newer notification or a focus change makes this reprobe obsolete.
            if (_disposed || !_sessionAvailable || focusEpochAtSchedule != _focusEpoch || sequenceAtSchedule != _observedChangeSequence)
                return;
            request = new EnvironmentTokens
            {
                ObserverSessionId = _observerSessionId,
                HelperGeneration = _probeHost.HelperGeneration,
                FocusEpoch = focusEpochAtSchedule,
                SurfaceEpoch = SurfaceEpoch,
                ObservedChangeSequence = sequenceAtSchedule,
                RequestId = ++_requestId
            };
        }

        var outcome = await _probeHost.ProbeAsync(_mode, request).ConfigureAwait(false);
        lock (_gate)
        {
            if (_disposed || !_sessionAvailable || focusEpochAtSchedule != _focusEpoch || sequenceAtSchedule != _observedChangeSequence)
                return;
        }
        if (outcome.Status == ProbeOutcomeStatus.Succeeded && outcome.Result is not null)
            AcceptProbeResult(focusEpochAtSchedule, outcome.Result);
        else
        {
            var reason = outcome.ReasonCode.Length > 0 ? outcome.ReasonCode : "ObserverUnavailable";
            PublishIfCurrent(focusEpochAtSchedule, BuildInvalidatedSnapshot(reason));
        }
    }

    private void OnSessionStateChanged(object? sender, SessionAvailability availability)
    {
        int epoch;
        CancellationTokenSource? debounce = null;
        lock (_gate)
        {
            if (_disposed)
                return;
            var available = availability == SessionAvailability.Available;
            // Repeated reports of the same availability are ignored.
            if (available == _sessionAvailable)
                return;
            _sessionAvailable = available;
            // Any real transition bumps the epoch, so probes started before it are dropped. A
            // baseline is pending only when the session resumes.
            epoch = ++_focusEpoch;
            _surfaceBaselineValid = false;
            _baselinePending = available;
            _debounceCts?.Cancel();
            _changeDebounceCts?.Cancel();
            if (available)
                _debounceCts = debounce = new CancellationTokenSource();
        }

        // Going unavailable publishes the unavailable snapshot directly, because PublishIfCurrent
        // would refuse. Resuming publishes "SessionResumed" and then probes like a focus hint.
        if (debounce is null)
            PublishSerialized(BuildUnavailableSnapshot());
        else
        {
            PublishSerialized(BuildInvalidatedSnapshot("SessionResumed"));
            _ = DebounceAndProbeAsync(epoch, debounce.Token);
        }
    }

    /// <summary>
    /// Uses invalidated tokens but replaces the assessment with SuppressedUntrusted, with content
    /// reads disallowed.
    /// </summary>
    private TypingEnvironmentSnapshot BuildUnavailableSnapshot() =>
        BuildInvalidatedSnapshot("DesktopOrSessionUnavailable") with
        {
            Assessment = new EnvironmentAssessment
            {
                Kind = AssessmentKind.SuppressedUntrusted,
                ContentReadsPermitted = false,
                ReasonCodes = ["DesktopOrSessionUnavailable"]
            }
        };

    private void PublishIfCurrent(int epoch, TypingEnvironmentSnapshot snapshot)
    {
        // _publishGate keeps publishers from interleaving, while _gate is held only for the epoch
        // check and is released before Publish.
        lock (_publishGate)
        {
            lock (_gate)
            {
                if (_disposed || !_sessionAvailable || _focusEpoch != epoch)
                    return;
            }
            _store.Publish(snapshot);
        }
    }

    private void PublishSerialized(TypingEnvironmentSnapshot snapshot)
    {
        lock (_publishGate)
        {
            _store.Publish(snapshot);
        }
    }

    private int ReadObservedChangeSequence()
    {
        lock (_gate)
            return _observedChangeSequence;
    }

    private void PublishProbeResult(int epoch, TypingEnvironmentSnapshot snapshot)
    {
        // A context change that arrived after the request was built leaves the result's sequence
        // behind. Example: a request built at sequence 3 while a notification moved it to 4 is
        // published already downgraded with sequence 4.
        var acknowledgedSequence = ReadObservedChangeSequence();
        PublishIfCurrent(
            epoch,
            snapshot.Tokens.ObservedChangeSequence < acknowledgedSequence
                ? InvalidateContextEvidence(snapshot, acknowledgedSequence)
                : snapshot);

        // Re-reads after publishing. If a notification arrived during the publish, it may have
        // read the earlier snapshot, so a downgraded copy with the newer sequence is published as
        // well.
        var observedSequence = ReadObservedChangeSequence();
        if (observedSequence != acknowledgedSequence)
            PublishIfCurrent(epoch, InvalidateContextEvidence(snapshot, observedSequence));
    }

    /// <summary>
    /// Stamps the current epoch with sequence 0 and RequestId 0, which OnContextChanged uses to
    /// tell these apart from probe results.
    /// </summary>
    private TypingEnvironmentSnapshot BuildInvalidatedSnapshot(string reasonCode)
    {
        int epoch;
        lock (_gate)
            epoch = _focusEpoch;
        return TypingEnvironmentSnapshot.Invalidated(
            new EnvironmentTokens
            {
                ObserverSessionId = _observerSessionId,
                HelperGeneration = _probeHost.HelperGeneration,
                FocusEpoch = epoch,
                SurfaceEpoch = SurfaceEpoch,
                ObservedChangeSequence = 0,
                RequestId = 0
            },
            _timeProvider.GetTimestamp(),
            _timeProvider.GetUtcNow(),
            reasonCode);
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
                return ValueTask.CompletedTask;
            // Setting the flag under _gate makes every pending step see it at its next check.
            // In-flight probes are not awaited; their results are dropped by those checks.
            _disposed = true;
            _changeDebounceCts?.Cancel();
            _debounceCts?.Cancel();
        }
        _foregroundSignal.FocusHintChanged -= OnFocusHintChanged;
        _probeHost.ContextChanged -= OnContextChanged;
        if (_sessionState is not null)
            _sessionState.SessionStateChanged -= OnSessionStateChanged;
        // Stops further reconciliation ticks.
        _reconciliationTimer?.Dispose();
        return ValueTask.CompletedTask;
    }
}
