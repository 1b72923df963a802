using SmartInput.Core.Text;

namespace SmartInput.Core.Tests;

public class TextTests
{
    [Fact]
    public void An_amount_before_a_currency_word_is_extracted_and_grouped_in_Persian_digits()
    {
        // Trailing whitespace is returned separately from the amount, so it can be restored after
        // the rewrite.
        bool found = PersianAmountFormatter.TryExtractTrailing("قیمت 1234567.5  ", true, out var source, out var spacing, out var formatted);

        Assert.True(found);
        Assert.Equal("1234567.5", source);
        Assert.Equal("  ", spacing);
        Assert.Equal("۱٬۲۳۴٬۵۶۷٫۵", formatted);
    }

    [Theory]
    [InlineData("123456", "۱۲۳٬۴۵۶")]
    [InlineData("1234", "۱٬۲۳۴")]
    [InlineData("۱۲۳۴", "۱٬۲۳۴")]
    [InlineData("١٢٣٤٥", "۱۲٬۳۴۵")]
    [InlineData("1,2,3", "۱۲۳")]
    [InlineData("1٬234٫05", "۱٬۲۳۴٫۰۵")]
    [InlineData(" -1000 ", "-۱٬۰۰۰")]
    [InlineData("−7", "−۷")]
    public void Amounts_are_regrouped_from_the_right_whatever_digits_they_were_typed_in(string value, string expected)
    {
        Assert.True(PersianAmountFormatter.TryFormat(value, out var formatted));
        Assert.Equal(expected, formatted);
    }

    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    [InlineData("+")]
    [InlineData(".5")]
    [InlineData("5.")]
    [InlineData("1.2.3")]
    [InlineData("1.2,3")]
    [InlineData("--1")]
    [InlineData("1-2")]
    public void Malformed_amounts_are_refused(string value)
    {
        Assert.False(PersianAmountFormatter.TryFormat(value, out var formatted));
        Assert.Equal(string.Empty, formatted);
    }

    [Theory]
    [InlineData("")]
    [InlineData("12")]
    [InlineData("abc ")]
    [InlineData("x 1.2.3 ")]
    public void Trailing_text_without_a_spaced_valid_amount_is_not_extracted(string text)
    {
        Assert.False(PersianAmountFormatter.TryExtractTrailing(text, out var source, out var spacing, out var formatted));
        Assert.Equal(("", "", ""), (source, spacing, formatted));
    }

    [Fact]
    public void Digits_glued_to_a_word_are_taken_only_when_no_word_boundary_is_required()
    {
        // With no boundary required, digits glued to letters are taken. An opening guillemet
        // counts as a boundary.
        Assert.True(PersianAmountFormatter.TryExtractTrailing("ab12 ", false, out var source, out _, out _));
        Assert.Equal("12", source);
        Assert.False(PersianAmountFormatter.TryExtractTrailing("ab12 ", true, out _, out _, out _));
        Assert.True(PersianAmountFormatter.TryExtractTrailing("«۱٬۲۰۰ ", true, out source, out _, out var formatted));
        Assert.Equal("۱٬۲۰۰", source);
        Assert.Equal("۱٬۲۰۰", formatted);
    }

    [Theory]
    [InlineData("12", 0, true)]
    [InlineData("a 12", 2, true)]
    [InlineData("“12", 1, true)]
    [InlineData("\u200F12", 1, true)]
    [InlineData("\u206712", 1, true)]
    [InlineData("a12", 1, false)]
    [InlineData(".12", 1, false)]
    [InlineData("\u061C12", 1, false)]
    public void A_word_boundary_is_the_start_whitespace_an_opening_mark_or_a_direction_mark(string text, int index, bool expected)
    {
        Assert.Equal(expected, PersianAmountFormatter.StartsAtWordBoundary(text, index));
    }

    [Fact]
    public void Punctuation_is_localised_to_Persian_and_restored_exactly()
    {
        const string ascii = "?a, b; c 5%.";
        string persian = PersianPunctuation.Localize(ascii);

        Assert.Equal("؟a، b؛ c 5٪.", persian);
        // Delocalize must invert Localize exactly, including '%'.
        Assert.Equal(ascii, PersianPunctuation.Delocalize(persian));
    }

    [Theory]
    [InlineData(',', true, '،')]
    [InlineData(';', true, '؛')]
    [InlineData('?', true, '؟')]
    [InlineData('%', true, '٪')]
    [InlineData('.', false, '\0')]
    [InlineData('،', false, '\0')]
    public void Single_characters_localise_only_within_the_two_way_set(char value, bool expected, char localized)
    {
        Assert.Equal(expected, PersianPunctuation.TryLocalize(value, out var result));
        Assert.Equal(localized, result);
        Assert.Equal(expected, PersianPunctuation.IsAsciiLocalizable(value));
    }

