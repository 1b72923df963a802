/*
 * Gathers the settings sections into one record, with each section defaulting to a new instance,
 * and derives two save flags from them.
 */
using System.Text.Json.Serialization;

namespace SmartInput.Core.Settings;

public sealed record AppSettings
{
    public const int CurrentSchemaVersion = 3;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public GeneralSettings General { get; init; } = new();

    public CorrectionSettings Correction { get; init; } = new();

    public DictionarySettings Dictionary { get; init; } = new();

    public TranslationSettings Translation { get; init; } = new();

    public HotkeySettings Hotkeys { get; init; } = new();

    public LastWordSettings LastWord { get; init; } = new();

    public SelectedWordSettings SelectedWord { get; init; } = new();

    /// <summary>
    /// The JSON serializer skips this flag and the last-word flag, so both are worked out from
    /// Dictionary.AutoAddForcedConversions on each read rather than stored.
    /// </summary>
    [JsonIgnore]
    public bool SavesSelectedWordCorrections =>
        SelectedWord.EffectiveSaveToPersonalDictionary(Dictionary.AutoAddForcedConversions);

    [JsonIgnore]
    public bool SavesLastWordCorrections =>
        LastWord.EffectiveSaveToPersonalDictionary(Dictionary.AutoAddForcedConversions);
}
