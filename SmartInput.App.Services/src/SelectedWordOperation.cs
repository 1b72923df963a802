using System.Threading;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
namespace SmartInput.App.Services;

/// <summary>The user-facing outcome of one orchestrated conversion.</summary>
internal sealed record SelectedWordResult(
    CorrectionEditOutcome Outcome,
    string Message,
    long OperationId,
    SelectedWordPlan? Plan = null,
    CorrectionLearningResult? Learning = null);

/// <remarks>
/// Orchestrates one cursor-word conversion. Each request gets its own
/// <see cref="SelectedWordCapture"/>, so a later request cannot mutate an object in
/// flight, including editors whose selection is not user-visible. One request at a
/// time overall: a second is refused outright rather than interleaved. Most of it
/// runs on the keyboard hook thread, so nothing here may block.
/// </remarks>
internal sealed class SelectedWordOperation
{
    private readonly ISelectedWordEditor _editor;
    private readonly Func<PersianKeyboardLayout> _mapping;
    private readonly Func<bool> _savesToPersonalDictionary;
    private readonly CorrectionLearningService _learning;
    private readonly Func<DiagnosticJournal?>? _journalSource;

    private int _pending;
    private long _operationId;

    // Enter confirms. A second request landing before it - Alt+E converts the
    // corrected sentence back - reverses the result now on screen without retyping
    // any of it instead of round-tripping through the clipboard. Read on the capture
    // thread, which is the only place this is called, so it needs no lock.
    private ConfirmedConversion? _lastConfirmed;

    public SelectedWordOperation(
        ISelectedWordEditor editor,
        Func<PersianKeyboardLayout> mapping,
        Func<bool> savesToPersonalDictionary,
        CorrectionLearningService learning,
        Func<DiagnosticJournal?>? journalSource = null)
    {
        _editor = editor;
        _mapping = mapping;
        _savesToPersonalDictionary = savesToPersonalDictionary;
        _learning = learning;
        _journalSource = journalSource;
    }

    public static string Unavailable => MessageText.Get(MessageKey.SelectedWordUnavailable);
    public static string Cancelled => MessageText.Get(MessageKey.CancelledAfterShortcut);
    public static string Busy => MessageText.Get(MessageKey.SelectedWordBusy);
    public bool IsAvailable => _editor.Route.Available;

