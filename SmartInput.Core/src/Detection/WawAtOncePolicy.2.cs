using System;
using System.Collections.Generic;
using System.Text;

namespace SmartInput.Core.Detection;

/// <summary>
/// Decides which rule, if any, applies to a waw keystroke, given the keys of the word it
/// belongs to. The English word lookup is supplied by the caller, so this policy and the
/// detection layer share one word list.
/// </summary>
public static class WawAtOncePolicy
{
    /// <summary>
    /// Returns the rule that applies to the waw keystroke ending <paramref name="token"/>.
    /// <paramref name="token"/> holds the keys of the current word so far.
    /// <paramref name="previousWordIsEnglish"/> tells whether the preceding word reads as
    /// English. <paramref name="isEnglishWord"/> checks a lower-case string against the
    /// English word list.
    /// </summary>
    public static WawAtOnceRule Withheld(bool enabled, IReadOnlyList<WawAtOnceKey> token,
        bool previousWordIsEnglish, Func<string, bool> isEnglishWord)
    {
        // Disabled or empty tokens return None before any lookup is called.
        if (!enabled || token.Count == 0)
        {
            return WawAtOnceRule.None;
        }

        // Any key in the token that is not a word character decides the rule.
        foreach (var key in token)
        {
            // Word-character check runs before the capital check, so a token with both yields
            // NonWordCharacter; order of these loops sets rule precedence.
            if (!key.IsPersianWordCharacter)
            {
                return WawAtOnceRule.NonWordCharacter;
            }
        }

        // Any capital typed on a key without a Persian letter decides the rule.
        foreach (var key in token)
        {
            if (key.IsCapitalOnNonPersianKey)
            {
                return WawAtOnceRule.CapitalOnNonPersianKey;
            }
        }

        // Collect the token's ASCII letters in lower case. If they form an English word
        // of at least two letters after an English word, the English prefix rule applies.
        var prefix = new StringBuilder(token.Count);
        foreach (var key in token)
        {
            // Non-letter keys are skipped rather than ending the collection, so the letters join
            // across them.
            if (char.IsAsciiLetter(key.Latin))
            {
                prefix.Append(char.ToLowerInvariant(key.Latin));
            }
        }

        // All three checks must pass; the lookup runs last and only after an English previous word
        // with at least two letters, so a single letter like "a" never counts. Example: keys d, o
        // give "do".
        return previousWordIsEnglish && prefix.Length >= 2 && isEnglishWord(prefix.ToString())
            ? WawAtOnceRule.EnglishWordPrefix
            : WawAtOnceRule.None;
    }
}
