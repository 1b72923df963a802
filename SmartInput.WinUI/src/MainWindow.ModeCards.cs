/*
 * Builds the window's settings cards for the typing modes (correction or direct typing, Caps Lock
 * switching, Shift switching) and the shortcuts page. Each builder reads the passed or session
 * settings once to set initial control values, and every control callback writes back through
 * Session.Save with a record `with` copy, so no state is kept here. Shared helpers such as
 * TextDirectionGroup and CapsLockActions decide which options appear from the stored values.
 * Shortcut edits go through RecordShortcutAsync, which saves the new hotkeys and then pushes the
 * same value to the live Shortcuts object.
 */
using Microsoft.UI.Xaml;
using SmartInput.Core.Models;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using UiKey = SmartInput.WinUI.Text.UiKey;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow
{
    /// <summary>
    /// One builder serves two cards: TypingMode.Manual gives the direct-typing card and every other
    /// mode gives the automatic correction card. Priority, word form, layout change and Persian
    /// digit options are added only when the mode is exactly Automatic, not merely when it is not
    /// Manual.
    /// </summary>
    private UIElement CorrectionModeCard(AppSettings settings, TypingMode mode)
    {
        var direct = mode == TypingMode.Manual;
        var title = UiText.Get(direct ? UiKey.ModePersianTypingDirect : UiKey.ModeAutomaticCorrection);
        var help = HelpButton(direct ? HelpTopic.ManualTyping : HelpTopic.AutomaticCorrection);
        var elements = new List<UIElement>
        {
            Ui.Text(direct ? UiKey.DirectTypingCardText : UiKey.AutomaticCorrectionCardText, true),
        };
        elements.AddRange(HoldKeyOptions(settings, mode));
        // The empty collection expression makes AddRange add nothing for non-automatic modes,
        // which keeps the order of the remaining elements the same in both cards.
        elements.AddRange(mode == TypingMode.Automatic ? PriorityOptions(settings) : []);
        elements.AddRange(mode == TypingMode.Automatic ? WordFormOptions(settings) : []);
        // The spelling toggle is added unconditionally, so it appears on both the direct and
        // automatic cards.
        elements.Add(Ui.Group(UiText.Get(UiKey.Spelling), null, Ui.Toggle(UiText.Get(UiKey.CorrectPersianTypos), settings.Correction.CorrectPersianTypos, value => Session.Save(s => s with { Correction = s.Correction with { CorrectPersianTypos = value } }))));
        elements.AddRange(mode == TypingMode.Automatic ?
        [
            LayoutChangeGroup(settings),
            PersianDigitsGroup(settings),
        ] : []);
        // Direct typing leaves out the currency-amount toggle and shows the direct-typing note in
        // its place.
        elements.Add(direct
            ? TextDirectionGroup(settings, amounts: false, noAmountsNote: UiKey.DirectTypingAmountNote)
            : TextDirectionGroup(settings, amounts: true));
        // All three finishing-key toggles save through SaveFinishingKey, so a change that would
        // leave no finishing key on is refused there.
        elements.Add(Ui.Group(UiText.Get(UiKey.KeysThatFinishAWord), null,
            Ui.Rich(UiKey.KeysThatFinishAWordNote, true, ". ! ?"),
            Ui.Pair(
                Ui.Toggle(UiText.Get(UiKey.SpaceKey), settings.Correction.CorrectOnSpace, value => SaveFinishingKey(s => s with { CorrectOnSpace = value })),
                Ui.Toggle("Enter", settings.Correction.CorrectOnEnter, value => SaveFinishingKey(s => s with { CorrectOnEnter = value }))),
            Ui.Toggle("Tab", settings.Correction.CorrectOnTab, value => SaveFinishingKey(s => s with { CorrectOnTab = value }))));
        return Ui.Card(title, help, elements.ToArray());
    }

    private UIElement PersianDigitsGroup(AppSettings settings) =>
        Ui.Group(UiText.Get(UiKey.Numbers), null,
            Ui.Toggle(UiText.Get(UiKey.PersianDigitsInPersianText), settings.Correction.PersianDigitsInPersianText, value => Session.Save(s => s with { Correction = s.Correction with { PersianDigitsInPersianText = value } }), UiText.Get(UiKey.PersianDigitsTip)),
            Ui.Rich(UiKey.PersianDigitsNote, true, "Enter", "Tab", "3.5"));

    private UIElement LayoutChangeGroup(AppSettings settings)
    {
        var options = Ui.Toggle(UiText.Get(UiKey.StartNewWordAfterLayoutSwitch),
            settings.Correction.ResetWordOnLayoutChange,
            value => Session.Save(s => s with { Correction = s.Correction with { ResetWordOnLayoutChange = value } }),
            UiText.Get(UiKey.StartNewWordAfterLayoutSwitchTip));
        return Ui.Group(UiText.Get(UiKey.KeyboardLayoutGroup), null, options, Ui.Text(UiKey.LayoutSwitchNote, true));
    }

    /// <summary>
    /// The change is applied inside the Session.Save callback, so the check sees the settings being
    /// saved rather than the values this card was built from. For example, with Enter and Tab
    /// already off, turning Space off makes all three false and throws InvalidOperationException
    /// with the localized message instead of returning new settings.
    /// </summary>
    private void SaveFinishingKey(Func<CorrectionSettings, CorrectionSettings> change) => Session.Save(settings =>
    {
        var correction = change(settings.Correction);
        if (!correction.CorrectOnSpace && !correction.CorrectOnEnter && !correction.CorrectOnTab)
            throw new InvalidOperationException(UiText.Get(UiKey.AtLeastOneFinishingKey));
        return settings with { Correction = correction };
    });

    // The legacy automatic choice is offered only while it is the stored value.
    private static List<(string Label, CapsLockBehavior? Behavior)> CapsLockActions(CapsLockBehavior stored, bool typesDirectly)
    {
        // The first entry has a null behavior and stands for language switching in general; the
        // actual SwitchToEnglish or SwitchToPersian value is chosen later by the language choice
        // on the card.
        var actions = new List<(string Label, CapsLockBehavior? Behavior)>
        {
            (UiText.Get(UiKey.CapsLockSwitchLanguage), null),
            (UiText.Get(typesDirectly ? UiKey.CapsLockDirectWhileOn : UiKey.CapsLockManualWhileOn), CapsLockBehavior.ManualCorrectionWhileOn),
        };
        // Inserting at index 1 puts the legacy entry between the switch and manual entries, so
        // while it is shown the manual entry moves from index 1 to index 2.
        if (stored == CapsLockBehavior.AutomaticCorrectionWhileOn)
            actions.Insert(1, (UiText.Get(UiKey.CapsLockAutomaticWhileOnLegacy), CapsLockBehavior.AutomaticCorrectionWhileOn));
        return actions;
    }

    /// <summary>
    /// Both language-switch behaviors, and any other value not listed, fall to the switch
    /// description.
    /// </summary>
    private static UiKey CapsLockActionDescription(CapsLockBehavior behavior, bool typesDirectly) => behavior switch
    {
        CapsLockBehavior.AutomaticCorrectionWhileOn => UiKey.CapsLockAutomaticDescription,
        CapsLockBehavior.ManualCorrectionWhileOn => typesDirectly ? UiKey.CapsLockDirectDescription : UiKey.CapsLockManualDescription,
        _ => UiKey.CapsLockSwitchDescription,
    };

    private UIElement CapsLockModeCard(AppSettings settings)
    {
        // The normalized behavior, not the raw stored one, drives the selected items, the
        // description and which groups are shown below.
        var behavior = CapsLockBehaviorPolicy.Normalize(settings.General.CapsLockBehavior);
        var typesDirectlyHere = settings.Correction.CapsLockManualTypesDirectly;
        var description = Ui.Text(CapsLockActionDescription(behavior, typesDirectlyHere), true);
        description.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;

        // Index 1 is selected only for SwitchToPersian; every other behavior shows English.
        var languages = Ui.Choice(UiText.Get(UiKey.WindowsLanguageWhileCapsLockOn),
            [UiText.Get(UiKey.LanguageEnglish), UiText.Get(UiKey.LanguagePersian)],
            behavior == CapsLockBehavior.SwitchToPersian ? 1 : 0,
            index => Session.Save(s => s with
            {
                General = s.General with
                {
                    CapsLockBehavior = index == 1 ? CapsLockBehavior.SwitchToPersian : CapsLockBehavior.SwitchToEnglish,
                },
            }));

        // Any style other than NormalCase is shown as capital letters, and picking capital letters
        // always saves RawAscii.
        var letters = Ui.Choice(UiText.Get(UiKey.EnglishLetterCase), [UiText.Get(UiKey.NormalLetterCase), UiText.Get(UiKey.CapitalLetters)],
            settings.General.CapsLockEnglishTypingStyle != CapsLockEnglishTypingStyle.NormalCase ? 1 : 0,
            index => Session.Save(s => s with
            {
                General = s.General with
                {
                    CapsLockEnglishTypingStyle = index == 0 ? CapsLockEnglishTypingStyle.NormalCase : CapsLockEnglishTypingStyle.RawAscii,
                },
            }));

        // What Caps Lock does while it is on.
        var actions = CapsLockActions(behavior, typesDirectlyHere);
        // For SwitchToEnglish or SwitchToPersian no entry matches, because the switch entry's
        // Behavior is null, so FindIndex returns -1 and Math.Max turns it into 0, selecting the
        // language-switch entry.
        var action = Math.Max(0, actions.FindIndex(item => item.Behavior == behavior));
        var actionChoice = Ui.Choice(UiText.Get(UiKey.WhenCapsLockIsOn), actions.Select(item => item.Label), action, index =>
        {
            // The index refers to the list captured when this card was built, so it stays
            // consistent with the labels shown even if the legacy entry was present.
            var chosen = actions[index].Behavior;
            Session.Save(s =>
            {
                // Picking the language-switch entry saves SwitchToEnglish and also clears
                // CapsLockManualTypesDirectly; picking a correction entry leaves that flag as it
                // is.
                var general = s.General with { CapsLockBehavior = chosen ?? CapsLockBehavior.SwitchToEnglish };
                return chosen is null
                    ? s with { General = general, Correction = s.Correction with { CapsLockManualTypesDirectly = false } }
                    : s with { General = general };
            });
        });

        List<UIElement> elements = [actionChoice, description];
        // Letter case is offered beside the language choice only for SwitchToEnglish, and
        // direction settings are replaced by a note because switching does not use them.
        if (CapsLockBehaviorPolicy.IsLanguageSwitch(behavior))
        {
            elements.Add(Ui.Group(UiText.Get(UiKey.LanguageGroup), null,
                behavior == CapsLockBehavior.SwitchToEnglish
                    ? Ui.Pair(languages, letters)
                    : languages));
            elements.Add(Ui.Group(UiText.Get(UiKey.TextDirectionAndAmounts), HelpButton(HelpTopic.TextDirection),
                Ui.Text(UiKey.CapsLockSwitchNoDirection, true)));
        }
        else if (behavior == CapsLockBehavior.ManualCorrectionWhileOn && settings.Correction.CapsLockManualTypesDirectly)
        {
            // Manual correction that types directly gets the direction group without amounts,
            // matching the direct-typing card.
            elements.Add(TextDirectionGroup(settings, amounts: false, noAmountsNote: UiKey.DirectTypingAmountNote));
        }
        else
        {
            elements.Add(TextDirectionGroup(settings, amounts: true));
        }
        return Ui.Card(UiText.Get(UiKey.ModeCapsLockSwitch), HelpButton(HelpTopic.CapsLock), [.. elements]);
    }

    private UIElement ShiftSwitchModeCard(AppSettings settings)
    {
        // The selected index follows the secondary language: 1 only when it is Persian.
        var target = Ui.Choice(UiText.Get(UiKey.ShiftSwitchTarget), [UiText.Get(UiKey.LanguageEnglish), UiText.Get(UiKey.LanguagePersian)],
            settings.General.ShiftLanguageSwitchSecondaryLanguage == DetectedLanguage.Persian ? 1 : 0,
            index =>
            {
                var secondary = index == 1 ? DetectedLanguage.Persian : DetectedLanguage.English;
                // Saving the other language as the default keeps the default and secondary
                // languages different on every pick.
                var otherLanguage = secondary == DetectedLanguage.Persian ? DetectedLanguage.English : DetectedLanguage.Persian;
                Session.Save(s => s with
                {
                    General = s.General with
                    {
                        ShiftLanguageSwitchSecondaryLanguage = secondary,
                        ShiftLanguageSwitchDefaultLanguage = otherLanguage,
                    },
                });
            });
        // The index is cast straight to and from ShiftSwitchTriggerKey, so the order of the two
        // labels must match the enum's numeric values.
        var key = Ui.Choice(UiText.Get(UiKey.SwitchKey), [UiText.Get(UiKey.SwitchKeyLeftShift), UiText.Get(UiKey.SwitchKeyRightShift)], (int)settings.General.ShiftLanguageSwitchTriggerKey,
            index => Session.Save(s => s with
            {
                General = s.General with
                {
                    ShiftLanguageSwitchTriggerKey = (ShiftSwitchTriggerKey)index,
                },
            }));
        return Ui.Card(UiText.Get(UiKey.ModeShiftSwitch), HelpButton(HelpTopic.ShiftSwitch),
            key,
            target,
            Ui.Text(UiKey.ShiftSwitchExplanation, true),
            Ui.Rich(UiKey.ShiftSwitchShiftedCharacters, true, "< > ? : \""),
            TextDirectionGroup(settings, amounts: false, noAmountsNote: UiKey.NoAmountsNote));
    }

    /// <summary>
    /// Without amounts the group shows the stabilize toggle and the given note under the plain
    /// direction title; with amounts it pairs stabilize with the currency toggle under the combined
    /// title.
    /// </summary>
    private UIElement TextDirectionGroup(AppSettings settings, bool amounts, UiKey noAmountsNote = UiKey.NoAmountsNote)
    {
        var stabilize = Ui.Toggle(UiText.Get(UiKey.StabilizeMixedText), settings.Correction.StabilizeMixedDirectionText, value => Session.Save(s => s with { Correction = s.Correction with { StabilizeMixedDirectionText = value } }));
        if (!amounts)
            return Ui.Group(UiText.Get(UiKey.TextDirection), HelpButton(HelpTopic.TextDirection), stabilize, Ui.Text(noAmountsNote, true));
        var showMoney = Ui.Toggle(UiText.Get(UiKey.FormatCurrencyAmounts), settings.Correction.FormatPersianAmounts,
            value => Session.Save(s => s with { Correction = s.Correction with { FormatPersianAmounts = value } }));
        return Ui.Group(UiText.Get(UiKey.TextDirectionAndAmounts), HelpButton(HelpTopic.TextDirection), Ui.Pair(stabilize, showMoney));
    }

    private UIElement ShortcutsPage()
    {
        // The shortcut values are indexed by the same command id used for the labels and the
        // recorder.
        var values = ShortcutHost.Values(Session.Settings.Hotkeys);
        var rows = new List<UIElement>();
        foreach (var command in ShortcutHost.ActiveCommands)
        {
            var id = command;
            var label = UiText.Get(ShortcutHost.Commands[id]);
            // The click handler passes this command's id, so each button records only its own
            // shortcut.
            var button = Ui.Button(values[id], () => RecordShortcutAsync(id));
            button.MinWidth = 210;
            button.HorizontalAlignment = HorizontalAlignment.Right;
            // In the Persian interface the shortcut text keeps the chrome font and left-to-right
            // flow so key combinations are not reordered by right-to-left layout.
            if (Ui.Persian)
            {
                button.FontFamily = Ui.ChromeFont;
                button.FlowDirection = FlowDirection.LeftToRight;
            }

            Ui.Named(button, UiText.Format(UiKey.ChangeShortcutName, label));
            rows.Add(Ui.Pair(Ui.Text(label), button));
        }
        rows.Add(Ui.Text(UiKey.ShortcutsHandledInApps, true));
        // Installation state is read once, so the text shown reflects the moment the page was
        // built.
        var textServiceInstalled = TypingSession.TextServiceInstalled;
        var recordChanges = Ui.Toggle(
            UiText.Get(UiKey.SaveSelectedWordCorrections),
            Session.Settings.SavesSelectedWordCorrections,
            value => Session.Save(s => s with { SelectedWord = s.SelectedWord with { SaveToPersonalDictionary = value } }));
        List<UIElement> pickerItems =
        [
            Ui.Text(UiKey.ConvertSelectedWordExplanation, true),
            Ui.Text(textServiceInstalled ? UiKey.TextServiceWorks : UiKey.TextServiceNotInstalled, true),
            recordChanges,
            Ui.Text(UiKey.WhenOffNoWordAdded, true),
        ];

        var lastWordEnabled = Ui.Toggle(
            UiText.Get(UiKey.EnableToggleLastWord),
            Session.Settings.LastWord.Enabled,
            value => Session.Save(s => s with { LastWord = s.LastWord with { Enabled = value } }));

        var lastWordRecords = Ui.Toggle(
            UiText.Get(UiKey.SaveLastWordCorrections),
            Session.Settings.SavesLastWordCorrections,
            value => Session.Save(s => s with { LastWord = s.LastWord with { SaveToPersonalDictionary = value } }));

        return Ui.Page(
            Ui.Section(UiText.Get(UiKey.CommandConvertSelectedWord), [.. pickerItems]),
            Ui.Section(UiText.Get(UiKey.CommandToggleLastWord),
                Ui.Rich(UiKey.ToggleLastWordExplanation, true, Session.Settings.Hotkeys.ConvertPreviousWord),
                lastWordEnabled,
                lastWordRecords,
                Ui.Text(UiKey.NonDictionaryWordsUnavailable, true)),
            Ui.Section(UiText.Get(UiKey.KeyboardShortcuts), HelpButton(HelpTopic.Shortcuts), rows.ToArray()));
    }

    internal async Task RecordShortcutAsync(int command)
    {
        var field = ShortcutHost.Commands[command];
        var labels = ShortcutHost.Values(Session.Settings.Hotkeys);
        // A null result from the recorder ends the method with no settings change.
        if (await ShortcutRecorder.ShowAsync(this, Root.ActualTheme, UiText.Get(field), labels[command]) is not { } value)
            return;
        try
        {
            // next starts as a copy so it is assigned before the callback; inside Save it is
            // replaced by the latest stored hotkeys and updated by ShortcutHost.Apply through ref,
            // so the value applied to the live shortcuts is the one that was saved.
            var next = Session.Settings.Hotkeys with { };
            Session.Save(settings =>
            {
                next = settings.Hotkeys;
                ShortcutHost.Apply(ref next, command, value);
                return settings with { Hotkeys = next };
            });
            // When Shortcuts is null only the stored settings change.
            Shortcuts?.Apply(next);
        }
        catch (InvalidOperationException exception)
        {
            // On a rejected shortcut the hotkeys are saved through
            // ShortcutHost.RestoreDefaultHotkeys, and the live shortcuts are re-applied from that
            // result before the warning is shown.
            Session.Save(s => s with { Hotkeys = ShortcutHost.RestoreDefaultHotkeys(s.Hotkeys) });
            Shortcuts?.Apply(Session.Settings.Hotkeys);
            await ShortcutHost.ShowShortcutWarningAsync(this, exception.Message);
        }
    }
}
