/*
 * Immutable records for a committed token's text, offsets, route and target, and for a restored
 * English word with its layouts.
 */
namespace SmartInput.App.Services;

internal sealed record RestoredEnglishWord(string Word, string SourceLayoutId, string TargetLayoutId, string Persian = "");

internal sealed record CommittedToken(
    long Id,
    BufferedToken RawToken,
    string RawText,
    string DisplayText,
    long StartOffset,
    long EndOffset,
    string Route,
    string TargetLayoutId,
    long TargetIdentity,
    DateTime CommittedAtUtc)
{
    /// <summary>
    /// Set only through an initializer; otherwise default.
    /// </summary>
    public TokenState State { get; init; }
    public long TargetEpoch { get; init; }
}
