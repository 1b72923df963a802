using SmartInput.Core.Detection;
using SmartInput.Core.Detection.Smart;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Tests;

public class DetectionTests
{
    // "sghl" typed on the English layout is "سلام" on the Persian standard layout.
    private static SmartDetectionEngine Engine(LexiconStore? lexicon = null) =>
        new(lexicon ?? Lexicon(), new TechnicalPatternDetector());

    /// <summary>
    /// The lexicon is small and fixed, so each route below can be traced to one list. Only "سلام"
    /// is high-frequency Persian.
    /// </summary>
    private static LexiconStore Lexicon()
    {
        var lexicon = new LexiconStore();
        lexicon.LoadBuiltinEnglish(["hello", "world", "the", "and", "test", "word"]);
        lexicon.LoadBuiltinPersian(["سلام", "کتاب", "خوب", "من"]);
        lexicon.LoadHighFrequencyPersian(["سلام"]);
        return lexicon;
    }

    /// <summary>
    /// Every request reports English as the detected language. Each test changes only the fields it
    /// is about.
    /// </summary>
    private static DetectionRequest Request(string source, string target, CorrectionSettings? settings = null) =>
        new(source, target, true, DetectedLanguage.English, settings ?? new CorrectionSettings());

    [Fact]
    public void A_Persian_word_typed_on_the_English_layout_converts_with_default_settings()
    {
        // The target is a built-in Persian word, so the dictionary route decides.
        var result = Engine().Evaluate(Request("sghl", "سلام"));

        Assert.True(result.ShouldAutoCorrect);
        Assert.Equal("PersianDictionary", result.Route);
    }

    [Fact]
    public void A_common_English_word_stays_English()
    {
        // "hello" is in the English list, so it is kept even though its Persian-layout reading
        // exists.
        var result = Engine().Evaluate(Request("hello", "اثممخ"));

        Assert.False(result.ShouldAutoCorrect);
    }

    [Fact]
    public void Protected_tokens_and_uppercase_are_blocked_before_scoring()
    {
        var url = Engine().Evaluate(Request("https://example.com", "ازززحسئ"));
        // "SGHL" maps to a known Persian word but is still blocked. Uppercase is checked before
        // any lexicon score.
        var upper = Engine().Evaluate(Request("SGHL", "سلام"));

        Assert.True(url.BlockingRuleMatched);
        Assert.True(upper.BlockingRuleMatched);
        Assert.False(upper.ShouldAutoCorrect);
    }

    [Fact]
    public void A_suffixed_form_is_derived_in_automatic_mode_only()
    {
        var lexicon = Lexicon();
        // A single "ها" rule with an optional joiner lets "کتابها" split into the base "کتاب" plus
        // that suffix.
        lexicon.LoadPersianSuffixes([PersianSuffixRule.Create("ها", "any", 1, "optional", [])!]);
        var automatic = Engine(lexicon).Evaluate(Request("ltfhih", "کتابها") with { PreviousWordIsPersian = true });
        // Only the mode differs, so manual mode alone stops the derived form.
        var manual = Engine(lexicon).Evaluate(Request("ltfhih", "کتابها", new CorrectionSettings { Mode = CorrectionMode.Manual }) with { PreviousWordIsPersian = true });

        Assert.Equal(PersianFormKind.BasePlusSuffix, automatic.DerivedForm);
        Assert.Equal(PersianFormKind.None, manual.DerivedForm);
    }

    private static DetectionRequest Automatic(string source, string target, AmbiguousInputPriority priority = AmbiguousInputPriority.Normal) =>
        Request(source, target, new CorrectionSettings { AmbiguousInputPriority = priority });

    [Theory]
    [InlineData(true, null, "PersianDigits")]
    [InlineData(false, null, null)]
    [InlineData(true, "v1.2", null)]
    public void Digits_take_the_Persian_digit_route_only_when_allowed_and_not_technical(bool allow, string? protection, string? route)
    {
        // A ProtectionSource of "v1.2" blocks the digit route even when Persian digits are
        // allowed.
        var result = Engine().Evaluate(Request("1.2", "۱٫۲") with { AllowPersianDigits = allow, ProtectionSource = protection });

        Assert.Equal(route, result.Route);
        Assert.Equal(route != null, result.ShouldAutoCorrect);
    }

