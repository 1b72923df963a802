namespace SmartInput.Core.Detection;

/// <summary>
/// A token that is one letter held down: "aaaaa", "ddd-" (the key keeps repeating through trailing
/// punctuation too). Four repeats of the same letter in a row say the key was held, not typed.
/// </summary>
public static class HeldKeyPolicy
{
    /// <summary>The repeat count that means the key was held, not the word was typed.</summary>
    public const int RepeatsThatAreNoLongerAWord = 4;

    public const string BlockingReason =
        "The token repeats one letter more than any word does: a held key, not a word.";

    /// <summary>True when some letter in <paramref name="token"/> repeats at least four times in a row.</summary>
    public static bool LooksLikeAHeldKey(string token)
    {
        // A token shorter than four characters cannot hold four repeats.
        if (token.Length < RepeatsThatAreNoLongerAWord)
        {
            return false;
        }
        int run = 1;
        for (int i = 1; i < token.Length; i++)
        {
            // Only letter repeats count, so "1111" or "----" never reads as a held key; any other
            // character resets the run to one.
            if (token[i] == token[i - 1] && char.IsLetter(token[i]))
            {
                // The run counts the first letter too, so in "aaaa" the fourth 'a' brings it to
                // four and ends the scan early.
                if (++run >= RepeatsThatAreNoLongerAWord)
                {
                    return true;
                }
            }
            else
            {
                run = 1;
            }
        }
        return false;
    }
}
