namespace SmartInput.EnvironmentProbe;

using System.Diagnostics;
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

/// <summary>
/// Per-arrival composition of the probe pipeline: metadata -> stable identity -> safety gate ->
/// bounded composition state -> bounded context -> evidence-based assessment. Stateless beyond the
/// held <see cref="ContextChangeTracker"/>: the focused element and its pattern interfaces are
/// released when the probe returns, and disposal is engine-side and try-wrapped.
/// </summary>
public sealed class ProbeOrchestrator {
    private readonly IProbeFocusSource _focus;
    private readonly EnvironmentObservationOptions _options;
    private readonly ContextChangeTracker _tracker;
    private readonly IProbeChangeSubscriber? _subscriber;
    private readonly Action<ContextChangeKind>? _onContextChanged;
    private ChangeSubscriptionResult? _subscription;
    private int _textEventsSinceSubscribe;
    private int _selectionEventsSinceSubscribe;
    private int _surfaceSerial;

    /// <summary>
    /// Counts are reported only while a subscription result exists; with none, the snapshot carries
    /// no delivery counts at all rather than zeros.
    /// </summary>
    private ChangeDeliveryCounts? DeliveryCounts() => _subscription is null
        ? null
        : new ChangeDeliveryCounts(Volatile.Read(ref _textEventsSinceSubscribe), Volatile.Read(ref _selectionEventsSinceSubscribe));

    public ProbeOrchestrator(
        IProbeFocusSource focus,
        EnvironmentObservationOptions options,
        ContextChangeTracker? tracker = null,
        IProbeChangeSubscriber? subscriber = null,
        Action<ContextChangeKind>? onContextChanged = null) {
        _focus = focus ?? throw new ArgumentNullException(nameof(focus));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _tracker = tracker ?? new ContextChangeTracker(options.RawContextRetentionLimit);
        _subscriber = subscriber;
        _onContextChanged = onContextChanged;
    }

    /// <summary>Exposed for the probe app's decision-boundary retention ordering: evidence is removed once the decision completes.</summary>
    public ContextChangeTracker Tracker => _tracker;

    /// <summary>
    /// Process-local monotonically incremented serial of CONFIRMED surface replacement:
    /// whenever the probe could not carry over a stable surface key — no arrival, foreign or
    /// resolution-free identity strength — that probe's snapshot is serialized as a distinct
    /// surface, and the serial advances with it so the observer can reset its
    /// previous-representation memory rather than diff an occluded surface's content
    /// against the prior surface's last representation.
    /// </summary>
    public int SurfaceSerial => Volatile.Read(ref _surfaceSerial);

    /// <summary>
    /// The finally block runs even when ProbeCore throws, so the surface serial still advances: a
    /// null result yields an empty key, which never matches the previous one.
    /// </summary>
    public TypingEnvironmentSnapshot Probe(EnvironmentTokens tokens, ObservationMode mode) {
        // Per-probe identity capture: the key MUST describe the surface
        // being serialized, never a leftover from the previous ordinary probe.
        _probeIdentityKey = string.Empty;
        TypingEnvironmentSnapshot? result = null;
        try {
            result = ProbeCore(tokens, mode);
            return result;
        } finally {
            // Only a Verified identity carries its key forward; any weaker strength is keyed as
            // empty and therefore always counted as a new surface.
            var probeKey = result?.IdentityStrength == IdentityStrength.Verified
                ? _probeIdentityKey
                : string.Empty;
            // An empty key never equals anything, so two consecutive unresolved probes each
            // advance the serial, e.g. serial 4 becomes 5 and then 6.
            var sameSurface = probeKey.Length > 0
                && string.Equals(probeKey, _lastSurfaceKey, StringComparison.Ordinal);
            if (!sameSurface) {
                Interlocked.Increment(ref _surfaceSerial);
            }
            // Stored after the comparison so the next probe compares against this one, including
            // an empty key.
            _lastSurfaceKey = probeKey;
        }
    }

