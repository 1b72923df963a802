using SmartInput.Core.Settings;

namespace SmartInput.Core.Detection;

public interface IDetectionEngine
{
    TypingEngine Engine { get; }

    DetectionResult Evaluate(DetectionRequest request);

    /// <summary>Whether the lower-case word is English by the dictionaries (the user's included).</summary>
    bool IsEnglishWord(string source);
}

public enum LearnedPreference
{
    None,
    TemporaryEnglish,
    PermanentEnglish
}

public enum ProtectedTokenKind
{
    None,
    Url,
    Email,
    IpAddress,
    FilePath,
    Domain,
    Version,
    Issue,
    Acronym,
    Code,
    Number
}

public enum PersianFormKind
{
    None,
    CuratedShortWord,
    BasePlusSuffix,
    BasePlusSuffixChain
}

public enum WawAtOnceRule
{
    None,
    NonWordCharacter,
    CapitalOnNonPersianKey,
    EnglishWordPrefix
}
