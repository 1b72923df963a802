/*
 * Returns the WawAtOnceRule that applies to a token of keys, checking in a fixed order. Disabled
 * or empty input gives None. Then any key that is not a Persian word character gives
 * NonWordCharacter, and any capital on a non-Persian key gives CapitalOnNonPersianKey. Last, the
 * token's Latin letters are tested as an English word.
 */
using System.Text;

namespace SmartInput.Core.Detection;

public readonly record struct WawAtOnceKey(
    char Latin,
    bool IsPersianWordCharacter,
    bool IsCapitalOnNonPersianKey);

public static class WawAtOncePolicy
{
    public static WawAtOnceRule Withheld(
        bool enabled,
        IReadOnlyList<WawAtOnceKey> token,
        bool previousWordIsEnglish,
        Func<string, bool> isEnglishWord)
    {
        if (!enabled || token.Count == 0)
        {
            return WawAtOnceRule.None;
        }

        foreach (var key in token)
        {
            if (!key.IsPersianWordCharacter)
            {
                return WawAtOnceRule.NonWordCharacter;
            }
        }

        foreach (var key in token)
        {
            if (key.IsCapitalOnNonPersianKey)
            {
                return WawAtOnceRule.CapitalOnNonPersianKey;
            }
        }

        // Non-letter Latin keys are dropped and letters are lowercased, so keys 'I','s' give "is".
        // isEnglishWord runs only when the previous word is English and at least two letters
        // remain.
        var latinPrefix = new StringBuilder(token.Count);
        foreach (var key in token)
        {
            if (char.IsAsciiLetter(key.Latin))
            {
                latinPrefix.Append(char.ToLowerInvariant(key.Latin));
            }
        }

        return previousWordIsEnglish && latinPrefix.Length >= 2 &&
               isEnglishWord(latinPrefix.ToString())
            ? WawAtOnceRule.EnglishWordPrefix
            : WawAtOnceRule.None;
    }
}
