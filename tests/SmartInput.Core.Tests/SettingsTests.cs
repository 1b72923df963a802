using System.Text.Json;
using SmartInput.Core.Detection;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Tests;

public class SettingsTests
{
    // The options AppSettingsStore reads and writes settings.json with.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    [Fact]
    public void Settings_survive_a_json_round_trip_with_the_font_under_its_stored_name()
    {
        var settings = new AppSettings
        {
            General = new GeneralSettings { TypingMode = TypingMode.Manual, TypingFontFamily = "Vazirmatn" },
            Correction = new CorrectionSettings
            {
                EnglishHoldKey = EnglishHoldKey.RightAlt,
                EnglishOnlyPlacesTurnedOff = ["field:web-address", "app:pwsh"],
            },
            Translation = new TranslationSettings { Enabled = true, TargetLanguage = "fa" },
            SelectedWord = new SelectedWordSettings { SaveToPersonalDictionary = false },
        };

        // Serializing and reading back with the same options must yield a record equal to the
        // original, so every settable property has to survive the trip.
        var json = JsonSerializer.Serialize(settings, Json);
        var read = JsonSerializer.Deserialize<AppSettings>(json, Json);

        Assert.Equal(settings, read);
        // TypingFontFamily is written under the key "uiFontFamily", so settings files keep reading
        // into the renamed property.
        Assert.Contains("\"uiFontFamily\": \"Vazirmatn\"", json);
        Assert.DoesNotContain("typingFontFamily", json);
        // The derived SavesSelectedWordCorrections is computed, never persisted.
        Assert.DoesNotContain("savesSelectedWordCorrections", json);
    }

    [Fact]
    public void A_sparse_file_keeps_defaults_and_reads_null_places_and_the_retired_caps_lock_value()
    {
        // A file may hold only some sections. Missing sections fall back to defaults, and a null
        // places list becomes the shared PlaceIdList.Empty instance rather than null.
        var read = JsonSerializer.Deserialize<AppSettings>(
            """{"general":{"capsLockBehavior":3},"correction":{"englishOnlyPlacesTurnedOff":null}}""", Json)!;

        Assert.Same(PlaceIdList.Empty, read.Correction.EnglishOnlyPlacesTurnedOff);
        Assert.Equal(new AppSettings().Translation, read.Translation);
        // The retired value 3 is kept as read and only mapped to SwitchToEnglish when normalized,
        // so a later save does not rewrite it.
        Assert.Equal(CapsLockBehavior.SwitchToEnglish, CapsLockBehaviorPolicy.Normalize(read.General.CapsLockBehavior));
        Assert.Equal(CapsLockBehaviorPolicy.RetiredWindowsDefault, (int)read.General.CapsLockBehavior);
    }

    [Fact]
    public void Saving_corrections_follows_the_legacy_auto_add_only_while_unset()
    {
        var settings = new AppSettings
        {
            Dictionary = new DictionarySettings { AutoAddForcedConversions = true },
            LastWord = new LastWordSettings { SaveToPersonalDictionary = false },
        };

        Assert.True(settings.SavesSelectedWordCorrections);
        Assert.False(settings.SavesLastWordCorrections);
    }

    [Theory]
    [InlineData(TypingMode.Automatic, EnglishHoldKey.LeftCtrl, true)]
    [InlineData(TypingMode.Manual, EnglishHoldKey.LeftCtrl, true)]
    [InlineData(TypingMode.CapsLockSwitch, EnglishHoldKey.LeftCtrl, false)]
    [InlineData(TypingMode.ShiftSwitch, EnglishHoldKey.LeftCtrl, false)]
    [InlineData(TypingMode.Automatic, EnglishHoldKey.None, false)]
    [InlineData(TypingMode.Automatic, (EnglishHoldKey)42, false)]
    public void The_hold_key_is_engaged_only_in_automatic_and_manual_modes_with_a_real_key(
        TypingMode mode, EnglishHoldKey key, bool engaged)
    {
        Assert.Equal(engaged, EnglishHoldKeyPolicy.IsEngaged(mode, key));
    }

