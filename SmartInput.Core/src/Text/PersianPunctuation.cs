using System.Text;

namespace SmartInput.Core.Text;

/// <summary>
/// The fixed punctuation set followed by Persian typing workflows.
/// This intentionally does not replace the user's keyboard layout.
/// </summary>
public static class PersianPunctuation
{
    public const char Comma = '،'; // U+060C
    public const char Semicolon = '؛'; // U+061B
    public const char QuestionMark = '؟'; // U+061F
    public const char PercentSign = '٪'; // U+066A

    private static readonly IReadOnlyDictionary<char, char> LocalizedCharacters = new Dictionary<char, char>
    {
        [','] = Comma,
        [';'] = Semicolon,
        ['?'] = QuestionMark,
        ['%'] = PercentSign
    };

    /// <summary>
    /// Inverts the map so Delocalize restores exactly the four ASCII characters Localize replaced.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, char> AsciiCharacters =
        LocalizedCharacters.ToDictionary(pair => pair.Value, pair => pair.Key);

    public static string Localize(string value) => Replace(value, LocalizedCharacters);

    public static string Delocalize(string value) => Replace(value, AsciiCharacters);

    public static bool TryLocalize(char value, out char localized)
        => LocalizedCharacters.TryGetValue(value, out localized);

    /// <summary>
    /// Indicates whether restoring a typed token can undo this localizer.
    /// Periods are deliberately outside this two-way policy.
    /// </summary>
    public static bool IsAsciiLocalizable(char value) => LocalizedCharacters.ContainsKey(value);

    private static string Replace(string value, IReadOnlyDictionary<char, char> replacements)
    {
        // The builder is only allocated at the first replacement; a string with nothing to replace
        // is returned as the same instance.
        StringBuilder? result = null;
        for (int i = 0; i < value.Length; i++)
        {
            if (!replacements.TryGetValue(value[i], out char replacement))
            {
                result?.Append(value[i]);
                continue;
            }

            // Copies the untouched prefix before the first replacement, since earlier characters
            // were not appended.
            result ??= new StringBuilder(value.Length).Append(value, 0, i);
            result.Append(replacement);
        }

        return result?.ToString() ?? value;
    }
}