    private TypingEnvironmentSnapshot ProbeCore(EnvironmentTokens tokens, ObservationMode mode) {
        ArgumentNullException.ThrowIfNull(tokens);

        IProbeElement? focused;
        try {
            focused = _focus.GetFocusedElement();
        } catch (Exception ex) {
            ReleaseSurface();
            return Unresolved(tokens, ProbeFailureMapper.Map(ex));
        }
        if (focused is null) {
            ReleaseSurface();
            return Unresolved(tokens, ObservationStatus.SurfaceUnresolved);
        }

        FocusedSurfaceObservation observation;
        try {
            observation = ReadMetadata(focused);
        } catch (Exception ex) {
            ReleaseSurface();
            return Unresolved(tokens, ProbeFailureMapper.Map(ex));
        }

        // The key is captured before the stability gates so that a FocusChanged return still
        // describes the surface that was actually serialized.
        var identityKey = IdentityResolver.KeyFor(observation.RuntimeId, observation.ProcessId);
        // Record the surface key BEFORE any unresolved return; the tracker is not reset here.
        _probeIdentityKey = identityKey;

        if (!StillSameSurface(observation)) {
            // Pre-read stability gate: runtime id / process / window
            // changed before any context read — no such reads happen.
            ReleaseSurface();
            return Unresolved(tokens, ObservationStatus.SurfaceUnresolved, reasonOverride: "FocusChanged");
        }

        if (mode != ObservationMode.ComputeAssessment) {
            // Metadata-only request: no context read and no subscription.
            ReleaseSurface();
            return SnapshotBuilder.FromObservation(observation, tokens, contextOutcome: null, CompositionState.Unknown, nativeSelection: null);
        }

        // The gate runs before the second stability check so that ineligible surfaces never
        // trigger another focus query.
        var (classification, _, _) = SnapshotBuilder.Classify(observation);
        if (!SnapshotBuilder.IsEligibleForBoundedContext(observation, classification)) {
            ReleaseSurface();
            return SnapshotBuilder.FromObservation(observation, tokens, contextOutcome: null, CompositionState.Unknown, nativeSelection: null);
        }

        // Pre-read stability gate: re-check that the surface is unchanged and still not a
        // password field before ANY element-derived content read.
        if (!StillSameSurface(observation, requireOrdinary: true)) {
            ReleaseSurface();
            return Unresolved(tokens, ObservationStatus.SurfaceUnresolved, reasonOverride: "FocusChanged");
        }

        // Composition is read only after the surface is confirmed ordinary; a source that is
        // missing or throws yields Unknown, which proceeds to the context read like NotComposing.
        var composition = ReadComposition(focused);
        // Protected content MUST NOT be read or retained under Composing, and a
        // SUBSEQUENT non-Composing on the same identity must not justify content carried across
        // it: reset the tracker on the composition transition itself.
        if (composition == CompositionState.Composing) {
            // The subscription is kept here; only the retained evidence is dropped, so content
            // from before composition cannot be carried past it.
            _tracker.Reset();
            return SnapshotBuilder.FromObservation(observation, tokens, contextOutcome: null, composition, nativeSelection: null, _subscription, DeliveryCounts());
        }

        BoundedContextOutcome? context = null;
        NativeMetadataReader.NativeSelectionResult? nativeSelection = null;
        try {
            if (observation.HasTextPattern) {
                context = BoundedContextReader.TryRead(focused, _options, _tracker, identityKey);
            } else if (string.Equals(observation.ClassName, "Edit", StringComparison.Ordinal) && observation.NativeWindowHandle != 0) {
                // A native Edit control without the UIA text pattern falls back to the native selection read.
                nativeSelection = _focus.ReadNativeSelection(observation.NativeWindowHandle);
            }
        } catch (Exception) {
            // A failed read leaves the snapshot without context, but a native selection already
            // read is kept.
            context = null;
        }

        // Post-read re-check: if the surface changed DURING the reads just
        // performed, their results are unusable evidence — wrong-surface data must never link a
        // later snapshot as if it described it.
        if (!StillSameSurface(observation, requireOrdinary: true)) {
            ReleaseSurface();
            return Unresolved(tokens, ObservationStatus.SurfaceUnresolved, reasonOverride: "FocusChanged");
        }

        // Subscribe only after confirming the context read targeted the current identity.
        if (context is { ReadSucceeded: true }) {
            // A failed or absent context read neither subscribes nor unsubscribes; any existing
            // subscription stays in place.
            EnsureSubscribed(focused, identityKey);
        }

        return SnapshotBuilder.FromObservation(observation, tokens, context, composition, nativeSelection, _subscription, DeliveryCounts());
    }

