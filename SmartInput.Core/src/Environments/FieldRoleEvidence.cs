using System.Collections.Immutable;

namespace SmartInput.Core.Environments;

public sealed record TypingSurfaceStructuralFacts
{
    public ProtectionState Protection { get; init; }
    public Editability Editability { get; init; }
    public bool IsRemoteOrTerminalSurface { get; init; }
    public bool IsCodeSurface { get; init; }
    public bool IsOwnApplicationSurface { get; init; }
    public bool IsExplicitlyExcludedApplication { get; init; }
    public EnvironmentProfileMatch? ProfileMatch { get; init; }
    public FieldRole? DeclaredSemanticRole { get; init; }
    public string? DeclaredSemanticRuleId { get; init; }
    public bool HasEditableEditOrDocumentSurface { get; init; }
    public bool IsPositivelyNonText { get; init; }
    public ImmutableArray<string> CandidateHints { get; init; } = [];
}

public sealed record FieldRoleClassification
{
    public required FieldRole Role { get; init; }
    public required RoleEvidenceKind Evidence { get; init; }
    public string? RuleId { get; init; }
    public ImmutableArray<string> RoleCandidates { get; init; } = [];
    public bool IsMetadataOnlySurface { get; init; }
}

public static class FieldRoleClassifier
{
    /// <summary>
    /// Rules are checked in a fixed priority order and the first match wins, so reordering the
    /// checks changes which role a field gets.
    /// </summary>
    public static FieldRoleClassification Classify(TypingSurfaceStructuralFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var candidates = facts.CandidateHints;
        // A protected field is always a password, even when a validated profile says otherwise.
        if (facts.Protection == ProtectionState.Protected)
        {
            return Result(FieldRole.Password, RoleEvidenceKind.ProviderDeclared, "ProtectionImpliesPassword", candidates, true);
        }

        if (facts.IsRemoteOrTerminalSurface)
        {
            // A validated profile may refine the role of a remote or terminal surface, but an
            // unvalidated one is ignored and the role falls back to Terminal.
            return Result(facts.ProfileMatch is { IsValidated: true } match ? match.Profile.InferredRole : FieldRole.Terminal, RoleEvidenceKind.Structural, "RemoteOrTerminalSurface", candidates, true);
        }

        if (facts.IsCodeSurface) return Result(FieldRole.Code, RoleEvidenceKind.Structural, "CodeSurface", candidates, true);

        // When both flags are set, the rule id reports OwnApplicationSurface.
        if (facts.IsOwnApplicationSurface || facts.IsExplicitlyExcludedApplication)
        {
            var ruleId = facts.IsOwnApplicationSurface ? "OwnApplicationSurface" : "ExplicitlyExcludedApplication";
            return Result(facts.HasEditableEditOrDocumentSurface ? FieldRole.GeneralText : FieldRole.Unknown, RoleEvidenceKind.Structural, ruleId, candidates, true);
        }

        if (facts.ProfileMatch is { IsValidated: true } validated) return Result(validated.Profile.InferredRole, RoleEvidenceKind.ValidatedProfile, validated.Profile.ProfileId, candidates);
        // An unvalidated profile never decides the role; it is only recorded as a candidate, with
        // its id after "UnvalidatedProfile:".
        if (facts.ProfileMatch is { IsValidated: false } unvalidated) candidates = candidates.Add("UnvalidatedProfile:" + unvalidated.Profile.ProfileId);

        // A declared role of Unknown counts as no declaration, so structural rules below still
        // apply.
        if (facts.DeclaredSemanticRole is { } declared && declared is not FieldRole.Unknown) return Result(declared, RoleEvidenceKind.ProviderDeclared, facts.DeclaredSemanticRuleId ?? "DeclaredSemanticMetadata", candidates);
        if (facts.HasEditableEditOrDocumentSurface) return Result(FieldRole.GeneralText, RoleEvidenceKind.Structural, "EditableSurfaceNoSpecificRole", candidates);
        if (facts.IsPositivelyNonText) return Result(FieldRole.NonText, RoleEvidenceKind.Structural, "PositivelyNonText", candidates);
        // Falls through to Unknown with no rule id when no evidence applies.
        return Result(FieldRole.Unknown, RoleEvidenceKind.None, null, candidates);
    }

    private static FieldRoleClassification Result(FieldRole role, RoleEvidenceKind evidence, string? ruleId, ImmutableArray<string> candidates, bool isMetadataOnly = false)
        => new() { Role = role, Evidence = evidence, RuleId = ruleId, RoleCandidates = candidates, IsMetadataOnlySurface = isMetadataOnly };

    /// <summary>
    /// Validated profile ids are not in this set, because they are used as rule ids as they stand.
    /// </summary>
    public static IReadOnlySet<string> BuiltInRuleIds { get; } = new HashSet<string>(StringComparer.Ordinal)
    { "ProtectionImpliesPassword", "RemoteOrTerminalSurface", "CodeSurface", "DeclaredSemanticMetadata", "EditableSurfaceNoSpecificRole", "PositivelyNonText", "OwnApplicationSurface", "ExplicitlyExcludedApplication" };
}
