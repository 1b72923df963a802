using System.Globalization;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.Core.Tests;

/// <summary>
/// Tests in this collection do not run in parallel, because they change TextCatalog.Language and
/// CultureInfo.CurrentCulture.
/// </summary>
[Collection("Static state")]
public class LocalizationTests
{
    /// <summary>
    /// The culture is restored even when the action throws.
    /// </summary>
    private static void WithCulture(string name, Action action)
    {
        CultureInfo saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(name);
        try { action(); }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    /// <summary>
    /// Builds a catalogue with the single key "K", so each problem starts with "K:".
    /// </summary>
    private static IReadOnlyList<string> ProblemsOf(string english, string persian, string[]? same = null) =>
        TextCatalog.FindProblems(["K"], new Dictionary<string, string> { ["K"] = english },
            new Dictionary<string, string> { ["K"] = persian }, same);

    [Fact]
    public void Every_message_has_English_and_Persian_text_with_matching_placeholders()
    {
        Assert.Empty(TextCatalog.FindProblems(MessageText.Table(UiLanguage.English), MessageText.Table(UiLanguage.Persian)));
    }

    [Fact]
    public void Messages_follow_the_interface_language_and_an_unknown_language_falls_back_to_English()
    {
        UiLanguage saved = TextCatalog.Language;
        try
        {
            TextCatalog.Language = UiLanguage.Persian;
            Assert.True(TextCatalog.IsPersian);
            Assert.Equal(MessageText.Table(UiLanguage.Persian)[MessageKey.UpdateTimedOut], MessageText.Get(MessageKey.UpdateTimedOut));

            // 9 is not a defined UiLanguage value, so setting it leaves English in effect.
            TextCatalog.Language = (UiLanguage)9;
            Assert.Equal(UiLanguage.English, TextCatalog.Language);
            Assert.Equal("Fennovo 1.2 is available.", MessageText.Format(MessageKey.UpdateAvailable, "1.2"));
        }
        finally
        {
            TextCatalog.Language = saved;
        }
    }

    [Fact]
    public void A_Persian_message_isolates_its_values_and_an_English_one_does_not()
    {
        // In Persian text the value is wrapped between U+2068 and U+2069; English text is left as
        // is.
        Assert.Equal("نسخهٔ \u20681.2\u2069 از Fennovo منتشر شده است.", MessageText.FormatIn(MessageKey.UpdateAvailable, UiLanguage.Persian, "1.2"));
        Assert.Equal("Fennovo 1.2 is available.", MessageText.FormatIn(MessageKey.UpdateAvailable, UiLanguage.English, "1.2"));
    }

    [Fact]
    public void Lookup_falls_back_to_English_then_to_the_key_name()
    {
        var english = new Dictionary<MessageKey, string> { [MessageKey.UpdateUpToDate] = "en", [MessageKey.UpdateTimedOut] = "en" };
        // An empty Persian text counts as missing and falls back to English. A key absent from
        // both tables returns its name.
        var persian = new Dictionary<MessageKey, string> { [MessageKey.UpdateUpToDate] = "فا", [MessageKey.UpdateTimedOut] = "" };

        Assert.Equal("فا", TextCatalog.Lookup(MessageKey.UpdateUpToDate, UiLanguage.Persian, english, persian));
        Assert.Equal("en", TextCatalog.Lookup(MessageKey.UpdateUpToDate, UiLanguage.English, english, persian));
        Assert.Equal("en", TextCatalog.Lookup(MessageKey.UpdateTimedOut, UiLanguage.Persian, english, persian));
        Assert.Equal("UpdateAvailable", TextCatalog.Lookup(MessageKey.UpdateAvailable, UiLanguage.Persian, english, persian));
    }

    [Theory]
    [InlineData("{1} of {0} {0}", "{0} از {1}", null)]
    [InlineData("Open", " ", "K: no Persian text.")]
    [InlineData("", "باز", "K: no English text.")]
    [InlineData("Save {0}", "ذخیرهٔ {1}", "K: English uses {0} and Persian uses {1}.")]
    [InlineData("{0} and {2}", "{0} و {2}", "K: values must be numbered from {0} without gaps.")]
    [InlineData("Save {x}", "ذخیره", "K: Only {n} is a value; found \"{x}\" in \"Save {x}\".")]
    [InlineData("سلام", "سلام", "K: the Persian text is a copy of the English.")]
    [InlineData("Open", "Open file", "K: the Persian text has no Persian letter.")]
    [InlineData("Open?", "باز?", "K: uses an English , ; or ? - write ، ؛ ؟")]
    public void Catalogue_problems_are_reported_per_key(string english, string persian, string? expected)
    {
        Assert.Equal(expected is null ? [] : [expected], ProblemsOf(english, persian));
    }

    [Fact]
    public void Shared_texts_skip_the_copy_checks_but_not_the_placeholder_checks()
    {
        // Listing "K" as shared allows an identical, Latin-only text, but placeholders must still
        // match.
        Assert.Empty(ProblemsOf("Fennovo", "Fennovo", ["K"]));
        Assert.Equal(["K: English uses {0} and Persian uses {1}."], ProblemsOf("Fennovo {0}", "Fennovo {1}", ["K"]));
    }

    [Fact]
    public void Missing_enum_members_and_stray_table_entries_are_reported()
    {
        var enumProblems = TextCatalog.FindProblems(
            new Dictionary<UiLanguage, string> { [UiLanguage.English] = "English" },
            new Dictionary<UiLanguage, string> { [UiLanguage.English] = "انگلیسی" });
        var stray = TextCatalog.FindProblems([], new Dictionary<string, string> { ["X"] = "x" },
            new Dictionary<string, string> { ["X"] = "ایکس" });

        // Every enum member needs both texts, so the missing Persian member gives two problems.
        Assert.Equal(["Persian: no English text.", "Persian: no Persian text."], enumProblems);
        Assert.Equal(["X: in a table but not a key."], stray);
    }

    [Theory]
    [InlineData("نرمی است", null)]
    [InlineData("خانه\u200Cها", null)]
    [InlineData("سلام!", "uses !, which interface text never does")]
    [InlineData("گفت \"سلام\"", "uses straight quotes - quote a label with « »")]
    [InlineData("كتاب", "uses the Arabic ي or ك - write ی and ک")]
    [InlineData("من می روم", "writes می or نمی with a space - join it with a half-space (U+200C)")]
    [InlineData("خانه\u200Cی من", "writes the ezafe as ه\u200Cی - write هٔ")]
    [InlineData("سلام \u200Cدنیا", "has a half-space next to a space")]
    [InlineData("سلام .", "has a space before punctuation")]
    [InlineData("سلام  دنیا", "has a double space")]
    [InlineData(" سلام", "starts or ends with a space")]
    public void Persian_style_rules_flag_one_fault_each(string text, string? expected)
    {
        // Each sample holds exactly one fault, so exactly one message is expected.
        Assert.Equal(expected is null ? [] : [expected], TextCatalog.PersianStyleProblems(text));
    }

    [Fact]
    public void Values_are_filled_in_with_escapes_kept_and_numbers_in_invariant_form() => WithCulture("de-DE", () =>
    {
        // Under de-DE, 1.5 still prints with a dot. "{{" and "}}" become literal braces.
        Assert.Equal("{1.5} of 1.5", TextCatalog.Format("{{{0}}} of {0}", [1.5], false));
        // A template that needs more values than given throws.
        Assert.Throws<FormatException>(() => TextCatalog.Format("{0} {1}", ["a"], false));
    });

    [Fact]
    public void Isolated_values_open_by_script_and_are_not_wrapped_twice()
    {
        const string twoRuns = "\u2068a\u2069\u2068b\u2069";
        // The all-Persian value opens with U+2067 and the others with U+2068. A value that is
        // already one isolate is left alone. Two adjacent isolates are not one, so they are
        // wrapped again.
        string result = TextCatalog.Format("{0}|{1}|{2}|{3}|{4}", ["C:/x", "سلام", "پوشه/x", "\u2066x\u2069", twoRuns], true);

        Assert.Equal($"\u2068C:/x\u2069|\u2067سلام\u2069|\u2068پوشه/x\u2069|\u2066x\u2069|\u2068{twoRuns}\u2069", result);
    }

    [Fact]
    public void A_template_parses_into_ordered_text_and_value_parts()
    {
        Assert.Equal(
            [new TemplatePart("a", -1), new TemplatePart("", 0), new TemplatePart("", 12), new TemplatePart("b}", -1)],
            TextCatalog.Parse("a{0}{12}b}}"));
    }

    [Theory]
    [InlineData("a}b")]
    [InlineData("{x}")]
    [InlineData("{0:N}")]
    [InlineData("{ 0 }")]
    [InlineData("{100}")]
    [InlineData("{}")]
    [InlineData("a {0")]
    public void Malformed_templates_are_rejected(string template)
    {
        Assert.Throws<FormatException>(() => TextCatalog.Parse(template));
    }

    [Fact]
    public void Persian_dates_use_the_Jalali_calendar_inside_an_isolate() => WithCulture("en-US", () =>
    {
        var nowruz = new DateTime(2024, 3, 20, 14, 5, 0);

        // 2024-03-20 is 1403/01/01 in the Persian calendar. The Persian value is wrapped between
        // U+2067 and U+2069, but English is not.
        Assert.Equal("\u20671403/01/01 14:05\u2069", InterfaceFormat.DateValue(nowruz, UiLanguage.Persian));
        Assert.Equal("2024-03-20 14:05", InterfaceFormat.DateValue(nowruz, UiLanguage.English));
        // Year 600 falls before the Persian calendar's range, so its Gregorian fields show with a
        // four-digit year.
        Assert.Equal("0600/05/06 07:08", InterfaceFormat.Date(new DateTime(600, 5, 6, 7, 8, 0), UiLanguage.Persian));
    });

    [Fact]
    public void Counts_are_grouped_with_the_Persian_separator_and_read_as_prose() => WithCulture("en-US", () =>
    {
        // The en-US culture shows that the separator U+066C comes from the Persian setting, not
        // the culture. The minus sign stays ASCII.
        Assert.Equal("1٬234٬567", InterfaceFormat.Count(1234567, UiLanguage.Persian));
        Assert.Equal("-1٬234", InterfaceFormat.Count(-1234, UiLanguage.Persian));
        Assert.Equal("1,234,567", InterfaceFormat.Count(1234567, UiLanguage.English));
        Assert.True(TextCatalog.IsProseValue(InterfaceFormat.Count(1250, UiLanguage.Persian)));
    });
}
