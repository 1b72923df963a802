/*
 * Builds two settings pages for the main window in code, without XAML. The dictionary page keeps
 * its filter, search text, page index and fetched rows in locals captured by nested functions, and
 * exposes its local Refresh through _refreshDictionary so that command buttons, the language
 * filter and the paging buttons can reload the list. Changing tabs sets _reviewMode or
 * _builtInMode and replaces _page.Content with a freshly built page, so each tab starts with new
 * local state. The translation page shares one cancellation source between the model download and
 * its Cancel button, and it starts a model status check as it is built.
 */
namespace SmartInput.WinUI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartInput.App.Services.Translation;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;

internal sealed partial class MainWindow : Window
{
    FrameworkElement DictionaryPage()
    {
        // Used both for the review list's own Skip/Take paging and as the page size passed to the
        // catalog query.
        const int PageSize = 100;
        var root = new Grid();
        foreach (var height in new[]
        {
            GridLength.Auto, GridLength.Auto, GridLength.Auto,
            new GridLength(1, GridUnitType.Star), GridLength.Auto
        })
            root.RowDefinitions.Add(new RowDefinition { Height = height });

        void place(FrameworkElement element, int row)
        {
            root.Children.Add(element);
            Grid.SetRow(element, row);
        }

        var tabs = new SelectorBar();
        SelectorBarItem tab(Symbol icon, UiKey text)
        {
            var item = new SelectorBarItem
            {
                Text = UiText.Get(text),
                Icon = new SymbolIcon(icon)
            };
            tabs.Items.Add(item);
            return item;
        }
        tab(Symbol.Library, UiKey.General);
        tab(Symbol.Permissions, UiKey.BuiltIn);
        tab(Symbol.Flag, UiKey.Review);
        // Review takes precedence over built-in here; the tab handler sets both flags, so at most
        // one of them is true. The selection is set before the handler below is attached, so it
        // does not trigger a rebuild of the page.
        tabs.SelectedItem = tabs.Items[_reviewMode ? 2 : _builtInMode ? 1 : 0];
        tabs.SelectionChanged += (_, _) =>
        {
            _reviewMode = tabs.SelectedItem == tabs.Items[2];
            _builtInMode = tabs.SelectedItem == tabs.Items[1];
            // Rebuilding the whole page resets the search text, the filter and the page index, and
            // it rebinds _refreshDictionary to the new page's Refresh.
            _page.Content = DictionaryPage();
        };

        EntryLanguage? language = null;
        var pageIndex = 0;
        var pageCount = 1;
        var total = 0;
        var rows = new List<DictionaryRow>();
        var commands = new CommandBar { DefaultLabelPosition = CommandBarDefaultLabelPosition.Right };
        var list = new ListView { SelectionMode = ListViewSelectionMode.Multiple };
        AppBarButton? edit = null;
        AppBarButton? delete = null;
        AppBarButton? addReview = null;
        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var empty = new TextBlock
        {
            Text = UiText.Get(UiKey.DictionaryEmpty),
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        var pageNumber = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var search = new AutoSuggestBox
        {
            PlaceholderText = UiText.Get(UiKey.SearchDictionary),
            QueryIcon = new SymbolIcon(Symbol.Find)
        };
        var filter = Combo(
            [UiText.Get(UiKey.AllLanguages), LanguageName(EntryLanguage.Persian), LanguageName(EntryLanguage.English)],
            0,
            index =>
            {
                // Index 0 means all languages; later entries map to enum values by offset. For
                // example, index 2 becomes (EntryLanguage)1, so the combo entries must follow the
                // enum's numeric order.
                language = index == 0 ? null : (EntryLanguage)(index - 1);
                pageIndex = 0;
                _refreshDictionary?.Invoke();
            });
        var autoAdd = Switch(Session.Settings.Dictionary.AutoAddForcedConversions, value => Session.Save(s => s with
        {
            Dictionary = s.Dictionary with { AutoAddForcedConversions = value }
        }));
        var previous = Button(UiKey.PreviousPage, () =>
        {
            // This step may go out of range on its own, because Refresh clamps it in review mode
            // and takes the index back from the catalog query otherwise.
            pageIndex--;
            _refreshDictionary?.Invoke();
            return Task.CompletedTask;
        });
        var next = Button(UiKey.NextPage, () =>
        {
            pageIndex++;
            _refreshDictionary?.Invoke();
            return Task.CompletedTask;
        });
        // This one-shot 300 ms timer debounces typing in the search box. Each keystroke restarts
        // it, so the list reloads once the typing has paused.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.IsRepeating = false;

        AppBarButton command(UiKey key, Symbol icon, Func<Task> action, bool secondary = false, bool refresh = true)
        {
            var text = UiText.Get(key);
            // Symbol.Help is drawn as a FontIcon whose glyph is the enum's numeric value, so that
            // it can be mirrored when the Persian right-to-left layout is active. Every other
            // symbol uses a plain SymbolIcon.
            IconElement image = icon != Symbol.Help
                ? new SymbolIcon(icon)
                : new FontIcon
                {
                    Glyph = char.ConvertFromUtf32((int)icon),
                    MirroredWhenRightToLeft = Ui.Persian
                };
            var button = Ui.Localize(Ui.Named(new AppBarButton { Label = text, Icon = image }, text), false);
            button.Click += async (_, _) =>
            {
                // The button is disabled while the action runs, to stop repeated clicks from
                // starting overlapping operations. The finally block turns it back on even if the
                // action throws.
                button.IsEnabled = false;
                try
                {
                    await action();
                }
                finally
                {
                    button.IsEnabled = true;
                }
                // The reload happens only when the action completes without throwing, because this
                // line runs after the try/finally. Selection commands pass refresh: false so that
                // the selection they just changed is kept.
                if (refresh) _refreshDictionary?.Invoke();
            };
            if (secondary)
                commands.SecondaryCommands.Add(button);
            else
                commands.PrimaryCommands.Add(button);
            return button;
        }

        DictionaryRow[] Selected() => list.SelectedItems.Cast<DictionaryRow>().ToArray();

        string? BlockedReason()
        {
            // Built-in entries are read-only, so no write-block reason applies to them and the
            // retry command is never added on that tab.
            if (_builtInMode) return null;
            return _reviewMode
                ? Session.Review.WriteBlockedReason
                : Session.Dictionary.WriteBlockedReason;
        }

        void UpdateSelection()
        {
            var selected = Selected();
            // Edit needs exactly one row that has an Id. Built-in catalog rows are built with
            // x.UserEntryId, so a row without a user entry cannot be edited, while Delete only
            // needs one such row among the selection.
            if (edit != null) edit.IsEnabled = selected.Length == 1 && selected[0].Id.HasValue;
            if (delete != null) delete.IsEnabled = selected.Any(x => x.Id.HasValue);
            if (addReview != null) addReview.IsEnabled = selected.Length != 0;
            // The count shows the overall total when nothing is selected, and otherwise shows the
            // number selected on the current page against that total.
            count.Text = selected.Length == 0
                ? UiText.Format(UiKey.WordCount, UiText.Count(total))
                : UiText.Format(UiKey.SelectedOnPage, UiText.Count(selected.Length), UiText.Count(total));
        }

        void Refresh()
        {
            if (_reviewMode)
            {
                // The review candidates are fetched in full and then filtered and paged in memory,
                // whereas the catalog branch hands the search, language and paging to
                // QueryCatalog.
                var candidates = Session.Review.GetAll(search.Text)
                    .Where(x => language == null || x.Language == language)
                    .ToList();
                total = candidates.Count;
                // Example: with 250 candidates, ceil(2.5) gives 3 pages. With 0 candidates,
                // Math.Max keeps 1 page, so pageIndex is clamped to 0 and the label reads "1 / 1".
                pageCount = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
                pageIndex = Math.Clamp(pageIndex, 0, pageCount - 1);
                // Page 2 (index 1) skips the first 100 candidates and takes the next 100.
                rows = candidates
                    .Skip(pageIndex * PageSize)
                    .Take(PageSize)
                    .Select(x => new DictionaryRow(
                        x.Id,
                        x.PersianWord,
                        x.TypedText,
                        LanguageName(x.Language),
                        x.Language == EntryLanguage.Persian,
                        UiText.Format(UiKey.ReviewUses, UiText.Count(x.UseCount), UiText.Date(x.LastSeenUtc))))
                    .ToList();
            }
            else
            {
                var page = Session.Dictionary.QueryCatalog(
                    search.Text,
                    language,
                    pageIndex,
                    PageSize,
                    _builtInMode ? DictionaryEntrySource.BuiltIn : DictionaryEntrySource.User);
                total = page.TotalCount;
                pageCount = page.PageCount;
                pageIndex = page.PageIndex;
                rows = page.Items
                    .Select(x => new DictionaryRow(
                        x.UserEntryId,
                        x.Term,
                        LanguageName(x.Language),
                        UiText.Get(x.IsBuiltIn ? UiKey.SourceBuiltIn : UiKey.SourceUser),
                        x.Language == EntryLanguage.Persian,
                        x.IsBuiltIn
                            ? UiText.Get(UiKey.StatusReadOnly)
                            : UiText.Get(x.AutoLearned ? UiKey.StatusLearned : UiKey.StatusManual) + " · " +
                              UiText.Get(!x.Enabled
                                  ? UiKey.StatusDisabled
                                  : x.PreventConversion
                                      ? UiKey.StatusProtected
                                      : UiKey.StatusActive)))
                    .ToList();
            }
            list.ItemsSource = rows;
            // The empty message sits in the same grid row as the list and overlays it only when
            // the current page has no rows.
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            pageNumber.Text = $"{pageIndex + 1} / {pageCount}";
            previous.IsEnabled = pageIndex > 0;
            // Next stays enabled only while a later page exists. For example, on index 2 of 3
            // pages, 3 < 3 is false.
            next.IsEnabled = pageIndex + 1 < pageCount;
            UpdateSelection();
        }

        if (!_builtInMode)
        {
            command(UiKey.Add, Symbol.Add, () => AddDictionaryAsync());
            // Selected()[0] relies on Edit being enabled only when exactly one row with an Id is
            // selected.
            edit = command(UiKey.Edit, Symbol.Edit, () => EditDictionaryAsync(Selected()[0]));
            delete = command(UiKey.Delete, Symbol.Delete, () => DeleteDictionaryAsync(Selected()));
        }
        if (_reviewMode)
            addReview = command(UiKey.AcceptReview, Symbol.Accept, () => AcceptReviewAsync(
                Selected().Where(x => x.Id.HasValue).Select(x => x.Id!.Value)));
        // This is checked once, while the page is being built, so the retry command exists only if
        // writes were already blocked at that point.
        if (BlockedReason() != null)
            command(UiKey.RetryCopy, Symbol.Refresh, () =>
            {
                var kept = _reviewMode
                    ? Session.Review.TryRetryPreservation()
                    : Session.Dictionary.TryRetryPreservation();
                Notice(
                    kept ? UiText.Get(UiKey.CopyKept) : BlockedReason() ?? "",
                    kept ? InfoBarSeverity.Success : InfoBarSeverity.Error);
                return Task.CompletedTask;
            }, secondary: true);
        command(UiKey.SelectAll, Symbol.SelectAll, () =>
        {
            list.SelectAll();
            return Task.CompletedTask;
        }, refresh: false);
        command(UiKey.ClearSelection, Symbol.ClearSelection, () =>
        {
            list.SelectedItems.Clear();
            return Task.CompletedTask;
        }, refresh: false);
        command(UiKey.Help, Symbol.Help, () => ShowHelpTopicAsync(HelpTopic.Dictionary), secondary: true, refresh: false);

        timer.Tick += (_, _) =>
        {
            pageIndex = 0;
            Refresh();
        };
        search.TextChanged += (_, e) =>
        {
            // Only typing by the user restarts the debounce, so text changed from code does not
            // trigger a reload.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                timer.Stop();
                timer.Start();
            }
        };
        search.QuerySubmitted += (_, _) =>
        {
            // Submitting cancels any pending debounced reload and refreshes at once from the first
            // page.
            timer.Stop();
            pageIndex = 0;
            Refresh();
        };
        list.SelectionChanged += (_, _) => UpdateSelection();
        // Stops a pending tick from refreshing a page that has already been removed from the
        // window.
        root.Unloaded += (_, _) => timer.Stop();

        place(tabs, 0);
        place(commands, 1);
        place(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { search, filter, autoAdd }
        }, 2);
        place(list, 3);
        place(empty, 3);
        place(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { count, previous, pageNumber, next }
        }, 4);

        // This must be assigned before the first Refresh and before any button is clicked, since
        // every reload path goes through this field.
        _refreshDictionary = Refresh;
        Refresh();
        return root;
    }

    FrameworkElement TranslationPage()
    {
        var status = new InfoBar { IsClosable = false };
        // Holds the source of the running download, which lets the Cancel button reach it. The
        // field is null whenever no download is running.
        CancellationTokenSource? download = null;
        var progress = new ProgressBar { Visibility = Visibility.Collapsed };
        var model = Combo(TranslationModelCatalog.Models.Select(x => x.DisplayName).ToArray(),
            Array.FindIndex(TranslationModelCatalog.Models,
                x => x.Alias == Session.Settings.Translation.ModelAlias),
            index => Session.Save(s => s with
            {
                Translation = s.Translation with { ModelAlias = TranslationModelCatalog.Models[index].Alias }
            }));
        var cancel = Button(UiKey.Cancel, () =>
        {
            download?.Cancel();
            return Task.CompletedTask;
        });
        cancel.Visibility = Visibility.Collapsed;
        var warmUp = Switch(Session.Settings.Translation.WarmUpLocalModel, value => Session.Save(s => s with
        {
            Translation = s.Translation with { WarmUpLocalModel = value }
        }));

        void ShowStatus(TranslationModelStatus result)
        {
            status.IsOpen = true;
            status.Message = result.Message;
            // A result that is not ready is shown as informational rather than as an error.
            status.Severity = result.IsReady ? InfoBarSeverity.Success : InfoBarSeverity.Informational;
        }
        async Task CheckModelStatusAsync()
        {
            ShowStatus(await Session.Translation.CheckModelAsync(CancellationToken.None));
        }
        async Task InstallModelAsync()
        {
            progress.Visibility = Visibility.Visible;
            // The model picker is locked during the download, so the selected alias cannot change
            // while that model is being set up.
            model.IsEnabled = false;
            cancel.Visibility = Visibility.Visible;
            using var source = new CancellationTokenSource();
            download = source;
            try
            {
                // Progress<T> captures the synchronization context it is created on, so when it is
                // created on the UI thread the progress reports update the bar on that thread.
                ShowStatus(await Session.Translation.SetupModelAsync(
                    new Progress<float>(value => progress.Value = value),
                    source.Token));
            }
            catch (OperationCanceledException)
            {
                // A cancelled download is reported as not installed, with a cancellation message
                // and no further detail.
                ShowStatus(new TranslationModelStatus(
                    TranslationModelState.NotInstalled,
                    UiText.Get(UiKey.ModelDownloadCancelled),
                    null));
            }
            finally
            {
                // The field is cleared before the using declaration disposes the source, so a
                // later Cancel click finds null instead of a disposed source.
                download = null;
                progress.Visibility = Visibility.Collapsed;
                model.IsEnabled = true;
                cancel.Visibility = Visibility.Collapsed;
            }
        }
        var install = Button(UiKey.DownloadModel, InstallModelAsync);

        var key = new PasswordBox
        {
            Password = Session.Translation.GetCloudStatus().HasCredential
                ? "saved-key"
                : "",
            PasswordRevealMode = PasswordRevealMode.Hidden
        };
        Ui.Accessible(key, UiKey.APIKey);
        // Only a key the user typed is stored; the placeholder stands for the key already saved.
        key.LostFocus += (_, _) =>
        {
            // An empty box is ignored, so clearing the text never deletes the stored key; only the
            // remove button deletes it.
            if (key.Password.Length > 0 && key.Password != "saved-key"
                && !Session.Translation.SaveCloudCredential(key.Password))
                Notice(UiText.Get(UiKey.KeyCouldNotBeStored), InfoBarSeverity.Error);
        };
        var removeKey = Button(UiKey.RemoveSavedKey, async () =>
        {
            var result = await Confirm(
                UiText.Get(UiKey.RemoveSavedKeyQuestion),
                UiText.Get(UiKey.RemoveSavedKeyBody),
                UiText.Get(UiKey.Remove));
            // Any result other than the primary button, such as closing the dialog, leaves the key
            // untouched.
            if (result != ContentDialogResult.Primary) return;
            Session.Translation.DeleteCloudCredential();
            // Clearing the box drops the placeholder, so the box no longer implies that a key is
            // stored.
            key.Password = "";
            Notice(UiText.Get(UiKey.SavedKeyRemoved), InfoBarSeverity.Success);
        });

        var region = new TextBox
        {
            Text = Session.Settings.Translation.AzureRegion ?? "",
            PlaceholderText = UiText.Get(UiKey.AzureRegion)
        };
        region.LostFocus += (_, _) =>
        {
            // For example, " WestEurope " is saved as "westeurope". An empty box saves an empty
            // string, not null.
            var normalized = region.Text.Trim().ToLowerInvariant();
            Session.Save(s => s with { Translation = s.Translation with { AzureRegion = normalized } });
        };

        // The check is started without awaiting it, so the page is returned at once and the status
        // bar fills in when the check finishes.
        _ = CheckModelStatusAsync();
        return new StackPanel
        {
            Spacing = 12,
            Children = { model, warmUp, install, progress, cancel, status, key, removeKey, region }
        };
    }
}
