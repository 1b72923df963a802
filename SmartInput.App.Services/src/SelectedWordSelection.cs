using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>The editing route for correcting the single hovered, selected word.</summary>
/// <param name="Available">Whether correction through this surface can run at all.</param>
/// <param name="Description">A technical description of the route.</param>
/// <param name="Guarantees">What the route guarantees.</param>
/// <param name="Blocker">Why the surface cannot run, when it cannot.</param>
internal sealed record SelectedWordRoute(bool Available, string Description, string Guarantees, string Blocker)
{
    /// <summary>
    /// The blocker text is what Capture hands back as its refusal.
    /// </summary>
    public static SelectedWordRoute None { get; } = new(
        false,
        "none",
        "none",
        "No editing route validates and replaces the selected range of the intended field under an editor-supported serialization: UI Automation writes the whole field or selects and writes in separate steps, and the Win32 Edit route sends messages from the keyboard hook (ADR-029, ADR-039).");
}

/// <summary>Text identity captured from one field before any edit.</summary>
internal sealed record SelectedWordSnapshot(string FieldIdentity, string RangeIdentity, string SourceText, long Version, string CapabilityEvidence);

/// <summary>A capture result: a snapshot when capture succeeded, otherwise the refusal.</summary>
internal sealed record SelectedWordCapture(SelectedWordSnapshot? Snapshot, string Refusal)
{
    /// <summary>
    /// A refused capture never carries a snapshot.
    /// </summary>
    public static SelectedWordCapture Refused(string reason) => new(null, reason);
}

/// <summary>An edit operation's outcome and, after a write, its receipt.</summary>
internal sealed record SelectedWordEditResult(CorrectionEditOutcome Outcome, object? Receipt = null);

/// <summary>
/// Stands in when no editing route exists: it never captures, never writes and never links a
/// receipt.
/// </summary>
internal sealed class UnavailableSelectedWordEditor : ISelectedWordEditor
{
    public SelectedWordRoute Route => SelectedWordRoute.None;
    public SelectedWordCapture Capture() => SelectedWordCapture.Refused(Route.Blocker);
    /// <summary>
    /// Returns before any edit without consulting stillCurrent, so the field is never touched.
    /// </summary>
    public SelectedWordEditResult Replace(SelectedWordSnapshot snapshot, string replacement, Func<bool> stillCurrent) => new(CorrectionEditOutcome.RefusedBeforeMutation);
    /// <summary>
    /// No receipt is ever produced, so nothing can be linked to an edit.
    /// </summary>
    public bool LinksToEdit(SelectedWordSnapshot? current, object? receipt) => false;
}
