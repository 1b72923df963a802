using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartInput.App.Services.Translation;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Text;

namespace SmartInput.WinUI;

/// <summary>
/// The Translation tab's handlers. The choice and toggle handlers save at once and throw a
/// refused change before they return, so the control snaps back; the provider choice rebuilds
/// the tab, whose provider section follows the saved choice.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>The running model download, cancelled by the tab's cancel button.</summary>
    private CancellationTokenSource? _modelDownload;
    /// <summary>The cancel button of the on-device section, shown while a download runs.</summary>
    private Button? _modelDownloadCancel;

    /// <summary>Index 0 is the on-device model, index 1 Azure.</summary>
    private Task ApplyTranslationProviderAsync(int index)
    {
        Session.Save(s => s with { Translation = s.Translation with { Provider = index == 1 ? TranslationSettings.AzureProvider : TranslationSettings.LocalProvider } });
        // Queued, because the rebuild replaces the choice whose handler this is.
        DispatcherQueue.TryEnqueue(() => ShowSettings(_settingsTab));
        return Task.CompletedTask;
    }

    private Task SaveTranslationTargetAsync(int index)
    {
        var code = TranslationLanguageCatalog.Targets[index].Code;
        Session.Save(s => s with { Translation = s.Translation with { TargetLanguage = code } });
        return Task.CompletedTask;
    }

    private Task EnableTranslationAsync(bool value)
    {
        Session.Save(s => s with { Translation = s.Translation with { Enabled = value } });
        return Task.CompletedTask;
    }

    /// <summary>Saves the options given; a null one keeps its value. <paramref name="refresh"/> rebuilds the tab afterwards.</summary>
    private Task SaveTranslationOptionsAsync(bool refresh, bool? paragraphDirection = null, bool? undoWithShortcut = null, bool? clipboardFallback = null)
    {
        Session.Save(s => s with
        {
            Translation = s.Translation with
            {
                UpdateParagraphDirection = paragraphDirection ?? s.Translation.UpdateParagraphDirection,
                UndoWithUndoShortcut = undoWithShortcut ?? s.Translation.UndoWithUndoShortcut,
                AllowClipboardFallback = clipboardFallback ?? s.Translation.AllowClipboardFallback,
            }
        });
        if (refresh)
            ShowSettings(_settingsTab);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores a typed key, then the region once some key exists. An empty key box keeps the key
    /// already stored, so the region alone can be changed.
    /// </summary>
    private Task SaveCloudAsync(PasswordBox key, TextBox region, InfoBar status)
    {
        if (!AzureTranslationConfiguration.TryNormalizeRegion(region.Text, out var normalized, out var problem))
        {
            ShowStatus(status, problem, InfoBarSeverity.Error);
            return Task.CompletedTask;
        }
        if (key.Password.Length > 0 && !Session.Translation.SaveCloudCredential(key.Password))
        {
            ShowStatus(status, UiText.Get(UiKey.KeyCouldNotBeStored), InfoBarSeverity.Error);
            return Task.CompletedTask;
        }
        if (!Session.Translation.HasCloudCredential())
        {
            ShowStatus(status, UiText.Get(UiKey.EnterAzureKeyFirst), InfoBarSeverity.Warning);
            return Task.CompletedTask;
        }
        Session.Save(s => s with { Translation = s.Translation with { AzureRegion = normalized } });
        // Cleared and normalized, so a test then sees no pending edit.
        key.Password = "";
        region.Text = normalized;
        ShowStatus(status, UiText.Get(UiKey.ConnectionSaved), InfoBarSeverity.Success);
        return Task.CompletedTask;
    }

    /// <summary>Tests the saved connection; unsaved edits must be saved first.</summary>
    private async Task TestCloudAsync(PasswordBox key, TextBox region, InfoBar status)
    {
        if (!string.Equals(region.Text.Trim(), Session.Settings.Translation.AzureRegion, StringComparison.OrdinalIgnoreCase)
            || key.Password.Length > 0)
        {
            ShowStatus(status, UiText.Get(UiKey.SaveBeforeTesting), InfoBarSeverity.Warning);
            return;
        }
        ShowStatus(status, UiText.Get(UiKey.TestingConnection), InfoBarSeverity.Informational);
        var result = await Session.Translation.TestCloudConnectionAsync();
        ShowStatus(status, result.Message, result.IsReady ? InfoBarSeverity.Success : InfoBarSeverity.Error);
    }

    private async Task RemoveCloudAsync(InfoBar status)
    {
        if (await Confirm(UiText.Get(UiKey.RemoveSavedKeyQuestion), UiText.Get(UiKey.RemoveSavedKeyBody), UiText.Get(UiKey.Remove)) != ContentDialogResult.Primary)
            return;
        Session.Translation.DeleteCloudCredential();
        ShowStatus(status, UiText.Get(UiKey.SavedKeyRemoved), InfoBarSeverity.Success);
    }

    private Task CacheModelSelectionAsync(int index)
    {
        var alias = TranslationModelCatalog.Models[index].Alias;
        Session.Save(s => s with { Translation = s.Translation with { ModelAlias = alias } });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Downloads the chosen model with progress; the choice is locked and the cancel button
    /// shown while it runs, and a cancelled download is reported as not installed.
    /// </summary>
    private async Task DownloadModelAsync(ComboBox model, InfoBar status, ProgressBar progress)
    {
        progress.Visibility = Visibility.Visible;
        model.IsEnabled = false;
        if (_modelDownloadCancel is not null) _modelDownloadCancel.Visibility = Visibility.Visible;
        using var source = new CancellationTokenSource();
        _modelDownload = source;
        try
        {
            ShowModelStatus(status, await Session.Translation.SetupModelAsync(new Progress<float>(value => progress.Value = value), source.Token));
        }
        catch (OperationCanceledException)
        {
            ShowModelStatus(status, new TranslationModelStatus(TranslationModelState.NotInstalled, UiText.Get(UiKey.ModelDownloadCancelled)));
        }
        finally
        {
            _modelDownload = null;
            progress.Visibility = Visibility.Collapsed;
            model.IsEnabled = true;
            if (_modelDownloadCancel is not null) _modelDownloadCancel.Visibility = Visibility.Collapsed;
        }
    }

    private Task CancelModelDownloadAsync()
    {
        _modelDownload?.Cancel();
        return Task.CompletedTask;
    }

    private Task WarmUpLocalModelAsync(bool value)
    {
        Session.Save(s => s with { Translation = s.Translation with { WarmUpLocalModel = value } });
        return Task.CompletedTask;
    }

    /// <summary>Asks where the on-device model stands and shows it.</summary>
    private async Task RefreshModelAsync(ComboBox model, InfoBar status, ProgressBar progress) =>
        ShowModelStatus(status, await Session.Translation.CheckModelAsync());

    private static void ShowModelStatus(InfoBar status, TranslationModelStatus result) =>
        ShowStatus(status, result.Message, result.IsReady ? InfoBarSeverity.Success : InfoBarSeverity.Informational);

    private static void ShowStatus(InfoBar status, string message, InfoBarSeverity severity)
    {
        status.Message = message;
        status.Severity = severity;
        status.IsOpen = true;
    }
}
