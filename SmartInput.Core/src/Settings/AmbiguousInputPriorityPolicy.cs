using SmartInput.Core.Detection;

namespace SmartInput.Core.Settings;

/// <summary>
/// The automatic decision for a word that both languages recognize, taken from the chosen priority.
/// </summary>
public static class AmbiguousInputPriorityPolicy
{
    /// <summary>
    /// Whether a word recognized in both languages is converted. Null when the priority is neither English nor Persian
    /// or the word is not recognized in both; otherwise true only for a Persian priority.
    /// </summary>
    public static bool? ConvertsWordRecognizedInBoth(AmbiguousInputPriority priority, bool englishRecognized,
        bool persianRecognized)
    {
        // Any priority other than English or Persian, the contextual one included, gets no
        // decision from this overload.
        if (priority is not (AmbiguousInputPriority.English or AmbiguousInputPriority.Persian)
            || !englishRecognized || !persianRecognized)
        {
            return null;
        }

        // Returns false for English, meaning leave the word as typed.
        return priority == AmbiguousInputPriority.Persian;
    }

    /// <summary>Like the other overload, but a contextual priority converts when the surrounding words call for it.</summary>
    public static bool? ConvertsWordRecognizedInBoth(AmbiguousInputPriority priority, bool englishRecognized,
        bool persianRecognized, BilingualContext context)
    {
        if (priority != AmbiguousInputPriority.Contextual)
        {
            return ConvertsWordRecognizedInBoth(priority, englishRecognized, persianRecognized);
        }

        // Contextual only ever returns true or null, never false; null leaves the choice
        // elsewhere.
        if (!englishRecognized || !persianRecognized || !BilingualWordPolicy.ConvertsByContext(context))
        {
            return null;
        }

        return true;
    }

    /// <summary>True when an isolated letter is converted, which only a Persian priority does.</summary>
    public static bool ConvertsIsolatedLetter(AmbiguousInputPriority priority) =>
        priority == AmbiguousInputPriority.Persian;

    /// <summary>True when the waw is typed at once, which only a Persian priority does.</summary>
    public static bool TypesWawAtOnce(AmbiguousInputPriority priority) =>
        priority == AmbiguousInputPriority.Persian;
}
