/*
 * Adds two actions to the main window: importing words from a picked file into the session
 * dictionary, and recording a new key combination for one command. While the shortcut dialog is
 * open, a flag blocks a second dialog and the live shortcuts are suspended. Each recorded
 * combination is checked against a copy of the hotkey settings, and only the primary button
 * commits and saves it.
 */
using System;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage.Pickers;
using SmartInput.App.Services;
using SmartInput.Core;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Session;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    private async Task ImportDictionaryAsync()
    {
        var picker = new FileOpenPicker();
        foreach (var extension in new[] { ".json", ".csv", ".txt" }) picker.FileTypeFilter.Add(extension);
        // A file picker in a desktop WinUI app must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        // A null file means the picker was cancelled, so nothing is imported.
        if (file is null) return;
        var result = new DictionaryImportService().Import(file.Path, Session.Dictionary);
        // The duplicate count includes words already built in, so they are subtracted to report
        // them separately. For example, 5 duplicates of which 2 are built in shows 3 and 2. Any
        // invalid entry turns the notice into a warning.
        Notice(UiText.Format(UiKey.ImportSummary, UiText.Count(result.AddedCount), UiText.Count(result.DuplicateCount - result.AlreadyBuiltInCount), UiText.Count(result.AlreadyBuiltInCount), UiText.Count(result.InvalidCount)), result.InvalidCount > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
    }
    private async Task EditShortcutAsync(int command)
    {
        // Stops a second dialog from opening while one is still showing.
        if (_dialogOpen) return;
        _dialogOpen = true;
        Shortcuts?.Suspend(true);
        var original = Session.Settings.Hotkeys;
        var value = ""; var recording = Ui.Input(UiText.Get(UiKey.NewShortcut), "", true); recording.IsReadOnly = true; recording.PlaceholderText = UiText.Get(UiKey.PressKeyCombination);
        var error = Ui.Localize(new InfoBar { IsClosable = false, Severity = InfoBarSeverity.Warning });
        var dialog = Ui.Localize(new ContentDialog { XamlRoot = Root.XamlRoot, Title = UiText.Get(ShortcutHost.Commands[command]), PrimaryButtonText = UiText.Get(UiKey.SaveShortcut), IsPrimaryButtonEnabled = false, CloseButtonText = UiText.Get(UiKey.Cancel), DefaultButton = ContentDialogButton.None, FlowDirection = Root.FlowDirection, Content = Ui.Stack(Ui.Text(UiKey.RecorderInstructions, wrap: false), Ui.Rich(UiKey.CurrentShortcut, wrap: true, ShortcutHost.Values(original)[command]), recording, error) });
        dialog.Opened += (_, _) => dialog.Focus(FocusState.Programmatic);
        KeyEventHandler onRecordingKeyDown = (sender, args) =>
        {
            // A modifier key pressed alone passes 0 as its key, so only the held modifiers are
            // recorded.
            var pressed = ShortcutExtensions.FromVirtualKeys((int)Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(args.Key), [1, 2, 4, 8, 128, 256, 512, 1024, 2048], args.Key is global::Windows.System.VirtualKey.Shift or global::Windows.System.VirtualKey.Control or global::Windows.System.VirtualKey.Menu or global::Windows.System.VirtualKey.LeftWindows or global::Windows.System.VirtualKey.RightWindows ? 0 : (int)args.Key);
            args.Handled = true;
            // The copy gets its own Commands array, so recording never changes the live settings.
            // A failed check shows its message and disables Save.
            try { var updated = original with { Commands = [.. original.Commands] }; updated.Commands[command] = pressed; updated.Validate(); value = pressed; recording.Text = pressed; error.IsOpen = false; dialog.IsPrimaryButtonEnabled = true; } catch (Exception exception) { error.Message = ErrorText.Message(exception); error.IsOpen = true; dialog.IsPrimaryButtonEnabled = false; }
        };
        recording.PreviewKeyDown += onRecordingKeyDown;
        ActiveDialog = dialog;
        dialog.PrimaryButtonClick += (sender, args) =>
        {
            // The deferral makes the dialog wait for this handler, and setting Cancel keeps the
            // dialog open so the error stays visible.
            var deferral = args.GetDeferral();
            // If saving fails, the previous hotkeys are put back and the failure is rethrown with
            // a settings-save message.
            try { Session.Settings.Hotkeys = Session.Settings.Hotkeys with { Commands = [.. Session.Settings.Hotkeys.Commands] }; Session.Settings.Hotkeys.Commands[command] = value; Session.Settings.Hotkeys.Validate(); try { SaveNow(SettingsGroup.Hotkeys); } catch (Exception saveException) { Session.Settings.Hotkeys = original; throw new InvalidOperationException(UiText.Format(UiKey.SettingsSaveFailed, ErrorText.Message(saveException)), saveException); } } catch (Exception exception) { error.Message = ErrorText.Message(exception); error.IsOpen = true; args.Cancel = true; } finally { deferral.Complete(); }
        };
        try { if (await dialog.ShowAsync() == ContentDialogResult.Primary) { ShowSettings(4); Notice(UiText.Get(UiKey.ShortcutSaved), InfoBarSeverity.Success); } }
        finally { ActiveDialog = null; recording.PreviewKeyDown -= onRecordingKeyDown; _dialogOpen = false; Shortcuts?.Suspend(false); }
    }
}
