using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;

namespace SmartInput.Core.Detection;

/// <summary>
/// Recognises Persian word forms that the dictionaries do not list as such: a curated short word,
/// or a known base followed by one or more suffixes from <see cref="LexiconStore.PersianSuffixes"/>.
/// </summary>
public static class PersianFormPolicy
{
    private const char ZeroWidthNonJoiner = '\u200C';

    /// <summary>The curated classification alone: a listed Persian priority short word.</summary>
    public static PersianFormKind Classify(LexiconStore lexicon, string target)
        => lexicon.IsPersianPriorityShortWord(target) ? PersianFormKind.CuratedShortWord : PersianFormKind.None;

    /// <summary>
    /// The curated classification, then suffix analysis: the target splits into a base and at most
    /// <see cref="DecisionPolicy.DerivedPersianFormMaximumChain"/> suffixes, each allowed to follow
    /// the one before it, and the base is a known Persian word (or a listed preposition) of at
    /// least <see cref="DecisionPolicy.DerivedPersianFormMinimumBase"/> letters, or
    /// <see cref="DecisionPolicy.DerivedPersianFormMinimumBaseForOneLetterSuffix"/> when a
    /// one-letter suffix is attached to it.
    /// </summary>
    public static PersianFormKind ClassifyWordForm(LexiconStore lexicon, string target, DecisionPolicy policy)
    {
        var curated = Classify(lexicon, target);
        if (curated != PersianFormKind.None)
        {
            return curated;
        }

        var depth = SuffixDepth(lexicon, target, policy, following: null, remaining: policy.DerivedPersianFormMaximumChain);
        return depth switch
        {
            1 => PersianFormKind.BasePlusSuffix,
            > 1 => PersianFormKind.BasePlusSuffixChain,
            _ => PersianFormKind.None
        };
    }

    /// <summary>
    /// The fewest suffixes that split <paramref name="word"/> into a valid base, or 0 when none
    /// does. <paramref name="following"/> is the suffix already taken off the end, which the
    /// suffix found here must be allowed to precede.
    /// </summary>
    private static int SuffixDepth(LexiconStore lexicon, string word, DecisionPolicy policy, PersianSuffixRule? following, int remaining)
    {
        if (remaining <= 0)
        {
            return 0;
        }

        var best = 0;
        foreach (var rule in lexicon.PersianSuffixes)
        {
            if (following is not null && following.MayFollow.Count > 0 && !following.MayFollow.Contains(rule.Form))
            {
                continue;
            }

            if (!TrySplit(word, rule, out var stem))
            {
                continue;
            }

            if (IsBase(lexicon, stem, rule, policy))
            {
                return 1;
            }

            var deeper = SuffixDepth(lexicon, stem, policy, rule, remaining - 1);
            if (deeper > 0 && (best == 0 || deeper + 1 < best))
            {
                best = deeper + 1;
            }
        }

        return best;
    }

    private static bool TrySplit(string word, PersianSuffixRule rule, out string stem)
    {
        stem = string.Empty;
        if (!word.EndsWith(rule.Form, StringComparison.Ordinal) || word.Length <= rule.Form.Length)
        {
            return false;
        }

        var before = word[..^rule.Form.Length];
        var joined = before[^1] == ZeroWidthNonJoiner;
        if (joined ? rule.Zwnj == PersianSuffixZwnj.Never : rule.Zwnj == PersianSuffixZwnj.Required)
        {
            return false;
        }

        stem = joined ? before[..^1] : before;
        return stem.Length > 0 && rule.AttachesAfter switch
        {
            PersianSuffixAttachment.Vowel => IsVowelLetter(stem[^1]),
            PersianSuffixAttachment.Consonant => !IsVowelLetter(stem[^1]),
            _ => true
        };
    }

    private static bool IsBase(LexiconStore lexicon, string stem, PersianSuffixRule rule, DecisionPolicy policy)
    {
        if (lexicon.IsPersianPrepositionBase(stem))
        {
            return true;
        }

        var minimum = Math.Max(rule.MinimumBase, rule.Form.Length == 1
            ? policy.DerivedPersianFormMinimumBaseForOneLetterSuffix
            : policy.DerivedPersianFormMinimumBase);
        return stem.Length >= minimum
            && (lexicon.IsBuiltinWord(stem, DetectedLanguage.Persian)
                || lexicon.IsUserExactMatch(stem, DetectedLanguage.Persian));
    }

    private static bool IsVowelLetter(char letter) => letter is 'ا' or 'آ' or 'و' or 'ی' or 'ه';
}
