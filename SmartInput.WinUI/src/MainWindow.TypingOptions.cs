/*
 * Builds the keyboard and typing parts of the settings window: the Keyboard section with layout
 * mapping, layouts in use, per-language default layouts and install offers, plus the groups for
 * ambiguous-input priority, word-form recognition and hold keys. Each control takes its starting
 * value from an AppSettings snapshot. The settings controls write changes back through
 * Session.Save, using a record `with` copy that replaces only the fields that control owns. Each
 * note beside a choice is filled once at build time and refilled in the choice's callback from the
 * same index, so the two paths must stay in step. Hold-key options take one of two layouts
 * depending on typing mode; in Direct Typing, ApplyEnglishHoldKey checks and stores a key before
 * any visible state is updated.
 */
#pragma warning disable WindowsRuntime1200, CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SmartInput.Core.Settings;
using SmartInput.Windows.Layouts;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static SmartInput.WinUI.Views.Ui;
using static SmartInput.WinUI.Text.UiText;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    // The Keyboard page: which Persian layout the keys are read as, the layouts in use, a default
    // per language when there is more than one, and an install offer for a language that is missing.
    private UIElement KeyboardSection(AppSettings settings)
    {
        var general = settings.General;
        // Read once per build, so the choices and the layouts-in-use line reflect the layouts
        // installed at that moment.
        var installed = KeyboardLayoutInventory.GetInstalled(true);
        // The English and Persian layouts in use are picked from the installed ones using both
        // stored preferences and the Persian mapping choice; either side may come back null, which
        // is handled below.
        var pair = KeyboardLayoutInventory.ResolvePair(installed, general.PreferredEnglishLayoutId,
            general.PreferredPersianLayoutId, general.PersianKeyboardLayout);
        // The sentence under the choice comes from the resolved mapping, built from the stored
        // choice and the Persian layout in use, not from the stored choice alone.
        var mapping = KeyboardLayoutInventory.ResolveMapping(general.PersianKeyboardLayout, pair.Persian);

        // The selected index is the stored value's position in LayoutChoices, and the callback
        // maps the picked index back through that array, so the three labels must stay in its
        // order.
        var content = new List<UIElement>
        {
            Choice(UiText.Get(UiKey.PersianKeyboardLayout),
                [
                    UiText.Get(UiKey.DetectInstalledLayout),
                    UiText.Get(UiKey.PersianStandardLayout),
                    UiText.Get(UiKey.WindowsPersianLayout)
                ], Array.IndexOf(LayoutChoices, general.PersianKeyboardLayout), value => Session.Save(current => current with
                {
                    General = current.General with { PersianKeyboardLayout = LayoutChoices[value] }
                })),
            Ui.Text(MappingSentence(mapping), true)
        };

        // Shown in place of a layout name when ResolvePair found none for that language.
        var notInstalled = UiText.Get(UiKey.NotInstalled);
        content.Add(Rich(UiKey.LayoutsInUse, true,
            pair.English?.DisplayName ?? notInstalled, pair.Persian?.DisplayName ?? notInstalled));

        // Both callbacks save null for the Automatic entry and a layout's Klid otherwise, as
        // AddDefaultLayoutChoice decides.
        AddDefaultLayoutChoice(content, installed, ActiveLanguage.English, UiText.Get(UiKey.DefaultEnglishLayout),
            general.PreferredEnglishLayoutId, klid => Session.Save(current => current with
            {
                General = current.General with { PreferredEnglishLayoutId = klid }
            }));
        AddDefaultLayoutChoice(content, installed, ActiveLanguage.Persian, UiText.Get(UiKey.DefaultPersianLayout),
            general.PreferredPersianLayoutId, klid => Session.Save(current => current with
            {
                General = current.General with { PreferredPersianLayoutId = klid }
            }));

        // Each language missing from the resolved pair gets its own install offer, so a machine
        // with neither layout shows two.
        if (!pair.HasEnglish)
        {
            content.Add(MissingLayout(UiKey.EnglishNotInstalled, KeyboardLayoutInventory.InstallableEnglish));
        }

        if (!pair.HasPersian)
        {
            content.Add(MissingLayout(UiKey.PersianNotInstalled, KeyboardLayoutInventory.InstallablePersian));
        }

        return Section(UiText.Get(UiKey.Keyboard), HelpButton(HelpTopic.KeyboardLayout), content.ToArray());
    }

    /// <summary>The values of the layout choice, in the order of its labels.</summary>
    private static readonly PersianKeyboardLayout[] LayoutChoices =
        [PersianKeyboardLayout.Automatic, PersianKeyboardLayout.PersianStandard, PersianKeyboardLayout.Legacy];

    // The sentence under the layout choice: which Persian layout typed keys are read as.
    private static UiKey MappingSentence(PersianKeyboardLayout mapping) => mapping switch
    {
        PersianKeyboardLayout.PersianStandard => UiKey.KeysTypeAsPersianStandard,
        PersianKeyboardLayout.Legacy => UiKey.KeysTypeAsWindowsPersian,
        _ => UiKey.KeysTypeAsEitherLayout,
    };

    // One row for choosing which of several installed layouts of one language this app uses. Nothing
    // is offered at all when there is no genuine choice – one English layout, one Persian layout –
    // and that is the common case, so the normal machine sees no control added here.
    private static void AddDefaultLayoutChoice(List<UIElement> content,
        IReadOnlyList<InstalledKeyboardLayout> installed, ActiveLanguage language, string label,
        string? preferred, Action<string?> save)
    {
        // The callback captures this filtered list, so its indices stay tied to the labels built
        // from it here.
        var layouts = installed.Where(layout => layout.Language == language).ToList();
        if (layouts.Count < 2)
        {
            return;
        }

        // Index 0 is the Automatic entry, so a match at position i selects i + 1, and an unmatched
        // or null preference (FindIndex gives -1) selects 0. Klids are compared
        // case-insensitively. Example: with two layouts and the preference matching the second,
        // selected is 2.
        var selected = layouts.FindIndex(layout =>
            string.Equals(layout.Klid, preferred, StringComparison.OrdinalIgnoreCase)) + 1;
        // Picking index 0 saves null, meaning no preference; index n saves the Klid of layouts[n -
        // 1].
        content.Add(Choice(label, new[] { UiText.Get(UiKey.Automatic) }
            .Concat(layouts.Select(layout => layout.DisplayName)).ToArray(), selected,
            index => save(index == 0 ? null : layouts[index - 1].Klid)));
    }

    // A layout this PC does not have yet: say so, and offer installing one.
    private UIElement MissingLayout(UiKey explanation,
        IReadOnlyList<InstallableKeyboardLayout> choices)
    {
        // Set by the choice's callback and read when Install is clicked; it starts at 0 to match
        // the choice's initial selection.
        var selected = 0;
        var subject = Choice(UiText.Get(UiKey.LayoutToInstall), choices.Select(layout => layout.DisplayName).ToArray(), 0, index => selected = index);
        return Ui.Stack(
            Ui.Text(explanation, false),
            Ui.Pair(subject, Ui.Button(UiText.Get(UiKey.Install), () =>
            {
                // The outcome is always reported: the severity follows the returned flag, and
                // TryInstall supplies the message in both cases.
                var ok = KeyboardLayoutInventory.TryInstall(choices[selected], out var message);
                Notice(message, ok ? InfoBarSeverity.Success : InfoBarSeverity.Error);
                ShowSettings(1); // show the (now installed) layout as in use
                // The button takes an asynchronous action, but the install call here is
                // synchronous, so a finished Task is returned.
                return Task.CompletedTask;
            }, true, Symbol.Download, false))
        );
    }

    /// <summary>
    /// Both hold-key choices use these labels, indexed by the integer value of EnglishHoldKey in
    /// both directions (the casts in the choices and in ShowHoldNote), so their order must follow
    /// that enum's values.
    /// </summary>
    private static string[] EnglishHoldKeyLabels() =>
    [
        UiText.Get(UiKey.Off),
        UiText.Get(UiKey.KeyLeftShift),
        UiText.Get(UiKey.KeyRightShift),
        UiText.Get(UiKey.KeyLeftCtrl),
        UiText.Get(UiKey.KeyRightCtrl),
        UiText.Get(UiKey.KeyLeftAlt),
        UiText.Get(UiKey.KeyRightAlt),
        "Caps Lock"
    ];

    private Microsoft.UI.Xaml.UIElement[] PriorityOptions(AppSettings settings)
    {
        // A stored value missing from PriorityValues makes IndexOf return -1, which Max turns into
        // 0, so the first option shows. PriorityValues and PriorityLabels are parallel arrays
        // indexed alike.
        var selected = Math.Max(0, Array.IndexOf(PriorityValues, settings.Correction.AmbiguousInputPriority));
        // The note follows the selected option and is rewritten in the callback, so both places
        // must use the same index into PriorityLabels.
        var note = Rich(PriorityLabels[selected].Description, true, PersianCommaChord);
        note.TextWrapping = TextWrapping.Wrap;
        // The choice has no label of its own; the group heading supplies the visible text, and the
        // same text is passed to Named.
        var choice = Named<ComboBox>(
            Choice(string.Empty, PriorityLabels.Select(option => UiText.Get(option.Title)), selected, index =>
            {
                var priority = PriorityValues[index];
                Session.Save(current => current with
                {
                    Correction = current.Correction with { AmbiguousInputPriority = priority }
                });
                // Rewritten after the save so the description follows the new selection, with the
                // same comma chord argument as at build time.
                SetRich(note, PriorityLabels[index].Description, PersianCommaChord);
            }), UiText.Get(UiKey.PriorityForAmbiguousInput));
        var scopeNote = Ui.Text(UiKey.PriorityScope);
        return [Group(UiText.Get(UiKey.PriorityForAmbiguousInput), null, choice, note, scopeNote)];
    }

    private Microsoft.UI.Xaml.UIElement[] WordFormOptions(AppSettings settings)
    {
        // Same fallback as the priority choice: an unknown stored value shows the first option,
        // and WordFormValues and WordFormLabels must stay parallel.
        var selected = Math.Max(0, Array.IndexOf(WordFormValues, settings.Correction.WordFormRecognition));
        var note = Ui.Text(WordFormLabels[selected].Description);
        note.TextWrapping = TextWrapping.Wrap;
        var choice = Named<ComboBox>(
            Choice(string.Empty, WordFormLabels.Select(option => UiText.Get(option.Title)), selected, index =>
            {
                var wordForms = WordFormValues[index];
                Session.Save(current => current with
                {
                    Correction = current.Correction with { WordFormRecognition = wordForms }
                });
                // This note is plain text, unlike the priority note, so assigning Text replaces
                // the description.
                note.Text = UiText.Get(WordFormLabels[index].Description);
            }), UiText.Get(UiKey.WordFormsChoice));
        ToolTipService.SetToolTip(choice, Tip(UiText.Get(UiKey.WordFormsTip)));
        return [Group(UiText.Get(UiKey.WordForms), HelpButton(HelpTopic.AutomaticCorrection), choice, note)];
    }

    private Microsoft.UI.Xaml.UIElement[] HoldKeyOptions(AppSettings settings, TypingMode mode)
    {
        var bindings = HoldKeyBindings.From(settings.Correction);
        // Manual mode gets the single-key Direct Typing layout instead of the two-key layout
        // below.
        if (mode == TypingMode.Manual)
        {
            return DirectTypingHoldOptions(settings, bindings);
        }

        // Both choice callbacks capture these locals, so whichever choice changes, SaveHoldKeys
        // stores the current value of both keys.
        var english = bindings.English;
        var persian = bindings.Persian;
        var englishNote = Ui.Text(string.Empty);
        englishNote.TextWrapping = TextWrapping.Wrap;
        var persianNote = Ui.Text(string.Empty);
        persianNote.TextWrapping = TextWrapping.Wrap;
        // The capitalisation toggle needs any English hold key; the held-boundary toggle needs one
        // that EndsLockAtHeldBoundary accepts.
        var capital = CapitalizeEnglishToggle(settings);
        capital.IsEnabled = english != EnglishHoldKey.None;
        var heldBoundary = HeldBoundaryToggle(settings);
        heldBoundary.IsEnabled = EndsLockAtHeldBoundary(english);

        var englishChoice = Named<ComboBox>(Choice(UiText.Get(UiKey.HoldKeyForEnglish), EnglishHoldKeyLabels(), (int)english, index =>
        {
            // The index is cast straight back to the enum, relying on the label order of
            // EnglishHoldKeyLabels.
            english = (EnglishHoldKey)index;
            SaveHoldKeys(english, persian);
            // An English change refreshes both notes and both toggles' enabled states, matching
            // the initial setup below.
            ShowHoldNote(englishNote, HoldNote(english, HoldLanguage.English), english);
            ShowHoldNote(persianNote, HoldNote(persian, HoldLanguage.Persian), persian);
            // The Persian note uses the warning colour only while Caps Lock is the Persian key,
            // and is muted otherwise; the same rule is repeated in the other callback and at build
            // time.
            persianNote.Foreground = persian == EnglishHoldKey.CapsLock ? HelpStyle.Warning : HelpStyle.Muted;
            capital.IsEnabled = english != EnglishHoldKey.None;
            heldBoundary.IsEnabled = EndsLockAtHeldBoundary(english);
        }), UiText.Get(UiKey.HoldKeyForEnglish));

        var persianChoice = Named<ComboBox>(Choice(UiText.Get(UiKey.HoldKeyForPersian), EnglishHoldKeyLabels(), (int)persian, index =>
        {
            persian = (EnglishHoldKey)index;
            SaveHoldKeys(english, persian);
            ShowHoldNote(persianNote, HoldNote(persian, HoldLanguage.Persian), persian);
            persianNote.Foreground = persian == EnglishHoldKey.CapsLock ? HelpStyle.Warning : HelpStyle.Muted;
        }), UiText.Get(UiKey.HoldKeyForPersian));

        // Initial state, repeating what the callbacks do so the notes are filled before any choice
        // changes.
        ShowHoldNote(englishNote, HoldNote(english, HoldLanguage.English), english);
        ShowHoldNote(persianNote, HoldNote(persian, HoldLanguage.Persian), persian);
        persianNote.Foreground = persian == EnglishHoldKey.CapsLock ? HelpStyle.Warning : HelpStyle.Muted;

        var rule = Ui.Text(UiKey.AutomaticCapsLockRule);
        rule.TextWrapping = TextWrapping.Wrap;

        return [
            Group(UiText.Get(UiKey.CapsLockAndHoldKey), null, Pair(englishChoice, persianChoice), englishNote, persianNote,
                capital,
                ShortcutsToggle(settings),
                heldBoundary,
                rule)
        ];
    }

    /// <summary>
    /// Every save writes both keys together and resets HoldLanguage to English, whichever key
    /// changed.
    /// </summary>
    private void SaveHoldKeys(EnglishHoldKey english, EnglishHoldKey persian) => Session.Save(current => current with
    {
        Correction = current.Correction with
        {
            EnglishHoldKey = english,
            PersianHoldKey = persian,
            HoldLanguage = HoldLanguage.English
        }
    });

    private ToggleSwitch ShortcutsToggle(AppSettings settings) => Ui.Toggle(UiText.Get(UiKey.HoldKeyYieldsToShortcuts), settings.Correction.HoldKeyYieldsToShortcuts, value => Session.Save(current => current with
    {
        Correction = current.Correction with
        {
            HoldKeyYieldsToShortcuts = value
        }
    }), UiText.Get(UiKey.HoldKeyYieldsToShortcutsTip));

    private ToggleSwitch HeldBoundaryToggle(AppSettings settings) => Ui.Toggle(UiText.Get(UiKey.HeldBoundaryEndsEnglishLock), settings.Correction.HeldBoundaryEndsEnglishLock, value =>
        Session.Save(current => current with { Correction = current.Correction with { HeldBoundaryEndsEnglishLock = value } }),
        UiText.Get(UiKey.HeldBoundaryEndsEnglishLockTip));

    /// <summary>
    /// True only for modifier keys; off and Caps Lock disable the held-boundary toggle. Example:
    /// Caps Lock gives false, and any key other than None or CapsLock gives true.
    /// </summary>
    private static bool EndsLockAtHeldBoundary(EnglishHoldKey english) =>
        english is not (EnglishHoldKey.None or EnglishHoldKey.CapsLock);

    private ToggleSwitch CapitalizeEnglishToggle(AppSettings settings) => Ui.Toggle(UiText.Get(UiKey.CapitalizeEnglishAfterPersian), settings.Correction.CapitalizeEnglishAfterPersian, value => Session.Save(current => current with
    {
        Correction = current.Correction with
        {
            CapitalizeEnglishAfterPersian = value
        }
    }), UiText.Get(UiKey.CapitalizeEnglishTip));

    // Direct Typing offers one hold key, for English, with one plain sentence saying what happens
    // and a warning beneath it.
    private Microsoft.UI.Xaml.UIElement[] DirectTypingHoldOptions(
        AppSettings settings, HoldKeyBindings bindings)
    {
        var english = bindings.English;
        var persian = bindings.Persian;
        var note = Ui.Text(string.Empty);
        note.TextWrapping = TextWrapping.Wrap;
        ShowHoldNote(note, DirectHoldNote(english), english);
        var warning = Ui.Warning(string.Empty, UiText.Get(UiKey.HoldKeyWarning));
        // Declared before the button because the button's handler sets its selection; it is
        // assigned further down, before the group is returned.
        ComboBox? keyChoice = null;

        // Declared first so the handler can collapse its own button once it has run.
        UIElement useEnglish = null!;
        useEnglish = Ui.Button(UiText.Get(UiKey.UseItForEnglish), async () =>
        {
            // Once Caps Lock is stored as the English key, the combo, note and warning are set to
            // match it and the offer is hidden, because the warning it belongs to closes for Caps
            // Lock.
            await ApplyEnglishHoldKey(english: EnglishHoldKey.CapsLock);
            keyChoice!.SelectedIndex = (int)EnglishHoldKey.CapsLock;
            ShowHoldNote(note, DirectHoldNote(EnglishHoldKey.CapsLock), EnglishHoldKey.CapsLock);
            ShowHoldNotice(warning, DirectHoldNote(EnglishHoldKey.CapsLock));
            useEnglish!.Visibility = Visibility.Collapsed;
        }, false, null, false);
        ToolTipService.SetToolTip(useEnglish, Tip(UiText.Get(UiKey.UseItForEnglishTip)));
        // The offer is the warning's own action, shown while the warning is.
        warning.ActionButton = (Button)useEnglish;

        // The toggles start enabled by the same rules as in the two-key layout.
        var capital = CapitalizeEnglishToggle(settings);
        capital.IsEnabled = english != EnglishHoldKey.None;
        var heldBoundary = HeldBoundaryToggle(settings);
        heldBoundary.IsEnabled = EndsLockAtHeldBoundary(english);

        keyChoice = Named<ComboBox>(Choice(UiText.Get(UiKey.HoldKeyForEnglish), EnglishHoldKeyLabels(), (int)english, index =>
        {
            // The apply throws a refused key before anything changes, so the choice snaps back and
            // the note, warning and toggles never move ahead of the setting they describe.
            ApplyEnglishHoldKey(english: (EnglishHoldKey)index);
            // Reached only when the apply did not throw: ApplyEnglishHoldKey is not async, so its
            // exception leaves the call itself rather than being stored in a returned Task.
            english = (EnglishHoldKey)index;

            // The notice reads the stored Persian key, so it must run after the save done by the
            // apply.
            ShowHoldNote(note, DirectHoldNote(english), english);
            ShowHoldNotice(warning, DirectHoldNote(english));
            capital.IsEnabled = english != EnglishHoldKey.None;
            heldBoundary.IsEnabled = EndsLockAtHeldBoundary(english);
        }), UiText.Get(UiKey.HoldKeyForTypingEnglish));

        // Initial note and warning for the stored English key.
        ShowHoldNote(note, DirectHoldNote(english), english);
        ShowHoldNotice(warning, DirectHoldNote(english));

        var rule = Ui.Text(UiKey.DirectCapsLockRule);
        rule.TextWrapping = TextWrapping.Wrap;

        return [
            Group(UiText.Get(UiKey.CapsLockAndHoldKey), null, keyChoice, note, warning, capital,
                ShortcutsToggle(settings),
                heldBoundary,
                rule)
        ];
    }

    // One plain sentence per choice: off, Caps Lock, or a modifier key, worded for the language
    // the key is held for.
    private static UiKey HoldNote(EnglishHoldKey key, HoldLanguage language) => key switch
    {
        EnglishHoldKey.None => UiKey.HoldNoteOff,
        EnglishHoldKey.CapsLock => language == HoldLanguage.Persian
            ? UiKey.HoldNoteCapsLockPersian : UiKey.HoldNoteCapsLockEnglish,
        _ => language == HoldLanguage.Persian ? UiKey.HoldNoteKeyPersian : UiKey.HoldNoteKeyEnglish
    };

    // Direct Typing has only the English hold key, so its sentences name no language.
    private static UiKey DirectHoldNote(EnglishHoldKey key) => key switch
    {
        EnglishHoldKey.None => UiKey.DirectHoldNoteNone,
        EnglishHoldKey.CapsLock => UiKey.DirectHoldNoteCapsLock,
        _ => UiKey.DirectHoldNoteKey
    };

    /// <summary>
    /// The key chosen becomes the key for English. A key for Persian that is the same key moves
    /// over, since this mode types Persian without it; any other clash refuses the choice with
    /// <see cref="UiKey.HoldKeysConflict"/> before anything is stored.
    /// </summary>
    private Task ApplyEnglishHoldKey(EnglishHoldKey english)
    {
        // The Persian key is read fresh from the session, not from the bindings the page was built
        // with, so it reflects earlier changes on this page. Example: Persian is Caps Lock and
        // Caps Lock is picked for English; Persian becomes None and English is stored as Caps
        // Lock.
        var persian = HoldKeyBindings.From(Session.Settings.Correction).Persian;
        if (persian == english)
            persian = EnglishHoldKey.None;
        else if (HoldKeyBindings.Conflict(english, persian))
            throw new InvalidOperationException(UiText.Get(UiKey.HoldKeysConflict));
        SaveHoldKeys(english, persian);
        // All the work is synchronous, so the returned Task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Direct Typing warns only while it has no key for English: with no hold key at all, or with
    /// only the key for Persian, which does nothing in this mode.
    /// </summary>
    private void ShowHoldNotice(InfoBar warning, UiKey sentence)
    {
        // Any sentence other than the no-English-key one closes the warning.
        if (sentence != UiKey.DirectHoldNoteNone)
        {
            warning.IsOpen = false;
            return;
        }
        // Read from the session, so callers show the notice only after the hold keys are saved.
        var persian = HoldKeyBindings.From(Session.Settings.Correction).Persian;
        warning.Message = UiText.Get(persian == EnglishHoldKey.None ? UiKey.NoHoldKeyWarning : UiKey.HoldKeyTypesPersianWarning);
        warning.IsOpen = true;
    }

    private static void ShowHoldNote(Microsoft.UI.Xaml.Controls.TextBlock note, UiKey sentence,
        EnglishHoldKey key)
    {
        // The off and Caps Lock sentences need no key name.
        if (key is EnglishHoldKey.None or EnglishHoldKey.CapsLock)
        {
            SetRich(note, sentence);
            return;
        }

        // A modifier sentence gets the key's label, looked up by the enum's integer value, and the
        // modifier note is appended after it as a separate run preceded by a space.
        SetRich(note, sentence, EnglishHoldKeyLabels()[(int)key]);
        note.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " " + UiText.Get(UiKey.ModifierKeyNote) });
    }
}
