/*
 * Converts one word between Latin keyboard characters and Persian letters by way of physical keys.
 * The en-us layout ties a character to a key, and each Persian target layout for the chosen
 * setting ties that key to its output. Both directions try the targets in order and return the
 * first complete conversion. If every target fails, they keep the refusal from the first failure.
 * The Try methods wrap the Map methods and turn the refusal into localized text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

internal static class ManualWordMapper
{
    /// <summary>
    /// Returns false with problem set to the localized message; on success problem is empty and
    /// text holds the result.
    /// </summary>
    public static bool TryToPersian(string word, SmartInput.Core.Settings.PersianKeyboardLayout mapping, out string text, out string problem)
    {
        var succeeded = MapToPersian(word, mapping, out text, out var refusal);
        problem = refusal?.Text ?? string.Empty;
        return succeeded;
    }

    public static bool MapToPersian(string word, SmartInput.Core.Settings.PersianKeyboardLayout mapping, out string text, [NotNullWhen(false)] out MessageRefusal? problem)
    {
        text = string.Empty;
        // This stays the answer only if GetPersianTargets yields no layouts, because lastProblem
        // is then still null.
        problem = new MessageRefusal(MessageKey.NoPersianMapping);
        if (!KeyboardLayoutRegistry.TryGetLayout("en-us", out var english))
        {
            problem = new MessageRefusal(MessageKey.NoEnglishMapping);
            return false;
        }
        MessageRefusal? lastProblem = null;
        foreach (var target in KeyboardLayoutRegistry.GetPersianTargets(mapping))
        {
            var builder = new StringBuilder(word.Length);
            var converted = true;
            foreach (var character in word)
            {
                // A character fails this target when en-us has no key for it, the key yields
                // anything other than exactly one character here, or that character is not a word
                // character. Output already built for this target is then discarded.
                if (!english.TryGetReverseMapping(character, out var key)
                    || target.MapKey(key) is not { Length: 1 } mapped
                    || !KeyboardLayoutDefinition.IsWordCharacter(mapped[0]))
                {
                    // ??= keeps the first failure across all targets, so a later target cannot
                    // replace the message.
                    lastProblem ??= new MessageRefusal(MessageKey.KeyHasNoPersianLetter, character);
                    converted = false;
                    break;
                }
                builder.Append(mapped);
            }
            if (converted)
            {
                text = builder.ToString();
                problem = null;
                return true;
            }
        }
        problem = lastProblem ?? problem;
        return false;
    }

    public static bool TryToLatin(string word, SmartInput.Core.Settings.PersianKeyboardLayout mapping, out string text, out string problem)
    {
        var succeeded = MapToLatin(word, mapping, out text, out var refusal);
        problem = refusal?.Text ?? string.Empty;
        return succeeded;
    }

    public static bool MapToLatin(string word, SmartInput.Core.Settings.PersianKeyboardLayout mapping, out string text, [NotNullWhen(false)] out MessageRefusal? problem)
    {
        text = string.Empty;
        problem = new MessageRefusal(MessageKey.NoLatinMapping);
        if (!KeyboardLayoutRegistry.TryGetLayout("en-us", out var english))
        {
            problem = new MessageRefusal(MessageKey.NoEnglishMapping);
            return false;
        }
        MessageRefusal? lastProblem = null;
        foreach (var target in KeyboardLayoutRegistry.GetPersianTargets(mapping))
        {
            var builder = new StringBuilder(word.Length);
            var converted = true;
            foreach (var character in word)
            {
                // Collects every key whose output here is exactly this character, reads the same
                // key on en-us, and keeps distinct single non-whitespace results; two keys giving
                // the same Latin letter count once.
                var candidates = target.Mappings
                    .Where(pair => pair.Value.Length == 1 && pair.Value[0] == character)
                    .Select(pair => english.MapKey(pair.Key))
                    .Where(candidate => candidate is { Length: 1 } && !char.IsWhiteSpace(candidate[0]))
                    .Distinct()
                    .ToArray();
                // None means no key produces the letter; two or more means the way back is
                // ambiguous, so this target is dropped.
                if (candidates.Length != 1)
                {
                    lastProblem ??= candidates.Length == 0
                        ? new MessageRefusal(MessageKey.LetterNotOnPersianKeys, character)
                        : new MessageRefusal(MessageKey.LetterAmbiguousBack, character);
                    converted = false;
                    break;
                }
                builder.Append(candidates[0]);
            }
            if (converted)
            {
                text = builder.ToString();
                problem = null;
                return true;
            }
        }
        problem = lastProblem ?? problem;
        return false;
    }

    /// <summary>
    /// Limited to the Arabic Unicode block and to letters within it, so digits and signs in that
    /// block return false.
    /// </summary>
    public static bool IsPersianLetter(char character)
        => character is >= '\u0600' and <= '\u06FF' && char.IsLetter(character);

    /// <summary>
    /// Only ASCII letters pass; accented Latin letters return false.
    /// </summary>
    public static bool IsLatinLetter(char character)
        => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
