namespace SmartInput.App.Services;

using SmartInput.Core.Dictionaries;

/// <summary>One manual conversion request for focused-text consumers.</summary>
internal sealed record ManualConversionResult(
    string TypedText,
    string PersianWord,
    DateTimeOffset ConvertedAtUtc,
    long TargetIdentity,
    long FocusedElementIdentity)
{
    /// <summary>Gets the language of the rendering.</summary>
    public EntryLanguage Language { get; init; }
}
