namespace SmartInput.Core.Settings;

/// <summary>
/// How the last-word autocorrection behaves.
/// </summary>
public sealed record LastWordSettings
{
    /// <summary>
    /// Whether last-word correction is switched on.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Whether a manually translated sentence is kept for next time. <see langword="null"/> means
    /// "decide from the version this profile was written for" — see <see cref="EffectiveSaveToPersonalDictionary"/>.
    /// </summary>
    public bool? SaveToPersonalDictionary { get; init; }

    /// <summary>
    /// The effective answer to <see cref="SaveToPersonalDictionary"/>. A setting that predates the
    /// toggle knows nothing about it, so the caller supplies what that older build did.
    /// </summary>
    public bool EffectiveSaveToPersonalDictionary(bool legacyAutoAdd) =>
        SaveToPersonalDictionary ?? legacyAutoAdd;
}
