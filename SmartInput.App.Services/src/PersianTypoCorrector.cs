using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;

namespace SmartInput.App.Services;

/// <summary>
/// Corrects a Persian word that is one slip away from a known word: a letter dropped, doubled,
/// swapped with its neighbour or replaced. A word with no such neighbour, or with more than one,
/// is left alone rather than guessed at.
/// </summary>
internal sealed class PersianTypoCorrector
{
    /// <summary>Words shorter than this have too many neighbours to correct safely.</summary>
    private const int MinimumLength = 3;

    private const string PersianLetters = "آابپتثجچحخدذرزژسشصضطظعغفقکگلمنوهی";

    private readonly LexiconStore _lexicon;

    public PersianTypoCorrector(LexiconStore lexicon)
    {
        _lexicon = lexicon;
    }

    /// <summary>A letter of the Arabic block; Persian digits, punctuation and marks are not.</summary>
    public static bool IsPersianLetter(char character)
        => character is >= '\u0600' and <= '\u06FF' && char.IsLetter(character);

    public bool TryCorrect(string word, out string corrected)
    {
        corrected = string.Empty;
        if (word.Length < MinimumLength || !word.All(IsPersianLetter) || IsKnown(word))
        {
            return false;
        }

        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in Neighbours(word))
        {
            if (candidate.Length >= MinimumLength && IsKnown(candidate) && found.Add(candidate) && found.Count > 1)
            {
                return false;
            }
        }

        if (found.Count == 0)
        {
            return false;
        }

        corrected = found.First();
        return true;
    }

    private bool IsKnown(string word)
        => _lexicon.IsBuiltinWord(word, DetectedLanguage.Persian)
            || _lexicon.IsUserExactMatch(word, DetectedLanguage.Persian);

    /// <summary>Every word one deletion, swap, substitution or insertion away.</summary>
    private static IEnumerable<string> Neighbours(string word)
    {
        for (var index = 0; index < word.Length; index++)
        {
            yield return word.Remove(index, 1);
            if (index + 1 < word.Length)
            {
                var swapped = word.ToCharArray();
                (swapped[index], swapped[index + 1]) = (swapped[index + 1], swapped[index]);
                yield return new string(swapped);
            }

            foreach (var letter in PersianLetters)
            {
                if (letter != word[index])
                {
                    yield return string.Concat(word.AsSpan(0, index), [letter], word.AsSpan(index + 1));
                }
            }
        }

        for (var index = 0; index <= word.Length; index++)
        {
            foreach (var letter in PersianLetters)
            {
                yield return word.Insert(index, letter.ToString());
            }
        }
    }
}