    [Fact]
    public void The_word_before_the_caret_chooses_the_punctuation_language()
    {
        Assert.Equal(PunctuationContextLanguage.Persian, PunctuationContextPolicy.WordBeforeCaretLanguage("hello سلام "));
        Assert.Equal(PunctuationContextLanguage.English, PunctuationContextPolicy.WordBeforeCaretLanguage("سلام hello"));
    }

    [Theory]
    [InlineData(null, true, PunctuationContextLanguage.Unknown)]
    [InlineData("   ", true, PunctuationContextLanguage.Unknown)]
    [InlineData("۱۲۳", true, PunctuationContextLanguage.Unknown)]
    [InlineData("۱۲۳سلام", true, PunctuationContextLanguage.Persian)]
    [InlineData("سلامOpenAI", true, PunctuationContextLanguage.English)]
    [InlineData("café", true, PunctuationContextLanguage.English)]
    [InlineData("سلام", false, PunctuationContextLanguage.Unknown)]
    [InlineData("x سلام", false, PunctuationContextLanguage.Persian)]
    [InlineData("سلام \u200F", true, PunctuationContextLanguage.Persian)]
    [InlineData("ok \u061C\u2067", true, PunctuationContextLanguage.English)]
    [InlineData("ok \u202Bسلام", false, PunctuationContextLanguage.Persian)]
    public void The_word_language_ignores_direction_marks_and_needs_a_known_start(string? text, bool startsAtBoundary, PunctuationContextLanguage expected)
    {
        Assert.Equal(expected, PunctuationContextPolicy.WordBeforeCaretLanguage(text, startsAtBoundary));
    }

    [Fact]
    public void A_marked_paragraph_starts_with_the_mark_then_the_embedding()
    {
        string marked = ParagraphDirectionPolicy.Mark("Hello");

        // The RLM must come before the embedding, and StartsWithPrefix rejects the reverse order.
        Assert.Equal("\u200F\u202BHello", marked);
        Assert.True(ParagraphDirectionPolicy.StartsWithPrefix(marked));
        Assert.False(ParagraphDirectionPolicy.StartsWithPrefix("\u202B\u200FHello"));
    }

    [Theory]
    [InlineData("Hello world ", true, "allowed")]
    [InlineData("a b c d e f ", true, "allowed")]
    [InlineData("1a apples ", true, "allowed")]
    [InlineData("", false, "empty")]
    [InlineData("Hello", false, "spacing")]
    [InlineData(" Hi ", false, "spacing")]
    [InlineData("Hi  there ", false, "spacing")]
    [InlineData("Héllo ", false, "character")]
    [InlineData("Hi\u200F ", false, "character")]
    [InlineData("a b c d e f g ", false, "too-many-words")]
    [InlineData("1 apples ", false, "list-number")]
    public void A_paragraph_start_is_rewritten_only_when_it_is_plain_short_and_not_a_list(string start, bool allowed, string reason)
    {
        Assert.Equal(new ParagraphStartRewrite(allowed, reason), ParagraphDirectionPolicy.EvaluateRewrite(start));
    }

    [Fact]
    public void The_length_limit_is_forty_characters_and_is_checked_before_spacing()
    {
        string forty = new string('a', 39) + " ";

        // Forty characters including the trailing space pass. Forty-one is "too-long" even though
        // the leading space would also fail spacing.
        Assert.True(ParagraphDirectionPolicy.EvaluateRewrite(forty).Allowed);
        Assert.Equal("too-long", ParagraphDirectionPolicy.EvaluateRewrite(" " + forty).Reason);
    }

    [Theory]
    [InlineData("ab\u200F\u202B", 2)]
    [InlineData("\u200E\u2069", 0)]
    [InlineData("a\u200Fb", 3)]
    [InlineData("ab\u061C", 3)]
    public void The_trailing_mark_run_starts_after_the_last_other_character(string text, int expected)
    {
        // U+061C counts as a mark here, unlike for word boundaries.
        Assert.Equal(expected, ParagraphDirectionPolicy.StartOfTrailingMarkRun(text));
    }

    [Fact]
    public void The_listed_direction_marks_are_exactly_those_the_range_test_accepts()
    {
        // This checks every UTF-16 code unit, so DirectionMarks and IsDirectionMark cannot drift
        // apart.
        for (int c = 0; c <= char.MaxValue; c++)
        {
            Assert.Equal(ParagraphDirectionPolicy.DirectionMarks.Contains((char)c), ParagraphDirectionPolicy.IsDirectionMark((char)c));
        }
    }
}
