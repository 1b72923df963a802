using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Text.Localization;

/// <summary>
/// The interface texts, the language they are shown in and the rules that keep them correct.
/// </summary>
public static class TextCatalog
{
    /// <summary>
    /// Volatile so a language set on one thread is seen by readers on others without a lock; each
    /// read takes one whole value.
    /// </summary>
    private static volatile UiLanguage _language = UiLanguage.English;

    // A Latin path inside a Persian sentence must not be mirrored with it - the invisible U+2068 starts a
    // run whose direction is taken from its own first letter.
    /// <summary>The characters that isolate an English value inside Persian text.</summary>
    public const char LeftToRightIsolate = '\u2066';

    /// <summary>The character that isolates a value inside Persian text.</summary>
    public const char FirstStrongIsolate = '\u2068';

    /// <summary>The character that isolates a Persian value inside English text.</summary>
    public const char RightToLeftIsolate = '\u2067';

    /// <summary>The character that closes an isolated value.</summary>
    public const char PopDirectionalIsolate = '\u2069';

    /// <summary>The language whose words the options window and the notifications are built from.</summary>
    public static UiLanguage Language
    {
        get => _language;
        // Every assignment goes through Resolve, so an undefined enum value read from settings
        // never becomes the current language.
        set => _language = Resolve(value);
    }

    /// <summary>True when the interface is shown in Persian.</summary>
    public static bool IsPersian => _language == UiLanguage.Persian;

    /// <summary>Maps a value read from the settings file onto a language this build has.</summary>
    public static UiLanguage Resolve(UiLanguage stored)
    {
        // Enum.IsDefined rejects any number cast into the enum that has no named member, so such a
        // value falls back to English.
        return Enum.IsDefined(stored) ? stored : UiLanguage.English;
    }

    /// <summary>Chooses the text in the requested language, falling back to English.</summary>
    public static string Lookup<TKey>(TKey key, UiLanguage language,
        IReadOnlyDictionary<TKey, string> english, IReadOnlyDictionary<TKey, string> persian)
        where TKey : struct, Enum
    {
        // An empty Persian entry counts as missing and drops through to English rather than
        // showing a blank label.
        if (language == UiLanguage.Persian && persian.TryGetValue(key, out string? text) && text.Length > 0)
        {
            return text;
        }

        // With neither text present the enum member's name is shown, so a missing entry stays
        // visible instead of throwing.
        return english.TryGetValue(key, out string? fallback) && fallback.Length > 0 ? fallback : key.ToString();
    }

    /// <summary>
    /// Fills in the <c>{0}</c>, <c>{1}</c> ... placeholders.
    /// </summary>
    public static string Format(string template, IReadOnlyList<object?> values, bool isolate)
    {
        StringBuilder result = new(template.Length + 32);
        foreach (TemplatePart part in Parse(template))
        {
            if (!part.IsValue)
            {
                result.Append(part.Text);
                continue;
            }

            // A placeholder past the end of the values is an error rather than an empty string, so
            // a template that names more values than it was given fails loudly.
            if (part.Value >= values.Count)
            {
                throw new FormatException($"The template uses {{{part.Value}}} but has {values.Count} value(s).");
            }

            string text = Convert.ToString(values[part.Value], CultureInfo.InvariantCulture) ?? string.Empty;
            // A value that already carries its own isolate pair is left as it is, so formatting a
            // formatted value does not nest a second pair.
            if (isolate && !IsIsolated(text))
            {
                // Example: "{0}" with a Latin path gives U+2068 path U+2069, while a Persian
                // phrase opens with U+2067 instead.
                result.Append(OpeningIsolate(text)).Append(text).Append(PopDirectionalIsolate);
            }
            else
            {
                result.Append(text);
            }
        }

        return result.ToString();
    }

    /// <summary>Splits a template into its parts.</summary>
    public static IReadOnlyList<TemplatePart> Parse(string template)
    {
        List<TemplatePart> parts = [];
        StringBuilder fixedText = new();
        for (int position = 0; position < template.Length; position++)
        {
            char character = template[position];
            // "{{" and "}}" are escapes for literal braces, checked before a lone brace is treated
            // as a value or an error.
            if (character == '{' && position + 1 < template.Length && template[position + 1] == '{')
            {
                fixedText.Append('{');
                position++;
                continue;
            }

            if (character == '}' && position + 1 < template.Length && template[position + 1] == '}')
            {
                fixedText.Append('}');
                position++;
                continue;
            }

            // A single "}" that is not doubled can never close anything here, because a value's
            // closing brace is skipped by the jump below.
            if (character == '}')
            {
                throw new FormatException($"Unmatched '}}' at {position} in \"{template}\".");
            }

            if (character != '{')
            {
                fixedText.Append(character);
                continue;
            }

            int closing = template.IndexOf('}', position + 1);
            string? name = closing < 0 ? string.Empty : template.Substring(position + 1, closing - position - 1);
            // Only one or two ASCII digits are accepted, so names, format specifiers like "{0:N}"
            // or "{ 0 }" and numbers above 99 are all rejected.
            if (name.Length == 0 || name.Length > 2 || !name.All(char.IsAsciiDigit))
            {
                string? detail = closing < 0 ? template[position..] : template.Substring(position, closing + 1 - position);
                throw new FormatException($"Only {{n}} is a value; found \"{detail}\" in \"{template}\".");
            }

            // Pending fixed text is flushed before each value, so parts keep their order and
            // adjacent values produce no empty text part.
            if (fixedText.Length > 0)
            {
                parts.Add(new TemplatePart(fixedText.ToString(), Value: -1));
                fixedText.Clear();
            }

            parts.Add(new TemplatePart(string.Empty, int.Parse(name, CultureInfo.InvariantCulture)));
            // The loop's increment then steps past the closing brace.
            position = closing;
        }

        if (fixedText.Length > 0)
        {
            parts.Add(new TemplatePart(fixedText.ToString(), Value: -1));
        }

        return parts;
    }

