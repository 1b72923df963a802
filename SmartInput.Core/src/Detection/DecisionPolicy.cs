/*
 * Groups tunable integer weights, length limits, counts and one ratio into an immutable record,
 * each with a default. The shared Default instance carries those defaults, and because every
 * property is init-only, a variant is made with a with-expression rather than by changing an
 * existing instance.
 */
namespace SmartInput.Core.Detection;

/// <summary>
/// As a record, two policies with the same property values compare equal, whichever instances they
/// are.
/// </summary>
public sealed record DecisionPolicy
{
    /// <summary>
    /// Built once through the parameterless constructor, so it holds exactly the initializer values
    /// below.
    /// </summary>
    public static DecisionPolicy Default { get; } = new();

    public int ProtectedSourceScore { get; init; } = 120;
    public int UserDictionaryScore { get; init; } = 120;
    public int HighFrequencyWordScore { get; init; } = 70;
    public int NormalFrequencyWordScore { get; init; } = 50;
    public int BuiltinWordScore { get; init; } = 20;
    public int TechnicalTargetScore { get; init; } = 100;
    public int ColloquialObjectFormScore { get; init; } = 70;
    public int DerivedPersianFormScore { get; init; } = 70;
    public int DerivedPersianFormMaximumChain { get; init; } = 2;
    public int DerivedPersianFormMinimumBase { get; init; } = 3;
    /// <summary>
    /// Its default, 4, is one above DerivedPersianFormMinimumBase's default of 3.
    /// </summary>
    public int DerivedPersianFormMinimumBaseForOneLetterSuffix { get; init; } = 4;
    public int StrongPatternTargetScore { get; init; } = 125;
    public int MaximumContextScore { get; init; } = 60;
    public int ActiveLanguageScore { get; init; } = 25;
    public int CrossLanguageScore { get; init; } = 25;
    public int WrongLayoutShapeScore { get; init; } = 55;
    /// <summary>
    /// The only fractional setting here, so 0.25 means one in four, not a point score.
    /// </summary>
    public double WrongLayoutMaximumVowelRatio { get; init; } = 0.25;
    public int PersianOnlyKeyScore { get; init; } = 80;
    public int EnglishTypoScore { get; init; } = 60;
    public int EnglishTypoMinimumLength { get; init; } = 4;
    public int EnglishContractionScore { get; init; } = 80;
    public int MixedScriptPenalty { get; init; } = 50;
    public int ControlCharacterPenalty { get; init; } = 100;
    public int ShortWordLength { get; init; } = 2;
    public int ShortWordMarginThreshold { get; init; } = 50;
    public int UnknownWordMarginThreshold { get; init; } = 80;
    public int EnglishTermMinimumPersianWords { get; init; } = 2;
    public int EnglishTermPersianPerEnglishProse { get; init; } = 2;
    public int CommonPersianWordRank { get; init; } = 5000;
    public int RejectionsForPermanentEnglish { get; init; } = 2;
    public int ConversionsToForgetEnglish { get; init; } = 2;
}
