using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>
/// What an Add word command amounted to.
/// </summary>
internal enum ExplicitAdditionOutcome
{
    /// <summary>The selection trims to nothing: empty or only white space.</summary>
    NothingSelected,

    /// <summary>More than one word was selected.</summary>
    MoreThanOneWord,

    /// <summary>The word has no recognizably Persian and no English letters.</summary>
    LanguageUnknown,

    /// <summary>The word was added to the personal dictionary.</summary>
    Added,

    /// <summary>An identical entry already exists in the personal dictionary.</summary>
    AlreadyInPersonal,

    /// <summary>The word is already in one of the built-in dictionaries.</summary>
    AlreadyBuiltIn,

    /// <summary>
    /// The dictionary refused the word for another stated reason; the result's
    /// <see cref="ExplicitAdditionResult.Message"/> says which.
    /// </summary>
    Rejected,

    /// <summary>The personal dictionary file could not be saved (<see cref="ExplicitAdditionResult.Message"/> has the detail).</summary>
    NotSaved
}

/// <summary>
/// What an Add word command amounted to, with the text to report and whether affected text can be
/// fetched now.
/// </summary>
internal sealed record ExplicitAdditionResult(
    ExplicitAdditionOutcome Outcome,
    string Message,
    string Word,
    EntryLanguage Language)
{
    /// <summary>An added word, or one already known: text left waiting as unresolved is fetchable now.</summary>
    public bool WordIsAvailable =>
        Outcome is ExplicitAdditionOutcome.Added
            or ExplicitAdditionOutcome.AlreadyInPersonal
            or ExplicitAdditionOutcome.AlreadyBuiltIn;
}

/// <summary>
/// Validates the selected text, detects its language and adds it to the personal dictionary,
/// while the tray dialog only shows the returned message.
/// </summary>
internal static class ExplicitWordAddition
{
    /// <summary>Validates <paramref name="selected"/>, adding it when it is one valid word.</summary>
    public static ExplicitAdditionResult Add(
        string selected,
        UserDictionaryService dictionary,
        ManualConversionReviewService review)
    {
        // Logs after every returning path, including the early validation ones. An exception other
        // than IOException or UnauthorizedAccessException escapes AddCore and is never logged as a
        // result.
        var result = AddCore(selected, dictionary, review);
        LogResult(result);

        return result;
    }

    private static ExplicitAdditionResult AddCore(
        string selected,
        UserDictionaryService dictionary,
        ManualConversionReviewService review)
    {
        // A null selection also lands here, and LogNothingSelected logs its length as 0.
        if (string.IsNullOrWhiteSpace(selected))
        {
            LogNothingSelected(selected);

            return new ExplicitAdditionResult(
                ExplicitAdditionOutcome.NothingSelected,
                SelectedWordPlanner.SelectFirst,
                string.Empty,
                EntryLanguage.Both);
        }

        var word = selected.Trim();

        // Leading and trailing white space is already trimmed, so only an inner break counts. "
        // dog\n" is one word, while "dog cat" and "dog\tcat" are not. A zero-width non-joiner
        // (U+200C) is neither white space nor a control character, so Persian words joined with it
        // pass.
        if (word.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            LogMoreThanOneWord(word);

            return new ExplicitAdditionResult(
                ExplicitAdditionOutcome.MoreThanOneWord,
                SelectedWordPlanner.SelectOne,
                word,
                EntryLanguage.Both);
        }

        var language = UserDictionaryService.DetectLanguage(word);
        LogLanguage(word, language);

        // An unknown language returns before the dictionary is touched, so nothing is saved or
        // removed from review.
        if (language == EntryLanguage.Both)
        {
            return new ExplicitAdditionResult(
                ExplicitAdditionOutcome.LanguageUnknown,
                MessageText.Get(MessageKey.WordLanguageUnknownNotAdded),
                word,
                language);
        }

        DictionaryAddResult result;

        try
        {
            // Only one term is passed, so Outcomes[0], when present, belongs to this word.
            result = dictionary.AddTermsDetailed(new[] { word }, language);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new ExplicitAdditionResult(
                ExplicitAdditionOutcome.NotSaved,
                MessageText.Format(MessageKey.WordNotAddedNotSaved, exception.Message),
                word,
                language);
        }

        // An empty outcome list counts as Rejected.
        var outcome = result.Outcomes.Count > 0
            ? result.Outcomes[0] switch
            {
                DictionaryEntryOutcome.Added => ExplicitAdditionOutcome.Added,
                DictionaryEntryOutcome.AlreadyInPersonal => ExplicitAdditionOutcome.AlreadyInPersonal,
                DictionaryEntryOutcome.AlreadyBuiltIn => ExplicitAdditionOutcome.AlreadyBuiltIn,
                _ => ExplicitAdditionOutcome.Rejected
            }
            : ExplicitAdditionOutcome.Rejected;

        // A rejection shows the dictionary's first stated reason when it gave one, otherwise a
        // generic message.
        var message = outcome switch
        {
            ExplicitAdditionOutcome.Added => MessageText.Format(MessageKey.WordAddedToPersonal, word),
            ExplicitAdditionOutcome.AlreadyInPersonal => MessageText.Get(MessageKey.WordAlreadyPersonal),
            ExplicitAdditionOutcome.AlreadyBuiltIn => MessageText.Get(MessageKey.WordAlreadyBuiltIn),
            _ => result.Rejected.Count > 0
                ? MessageText.Format(MessageKey.WordNotAddedBecause, result.Rejected[0])
                : MessageText.Get(MessageKey.WordRejectedNotAdded)
        };

        var added = new ExplicitAdditionResult(outcome, message, word, language);

        // An added or already known word makes text left waiting as unresolved fetchable again.
        if (added.WordIsAvailable)
        {
            review.RemoveWords(new[] { word }, language);
        }

        return added;
    }

