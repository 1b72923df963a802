using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartInput.App.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using Windows.System;
using Input = System.Windows.Input;

namespace SmartInput.WinUI;

/// <summary>
/// The dialog that records one shortcut: it shows the current one, takes the next key
/// combination pressed and offers Save only once a combination formats as a gesture. The owner's
/// <see cref="MainWindow.Dialog"/> shows it, so global shortcuts are suspended while it is open.
/// </summary>
internal static class ShortcutRecorder
{
    /// <summary>The recorded gesture, or null when the dialog was cancelled.</summary>
    public static async Task<string?> ShowAsync(MainWindow owner, ElementTheme theme, string title, string current)
    {
        string? value = null;
        var recording = Ui.Input(UiText.Get(UiKey.NewShortcut), "", true);
        recording.IsReadOnly = true;
        recording.PlaceholderText = UiText.Get(UiKey.PressKeyCombination);
        var error = Ui.Localize(new InfoBar { IsClosable = false, Severity = InfoBarSeverity.Warning });
        var content = Ui.Stack(Ui.Text(UiKey.RecorderInstructions), Ui.Rich(UiKey.CurrentShortcut, true, current), recording, error);
        content.RequestedTheme = theme;
        // Before any key the dialog offers only Cancel.
        content.Loaded += (_, _) =>
        {
            if (owner.ActiveDialog is { } dialog)
                dialog.IsPrimaryButtonEnabled = false;
            recording.Focus(FocusState.Programmatic);
        };
        recording.PreviewKeyDown += (_, e) =>
        {
            // Tab and Escape keep their dialog meaning.
            if (e.Key is VirtualKey.Tab or VirtualKey.Escape)
                return;
            // Every other key is swallowed, so only formatted gestures are shown.
            e.Handled = true;
            var modifiers = Input.ModifierKeys.None;
            if (MainWindow.IsKeyDown(VirtualKey.Control))
                modifiers |= Input.ModifierKeys.Control;
            if (MainWindow.IsKeyDown(VirtualKey.Menu))
                modifiers |= Input.ModifierKeys.Alt;
            if (MainWindow.IsKeyDown(VirtualKey.Shift))
                modifiers |= Input.ModifierKeys.Shift;
            if (MainWindow.IsKeyDown(VirtualKey.LeftWindows) || MainWindow.IsKeyDown(VirtualKey.RightWindows))
                modifiers |= Input.ModifierKeys.Windows;
            // A lone modifier, or a key without one, leaves the value and Save as they were.
            if (!HotkeyGesture.TryFormat(Input.KeyInterop.KeyFromVirtualKey((int)e.Key), modifiers, out var gesture, out var _))
                return;
            var dialog = owner.ActiveDialog;
            // The Windows key stays with Windows' own shortcuts.
            if (modifiers.HasFlag(Input.ModifierKeys.Windows))
            {
                error.Message = UiText.Get(UiKey.NoWindowsKey);
                error.IsOpen = true;
                if (dialog is not null)
                    dialog.IsPrimaryButtonEnabled = false;
                return;
            }
            value = gesture;
            recording.Text = gesture;
            error.IsOpen = false;
            if (dialog is not null)
                dialog.IsPrimaryButtonEnabled = true;
        };
        return await owner.Dialog(title, content, UiText.Get(UiKey.SaveShortcut), UiText.Get(UiKey.Cancel)) == ContentDialogResult.Primary
            ? value
            : null;
    }
}