    [Fact]
    public void Caps_lock_as_hold_key_counts_by_its_lock_state_not_as_a_held_key()
    {
        // Caps Lock never counts as a held key by key code. Its language comes from the lock
        // state: English when it is the English key, even if it is also bound to Persian. It gives
        // null when the lock is off or in CapsLockSwitch mode.
        Assert.False(EnglishHoldKeyPolicy.IsHoldKey(TypingMode.Automatic, EnglishHoldKey.CapsLock, 0x14));
        Assert.Equal(HoldLanguage.English, new HoldKeyBindings(EnglishHoldKey.CapsLock, EnglishHoldKey.CapsLock).CapsLockLanguage(TypingMode.Manual, true));
        Assert.Equal(HoldLanguage.Persian, new HoldKeyBindings(EnglishHoldKey.LeftCtrl, EnglishHoldKey.CapsLock).CapsLockLanguage(TypingMode.Manual, true));
        Assert.Null(new HoldKeyBindings(EnglishHoldKey.LeftCtrl, EnglishHoldKey.CapsLock).CapsLockLanguage(TypingMode.Manual, false));
        Assert.Null(new HoldKeyBindings(EnglishHoldKey.CapsLock, EnglishHoldKey.None).CapsLockLanguage(TypingMode.CapsLockSwitch, true));
    }

    [Fact]
    public void A_key_bound_to_both_languages_reports_english_and_a_persian_key_reports_persian()
    {
        // A key bound to both languages resolves to English. A key bound only to Persian resolves
        // to Persian.
        var shared = new HoldKeyBindings(EnglishHoldKey.LeftCtrl, EnglishHoldKey.LeftCtrl);
        var split = new HoldKeyBindings(EnglishHoldKey.LeftCtrl, EnglishHoldKey.RightAlt);

        Assert.True(shared.TryGetHeldKeyLanguage(TypingMode.Automatic, 0xA2, out var both));
        Assert.True(split.TryGetHeldKeyLanguage(TypingMode.Automatic, 0xA5, out var persian));
        Assert.Equal(HoldLanguage.English, both);
        Assert.Equal(HoldLanguage.Persian, persian);
    }

    [Theory]
    [InlineData(EnglishHoldKey.LeftShift, EnglishHoldKey.RightShift, HoldLanguage.English, EnglishHoldKey.LeftShift, EnglishHoldKey.None)]
    [InlineData(EnglishHoldKey.LeftShift, EnglishHoldKey.LeftCtrl, HoldLanguage.English, EnglishHoldKey.LeftShift, EnglishHoldKey.LeftCtrl)]
    [InlineData(EnglishHoldKey.CapsLock, EnglishHoldKey.CapsLock, HoldLanguage.English, EnglishHoldKey.CapsLock, EnglishHoldKey.None)]
    [InlineData((EnglishHoldKey)42, EnglishHoldKey.LeftCtrl, HoldLanguage.English, EnglishHoldKey.None, EnglishHoldKey.LeftCtrl)]
    [InlineData(EnglishHoldKey.LeftCtrl, EnglishHoldKey.None, HoldLanguage.Persian, EnglishHoldKey.None, EnglishHoldKey.LeftCtrl)]
    [InlineData(EnglishHoldKey.LeftCtrl, EnglishHoldKey.RightAlt, HoldLanguage.Persian, EnglishHoldKey.LeftCtrl, EnglishHoldKey.RightAlt)]
    public void Bindings_drop_undefined_and_conflicting_keys_and_move_a_lone_key_to_persian(
        EnglishHoldKey english, EnglishHoldKey persian, HoldLanguage holdLanguage,
        EnglishHoldKey boundEnglish, EnglishHoldKey boundPersian)
    {
        var bindings = HoldKeyBindings.From(new CorrectionSettings
        {
            EnglishHoldKey = english, PersianHoldKey = persian, HoldLanguage = holdLanguage,
        });

        Assert.Equal(new HoldKeyBindings(boundEnglish, boundPersian), bindings);
    }

    [Theory]
    [InlineData(EnglishHoldKey.None, EnglishHoldKey.None, false)]
    [InlineData(EnglishHoldKey.LeftAlt, EnglishHoldKey.RightAlt, true)]
    [InlineData(EnglishHoldKey.LeftAlt, EnglishHoldKey.RightCtrl, false)]
    [InlineData(EnglishHoldKey.CapsLock, (EnglishHoldKey)42, false)]
    public void Keys_conflict_when_equal_or_sides_of_one_modifier(EnglishHoldKey first, EnglishHoldKey second, bool conflict)
    {
        Assert.Equal(conflict, HoldKeyBindings.Conflict(first, second));
    }