    /// <summary>Logs the outcome of the cmd.add-word command, including the detected language.</summary>
    private static void LogResult(ExplicitAdditionResult result)
    {
        // Checked first so that, with logging disabled, no escaping or string building happens.
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        DiagnosticLog.Command(
            "cmd.add-word",
            "stage", "result",
            "outcome", result.Outcome,
            "dictionary", WhereItIs(result.Outcome),
            "language", result.Language,
            "word", DiagnosticLog.Escaped(result.Word),
            "wordLength", result.Word.Length,
            "availableToRecognition", result.WordIsAvailable,
            "rejection", result.Outcome == ExplicitAdditionOutcome.Rejected
                ? DescribeRejection(result.Word)
                : "none");
    }

    private static void LogNothingSelected(string selected)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        DiagnosticLog.Command(
            "cmd.add-word",
            "stage", "validate",
            "valid", false,
            "reason", "nothing selected: the text is empty or only white space",
            "length", selected?.Length ?? 0);
    }

    private static void LogMoreThanOneWord(string word)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        DiagnosticLog.Command(
            "cmd.add-word",
            "stage", "validate",
            "valid", false,
            "reason", "more than one word: a white space or control character inside the trimmed text",
            "firstSplit", DescribeSplit(word),
            "trimmedLength", word.Length,
            "trimmed", DiagnosticLog.Escaped(word));
    }

    private static void LogLanguage(string word, EntryLanguage language)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        DiagnosticLog.Command(
            "cmd.add-word",
            "stage", "validate",
            "valid", language != EntryLanguage.Both,
            "reason", language == EntryLanguage.Both
                ? "language unknown: the letters are mixed scripts, digits only or symbols"
                : "one word",
            "language", language,
            "scripts", DescribeScripts(word),
            "trimmedLength", word.Length);
    }

    /// <summary>Where the word ended up.</summary>
    private static string WhereItIs(ExplicitAdditionOutcome outcome) => outcome switch
    {
        ExplicitAdditionOutcome.Added => "personal (added now)",
        ExplicitAdditionOutcome.AlreadyInPersonal => "personal (an entry with this word and language exists; an English one is protected from conversion by default)",
        ExplicitAdditionOutcome.AlreadyBuiltIn => "built-in",
        ExplicitAdditionOutcome.NotSaved => "none (the personal dictionary file could not be saved)",
        _ => "none"
    };

    /// <summary>Why the dictionary refused a word it did not report as a duplicate.</summary>
    private static string DescribeRejection(string word)
    {
        // A 129-character word reports "longer than 128 characters" before the link test runs.
        if (word.Length > 128)
        {
            return $"longer than {128} characters";
        }

        return word.Contains("://", StringComparison.Ordinal)
               || word.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? "looks like a link"
            : "refused by the dictionary (see the list's own message)";
    }

    /// <summary>The first place white space or a control character occurs in the word, as index, code point and category.</summary>
    private static string DescribeSplit(string word)
    {
        for (var index = 0; index < word.Length; index++)
        {
            var character = word[index];

            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                // InvariantCulture keeps the numbers identical under any UI culture. A tab at
                // index 3 gives "index 3 U+0009 category Control (control character)", since
                // IsControl is tested before white space.
                return string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"index {index} U+{(int)character:X4} category {char.GetUnicodeCategory(character)} ({(char.IsControl(character) ? "control character" : "white space")})");
            }
        }

        return "none";
    }

    /// <summary>How many characters are Persian letters, Latin letters, digits and other characters.</summary>
    private static string DescribeScripts(string word)
    {
        // Counts every character in U+0600 to U+06FF, so Arabic-Indic digits and Arabic
        // punctuation are counted here as well as letters.
        var persian = word.Count(ch => ch is >= '؀' and <= 'ۿ');
        var latin = word.Count(ch => ch is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z'));
        // char.IsDigit also matches Arabic-Indic digits, which are then counted in both persian
        // and digits.
        var digits = word.Count(char.IsDigit);
        // Digits are not subtracted, so "ab12" gives latinLetters 2, digits 2 and otherCharacters
        // 2.
        var other = word.Length - persian - latin;

        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"persianLetters {persian}, latinLetters {latin}, digits {digits}, otherCharacters {other}");
    }
}
