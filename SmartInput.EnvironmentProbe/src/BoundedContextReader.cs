/*
 * Reads a capped stretch of text around the caret of a focused element, reporting provider
 * failures as statuses rather than throwing. TryRead opens a text source and prefers an active
 * caret range, otherwise falling back to a single selection range. Each path widens its range by
 * at most the configured counts, checks that it stays inside the element and reads three
 * attributes. It then hands the range to ReadAndJudge for the capped text read and the optional
 * ContextChangeTracker verdict. Exceptions are mapped by ProbeFailureMapper, and out-of-bound
 * provider results become contract violations.
 */
namespace SmartInput.EnvironmentProbe;

using Interop.UIAutomationClient;
using SmartInput.Core.Environments;

public static class BoundedContextReader
{
    /// <summary>
    /// Creates its own automation object, wraps the element and releases that object with
    /// FinalReleaseComObject once the read returns or throws, so nothing built from it may outlive
    /// this call. No tracker is passed, so a successful read here reports Stable health with no
    /// change flag.
    /// </summary>
    public static BoundedContextOutcome TryRead(IUIAutomationElement focusedElement, EnvironmentObservationOptions options)
    {
        ArgumentNullException.ThrowIfNull(focusedElement);

        IUIAutomation automation = new CUIAutomation8Class();
        try
        {
            return TryRead(new UiaProbeElement(focusedElement, automation), options);
        }
        finally
        {
            _ = System.Runtime.InteropServices.Marshal.FinalReleaseComObject(automation);
        }
    }

    public static BoundedContextOutcome TryRead(
        IProbeElement focusedElement,
        EnvironmentObservationOptions options,
        ContextChangeTracker? tracker = null,
        string identityKey = "")
    {
        ArgumentNullException.ThrowIfNull(focusedElement);
        ArgumentNullException.ThrowIfNull(options);

        IProbeTextSource? source;
        // A failure while opening the source puts the same mapped status into the caret, selection
        // and failure fields. A null source yields Unsupported for both paths.
        try
        {
            source = focusedElement.OpenTextSource();
        }
        catch (Exception exception)
        {
            return FailedWith(ProbeFailureMapper.Map(exception));
        }

        if (source is null)
        {
            return Unsupported();
        }

        // Only a caret range that exists and is active leads to the caret path. A null or inactive
        // caret range goes to the selection path with caretRangeAttempted true, which records the
        // caret status as Failed.
        if (source.SupportsCaretRange)
        {
            IProbeTextRange? caretRange;
            bool active;
            try
            {
                caretRange = source.GetCaretRange(out active);
            }
            catch (Exception exception)
            {
                return FailedWith(ProbeFailureMapper.Map(exception));
            }

            if (caretRange is not null && active)
            {
                return ReadBoundedRangeAroundCaret(focusedElement, caretRange, options, tracker, identityKey);
            }

            return ReadSelectionFallback(focusedElement, source, options, caretRangeAttempted: true, tracker, identityKey);
        }

        return ReadSelectionFallback(focusedElement, source, options, caretRangeAttempted: false, tracker, identityKey);
    }

    private static BoundedContextOutcome ReadBoundedRangeAroundCaret(
        IProbeElement focusedElement,
        IProbeTextRange caretRange,
        EnvironmentObservationOptions options,
        ContextChangeTracker? tracker,
        string identityKey)
    {
        try
        {
            // Moves act on the Clone result, and each Move returns how far the endpoint actually
            // went. A magnitude above the request breaks the provider contract: with
            // MaxCharacterUnitsBeforeCaret 100, a reported -120 gives a violation before any text
            // is read. A range that leaves the focused element is also a violation, with
            // RangeLeftElement set.
            IProbeTextRange working = caretRange.Clone();
            int movedBefore = working.MoveStartByCharacters(-options.MaxCharacterUnitsBeforeCaret);
            int movedAfter = working.MoveEndByCharacters(+options.MaxCharacterUnitsAfterCaret);

            if (Math.Abs(movedBefore) > options.MaxCharacterUnitsBeforeCaret ||
                Math.Abs(movedAfter) > options.MaxCharacterUnitsAfterCaret)
            {
                return Violation(caretActive: true, caretRangeAttempted: true);
            }

            if (!working.IsEnclosedBy(focusedElement))
            {
                return Violation(caretActive: true, caretRangeAttempted: true) with { RangeLeftElement = true };
            }

            // ReadAttribute turns any failure into a Failed reading with value 0, so one bad
            // attribute does not stop the text read.
            RangeAttributeReading readOnlyAttribute = ReadAttribute(working, RangeAttributeKind.IsReadOnly);
            RangeAttributeReading alignmentAttribute = ReadAttribute(working, RangeAttributeKind.HorizontalAlignment);
            RangeAttributeReading flowDirection = ReadAttribute(working, RangeAttributeKind.FlowDirection);

            // Violations raised inside ReadAndJudge report CaretActive false, which this override
            // replaces because this path runs only with an active caret.
            BoundedContextOutcome inner = ReadAndJudge(working, options, tracker, identityKey);
            return inner with
            {
                CaretActive = true,
                SelectionStatus = ObservationStatus.NotAttempted,
                ReadOnlyAttribute = readOnlyAttribute,
                AlignmentAttribute = alignmentAttribute,
                FlowDirectionAttribute = flowDirection,
            };
        }
        catch (Exception exception)
        {
            ObservationStatus status = ProbeFailureMapper.Map(exception);
            return new BoundedContextOutcome
            {
                CaretRangeStatus = status,
                SelectionStatus = ObservationStatus.NotAttempted,
                CaretActive = true,
                ReadSucceeded = false,
                ReadFailureStatus = status,
            };
        }
    }

