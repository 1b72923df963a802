using SmartInput.Core;
using SmartInput.Windows;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// Progress is optional and stays null when the state reports none.
/// </summary>
public sealed record TranslationModelStatus(
    TranslationModelState State,
    string Message,
    float? Progress = null)
{
    public bool IsReady => State == TranslationModelState.Ready;
}

public sealed record TranslationActionResult(TranslationActionState State, string Message)
{
    public bool Succeeded => State == TranslationActionState.Succeeded;
}

/// <summary>
/// The selected region read from the field. A selection the bridge could not read whole carries
/// the control's full text with <see cref="CoversParagraph"/> false, so a span is never committed
/// over text it was not measured against. <see cref="TargetIdentity"/> is the focused element's
/// hwnd, remembered so the write can be held to the window the selection was read from.
/// </summary>
internal sealed record TranslationSelection(
    string Text,
    long TargetIdentity,
    long WindowIdentity,
    bool CoversParagraph)
{
    /// <summary>The text as it came from the control, before any normalization, for echo detection.</summary>
    public string RawText { get; init; } = Text;

    /// <summary>The control real input lands in, for web hosts where that is not the element focused.</summary>
    public long FocusedControl { get; init; }

    /// <summary>
    /// A selection that does not set a route is written by typing over it.
    /// </summary>
    public TranslationWriteRoute Route { get; init; } = TranslationWriteRoute.TypeOver;

    /// <summary>True when the selection was read from the field through Select All and Copy.</summary>
    public bool ReadThroughClipboard { get; init; }

    /// <summary>
    /// True when the paragraph-wide selection may be read through the clipboard if the field could
    /// not be read directly.
    /// </summary>
    public bool ClipboardFallbackAllowed { get; init; }
}

internal sealed record TranslationCapture(
    TranslationSelection? Selection,
    TranslationActionState State,
    string Message)
{
    /// <summary>
    /// This depends only on Selection, never on State. Of is the only factory that supplies a
    /// selection.
    /// </summary>
    public bool IsCaptured => Selection is not null;

    /// <summary>
    /// A captured selection always carries Succeeded with an empty message. The selection itself is
    /// what callers use.
    /// </summary>
    public static TranslationCapture Of(TranslationSelection selection) =>
        new(selection, TranslationActionState.Succeeded, string.Empty);

    /// <summary>
    /// Selection stays null, so IsCaptured is false. The state and message say why nothing was
    /// captured.
    /// </summary>
    public static TranslationCapture Refused(TranslationActionState state, string message) =>
        new(null, state, message);
}

/// <summary>What became of a committed translation, and what the caller needs to judge the field afterwards.</summary>
internal sealed record TranslationWrite(TranslationWriteOutcome Outcome, string Detail)
{
    /// <summary>How the span was committed. Decides what undoing the write may demand.</summary>
    public TranslationWriteRoute Route { get; init; }

    /// <summary>
    /// The translation as it was written. When a commit is confirmed only after normalization the
    /// field holds the raw characters it was read in, and undo must remove exactly what was written.
    /// </summary>
    public string WrittenText { get; init; } = string.Empty;

    /// <summary>The marker the word carried once written, so undo can tell its field still holds it.</summary>
    public InputMarker MarkerAfter { get; init; }

    /// <summary>True when the writing direction or caret placement was committed before the text.</summary>
    public bool DirectionSent { get; init; }

    /// <summary>
    /// The index, in the field, where the committed span begins, or -1 when the control does not
    /// expose one. A paragraph that occurs twice is otherwise indistinguishable from undo.
    /// </summary>
    public int SelectionStart { get; init; } = -1;

    /// <summary>
    /// Every other outcome, including Refused, counts as unconfirmed.
    /// </summary>
    public bool IsConfirmed => Outcome == TranslationWriteOutcome.Confirmed;

    /// <summary>
    /// True when the user aborted the attempt (cancelled a confirmation, dismissed a dialog). A
    /// cancelled action succeeded nothing; the caller restates that in one place rather than
    /// guessing from the free-text detail.
    /// </summary>
    public bool Cancelled { get; init; }

    /// <summary>
    /// Everything else keeps its default: Route unset, WrittenText empty, SelectionStart -1, and
    /// Cancelled false.
    /// </summary>
    public static TranslationWrite Refuse(string detail) =>
        new(TranslationWriteOutcome.Refused, detail);

    /// <summary>
    /// Outcome is the same as for Refuse. Only the Cancelled flag separates a user abort from a
    /// refusal, so callers check that flag rather than the outcome or the detail text.
    /// </summary>
    public static TranslationWrite RefuseCancelled(string detail) =>
        new(TranslationWriteOutcome.Refused, detail) { Cancelled = true };
}
