/*
 * Turns one focused-surface observation, plus optional results from a bounded-context read, a
 * native selection read and a change subscription, into a TypingEnvironmentSnapshot.
 * FromObservation first calls Classify to get text presence and the role classification. It then
 * fills EnvironmentAssessmentInputs from the observation and context outcome, asks
 * EnvironmentAssessmentPolicy for an assessment, and appends reason codes for multiple selections
 * and context-read findings. Capability evidence starts from an all-NotAttempted set, and an entry
 * is overwritten only when matching evidence was passed in. IsEligibleForBoundedContext is a
 * separate gate a caller can check before requesting the context read whose outcome later feeds
 * FromObservation.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Combines focused-element observation with the pure classifier, capabilities, and policy.</summary>
public static class SnapshotBuilder
{
    /// <summary>
    /// A surface counts as text-bearing when it exposes either the Value or the Text pattern. It is
    /// positively non-text only when it exposes neither and its control type is in
    /// NonTextControlTypeIds, so a button exposing ValuePattern still counts as text. The raw flags
    /// are returned alongside the classifier result so FromObservation can reuse them without
    /// recomputing.
    /// </summary>
    public static (FieldRoleClassification Classification, bool HasEditableSurface, bool PositivelyNonText) Classify(FocusedSurfaceObservation observation)
    {
        var hasText = observation.HasValuePattern || observation.HasTextPattern;
        var positivelyNonText = !hasText && NonTextControlTypeIds.Contains(observation.ControlTypeId);
        var facts = new TypingSurfaceStructuralFacts
        {
            Protection = observation.Protection,
            Editability = observation.Editability,
            HasEditableEditOrDocumentSurface = hasText,
            IsPositivelyNonText = positivelyNonText
        };
        return (FieldRoleClassifier.Classify(facts), hasText, positivelyNonText);
    }

    /// <summary>Whether a healthy bounded context should be requested for this surface.</summary>
    public static bool IsEligibleForBoundedContext(FocusedSurfaceObservation observation, FieldRoleClassification classification) =>
        observation.IdentityStrength == IdentityStrength.Verified &&
        observation.Protection == ProtectionState.Ordinary &&
        !classification.IsMetadataOnlySurface &&
        observation.Editability == Editability.Editable;

    /// <summary>
    /// Every optional input defaults to null or Unknown. With only an observation and tokens,
    /// context health comes out Stale and the local read route false. The only capabilities that
    /// move off NotAttempted are those the observation's own pattern flags report.
    /// </summary>
    public static TypingEnvironmentSnapshot FromObservation(
        FocusedSurfaceObservation observation,
        EnvironmentTokens tokens,
        BoundedContextOutcome? contextOutcome = null,
        CompositionState composition = CompositionState.Unknown,
        NativeMetadataReader.NativeSelectionResult? nativeSelection = null,
        ChangeSubscriptionResult? changeSubscription = null,
        ChangeDeliveryCounts? changeDelivery = null)
    {
        var (classification, hasText, positivelyNonText) = Classify(observation);
        // A missing outcome counts as an unhealthy read.
        var contextHealthy = contextOutcome?.ReadSucceeded ?? false;
        // The local read route counts as present when an outcome exists and caret-range and
        // selection were not both Unsupported. A Failed or timed-out status on either one still
        // counts; only Unsupported on both excludes it.
        var geometryHealthy = contextOutcome is not null &&
            (contextOutcome.CaretRangeStatus != ObservationStatus.Unsupported
                || contextOutcome.SelectionStatus != ObservationStatus.Unsupported);

        // ContextHealth precedence: a contract violation gives StructurallyInvalid even when the
        // read succeeded. Otherwise a successful read turns a reported Stale into Retained and
        // passes other values through; a failed or absent read gives Stale. The null-forgiving
        // access is sound because contextHealthy is true only for a non-null outcome. Example:
        // ReadSucceeded true, Health Stale and no violation give Retained.
        var assessmentInputs = new EnvironmentAssessmentInputs
        {
            Protection = observation.Protection,
            DesktopOrSessionUnavailable = false,
            IdentityStrength = observation.IdentityStrength,
            Editability = observation.Editability,
            IsPositivelyNonText = positivelyNonText,
            IsMetadataOnlySurface = classification.IsMetadataOnlySurface,
            Composition = composition,
            HasLocalReadRoute = geometryHealthy,
            ContextHealth = contextOutcome is not null && contextOutcome.ContractViolation
                ? ContextHealth.StructurallyInvalid
                : contextHealthy
                    ? contextOutcome!.Health == ContextHealth.Stale ? ContextHealth.Retained : contextOutcome.Health
                    : ContextHealth.Stale,
            CaretOrSelectionEvidenceComplete = contextHealthy,
            SuspectedStaleOrContradictory = false
        };
        var assessment = EnvironmentAssessmentPolicy.Assess(assessmentInputs);

        // Multiple selections are not inherently ambiguous; expose the evidence as a reason.
        if (contextOutcome is not null && contextOutcome.SelectionRangeCount > 1 &&
            !assessment.ReasonCodes.Contains("MultipleSelections"))
        {
            // The reason list is immutable, so a new list is set through a with-expression. The
            // Contains check in the condition keeps the code from appearing twice if the policy
            // already emitted it.
            assessment = assessment with { ReasonCodes = assessment.ReasonCodes.Add("MultipleSelections") };
        }

        // Runs after the multiple-selections step, so its own duplicate check also sees that code.
        assessment = AppendContextReasons(assessment, observation, contextOutcome);

        // ContextHealth reuses the value computed for the assessment inputs, so the snapshot and
        // its assessment agree. ObservedAtUtc is wall-clock time, while
        // CompletedTimestampHostTicks is a Stopwatch timestamp suited to monotonic age
        // comparisons.
        return new TypingEnvironmentSnapshot
        {
            Tokens = tokens,
            ObservedAtUtc = DateTimeOffset.UtcNow,
            CompletedTimestampHostTicks = Stopwatch.GetTimestamp(),
            IdentityStrength = observation.IdentityStrength,
            SurfaceKind = ClassifySurfaceKind(observation),
            Role = classification.Role,
            RoleEvidence = classification.Evidence,
            RoleRuleId = classification.RuleId,
            RoleCandidates = classification.RoleCandidates,
            Protection = observation.Protection,
            Editability = observation.Editability,
            Composition = composition,
            Capabilities = BuildCapabilities(observation, contextOutcome, nativeSelection, changeSubscription, changeDelivery),
            ContextHealth = assessmentInputs.ContextHealth,
            TextOrderEvidence = TextOrderEvidence.Unknown,
            Assessment = assessment
        };
    }

    /// <summary>
    /// Consulted by Classify only when a surface exposes neither the Value nor the Text pattern;
    /// one entry is written as a raw id rather than a named constant.
    /// </summary>
    private static readonly HashSet<int> NonTextControlTypeIds = [UIA_ControlTypeIds.UIA_ButtonControlTypeId, UIA_ControlTypeIds.UIA_CheckBoxControlTypeId, 50026 /* Group */, UIA_ControlTypeIds.UIA_RadioButtonControlTypeId];

    /// <summary>
    /// Returns the assessment unchanged when no context read was attempted. Otherwise it adds codes
    /// for a contract violation, a read failure, a possible change outside the sampled range, mixed
    /// attributes, and a read-only attribute that conflicts with an Editable observation.
    /// </summary>
    private static EnvironmentAssessment AppendContextReasons(
        EnvironmentAssessment assessment,
        FocusedSurfaceObservation observation,
        BoundedContextOutcome? outcome)
    {
        if (outcome is null)
        {
            return assessment;
        }

        var reasons = assessment.ReasonCodes;
        // The local function captures reasons and reassigns it, so the final list returned in the
        // with-expression includes every addition. Skipping codes already present keeps the list
        // free of duplicates.
        void Add(string reason)
        {
            if (!reasons.Contains(reason))
            {
                reasons = reasons.Add(reason);
            }
        }

        if (outcome.ContractViolation)
        {
            Add("ProviderContractViolation");
        }
        // The failure checks form one chain, so at most one of ProviderTimeout, AccessDenied or
        // ElementGone is added. Any other ReadFailureStatus adds nothing here.
        if (outcome.ReadFailureStatus == ObservationStatus.ProviderTimeout)
        {
            Add("ProviderTimeout");
        }
        else if (outcome.ReadFailureStatus == ObservationStatus.AccessDenied)
        {
            Add("AccessDenied");
        }
        else if (outcome.ReadFailureStatus == ObservationStatus.ElementGone)
        {
            Add("ElementGone");
        }
        if (outcome.ChangeOutsideSampledRangePossible)
        {
            Add("ChangeOutsideSampledRangePossible");
        }
        // Mixed on any one of the three attributes yields a single AttributeMixed code.
        if (outcome.ReadOnlyAttribute.State == RangeAttributeState.Mixed
            || outcome.AlignmentAttribute.State == RangeAttributeState.Mixed
            || outcome.FlowDirectionAttribute.State == RangeAttributeState.Mixed)
        {
            Add("AttributeMixed");
        }
        // GetAttribute maps a boolean true to 1, so a nonzero value means the range reports itself
        // read-only. Only the Value state is checked; a Mixed read-only attribute does not add
        // ConflictingMetadata.
        if (outcome.ReadOnlyAttribute.State == RangeAttributeState.Value && outcome.ReadOnlyAttribute.Value != 0 && observation.Editability == Editability.Editable)
        {
            Add("ConflictingMetadata");
        }

        return assessment with { ReasonCodes = reasons };
    }

    /// <summary>
    /// A null reading, such as one from a null outcome, leaves the baseline entry untouched, and so
    /// does NotAttempted. Value and Mixed are both Reported and Succeeded and differ only in reason
    /// code. Unsupported maps to Unavailable. Any other state, such as Failed, keeps support
    /// NotAttempted but records a Failed status.
    /// </summary>
    private static CapabilityEvidence ApplyAttribute(CapabilityEvidence entry, RangeAttributeReading? reading, string source)
    {
        if (reading is not { State: var state } || state == RangeAttributeState.NotAttempted)
        {
            return entry;
        }

        return state switch
        {
            RangeAttributeState.Value => entry with { ReportedSupport = ReportedSupport.Reported, ObservationStatus = ObservationStatus.Succeeded, EvidenceSource = source, ReasonCode = "AttributeReported" },
            RangeAttributeState.Mixed => entry with { ReportedSupport = ReportedSupport.Reported, ObservationStatus = ObservationStatus.Succeeded, EvidenceSource = source, ReasonCode = "AttributeMixed" },
            RangeAttributeState.Unsupported => entry with { ReportedSupport = ReportedSupport.Unavailable, ObservationStatus = ObservationStatus.Unsupported, EvidenceSource = source, ReasonCode = "AttributeUnsupported" },
            _ => entry with { ReportedSupport = ReportedSupport.NotAttempted, ObservationStatus = ObservationStatus.Failed, EvidenceSource = source, ReasonCode = "AttributeReadFailed" }
        };
    }

    /// <summary>
    /// Only Succeeded and Unsupported are decisive. Timeouts and other failures leave support
    /// NotAttempted rather than claiming the capability is unavailable.
    /// </summary>
    private static ReportedSupport SupportFor(ObservationStatus registration) => registration switch
    {
        ObservationStatus.Unsupported => ReportedSupport.Unavailable,
        ObservationStatus.Succeeded => ReportedSupport.Reported,
        _ => ReportedSupport.NotAttempted
    };

    /// <summary>
    /// Records only that a subscription was registered. The ".registration" suffix separates this
    /// evidence from the delivery entries that share the same base source string. Success reads
    /// "RegistrationOnly" because no event has yet been proven to arrive.
    /// </summary>
    private static CapabilityEvidence ApplyRegistration(CapabilityEvidence entry, ObservationStatus registration, string source) =>
        entry with
        {
            ReportedSupport = SupportFor(registration),
            ObservationStatus = registration,
            EvidenceSource = source + ".registration",
            ReasonCode = registration == ObservationStatus.Succeeded ? "RegistrationOnly" : ProbeFailureMapper.ReasonCodeFor(registration)
        };

    /// <summary>
    /// A failed registration takes its support from SupportFor but marks the observation
    /// NotAttempted, since delivery could not be watched. A successful registration with zero
    /// events keeps support NotAttempted, so silence is not read as lack of support. Example:
    /// Succeeded with 3 delivered gives Reported and "EventsDelivered".
    /// </summary>
    private static CapabilityEvidence ApplyDelivery(CapabilityEvidence entry, ObservationStatus registration, int delivered, string source)
    {
        if (registration != ObservationStatus.Succeeded)
        {
            return entry with { ReportedSupport = SupportFor(registration), ObservationStatus = ObservationStatus.NotAttempted, EvidenceSource = source, ReasonCode = ProbeFailureMapper.ReasonCodeFor(registration) };
        }
        return delivered > 0
            ? entry with { ReportedSupport = ReportedSupport.Reported, ObservationStatus = ObservationStatus.Succeeded, EvidenceSource = source, ReasonCode = "EventsDelivered" }
            : entry with { ReportedSupport = ReportedSupport.NotAttempted, ObservationStatus = ObservationStatus.NotAttempted, EvidenceSource = source, ReasonCode = "NoEventsDelivered" };
    }

    /// <summary>
    /// The first match wins. An exact, case-sensitive "Edit" class name comes first, then any class
    /// name containing RICHEDIT in any case, then the Document control type, then the Edit control
    /// type. Example: a class named "RichEdit20W" gives ClassicRichEdit whatever its control type.
    /// </summary>
    private static SurfaceKind ClassifySurfaceKind(FocusedSurfaceObservation observation)
    {
        if (string.Equals(observation.ClassName, "Edit", StringComparison.Ordinal))
        {
            return SurfaceKind.ClassicEdit;
        }
        if (observation.ClassName.Contains("RICHEDIT", StringComparison.OrdinalIgnoreCase))
        {
            return SurfaceKind.ClassicRichEdit;
        }
        if (observation.ControlTypeId == UIA_ControlTypeIds.UIA_DocumentControlTypeId)
        {
            return SurfaceKind.ModernWebOrChromiumApproximateDocument;
        }
        if (observation.ControlTypeId == UIA_ControlTypeIds.UIA_EditControlTypeId)
        {
            return SurfaceKind.UiaElementOnly;
        }
        return SurfaceKind.Unknown;
    }

    /// <summary>
    /// Walks every entry of the baseline set and replaces entries by capability name through the
    /// builder's indexer. Names without a case below keep their NotAttempted baseline.
    /// </summary>
    private static ImmutableArray<CapabilityEvidence> BuildCapabilities(
        FocusedSurfaceObservation observation,
        BoundedContextOutcome? contextOutcome,
        NativeMetadataReader.NativeSelectionResult? nativeSelection,
        ChangeSubscriptionResult? changeSubscription,
        ChangeDeliveryCounts? changeDelivery)
    {
        var builder = CapabilityEvidenceSet.AllNotAttempted().ToBuilder();
        for (var i = 0; i < builder.Count; i++)
        {
            var current = builder[i];
            switch (current.Name)
            {
                case CapabilityName.TextPattern:
                    // The status prefers success, then a read failure other than NotAttempted,
                    // then the caret-range status. Example: a failed read with ReadFailureStatus
                    // NotAttempted and CaretRangeStatus Unsupported records Unsupported. A
                    // contract violation overrides the mapped reason code.
                    if (contextOutcome is not null)
                    {
                        builder[i] = current with
                        {
                            ReportedSupport = observation.HasTextPattern ? ReportedSupport.Reported : ReportedSupport.NotAttempted,
                            ObservationStatus = contextOutcome.ReadSucceeded ? ObservationStatus.Succeeded : contextOutcome.ReadFailureStatus != ObservationStatus.NotAttempted ? contextOutcome.ReadFailureStatus : contextOutcome.CaretRangeStatus,
                            ReasonCode = contextOutcome.ContractViolation ? "ProviderContractViolation" : ProbeFailureMapper.ReasonCodeFor(contextOutcome.ReadFailureStatus),
                            EvidenceSource = "TextPattern2"
                        };
                    }
                    else if (observation.HasTextPattern || observation.HasValuePattern)
                    {
                        // Without a context read, only pattern presence is recorded, and the
                        // status stays NotAttempted. ValuePattern alone still fills this entry,
                        // with the evidence source naming it.
                        builder[i] = current with { ReportedSupport = ReportedSupport.Reported, EvidenceSource = observation.HasTextPattern ? "TextPattern" : "ValuePattern" };
                    }
                    break;
                case CapabilityName.CaretRangePattern:
                    if (contextOutcome is not null)
                    {
                        // With an outcome but no text pattern, support is Unavailable here,
                        // whereas the TextPattern entry uses NotAttempted for the same case.
                        builder[i] = current with { ReportedSupport = observation.HasTextPattern ? ReportedSupport.Reported : ReportedSupport.Unavailable, ObservationStatus = contextOutcome.CaretRangeStatus, EvidenceSource = "TextPattern2.GetCaretRange" };
                    }
                    break;
                case CapabilityName.SelectionPattern:
                    if (contextOutcome is not null)
                    {
                        builder[i] = current with { ReportedSupport = observation.HasTextPattern ? ReportedSupport.Reported : ReportedSupport.Unavailable, ObservationStatus = contextOutcome.SelectionStatus, EvidenceSource = "TextPattern.GetSelection" };
                    }
                    break;
                case CapabilityName.NativeSelection:
                    if (nativeSelection is not null)
                    {
                        // Any native selection result marks the capability Reported; whether the
                        // read worked is carried only in the status.
                        builder[i] = current with { ReportedSupport = ReportedSupport.Reported, ObservationStatus = nativeSelection.Value.Status, EvidenceSource = "EM_GETSEL" };
                    }
                    break;
                case CapabilityName.TextFlowDirections:
                    // The read-only attribute has no capability entry in this switch; it feeds
                    // only the reason codes in AppendContextReasons.
                    builder[i] = ApplyAttribute(current, contextOutcome?.FlowDirectionAttribute, "TextFlowDirections");
                    break;
                case CapabilityName.HorizontalTextAlignment:
                    builder[i] = ApplyAttribute(current, contextOutcome?.AlignmentAttribute, "HorizontalTextAlignment");
                    break;
                case CapabilityName.TextChangedEvent:
                    if (changeSubscription is not null)
                    {
                        builder[i] = ApplyRegistration(current, changeSubscription.Value.TextChanges, "UIA.TextChangedEvent");
                    }
                    break;
                case CapabilityName.TextSelectionChangedEvent:
                    if (changeSubscription is not null)
                    {
                        builder[i] = ApplyRegistration(current, changeSubscription.Value.SelectionChanges, "UIA.TextSelectionChangedEvent");
                    }
                    break;
                case CapabilityName.TextChangedEventDelivery:
                    if (changeSubscription is not null)
                    {
                        // A missing delivery count is treated as zero, so a successful
                        // registration without counts reports NoEventsDelivered.
                        builder[i] = ApplyDelivery(current, changeSubscription.Value.TextChanges, changeDelivery?.TextEvents ?? 0, "UIA.TextChangedEvent");
                    }
                    break;
                case CapabilityName.TextSelectionChangedEventDelivery:
                    if (changeSubscription is not null)
                    {
                        builder[i] = ApplyDelivery(current, changeSubscription.Value.SelectionChanges, changeDelivery?.SelectionEvents ?? 0, "UIA.TextSelectionChangedEvent");
                    }
                    break;
                case CapabilityName.TextEditPattern:
                    // Only the observation flag is used; the status keeps its NotAttempted
                    // baseline.
                    if (observation.HasTextEditPattern)
                    {
                        builder[i] = current with { ReportedSupport = ReportedSupport.Reported, EvidenceSource = "TextEditPattern" };
                    }
                    break;
            }
        }
        return builder.ToImmutable();
    }
}
