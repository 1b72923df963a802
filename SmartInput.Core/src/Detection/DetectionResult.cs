using SmartInput.Core.Models;

namespace SmartInput.Core.Detection;

/// <summary>The outcome of one language-switch decision for a typed token.</summary>
public sealed record DetectionResult(
    int SourceScore,
    int TargetScore,
    bool BlockingRuleMatched,
    bool ShouldAutoCorrect,
    bool ShouldAllowManualCorrection,
    string? BlockingReason,
    string? Route = null)
{
    /// <summary>What the token was, as the protection rules saw it.</summary>
    public ProtectedTokenKind ProtectedKind { get; init; }

    /// <summary>
    /// How many of the token's letter pairs neighboring keys produce but English barely does.
    /// </summary>
    public int KeyboardEvidence { get; init; }

    /// <summary>
    /// How much of the token's pair mass is bigrams English essentially never contains
    /// (<see cref="TextScore.UnusualEnglishBigramPermille"/>).
    /// </summary>
    public int EnglishTypoEvidence { get; init; }

    /// <summary>
    /// The shape of the English typo the token resembles, if any.
    /// </summary>
    public string? EnglishTypoShape { get; init; }

    /// <summary>
    /// The score margin a claim must clear.
    /// </summary>
    public int RequiredMargin { get; init; }

    /// <summary>
    /// Whether a short English token may stand as written.
    /// </summary>
    public bool ShortWordAllowed { get; init; } = true;

    /// <summary>
    /// The derived Persian form of the target, if any.
    /// </summary>
    public PersianFormKind DerivedForm { get; init; }

    /// <summary>
    /// The token read as both English and Persian, and context kept the English surface text
    /// while Persian stays available as a manual alternative.
    /// </summary>
    public bool KeptAsBilingualByContext { get; init; }
}