    /// <summary>Terminal unresolved shape: ownerless evidence-free Observation, no metadata.</summary>
    /// <param name="reasonOverride">Finer code bounded by the contract vocabulary (e.g. FocusChanged).</param>
    public static TypingEnvironmentSnapshot Unresolved(EnvironmentTokens tokens, ObservationStatus failure, string? reasonOverride = null) {
        (AssessmentKind kind, string reason) terminal = failure switch {
            ObservationStatus.AccessDenied => (AssessmentKind.Observation, "AccessDenied"),
            ObservationStatus.ElementGone => (AssessmentKind.Observation, "ElementGone"),
            ObservationStatus.ProviderTimeout => (AssessmentKind.Assessment, "ProviderTimeout"),
            ObservationStatus.ProcessUnavailable => (AssessmentKind.Observation, "ObserverUnavailable"),
            _ => (AssessmentKind.Assessment, "SurfaceUnresolved")
        };
        return new TypingEnvironmentSnapshot {
            Tokens = tokens,
            ObservedAtUtc = DateTimeOffset.UtcNow,
            CompletedTimestampHostTicks = Stopwatch.GetTimestamp(),
            IdentityStrength = IdentityStrength.None,
            SurfaceKind = SurfaceKind.Unknown,
            Role = FieldRole.Unknown,
            RoleEvidence = RoleEvidenceKind.None,
            Protection = ProtectionState.Unknown,
            Editability = Editability.Unknown,
            Composition = CompositionState.Unknown,
            Capabilities = CapabilityEvidenceSet.AllNotAttempted(),
            ContextHealth = ContextHealth.NotRead,
            TextOrderEvidence = TextOrderEvidence.Unknown,
            Assessment = new EnvironmentAssessment {
                Kind = terminal.kind,
                ContentReadsPermitted = false,
                ReasonCodes = [reasonOverride ?? terminal.reason]
            }
        };
    }