    /// <summary>The placeholder numbers in a template.</summary>
    public static IReadOnlySet<int> Placeholders(string template)
    {
        return Parse(template).Where(part => part.IsValue).Select(part => part.Value).ToHashSet();
    }

    /// <summary>Finds what is wrong with a pair of translation tables.</summary>
    public static IReadOnlyList<string> FindProblems(IEnumerable<string> keys,
        IReadOnlyDictionary<string, string> english, IReadOnlyDictionary<string, string> persian,
        IReadOnlyCollection<string>? sameInBothLanguages = null)
    {
        List<string> problems = [];
        List<string> all = keys.ToList();
        foreach (string key in all)
        {
            bool hasEnglish = english.TryGetValue(key, out string? englishText) && !string.IsNullOrWhiteSpace(englishText);
            bool hasPersian = persian.TryGetValue(key, out string? persianText) && !string.IsNullOrWhiteSpace(persianText);
            if (!hasEnglish)
            {
                problems.Add($"{key}: no English text.");
            }

            if (!hasPersian)
            {
                problems.Add($"{key}: no Persian text.");
            }

            if (!hasEnglish || !hasPersian)
            {
                continue;
            }

            string englishValue = englishText!;
            string persianValue = persianText!;
            IReadOnlySet<int> englishPlaceholders;
            IReadOnlySet<int> persianPlaceholders;
            try
            {
                englishPlaceholders = Placeholders(englishValue);
                persianPlaceholders = Placeholders(persianValue);
            }
            catch (FormatException exception)
            {
                problems.Add($"{key}: {exception.Message}");
                continue;
            }

            // The two languages must use the same set of numbers; order and repetition inside each
            // text do not matter.
            if (!englishPlaceholders.SetEquals(persianPlaceholders))
            {
                problems.Add($"{key}: English uses {{{string.Join("}, {", englishPlaceholders.Order())}}} "
                    + $"and Persian uses {{{string.Join("}, {", persianPlaceholders.Order())}}}.");
            }

            // Checked on the English side only; once the sets are equal the Persian side has the
            // same numbers. Example: {0} and {2} fails because the count is 2 but 1 is absent.
            if (!englishPlaceholders.SetEquals(Enumerable.Range(0, englishPlaceholders.Count)))
            {
                problems.Add($"{key}: values must be numbered from {{0}} without gaps.");
            }

            // Texts listed as the same in both languages still get the placeholder checks above
            // but skip the copy, letter and style checks.
            if (sameInBothLanguages?.Contains(key) == true)
            {
                continue;
            }

            if (string.Equals(englishValue, persianValue, StringComparison.Ordinal))
            {
                problems.Add($"{key}: the Persian text is a copy of the English.");
            }

            if (!persianValue.Any(IsPersianLetter))
            {
                problems.Add($"{key}: the Persian text has no Persian letter.");
            }

            problems.AddRange(PersianStyleProblems(persianValue).Select(problem => $"{key}: {problem}"));
        }

        // Entries whose key is not in the given list are reported once each, even when they appear
        // in both tables.
        foreach (string extra in english.Keys.Concat(persian.Keys).Distinct().Except(all))
        {
            problems.Add($"{extra}: in a table but not a key.");
        }

        return problems;
    }