    [Theory]
    [InlineData(AmbiguousInputPriority.Persian, true)]
    [InlineData(AmbiguousInputPriority.Normal, false)]
    public void An_isolated_letter_converts_at_once_only_under_Persian_priority(AmbiguousInputPriority priority, bool converts)
    {
        // AllowSingleCharacterTarget is set in both rows, so only the priority decides.
        var result = Engine().Evaluate(Automatic("a", "ش", priority) with { AllowSingleCharacterTarget = true });

        Assert.Equal(converts, result.ShouldAutoCorrect);
        Assert.Equal(converts ? "IsolatedLetter" : null, result.Route);
    }

    [Theory]
    [InlineData(false, 0, 0, null, true, false)]
    [InlineData(true, 0, 0, null, true, true)]
    [InlineData(false, 2, 5, 1, true, true)]
    [InlineData(false, 2, 5, 1, false, false)]
    public void A_short_word_needs_Persian_context(bool previousPersian, int persian, int english, int? prose, bool ignoreCapitalized, bool converts)
    {
        var settings = new CorrectionSettings { ShortWordsIgnoreCapitalizedTerms = ignoreCapitalized };
        // "ls" gives the two-letter word "من". Whether it converts depends on context alone.
        var result = Engine().Evaluate(Request("ls", "من", settings) with
        {
            PreviousWordIsPersian = previousPersian,
            PersianWordsInParagraph = persian,
            EnglishWordsInParagraph = english,
            EnglishProseWordsInParagraph = prose,
        });

        // In row three, 2 Persian words beat the prose count of 1 but not the 5 English words. Row
        // four shows the prose count helps only when capitalized terms are ignored.
        Assert.Equal(converts, result.ShortWordAllowed);
        Assert.Equal(converts, result.ShouldAutoCorrect);
    }

    [Theory]
    [InlineData(true, "KeyboardEvidence")]
    [InlineData(false, null)]
    public void An_unknown_word_with_an_interior_Persian_only_key_converts_on_keyboard_evidence(bool allowUnknown, string? route)
    {
        // The result gets 135 points of keyboard evidence only when unknown Persian targets are
        // allowed.
        var result = Engine().Evaluate(Request("'k[a;", "گنجشک") with { AllowUnknownPersianTarget = allowUnknown });

        Assert.Equal(route, result.Route);
        Assert.Equal(allowUnknown, result.ShouldAutoCorrect);
        Assert.Equal(allowUnknown ? 135 : 0, result.KeyboardEvidence);
    }

    [Fact]
    public void A_session_English_preference_blocks_the_word_until_forgotten()
    {
        var lexicon = Lexicon();
        // The preference is added in uppercase and removed in lowercase, so it is matched without
        // regard to case.
        lexicon.AddSessionEnglishPreference("SGHL");

        Assert.True(Engine(lexicon).Evaluate(Request("sghl", "سلام")).BlockingRuleMatched);
        lexicon.RemoveSessionEnglishPreference("sghl");
        Assert.True(Engine(lexicon).Evaluate(Request("sghl", "سلام")).ShouldAutoCorrect);
    }

    [Theory]
    [InlineData(EntryLanguage.English, true)]
    [InlineData(EntryLanguage.Both, true)]
    [InlineData(EntryLanguage.Persian, false)]
    public void A_user_prevented_source_is_blocked_in_the_English_and_Both_slots(EntryLanguage language, bool blocked)
    {
        var lexicon = Lexicon();
        // PreventConversion blocks only entries in the English or Both slot. A Persian-slot entry
        // has no effect on the source.
        lexicon.UpsertUserEntries([new DictionaryEntry { Id = Guid.NewGuid(), Term = "sghl", Language = language, PreventConversion = true }]);

        var result = Engine(lexicon).Evaluate(Request("sghl", "سلام"));

        Assert.Equal(blocked, result.BlockingRuleMatched);
        Assert.Equal(!blocked, result.ShouldAutoCorrect);
    }