    [Theory]
    [InlineData(TypingMode.Automatic, CorrectionMode.Manual, CapsLockBehavior.ManualCorrectionWhileOn, false, true, CorrectionMode.Manual, false)]
    [InlineData(TypingMode.Manual, CorrectionMode.Automatic, CapsLockBehavior.Toggle, true, false, CorrectionMode.Automatic, false)]
    [InlineData(TypingMode.CapsLockSwitch, CorrectionMode.Manual, CapsLockBehavior.AutomaticCorrectionWhileOn, false, false, CorrectionMode.Manual, false)]
    [InlineData(TypingMode.ShiftSwitch, CorrectionMode.Manual, CapsLockBehavior.AutomaticCorrectionWhileOn, true, false, CorrectionMode.Manual, false)]
    [InlineData(TypingMode.CapsLockSwitch, CorrectionMode.Manual, CapsLockBehavior.AutomaticCorrectionWhileOn, true, true, CorrectionMode.Automatic, true)]
    [InlineData(TypingMode.CapsLockSwitch, CorrectionMode.Automatic, CapsLockBehavior.ManualCorrectionWhileOn, true, true, CorrectionMode.Manual, true)]
    [InlineData(TypingMode.CapsLockSwitch, CorrectionMode.Manual, CapsLockBehavior.SwitchToEnglish, true, false, CorrectionMode.Manual, true)]
    [InlineData(TypingMode.CapsLockSwitch, CorrectionMode.Manual, (CapsLockBehavior)3, true, false, CorrectionMode.Manual, true)]
    [InlineData(TypingMode.CapsLockSwitch, CorrectionMode.Manual, CapsLockBehavior.SwitchToPersian, true, false, CorrectionMode.Manual, false)]
    public void Caps_lock_decides_correction_by_typing_mode_and_behavior(TypingMode mode, CorrectionMode configured,
        CapsLockBehavior behavior, bool capsLockOn, bool process, CorrectionMode correctionMode, bool normalizeCase)
    {
        // NormalCase style is fixed here. The RawAscii style is covered separately and disables
        // case normalization.
        var decision = CapsLockBehaviorPolicy.Resolve(mode, configured, behavior, CapsLockEnglishTypingStyle.NormalCase, capsLockOn);

        Assert.Equal(new CapsLockDecision(process, correctionMode, normalizeCase), decision);
    }

    [Theory]
    [InlineData(CapsLockBehavior.SwitchToEnglish, true, CapsLockLayoutTarget.English)]
    [InlineData(CapsLockBehavior.SwitchToEnglish, false, CapsLockLayoutTarget.Persian)]
    [InlineData(CapsLockBehavior.SwitchToPersian, true, CapsLockLayoutTarget.Persian)]
    [InlineData(CapsLockBehavior.SwitchToPersian, false, CapsLockLayoutTarget.English)]
    [InlineData(CapsLockBehavior.ManualCorrectionWhileOn, true, CapsLockLayoutTarget.English)]
    [InlineData(CapsLockBehavior.AutomaticCorrectionWhileOn, false, CapsLockLayoutTarget.Previous)]
    [InlineData(CapsLockBehavior.Toggle, true, CapsLockLayoutTarget.None)]
    [InlineData((CapsLockBehavior)3, false, CapsLockLayoutTarget.Persian)]
    public void Caps_lock_selects_the_layout_for_its_behavior(CapsLockBehavior behavior, bool capsLockOn, CapsLockLayoutTarget target)
    {
        Assert.Equal(target, CapsLockBehaviorPolicy.ResolveLayoutTarget(behavior, capsLockOn));
    }

    [Theory]
    [InlineData(TypingMode.CapsLockSwitch, CapsLockBehavior.ManualCorrectionWhileOn, true, true, true)]
    [InlineData(TypingMode.CapsLockSwitch, CapsLockBehavior.ManualCorrectionWhileOn, true, false, false)]
    [InlineData(TypingMode.CapsLockSwitch, CapsLockBehavior.ManualCorrectionWhileOn, false, true, false)]
    [InlineData(TypingMode.Manual, CapsLockBehavior.ManualCorrectionWhileOn, true, true, false)]
    [InlineData(TypingMode.CapsLockSwitch, CapsLockBehavior.AutomaticCorrectionWhileOn, true, true, false)]
    public void Persian_is_typed_directly_only_under_manual_caps_lock_correction(TypingMode mode,
        CapsLockBehavior behavior, bool capsLockOn, bool typesDirectly, bool expected)
    {
        Assert.Equal(expected, CapsLockBehaviorPolicy.TypesPersianDirectly(mode, behavior, capsLockOn, typesDirectly));
    }