    /// <summary>Finds what is wrong with a pair of enum-keyed translation tables.</summary>
    public static IReadOnlyList<string> FindProblems<TKey>(IReadOnlyDictionary<TKey, string> english,
        IReadOnlyDictionary<TKey, string> persian, IReadOnlyCollection<TKey>? sameInBothLanguages = null)
        where TKey : struct, Enum
    {
        // Enum keys become their names, so the string overload reports every enum member,
        // including any with no entry in either table.
        return FindProblems(
            Enum.GetNames<TKey>(),
            english.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value),
            persian.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value),
            sameInBothLanguages?.Select(key => key.ToString()).ToList());
    }

    /// <summary>What is wrong with a Persian interface text.</summary>
    public static IReadOnlyList<string> PersianStyleProblems(string text)
    {
        List<string> problems = [];
        if (text.IndexOfAny([',', ';', '?']) >= 0)
        {
            problems.Add("uses an English , ; or ? - write ، ؛ ؟");
        }

        if (text.Contains('!'))
        {
            problems.Add("uses !, which interface text never does");
        }

        if (text.Contains('"'))
        {
            problems.Add("uses straight quotes - quote a label with « »");
        }

        if (text.IndexOfAny(['ي', 'ك']) >= 0)
        {
            problems.Add("uses the Arabic ي or ك - write ی and ک");
        }

        if (MiWithSpace.IsMatch(text))
        {
            problems.Add("writes می or نمی with a space - join it with a half-space (U+200C)");
        }

        // The half-space form counts only before a space or at the end, so ه and a half-space
        // followed by a longer suffix is not reported.
        if (text.Contains("ه\u200Cی ", StringComparison.Ordinal) || text.EndsWith("ه\u200Cی", StringComparison.Ordinal))
        {
            problems.Add("writes the ezafe as ه\u200Cی - write هٔ");
        }

        if (text.Contains("\u200C ", StringComparison.Ordinal) || text.Contains(" \u200C", StringComparison.Ordinal))
        {
            problems.Add("has a half-space next to a space");
        }

        if (SpaceBeforePunctuation.IsMatch(text))
        {
            problems.Add("has a space before punctuation");
        }

        if (text.Contains("  ", StringComparison.Ordinal))
        {
            problems.Add("has a double space");
        }

        // The length check guards the index into an empty text.
        if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1])))
        {
            problems.Add("starts or ends with a space");
        }

        return problems;
    }

    /// <summary>True for a character from the Arabic Unicode block, where Persian letters live.</summary>
    public static bool IsPersianLetter(char c)
    {
        // The range covers the whole U+0600 to U+06FF block, and IsLetter drops its digits and
        // punctuation.
        return c is >= '؀' and <= '\u06FF' && char.IsLetter(c);
    }

    /// <summary>
    /// True for a value that reads as prose: an integer, a grouped count or a Persian phrase.
    /// </summary>
    public static bool IsProseValue(object? value)
    {
        if (value is sbyte or byte or short or ushort or int or uint or long or ulong)
        {
            return true;
        }

        if (value is string text && IsGroupedCount(text))
        {
            return true;
        }

        // Any other value is converted to text and counts only as a Persian phrase; Latin text,
        // decimals and paths fall through as false.
        return value is not null && IsPersianPhrase(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
    }

    /// <summary>
    /// ASCII digits grouped with the Persian thousands separator, at least three characters long and
    /// starting and ending with a digit.
    /// </summary>
    private static bool IsGroupedCount(string value)
    {
        // Example: "1٬250" passes; "1250" fails because it has no separator, and "٬12" fails
        // because it starts with one.
        return value.Length >= 3
               && char.IsAsciiDigit(value[0])
               && char.IsAsciiDigit(value[^1])
               && value.Contains(ThousandsSeparator, StringComparison.Ordinal)
               && value.All(c => char.IsAsciiDigit(c) || c == ThousandsSeparator[0]);
    }

    /// <summary>A Persian phrase that stays a phrase: a letter of its own and no path separator.</summary>
    public static bool IsPersianPhrase(string value)
    {
        return value.Any(IsPersianLetter) && value.IndexOfAny(PathSeparators) < 0;
    }

    /// <summary>The isolate to open a value with - right-to-left for a Persian phrase, first-strong otherwise.</summary>
    public static char OpeningIsolate(string value)
    {
        return IsPersianPhrase(value) ? RightToLeftIsolate : FirstStrongIsolate;
    }

    /// <summary>True when a value carries its own direction marks.</summary>
    public static bool IsIsolated(string value)
    {
        // First and last characters are tested cheaply before the depth walk.
        if (value.Length < 2 || value[0] is not (LeftToRightIsolate or RightToLeftIsolate or FirstStrongIsolate) || value[^1] != PopDirectionalIsolate)
        {
            return false;
        }

        int depth = 0;
        for (int position = 0; position < value.Length; position++)
        {
            if (value[position] is LeftToRightIsolate or RightToLeftIsolate or FirstStrongIsolate)
            {
                depth++;
            }
            else if (value[position] == PopDirectionalIsolate && --depth == 0)
            {
                // The first isolate that closes back to depth zero must be the last character;
                // otherwise, as in two isolated runs side by side, the whole value is not one
                // isolate.
                return position == value.Length - 1;
            }
        }

        return false;
    }

    // ZWNJ between می and the verb, never a space.
    private static readonly Regex MiWithSpace = new("(?<![\\p{L}\u200C])ن?می (?=\\p{L})", RegexOptions.CultureInvariant);

    /// <summary>
    /// Covers Persian and Latin full stops and colons, closing guillemets and closing parentheses.
    /// </summary>
    private static readonly Regex SpaceBeforePunctuation = new(" [،؛؟.:»)]", RegexOptions.CultureInvariant);

    /// <summary>The grouping separator of a Persian count.</summary>
    private const string ThousandsSeparator = "٬";

    // A value holding a path separator is never taken for a Persian phrase.
    private static readonly char[] PathSeparators = ['\\', '/'];
}
