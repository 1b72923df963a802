using SmartInput.Core.Text;

namespace SmartInput.Windows.Input;

/// <summary>
/// The Unicode direction controls the injector types: the right-to-left embedding that holds a
/// Persian word or paragraph, the left-to-right mark that anchors punctuation to a Latin word,
/// and the isolates around a translation. Which characters count as direction controls, and
/// which paragraph starts may be rewritten, is <see cref="ParagraphDirectionPolicy"/>'s rule.
/// </summary>
public static class BidiControlCharacters
{
    public const char RightToLeftEmbedding = ParagraphDirectionPolicy.RightToLeftEmbedding;
    public const char PopDirectionalFormatting = '\u202C';
    private const char LeftToRightMark = '\u200E';
    private const char LeftToRightIsolate = '\u2066';
    private const char RightToLeftIsolate = '\u2067';
    private const char PopDirectionalIsolate = '\u2069';

    /// <summary>Whether the character is one of the invisible direction controls.</summary>
    public static bool IsDirectionControl(char character) => ParagraphDirectionPolicy.IsDirectionMark(character);

    /// <summary>The text without any direction control.</summary>
    public static string Remove(string text)
        => text.Any(IsDirectionControl) ? new string(text.Where(character => !IsDirectionControl(character)).ToArray()) : text;

    /// <summary>
    /// Whether the text read before the source ends with the rest of the typed text, direction
    /// controls aside; an empty rest of the typed text proves nothing.
    /// </summary>
    public static bool EndsWithPrecedingText(string textBeforeSource, string precedingText)
    {
        var preceding = Remove(precedingText);
        return preceding.Length > 0 && Remove(textBeforeSource).EndsWith(preceding, StringComparison.Ordinal);
    }

    /// <summary>The text inside a right-to-left or left-to-right isolate.</summary>
    public static string Isolate(string text, bool rightToLeft)
        => $"{(rightToLeft ? RightToLeftIsolate : LeftToRightIsolate)}{text}{PopDirectionalIsolate}";

    /// <summary>The text followed by a left-to-right mark, which keeps punctuation beside the Latin word before it.</summary>
    public static string AppendLeftToRightMark(string text) => text + LeftToRightMark;

    /// <summary>The text opened by a right-to-left embedding; the embedding is closed later by <see cref="PopDirectionalFormatting"/>.</summary>
    public static string StartRightToLeftEmbedding(string text) => RightToLeftEmbedding + text;

    /// <summary>
    /// Anchors punctuation that ends the text right after a Latin letter with a left-to-right
    /// mark, so the embedding the text goes into does not move it to the other side of the word.
    /// </summary>
    public static string StabilizeTerminalLeftToRightPunctuation(string text)
    {
        int start = text.Length;
        while (start > 0 && char.IsPunctuation(text[start - 1])) start--;
        return start < text.Length && start > 0 && char.IsAsciiLetter(text[start - 1])
            ? AppendLeftToRightMark(text)
            : text;
    }

    /// <summary>The text without the embedding and the marks the stabilization put in it.</summary>
    public static string RemoveParagraphStabilization(string text)
        => new(text.Where(character => character is not (RightToLeftEmbedding or PopDirectionalFormatting or LeftToRightMark)).ToArray());

    /// <summary>
    /// Whether the paragraph, which ends with the source, reads left to right before it — its
    /// first strong letter is Latin — so an embedding at its start turns it right to left.
    /// </summary>
    public static bool CanPromoteParagraphToRightToLeft(string paragraphPrefix, string source)
    {
        if (!paragraphPrefix.EndsWith(source, StringComparison.Ordinal)) return false;
        foreach (var character in paragraphPrefix[..^source.Length])
        {
            if (char.IsAsciiLetter(character) || character is >= '\u00C0' and <= '\u024F' && char.IsLetter(character)) return true;
            if (character is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFC' && char.IsLetter(character)) return false;
        }
        return false;
    }

    /// <summary>
    /// Whether the start of the paragraph before the source may be typed again inside the
    /// embedding: <see cref="ParagraphDirectionPolicy.EvaluateRewrite"/>, direction controls aside.
    /// </summary>
    public static bool CanRewriteParagraphPrefix(string paragraphPrefix, string source)
        => paragraphPrefix.EndsWith(source, StringComparison.Ordinal)
           && ParagraphDirectionPolicy.EvaluateRewrite(Remove(paragraphPrefix[..^source.Length])).Allowed;
}