    /// <summary>
    /// Each property read falls back independently, so one failing provider call degrades a single
    /// field instead of failing the whole metadata read; only ancestor walking uses a shared catch.
    /// </summary>
    private FocusedSurfaceObservation ReadMetadata(IProbeElement focused) {
        var protection = ReadProtection(focused);
        var runtimeId = Try(() => focused.RuntimeId(), fallback: null);
        var processId = Try(() => focused.ProcessId(), 0);
        var nativeHandle = Try(() => focused.NativeWindowHandle(), 0);
        var controlType = Try(() => focused.ControlType(), 0);
        var className = Bound(Try(() => focused.ClassName(), string.Empty));
        var automationId = Bound(Try(() => focused.AutomationId(), string.Empty));
        var hasValuePattern = Try(() => focused.HasValuePattern(), false);
        var hasTextPattern = Try(() => focused.HasTextPattern(), false);
        var hasTextEditPattern = Try(() => focused.HasTextEditPattern(), false);
        var editability = Editability.Unknown;
        if (hasValuePattern) {
            try {
                editability = focused.ValuePatternIsReadOnly() ? Editability.ReadOnly : Editability.Editable;
            } catch (Exception) {
                editability = Editability.Unknown;
            }
        }

        var ancestorClasses = new List<string>();
        var ancestorControlTypes = new List<int>();
        var ancestorHandles = new List<int>();
        // Password evidence from ANY ancestor marks the focused element as password; an ancestor
        // whose protection cannot be read leaves an ordinary focused element Unknown.
        var ancestorProtectionUnknown = false;
        IProbeElement? node = null;
        var depth = 0;
        try {
            node = focused.Parent();
            // Bounded by MaxAncestorTraversalNodes; with a bound of 0 no ancestor is inspected and
            // protection comes from the focused element alone.
            while (node is not null && depth < _options.MaxAncestorTraversalNodes) {
                var nodeProtection = ReadProtection(node);
                if (nodeProtection == ProtectionState.Protected) {
                    protection = ProtectionState.Protected;
                }
                else if (nodeProtection == ProtectionState.Unknown) {
                    ancestorProtectionUnknown = true;
                }
                ancestorClasses.Add(Bound(Try(() => node.ClassName(), string.Empty)));
                ancestorControlTypes.Add(Try(() => node.ControlType(), 0));
                ancestorHandles.Add(Try(() => node.NativeWindowHandle(), 0));
                node = node.Parent();
                depth++;
            }
        } catch (Exception) {
            // A Parent call that throws ends the walk; the lists keep the ancestors already
            // recorded, and node is cleared so the identity hops do not continue.
            node = null;
        }

        // Identity-resolution parent hops: when neither the focused element nor any ancestor seen
        // so far carries a native handle, the walk continues up to a separate bound, collecting
        // handles until the first non-zero one.
        var handleTrail = new List<int>(ancestorHandles);
        // The identity walk resumes from the node and depth where the first walk stopped, so
        // MaxIdentityAncestorNodes is a total depth, not an extra count; it adds nothing when it
        // is not larger.
        if (nativeHandle == 0 && !ancestorHandles.Exists(static h => h != 0)) {
            try {
                while (node is not null && depth < _options.MaxIdentityAncestorNodes) {
                    var handle = Try(() => node.NativeWindowHandle(), 0);
                    handleTrail.Add(handle);
                    if (handle != 0) {
                        break;
                    }
                    node = node.Parent();
                    depth++;
                }
            } catch (Exception) {
                // keep whatever identity hops (including handle==0) were already observed
            }
        }
        // Password from any level outranks Unknown; Unknown only downgrades an Ordinary result,
        // never Password.
        if (protection == ProtectionState.Ordinary && ancestorProtectionUnknown) {
            protection = ProtectionState.Unknown;
        }

        var foregroundRootWindow = Try(() => _focus.GetForegroundRootWindow(), 0);
        var identity = IdentityResolver.Resolve(
            runtimeId,
            nativeHandle,
            handleTrail,
            foregroundRootWindow,
            candidateHandle => Try(() => _focus.GetRootWindow(candidateHandle), 0),
            _options.MaxRuntimeIdLength);

        return new FocusedSurfaceObservation(
            identity,
            runtimeId,
            processId,
            nativeHandle,
            controlType,
            className,
            automationId,
            protection,
            editability,
            hasValuePattern,
            hasTextPattern,
            hasTextEditPattern,
            ancestorClasses,
            ancestorControlTypes,
            ancestorHandles);
    }

    private static ProtectionState ReadProtection(IProbeElement element) {
        try {
            return element.IsPassword() ? ProtectionState.Protected : ProtectionState.Ordinary;
        } catch (Exception) {
            return ProtectionState.Unknown;
        }
    }