    [Theory]
    [InlineData("https://example.com/a", ProtectedTokenKind.Url)]
    [InlineData("www.example.xyz", ProtectedTokenKind.Url)]
    [InlineData("me@example.org", ProtectedTokenKind.Email)]
    [InlineData("192.168.1.10:8080", ProtectedTokenKind.IpAddress)]
    [InlineData("256.1.1.1", ProtectedTokenKind.None)]
    [InlineData(@"C:\Windows\System32", ProtectedTokenKind.FilePath)]
    [InlineData(@"C:\Users\someone\Documents\reports\draft?", ProtectedTokenKind.None)]
    [InlineData("src/app", ProtectedTokenKind.FilePath)]
    [InlineData(".gitignore", ProtectedTokenKind.FilePath)]
    [InlineData("example.ir", ProtectedTokenKind.Domain)]
    [InlineData("example.xyz", ProtectedTokenKind.None)]
    [InlineData("v1.2.3", ProtectedTokenKind.Version)]
    [InlineData("PR-42", ProtectedTokenKind.Issue)]
    [InlineData("#12", ProtectedTokenKind.Issue)]
    [InlineData("NASA", ProtectedTokenKind.Acronym)]
    [InlineData("Nasa", ProtectedTokenKind.None)]
    [InlineData("snake_case", ProtectedTokenKind.Code)]
    [InlineData("Run()", ProtectedTokenKind.Code)]
    [InlineData("x86-64", ProtectedTokenKind.Number)]
    [InlineData("12345", ProtectedTokenKind.None)]
    [InlineData(" ", ProtectedTokenKind.None)]
    public void Technical_tokens_are_classified_by_kind(string text, ProtectedTokenKind kind)
        => Assert.Equal(kind, new TechnicalPatternDetector().Classify(text));

    [Theory]
    [InlineData("hello", true, false)]
    [InlineData("example.xyz", true, false)]
    [InlineData("NASA", true, true)]
    [InlineData("v2.0", true, true)]
    [InlineData("سلام", false, false)]
    [InlineData("", false, false)]
    public void Bare_words_and_domains_are_strong_patterns_but_do_not_protect_a_source(string text, bool strong, bool source)
    {
        var detector = new TechnicalPatternDetector();

        Assert.Equal(strong, detector.IsStrongPattern(text));
        Assert.Equal(source, detector.IsSourceProtectionPattern(text));
    }

    /// <summary>
    /// Create may return null for a rule it refuses. The default helper rules attach to any letter,
    /// need a one-letter base and never take a joiner.
    /// </summary>
    private static PersianSuffixRule Suffix(string form, string attaches = "any", int minimumBase = 1, string zwnj = "never", params string[] mayFollow) =>
        PersianSuffixRule.Create(form, attaches, minimumBase, zwnj, mayFollow)!;

    private static LexiconStore Forms(params PersianSuffixRule[] rules)
    {
        var lexicon = Lexicon();
        // "به" is loaded as a preposition base, which lets "بهش" split.
        lexicon.LoadBuiltinPersian(["دست", "خانه"]);
        lexicon.LoadPersianPrepositionBases(["به"]);
        lexicon.LoadPersianPriorityShortWords(["که"]);
        lexicon.LoadPersianSuffixes(rules);
        return lexicon;
    }

    [Theory]
    [InlineData("کتابها", PersianFormKind.BasePlusSuffix)]
    [InlineData("دستها", PersianFormKind.BasePlusSuffix)]
    [InlineData("منها", PersianFormKind.None)]
    [InlineData("کتابم", PersianFormKind.BasePlusSuffix)]
    [InlineData("دستم", PersianFormKind.None)]
    [InlineData("بهش", PersianFormKind.BasePlusSuffix)]
    [InlineData("کتابهام", PersianFormKind.BasePlusSuffixChain)]
    [InlineData("کتابهایم", PersianFormKind.None)]
    [InlineData("كه", PersianFormKind.CuratedShortWord)]
    [InlineData("ها", PersianFormKind.None)]
    public void A_word_form_splits_into_a_long_enough_base_and_at_most_two_suffixes(string target, PersianFormKind kind)
    {
        // With the default chain limit of two, the three-suffix "کتابهایم" is refused.
        var lexicon = Forms(Suffix("ها", zwnj: "optional"), Suffix("ی"), Suffix("م"), Suffix("ش"));

        Assert.Equal(kind, PersianFormPolicy.ClassifyWordForm(lexicon, target, DecisionPolicy.Default));
    }

    [Fact]
    public void A_suffix_chain_obeys_MayFollow_and_the_policy_maximum()
    {
        // "م" may follow only "ی", so "کتاب"+"ها"+"م" is refused. "کتاب"+"ها"+"ی"+"م" passes only
        // once the chain limit is raised to three.
        var restricted = Forms(Suffix("ها"), Suffix("ی"), Suffix("م", mayFollow: "ی"));
        var longer = DecisionPolicy.Default with { DerivedPersianFormMaximumChain = 3 };

        Assert.Equal(PersianFormKind.None, PersianFormPolicy.ClassifyWordForm(restricted, "کتابهام", DecisionPolicy.Default));
        Assert.Equal(PersianFormKind.BasePlusSuffixChain, PersianFormPolicy.ClassifyWordForm(restricted, "کتابهایم", longer));
        Assert.Equal(PersianFormKind.None, PersianFormPolicy.Classify(restricted, "کتابها"));
    }

