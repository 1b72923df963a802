using System.Globalization;
using System.Text.RegularExpressions;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Detection;

/// <summary>
/// A number typed while on the English layout and the same number after it converts to Persian is
/// not a language switch at all: it is the digit row's character and its Persian twin.
/// </summary>
public static partial class PersianDigitPolicy
{
    /// <summary>Longest run of digits kept as a number.</summary>
    public const int MaxDigits = 6;

    /// <summary>A number of up to six digits not starting with zero, with an optional decimal part or one thousands group, and an optional trailing '.' or ','.</summary>
    [GeneratedRegex(@"^[1-9][0-9]{0,5}(?:\.[0-9]{1,6}|,[0-9]{3})?[.,]?$", RegexOptions.CultureInvariant)]
    private static partial Regex Shape();

    /// <summary>
    /// True for a digit run, optionally with a decimal part or one comma-separated three-digit
    /// group, and an optional trailing '.' or ','.
    /// </summary>
    public static bool IsEligibleShape(string? token)
        => !string.IsNullOrEmpty(token) && Shape().IsMatch(token);

    /// <summary>
    /// Whether Persian digits are allowed: with Persian priority unless the previous word is
    /// English, never with English priority, and otherwise only after a Persian word.
    /// </summary>
    public static bool Allows(AmbiguousInputPriority priority, bool previousWordIsPersian, bool previousWordIsEnglish)
        => priority switch
        {
            AmbiguousInputPriority.Persian => !previousWordIsEnglish,
            AmbiguousInputPriority.English => false,
            _ => previousWordIsPersian,
        };

    /// <summary>
    /// True when <paramref name="target"/> is <paramref name="source"/>'s digits written as
    /// non-ASCII decimal digits: same positions, same values. Interior punctuation must turn into
    /// other punctuation, and trailing punctuation must stay the same character.
    /// </summary>
    public static bool IsDigitForm(string source, string target)
    {
        // The length check lets the loop compare position by position; a source that fails the
        // shape is never a number, whatever the target holds.
        if (!IsEligibleShape(source) || target.Length != source.Length)
        {
            return false;
        }
        for (int i = 0; i < source.Length; i++)
        {
            char s = source[i];
            char t = target[i];
            if (char.IsAsciiDigit(s))
            {
                // An ASCII digit in the target means nothing converted; otherwise the target must
                // be a decimal digit of the same value, so '7' pairs only with a seven from
                // another script.
                if (char.IsAsciiDigit(t)
                    || char.GetUnicodeCategory(t) != UnicodeCategory.DecimalDigitNumber
                    || (int)char.GetNumericValue(t) != s - '0')
                {
                    return false;
                }
                continue;
            }
            // Trailing punctuation must be carried along unchanged; interior punctuation must be
            // replaced by a different punctuation character.
            if (i == source.Length - 1 ? t != s : t == s || !char.IsPunctuation(t))
            {
                return false;
            }
        }
        return true;
    }
}
