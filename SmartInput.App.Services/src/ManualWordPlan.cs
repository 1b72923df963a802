using SmartInput.Core.Dictionaries;

namespace SmartInput.App.Services;

/// <summary>Which way a manual correction maps a word.</summary>
internal enum ManualWordDirection
{
    ToPersian,
    ToLatin,
    RestoreOriginal
}

/// <summary>
/// A manual correction decided before any text changes: the last-word and the selected-word
/// plans, as learning reads them.
/// </summary>
internal interface IManualWordPlan
{
    /// <summary>The word as shown before the correction.</summary>
    string Source { get; }

    string Replacement { get; }

    ManualWordDirection Direction { get; }

    EntryLanguage DestinationLanguage { get; }
}

/// <summary>How a correction's edit ended, as the editor or the text service reported it.</summary>
internal enum CorrectionEditOutcome
{
    ConfirmedSuccess,
    SubmittedUnverified,
    CancelledBeforeMutation,
    RefusedBeforeMutation,
    FailedOrUncertain
}

/// <summary>
/// The editing route of the selected-word correction: captures the selected word and replaces
/// it only while it is still the one captured.
/// </summary>
internal interface ISelectedWordEditor
{
    SelectedWordRoute Route { get; }

    SelectedWordCapture Capture();

    SelectedWordEditResult Replace(SelectedWordSnapshot snapshot, string replacement, Func<bool> stillCurrent);

    /// <summary>Whether the current snapshot sits where the edit with this receipt left it.</summary>
    bool LinksToEdit(SelectedWordSnapshot? current, object? receipt);
}