    [Fact]
    public void Normal_case_applies_only_in_its_style_and_maps_only_letter_keys_by_shift()
    {
        Assert.False(CapsLockBehaviorPolicy.Resolve(TypingMode.CapsLockSwitch, CorrectionMode.Automatic,
            CapsLockBehavior.SwitchToEnglish, CapsLockEnglishTypingStyle.RawAscii, true).NormalizeEnglishLetterCase);
        Assert.True(CapsLockBehaviorPolicy.TryGetNormalCaseCharacter(0x5A, false, out var lower));
        Assert.True(CapsLockBehaviorPolicy.TryGetNormalCaseCharacter(0x41, true, out var upper));
        // Shift alone picks the case: 0x5A without shift gives 'z', and 0x41 with shift gives 'A'.
        // 0x5B, just past 0x5A, is refused.
        Assert.False(CapsLockBehaviorPolicy.TryGetNormalCaseCharacter(0x5B, false, out _));
        Assert.Equal(('z', 'A'), (lower, upper));
    }

    [Fact]
    public void Turned_off_places_are_stored_in_catalog_order_with_unknown_ids_last()
    {
        // Known ids follow catalog order, unknown ids follow in sorted order, and duplicates
        // collapse. Passing true removes the id.
        var updated = EnglishOnlyPlaces.WithPlace(["zz", "app:pwsh", "aa", "app:windows-terminal", "zz"], EnglishOnlyPlaces.WebAddressField, false);
        var restored = EnglishOnlyPlaces.WithPlace(updated, "app:pwsh", true);

        Assert.Equal(["field:web-address", "app:windows-terminal", "app:pwsh", "aa", "zz"], updated);
        Assert.Equal(["field:web-address", "app:windows-terminal", "aa", "zz"], restored);
    }

    [Fact]
    public void A_place_keeps_english_unless_its_exact_id_is_turned_off()
    {
        var correction = new CorrectionSettings { EnglishOnlyPlacesTurnedOff = EnglishOnlyPlaces.WithPlace(null, "app:pwsh", false) };

        // Ids match case-sensitively, and default settings turn no place off. WithPlace accepts a
        // null list.
        Assert.False(EnglishOnlyPlaces.KeepsEnglish(correction, "app:pwsh"));
        Assert.True(EnglishOnlyPlaces.KeepsEnglish(correction, "APP:PWSH"));
        Assert.True(EnglishOnlyPlaces.KeepsEnglish(new CorrectionSettings(), "app:pwsh"));
    }

    [Fact]
    public void Applications_are_found_by_process_ignoring_case_and_by_exact_window_class()
    {
        Assert.Equal("app:pwsh", EnglishOnlyPlaces.ApplicationForProcess("PWSH")?.Id);
        Assert.Equal("app:putty", EnglishOnlyPlaces.ApplicationForWindowClass("PuTTY")?.Id);
        // Process names match ignoring case, but window classes must match exactly. An empty
        // process name finds nothing.
        Assert.Null(EnglishOnlyPlaces.ApplicationForWindowClass("putty"));
        Assert.Null(EnglishOnlyPlaces.ApplicationForProcess(""));
    }

    [Fact]
    public void Each_shortcut_is_registered_once_and_failures_carry_their_reason()
    {
        string[] labels = ["A", "B", "C", "D", "E", "F"];
        string[] values = ["bad", "Ctrl+Q", "Ctrl+Q", "Ctrl+W", "Ctrl+W", "Ctrl+E"];
        var attempts = new List<int>();

        // Gestures that fail to parse are Invalid and never attempted. A repeat of an already
        // registered gesture is a Duplicate and is not attempted. A failed attempt counts as
        // TakenByAnotherApplication, and its gesture stays free, so E's Ctrl+W is still tried.
        // Entries the last predicate rejects, like F, are skipped without a failure.
        var failures = ShortcutRegistrationPolicy.RegisterEach<string>(labels, values,
            (string value, out string gesture) => (gesture = value) != "bad",
            (index, _) => { attempts.Add(index); return index != 3; },
            index => index != 5);

        Assert.Equal([1, 3, 4], attempts);
        Assert.Equal(
        [
            new ShortcutFailure("A", "bad", ShortcutFailureReason.Invalid),
            new ShortcutFailure("C", "Ctrl+Q", ShortcutFailureReason.Duplicate),
            new ShortcutFailure("D", "Ctrl+W", ShortcutFailureReason.TakenByAnotherApplication),
        ], failures);
    }

