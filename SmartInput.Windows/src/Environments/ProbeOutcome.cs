using System.Diagnostics.CodeAnalysis;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.Windows.Environments;

/// <summary>
/// Internal probe outcome. Advisory; does not perform edits or promote trust directly.
/// </summary>
public sealed record ProbeOutcome
{
    public required ProbeOutcomeStatus Status { get; init; }
    public ProbeResultPayload? Result { get; init; }

    /// <summary>
    /// Stable advisory code. Required, non-empty for non-Succeeded outcomes.
    /// </summary>
    public string ReasonCode { get; init; } = string.Empty;

    /// <summary>
    /// The factories do not check their argument, so an empty reasonCode passed here yields an
    /// outcome that breaks the non-empty rule.
    /// </summary>
    public static ProbeOutcome Unavailable(string reasonCode) =>
        new() { Status = ProbeOutcomeStatus.Unavailable, ReasonCode = reasonCode };

    /// <summary>
    /// The only factory with a fixed code; it takes no argument.
    /// </summary>
    public static ProbeOutcome Superseded() =>
        new() { Status = ProbeOutcomeStatus.Superseded, ReasonCode = "Superseded" };

    public static ProbeOutcome TimedOut(string reasonCode) =>
        new() { Status = ProbeOutcomeStatus.TimedOut, ReasonCode = reasonCode };

    public static ProbeOutcome Failed(string reasonCode) =>
        new() { Status = ProbeOutcomeStatus.Failed, ReasonCode = reasonCode };

    /// <summary>
    /// Only this factory sets Result, and it leaves ReasonCode empty, so a success is told apart by
    /// Status, not by a reason code.
    /// </summary>
    public static ProbeOutcome Succeeded(ProbeResultPayload result) =>
        new() { Status = ProbeOutcomeStatus.Succeeded, Result = result };

}

/// <summary>
/// How one probe request ended; only Succeeded carries a result.
/// </summary>
public enum ProbeOutcomeStatus
{
    Succeeded,
    Superseded,
    TimedOut,
    Failed,
    Unavailable
}

/// <summary>
/// Reason codes the host gives failed outcomes. Each equals its name, because snapshot reasons
/// and <c>TypingTargetPolicy</c> match them as text.
/// </summary>
public static class EnvironmentFailureKind
{
    public const string ObserverUnavailable = nameof(ObserverUnavailable);
    public const string ProviderTimeout = nameof(ProviderTimeout);
    public const string ElementGone = nameof(ElementGone);
}
