namespace SmartInput.Core.Settings;

/// <summary>
/// Behaviour of the selected-word commands.
/// </summary>
public sealed record SelectedWordSettings
{
    /// <summary>
    /// Whether converting or translating a selection adds its result to the personal dictionary.
    /// <see langword="null"/> means "decide from the version this profile was written for".
    /// </summary>
    public bool? SaveToPersonalDictionary { get; init; }

    /// <summary>
    /// The effective answer; <see cref="SaveToPersonalDictionary"/> may be absent on a profile that
    /// predates it, in which case the caller's legacy behaviour applies.
    /// </summary>
    public bool EffectiveSaveToPersonalDictionary(bool legacyAutoAdd) =>
        SaveToPersonalDictionary ?? legacyAutoAdd;
}