    [Theory]
    [InlineData("ها", "any", 1, "never", "کتاب\u200Cها", PersianFormKind.None)]
    [InlineData("ها", "any", 1, "optional", "کتاب\u200Cها", PersianFormKind.BasePlusSuffix)]
    [InlineData("ها", "any", 1, "required", "کتابها", PersianFormKind.None)]
    [InlineData("ها", "any", 1, "required", "کتاب\u200Cها", PersianFormKind.BasePlusSuffix)]
    [InlineData("ش", "consonant", 1, "never", "کتابش", PersianFormKind.BasePlusSuffix)]
    [InlineData("ش", "consonant", 1, "never", "خانهش", PersianFormKind.None)]
    [InlineData("ش", "vowel", 1, "never", "خانهش", PersianFormKind.BasePlusSuffix)]
    [InlineData("ش", "vowel", 1, "never", "کتابش", PersianFormKind.None)]
    [InlineData("ش", "any", 5, "never", "کتابش", PersianFormKind.None)]
    public void A_suffix_honours_its_joiner_rule_letter_kind_and_minimum_base(string form, string attaches, int minimumBase, string zwnj, string target, PersianFormKind kind)
        => Assert.Equal(kind, PersianFormPolicy.ClassifyWordForm(Forms(Suffix(form, attaches, minimumBase, zwnj)), target, DecisionPolicy.Default));

    /// <summary>
    /// Length 3 converts without context, and the previous Persian word alone is enough. Otherwise
    /// Persian must exceed the smaller English count. Against 5 and 1, 2 passes; against 2 and 5, 2
    /// fails because 2 is not above 2.
    /// </summary>
    [Theory]
    [InlineData(3, false, 0, 0, 0, true)]
    [InlineData(2, false, 0, 0, 0, false)]
    [InlineData(2, true, 0, 5, 5, true)]
    [InlineData(2, false, 2, 5, 1, true)]
    [InlineData(2, false, 2, 1, 5, true)]
    [InlineData(2, false, 2, 2, 5, false)]
    public void Short_word_policy_reads_the_smaller_English_count(int length, bool previousPersian, int persian, int english, int prose, bool converts)
        => Assert.Equal(converts, ShortPersianWordPolicy.CanAutoConvert(length, 2, previousPersian, persian, english, prose));

    /// <summary>
    /// There must be at least two keys. Every key must be punctuation, and each must give one
    /// Persian letter.
    /// </summary>
    [Theory]
    [InlineData(";'", "کگ", true)]
    [InlineData(";", "ک", false)]
    [InlineData(";a", "کش", false)]
    [InlineData(";'", "ک", false)]
    [InlineData(";1", "ک۱", false)]
    [InlineData("; ", "ک ", false)]
    public void A_punctuation_key_word_is_only_punctuation_keys_giving_Persian_letters(string source, string target, bool word)
        => Assert.Equal(word, PunctuationKeyWordPolicy.IsPunctuationOnlyWord(source, target));

    [Fact]
    public void A_punctuation_key_word_needs_the_previous_word_or_a_Persian_majority()
        => Assert.Equal([true, true, false], [PunctuationKeyWordPolicy.HasPersianContext(true, 0, 3),
            PunctuationKeyWordPolicy.HasPersianContext(false, 3, 2), PunctuationKeyWordPolicy.HasPersianContext(false, 2, 2)]);

    /// <summary>
    /// Four identical letters in a row count anywhere in the token, in either script. Digits do not
    /// count, and "aaba" is broken by the 'b'.
    /// </summary>
    [Theory]
    [InlineData("aaaa", true)]
    [InlineData("xaaaay", true)]
    [InlineData("dddd-", true)]
    [InlineData("سسسس", true)]
    [InlineData("aaa", false)]
    [InlineData("aaba", false)]
    [InlineData("1111", false)]
    public void Four_repeats_of_one_letter_read_as_a_held_key(string token, bool held)
        => Assert.Equal(held, HeldKeyPolicy.LooksLikeAHeldKey(token));

