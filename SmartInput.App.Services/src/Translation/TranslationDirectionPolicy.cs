using SmartInput.Core.Settings;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// Which language a translation goes to. A fixed target is used as set; the automatic target
/// sends Persian text to English and everything else to Persian, judged by the source's
/// letters.
/// </summary>
internal static class TranslationDirectionPolicy
{
    public static TranslationLanguage ResolveTarget(string targetLanguageCode, string source)
    {
        if (!TranslationLanguageCatalog.IsAutomatic(targetLanguageCode))
            return TranslationLanguageCatalog.Resolve(targetLanguageCode);
        int persian = source.Count(character => character is >= '\u0600' and <= '\u06FF' && char.IsLetter(character));
        int latin = source.Count(char.IsAsciiLetter);
        return persian > latin ? TranslationLanguageCatalog.English : TranslationLanguageCatalog.Persian;
    }
}
