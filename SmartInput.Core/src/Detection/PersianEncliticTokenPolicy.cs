namespace SmartInput.Core.Detection;

/// <summary>English-token shapes that Persian writing joins to a preceding Persian word.</summary>
public static class PersianEncliticTokenPolicy
{
    /// <summary>
    /// True only when the target is a listed enclitic and the source is neither an English word
    /// nor in the English dictionary.
    /// </summary>
    public static bool StandsWithoutPersianContext(
        bool targetIsListedEnclitic, bool sourceIsEnglishWord, bool sourceIsInEnglishDictionary)
        => targetIsListedEnclitic && !sourceIsEnglishWord && !sourceIsInEnglishDictionary;
}