    /// <summary>
    /// A split needs the bracket to be left out of the detected text, unchanged in the target, and
    /// not closing an opener already written. An interior bracket or a digit word never splits.
    /// </summary>
    [Theory]
    [InlineData("sghl[", "سلام[", "sghl", false, true)]
    [InlineData("sghl]", "سلام]", "sghl", false, true)]
    [InlineData("sghl]", "سلام]", "sghl", true, false)]
    [InlineData("sghl[", "سلامج", "sghl", false, false)]
    [InlineData("sghl[", "سلام[", "sghl[", false, false)]
    [InlineData("s[l[", "سجم[", "s[l", false, false)]
    [InlineData("12[", "۱۲[", "12", false, false)]
    public void A_trailing_bracket_is_split_off_only_when_unmatched(string source, string target, string detection, bool openBefore, bool split)
        => Assert.Equal(split, TrailingBracketPolicy.IsUnmatchedTrailingBracketSplit(source, target, detection, openBefore));

    /// <summary>
    /// Only the current line is scanned. An opener left on an earlier line is ignored, while a
    /// trailing opener after closers counts.
    /// </summary>
    [Theory]
    [InlineData("see [note", true)]
    [InlineData("[a] b", false)]
    [InlineData("]][", true)]
    [InlineData("[x\nabc", false)]
    public void An_opening_bracket_counts_only_when_unclosed_on_the_current_line(string text, bool open)
        => Assert.Equal(open, TrailingBracketPolicy.HasUnmatchedOpeningBracket(text));

    /// <summary>
    /// 0x44 is the virtual-key code of D and 0x31 that of the digit 1. Shift, or Caps Lock used as
    /// a toggle, overrides the wanted capital. Caps Lock held as a key does not.
    /// </summary>
    [Theory]
    [InlineData(true, 0x44, false, false, false, true)]
    [InlineData(false, 0x44, false, false, false, false)]
    [InlineData(true, 0x31, false, false, false, false)]
    [InlineData(true, 0x44, true, false, false, false)]
    [InlineData(true, 0x44, false, true, false, false)]
    [InlineData(true, 0x44, false, true, true, true)]
    public void A_letter_after_a_Persian_word_wants_a_capital_unless_a_modifier_decides(bool previousPersian, int key, bool shift, bool capsLock, bool capsIsHold, bool wants)
        => Assert.Equal(wants, EnglishCapitalPolicy.WantsCapital(previousPersian, key, shift, false, false, false, capsLock, capsIsHold));

    /// <summary>
    /// Both Persian and Arabic-Indic digits are accepted. An interior '.' must become '٫', while a
    /// trailing '.' must stay as typed. Leading zeros and seven-digit runs are not digit forms.
    /// </summary>
    [Theory]
    [InlineData("123", "۱۲۳", true)]
    [InlineData("123", "١٢٣", true)]
    [InlineData("1,234", "۱٬۲۳۴", true)]
    [InlineData("12.", "۱۲.", true)]
    [InlineData("12.", "۱۲٫", false)]
    [InlineData("1.5", "۱.۵", false)]
    [InlineData("123", "123", false)]
    [InlineData("123", "۱۲۴", false)]
    [InlineData("0123", "۰۱۲۳", false)]
    [InlineData("1234567", "۱۲۳۴۵۶۷", false)]
    public void A_digit_form_keeps_each_value_and_swaps_only_interior_punctuation(string source, string target, bool form)
        => Assert.Equal(form, PersianDigitPolicy.IsDigitForm(source, target));

    [Theory]
    [InlineData(AmbiguousInputPriority.Persian, false, false, true)]
    [InlineData(AmbiguousInputPriority.Persian, false, true, false)]
    [InlineData(AmbiguousInputPriority.English, true, false, false)]
    [InlineData(AmbiguousInputPriority.Normal, true, false, true)]
    [InlineData(AmbiguousInputPriority.Contextual, false, false, false)]
    public void Persian_digits_follow_the_priority_and_the_previous_word(AmbiguousInputPriority priority, bool previousPersian, bool previousEnglish, bool allows)
        => Assert.Equal(allows, PersianDigitPolicy.Allows(priority, previousPersian, previousEnglish));

