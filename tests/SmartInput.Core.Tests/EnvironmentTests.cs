using System.Buffers.Binary;
using System.Text;
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.Core.Tests;

public class EnvironmentTests
{
    private static readonly EnvironmentObservationOptions Options = EnvironmentObservationOptions.Default;
    private static readonly DateTimeOffset T0 = new(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);

    private static EnvironmentTokens Tokens() => new()
    {
        ObserverSessionId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000001"),
        HelperGeneration = 3, FocusEpoch = 4, SurfaceEpoch = 5, ObservedChangeSequence = 6, RequestId = 7
    };

    private static readonly EnvironmentAssessmentInputs Healthy = new()
    {
        Protection = ProtectionState.Ordinary, IdentityStrength = IdentityStrength.Verified, Editability = Editability.Editable,
        Composition = CompositionState.NotComposing, HasLocalReadRoute = true, ContextHealth = ContextHealth.Stable,
        CaretOrSelectionEvidenceComplete = true
    };

    private static MemoryStream Bytes(params byte[][] parts) => new(parts.SelectMany(p => p).ToArray());

    private static byte[] Prefix(int length)
    {
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, length);
        return prefix;
    }

    private static MemoryStream Framed(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        return Bytes(Prefix(body.Length), body);
    }

    private static async Task<ProbeProtocolFailureKind> FailureOf(Func<Task> action) =>
        (await Assert.ThrowsAsync<ProbeProtocolException>(action)).FailureKind;

    [Fact]
    public async Task A_probe_result_snapshot_survives_a_frame_round_trip()
    {
        var capabilities = CapabilityEvidenceSet.AllNotAttempted()
            .SetItem(0, new CapabilityEvidence { Name = CapabilityName.TextPattern, ReportedSupport = ReportedSupport.Reported, ObservationStatus = ObservationStatus.Succeeded, EvidenceSource = "TextPattern2" });
        var snapshot = new TypingEnvironmentSnapshot
        {
            Tokens = Tokens(), ObservedAtUtc = T0, IdentityStrength = IdentityStrength.Verified, Role = FieldRole.Url,
            RoleEvidence = RoleEvidenceKind.ValidatedProfile, RoleRuleId = "browser.url", RoleCandidates = ["Edit"],
            Protection = ProtectionState.Ordinary, Editability = Editability.Editable, Capabilities = capabilities,
            ContextHealth = ContextHealth.Stable, Assessment = EnvironmentAssessmentPolicy.Assess(Healthy),
            Timing = new EnvironmentProbeTiming { ProbeDuration = TimeSpan.FromMilliseconds(12), TimeoutCount = 1 }
        };
        var stream = new MemoryStream();

        await ProbeFrameCodec.WriteFrameAsync(stream, ProbeFrameCodec.EncodePayload(3, 9, ProbeMessageKind.ProbeResult,
            new ProbeResultPayload { Snapshot = snapshot, SurfaceSerial = 2 }, Options), Options, default);
        stream.Position = 0;
        var frame = await ProbeFrameCodec.ReadFrameAsync(stream, Options, default);
        var payload = ProbeFrameCodec.DecodePayload<ProbeResultPayload>(frame, Options);

        Assert.Equal((1, 3, 9, ProbeMessageKind.ProbeResult), (frame.ProtocolVersion, frame.HelperGeneration, frame.RequestId, frame.MessageKind));
        Assert.Equal(2, payload.SurfaceSerial);
        var read = payload.Snapshot;
        Assert.Equal(snapshot.Tokens, read.Tokens);
        Assert.Equal((T0, FieldRole.Url, RoleEvidenceKind.ValidatedProfile, "browser.url"), (read.ObservedAtUtc, read.Role, read.RoleEvidence, read.RoleRuleId));
        Assert.Equal(["Edit"], read.RoleCandidates.ToArray());
        Assert.Equal(capabilities.ToArray(), read.Capabilities.ToArray());
        Assert.Equal((AssessmentKind.Assessment, true), (read.Assessment.Kind, read.Assessment.ContentReadsPermitted));
        Assert.Equal(["ContextHealthy"], read.Assessment.ReasonCodes.ToArray());
        Assert.Equal(snapshot.Timing, read.Timing);
    }

    [Fact]
    public async Task An_empty_stream_reports_StreamClosed()
    {
        Assert.Equal(ProbeProtocolFailureKind.StreamClosed, await FailureOf(() => ProbeFrameCodec.ReadFrameAsync(new MemoryStream(), Options, default)));
    }

    [Theory]
    [InlineData(10, 2, 0, ProbeProtocolFailureKind.TruncatedFrame)]
    [InlineData(10, 4, 3, ProbeProtocolFailureKind.TruncatedFrame)]
    [InlineData(0, 4, 8, ProbeProtocolFailureKind.InvalidLength)]
    [InlineData(-1, 4, 8, ProbeProtocolFailureKind.InvalidLength)]
    [InlineData(65537, 4, 8, ProbeProtocolFailureKind.InvalidLength)]
    public async Task Bad_prefixes_and_short_payloads_are_rejected(int length, int prefixBytes, int payloadBytes, ProbeProtocolFailureKind expected)
    {
        var stream = Bytes(Prefix(length)[..prefixBytes], Enumerable.Repeat((byte)'{', payloadBytes).ToArray());

        Assert.Equal(expected, await FailureOf(() => ProbeFrameCodec.ReadFrameAsync(stream, Options, default)));
    }

    [Theory]
    [InlineData("""{"protocolVersion":1,"helperGeneration":1,"requestId":1,"messageKind":"bogus"}""", ProbeProtocolFailureKind.InvalidEnumValue)]
    [InlineData("""{"protocolVersion":1,"helperGeneration":1,""", ProbeProtocolFailureKind.MalformedJson)]
    [InlineData("""{"helperGeneration":1,"requestId":1,"messageKind":"stop"}""", ProbeProtocolFailureKind.MalformedJson)]
    [InlineData("null", ProbeProtocolFailureKind.MalformedJson)]
    public async Task Invalid_frame_json_is_classified(string json, ProbeProtocolFailureKind expected)
    {
        Assert.Equal(expected, await FailureOf(() => ProbeFrameCodec.ReadFrameAsync(Framed(json), Options, default)));
    }

    [Fact]
    public async Task An_unknown_enum_in_a_payload_body_is_reported_as_InvalidEnumValue()
    {
        var stream = Framed("""{"protocolVersion":1,"helperGeneration":1,"requestId":1,"messageKind":"probeRequest","payload":{"mode":"bogus","tokens":{}}}""");
        var frame = await ProbeFrameCodec.ReadFrameAsync(stream, Options, default);

        Assert.Equal(ProbeProtocolFailureKind.InvalidEnumValue, await FailureOf(() => Task.FromResult(ProbeFrameCodec.DecodePayload<ProbeRequestPayload>(frame, Options))));
    }

    [Fact]
    public async Task A_frame_of_another_version_is_refused_but_the_next_frame_still_reads()
    {
        var stream = new MemoryStream();
        var stop = ProbeFrameCodec.EncodePayload(1, 2, ProbeMessageKind.Stop, new StopPayload(), Options);
        await ProbeFrameCodec.WriteFrameAsync(stream, stop with { ProtocolVersion = 2 }, Options, default);
        await ProbeFrameCodec.WriteFrameAsync(stream, stop with { RequestId = 3 }, Options, default);
        stream.Position = 0;

        Assert.Equal(ProbeProtocolFailureKind.UnsupportedProtocolVersion, await FailureOf(() => ProbeFrameCodec.ReadFrameAsync(stream, Options, default)));
        Assert.Equal(3, (await ProbeFrameCodec.ReadFrameAsync(stream, Options, default)).RequestId);
    }

    [Fact]
    public async Task A_payload_over_the_limit_is_refused_before_anything_is_written()
    {
        var frame = ProbeFrameCodec.EncodePayload(1, 1, ProbeMessageKind.Hello, new HelloPayload { ProbeExecutableVersion = new string('v', 200) }, Options);
        var stream = new MemoryStream();
        await ProbeFrameCodec.WriteFrameAsync(stream, frame, Options, default);
        var atLimit = Options with { MaxFramePayloadBytes = (int)stream.Length - 4 };
        stream.SetLength(0);

        Assert.Equal(ProbeProtocolFailureKind.OversizedPayload, await FailureOf(() => ProbeFrameCodec.WriteFrameAsync(stream, frame, atLimit with { MaxFramePayloadBytes = atLimit.MaxFramePayloadBytes - 1 }, default)));
        Assert.Equal(0, stream.Length);
        await ProbeFrameCodec.WriteFrameAsync(stream, frame, atLimit, default);
        stream.Position = 0;
        Assert.Equal(ProbeMessageKind.Hello, (await ProbeFrameCodec.ReadFrameAsync(stream, atLimit, default)).MessageKind);
    }

    private static TypingEnvironmentSnapshot Snap(FieldRole role = FieldRole.Url, RoleEvidenceKind evidence = RoleEvidenceKind.Structural,
        ProtectionState protection = ProtectionState.Ordinary, Editability editability = Editability.Editable, AssessmentKind kind = AssessmentKind.Assessment) => new()
    {
        Tokens = Tokens(), ObservedAtUtc = T0, IdentityStrength = IdentityStrength.Verified, Role = role, RoleEvidence = evidence,
        Protection = protection, Editability = editability, Assessment = new EnvironmentAssessment { Kind = kind }
    };

    [Theory]
    [InlineData(FieldRole.Url, RoleEvidenceKind.Structural, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.Assessment, TypingTargetRestriction.EnglishOnly, "EnglishOnlyRole:Url")]
    [InlineData(FieldRole.SearchQuery, RoleEvidenceKind.ProviderDeclared, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.Assessment, TypingTargetRestriction.EnglishOnly, "EnglishOnlyRole:SearchQuery")]
    [InlineData(FieldRole.PhoneOrIdentifier, RoleEvidenceKind.ValidatedProfile, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.Assessment, TypingTargetRestriction.EnglishOnly, "EnglishOnlyRole:PhoneOrIdentifier")]
    [InlineData(FieldRole.PurchaseOrPaymentText, RoleEvidenceKind.Structural, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.Assessment, TypingTargetRestriction.EnglishOnly, "EnglishOnlyRole:PurchaseOrPaymentText")]
    [InlineData(FieldRole.Url, RoleEvidenceKind.None, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.Assessment, TypingTargetRestriction.None, "NoRestriction")]
    [InlineData(FieldRole.GeneralText, RoleEvidenceKind.Structural, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.Assessment, TypingTargetRestriction.None, "NoRestriction")]
    [InlineData(FieldRole.Password, RoleEvidenceKind.ProviderDeclared, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.Assessment, TypingTargetRestriction.PassThrough, "PasswordReported")]
    [InlineData(FieldRole.Url, RoleEvidenceKind.Structural, ProtectionState.Protected, Editability.ReadOnly, AssessmentKind.NotEditable, TypingTargetRestriction.PassThrough, "PasswordReported")]
    [InlineData(FieldRole.Url, RoleEvidenceKind.Structural, ProtectionState.Ordinary, Editability.ReadOnly, AssessmentKind.PasswordRestricted, TypingTargetRestriction.PassThrough, "PasswordReported")]
    [InlineData(FieldRole.Url, RoleEvidenceKind.Structural, ProtectionState.Ordinary, Editability.ReadOnly, AssessmentKind.Assessment, TypingTargetRestriction.PassThrough, "ReadOnlyReported")]
    [InlineData(FieldRole.Url, RoleEvidenceKind.Structural, ProtectionState.Ordinary, Editability.Editable, AssessmentKind.NotEditable, TypingTargetRestriction.PassThrough, "ReadOnlyReported")]
    public void Typing_target_decision_follows_protection_then_editability_then_role(FieldRole role, RoleEvidenceKind evidence,
        ProtectionState protection, Editability editability, AssessmentKind kind, TypingTargetRestriction restriction, string reason)
    {
        var decision = TypingTargetPolicy.Decide(Snap(role, evidence, protection, editability, kind), T0, TypingTargetPolicy.DefaultMaxEvidenceAge);

        Assert.Equal(new TypingTargetDecision(restriction, reason), decision);
    }

    [Theory]
    [InlineData(2000, true)]
    [InlineData(2100, false)]
    [InlineData(-2000, true)]
    [InlineData(-2100, false)]
    public void Evidence_older_or_newer_than_the_age_limit_counts_as_absent(int nowOffsetMs, bool used)
    {
        var decision = TypingTargetPolicy.Decide(Snap(), T0.AddMilliseconds(nowOffsetMs), TypingTargetPolicy.DefaultMaxEvidenceAge);

        Assert.Equal(used ? TypingTargetRestriction.EnglishOnly : TypingTargetRestriction.None, decision.Restriction);
        Assert.Equal(!used, decision == TypingTargetDecision.NoEvidence);
    }

    [Fact]
    public void Only_an_invalidation_without_identity_is_ignored()
    {
        var focusChanged = TypingEnvironmentSnapshot.Invalidated(Tokens(), 0, T0, "FocusChanged") with { Protection = ProtectionState.Protected };
        var otherReason = TypingEnvironmentSnapshot.Invalidated(Tokens(), 0, T0, "ProbeTimeout") with { Protection = ProtectionState.Protected };
        TypingTargetDecision Decide(TypingEnvironmentSnapshot? s) => TypingTargetPolicy.Decide(s, T0, TypingTargetPolicy.DefaultMaxEvidenceAge);

        Assert.Same(TypingTargetDecision.NoEvidence, Decide(null));
        Assert.Same(TypingTargetDecision.NoEvidence, Decide(focusChanged));
        Assert.Equal(TypingTargetRestriction.PassThrough, Decide(focusChanged with { IdentityStrength = IdentityStrength.Weak }).Restriction);
        Assert.Equal(TypingTargetRestriction.PassThrough, Decide(otherReason).Restriction);
    }

    private static EnvironmentProfile Profile(string id, FieldRole role, string process = "app.exe", string? automationId = null,
        string? min = null, string? max = null, params string[] exclusions) => new()
    {
        ProfileId = id, ProfileVersion = 1, ProcessExecutableBaseName = process, InferredRole = role,
        ExactOrPatternConstrainedAutomationId = automationId, MinTestedApplicationVersion = min, MaxTestedApplicationVersion = max,
        ExclusionAutomationIds = [.. exclusions]
    };

    private static EnvironmentProfileMatch Validated(FieldRole role) => new() { Profile = Profile("p.validated", role), IsValidated = true };

    public static TheoryData<TypingSurfaceStructuralFacts, FieldRole, RoleEvidenceKind, string?, bool> ClassifierCases => new()
    {
        { new() { Protection = ProtectionState.Protected, IsRemoteOrTerminalSurface = true, ProfileMatch = Validated(FieldRole.Url) }, FieldRole.Password, RoleEvidenceKind.ProviderDeclared, "ProtectionImpliesPassword", true },
        { new() { IsRemoteOrTerminalSurface = true, IsCodeSurface = true, ProfileMatch = Validated(FieldRole.Url) }, FieldRole.Url, RoleEvidenceKind.Structural, "RemoteOrTerminalSurface", true },
        { new() { IsRemoteOrTerminalSurface = true, ProfileMatch = Validated(FieldRole.Url) with { IsValidated = false } }, FieldRole.Terminal, RoleEvidenceKind.Structural, "RemoteOrTerminalSurface", true },
        { new() { IsCodeSurface = true, IsOwnApplicationSurface = true }, FieldRole.Code, RoleEvidenceKind.Structural, "CodeSurface", true },
        { new() { IsOwnApplicationSurface = true, IsExplicitlyExcludedApplication = true, HasEditableEditOrDocumentSurface = true, ProfileMatch = Validated(FieldRole.Url) }, FieldRole.GeneralText, RoleEvidenceKind.Structural, "OwnApplicationSurface", true },
        { new() { IsExplicitlyExcludedApplication = true }, FieldRole.Unknown, RoleEvidenceKind.Structural, "ExplicitlyExcludedApplication", true },
        { new() { ProfileMatch = Validated(FieldRole.SearchQuery), DeclaredSemanticRole = FieldRole.Url }, FieldRole.SearchQuery, RoleEvidenceKind.ValidatedProfile, "p.validated", false },
        { new() { DeclaredSemanticRole = FieldRole.Url, HasEditableEditOrDocumentSurface = true }, FieldRole.Url, RoleEvidenceKind.ProviderDeclared, "DeclaredSemanticMetadata", false },
        { new() { DeclaredSemanticRole = FieldRole.Unknown, HasEditableEditOrDocumentSurface = true, IsPositivelyNonText = true }, FieldRole.GeneralText, RoleEvidenceKind.Structural, "EditableSurfaceNoSpecificRole", false },
        { new() { IsPositivelyNonText = true }, FieldRole.NonText, RoleEvidenceKind.Structural, "PositivelyNonText", false },
        { new(), FieldRole.Unknown, RoleEvidenceKind.None, null, false },
    };

    [Theory]
    [MemberData(nameof(ClassifierCases))]
    public void Field_role_rules_apply_in_priority_order(TypingSurfaceStructuralFacts facts, FieldRole role, RoleEvidenceKind evidence, string? ruleId, bool metadataOnly)
    {
        var result = FieldRoleClassifier.Classify(facts);

        Assert.Equal((role, evidence, ruleId, metadataOnly), (result.Role, result.Evidence, result.RuleId, result.IsMetadataOnlySurface));
    }

    [Fact]
    public void An_unvalidated_profile_is_only_recorded_as_a_candidate()
    {
        var result = FieldRoleClassifier.Classify(new()
        {
            ProfileMatch = Validated(FieldRole.Url) with { IsValidated = false }, DeclaredSemanticRole = FieldRole.SearchQuery,
            DeclaredSemanticRuleId = "aria.search", CandidateHints = ["Edit"]
        });

        Assert.Equal((FieldRole.SearchQuery, "aria.search"), (result.Role, result.RuleId));
        Assert.Equal(["Edit", "UnvalidatedProfile:p.validated"], result.RoleCandidates.ToArray());
    }

    public static TheoryData<EnvironmentAssessmentInputs, AssessmentKind, string, bool> AssessmentCases => new()
    {
        { Healthy, AssessmentKind.Assessment, "ContextHealthy", true },
        { Healthy with { ContextHealth = ContextHealth.Retained, Editability = Editability.Unknown }, AssessmentKind.Assessment, "ContextHealthy", false },
        { Healthy with { DesktopOrSessionUnavailable = true, Protection = ProtectionState.Protected }, AssessmentKind.SuppressedUntrusted, "DesktopOrSessionUnavailable", false },
        { Healthy with { Protection = ProtectionState.Protected, IdentityStrength = IdentityStrength.None }, AssessmentKind.PasswordRestricted, "PasswordReported", false },
        { Healthy with { Protection = ProtectionState.Unknown, IdentityStrength = IdentityStrength.None }, AssessmentKind.SuppressedSensitive, "ProtectionUnknown", false },
        { Healthy with { IdentityStrength = IdentityStrength.Weak, Editability = Editability.ReadOnly }, AssessmentKind.SuppressedUntrusted, "IdentityUnverified", false },
        { Healthy with { Editability = Editability.ReadOnly, IsPositivelyNonText = true }, AssessmentKind.NotEditable, "ReadOnlyReported", false },
        { Healthy with { IsPositivelyNonText = true, IsMetadataOnlySurface = true }, AssessmentKind.NotEditable, "PositivelyNonText", false },
        { Healthy with { IsMetadataOnlySurface = true, Composition = CompositionState.Composing }, AssessmentKind.Observation, "MetadataOnlySurface", false },
        { Healthy with { Composition = CompositionState.Composing, HasLocalReadRoute = false }, AssessmentKind.Observation, "CompositionActive", false },
        { Healthy with { HasLocalReadRoute = false, ContextHealth = ContextHealth.Unstable }, AssessmentKind.Observation, "NoLocalReadRoute", false },
        { Healthy with { ContextHealth = ContextHealth.Stale }, AssessmentKind.Observation, "ContextNotHealthy", false },
        { Healthy with { CaretOrSelectionEvidenceComplete = false }, AssessmentKind.Observation, "ContextNotHealthy", false },
        { Healthy with { SuspectedStaleOrContradictory = true }, AssessmentKind.Observation, "ContextNotHealthy", false },
    };

    [Theory]
    [MemberData(nameof(AssessmentCases))]
    public void Assessment_rules_apply_in_order_and_only_a_healthy_editable_read_permits_content(
        EnvironmentAssessmentInputs inputs, AssessmentKind kind, string reason, bool readsPermitted)
    {
        var result = EnvironmentAssessmentPolicy.Assess(inputs);

        Assert.Equal((kind, readsPermitted), (result.Kind, result.ContentReadsPermitted));
        Assert.Equal([reason], result.ReasonCodes.ToArray());
    }

    [Fact]
    public void All_not_attempted_lists_every_capability_once_in_enum_order()
    {
        var all = CapabilityEvidenceSet.AllNotAttempted();

        Assert.Equal(Enum.GetValues<CapabilityName>(), all.Select(c => c.Name).ToArray());
        Assert.All(all, c => Assert.Equal((ReportedSupport.NotAttempted, ObservationStatus.NotAttempted), (c.ReportedSupport, c.ObservationStatus)));
    }

    [Theory]
    [InlineData("App.EXE", "Search", "search")]
    [InlineData("app.exe", "search", "general")]
    [InlineData("app.exe", null, "general")]
    [InlineData("app.exe", "Pwd", null)]
    [InlineData("other.exe", "Search", null)]
    [InlineData("app.exe", null, "toolbar", "WPF", "Toolbar")]
    [InlineData("app.exe", "Search", "search", "Win32", "Toolbar")]
    [InlineData("app.exe", "Search", "search", "WPF", "Sidebar")]
    public void Profiles_match_in_order_by_process_automation_id_and_exclusions(string process, string? automationId, string? expected,
        string? framework = null, string? ancestor = null)
    {
        var registry = new EnvironmentProfileRegistry([
            Profile("toolbar", FieldRole.Url) with { UiaFrameworkId = "WPF", AncestorConditions = [new() { AutomationIdPattern = "Toolbar" }] },
            Profile("search", FieldRole.SearchQuery, automationId: "Search"),
            Profile("general", FieldRole.GeneralText, exclusions: ["Pwd"])]);

        var match = registry.Match(new EnvironmentProfileMatchQuery
        {
            ProcessExecutableBaseName = process, AutomationId = automationId, UiaFrameworkId = framework,
            AncestorAutomationIds = ancestor is null ? [] : [ancestor]
        });

        Assert.Equal(expected, match?.Profile.ProfileId);
    }

    [Theory]
    [InlineData("12", "13.5", null, false)]
    [InlineData("12", "13.5", "beta", false)]
    [InlineData("12", "13.5", "12", true)]
    [InlineData("12", "13.5", "11.9", false)]
    [InlineData("12", "13.5", "13.5", true)]
    [InlineData("12", "13.5", "13.5.1", false)]
    [InlineData("junk", "", "1.0", true)]
    public void A_match_is_validated_only_inside_the_inclusive_tested_version_range(string min, string max, string? version, bool validated)
    {
        var registry = new EnvironmentProfileRegistry([Profile("p", FieldRole.Url, min: min, max: max)]);

        var match = registry.Match(new EnvironmentProfileMatchQuery { ProcessExecutableBaseName = "app.exe", ApplicationVersion = version });

        Assert.Equal(validated, match!.IsValidated);
    }

    [Fact]
    public void Tokens_match_when_only_the_observed_change_sequence_differs()
    {
        var current = Tokens();

        Assert.True(current.MatchesCurrent(current with { ObservedChangeSequence = 99 }));
        Assert.All(new[]
        {
            current with { ObserverSessionId = Guid.NewGuid() }, current with { HelperGeneration = 9 }, current with { FocusEpoch = 9 },
            current with { SurfaceEpoch = 9 }, current with { RequestId = 9 }
        }, stale => Assert.False(current.MatchesCurrent(stale)));
    }
}
