/*
 * Immutable result of one bounded context read, holding the caret and selection statuses, whether
 * text was read, the change-tracker verdict and three range attribute readings.
 */
namespace SmartInput.EnvironmentProbe;

using SmartInput.Core.Environments;

public sealed record BoundedContextOutcome
{
    public required ObservationStatus CaretRangeStatus { get; init; }

    public required ObservationStatus SelectionStatus { get; init; }

    public bool CaretActive { get; init; }

    public int SelectionRangeCount { get; init; }

    public bool ReadSucceeded { get; init; }

    public ObservationStatus ReadFailureStatus { get; init; }

    public ContextHealth Health { get; init; }

    /// <summary>
    /// True only when the read text matched a comparable earlier sample but a change event was
    /// noted in between.
    /// </summary>
    public bool ChangeOutsideSampledRangePossible { get; init; }

    public bool ContractViolation { get; init; }

    public bool RangeLeftElement { get; init; }

    public int ReturnedUtf16Length { get; init; }

    public RangeAttributeReading ReadOnlyAttribute { get; init; }

    public RangeAttributeReading AlignmentAttribute { get; init; }

    public RangeAttributeReading FlowDirectionAttribute { get; init; }
}
