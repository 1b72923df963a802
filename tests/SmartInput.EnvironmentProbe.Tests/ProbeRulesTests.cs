using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.EnvironmentProbe.Tests;

public class ProbeRulesTests
{
    private static readonly EnvironmentObservationOptions Options = EnvironmentObservationOptions.Default;

    /// <summary>
    /// Built anew for each call. The snapshot echoes these tokens back.
    /// </summary>
    private static EnvironmentTokens Tokens() => new()
    {
        ObserverSessionId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000004"),
        HelperGeneration = 1, FocusEpoch = 2, SurfaceEpoch = 3, ObservedChangeSequence = 0, RequestId = 4
    };

    /// <summary>
    /// Caret at the end of the text.
    /// </summary>
    private static FakeElement Field(string text = "hello world") => new() { Text = new FakeText(text, text.Length) };

    private static TypingEnvironmentSnapshot Assess(ProbeOrchestrator probe) => probe.Probe(Tokens(), ObservationMode.ComputeAssessment);

    private static CapabilityEvidence Capability(TypingEnvironmentSnapshot snapshot, CapabilityName name) =>
        snapshot.Capabilities.Single(c => c.Name == name);

    /// <summary>
    /// The defaults describe an ordinary editable text surface. Tests vary the control type, text
    /// support and protection.
    /// </summary>
    private static FocusedSurfaceObservation Observation(int controlType = 50004, bool text = true, ProtectionState protection = ProtectionState.Ordinary) =>
        new(IdentityStrength.Verified, [1], 10, 100, controlType, "Edit", "", protection, Editability.Editable, text, text, false, [], []);

    // ProbeOrchestrator