    /// <summary>
    /// Each failure gets the label L{i} and gesture Ctrl+{i}, so expected texts can be written out.
    /// </summary>
    private static ShortcutFailure[] Failures(params ShortcutFailureReason[] reasons) =>
        reasons.Select((reason, index) => new ShortcutFailure($"L{index}", $"Ctrl+{index}", reason)).ToArray();

    [Fact]
    public void Describe_tells_whether_some_or_all_shortcuts_failed()
    {
        // The second argument is the total number of shortcuts. With 1 of 3 failing, the text says
        // the others work. With 2 of 2 failing, it reports a total failure. Mixed reasons get a
        // generic cause.
        Assert.Null(ShortcutRegistrationPolicy.Describe([], 3, UiLanguage.English));
        Assert.Equal(
            "One shortcut could not be registered: L0 (Ctrl+0). It repeats another Fennovo shortcut. "
            + "The other shortcuts are working. Choose different keys in Settings > Shortcuts.",
            ShortcutRegistrationPolicy.Describe(Failures(ShortcutFailureReason.Duplicate), 3, UiLanguage.English));
        Assert.Equal(
            "No keyboard shortcut could be registered: L0 (Ctrl+0), L1 (Ctrl+1). "
            + "They are either already in use or not a valid combination. Choose different keys in Settings > Shortcuts.",
            ShortcutRegistrationPolicy.Describe(Failures(ShortcutFailureReason.Invalid, ShortcutFailureReason.Duplicate), 2, UiLanguage.English));
    }

    [Theory]
    [InlineData(ShortcutFailureReason.Duplicate, 1, "It repeats another Fennovo shortcut.")]
    [InlineData(ShortcutFailureReason.Duplicate, 2, "They repeat other Fennovo shortcuts.")]
    [InlineData(ShortcutFailureReason.TakenByAnotherApplication, 1, "It is used by another application.")]
    [InlineData(ShortcutFailureReason.TakenByAnotherApplication, 2, "They are used by other applications.")]
    [InlineData(ShortcutFailureReason.Invalid, 1, "It is not a valid key combination.")]
    [InlineData(ShortcutFailureReason.Invalid, 2, "They are not valid key combinations.")]
    public void Describe_gives_the_cause_in_singular_or_plural(ShortcutFailureReason reason, int count, string cause)
    {
        var text = ShortcutRegistrationPolicy.Describe(Failures(Enumerable.Repeat(reason, count).ToArray()), 5, UiLanguage.English);

        Assert.Contains(cause, text);
    }

    [Fact]
    public void Persian_description_isolates_the_count_and_the_list_once()
    {
        // The count, each label and each gesture are wrapped in U+2068…U+2069 isolates. The whole
        // list sits once inside U+2067…U+2069, so Latin text stays ordered in right-to-left text.
        var text = ShortcutRegistrationPolicy.Describe(Failures(ShortcutFailureReason.Invalid, ShortcutFailureReason.Invalid), 3, UiLanguage.Persian);

        Assert.StartsWith("\u20682\u2069 میان‌بر ثبت نشد: \u2067\u2068L0\u2069 (\u2068Ctrl+0\u2069)، \u2068L1\u2069 (\u2068Ctrl+1\u2069)\u2069.", text);
    }

    [Fact]
    public void Only_translation_commands_depend_on_translation_and_listed_commands_all_have_a_handler()
    {
        // Only the translation commands follow the second flag. ConvertSelectedWord is owned by
        // the text service and never registered. Every listed command is exactly one of the two.
        Assert.False(ShortcutCommandPolicy.IsRegistered(ShortcutCommandPolicy.TranslateClipboard, true, false, true));
        Assert.True(ShortcutCommandPolicy.IsRegistered(ShortcutCommandPolicy.UndoLastTranslation, false, true, false));
        Assert.False(ShortcutCommandPolicy.IsRegistered(ShortcutCommandPolicy.ConvertSelectedWord, true, true, true));
        Assert.True(ShortcutCommandPolicy.IsRegistered(ShortcutCommandPolicy.PauseResume, false, false, false));
        Assert.All(ShortcutCommandPolicy.Listed, command => Assert.True(
            ShortcutCommandPolicy.IsOwnedByTextService(command) ^ ShortcutCommandPolicy.IsRegistered(command, true, true, true)));
    }

