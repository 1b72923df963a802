/*
 * Holds two stateless bracket checks. One decides whether a word's trailing "[" or "]" is a lone
 * bracket on an otherwise bracket-free word. The other tells whether the current line still has an
 * unclosed "[" before the word.
 */
namespace SmartInput.Core.Detection;

public static class TrailingBracketPolicy
{
    /// <summary>
    /// Example: source "abc]", a target ending in "]" and detectionSource "abc" give true, unless
    /// openingBracketBeforeWord is set, since an earlier "[" then pairs with it. A trailing "["
    /// qualifies either way.
    /// </summary>
    public static bool IsUnmatchedTrailingBracketSplit(
        string source,
        string target,
        string detectionSource,
        bool openingBracketBeforeWord)
    {
        if (source.Length < 2 || target.Length == 0)
        {
            return false;
        }

        var trailingBracket = source[^1];
        if (trailingBracket is not ('[' or ']') || target[^1] != trailingBracket ||
            !string.Equals(detectionSource, source[..^1], StringComparison.Ordinal))
        {
            return false;
        }

        var coreSpan = source.AsSpan(0, source.Length - 1);
        // Any other bracket inside the word means the trailing one may be paired, so the split is
        // refused.
        if (coreSpan.IndexOfAny('[', ']') >= 0)
        {
            return false;
        }

        var hasAsciiLetter = false;
        foreach (var character in coreSpan)
        {
            if (char.IsAsciiLetter(character))
            {
                hasAsciiLetter = true;
                break;
            }
        }

        return hasAsciiLetter && (trailingBracket is '[' || !openingBracketBeforeWord);
    }

    public static bool HasUnmatchedOpeningBracket(ReadOnlySpan<char> knownTextBeforeWord)
    {
        // Only text after the last CR or LF counts, and a "]" at depth zero is ignored. So "a]b["
        // ends at depth 1 and returns true.
        var lineStart = knownTextBeforeWord.LastIndexOfAny('\r', '\n');
        var currentLine = lineStart >= 0 ? knownTextBeforeWord[(lineStart + 1)..] : knownTextBeforeWord;
        var depth = 0;
        foreach (var character in currentLine)
        {
            if (character == '[')
            {
                depth++;
            }
            else if (character == ']' && depth > 0)
            {
                depth--;
            }
        }

        return depth > 0;
    }
}
