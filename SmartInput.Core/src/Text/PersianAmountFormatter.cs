/*
 * Finds the last amount typed before a currency word and rewrites it with Persian digits and
 * separators. TryExtractTrailing walks backward from the end of the text, first over the spaces
 * before the currency word and then over characters that may belong to an amount. It can
 * optionally require the amount to begin a word, then passes the candidate to TryFormat. TryFormat
 * parses the three accepted digit sets as ASCII, regroups the integer part in threes with
 * GroupInteger and converts the result with ToPersianDigits.
 */
using System.Text;

namespace SmartInput.Core.Text;

/// <summary>
/// Recognizes standalone amounts preceding a Persian currency word.
/// </summary>
public static class PersianAmountFormatter
{
    /// <summary>U+066C ARABIC THOUSANDS SEPARATOR.</summary>
    public const char GroupSeparator = '٬';

    /// <summary>U+066B ARABIC DECIMAL SEPARATOR.</summary>
    public const char DecimalSeparator = '٫';

    /// <summary>
    /// Same as the full overload with requireWordBoundary false, so an amount glued to preceding
    /// letters is still accepted.
    /// </summary>
    public static bool TryExtractTrailing(
        string textBeforeCurrency,
        out string source,
        out string spacing,
        out string formatted)
        => TryExtractTrailing(textBeforeCurrency, requireWordBoundary: false, out source, out spacing, out formatted);

    /// <summary>
    /// Extracts and formats the final standalone amount that is followed by spaces.
    /// </summary>
    public static bool TryExtractTrailing(
        string textBeforeCurrency,
        bool requireWordBoundary,
        out string source,
        out string spacing,
        out string formatted)
    {
        source = string.Empty;
        spacing = string.Empty;
        formatted = string.Empty;

        if (textBeforeCurrency.Length == 0)
        {
            return false;
        }

        int numberEnd = textBeforeCurrency.Length;
        // Only U+0020 counts as spacing; a tab right before the currency word leaves no spacing,
        // and the method returns false.
        while (numberEnd > 0 && textBeforeCurrency[numberEnd - 1] == ' ')
        {
            numberEnd--;
        }

        if (numberEnd == textBeforeCurrency.Length)
        {
            return false;
        }

        int numberStart = numberEnd;
        // This scan is broad and takes signs and separators from anywhere in the run; TryFormat
        // decides whether the run is a valid amount. For "cost 1500  " it stops at the space after
        // "cost", giving source "1500", spacing "  " and formatted "۱٬۵۰۰".
        while (numberStart > 0 && IsAmountCharacter(textBeforeCurrency[numberStart - 1]))
        {
            numberStart--;
        }

        if (numberStart == numberEnd)
        {
            return false;
        }

        if (requireWordBoundary && !StartsAtWordBoundary(textBeforeCurrency, numberStart))
        {
            return false;
        }

        string candidate = textBeforeCurrency[numberStart..numberEnd];
        if (!TryFormat(candidate, out formatted))
        {
            formatted = string.Empty;
            return false;
        }

        source = candidate;
        // The exact run of trailing spaces is returned so the caller can rebuild the text around
        // the formatted amount.
        spacing = textBeforeCurrency[numberEnd..];
        return true;
    }

    /// <summary>
    /// Formats a Latin, Arabic-Indic, or Persian-Indic amount with Persian separators.
    /// Groups are counted from the right.
    /// </summary>
    public static bool TryFormat(string value, out string formatted)
    {
        formatted = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string number = value.Trim();
        string sign = string.Empty;
        // Only one leading sign is removed, and it is kept as typed; a sign later in the string
        // fails the character checks below.
        if (number[0] is '+' or '-' or '−')
        {
            sign = number[0].ToString();
            number = number[1..];
        }

        var integer = new StringBuilder(number.Length);
        var fraction = new StringBuilder();
        bool hasFraction = false;
        foreach (char character in number)
        {
            if (TryGetDigit(character, out char digit))
            {
                (hasFraction ? fraction : integer).Append(digit);
                continue;
            }

            // Group separators are dropped and recomputed, so "1,2,3" formats as "۱۲۳"; after the
            // decimal point a separator, or a second point, is rejected.
            if (!hasFraction && character is ',' or '٬')
            {
                continue;
            }

            if (!hasFraction && character is '.' or '٫')
            {
                hasFraction = true;
                continue;
            }

            return false;
        }

        // Rejects input with no integer digits, such as ".5", and a point with nothing after it,
        // such as "12.".
        if (integer.Length == 0 || hasFraction && fraction.Length == 0)
        {
            return false;
        }

        string grouped = GroupInteger(integer.ToString());
        formatted = sign + ToPersianDigits(grouped);
        if (hasFraction)
        {
            formatted += DecimalSeparator + ToPersianDigits(fraction.ToString());
        }

        return true;
    }

    private static string GroupInteger(string digits)
    {
        // The leftmost group takes the remainder so the rest are full groups of three: "1234567"
        // gives "1٬234٬567", while "123456" has remainder 0 and gives "123٬456". Leading zeros are
        // kept, so "0012" becomes "0٬012".
        int firstGroupLength = digits.Length % 3;
        if (firstGroupLength == 0)
        {
            firstGroupLength = Math.Min(3, digits.Length);
        }

        var result = new StringBuilder(digits.Length + digits.Length / 3);
        result.Append(digits, 0, firstGroupLength);
        for (int offset = firstGroupLength; offset < digits.Length; offset += 3)
        {
            result.Append(GroupSeparator);
            result.Append(digits, offset, 3);
        }

        return result.ToString();
    }

    private static string ToPersianDigits(string value)
    {
        char[] characters = value.ToCharArray();
        for (int index = 0; index < characters.Length; index++)
        {
            if (characters[index] is >= '0' and <= '9')
            {
                // Shifts ASCII digits into the range starting at U+06F0; separators and signs pass
                // through unchanged.
                characters[index] = (char)('۰' + characters[index] - '0');
            }
        }

        return new string(characters);
    }

    /// <summary>
    /// Maps ASCII, U+06F0 to U+06F9 and U+0660 to U+0669 digits to ASCII, so parsing and grouping
    /// work on one digit set.
    /// </summary>
    private static bool TryGetDigit(char character, out char digit)
    {
        if (character is >= '0' and <= '9')
        {
            digit = character;
            return true;
        }

        if (character is >= '۰' and <= '۹')
        {
            digit = (char)('0' + character - '۰');
            return true;
        }

        if (character is >= '٠' and <= '٩')
        {
            digit = (char)('0' + character - '٠');
            return true;
        }

        digit = '\0';
        return false;
    }

    /// <summary>
    /// Indicates whether a candidate amount starts at a word boundary.
    /// </summary>
    public static bool StartsAtWordBoundary(string text, int index)
    {
        // The start of the text counts as a boundary; otherwise the preceding character must be
        // whitespace, an opening quote or bracket, or a bidirectional control mark.
        if (index <= 0)
        {
            return true;
        }

        char before = text[index - 1];
        return char.IsWhiteSpace(before)
            || before is '"' or '(' or '[' or '{' or '«' or '“'
            || IsDirectionMark(before);
    }

    private static bool IsDirectionMark(char character)
        => character is '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E')
            or (>= '\u2066' and <= '\u2069');

    private static bool IsAmountCharacter(char character)
        => character is '+' or ',' or '-' or '.' or '٫' or '٬' or '−'
            or (>= '0' and <= '9') or (>= '۰' and <= '۹') or (>= '٠' and <= '٩');
}