    [Fact]
    public void An_ordinary_field_is_read_assessed_and_subscribed()
    {
        var subscriber = new FakeSubscriber();

        var snapshot = Assess(new ProbeOrchestrator(new FakeFocus(Field()), Options, subscriber: subscriber));

        Assert.Equal((IdentityStrength.Verified, ProtectionState.Ordinary, Editability.Editable, ContextHealth.Stable),
            (snapshot.IdentityStrength, snapshot.Protection, snapshot.Editability, snapshot.ContextHealth));
        Assert.Equal(AssessmentKind.Assessment, snapshot.Assessment.Kind);
        Assert.True(snapshot.Assessment.ContentReadsPermitted);
        Assert.Equal(1, subscriber.Subscriptions);
        // A subscription with no delivered event reports only RegistrationOnly.
        Assert.Equal("RegistrationOnly", Capability(snapshot, CapabilityName.TextChangedEvent).ReasonCode);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_password_field_or_one_inside_a_password_ancestor_is_never_read(bool onAncestor)
    {
        var field = Field();
        if (onAncestor)
            field.ParentElement = new FakeElement { Password = true };
        else
            field.Password = true;
        var subscriber = new FakeSubscriber();

        var snapshot = Assess(new ProbeOrchestrator(new FakeFocus(field), Options, subscriber: subscriber));

        // Protection, even when found on an ancestor, is decided before any text source is opened
        // or any subscription made.
        Assert.Equal(0, field.TextSourceOpens);
        Assert.Equal(0, subscriber.Subscriptions);
        Assert.Equal((ProtectionState.Protected, FieldRole.Password, AssessmentKind.PasswordRestricted),
            (snapshot.Protection, snapshot.Role, snapshot.Assessment.Kind));
    }

    [Fact]
    public void A_metadata_only_request_reports_the_field_without_reading_or_subscribing()
    {
        var field = Field();
        var subscriber = new FakeSubscriber();

        var snapshot = new ProbeOrchestrator(new FakeFocus(field), Options, subscriber: subscriber).Probe(Tokens(), ObservationMode.MetadataOnly);

        Assert.Equal(0, field.TextSourceOpens);
        Assert.Equal(0, subscriber.Subscriptions);
        Assert.Equal((FieldRole.GeneralText, Editability.Editable), (snapshot.Role, snapshot.Editability));
        Assert.False(snapshot.Assessment.ContentReadsPermitted);
    }

    [Fact]
    public void A_composition_in_progress_stops_the_read_and_drops_the_retained_sample()
    {
        var field = Field();
        var tracker = new ContextChangeTracker(Options.RawContextRetentionLimit);
        var probe = new ProbeOrchestrator(new FakeFocus(field), Options, tracker);
        Assess(probe);
        Assert.True(tracker.HasRetainedSample);

        field.Composing = true;
        var snapshot = Assess(probe);

        // Still one open, from the first probe: the composing probe opens no text and forgets the
        // earlier sample.
        Assert.Equal(1, field.TextSourceOpens);
        Assert.False(tracker.HasRetainedSample);
        Assert.Equal(CompositionState.Composing, snapshot.Composition);
        Assert.Equal("CompositionActive", snapshot.Assessment.ReasonCodes.Single());
    }

    [Fact]
    public void Focus_moving_during_a_probe_gives_an_identityless_FocusChanged_that_restricts_nothing()
    {
        var first = Field();
        // After the first query focus moves to another runtime id. The field is never read and no
        // identity is claimed.
        var snapshot = Assess(new ProbeOrchestrator(new FakeFocus(first, new FakeElement { Id = [42, 8] }), Options));

        Assert.Equal(0, first.TextSourceOpens);
        Assert.Equal("FocusChanged", snapshot.Assessment.ReasonCodes.Single());
        Assert.Equal((IdentityStrength.None, RoleEvidenceKind.None), (snapshot.IdentityStrength, snapshot.RoleEvidence));
        // A FocusChanged snapshot gives the typing policy no evidence either way.
        Assert.Equal(TypingTargetDecision.NoEvidence, TypingTargetPolicy.Decide(snapshot, snapshot.ObservedAtUtc, TypingTargetPolicy.DefaultMaxEvidenceAge));
    }

    [Fact]
    public void An_unavailable_automation_is_reported_as_ObserverUnavailable()
    {
        var snapshot = ProbeOrchestrator.Unresolved(Tokens(), ObservationStatus.ProcessUnavailable);

        Assert.Equal((AssessmentKind.Observation, "ObserverUnavailable"), (snapshot.Assessment.Kind, snapshot.Assessment.ReasonCodes.Single()));
    }

    [Fact]
    public void Delivered_text_events_are_counted_forwarded_and_reported()
    {
        var subscriber = new FakeSubscriber();
        var kinds = new List<ContextChangeKind>();
        var probe = new ProbeOrchestrator(new FakeFocus(Field()), Options, subscriber: subscriber, onContextChanged: kinds.Add);
        Assess(probe);

        // Invokes the callback captured by Subscribe, as a delivered event would.
        subscriber.OnChange!(ContextChangeKind.TextOrCaretChanged);
        var snapshot = Assess(probe);

        Assert.Equal([ContextChangeKind.TextOrCaretChanged], kinds);
        Assert.Equal(1, probe.Tracker.ChangeEventCount);
        // Both probes share the single subscription.
        Assert.Equal(1, subscriber.Subscriptions);
        Assert.Equal("EventsDelivered", Capability(snapshot, CapabilityName.TextChangedEventDelivery).ReasonCode);
        Assert.Equal("NoEventsDelivered", Capability(snapshot, CapabilityName.TextSelectionChangedEventDelivery).ReasonCode);
    }

    [Fact]
    public void The_surface_serial_advances_only_when_the_verified_surface_changes()
    {
        var focus = new FakeFocus(Field());
        var probe = new ProbeOrchestrator(focus, Options);
        Assess(probe);
        Assess(probe);
        // Two probes of the same surface count as one.
        Assert.Equal(1, probe.SurfaceSerial);

        focus.Current = new FakeElement { Id = [42, 9], Text = new FakeText("x", 1) };
        Assess(probe);
        Assert.Equal(2, probe.SurfaceSerial);
    }

    // BoundedContextReader

    private static readonly string LongText = new string('a', 100) + new string('b', 200);

    private static BoundedContextOutcome Read(FakeText text) => BoundedContextReader.TryRead(new FakeElement { Text = text }, Options);

    [Fact]
    public void The_context_read_widens_the_caret_by_the_configured_bounds_only()
    {
        var text = new FakeText(LongText, 250);

        var outcome = Read(text);

        Assert.True(outcome.ReadSucceeded);
        // Caret 250 of 300: the start moves back 128 and the end forward 32, so 128 + 32 = 160
        // characters are read.
        Assert.Equal([-128, 32], text.Moves);
        Assert.Equal(160, outcome.ReturnedUtf16Length);
        Assert.Equal(ObservationStatus.Succeeded, outcome.CaretRangeStatus);
    }

    [Fact]
    public void A_provider_breaking_the_bounds_is_a_contract_violation_and_nothing_is_read()
    {
        // Each case breaks the contract once: moves misreported by one, a range escaping the
        // element, or 257 characters returned.
        var overreach = Read(new FakeText(LongText, 250) { Overreach = 1 });
        var outside = Read(new FakeText(LongText, 250) { Enclosed = false });
        var oversized = Read(new FakeText(LongText, 250) { Returned = new string('x', 257) });

        Assert.All([overreach, outside, oversized], o => Assert.Equal((false, true), (o.ReadSucceeded, o.ContractViolation)));
        Assert.True(outside.RangeLeftElement);
        // An oversized reply is discarded, not truncated.
        Assert.Equal(0, oversized.ReturnedUtf16Length);
    }

    [Fact]
    public void An_inactive_caret_falls_back_to_a_single_selection_read_as_it_stands()
    {
        // The selection is read as it stands, without widening: 5 characters and no moves.
        var text = new FakeText("hello world", 11) { CaretActive = false, Selection = [(0, 5)] };

        var outcome = Read(text);

        Assert.Equal((ObservationStatus.Failed, ObservationStatus.Succeeded), (outcome.CaretRangeStatus, outcome.SelectionStatus));
        Assert.Equal(5, outcome.ReturnedUtf16Length);
        Assert.Empty(text.Moves);
    }

    [Fact]
    public void Several_selections_are_counted_but_not_read()
    {
        // No caret support and two selections, so nothing is read and the caret is never
        // attempted.
        var outcome = Read(new FakeText("hello world", 0) { Caret = false, Selection = [(0, 1), (3, 4)] });

        Assert.Equal((false, 2, ObservationStatus.NotAttempted), (outcome.ReadSucceeded, outcome.SelectionRangeCount, outcome.CaretRangeStatus));
    }

    // SnapshotBuilder.Classify

    [Fact]
    public void Classify_tells_text_surfaces_from_non_text_controls_and_passwords()
    {
        // Text patterns make any control type a text surface. Only the plain button reports the
        // positional flag.
        var (button, _, buttonPositional) = SnapshotBuilder.Classify(Observation(50000, text: false));
        var (textButton, _, textButtonPositional) = SnapshotBuilder.Classify(Observation(50000, text: true));
        var (password, _, _) = SnapshotBuilder.Classify(Observation(protection: ProtectionState.Protected));

        Assert.Equal((FieldRole.NonText, true), (button.Role, buttonPositional));
        Assert.Equal((FieldRole.GeneralText, false), (textButton.Role, textButtonPositional));
        Assert.Equal((FieldRole.Password, true), (password.Role, password.IsMetadataOnlySurface));
    }

    // ContextChangeTracker

    [Fact]
    public void The_tracker_compares_a_sample_only_with_a_recent_one_of_the_same_surface()
    {
        var clock = new ManualClock();
        var tracker = new ContextChangeTracker(TimeSpan.FromSeconds(2), clock);

        // A first sample has nothing to compare with.
        Assert.False(tracker.Observe("k", "abc").PriorSampleComparable);
        Assert.Equal(ContextHealth.Stable, tracker.Observe("k", "abc").Health);
        Assert.Equal(ContextHealth.Unstable, tracker.Observe("k", "abd").Health);
        tracker.NoteChangeEvent();
        Assert.True(tracker.Observe("k", "abd").ChangeEventSincePriorRead);
        // A change event is reported to the next read only.
        Assert.False(tracker.Observe("k", "abd").ChangeEventSincePriorRead);
        // A different key is a different surface and starts fresh.
        Assert.False(tracker.Observe("other", "abd").PriorSampleComparable);
        clock.Ticks += TimeSpan.FromSeconds(3).Ticks;
        // With a two-second retention, a sample three seconds old is not compared, so the changed
        // text still reads Stable.
        Assert.Equal(ContextHealth.Stable, tracker.Observe("other", "changed").Health);
    }

    [Fact]
    public void Reset_drops_the_sample_and_the_events_noted_before_it()
    {
        var tracker = new ContextChangeTracker(TimeSpan.FromSeconds(2), new ManualClock());
        tracker.Observe("k", "abc");
        tracker.NoteChangeEvent();

        tracker.Reset();

        Assert.False(tracker.HasRetainedSample);
        Assert.False(tracker.Observe("k", "abc").PriorSampleComparable);
        // Events noted before Reset are dropped along with the sample.
        Assert.False(tracker.Observe("k", "abc").ChangeEventSincePriorRead);
    }

    // IdentityResolver

    [Theory]
    [InlineData(true, 100, 0, 0, IdentityStrength.Verified)]
    [InlineData(false, 100, 0, 0, IdentityStrength.Weak)]
    [InlineData(false, 0, 500, 500, IdentityStrength.Unavailable)]
    [InlineData(true, 0, 0, 0, IdentityStrength.Unavailable)]
    [InlineData(true, 0, 500, 500, IdentityStrength.Verified)]
    [InlineData(true, 0, 500, 600, IdentityStrength.Unavailable)]
    public void Identity_needs_a_runtime_id_and_a_handle_or_an_ancestor_under_the_foreground_window(
        bool hasRuntimeId, int handle, int foreground, int firstAncestorRoot, IdentityStrength expected)
    {
        // Only the first nonzero ancestor (300) is judged; the later one (400) would match.
        var strength = IdentityResolver.Resolve(hasRuntimeId ? [7, 3] : null, handle, [0, 300, 400], foreground,
            h => h == 300 ? firstAncestorRoot : foreground, Options.MaxRuntimeIdLength);

        Assert.Equal(expected, strength);
        // Keys are the process id, then the runtime id parts joined by dots.
        Assert.Equal("42:7.3.9", IdentityResolver.KeyFor([7, 3, 9], 42));
    }

    // NativeMetadataReader.Decode

    [Theory]
    [InlineData(true, 0, 0x00080003L, ObservationStatus.Succeeded, 3, 8)]
    [InlineData(true, 0, 0x7FFF000000080003L, ObservationStatus.Succeeded, 3, 8)]
    [InlineData(true, 0, 0xFFFFFFFFL, ObservationStatus.Unsupported, 0, 0)]
    [InlineData(true, 0, 0x00030008L, ObservationStatus.Invalid, 0, 0)]
    [InlineData(false, 0, 0L, ObservationStatus.Unavailable, 0, 0)]
    [InlineData(false, 5, 0L, ObservationStatus.Abstained, 0, 0)]
    public void EM_GETSEL_results_decode_to_a_status_and_offsets(bool succeeded, int lastError, long packed, ObservationStatus status, int start, int end) =>
        Assert.Equal(new NativeMetadataReader.NativeSelectionResult(status, start, end), NativeMetadataReader.Decode(succeeded, lastError, packed));
}