    /// <summary>
    /// Handles elements without an active caret range by reading the selection. A null or empty
    /// selection gives SelectionStatus Unsupported. Two or more ranges give SelectionStatus
    /// Succeeded with the count but no text read. Exactly one range is read.
    /// </summary>
    private static BoundedContextOutcome ReadSelectionFallback(
        IProbeElement focusedElement,
        IProbeTextSource source,
        EnvironmentObservationOptions options,
        bool caretRangeAttempted,
        ContextChangeTracker? tracker,
        string identityKey)
    {
        // Failed means a caret range was requested but came back null or inactive, and
        // NotAttempted means the source offered no caret range.
        ObservationStatus caretRangeStatus = caretRangeAttempted ? ObservationStatus.Failed : ObservationStatus.NotAttempted;

        IReadOnlyList<IProbeTextRange>? selection;
        int rangeCount;
        try
        {
            selection = source.GetSelection();
        }
        catch (Exception exception)
        {
            ObservationStatus status = ProbeFailureMapper.Map(exception);
            return new BoundedContextOutcome
            {
                CaretRangeStatus = caretRangeStatus,
                SelectionStatus = status,
                ReadSucceeded = false,
                ReadFailureStatus = status,
            };
        }

        rangeCount = selection?.Count ?? 0;
        if (rangeCount == 0)
        {
            return new BoundedContextOutcome
            {
                CaretRangeStatus = caretRangeStatus,
                SelectionStatus = ObservationStatus.Unsupported,
                SelectionRangeCount = 0,
                ReadSucceeded = false,
            };
        }

        if (rangeCount > 1)
        {
            return new BoundedContextOutcome
            {
                CaretRangeStatus = caretRangeStatus,
                SelectionStatus = ObservationStatus.Succeeded,
                SelectionRangeCount = rangeCount,
                ReadSucceeded = false,
            };
        }

        try
        {
            IProbeTextRange working = selection![0].Clone();
            // A one-unit read separates a collapsed selection from one that holds text. Only an
            // empty string is widened and checked for enclosure like a caret. A non-empty or null
            // sample leaves the range as the selection gave it.
            string? sampleText = working.GetText(1);

            if (sampleText is not null && sampleText.Length == 0)
            {
                int movedBefore = working.MoveStartByCharacters(-options.MaxCharacterUnitsBeforeCaret);
                int movedAfter = working.MoveEndByCharacters(+options.MaxCharacterUnitsAfterCaret);

                if (Math.Abs(movedBefore) > options.MaxCharacterUnitsBeforeCaret ||
                    Math.Abs(movedAfter) > options.MaxCharacterUnitsAfterCaret)
                {
                    return Violation(caretActive: false, caretRangeAttempted) with { SelectionRangeCount = 1 };
                }

                if (!working.IsEnclosedBy(focusedElement))
                {
                    return Violation(caretActive: false, caretRangeAttempted) with
                    {
                        SelectionRangeCount = 1,
                        RangeLeftElement = true,
                    };
                }
            }

            RangeAttributeReading readOnlyAttribute = ReadAttribute(working, RangeAttributeKind.IsReadOnly);
            RangeAttributeReading alignmentAttribute = ReadAttribute(working, RangeAttributeKind.HorizontalAlignment);
            RangeAttributeReading flowDirection = ReadAttribute(working, RangeAttributeKind.FlowDirection);

            BoundedContextOutcome inner = ReadAndJudge(working, options, tracker, identityKey);
            // The caret status from ReadAndJudge is replaced by this path's own. The read result
            // moves into SelectionStatus: Succeeded on success, otherwise the inner failure
            // status, with Failed used when that status is NotAttempted.
            return inner with
            {
                CaretRangeStatus = caretRangeStatus,
                SelectionStatus = inner.ReadSucceeded
                    ? ObservationStatus.Succeeded
                    : (inner.ReadFailureStatus != ObservationStatus.NotAttempted ? inner.ReadFailureStatus : ObservationStatus.Failed),
                SelectionRangeCount = 1,
                ReadOnlyAttribute = readOnlyAttribute,
                AlignmentAttribute = alignmentAttribute,
                FlowDirectionAttribute = flowDirection,
            };
        }
        catch (Exception exception)
        {
            ObservationStatus status = ProbeFailureMapper.Map(exception);
            return new BoundedContextOutcome
            {
                CaretRangeStatus = caretRangeStatus,
                SelectionStatus = status,
                SelectionRangeCount = 1,
                ReadSucceeded = false,
                ReadFailureStatus = status,
            };
        }
    }

