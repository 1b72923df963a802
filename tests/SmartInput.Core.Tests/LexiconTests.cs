using System.Globalization;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;

namespace SmartInput.Core.Tests;

public class LexiconTests
{
    /// <summary>
    /// Each call gets a fresh Id. Defaults are enabled, not preventing conversion and
    /// case-insensitive, so each test sets only the flag it checks.
    /// </summary>
    private static DictionaryEntry Entry(string term, EntryLanguage language, bool prevent = false, bool enabled = true, bool caseSensitive = false) =>
        new() { Id = Guid.NewGuid(), Term = term, Language = language, PreventConversion = prevent, Enabled = enabled, CaseSensitive = caseSensitive };

    [Fact]
    public void Builtin_lists_load_once_and_answer_by_language_and_frequency()
    {
        var lexicon = new LexiconStore();
        // "Hello" and "hello " fold into one word and "" is dropped. With "world" that is 2. The
        // high-frequency "hello" adds nothing new.
        lexicon.LoadBuiltinEnglish(["Hello", "hello ", "", "world"]);
        lexicon.LoadHighFrequencyEnglish(["hello"]);
        // The Arabic-kaf and Persian-kaf spellings fold into one word. "سلام" from the
        // high-frequency list also counts as built in, giving 2.
        lexicon.LoadBuiltinPersian(["كتاب", "کتاب"]);
        lexicon.LoadHighFrequencyPersian(["سلام"]);

        Assert.Equal(2, lexicon.BuiltinEnglishWordCount);
        Assert.Equal(2, lexicon.BuiltinPersianWordCount);
        Assert.True(lexicon.IsBuiltinWord("HELLO", DetectedLanguage.English));
        Assert.False(lexicon.IsBuiltinWord("hello", DetectedLanguage.Persian));
        Assert.True(lexicon.IsHighFrequency("hello", DetectedLanguage.English));
        // A high-frequency word is not also a normal-frequency word.
        Assert.False(lexicon.IsNormalFrequency("hello", DetectedLanguage.English));
        Assert.True(lexicon.IsNormalFrequency("world", DetectedLanguage.English));
        Assert.True(lexicon.IsBuiltinWord("سلام", DetectedLanguage.Persian));
        Assert.True(lexicon.IsHighFrequency("سلام", DetectedLanguage.Persian));
    }

    [Fact]
    public void Arabic_yeh_and_kaf_look_up_the_Persian_letters()
    {
        var lexicon = new LexiconStore();
        lexicon.LoadBuiltinPersian(["كتاب"]);
        lexicon.LoadHighFrequencyPersian(["كي"]);
        lexicon.UpsertUserEntries([Entry("يك", EntryLanguage.Persian)]);

        Assert.True(lexicon.IsBuiltinWord("کتاب", DetectedLanguage.Persian));
        Assert.True(lexicon.IsBuiltinWord("كتاب", DetectedLanguage.Persian));
        Assert.True(lexicon.IsHighFrequency("کی", DetectedLanguage.Persian));
        Assert.True(lexicon.IsUserExactMatch(" یک ", DetectedLanguage.Persian));
        Assert.True(lexicon.ContainsCatalogTerm("كتاب", EntryLanguage.Both));
    }

    [Fact]
    public void Strong_English_protection_covers_the_first_1500_distinct_words_then_three_letter_words()
    {
        var lexicon = new LexiconStore();
        // There are 1498 generated words, then "ab" (1499). "AB" repeats "ab" case-blind, so "cd"
        // is the 1500th distinct word. "ef" is 1501st, so it misses the cutoff. "ghi" qualifies by
        // its three letters.
        lexicon.LoadBuiltinEnglish([.. Enumerable.Range(0, 1498).Select(i => $"w{i:D4}"), "ab", "AB", "cd", "ef", "ghi"]);

        Assert.True(lexicon.IsStrongEnglishProtection("cd"));
        Assert.False(lexicon.IsStrongEnglishProtection("ef"));
        Assert.True(lexicon.IsStrongEnglishProtection("GHI"));
    }

