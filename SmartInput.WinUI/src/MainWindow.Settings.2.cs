/*
 * Handles the main window's general settings edits and the modal dialog they use. Each change goes
 * through Session.Save as a copy of the settings with one General field replaced. ShowDialogAsync
 * allows one dialog at a time through _dialogOpen and pauses Shortcuts while it is open. It
 * exposes the dialog as ActiveDialog until the dialog closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartInput.App.Services;
using SmartInput.WinUI.Text;
using Views = SmartInput.WinUI.Views.Ui;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow
{
    private async Task EditUpdateFeedAsync()
    {
        TextBox box = Views.Input(UiText.Get(UiKey.UpdateManifestUrl), Session.Updates.FeedUri.AbsoluteUri, true);
        if (await Dialog(UiText.Get(UiKey.UpdateSource), box, UiText.Get(UiKey.Save)) != ContentDialogResult.Primary)
            return;
        // The old address is kept so the in-memory feed can be put back if saving fails.
        string previous = Session.Updates.FeedUri.AbsoluteUri;
        if (!Session.Updates.TrySetFeedUri(box.Text, out string message))
        {
            Notice(message, InfoBarSeverity.Error);
            return;
        }

        try
        {
            // Stores the normalized FeedUri.AbsoluteUri rather than the raw text from the box.
            Session.Save(settings => settings with { General = settings.General with { UpdateFeedUrl = Session.Updates.FeedUri.AbsoluteUri } });
        }
        catch
        {
            // Rolls the in-memory feed back so it matches the settings that failed to save, then
            // rethrows the save failure to the caller.
            Session.Updates.TrySetFeedUri(previous, out _);
            throw;
        }

        _feed.Text = Session.Updates.FeedUri.AbsoluteUri;
        Notice(UiText.Get(UiKey.UpdateSourceSaved), InfoBarSeverity.Success);
    }

    private void ChangeEnabled(bool value) => Session.Save(settings => settings with { General = settings.General with { Enabled = value } });

    private void ChangeAutomaticUpdates(bool value) => Session.Save(settings => settings with { General = settings.General with { CheckForUpdatesAutomatically = value } });

    /// <summary>
    /// Only index 1 turns preview updates on; index 0 and any other index turn them off.
    /// </summary>
    private void ChangePreviewPreference(int index) => Session.Save(settings => settings with { General = settings.General with { IncludePreviewUpdates = index == 1 } });

    private Task<ContentDialogResult> Dialog(string title, UIElement content, string? primary, string? close = null) =>
        ShowDialogAsync(title, content, primary, close);

    private void ChangeStartup(bool value)
    {
        StartupRegistrationResult result = Session.SetStartup(value);
        // The same result message goes to both the status label and the notice, and only the
        // severity depends on Succeeded.
        _startupStatus.Text = result.Message;
        Notice(result.Message, result.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Error);
    }

    private async Task<ContentDialogResult> ShowDialogAsync(string title, UIElement content, string? primary, string? close)
    {
        // A second request while a dialog is open returns None at once, which callers that check
        // for Primary treat as a cancel.
        if (_dialogOpen)
            return ContentDialogResult.None;
        _dialogOpen = true;
        Shortcuts?.Suspend(true);
        try
        {
            // Theme and flow direction are copied from Root so the dialog matches the window. When
            // primary is null the primary text is empty, so only the close button is shown and it
            // becomes the default.
            ContentDialog dialog = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = title,
                Content = content,
                PrimaryButtonText = primary ?? "",
                CloseButtonText = close ?? UiText.Get(UiKey.Cancel),
                DefaultButton = primary is null ? ContentDialogButton.Close : ContentDialogButton.Primary,
                RequestedTheme = Root.ActualTheme,
                FlowDirection = Root.FlowDirection
            };
            ActiveDialog = Views.Localize(dialog);
            return await ActiveDialog.ShowAsync();
        }
        finally
        {
            // Reset in finally, so a dialog that throws or closes releases the one-dialog guard
            // and resumes shortcuts.
            ActiveDialog = null;
            _dialogOpen = false;
            Shortcuts?.Suspend(false);
        }
    }
}
