using SmartInput.Core.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SmartInput.Core.Settings;

/// <summary>
/// User-facing lifecycle, keyboard behavior, layout preferences and language-startup policy.
/// </summary>
public sealed record GeneralSettings
{
    public const string DefaultTypingFontFamily = "Shabnam";
    public const string DefaultUpdateFeedUrl = "https://updates.example/update.json";

    /// <summary>Legacy update-feed URLs that carry no custom override.</summary>
    public static readonly IReadOnlyList<string> RetiredUpdateFeedUrls =
    [
        "https://legacy-feed.example/update.json",
        "https://www.legacy-site.example/typing/update.json"
    ];

    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Null means no choice has been stored, which is kept apart from an explicit false.
    /// </summary>
    public bool? RunAtWindowsStartup { get; init; }

    public TypingMode TypingMode { get; init; } = TypingMode.Automatic;

    public CapsLockBehavior CapsLockBehavior { get; init; } = CapsLockBehavior.Toggle;

    public CapsLockEnglishTypingStyle CapsLockEnglishTypingStyle { get; init; } = CapsLockEnglishTypingStyle.RawAscii;

    public PersianKeyboardLayout PersianKeyboardLayout { get; init; } = PersianKeyboardLayout.PersianStandard;

    /// <summary>
    /// Null leaves the layout choice unset.
    /// </summary>
    public string? PreferredEnglishLayoutId { get; init; }

    public string? PreferredPersianLayoutId { get; init; }

    /// <summary>
    /// Font family assigned to editable input without changing host text selections.
    /// </summary>
    [JsonPropertyName("uiFontFamily")]
    public string TypingFontFamily { get; init; } = DefaultTypingFontFamily;

    public UiLanguage UiLanguage { get; init; } = UiLanguage.English;

    public bool CheckForUpdatesAutomatically { get; init; } = true;

    public bool IncludePreviewUpdates { get; init; } = true;

    /// <summary>
    /// A stored value equal to the default or to one of the retired URLs counts as no custom
    /// override.
    /// </summary>
    public string UpdateFeedUrl { get; init; } = DefaultUpdateFeedUrl;

    /// <summary>
    /// Defaults to true, so update manifests must be signed unless the user turns it off.
    /// </summary>
    public bool RequireSignedUpdateManifest { get; init; } = true;

    public bool InstallUpdatesInApp { get; init; } = true;

    public bool DebugMode { get; init; }

    /// <summary>Whether Shift-based language switching is active.</summary>
    public bool ShiftLanguageSwitchEnabled { get; init; }

    /// <summary>Default language of the Shift language switch.</summary>
    public DetectedLanguage ShiftLanguageSwitchDefaultLanguage { get; init; } = DetectedLanguage.English;

    /// <summary>Secondary language of the Shift language switch.</summary>
    public DetectedLanguage ShiftLanguageSwitchSecondaryLanguage { get; init; } = DetectedLanguage.Persian;

    /// <summary>
    /// Only used while ShiftLanguageSwitchEnabled is true.
    /// </summary>
    public ShiftSwitchTriggerKey ShiftLanguageSwitchTriggerKey { get; init; } = ShiftSwitchTriggerKey.LeftShift;

    public bool ShiftSwitchKeepsEmbeddingOpen { get; init; } = true;
}
