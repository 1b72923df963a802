using System.Collections.Immutable;

namespace SmartInput.Core.Environments;

/// <summary>The role a focused field plays; the probe and the profiles report it.</summary>
public enum FieldRole
{
    Unknown,
    GeneralText,
    Password,
    Terminal,
    Code,
    NonText,
    Url,
    SearchQuery,
    PhoneOrIdentifier,
    PurchaseOrPaymentText
}

/// <summary>What backs a <see cref="FieldRole"/>; None means no evidence at all.</summary>
public enum RoleEvidenceKind
{
    None,
    Structural,
    ProviderDeclared,
    ValidatedProfile
}

public enum ProtectionState
{
    Unknown,
    Ordinary,
    Protected
}

public enum Editability
{
    Unknown,
    ReadOnly,
    Editable
}

/// <summary>How surely the focused surface is known to be the one in the foreground.</summary>
public enum IdentityStrength
{
    None,
    Unavailable,
    Weak,
    Verified
}

public enum SurfaceKind
{
    Unknown,
    ClassicEdit,
    ClassicRichEdit,
    ModernWebOrChromiumApproximateDocument,
    UiaElementOnly
}

public enum CompositionState
{
    Unknown,
    NotComposing,
    Composing
}

public enum ContextHealth
{
    Unknown,
    NotRead,
    Stable,
    Unstable,
    Retained,
    Stale,
    StructurallyInvalid,
    Unverified
}

public enum TextOrderEvidence
{
    Unknown
}

/// <summary>
/// Observation: metadata only, no content was assessed. Assessment: the bounded context was read
/// and judged. The others say why content stays unread.
/// </summary>
public enum AssessmentKind
{
    Unknown,
    Observation,
    Assessment,
    NotEditable,
    PasswordRestricted,
    SuppressedSensitive,
    SuppressedUntrusted,
    Unverified
}

public enum TypingTargetRestriction
{
    None,
    PassThrough,
    EnglishOnly
}

/// <summary>NotAttempted is the zero value: an unset status means nothing was tried.</summary>
public enum ObservationStatus
{
    NotAttempted,
    Succeeded,
    Unsupported,
    Unavailable,
    Failed,
    ProviderTimeout,
    AccessDenied,
    ElementGone,
    ProviderContractViolation,
    SurfaceUnresolved,
    ProcessUnavailable,
    Invalid,
    Abstained
}

public enum ReportedSupport
{
    NotAttempted,
    Reported,
    Unavailable
}

public enum CapabilityName
{
    TextPattern,
    TextEditPattern,
    CaretRangePattern,
    SelectionPattern,
    NativeSelection,
    TextFlowDirections,
    HorizontalTextAlignment,
    TextChangedEvent,
    TextSelectionChangedEvent,
    TextChangedEventDelivery,
    TextSelectionChangedEventDelivery
}

public sealed record CapabilityEvidence
{
    public required CapabilityName Name { get; init; }
    public ReportedSupport ReportedSupport { get; init; }
    public ObservationStatus ObservationStatus { get; init; }
    public string? EvidenceSource { get; init; }
    public string? ReasonCode { get; init; }
}

public static class CapabilityEvidenceSet
{
    public static ImmutableArray<CapabilityEvidence> Empty { get; } = ImmutableArray<CapabilityEvidence>.Empty;

    /// <summary>One NotAttempted entry per capability, in the enum's order.</summary>
    public static ImmutableArray<CapabilityEvidence> AllNotAttempted() =>
        Enum.GetValues<CapabilityName>().Select(name => new CapabilityEvidence { Name = name }).ToImmutableArray();
}

public sealed record EnvironmentAssessment
{
    public required AssessmentKind Kind { get; init; }
    public bool ContentReadsPermitted { get; init; }
    public ImmutableArray<string> ReasonCodes { get; init; } = ImmutableArray<string>.Empty;
}

public sealed record EnvironmentAssessmentInputs
{
    public ProtectionState Protection { get; init; }
    public bool DesktopOrSessionUnavailable { get; init; }
    public IdentityStrength IdentityStrength { get; init; }
    public Editability Editability { get; init; }
    public bool IsPositivelyNonText { get; init; }
    public bool IsMetadataOnlySurface { get; init; }
    public CompositionState Composition { get; init; }
    public bool HasLocalReadRoute { get; init; }
    public ContextHealth ContextHealth { get; init; }
    public bool CaretOrSelectionEvidenceComplete { get; init; }
    public bool SuspectedStaleOrContradictory { get; init; }
}

/// <summary>
/// Decides whether the focused field's content may be read. Rules run in order and the first
/// that applies gives the kind: an unreachable desktop or an unverified surface is untrusted, a
/// protected field is password-restricted and one whose protection is unknown is sensitive; a
/// read-only or non-text field is not editable; a metadata-only surface, an active composition or
/// a missing or unhealthy read leaves only an observation. Only a healthy read of an ordinary,
/// editable, verified field permits content reads.
/// </summary>
public static class EnvironmentAssessmentPolicy
{
    public static EnvironmentAssessment Assess(EnvironmentAssessmentInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        if (inputs.DesktopOrSessionUnavailable)
            return Denied(AssessmentKind.SuppressedUntrusted, "DesktopOrSessionUnavailable");
        if (inputs.Protection == ProtectionState.Protected)
            return Denied(AssessmentKind.PasswordRestricted, "PasswordReported");
        if (inputs.Protection != ProtectionState.Ordinary)
            return Denied(AssessmentKind.SuppressedSensitive, "ProtectionUnknown");
        if (inputs.IdentityStrength != IdentityStrength.Verified)
            return Denied(AssessmentKind.SuppressedUntrusted, "IdentityUnverified");
        if (inputs.Editability == Editability.ReadOnly)
            return Denied(AssessmentKind.NotEditable, "ReadOnlyReported");
        if (inputs.IsPositivelyNonText)
            return Denied(AssessmentKind.NotEditable, "PositivelyNonText");
        if (inputs.IsMetadataOnlySurface)
            return Denied(AssessmentKind.Observation, "MetadataOnlySurface");
        if (inputs.Composition == CompositionState.Composing)
            return Denied(AssessmentKind.Observation, "CompositionActive");
        if (!inputs.HasLocalReadRoute)
            return Denied(AssessmentKind.Observation, "NoLocalReadRoute");
        if (inputs.ContextHealth is not (ContextHealth.Stable or ContextHealth.Retained)
            || !inputs.CaretOrSelectionEvidenceComplete
            || inputs.SuspectedStaleOrContradictory)
            return Denied(AssessmentKind.Observation, "ContextNotHealthy");
        return new EnvironmentAssessment
        {
            Kind = AssessmentKind.Assessment,
            ContentReadsPermitted = inputs.Editability == Editability.Editable,
            ReasonCodes = ["ContextHealthy"]
        };
    }

    private static EnvironmentAssessment Denied(AssessmentKind kind, string reason) =>
        new() { Kind = kind, ContentReadsPermitted = false, ReasonCodes = [reason] };
}