    /// <summary>
    /// Re-verifies the current focused element represents the SAME surface
    /// before a read or retention decision — runtime id, process id, native handle, and
    /// (<paramref name="requireOrdinary"/>) still ordinary. Any mismatch means an unsafe transition
    /// occurred between metadata capture and the read/retention step; the caller discards the
    /// read result and fails closed rather than exporting stale context.
    /// </summary>
    private bool StillSameSurface(FocusedSurfaceObservation original, bool requireOrdinary = false) {
        try {
            var current = _focus.GetFocusedElement();
            // A provider failing the very calls used for revalidation is NOT same-surface: fail closed.
            if (current is null) {
                return false;
            }
            var currentRuntimeId = current.RuntimeId();
            // An empty or null original runtime id skips this comparison, so only process and
            // handle are then checked.
            if (original.RuntimeId is { Length: > 0 } && !original.RuntimeId.AsSpan().SequenceEqual(currentRuntimeId)) {
                return false;
            }
            if (current.ProcessId() != original.ProcessId || current.NativeWindowHandle() != original.NativeWindowHandle) {
                return false;
            }
            // IsPassword is re-read live so a field that became a password field since metadata
            // capture fails the check.
            return !requireOrdinary || !current.IsPassword();
        } catch (Exception) {
            return false;
        }
    }

    private CompositionState ReadComposition(IProbeElement focused) {
        try {
            var source = focused.OpenCompositionSource();
            if (source is null) {
                return CompositionState.Unknown; // Capability missing degrades to Unknown (§9.7.1).
            }
            return source.IsCompositionActive() ? CompositionState.Composing : CompositionState.NotComposing;
        } catch (Exception) {
            return CompositionState.Unknown; // Provider timeout converges to Unknown.
        }
    }

    private void EnsureSubscribed(IProbeElement focused, string identityKey) {
        if (_subscriber is null) {
            return;
        }
        // Keyed by identity key, so a refocus onto the same key after a release subscribes anew
        // because release clears both fields.
        if (string.Equals(_subscribedKey, identityKey, StringComparison.Ordinal) && _subscription is not null) {
            return; // Subscribe once per identity; a changed identity resubscribes.
        }
        try {
            // Reset the per-subscription delivery counters before subscribing; the callback
            // counts text and selection deliveries separately.
            Volatile.Write(ref _textEventsSinceSubscribe, 0);
            Volatile.Write(ref _selectionEventsSinceSubscribe, 0);
            // The callback may run on another thread; counters are touched only through
            // Interlocked and read through Volatile.
            _subscription = _subscriber.Subscribe(focused, kind => {
                if (kind == ContextChangeKind.TextOrCaretChanged) {
                    Interlocked.Increment(ref _textEventsSinceSubscribe);
                } else {
                    Interlocked.Increment(ref _selectionEventsSinceSubscribe);
                }
                _tracker.NoteChangeEvent();
                _onContextChanged?.Invoke(kind);
            });
            _subscribedKey = identityKey;
        } catch (Exception ex) {
            // A failed subscription records its failure status and no subscribed identity.
            var failure = ProbeFailureMapper.Map(ex);
            // A failed subscription is stored as a result so snapshots report the failure, while
            // the empty key forces a retry on the next eligible probe.
            _subscription = new ChangeSubscriptionResult(failure, failure);
            _subscribedKey = string.Empty;
        }
    }

    private void ReleaseSurface() {
        // Evidence bound to a changed identity is REMOVED before any later snapshot creation,
        // and the subscription is released with it.
        _tracker.Reset();
        // Cleared before Unsubscribe so that even if disposal throws, the next probe resubscribes.
        _subscribedKey = string.Empty;
        _subscription = null;
        try {
            _subscriber?.Unsubscribe();
        } catch (Exception) {
            // Disposal is engine-side and try-wrapped — never blocks the probe loop.
        }
    }

    /// <summary>
    /// Truncation keeps the first MaxStructuralStringLength chars, e.g. limit 4 turns "RichEdit"
    /// into "Rich".
    /// </summary>
    private string Bound(string value) =>
        value.Length > _options.MaxStructuralStringLength ? value[.._options.MaxStructuralStringLength] : value;

    private static T Try<T>(Func<T> read, T fallback) {
        try {
            return read();
        } catch (Exception) {
            return fallback;
        }
    }

    private string _subscribedKey = string.Empty;
    private string _probeIdentityKey = string.Empty;
    private string _lastSurfaceKey = string.Empty;
}