    /// <param name="stillCurrent">Re-checks focus identity before the destructive
    /// step. Called on the capture thread.</param>
    public SelectedWordResult Run(Func<bool> stillCurrent)
    {
        // The id is taken before any check, so refused and busy requests still get their own
        // increasing number in the journal. Interlocked keeps two concurrent callers from sharing
        // one.
        long id = Interlocked.Increment(ref _operationId);
        if (!_editor.Route.Available)
        {
            return Finish(CorrectionEditOutcome.RefusedBeforeMutation, Unavailable, id);
        }
        // One conversion at a time. A second request used to interleave - it captured
        // the same destination twice and let the two plans fight over the clipboard.
        if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0)
        {
            return Finish(CorrectionEditOutcome.RefusedBeforeMutation, Busy, id);
        }
        try
        {
            // The remembered conversion is consumed by every request, including ones refused or
            // cancelled below. Only a confirmed, non-reversing success arms it again, so two
            // reversals in a row are never chained.
            var previous = _lastConfirmed;
            _lastConfirmed = null;
            // Checked before capture, and again before the replace, because capture and planning
            // take time in which focus can move.
            if (!stillCurrent())
            {
                return Finish(CorrectionEditOutcome.CancelledBeforeMutation, Cancelled, id);
            }
            var capture = _editor.Capture();
            var snapshot = capture.Snapshot;
            if (snapshot is null)
            {
                // A capture without a snapshot is expected to carry a refusal reason.
                return Finish(
                    CorrectionEditOutcome.RefusedBeforeMutation,
                    Sentence(capture.Refusal!),
                    id);
            }
            // The one case that lets an old edit be reversed instead of guessed at:
            // the cursor is still parked where that edit happened, and the word in it
            // is still what was left behind. Anything else is treated as a fresh word,
            // so typing elsewhere in between can never trigger the reversal.
            bool reversal = previous is not null
                && _editor.LinksToEdit(snapshot, previous.Receipt)
                && string.Equals(
                    SelectedWordPlanner.CoreOf(snapshot.SourceText),
                    previous.Result,
                    StringComparison.Ordinal);
            // A reversal forces the planner back to the original word. Null lets it choose the
            // conversion itself.
            var plan = SelectedWordPlanner.Plan(
                snapshot.SourceText,
                _mapping(),
                reversal ? previous!.Original : null);
            if (!plan.Allowed)
            {
                // No mutation has occurred.
                return Finish(
                    CorrectionEditOutcome.RefusedBeforeMutation,
                    Sentence(plan.Refusal!),
                    id,
                    plan);
            }
            if (!stillCurrent())
            {
                return Finish(CorrectionEditOutcome.CancelledBeforeMutation, Cancelled, id, plan);
            }
            // The check is passed in so the editor can repeat it right before it writes.
            var edit = _editor.Replace(snapshot, plan.FullReplacement, stillCurrent);

            CorrectionLearningResult? learningResult = null;
            switch (edit.Outcome)
            {
                case CorrectionEditOutcome.ConfirmedSuccess:
                    if (reversal)
                    {
                        // Undoing a conversion teaches nothing. Most apps have already
                        // dropped the word they replaced from their undo history by
                        // now, so it cannot recur, and recording it would only return
                        // ordinary typing to the layout it had been corrected away from.
                        _learning.Withdraw(previous!.Learning, previous.Id);
                        learningResult = new CorrectionLearningResult(
                            CorrectionLearningOutcome.SkippedReversal,
                            plan.Replacement,
                            plan.DestinationLanguage);
                    }
                    else
                    {
                        learningResult = _learning.Learn(
                            plan,
                            edit.Outcome,
                            _savesToPersonalDictionary(),
                            id);
                        // Without a receipt, a later request cannot be linked to this edit, so no
                        // reversal is armed.
                        if (edit.Receipt is { } receipt)
                        {
                            _lastConfirmed = new ConfirmedConversion(
                                id,
                                plan.Word,
                                plan.Replacement,
                                receipt,
                                learningResult);
                        }
                    }
                    return Finish(edit.Outcome, learningResult.Message, id, plan, learningResult);
                case CorrectionEditOutcome.SubmittedUnverified:
                    return Finish(
                        edit.Outcome,
                        MessageText.Get(MessageKey.ConversionNotConfirmed),
                        id,
                        plan);
                case CorrectionEditOutcome.CancelledBeforeMutation:
                    return Finish(edit.Outcome, Cancelled, id, plan);
                case CorrectionEditOutcome.RefusedBeforeMutation:
                    return Finish(
                        edit.Outcome,
                        MessageText.Get(MessageKey.EditorRefusedChange),
                        id,
                        plan);
                // Any other outcome is reported as failed or uncertain, whatever value the editor
                // returned.
                default:
                    return Finish(
                        CorrectionEditOutcome.FailedOrUncertain,
                        MessageText.Get(MessageKey.TextMayHaveChanged),
                        id,
                        plan);
            }
        }
        finally
        {
            // Released in finally, so an exception from capture, replace or learning cannot leave
            // every later request refused as busy. The early returns above this try never took the
            // flag, so they must not clear it.
            Volatile.Write(ref _pending, 0);
        }
    }

    /// <summary>
    /// For example, "No word found" becomes "No word found." followed by a space and the
    /// no-text-changed message. A reason already ending in a period is not given a second one.
    /// </summary>
    internal static string Sentence(string reason)
        => (reason.EndsWith('.') ? reason : reason + ".") + " " + MessageText.Get(MessageKey.NothingWasChanged);

    // Every request outcome is journalled with its operation id, so a bug report shows
    // the sequence of operations on one destination rather than a bare latest state.
    private SelectedWordResult Finish(
        CorrectionEditOutcome outcome,
        string message,
        long operationId,
        SelectedWordPlan? plan = null,
        CorrectionLearningResult? result = null)
    {
        // With no journal source, or a source returning null, nothing is logged, but the result is
        // still returned.
        _journalSource?.Invoke()?.Event("selectedword.operation",
            "operation", operationId,
            "outcome", outcome,
            "direction", plan?.Direction,
            "learning", result?.Outcome);
        return new SelectedWordResult(outcome, message, operationId, plan, result);
    }

    /// <summary>What the last confirmed conversion did, so Enter can confirm it and a
    /// second request can convert it back.</summary>
    private sealed record ConfirmedConversion(
        long Id,
        string Original,
        string Result,
        object Receipt,
        CorrectionLearningResult Learning);

}
