using SmartInput.App.Services;
using SmartInput.App.Services.Engines;
using SmartInput.Core.Detection;
using SmartInput.Core.Detection.Smart;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Layouts;

// Message texts, the fault ring and the file backup gate are process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartInput.App.Services.Tests;

public class ConversionTests
{
    private static readonly KeyboardLayoutSnapshot English = new(ActiveLanguage.English, 0);

    public ConversionTests() => TextCatalog.Language = UiLanguage.English;

    /// <summary>The dictionaries the program ships, found the way the program finds them.</summary>
    internal static LexiconStore Shipped(string? userDictionary = null) => LexiconLoader.LoadFromFiles(
        DictionaryPaths.BuiltinEnglish, DictionaryPaths.BuiltinPersian, userDictionary,
        DictionaryPaths.Metadata, DictionaryPaths.PersianFrequency, DictionaryPaths.PersianCommonAdditions);

    private static PersianConversionEngine Engine(LexiconStore lexicon)
        => new(new PhysicalKeyTranslator(), new SmartDetectionEngine(lexicon, new TechnicalPatternDetector()), lexicon);

    /// <summary>
    /// Every character must be a key on the US English layout, or the whole text is rejected.
    /// </summary>
    private static BufferedToken Typed(string keys)
        => new(keys.Select(c => EnglishUsKeyRenderer.TryCreateStroke(c, out var stroke) ? stroke : throw new ArgumentException(keys)).ToArray(), StartsSentence: false);

    [Fact]
    public void A_word_typed_on_the_English_layout_converts_and_a_common_English_word_stays()
    {
        var engine = Engine(Shipped());
        var settings = new CorrectionSettings();

        Assert.True(engine.TryConvert(Typed("sghl"), English, PersianKeyboardLayout.Automatic, settings,
            PersianConversionTrigger.Automatic, 0, false, out var conversion));
        Assert.Equal("سلام", conversion!.Target);
        Assert.False(engine.TryConvert(Typed("hello"), English, PersianKeyboardLayout.Automatic, settings,
            PersianConversionTrigger.Automatic, 0, false, out _));
        // "world" is known English and is kept, while "sghl" is converted.
        Assert.Equal("سلام world", engine.ConvertEnglishVisibleText("sghl world", PersianKeyboardLayout.PersianStandard, settings, protectKnownEnglish: true));
    }

    [Fact]
    public void Keys_typed_under_a_Persian_layout_are_left_to_Windows()
        => Assert.False(Engine(Shipped()).TryConvert(Typed("sghl"), new KeyboardLayoutSnapshot(ActiveLanguage.Persian, 0),
            PersianKeyboardLayout.Automatic, new CorrectionSettings(), PersianConversionTrigger.Automatic, 0, false, out _));

    [Fact]
    public void A_word_kept_English_for_want_of_Persian_context_is_flagged_through_the_engine_interface()
    {
        // "van" is an English word whose keys also spell the common Persian word رشد; with the
        // Contextual priority and no Persian around it, it is kept and flagged as bilingual.
        IPersianConversionEngine engine = Engine(Shipped());
        var settings = new CorrectionSettings { AmbiguousInputPriority = AmbiguousInputPriority.Contextual };
        Assert.False(engine.TryConvertWithProseCount(Typed("van"), English, PersianKeyboardLayout.PersianStandard, settings,
            PersianConversionTrigger.Automatic, 0, false, out _, out var keptAsBilingual));
        Assert.True(keptAsBilingual);
    }

    [Fact]
    public void Digits_become_Persian_digits_only_on_the_standard_layout()
    {
        var translator = new PhysicalKeyTranslator();
        Assert.True(translator.TryGetDigitCandidate(Typed("12.5"), English, PersianKeyboardLayout.PersianStandard, true, out var digits));
        // The decimal point becomes the Persian decimal separator: "12.5" gives "۱۲٫۵".
        Assert.Equal("۱۲٫۵", digits!.Target);
        // The legacy layout types ASCII digits, so under Automatic the two layouts disagree.
        Assert.False(translator.TryGetDigitCandidate(Typed("12"), English, PersianKeyboardLayout.Automatic, true, out _));
        // Automatic targets both layouts. That is why their digit output must agree before digits
        // convert.
        Assert.Equal("fa-standard@1+fa-legacy@1", KeyboardLayoutRegistry.GetTargetIdentity(PersianKeyboardLayout.Automatic));
    }

    [Fact]
    public void The_last_word_is_planned_both_ways_and_refused_with_a_reason()
    {
        var toPersian = LastWordConversionPlanner.Plan("sghl", PersianKeyboardLayout.PersianStandard);
        Assert.Equal(("سلام", ManualWordDirection.ToPersian, EntryLanguage.Persian), (toPersian.Replacement, toPersian.Direction, toPersian.DestinationLanguage));
        var toLatin = LastWordConversionPlanner.Plan("سلام", PersianKeyboardLayout.PersianStandard);
        Assert.Equal(("sghl", ManualWordDirection.ToLatin), (toLatin.Replacement, toLatin.Direction));
        // With the exact keys typed given, the original text comes back even under Automatic.
        Assert.Equal("sghl", LastWordConversionPlanner.Plan("سلام", PersianKeyboardLayout.Automatic, exactOriginal: "sghl").Replacement);

        Assert.Equal(MessageText.Get(MessageKey.WordHasDigits), LastWordConversionPlanner.Plan("ab1", PersianKeyboardLayout.PersianStandard).Refusal);
        Assert.Equal(MessageText.Get(MessageKey.WordMixesScripts), LastWordConversionPlanner.Plan("aسلام", PersianKeyboardLayout.PersianStandard).Refusal);
        // Digits, mixed scripts and spaces are each refused, with the message for that reason.
        Assert.Equal(MessageText.Get(MessageKey.LastWordHasSpace), LastWordConversionPlanner.Plan("a b", PersianKeyboardLayout.PersianStandard).Refusal);
    }

    [Fact]
    public void The_word_mapper_routes_each_letter_through_the_key_that_types_it()
    {
        // The legacy layout has پ on the backslash key, the standard layout on M.
        Assert.True(ManualWordMapper.TryToPersian("\\", PersianKeyboardLayout.Legacy, out var legacy, out _));
        Assert.Equal("پ", legacy);
        Assert.True(ManualWordMapper.TryToLatin("پژ", PersianKeyboardLayout.PersianStandard, out var latin, out _));
        // On the standard layout, پ is on M and ژ is on Shift+C, so "پژ" gives "mC".
        Assert.Equal("mC", latin);
        Assert.False(ManualWordMapper.TryToLatin("ٹ", PersianKeyboardLayout.PersianStandard, out _, out var problem));
        Assert.Equal(MessageText.Format(MessageKey.LetterNotOnPersianKeys, 'ٹ'), problem);
    }

    [Fact]
    public void A_Persian_word_one_slip_from_a_known_word_is_corrected_and_a_known_word_is_not()
    {
        var corrector = new PersianTypoCorrector(Shipped());
        // One extra letter is dropped: "کتابب" gives "کتاب".
        Assert.True(corrector.TryCorrect("کتابب", out var corrected));
        Assert.Equal("کتاب", corrected);
        Assert.False(corrector.TryCorrect("کتاب", out _));
        Assert.False(corrector.TryCorrect("کت", out _));
    }
}
