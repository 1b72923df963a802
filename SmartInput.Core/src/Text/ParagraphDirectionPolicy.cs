namespace SmartInput.Core.Text;

/// <summary>
/// Rules paragraph direction: which characters are direction marks, how a
/// paragraph is prefixed, and whether a paragraph start is safe to rewrite.
/// Pure, deterministic, no I/O.
/// </summary>
public static class ParagraphDirectionPolicy
{
    public const char RightToLeftMark = '\u200F';

    public const char RightToLeftEmbedding = '\u202B';

    /// <summary>
    /// The mark comes before the embedding; StartsWithPrefix checks this exact order.
    /// </summary>
    public const string Prefix = "\u200F\u202B";

    /// <summary>The longest paragraph start that may be rewritten, in
    /// UTF-16 code units.</summary>
    public const int MaximumPrefixLength = 40;

    /// <summary>How many words a rewrite may address.</summary>
    public const int MaximumPrefixTokens = 6;

    /// <summary>
    /// Must list the same characters that IsDirectionMark tests by range.
    /// </summary>
    public static readonly char[] DirectionMarks =
    [
        '\u200E', '\u200F', // LRM, RLM
        '\u202A', '\u202B', '\u202C', '\u202D', '\u202E', // LRE, RLE, PDF, LRO, RLO
        '\u2066', '\u2067', '\u2068', '\u2069', // LRI, RLI, FSI, PDI
    ];

    public static string Mark(string text) => $"{Prefix}{text}";

    public static bool StartsWithPrefix(string text) => text.StartsWith(Prefix, StringComparison.Ordinal);

    /// <remarks>No array access, no allocation.</remarks>
    public static bool IsDirectionMark(char c) =>
        c is '\u200E' or '\u200F' // LRM, RLM
            or (>= '\u202A' and <= '\u202E') // LRE, RLE, PDF, LRO, RLO
            or (>= '\u2066' and <= '\u2069'); // LRI, RLI, FSI, PDI

    /// <remarks>Returns the length of the text before its trailing run of
    /// direction marks; every character from the returned index on is a
    /// direction mark. Text with no trailing run returns
    /// <c>text.Length</c>.</remarks>
    public static int StartOfTrailingMarkRun(ReadOnlySpan<char> text)
    {
        var start = text.Length;
        // Scans back from the end, so "ab" followed by two marks gives 2 and all-mark text gives
        // 0.
        while (start > 0 && IsDirectionMark(text[start - 1]))
            start--;
        return start;
    }

    /// <returns>Whether a paragraph start may be rewritten, and why not
    /// when it may not.</returns>
    public static ParagraphStartRewrite EvaluateRewrite(string paragraphStart)
    {
        // Checks run cheapest first, and the first that fails gives the reason.
        if (paragraphStart.Length == 0) return ParagraphStartRewrite.Refuse("empty");
        if (paragraphStart.Length > MaximumPrefixLength) return ParagraphStartRewrite.Refuse("too-long");
        // Requires single spaces and one trailing space, e.g. "Hello world " passes while " Hi" or
        // "Hi  there " does not.
        if (!paragraphStart.EndsWith(' ') || paragraphStart.StartsWith(' ') ||
            paragraphStart.Contains("  ", StringComparison.Ordinal))
            return ParagraphStartRewrite.Refuse("spacing");

        foreach (var c in paragraphStart)
        {
            // Only ASCII letters, digits and space; any other letter, punctuation or direction
            // mark is refused.
            var ok = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or ' ';
            if (!ok) return ParagraphStartRewrite.Refuse("character");
        }

        var words = paragraphStart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > MaximumPrefixTokens) return ParagraphStartRewrite.Refuse("too-many-words");
        // words is never empty here: the string holds at least one non-space character. "1 apples
        // " is refused as a list number.
        if (words[0].All(char.IsAsciiDigit)) return ParagraphStartRewrite.Refuse("list-number");

        return ParagraphStartRewrite.Allow;
    }
}

/// <summary>Whether a paragraph start may be rewritten, as a value type
/// carrying its reason.</summary>
public readonly record struct ParagraphStartRewrite(bool Allowed, string Reason)
{
    public static ParagraphStartRewrite Allow { get; } = new(true, "allowed");

    public static ParagraphStartRewrite Refuse(string reason) => new(false, reason);
}
