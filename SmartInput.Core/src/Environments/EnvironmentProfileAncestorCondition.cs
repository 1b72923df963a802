/*
 * Groups three optional pattern strings, each null when unset, compared by value as a record.
 */
namespace SmartInput.Core.Environments;

public sealed record EnvironmentProfileAncestorCondition
{
    public string? AutomationIdPattern { get; init; }
    public string? ControlTypePattern { get; init; }
    public string? ClassNamePattern { get; init; }
}
