namespace SmartInput.App.Services;

/// <summary>
/// The language of a word the controller has judged: the previous word's, and the one before it.
/// </summary>
internal enum StrongTypingLanguage
{
    Unknown,
    English,
    Persian
}

/// <summary>
/// What a fresh editor read said about the word the keys typed.
/// </summary>
internal enum VisibleTokenCheck
{
    /// <summary>The read could not be taken or did not show the word.</summary>
    Unreadable,

    /// <summary>The read shows the whole typed word as a standalone word.</summary>
    Confirmed
}

/// <summary>
/// The state of a converted word the buffer keeps for reopening.
/// </summary>
internal enum TokenState
{
    /// <summary>The word stands converted, as recorded.</summary>
    Committed
}

/// <summary>
/// An amount written before a currency unit, as it is replaced: the typed number and its spacing,
/// and the formatted Persian amount with the same spacing.
/// </summary>
internal sealed record AmountExpansion(string Source, string Target);

/// <summary>
/// The number the keys typed as the word before a currency unit: as typed, the spacing after it,
/// formatted as a Persian amount, and whether the keys saw its start.
/// </summary>
internal sealed record KeyBufferAmount(string Source, string Spacing, string Formatted, bool StartKnown);

/// <summary>
/// A punctuation key judged as it is pressed: the sign the key types, its Persian form, and
/// whether it ends a sentence.
/// </summary>
internal sealed record ImmediatePunctuation(string SourceText, string PersianText, bool EndsSentence);

/// <summary>
/// How a Persian word sets its paragraph's direction: whether the right-to-left mark goes before
/// it, the English start of the paragraph that is retyped behind the mark, why, and whether a
/// rewrite of that start was weighed at all.
/// </summary>
internal sealed record ParagraphDirectionPlan(bool WritesMark, string RewrittenStart, string Reason, bool RewriteConsidered)
{
    /// <summary>The paragraph already carries its mark: nothing is written again.</summary>
    public static ParagraphDirectionPlan AlreadyMarked { get; } =
        new(false, string.Empty, "the paragraph already carries its mark", false);
}
