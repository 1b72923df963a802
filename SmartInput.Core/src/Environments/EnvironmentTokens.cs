/*
 * Bundles the session id and counters that identify one observed state; MatchesCurrent compares
 * two bundles field by field.
 */
namespace SmartInput.Core.Environments;

public sealed record EnvironmentTokens
{
    public required Guid ObserverSessionId { get; init; }
    public required int HelperGeneration { get; init; }
    public required int FocusEpoch { get; init; }
    public required int SurfaceEpoch { get; init; }
    public required int ObservedChangeSequence { get; init; }
    public required int RequestId { get; init; }

    public bool MatchesCurrent(EnvironmentTokens candidate)
    {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        // ObservedChangeSequence is not compared, so tokens differing only there still match; a
        // null candidate throws rather than returning false.
        return ObserverSessionId == candidate.ObserverSessionId
            && HelperGeneration == candidate.HelperGeneration
            && FocusEpoch == candidate.FocusEpoch
            && SurfaceEpoch == candidate.SurfaceEpoch
            && RequestId == candidate.RequestId;
    }
}
