/*
 * Runs the dictionary page's commands: accepting the review queue, editing, removing and clearing
 * words, importing and exporting the personal dictionary, and the auto-add setting. Removal and
 * clearing act on the review queue when _reviewMode is set and on the personal dictionary
 * otherwise, and read the selection through SelectedEntries. Each of these and accept-all asks
 * first and goes ahead only on the dialog's primary button. RunExclusiveAsync wraps a command: it
 * disables the command's button while it runs, shows any exception as an error notice, and then
 * refreshes the list.
 */
using SmartInput.App.Services;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace SmartInput.WinUI;

internal partial class MainWindow
{
    private async Task ConfirmAcceptAllAsync()
    {
        // Accept-all acts on the whole review queue, not on the selection. An empty queue returns
        // before any dialog is shown.
        var items = Session.Review.GetAll();
        if (items.Count == 0) return;
        var result = await ConfirmAcceptAllAsync(items.Count);
        if (result != ContentDialogResult.Primary) return;
        await AcceptReviewAsync(items.Select(x => x.Id));
    }

    private async Task EditSelectedWordAsync()
    {
        var selected = SelectedEntries();
        // Editing needs exactly one selected row that has an id. No selection, several rows or a
        // row without an id does nothing.
        if (selected.Length != 1 || selected[0].Id is not { } id) return;
        var entry = Session.Dictionary.GetAll().First(x => x.Id == selected[0].Id);
        await EditWordAsync(entry);
    }

    private async Task ConfirmSelectionRemovalAsync()
    {
        // Rows without an id are dropped first, so the count in the dialog matches what can be
        // removed. If nothing is left, no dialog is shown.
        var selected = SelectedEntries().Where(x => x.Id.HasValue).ToArray();
        if (selected.Length == 0) return;
        var result = await ConfirmRemovalAsync(_reviewMode, selected.Length);
        if (result != ContentDialogResult.Primary) return;
        // The same ids go to the review queue or to the dictionary, depending on which list the
        // page is showing.
        if (_reviewMode) Session.Review.RemoveMany(selected.Select(x => x.Id!.Value));
        else Session.Dictionary.RemoveMany(selected.Select(x => x.Id!.Value));
    }

    private async Task ConfirmClearAsync()
    {
        var result = await ConfirmAllAsync(_reviewMode);
        if (result != ContentDialogResult.Primary) return;
        // Clearing empties the list being shown and touches nothing else.
        if (_reviewMode) Session.Review.Clear();
        else Session.Dictionary.Clear();
    }

    /// <summary>
    /// Imports a personal dictionary file (.json, .csv or .txt) chosen in a picker, and reports
    /// what was added, what was already there and what was rejected.
    /// </summary>
    private async Task ImportDictionaryAsync()
    {
        var picker = new global::Windows.Storage.Pickers.FileOpenPicker();
        foreach (var extension in new[] { ".json", ".csv", ".txt" }) picker.FileTypeFilter.Add(extension);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        // Imported words always go into the personal dictionary, whatever list the page is
        // showing.
        var result = new DictionaryImportService().Import(file.Path, Session.Dictionary);
        // Built-in duplicates are split out of DuplicateCount. For example, 5 duplicates of which
        // 2 are built-in are reported as 3 and 2. Any invalid line turns the notice into a
        // warning.
        Notice(UiText.Format(UiKey.ImportSummary, UiText.Count(result.AddedCount), UiText.Count(result.DuplicateCount - result.AlreadyBuiltInCount), UiText.Count(result.AlreadyBuiltInCount), UiText.Count(result.InvalidCount)), result.InvalidCount > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
    }

    /// <summary>The rows selected on the dictionary page; none when no page is shown.</summary>
    private DictionaryRow[] SelectedEntries() =>
        DictionaryList?.SelectedItems.OfType<DictionaryRow>().ToArray() ?? [];

    /// <summary>Shows the word review queue anew after an action that may have changed it.</summary>
    private void RefreshQueue()
    {
        // Outside review mode this does nothing.
        if (_reviewMode) _refreshDictionary?.Invoke();
    }

    private async Task ExportSelectedOrAllAsync()
    {
        // With no selection, the whole dictionary is exported. Otherwise, only entries whose Id
        // matches a selected row are exported.
        var ids = SelectedEntries().Select(x => x.Id).ToHashSet();
        var entries = Session.Dictionary.GetAll();
        var exportable = ids.Count == 0
            ? entries
            : entries.Where(x => ids.Contains(x.Id)).ToArray();
        // This is checked before the picker opens, so an empty result never shows a save dialog.
        if (exportable.Count == 0)
        {
            Notice(UiText.Get(UiKey.NoPersonalWordsToExport));
            return;
        }
        var picker = new global::Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = "Fennovo-personal-dictionary"
        };
        picker.FileTypeChoices.Add(
            UiText.Get(UiKey.PersonalDictionaryFileType),
            new List<string> { ".json" });
        picker.FileTypeChoices.Add("CSV", new List<string> { ".csv" });
        InitializeWithWindow.Initialize(
            picker,
            WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        // Export returns the number of words written, and that number is what the notice reports.
        var count = new DictionaryExportService().Export(file.Path, exportable);
        Notice(
            UiText.Format(UiKey.ExportedPersonalWords, UiText.Count(count)),
            InfoBarSeverity.Success);
    }

    private void ChangeAutoAdd(bool value)
    {
        // The settings are copied with only AutoAddForcedConversions changed and then saved. Every
        // other setting keeps its value.
        Session.Save(s => s with
        {
            Dictionary = s.Dictionary with
            {
                AutoAddForcedConversions = value
            }
        });
    }

    private async Task RunExclusiveAsync(
        AppBarButton? button,
        Func<Task> action,
        bool refresh = false)
    {
        // Disabling the button stops a second click from starting the same command while it is
        // still running.
        if (button is not null) button.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Failures are reported in the info bar and not rethrown, so the finally block still
            // runs.
            Notice(ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            if (button is not null) button.IsEnabled = true;
            // With refresh set, the dictionary list is redrawn in either mode. Otherwise, only the
            // review queue is redrawn, and only in review mode.
            if (refresh) _refreshDictionary?.Invoke();
            else RefreshQueue();
        }
    }
}
