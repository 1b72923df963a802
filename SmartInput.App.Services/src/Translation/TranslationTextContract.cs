using System.Text;
using SmartInput.Windows.Input;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// The text contract between the document and a provider: what is sent (the selection without
/// direction controls and its trailing paragraph mark) and what may come back to be written (no
/// control characters, and no more lines than were sent, so a model's commentary or a broken
/// paragraph never reaches the document).
/// </summary>
internal static class TranslationTextContract
{
    public static string PrepareSource(string text)
        => BidiControlCharacters.Remove(text).TrimEnd('\r', '\n');

    /// <summary>The translation ready to write, or null when it breaks the contract.</summary>
    public static string? ValidateAndNormalize(string source, string translated)
    {
        string text = BidiControlCharacters.Remove(translated ?? string.Empty)
            .Trim()
            .Normalize(NormalizationForm.FormC);
        if (text.Length == 0)
            return null;
        if (text.Any(character => char.IsControl(character) && character is not ('\r' or '\n' or '\t')))
            return null;
        return LineCount(text) > LineCount(source) ? null : text;
    }

    private static int LineCount(string text) => text.Count(character => character == '\n') + 1;
}