    [Theory]
    [InlineData(EntryLanguage.Persian, DetectedLanguage.Persian, true)]
    [InlineData(EntryLanguage.Persian, DetectedLanguage.English, false)]
    [InlineData(EntryLanguage.English, DetectedLanguage.English, true)]
    [InlineData(EntryLanguage.English, DetectedLanguage.Persian, false)]
    [InlineData(EntryLanguage.English, DetectedLanguage.Unknown, false)]
    [InlineData(EntryLanguage.Both, DetectedLanguage.Unknown, true)]
    [InlineData(EntryLanguage.Both, DetectedLanguage.Persian, true)]
    public void A_user_entry_matches_its_own_language_slot_and_Both_matches_any(EntryLanguage language, DetectedLanguage lookup, bool matches)
    {
        var lexicon = new LexiconStore();
        lexicon.UpsertUserEntries([Entry("salam", language, prevent: true)]);

        // The entry is stored as "salam" but is found as "Salam" and "salam ". Lookups are trimmed
        // and case-blind.
        Assert.Equal(matches, lexicon.IsUserExactMatch("Salam", lookup));
        Assert.Equal(matches, lexicon.IsUserPrevented("salam ", lookup));
    }

    [Fact]
    public void Only_enabled_defined_entries_count_and_only_PreventConversion_entries_prevent()
    {
        var lexicon = new LexiconStore();
        lexicon.UpsertUserEntries([
            Entry("api", EntryLanguage.English),
            Entry("Git", EntryLanguage.English, prevent: true, caseSensitive: true),
            Entry("off", EntryLanguage.English, prevent: true, enabled: false),
            Entry("odd", (EntryLanguage)7, prevent: true),
        ]);

        Assert.True(lexicon.IsUserExactMatch("API", DetectedLanguage.English));
        Assert.False(lexicon.IsUserPrevented("api", DetectedLanguage.English));
        Assert.True(lexicon.IsUserPrevented("Git", DetectedLanguage.English));
        // A case-sensitive entry matches only its exact casing.
        Assert.False(lexicon.IsUserPrevented("git", DetectedLanguage.English));
        Assert.False(lexicon.IsUserExactMatch("off", DetectedLanguage.English));
        Assert.False(lexicon.IsUserPrevented("odd", DetectedLanguage.Unknown));
        // Disabled and undefined entries are still returned, so the count stays 4.
        Assert.Equal(4, lexicon.GetUserEntries().Count);
    }

    [Fact]
    public void Session_English_preferences_are_trimmed_case_blind_and_forgettable()
    {
        var lexicon = new LexiconStore();
        lexicon.AddSessionEnglishPreference("  Salam ");
        // A whitespace-only preference is ignored.
        lexicon.AddSessionEnglishPreference("   ");

        Assert.True(lexicon.IsSessionEnglishPreference("salam"));
        Assert.False(lexicon.IsSessionEnglishPreference(""));
        Assert.True(lexicon.RemoveSessionEnglishPreference(" SALAM"));
        Assert.False(lexicon.IsSessionEnglishPreference("salam"));
        Assert.False(lexicon.RemoveSessionEnglishPreference("salam"));
    }

