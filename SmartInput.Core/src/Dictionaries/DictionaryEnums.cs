namespace SmartInput.Core.Dictionaries;

/// <summary>
/// Exactly three values, numbered as <see cref="LexiconStore"/> lays out its user-term slots:
/// Persian, English, and Both (language-neutral).
/// </summary>
public enum EntryLanguage
{
    Persian = 0,
    English = 1,
    Both = 2
}

public enum DictionaryCategory
{
    General,
    Technical,
    Name,
    Acronym,
    Command,
    Currency
}

public enum DictionaryEntrySource
{
    BuiltIn,
    Personal
}

/// <summary>What a suffix's base must end with: any letter, a consonant or a vowel letter.</summary>
public enum PersianSuffixAttachment
{
    Any,
    Consonant,
    Vowel
}

/// <summary>Whether a zero-width non-joiner stands between base and suffix.</summary>
public enum PersianSuffixZwnj
{
    Never,
    Optional,
    Required
}
