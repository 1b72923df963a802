/*
 * Helpers and small editor objects behind the main window's settings pages. The static functions
 * build new immutable AppSettings records with `with` expressions. Each nested class holds the
 * controls and current values for one panel and turns control events into calls to
 * window.Session.Save, which takes a function from the old settings to the new ones. Some handlers
 * then call ShowSettings on the current tab so that dependent controls are rebuilt. The hold-key
 * editors reject a conflicting key pair before changing any state. The shortcut recorder validates
 * a gesture before persisting it, and the Azure editor requires a saved connection before testing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using SmartInput.App.Services;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.App.Services.Translation;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using Windows.System;
using Input = System.Windows.Input;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Failed and Blocked both count as failure. RestartRequired is a separate state checked by
    /// IsFontTargetPendingRestart, so one target matches at most one of the two checks.
    /// </summary>
    private static bool IsFontTargetFailed(ApplicationFontTargetInfo target)
        => target.State is ApplicationFontTargetState.Failed or ApplicationFontTargetState.Blocked;

    /// <summary>
    /// Produces a "name: status" line through TextCatalog.Format, with Ui.Persian passed as its
    /// last argument.
    /// </summary>
    private static string FontTargetLine(ApplicationFontTargetInfo target)
        => TextCatalog.Format("{0}: {1}", [target.DisplayName, target.Status], Ui.Persian);

    private static bool IsFontTargetPendingRestart(ApplicationFontTargetInfo target)
        => target.State == ApplicationFontTargetState.RestartRequired;

    /// <summary>
    /// The first tuple element is the label shown in the list; the second is the behavior it
    /// selects, which may be null.
    /// </summary>
    private static string CapsLockActionLabel((string, CapsLockBehavior?) entry) => entry.Item1;

    /// <summary>
    /// The typing mode drives three settings. The Shift language switch is enabled only in
    /// ShiftSwitch mode. Correction becomes Automatic for Automatic and Off for Manual, and any
    /// other mode leaves it unchanged. Example: switching from ShiftSwitch to Manual clears
    /// ShiftLanguageSwitchEnabled and sets correction to Off.
    /// </summary>
    private static AppSettings ApplyTypingMode(AppSettings s, TypingMode newMode) => s with
    {
        General = s.General with
        {
            TypingMode = newMode,
            ShiftLanguageSwitchEnabled = newMode == TypingMode.ShiftSwitch,
        },
        Correction = newMode switch
        {
            TypingMode.Automatic => s.Correction with { Mode = CorrectionMode.Automatic },
            TypingMode.Manual => s.Correction with { Mode = CorrectionMode.Off },
            _ => s.Correction,
        },
    };

    /// <summary>
    /// A null choice means "use a language-switch behavior". The current behavior is kept if
    /// CapsLockBehaviorPolicy counts it as one; otherwise it becomes SwitchLanguage. Example:
    /// current CapitalLetters with chosen null gives SwitchLanguage.
    /// </summary>
    private static AppSettings ApplyCapsLockAction(AppSettings s, CapsLockBehavior? chosen) => s with
    {
        General = s.General with
        {
            CapsLockBehavior = chosen ?? (CapsLockBehaviorPolicy.IsLanguageSwitch(s.General.CapsLockBehavior)
                ? s.General.CapsLockBehavior
                : CapsLockBehavior.SwitchLanguage),
        },
    };

    /// <summary>A help topic shown in either app language, switched by a selector bar.</summary>
    private sealed class HelpTopicLanguageSwitch
    {
        public HelpTopic topic;
        public HelpEntry entry;
        /// <summary>
        /// True selects the Persian entry, rendered right-to-left; false selects English, rendered
        /// left-to-right.
        /// </summary>
        public bool help;
        public ContentControl content;
        /// <summary>
        /// The second item of this bar stands for Persian.
        /// </summary>
        public SelectorBar languages;

        internal void Render()
        {
            // The section is rebuilt from scratch on each render, so switching language replaces
            // the previous panel entirely.
            StackPanel section = HelpTopicSection(topic, entry.In(help ? UiLanguage.Persian : UiLanguage.English), help);
            // Drops the section's first child and its margin, so only the rest of the topic is
            // shown inside the content control.
            section.Children.RemoveAt(0);
            section.Margin = new Thickness(0);
            section.FlowDirection = help ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            content.Content = section;
        }

        internal void OnLanguageChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
        {
            // Any selection other than the second item, including no selection, falls back to
            // English.
            help = languages.SelectedItem == languages.Items[1];
            Render();
        }
    }

    /// <summary>
    /// Keeps the header logo matched to the current theme and opens the bundled text documents in
    /// the window's document viewer.
    /// </summary>
    private sealed class HeaderActions
    {
        public Image logo;
        public MainWindow window;

        // The light artwork sits on the dark theme; every other theme gets the navy one.
        internal void ApplyLogo()
        {
            logo.Source = new SvgImageSource(new Uri(logo.ActualTheme == ElementTheme.Dark
                ? "ms-appx:///Assets/Branding/fennovo-logo-light.svg"
                : "ms-appx:///Assets/Branding/fennovo-logo-navy.svg"));
        }

        /// <summary>
        /// Both the load and the theme-change handlers re-run ApplyLogo, so the image follows
        /// ActualTheme whenever it changes.
        /// </summary>
        internal void OnLogoLoaded(object sender, RoutedEventArgs e) => ApplyLogo();

        internal void OnLogoThemeChanged(FrameworkElement sender, object args) => ApplyLogo();

        /// <summary>
        /// Opens LICENSE.txt under a localized title; the notices method below does the same for
        /// THIRD_PARTY_NOTICES.md.
        /// </summary>
        internal Task ShowLicenseAsync()
            => window.ShowDocumentAsync(UiText.Get(UiKey.License), "LICENSE.txt");

        internal Task ShowThirdPartyNoticesAsync()
            => window.ShowDocumentAsync(UiText.Get(UiKey.ThirdPartyNotices), "THIRD_PARTY_NOTICES.md");
    }

    /// <summary>
    /// Holds the English and Persian hold keys as local state, mirrors them into the settings on
    /// every change, and keeps the notes and dependent toggles in step.
    /// </summary>
    private sealed class HoldKeysEditor
    {
        public EnglishHoldKey english;
        public EnglishHoldKey persian;
        public TextBlock englishNote;
        public TextBlock persianNote;
        public MainWindow window;
        public ToggleSwitch capital;
        public ToggleSwitch heldBoundary;

        internal void RefreshNotes()
        {
            // With both keys off, a single "off" note is shown in the English slot and the Persian
            // note is hidden.
            if (english == EnglishHoldKey.None && persian == EnglishHoldKey.None)
            {
                Ui.SetRich(englishNote, UiKey.HoldNoteOff);
                englishNote.Visibility = Visibility.Visible;
                persianNote.Visibility = Visibility.Collapsed;
                return;
            }
            englishNote.Visibility = english == EnglishHoldKey.None ? Visibility.Collapsed : Visibility.Visible;
            persianNote.Visibility = persian == EnglishHoldKey.None ? Visibility.Collapsed : Visibility.Visible;
            if (english != EnglishHoldKey.None)
                ShowHoldNote(englishNote, HoldNote(english, HoldLanguage.English), english);
            if (persian != EnglishHoldKey.None)
                ShowHoldNote(persianNote, HoldNote(persian, HoldLanguage.Persian), persian);
        }

        /// <summary>
        /// The combo index is cast straight to the enum, so the item order must match the enum
        /// values. The conflict check comes before any assignment, so a throw leaves both the
        /// fields and the saved settings unchanged.
        /// </summary>
        internal void OnEnglishKeyChanged(int index)
        {
            var key = (EnglishHoldKey)index;
            if (HoldKeyBindings.Conflict(key, persian))
                throw new InvalidOperationException(UiText.Get(UiKey.HoldKeysConflict));
            english = key;
            window.SaveHoldKeys(english, persian);
            // The capital-letter toggle needs an English key. The held-boundary toggle depends on
            // what EndsLockAtHeldBoundary says about that key.
            capital.IsEnabled = english != EnglishHoldKey.None;
            heldBoundary.IsEnabled = EndsLockAtHeldBoundary(english);
            RefreshNotes();
        }

        /// <summary>
        /// A Persian change does not touch the capital or held-boundary toggles, since both depend
        /// only on the English key.
        /// </summary>
        internal void OnPersianKeyChanged(int index)
        {
            var key = (EnglishHoldKey)index;
            if (HoldKeyBindings.Conflict(english, key))
                throw new InvalidOperationException(UiText.Get(UiKey.HoldKeysConflict));
            persian = key;
            window.SaveHoldKeys(english, persian);
            RefreshNotes();
        }
    }

    /// <summary>
    /// A single-choice variant of the hold-key editor: the combo box picks the English key, and a
    /// Persian key already in the settings can be moved over by the warning's action button.
    /// </summary>
    private sealed class DirectHoldKeyEditor
    {
        public EnglishHoldKey persian;
        public EnglishHoldKey english;
        public MainWindow window;
        public ComboBox keyChoice;
        public InfoBar warning;
        public Button useEnglish;
        public ToggleSwitch capital;
        public ToggleSwitch heldBoundary;
        public TextBlock note;

        /// <summary>
        /// Moves the Persian key to the English slot. Example: persian = X and english = None
        /// becomes english = X and persian = None. The change is saved before the combo box is
        /// updated. The work is synchronous, so a completed task is returned.
        /// </summary>
        internal Task UseEnglishAsync()
        {
            var key = persian;
            persian = EnglishHoldKey.None;
            english = key;
            window.SaveHoldKeys(english, persian);
            if (keyChoice is not null)
                keyChoice.SelectedIndex = (int)english;
            RefreshWarning();
            return Task.CompletedTask;
        }

        internal void RefreshWarning()
        {
            // Three states. With no key at all, the warning opens without an action. With only a
            // Persian key, it opens with the use-English button. Once an English key is set, the
            // warning closes.
            if (english == EnglishHoldKey.None && persian == EnglishHoldKey.None)
            {
                warning.Message = UiText.Get(UiKey.NoHoldKeyWarning);
                warning.ActionButton = null;
                warning.IsOpen = true;
                return;
            }
            if (english == EnglishHoldKey.None)
            {
                warning.Message = UiText.Get(UiKey.HoldKeyTypesPersianWarning);
                warning.ActionButton = useEnglish;
                warning.IsOpen = true;
                return;
            }
            warning.ActionButton = null;
            warning.IsOpen = false;
        }

        /// <summary>
        /// Same conflict-then-save order as the two-key editor, followed by refreshing the note and
        /// the warning.
        /// </summary>
        internal void OnKeyChanged(int index)
        {
            var key = (EnglishHoldKey)index;
            if (HoldKeyBindings.Conflict(key, persian))
                throw new InvalidOperationException(UiText.Get(UiKey.HoldKeysConflict));
            english = key;
            window.SaveHoldKeys(english, persian);
            capital.IsEnabled = english != EnglishHoldKey.None;
            heldBoundary.IsEnabled = EndsLockAtHeldBoundary(english);
            ShowHoldNote(note, DirectHoldNote(english), english);
            RefreshWarning();
        }
    }

    private sealed class CapsLockEditor
    {
        public MainWindow window;
        public CapsLockBehavior behavior;
        public List<(string, CapsLockBehavior?)> actions;

        /// <summary>
        /// Index 1 maps to CapitalLetters and every other index to SwitchLanguage. The settings tab
        /// is rebuilt afterwards so controls that depend on the behavior appear or disappear.
        /// </summary>
        internal void OnBehaviorChanged(int index)
        {
            window.Session.Save(s => s with
            {
                General = s.General with
                {
                    CapsLockBehavior = index == 1 ? CapsLockBehavior.CapitalLetters : CapsLockBehavior.SwitchLanguage,
                },
            });
            window.ShowSettings(window._settingsTab);
        }

        /// <summary>
        /// Index 0 gives Lowercase and any other index gives Uppercase. No rebuild follows, since
        /// nothing else depends on this value.
        /// </summary>
        internal void OnEnglishTypingStyleChanged(int index)
        {
            window.Session.Save(s => s with
            {
                General = s.General with
                {
                    CapsLockEnglishTypingStyle = index == 0
                        ? CapsLockEnglishTypingStyle.Lowercase
                        : CapsLockEnglishTypingStyle.Uppercase,
                },
            });
        }

        /// <summary>
        /// behavior is non-nullable, so an entry whose second element is null never compares as
        /// current.
        /// </summary>
        internal bool IsCurrent((string, CapsLockBehavior?) entry) => entry.Item2 == behavior;

        /// <summary>
        /// A null entry is resolved by ApplyCapsLockAction, which keeps or picks a language-switch
        /// behavior.
        /// </summary>
        internal void OnActionChanged(int index)
        {
            CapsLockBehavior? chosen = actions[index].Item2;
            window.Session.Save(s => ApplyCapsLockAction(s, chosen));
            window.ShowSettings(window._settingsTab);
        }
    }

    private sealed class ShortcutRecorder
    {
        public TextBox recording;
        public InfoBar error;
        public ContentDialog dialog;
        /// <summary>
        /// The last accepted gesture string. OnSave writes it into slot `command` of the values
        /// taken from `original`.
        /// </summary>
        public string value;
        public HotkeySettings original;
        public int command;
        public MainWindow window;

        internal void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // Focus goes to the recording box as soon as the dialog opens, so the first key press
            // is captured.
            recording.Focus(FocusState.Programmatic);
        }

        internal void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Tab and Escape keep their dialog meaning.
            if (e.Key is VirtualKey.Tab or VirtualKey.Escape)
                return;
            // Marks every other key as handled so it is not processed further by the box or the
            // dialog.
            e.Handled = true;
            // Modifiers are read from the live key state rather than from the event arguments.
            var modifiers = Input.ModifierKeys.None;
            if (IsKeyDown(VirtualKey.Control))
                modifiers |= Input.ModifierKeys.Control;
            if (IsKeyDown(VirtualKey.Menu))
                modifiers |= Input.ModifierKeys.Alt;
            if (IsKeyDown(VirtualKey.Shift))
                modifiers |= Input.ModifierKeys.Shift;
            if (IsKeyDown(VirtualKey.LeftWindows) || IsKeyDown(VirtualKey.RightWindows))
                modifiers |= Input.ModifierKeys.Windows;
            string? gesture = null, display = null;
            // If the key cannot be formatted as a gesture, nothing changes: the previous value,
            // the error and the Save button stay as they were.
            if (!HotkeyGesture.TryFormat(Input.KeyInterop.KeyFromVirtualKey((int)e.Key), modifiers, ref gesture, ref display))
                return;
            // Gestures that use the Windows key are shown as an error, and Save is disabled. value
            // keeps its earlier gesture, but it cannot be saved until a valid gesture is recorded.
            if (modifiers.HasFlag(Input.ModifierKeys.Windows))
            {
                error.Message = UiText.Get(UiKey.NoWindowsKey);
                error.IsOpen = true;
                dialog.IsPrimaryButtonEnabled = false;
                return;
            }
            value = gesture;
            recording.Text = gesture;
            error.IsOpen = false;
            dialog.IsPrimaryButtonEnabled = true;
        }

        internal void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            // The checks run in order: duplicate check, then registration, then saving. Any
            // failure shows an error and sets Cancel so the dialog stays open.
            string[] values = ShortcutHost.Values(original);
            values[command] = value;
            HotkeySettings updated = ShortcutHost.SettingsFrom(values);
            // Only active commands are compared, ignoring case. Example: "Ctrl+Shift+T" and
            // "ctrl+shift+t" give a distinct count of 1 against a length of 2, so the edit is
            // rejected.
            string[] active = ShortcutHost.ActiveCommands.Select(index => values[index]).ToArray();
            if (active.Distinct(StringComparer.OrdinalIgnoreCase).Count() != active.Length)
            {
                error.Message = UiText.Get(UiKey.ShortcutInUse);
                error.IsOpen = true;
                e.Cancel = true;
                return;
            }
            // Registration is skipped when there is no Shortcuts host, and the settings are then
            // saved without it.
            if (window.Shortcuts is not null && !window.Shortcuts.Register(updated, out string failure))
            {
                error.Message = failure;
                error.IsOpen = true;
                e.Cancel = true;
                return;
            }
            try
            {
                window.Session.Save(s => s with { Hotkeys = updated });
            }
            catch (Exception saveError)
            {
                error.Message = saveError.Message;
                error.IsOpen = true;
                e.Cancel = true;
            }
        }
    }

    private sealed class TranslationEditor
    {
        public ContentControl providerContent;
        public MainWindow window;
        public TranslationSettings settings;
        public IReadOnlyList<TranslationLanguage> targets;

        internal void ShowProvider()
        {
            // The provider is read from the live session settings rather than the `settings`
            // snapshot. "azure" selects the Azure page, and any other value selects the local
            // page.
            providerContent.Content = window.Session.Settings.Translation.Provider == "azure"
                ? window.AzurePage()
                : window.LocalTranslationPage();
        }

        internal void OnProviderChanged(int index)
        {
            // Index 1 stores "azure" and any other index stores "local". The page is then swapped
            // to match.
            window.Session.Save(s => s with
            {
                Translation = s.Translation with { Provider = index == 1 ? "azure" : "local" },
            });
            ShowProvider();
        }

        /// <summary>
        /// Compares against the snapshot taken when the editor was built, which is used to
        /// preselect the target.
        /// </summary>
        internal bool IsSelectedTarget(TranslationLanguage language) => language.Code == settings.TargetLanguage;

        internal void OnTargetChanged(int index)
        {
            // targets must be in the same order as the combo box items for this index to pick the
            // right language.
            window.Session.Save(s => s with
            {
                Translation = s.Translation with { TargetLanguage = targets[index].Code },
            });
        }

        internal void OnEnabledChanged(bool value)
        {
            window.Session.Save(s => s with { Translation = s.Translation with { Enabled = value } });
        }

        internal void OnParagraphDirectionChanged(bool value)
        {
            window.Session.Save(s => s with { Translation = s.Translation with { UpdateParagraphDirection = value } });
        }

        internal void OnUndoShortcutChanged(bool value)
        {
            window.Session.Save(s => s with { Translation = s.Translation with { UndoWithUndoShortcut = value } });
        }

        internal void OnClipboardFallbackChanged(bool value)
        {
            window.Session.Save(s => s with { Translation = s.Translation with { AllowClipboardFallback = value } });
        }
    }

    private sealed partial class AzureConnectionEditor
    {
        public InfoBar status;
        public TextBox region;
        public PasswordBox key;
        public MainWindow window;

        internal void ShowStatus(string message, InfoBarSeverity severity)
        {
            status.Message = message;
            status.Severity = severity;
        }

        internal Task SaveAsync()
        {
            // The region is normalized first. On failure the returned problem text is shown and
            // nothing is saved.
            if (!AzureTranslationConfiguration.TryNormalizeRegion(region.Text, out string normalized, out string problem))
            {
                ShowStatus(problem, InfoBarSeverity.Error);
                return Task.CompletedTask;
            }
            // A non-empty key is stored before anything else. An empty password box leaves any
            // stored credential in place.
            if (key.Password.Length > 0 && !window.Session.Translation.SaveCloudCredential(key.Password))
            {
                ShowStatus(UiText.Get(UiKey.KeyCouldNotBeStored), InfoBarSeverity.Error);
                return Task.CompletedTask;
            }
            // A credential is still required, so a blank key with nothing stored stops here with a
            // warning and the region is not saved.
            if (!window.Session.Translation.HasCloudCredential())
            {
                ShowStatus(UiText.Get(UiKey.EnterAzureKeyFirst), InfoBarSeverity.Warning);
                return Task.CompletedTask;
            }
            window.Session.Save(s => s with { Translation = s.Translation with { AzureRegion = normalized } });
            // After saving, the key is cleared from the box and the field shows the normalized
            // region. That matches the condition TestAsync checks before testing.
            key.Password = "";
            region.Text = normalized;
            ShowStatus(UiText.Get(UiKey.ConnectionSaved), InfoBarSeverity.Success);
            return Task.CompletedTask;
        }

        internal async Task TestAsync()
        {
            // Only the saved connection is tested; unsaved edits must be saved first.
            if (!string.Equals(region.Text.Trim(), window.Session.Settings.Translation.AzureRegion, StringComparison.OrdinalIgnoreCase)
                || key.Password.Length > 0)
            {
                ShowStatus(UiText.Get(UiKey.SaveBeforeTesting), InfoBarSeverity.Warning);
                return;
            }
            // The testing status is shown before the await so it stays visible while the request
            // runs. The default token means the test cannot be cancelled from here.
            ShowStatus(UiText.Get(UiKey.TestingConnection), InfoBarSeverity.Informational);
            TranslationModelStatus result = await window.Session.Translation.TestCloudConnectionAsync(default);
            ShowStatus(result.Message, result.IsReady ? InfoBarSeverity.Success : InfoBarSeverity.Error);
        }
    }
}