    [Fact]
    public void Catalog_pages_run_across_personal_then_English_then_Persian_entries()
    {
        var culture = CultureInfo.CurrentCulture;
        // The expected order is checked under the invariant culture. The finally block restores
        // the caller's culture for later tests.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var lexicon = new LexiconStore();
            lexicon.UpsertUserEntries([Entry("zeta", EntryLanguage.English), Entry("alpha", EntryLanguage.English), Entry("کوه", EntryLanguage.Persian)]);
            lexicon.LoadBuiltinEnglish(["apple", "banana"]);
            lexicon.LoadTechnicalTerms(["API", "apple"]);
            lexicon.LoadBuiltinPersian(["کتاب"]);
            lexicon.LoadCurrencyUnits(["تومان"]);

            var page = lexicon.QueryCatalog(null, null, 1, 2);
            var builtinEnglish = lexicon.QueryCatalog(" AP", EntryLanguage.English, 0, 10, DictionaryEntrySource.BuiltIn);
            var persian = lexicon.QueryCatalog(null, EntryLanguage.Persian, 0, 10);
            var clamped = lexicon.QueryCatalog(null, null, -3, 0);

            // There are 3 personal entries. English has apple, banana and API, with the technical
            // "apple" merged into the built-in one. Persian has کتاب and تومان. That makes 8
            // items, or 4 pages of 2. Page 1 holds items 2 and 3: کوه and apple.
            Assert.Equal(8, page.TotalCount);
            Assert.Equal(4, page.PageCount);
            Assert.Equal(["کوه", "apple"], page.Items.Select(item => item.Term));
            Assert.Equal([DictionaryEntrySource.Personal, DictionaryEntrySource.BuiltIn], page.Items.Select(item => item.Source));
            // The filter " AP" is trimmed and case-blind. "apple" becomes technical and prevented
            // because it is also in the technical list.
            Assert.Equal(["apple", "API"], builtinEnglish.Items.Select(item => item.Term));
            Assert.All(builtinEnglish.Items, item => Assert.True(item.PreventConversion && item.Category == DictionaryCategory.Technical));
            Assert.Equal(["کوه", "کتاب", "تومان"], persian.Items.Select(item => item.Term));
            Assert.Equal(DictionaryCategory.Currency, persian.Items[2].Category);
            // Currency units are listed without preventing conversion.
            Assert.False(persian.Items[2].PreventConversion);
            // Page index -3 clamps to 0 and size 0 clamps to 1.
            Assert.Equal((0, 1, "alpha"), (clamped.PageIndex, clamped.PageSize, clamped.Items.Single().Term));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("Ctrl + F5", true)]
    [InlineData("ctrl+shift+s", true)]
    [InlineData("a+1", true)]
    [InlineData("F5", false)]
    [InlineData("Ctrl+", false)]
    [InlineData("Ctrl+F13", false)]
    [InlineData("Ctrl+F0", false)]
    [InlineData("Ctrl+F-1", false)]
    [InlineData("Ctrl+Home", false)]
    [InlineData("Alt+é", false)]
    public void A_shortcut_expression_joins_known_keys_letters_digits_and_F1_to_F12(string text, bool shortcut)
    {
        var lexicon = new LexiconStore();
        lexicon.LoadShortcutTerms(["Ctrl", "Shift", "Alt"]);

        Assert.Equal(shortcut, lexicon.IsShortcutExpression(text));
    }

    [Theory]
    [InlineData(" ها ", "VOWEL", 2, "Required", true)]
    [InlineData("ها", "1", 1, "never", true)]
    [InlineData("ها", "7", 1, "never", false)]
    [InlineData("ها", "front", 1, "never", false)]
    [InlineData("ها", "any", 1, "9", false)]
    [InlineData("ها", "any", 1, "sometimes", false)]
    [InlineData("ها", "any", 0, "never", false)]
    [InlineData("  ", "any", 1, "never", false)]
    public void A_suffix_rule_needs_a_form_named_or_defined_enums_and_a_positive_base(string form, string attaches, int minimumBase, string zwnj, bool created)
    {
        var rule = PersianSuffixRule.Create(form, attaches, minimumBase, zwnj, []);

        Assert.Equal(created, rule is not null);
        Assert.True(rule is null || rule.Form == "ها");
    }

    [Fact]
    public void Suffix_rules_drop_blank_continuations_and_load_with_Persian_letters()
    {
        // Continuations that are blank or null are dropped. The Arabic letters stay as given in
        // the rule.
        var rule = PersianSuffixRule.Create(" ي ", "consonant", 1, "never", ["ها", " ", null!, "كم"])!;
        var lexicon = new LexiconStore();
        lexicon.LoadPersianSuffixes([rule]);

        Assert.Equal(["ها", "كم"], rule.MayFollow);
        Assert.Equal((PersianSuffixAttachment.Consonant, PersianSuffixZwnj.Never), (rule.AttachesAfter, rule.Zwnj));
        // Loading into the lexicon trims the form and turns Arabic yeh and kaf into the Persian
        // letters.
        Assert.Equal("ی", lexicon.PersianSuffixes.Single().Form);
        Assert.Equal(["ها", "کم"], lexicon.PersianSuffixes.Single().MayFollow);
    }
}
