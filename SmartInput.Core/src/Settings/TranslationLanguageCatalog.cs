/*
 * Lists the languages offered for translation, each with a code, a localized display name, a name
 * used in prompts and a right-to-left flag. Targets puts an Automatic entry, which borrows the
 * English prompt name, ahead of the fixed languages. Resolve maps a stored code back to one of
 * these entries.
 */
using SmartInput.Core.Text.Localization;
using MessageKey = SmartInput.Core.Text.Localization.MessageKey;

namespace SmartInput.Core.Settings;

public sealed record TranslationLanguage(string Code, MessageKey Name, string PromptName,
    bool IsRightToLeft)
{
    public string DisplayName => MessageText.Get(Name);
    public override string ToString() => DisplayName;
}

public static class TranslationLanguageCatalog
{
    public const string AutomaticCode = "auto";
    public static IReadOnlyList<TranslationLanguage> Languages { get; } =
    [
        new("en", MessageKey.LanguageEnglish, "English", false),
        new("fa", MessageKey.LanguagePersian, "Persian (Farsi)", true),
        new("ar", MessageKey.LanguageArabic, "Arabic", true),
        new("ur", MessageKey.LanguageUrdu, "Urdu", true),
        new("fr", MessageKey.LanguageFrench, "French", false),
        new("de", MessageKey.LanguageGerman, "German", false),
        new("es", MessageKey.LanguageSpanish, "Spanish", false),
        new("tr", MessageKey.LanguageTurkish, "Turkish", false),
        new("ru", MessageKey.LanguageRussian, "Russian", false),
        new("zh-Hans", MessageKey.LanguageChineseSimplified, "Simplified Chinese", false),
        new("ja", MessageKey.LanguageJapanese, "Japanese", false),
        new("ko", MessageKey.LanguageKorean, "Korean", false),
        new("hi", MessageKey.LanguageHindi, "Hindi", false)
    ];
    /// <summary>
    /// English and Persian are taken by position, so the first two entries of Languages must stay
    /// in this order.
    /// </summary>
    public static TranslationLanguage English { get; } = Languages[0];
    public static TranslationLanguage Persian { get; } = Languages[1];
    public static TranslationLanguage Automatic { get; } =
        new(AutomaticCode, MessageKey.LanguageAutomatic, English.PromptName, false);
    // Automatic is deliberately first, so it is the initial choice wherever targets are offered.
    public static IReadOnlyList<TranslationLanguage> Targets { get; } =
        [Automatic, .. Languages];
    public static bool IsAutomatic(string code) =>
        string.Equals(code, AutomaticCode, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matching ignores case and searches Targets, so "AUTO" yields Automatic; a code with no
    /// match, including null, falls back to English.
    /// </summary>
    public static TranslationLanguage Resolve(string code) =>
        Targets.FirstOrDefault(language => string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase))
            ?? English;
}
