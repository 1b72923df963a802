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

    private static LexiconStore Lexicon()
    {
        var lexicon = new LexiconStore();
        lexicon.LoadBuiltinEnglish(["hello", "world", "the", "and", "test", "word"]);
        lexicon.LoadBuiltinPersian(["سلام", "کتاب", "خوب", "من"]);
        lexicon.LoadHighFrequencyPersian(["سلام"]);
        return lexicon;
    }

    private static DetectionRequest Request(string source, string target, CorrectionSettings? settings = null) =>
        new(source, target, true, DetectedLanguage.English, settings ?? new CorrectionSettings());

    [Fact]
    public void A_Persian_word_typed_on_the_English_layout_converts_with_default_settings()
    {
        var result = Engine().Evaluate(Request("sghl", "سلام"));

        Assert.True(result.ShouldAutoCorrect);
        Assert.Equal("PersianDictionary", result.Route);
    }

    [Fact]
    public void A_common_English_word_stays_English()
    {
        var result = Engine().Evaluate(Request("hello", "اثممخ"));

        Assert.False(result.ShouldAutoCorrect);
    }

    [Fact]
    public void Protected_tokens_and_uppercase_are_blocked_before_scoring()
    {
        var url = Engine().Evaluate(Request("https://example.com", "ازززحسئ"));
        var upper = Engine().Evaluate(Request("SGHL", "سلام"));

        Assert.True(url.BlockingRuleMatched);
        Assert.True(upper.BlockingRuleMatched);
        Assert.False(upper.ShouldAutoCorrect);
    }

    [Fact]
    public void A_suffixed_form_is_derived_in_automatic_mode_only()
    {
        var lexicon = Lexicon();
        lexicon.LoadPersianSuffixes([PersianSuffixRule.Create("ها", "any", 1, "optional", [])!]);
        var automatic = Engine(lexicon).Evaluate(Request("ltfhih", "کتابها") with { PreviousWordIsPersian = true });
        var manual = Engine(lexicon).Evaluate(Request("ltfhih", "کتابها", new CorrectionSettings { Mode = CorrectionMode.Manual }) with { PreviousWordIsPersian = true });

        Assert.Equal(PersianFormKind.BasePlusSuffix, automatic.DerivedForm);
        Assert.Equal(PersianFormKind.None, manual.DerivedForm);
    }
}
