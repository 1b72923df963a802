/*
 * Immutable record of a probe's duration and its timeout, helper-restart and dropped-request
 * counts.
 */
using System.Collections.Immutable;

namespace SmartInput.Core.Environments;

public sealed record EnvironmentProbeTiming
{
    public TimeSpan ProbeDuration { get; init; }
    public int TimeoutCount { get; init; }
    public int HelperRestartCount { get; init; }
    /// <summary>
    /// Dropped and coalesced requests are summed into one count.
    /// </summary>
    public int DroppedOrCoalescedRequestCount { get; init; }
}
