using System.Collections.Immutable;

namespace SmartInput.Core.Environments;

/// <summary>
/// One known input-field profile. A profile with no automation id matches any field of its process
/// that meets its framework and ancestor conditions, except the listed exclusions.
/// </summary>
public sealed record EnvironmentProfile
{
    public required string ProfileId { get; init; }
    public required int ProfileVersion { get; init; }
    public required string ProcessExecutableBaseName { get; init; }
    public string? MinTestedApplicationVersion { get; init; }
    public string? MaxTestedApplicationVersion { get; init; }
    public string? UiaFrameworkId { get; init; }
    public string? ExactOrPatternConstrainedAutomationId { get; init; }
    public ImmutableArray<EnvironmentProfileAncestorCondition> AncestorConditions { get; init; } = ImmutableArray<EnvironmentProfileAncestorCondition>.Empty;
    public ImmutableArray<string> ExclusionAutomationIds { get; init; } = ImmutableArray<string>.Empty;
    /// <summary>
    /// This role is reported for any field the profile matches.
    /// </summary>
    public required FieldRole InferredRole { get; init; }
    public ImmutableArray<string> FixtureReferences { get; init; } = ImmutableArray<string>.Empty;
}