    [Theory]
    [InlineData(AmbiguousInputPriority.English, true, true, false)]
    [InlineData(AmbiguousInputPriority.Persian, true, true, true)]
    [InlineData(AmbiguousInputPriority.Persian, true, false, null)]
    [InlineData(AmbiguousInputPriority.Normal, true, true, null)]
    [InlineData(AmbiguousInputPriority.Contextual, true, true, null)]
    public void A_word_known_in_both_languages_follows_the_priority(AmbiguousInputPriority priority, bool english, bool persian, bool? converts)
    {
        // English never converts, and Persian converts only when both languages recognize the
        // word. Null leaves the decision to other rules, as Normal and context-free Contextual do.
        Assert.Equal(converts, AmbiguousInputPriorityPolicy.ConvertsWordRecognizedInBoth(priority, english, persian));
    }

    [Fact]
    public void Contextual_priority_converts_only_when_the_context_calls_for_it()
    {
        // Contextual converts only when the previous word is Persian and both languages recognize
        // the word.
        var persianContext = new BilingualContext(true, true, false, 3, true, false);
        var englishContext = persianContext with { PreviousWordIsPersian = false };

        Assert.True(AmbiguousInputPriorityPolicy.ConvertsWordRecognizedInBoth(AmbiguousInputPriority.Contextual, true, true, persianContext));
        Assert.Null(AmbiguousInputPriorityPolicy.ConvertsWordRecognizedInBoth(AmbiguousInputPriority.Contextual, true, true, englishContext));
        Assert.Null(AmbiguousInputPriorityPolicy.ConvertsWordRecognizedInBoth(AmbiguousInputPriority.Contextual, false, true, persianContext));
        Assert.False(AmbiguousInputPriorityPolicy.ConvertsWordRecognizedInBoth(AmbiguousInputPriority.English, true, true, persianContext));
    }

    [Theory]
    [InlineData(WordFormRecognition.Full, true, true)]
    [InlineData(WordFormRecognition.Essential, true, false)]
    [InlineData(WordFormRecognition.Off, false, false)]
    public void Word_form_recognition_levels_enable_enclitics_then_suffixes(WordFormRecognition level, bool enclitics, bool suffixes)
    {
        Assert.Equal(enclitics, WordFormRecognitionPolicy.RecognizesStandaloneEnclitics(level));
        Assert.Equal(suffixes, WordFormRecognitionPolicy.AnalyzesSuffixes(level));
    }

    /// <summary>
    /// Defaults must exist in their own catalogs, or fallback would silently change them. The
    /// default target is English.
    /// </summary>
    [Fact]
    public void Default_translation_settings_resolve_to_their_own_catalog_entries()
    {
        var translation = new TranslationSettings();

        Assert.Equal(translation.ModelAlias, TranslationModelCatalog.Resolve(translation.ModelAlias).Alias);
        Assert.Equal(translation.Provider, TranslationProviderCatalog.Resolve(translation.Provider).Id);
        Assert.Same(TranslationLanguageCatalog.English, TranslationLanguageCatalog.Resolve(translation.TargetLanguage));
    }

    [Fact]
    public void Translation_catalogs_match_ignoring_case_and_fall_back_to_their_first_entry()
    {
        // Lookups ignore case. Unknown or empty ids fall back to the first entry. Automatic leads
        // Targets but is excluded from Languages.
        Assert.Equal("qwen2.5-7b", TranslationModelCatalog.Resolve("QWEN2.5-7B").Alias);
        Assert.Equal(TranslationSettings.DefaultModelAlias, TranslationModelCatalog.Resolve("gpt").Alias);
        Assert.Equal(TranslationSettings.AzureProvider, TranslationProviderCatalog.Resolve("Azure").Id);
        Assert.Equal(TranslationSettings.LocalProvider, TranslationProviderCatalog.Resolve("").Id);
        Assert.Same(TranslationLanguageCatalog.Automatic, TranslationLanguageCatalog.Resolve("AUTO"));
        Assert.Equal("zh-Hans", TranslationLanguageCatalog.Resolve("ZH-HANS").Code);
        Assert.Same(TranslationLanguageCatalog.English, TranslationLanguageCatalog.Resolve("xx"));
        Assert.Same(TranslationLanguageCatalog.Automatic, TranslationLanguageCatalog.Targets[0]);
        Assert.DoesNotContain(TranslationLanguageCatalog.Automatic, TranslationLanguageCatalog.Languages);
    }
}