    /// <summary>
    /// Asks GetText for at most MaxContextTextUtf16CodeUnits and treats a longer return as a
    /// contract violation with ReturnedUtf16Length 0. A null return counts as Failed. Results go
    /// into CaretRangeStatus, which the caret path keeps and the selection path overwrites.
    /// </summary>
    private static BoundedContextOutcome ReadAndJudge(
        IProbeTextRange clone,
        EnvironmentObservationOptions options,
        ContextChangeTracker? tracker,
        string identityKey)
    {
        string? text;
        try
        {
            text = clone.GetText(options.MaxContextTextUtf16CodeUnits);
        }
        catch (Exception exception)
        {
            ObservationStatus status = ProbeFailureMapper.Map(exception);
            return new BoundedContextOutcome
            {
                CaretRangeStatus = status,
                SelectionStatus = ObservationStatus.NotAttempted,
                ReadSucceeded = false,
                ReadFailureStatus = status,
            };
        }

        if (text is null)
        {
            return new BoundedContextOutcome
            {
                CaretRangeStatus = ObservationStatus.Failed,
                SelectionStatus = ObservationStatus.NotAttempted,
                ReadSucceeded = false,
                ReadFailureStatus = ObservationStatus.Failed,
            };
        }

        if (text.Length > options.MaxContextTextUtf16CodeUnits)
        {
            return Violation(caretActive: false, caretRangeAttempted: true) with { ReturnedUtf16Length = 0 };
        }

        // Without a tracker the verdict is Stable with no change event.
        ContextObservationVerdict verdict = tracker?.Observe(identityKey, text) ?? new ContextObservationVerdict(ContextHealth.Stable, false, false);

        // Marks a possible change outside the window when the text equals a comparable prior
        // sample yet a change event was noted since. An Unstable verdict already shows a change
        // inside the window, so it does not set this flag.
        return new BoundedContextOutcome
        {
            CaretRangeStatus = ObservationStatus.Succeeded,
            SelectionStatus = ObservationStatus.NotAttempted,
            ReadSucceeded = true,
            ReturnedUtf16Length = text.Length,
            Health = verdict.Health,
            ChangeOutsideSampledRangePossible = verdict.Health == ContextHealth.Stable && verdict.ChangeEventSincePriorRead,
        };
    }

    private static RangeAttributeReading ReadAttribute(IProbeTextRange range, RangeAttributeKind kind)
    {
        try
        {
            return range.GetAttribute(kind);
        }
        catch (Exception)
        {
            return new RangeAttributeReading(RangeAttributeState.Failed, 0);
        }
    }

    /// <summary>
    /// CaretRangeStatus is ProviderContractViolation only when the caret path was attempted. The
    /// failure status and ContractViolation are set either way.
    /// </summary>
    private static BoundedContextOutcome Violation(bool caretActive, bool caretRangeAttempted) => new()
    {
        CaretRangeStatus = caretRangeAttempted ? ObservationStatus.ProviderContractViolation : ObservationStatus.NotAttempted,
        SelectionStatus = ObservationStatus.NotAttempted,
        CaretActive = caretActive,
        ReadSucceeded = false,
        ReadFailureStatus = ObservationStatus.ProviderContractViolation,
        ContractViolation = true,
    };

    private static BoundedContextOutcome FailedWith(ObservationStatus status) => new()
    {
        CaretRangeStatus = status,
        SelectionStatus = status,
        ReadSucceeded = false,
        ReadFailureStatus = status,
    };

    /// <summary>
    /// ReadFailureStatus is left at its default here, as in the empty-selection outcome.
    /// </summary>
    private static BoundedContextOutcome Unsupported() => new()
    {
        CaretRangeStatus = ObservationStatus.Unsupported,
        SelectionStatus = ObservationStatus.Unsupported,
        ReadSucceeded = false,
    };
}
