/*
 * Describes one input field to be compared with EnvironmentProfile entries, and the result that
 * pairs a matched profile with a validation flag.
 */
using System.Collections.Immutable;

namespace SmartInput.Core.Environments;

public sealed record EnvironmentProfileMatchQuery
{
    public required string ProcessExecutableBaseName { get; init; }
    public string? ApplicationVersion { get; init; }
    public string? UiaFrameworkId { get; init; }
    public string? AutomationId { get; init; }
    /// <summary>
    /// Starts as an empty array rather than a default ImmutableArray, so it is safe to enumerate.
    /// </summary>
    public ImmutableArray<string> AncestorAutomationIds { get; init; } = ImmutableArray<string>.Empty;
}

public sealed record EnvironmentProfileMatch
{
    public required EnvironmentProfile Profile { get; init; }
    public required bool IsValidated { get; init; }
}