    /// <summary>
    /// The target must be common and not high-frequency English, and the previous word must be
    /// Persian. The second signal is the word before, a function word, or a paragraph with no
    /// English words.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true, false, 3, true)]
    [InlineData(true, false, true, false, true, 3, true)]
    [InlineData(true, false, true, false, false, 0, true)]
    [InlineData(true, false, true, false, false, 3, false)]
    [InlineData(false, false, true, true, true, 0, false)]
    [InlineData(true, true, true, true, true, 0, false)]
    [InlineData(true, false, false, true, true, 0, false)]
    public void A_bilingual_word_converts_on_a_common_target_after_two_Persian_signals(
        bool common, bool highFrequencyEnglish, bool previous, bool beforePrevious, bool functionWord, int english, bool converts)
        => Assert.Equal(converts, BilingualWordPolicy.ConvertsByContext(new(previous, beforePrevious, functionWord, english, common, highFrequencyEnglish)));

    [Fact]
    public void The_bilingual_context_reads_the_lexicon_and_prefers_the_prose_count()
    {
        var lexicon = Lexicon();
        lexicon.LoadPersianFunctionWords(["از"]);
        lexicon.LoadPersianFrequency(["سلام"]);
        // The prose count of 0 is used instead of the 4 English words.
        var request = Request("sghl", "سلام") with { PreviousWordText = "از", EnglishWordsInParagraph = 4, EnglishProseWordsInParagraph = 0 };

        var context = BilingualWordPolicy.Describe(lexicon, request, "sghl", "سلام", 1);

        Assert.True(context.PreviousWordIsPersianFunctionWord);
        Assert.True(context.TargetIsCommonPersian);
        Assert.Equal(0, context.EnglishWordsInParagraph);
    }

    [Fact]
    public void Rejections_and_restores_learn_English_and_Persian_conversions_forget_only_automatic_entries()
    {
        // By default one rejection is temporary and two are permanent. Raising the threshold to 3
        // keeps the second rejection temporary.
        Assert.Equal(LearnedPreference.None, ConversionLearningPolicy.ForRejections(0));
        Assert.Equal(LearnedPreference.TemporaryEnglish, ConversionLearningPolicy.ForRejections(1));
        Assert.Equal(LearnedPreference.PermanentEnglish, ConversionLearningPolicy.ForRejections(2));
        Assert.Equal(LearnedPreference.TemporaryEnglish, ConversionLearningPolicy.ForRejections(2, new DecisionPolicy { RejectionsForPermanentEnglish = 3 }));
        // A restore of a known Persian word stays temporary unless the keys also spell an English
        // word.
        Assert.Equal(LearnedPreference.TemporaryEnglish, ConversionLearningPolicy.ForRestore(2, keysAreEnglishWord: false, persianIsKnown: true));
        Assert.Equal(LearnedPreference.PermanentEnglish, ConversionLearningPolicy.ForRestore(2, keysAreEnglishWord: false, persianIsKnown: false));
        Assert.Equal(LearnedPreference.PermanentEnglish, ConversionLearningPolicy.ForRestore(2, keysAreEnglishWord: true, persianIsKnown: true));
        Assert.Equal(LearnedPreference.None, ConversionLearningPolicy.ForRestore(0, true, true));
        // Only automatic entries are forgotten, and only from a count of two. A manual entry is
        // kept at any count.
        Assert.True(ConversionLearningPolicy.ForgetsEnglish(2, entryIsAutomatic: true));
        Assert.False(ConversionLearningPolicy.ForgetsEnglish(1, entryIsAutomatic: true));
        Assert.False(ConversionLearningPolicy.ForgetsEnglish(9, entryIsAutomatic: false));
    }

    /// <summary>
    /// '!' is marked as not a letter key, and an uppercase character marks a capital.
    /// </summary>
    private static List<WawAtOnceKey> Keys(string typed) =>
        [.. typed.Select(ch => new WawAtOnceKey(ch, ch != '!', char.IsUpper(ch)))];

    [Theory]
    [InlineData(false, "do", true, WawAtOnceRule.None)]
    [InlineData(true, "!D", true, WawAtOnceRule.NonWordCharacter)]
    [InlineData(true, "dO", true, WawAtOnceRule.CapitalOnNonPersianKey)]
    [InlineData(true, "d;o", true, WawAtOnceRule.EnglishWordPrefix)]
    [InlineData(true, "do", false, WawAtOnceRule.None)]
    [InlineData(true, "d", true, WawAtOnceRule.None)]
    [InlineData(true, "dx", true, WawAtOnceRule.None)]
    public void Waw_is_withheld_by_the_first_rule_that_applies(bool enabled, string typed, bool previousEnglish, WawAtOnceRule rule)
        => Assert.Equal(rule, WawAtOncePolicy.Withheld(enabled, Keys(typed), previousEnglish, word => word is "do" or "d"));
}
