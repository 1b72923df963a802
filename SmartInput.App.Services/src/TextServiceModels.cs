/*
 * Holds the plain data records exchanged by the text services. A selection read carries either
 * text or a refusal reason, and an edit records the command with its before and after text. A
 * marker groups five long counters, and a dictionary-add result can build a localized summary
 * line.
 */
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Interop;

namespace SmartInput.App.Services;

internal sealed record ExplicitSelectionRead(
    string? Text,
    string Refusal)
{
    /// <summary>
    /// A read succeeds only when Refusal is empty; Text is not checked, so it may still be null.
    /// </summary>
    public bool IsRead => Refusal.Length == 0;
}

internal sealed record TextServiceEdit(
    string Command,
    string Before,
    string After,
    bool ResultIsPersian,
    InputMarker? Marker);

public readonly record struct InputMarker(
    long KeySequence,
    long TargetEpoch,
    long SettingsVersion,
    long KeyboardLayout,
    long ForegroundWindow);

public sealed record DictionaryAddResult(
    int Added,
    int AlreadyInPersonal,
    int AlreadyBuiltIn,
    IReadOnlyList<string> Rejected)
{
    public IReadOnlyList<Guid> AddedIds { get; init; } = Array.Empty<Guid>();
    public IReadOnlyList<Guid> ConfirmedIds { get; init; } = Array.Empty<Guid>();
    public IReadOnlyList<DictionaryEntryOutcome> Outcomes { get; init; } = Array.Empty<DictionaryEntryOutcome>();
    public Guid? ContributionId { get; init; }
    /// <summary>
    /// Taken from the length of the Rejected list, so the two cannot disagree.
    /// </summary>
    public int RejectedCount => Rejected.Count;

    public string Summary()
    {
        var language = TextCatalog.Language;
        // The added count always appears, even at zero, while the other counts appear only when
        // positive; with Added 2 and AlreadyBuiltIn 1 the result is two messages joined by " · ".
        var parts = new List<string> { MessageText.Format(MessageKey.DictionaryAdded, InterfaceFormat.Count(Added, language)) };
        if (AlreadyInPersonal > 0) parts.Add(MessageText.Format(MessageKey.DictionaryAlreadyPersonal, InterfaceFormat.Count(AlreadyInPersonal, language)));
        if (AlreadyBuiltIn > 0) parts.Add(MessageText.Format(MessageKey.DictionaryAlreadyBuiltIn, InterfaceFormat.Count(AlreadyBuiltIn, language)));
        if (RejectedCount > 0) parts.Add(MessageText.Format(MessageKey.DictionaryRejected, InterfaceFormat.Count(RejectedCount, language)));
        return string.Join(" · ", parts);
    }
}
