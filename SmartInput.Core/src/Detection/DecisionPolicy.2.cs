/*
 * Holds the scores, penalties and thresholds for detection and learning as an immutable record, so
 * a caller can change single values with init or a with-expression. Default is one shared instance
 * built with the values below.
 */
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;

namespace SmartInput.Core.Detection;

public sealed record DecisionPolicy
{
    public int ProtectedSourceScore { get; init; } = 120;
    public int UserDictionaryScore { get; init; } = 120;
    public int HighFrequencyWordScore { get; init; } = 70;
    public int NormalFrequencyWordScore { get; init; } = 50;
    public int BuiltinWordScore { get; init; } = 20;
    public int TechnicalTargetScore { get; init; } = 100;
    public int ColloquialObjectFormScore { get; init; } = 70;
    /// <summary>Conservative score for colloquial forms derived by reusable
    /// placeholder/letter morphology from a conservatively proven base.</summary>
    public int DerivedPersianFormScore { get; init; } = 70;
    public int DerivedPersianFormMaximumChain { get; init; } = 2;
    public int DerivedPersianFormMinimumBase { get; init; } = 3;
    /// <summary>A one-letter object suffix still needs a more conventional base.</summary>
    public int DerivedPersianFormMinimumBaseForOneLetterSuffix { get; init; } = 4;
    public int StrongPatternTargetScore { get; init; } = 125;
    public int MaximumContextScore { get; init; } = 60;
    public int ActiveLanguageScore { get; init; } = 25;
    public int CrossLanguageScore { get; init; } = 25;
    public int WrongLayoutShapeScore { get; init; } = 55;
    /// <summary>
    /// At 0.25, an eight-letter string may hold at most two vowels.
    /// </summary>
    public double WrongLayoutMaximumVowelRatio { get; init; } = 0.25;
    public int PersianOnlyKeyScore { get; init; } = 80;
    public int EnglishTypoScore { get; init; } = 60;
    /// <summary>
    /// Words shorter than four characters get no typo score.
    /// </summary>
    public int EnglishTypoMinimumLength { get; init; } = 4;
    public int EnglishContractionScore { get; init; } = 80;
    public int MixedScriptPenalty { get; init; } = 50;
    public int ControlCharacterPenalty { get; init; } = 100;
    public int ShortWordLength { get; init; } = 2;
    public int ShortWordMarginThreshold { get; init; } = 50;
    public int UnknownWordMarginThreshold { get; init; } = 80;
    /// <summary>
    /// This is the kind of rank limit that BilingualWordPolicy.Describe passes to IsCommonPersian.
    /// </summary>
    public int CommonPersianWordRank { get; init; } = 5000;
    /// <summary>
    /// ConversionLearningPolicy compares rejections with a strict less-than against this value, so
    /// reaching 2 already gives PermanentEnglish.
    /// </summary>
    public int RejectionsForPermanentEnglish { get; init; } = 2;
    /// <summary>
    /// ForgetsEnglish compares with greater-or-equal, so the second Persian conversion of an
    /// automatic entry is enough.
    /// </summary>
    public int ConversionsToForgetEnglish { get; init; } = 2;

    /// <summary>
    /// Learning methods given a null policy read their thresholds from this instance.
    /// </summary>
    public static DecisionPolicy Default { get; } = new();
}
