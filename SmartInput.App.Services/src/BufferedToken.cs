namespace SmartInput.App.Services;

/// <summary>
/// Immutable English token snapshot retained while buffered typing is pending.
/// </summary>
internal sealed record BufferedToken(
    IReadOnlyList<BufferedKeyStroke> Strokes,
    bool StartsSentence,
    bool HasLeadingSpace = false,
    int LeadingSpaceCount = 0,
    bool StartKnown = true,
    string PrecedingText = "")
{
    /// <summary>Canonical empty token state.</summary>
    public static BufferedToken Empty { get; } = new(
        Array.Empty<BufferedKeyStroke>(),
        StartsSentence: false);

    /// <summary>Number of key strokes in this token.</summary>
    public int Count => Strokes.Count;
}
