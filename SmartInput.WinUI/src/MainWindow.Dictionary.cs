/*
 * Builds the dictionary page, which shows one of three views picked by `_reviewMode` and
 * `_builtInMode`: personal words, built-in words, or the review queue of proposed words.
 * `DictionaryPage` lays out tabs, a search box with a filter or toggle, a command bar, a headed
 * list, and a pager. It then sets `_refreshDictionary`, a closure that reloads the current 25-row
 * page, restores the earlier selection by Id and refreshes command states and counts. Search
 * typing, the language filter, paging and finished commands all go through that closure. The other
 * methods open the add, edit and confirmation dialogs and report outcomes as notices.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using SmartInput.App.Services;
using SmartInput.Core.Dictionaries;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Builds a new element tree on each call, so both mode flags must be set first. The locals
    /// `pageIndex`, `pageCount`, `language`, `rows` and `total` are captured by the closures below
    /// and shared by them for the life of the page.
    /// </summary>
    private UIElement DictionaryPage()
    {
        Grid root = new() { RowSpacing = 16 };
        for (var row = 0; row < 5; row++)
        {
            // The five rows hold the tabs, the search bar, the commands, the list and the footer.
            // Only row 3, the list, is star-sized, so it takes the leftover height while the
            // others size to their content.
            root.RowDefinitions.Add(new RowDefinition { Height = row == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        }

        SelectorBar tabs = Ui.Named(new SelectorBar(), UiText.Get(UiKey.DictionaryViews));
        foreach (UiKey name in new[] { UiKey.PersonalDictionary, UiKey.BuiltInDictionary, UiKey.WordReviewQueue })
        {
            tabs.Items.Add(Ui.Localize(new SelectorBarItem { Text = UiText.Get(name) }, false));
        }
        // Tab positions follow the key array: 2 is review, 1 is built-in and 0 is personal, and
        // review wins if both flags are set. The selection is set before the handler below is
        // attached, so it does not trigger a rebuild.
        tabs.SelectedItem = tabs.Items[_reviewMode ? 2 : _builtInMode ? 1 : 0];
        tabs.SelectionChanged += (_, _) =>
        {
            var selectedIndex = tabs.Items.IndexOf(tabs.SelectedItem);
            // Each tab rebuilds the page, because its columns and commands depend on the view.
            if (selectedIndex is 0 or 1)
            {
                ShowDictionary(selectedIndex == 1);
            }
            else
            {
                ShowReview(true);
            }
        };
        Add(root, tabs, 0);

        AutoSuggestBox search = Ui.Named(new AutoSuggestBox
        {
            PlaceholderText = UiText.Get(_reviewMode ? UiKey.SearchWordReviewQueue : _builtInMode ? UiKey.SearchBuiltInDictionary : UiKey.SearchPersonalDictionary),
            QueryIcon = new SymbolIcon(Symbol.Find),
            Height = 40,
            VerticalAlignment = VerticalAlignment.Center,
        }, UiText.Get(UiKey.SearchDictionary));
        // `pageIndex` is zero-based, and `pageCount` starts at 1 until the first refresh sets the
        // real count.
        int pageIndex = 0;
        int pageCount = 1;
        EntryLanguage? language = null;
        ComboBox languageFilter = Ui.Choice("", [UiText.Get(UiKey.AllLanguages), UiText.Get(UiKey.LanguagePersian), UiText.Get(UiKey.LanguageEnglish)], 0, index =>
        {
            // Option 0 means no filter, and options 1 and 2 become enum values 0 and 1 by
            // subtracting one. For example, the English option at index 2 gives
            // `(EntryLanguage)1`. `pageIndex` is left as is here, and the catalog query hands back
            // the page it settled on.
            language = index == 0 ? null : (EntryLanguage)(index - 1);
            _refreshDictionary();
        });
        Ui.Named(languageFilter, UiText.Get(UiKey.FilterDictionaryLanguage));
        ToggleSwitch automatic = Ui.Toggle(UiText.Get(UiKey.AutoAddConfirmedCorrections), Session.Settings.Dictionary.AutoAddForcedConversions, ChangeAutoAdd);
        // Both controls are created in every mode, but the review view places the auto-add toggle
        // where the other views place the language filter.
        Add(root, Ui.Pair(search, _reviewMode ? automatic : languageFilter), 1);

        CommandBar commands = new CommandBar { DefaultLabelPosition = CommandBarDefaultLabelPosition.Right, HorizontalAlignment = HorizontalAlignment.Stretch, IsDynamicOverflowEnabled = true };
        Add(root, commands, 2);
        DictionaryCommands = commands;

        // The button is disabled while its action runs, so a second click cannot start it twice;
        // a failure becomes a notice, and the rows are refreshed afterwards unless told not to.
        AppBarButton Command(UiKey key, Symbol icon, Func<Task> action, bool secondary = false, bool refresh = true)
        {
            var text = UiText.Get(key);
            // `Symbol.Help` is drawn as a font glyph taken from the symbol's own code point,
            // mirrored when the UI is Persian. Every other symbol uses a plain `SymbolIcon`.
            IconElement image = icon != Symbol.Help
                ? new SymbolIcon(icon)
                : new FontIcon { Glyph = char.ConvertFromUtf32((int)icon), MirroredWhenRightToLeft = Ui.Persian };
            var button = Ui.Localize(Ui.Named(new AppBarButton { Label = text, Icon = image }, text), false);
            button.Click += async (_, _) => await RunExclusiveAsync(button, action, refresh);
            if (secondary)
                commands.SecondaryCommands.Add(button);
            else
                commands.PrimaryCommands.Add(button);
            return button;
        }

        // The list allows multiple selection with checkboxes. Its row template and container style
        // are parsed from the XAML strings `RowTemplate` and `ContainerStyle` each time the page
        // is built.
        ListView list = Ui.Named(new ListView
        {
            SelectionMode = ListViewSelectionMode.Multiple,
            IsMultiSelectCheckBoxEnabled = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = (DataTemplate)XamlReader.Load(RowTemplate),
            Padding = new Thickness(0),
            ItemContainerStyle = (Style)XamlReader.Load(ContainerStyle),
        }, UiText.Get(_reviewMode ? UiKey.WordReviewQueue : _builtInMode ? UiKey.BuiltInDictionaryWords : UiKey.PersonalDictionaryWords));
        DictionaryList = list;
        Grid headers = new();
        headers.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        headers.RowDefinitions.Add(new RowDefinition());
        Grid headerRow = new() { Padding = new Thickness(48, 12, 16, 12), ColumnSpacing = 16 };
        // The star widths 3, 2, 1 and 2 split the header row into 3/8, 2/8, 1/8 and 2/8 of the
        // width left after padding and spacing.
        foreach (var width in new[] { 3, 2, 1, 2 })
        {
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        }
        // Both label sets have four entries, one for each header column.
        UiKey[] labels = _reviewMode
            ? [UiKey.ColumnProposedWord, UiKey.ColumnTypedAs, UiKey.WordLanguage, UiKey.ColumnAwaitingReview]
            : [UiKey.Word, UiKey.WordLanguage, UiKey.ColumnDictionary, UiKey.ColumnStatus];
        for (var index = 0; index < labels.Length; index++)
        {
            TextBlock header = Ui.Text(labels[index], true);
            headerRow.Children.Add(header);
            Grid.SetColumn(header, index);
        }
        headers.Children.Add(headerRow);
        headers.Children.Add(list);
        Grid.SetRow(list, 1);
        // The empty-state text shares row 1 with the list and sits over it. The refresh closure
        // shows it only when the page has no rows.
        TextBlock empty = Ui.Text(_reviewMode ? UiKey.NoWordsAwaitingReview : UiKey.NoMatchingWords, true);
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        empty.VerticalAlignment = VerticalAlignment.Center;
        headers.Children.Add(empty);
        Grid.SetRow(empty, 1);
        Add(root, headers, 3);

        TextBlock count = Ui.Text("", true);
        TextBlock pageNumber = Ui.Text("", true);
        // The guards make clicks at either end do nothing. The refresh closure also disables both
        // buttons at the ends.
        var previous = Ui.Icon(UiText.Get(UiKey.PreviousPage), Symbol.Back, () =>
        {
            if (pageIndex > 0)
            {
                pageIndex--;
                _refreshDictionary();
            }
            return Task.CompletedTask;
        }, 40, true);
        var next = Ui.Icon(UiText.Get(UiKey.NextPage), Symbol.Forward, () =>
        {
            if (pageIndex + 1 < pageCount)
            {
                pageIndex++;
                _refreshDictionary();
            }
            return Task.CompletedTask;
        }, 40, true);
        StackPanel pager = Ui.Actions(previous, pageNumber, next);
        pager.HorizontalAlignment = HorizontalAlignment.Right;
        Add(root, Ui.Pair(count, pager), 4);

        // `rows` mirrors the page now shown, and `total` is the unpaged match count used by the
        // footer.
        List<DictionaryRow> rows = [];
        int total = 0;
        AppBarButton? edit = null;
        AppBarButton? delete = null;
        AppBarButton? acceptSelected = null;
        // The order of `Command` calls sets the button order: view-specific actions first, then
        // retry, select, clear, help, edit, remove and delete-all. Buttons marked secondary go to
        // the overflow. The built-in view gets only select page, clear selection and help, because
        // `BlockedReason` is null there.
        if (!_builtInMode)
        {
            if (!_reviewMode)
            {
                Command(UiKey.AddWords, Symbol.Add, AddWordsAsync);
                Command(UiKey.Import, Symbol.OpenFile, ImportDictionaryAsync);
                Command(UiKey.Export, Symbol.Save, ExportSelectedOrAllAsync);
            }
            else
            {
                // Only selected rows that carry an Id are accepted. The button itself is enabled
                // for any selection.
                acceptSelected = Command(UiKey.AcceptSelected, Symbol.Accept, () => AcceptReviewAsync(SelectedEntries().Where(row => row.Id.HasValue).Select(row => row.Id!.Value).ToArray()));
                Command(UiKey.AcceptAll, Symbol.Accept, ConfirmAcceptAllAsync, true);
            }
        }
        // Built-in entries are read-only, so they never report a write block; the other views
        // report the block of the store they write to.
        string? BlockedReason() => _builtInMode ? null : _reviewMode ? Session.Review.WriteBlockedReason : Session.Dictionary.WriteBlockedReason;
        // The block is checked once, when the page is built, so the retry button appears only if
        // the store was blocked at that moment.
        if (BlockedReason() is not null)
        {
            // The unreadable file is kept aside, so the store can be written again.
            Command(UiKey.RetryKeepingCopy, Symbol.Refresh, () =>
            {
                var kept = _reviewMode ? Session.Review.TryRetryPreservation() : Session.Dictionary.TryRetryPreservation();
                // On failure the reason is read again, so the notice shows the current block. It
                // falls back to an empty message if the block has cleared meanwhile.
                Notice(kept ? UiText.Get(UiKey.CopyKept) : BlockedReason() ?? "", kept ? InfoBarSeverity.Success : InfoBarSeverity.Error);
                return Task.CompletedTask;
            });
        }
        // These three pass refresh false because they change no data. Select all marks only the
        // rows of the current page.
        Command(UiKey.SelectPage, Symbol.SelectAll, () => { list.SelectAll(); return Task.CompletedTask; }, true, false);
        Command(UiKey.ClearSelection, Symbol.ClearSelection, () => { list.SelectedItems.Clear(); return Task.CompletedTask; }, true, false);
        Command(UiKey.DictionaryHelp, Symbol.Help, () => ShowHelpTopicAsync(HelpTopic.Dictionary), true, false);
        if (!_reviewMode && !_builtInMode)
        {
            edit = Command(UiKey.Edit, Symbol.Edit, EditSelectedWordAsync);
        }
        if (!_builtInMode)
        {
            delete = Command(_reviewMode ? UiKey.Reject : UiKey.Remove, Symbol.Delete, ConfirmSelectionRemovalAsync);
        }
        if (!_builtInMode)
        {
            Command(_reviewMode ? UiKey.RejectAll : UiKey.DeleteAllPersonalWords, Symbol.Delete, ConfirmClearAsync, true);
        }
        void UpdateCommands()
        {
            var selected = SelectedEntries();
            // Edit needs exactly one selected row with an Id, and remove needs at least one such
            // row. The footer counts the selection against `total`: for example, 3 rows checked
            // out of 120 matches formats `SelectedOnPage` with 3 and 120.
            if (edit != null) edit.IsEnabled = selected.Length == 1 && selected[0].Id.HasValue;
            if (delete != null) delete.IsEnabled = selected.Any(row => row.Id.HasValue);
            if (acceptSelected != null) acceptSelected.IsEnabled = selected.Length != 0;
            count.Text = selected.Length == 0
                ? UiText.Format(UiKey.WordCount, UiText.Count(total))
                : UiText.Format(UiKey.SelectedOnPage, UiText.Count(selected.Length), UiText.Count(total));
        }
        list.SelectionChanged += (_, _) => UpdateCommands();

        // The closure is stored in a field so that commands, the filter, the pager and the search
        // timer can all reload the page. The old selected Ids are read first, because the list's
        // items are replaced further down.
        _refreshDictionary = () =>
        {
            Guid?[] selected = SelectedEntries().Select(row => row.Id).ToArray();
            DictionaryRow[] page;
            if (_reviewMode)
            {
                IReadOnlyList<ManualConversionCandidate> candidates = Session.Review.GetAll(search.Text);
                total = candidates.Count;
                // Review paging is done here. For example, 51 candidates give ceil(51 / 25) = 3
                // pages, and an index of 3 then clamps to 2. With 0 candidates there are 0 pages,
                // and `Math.Max` keeps the index at 0.
                pageCount = (int)Math.Ceiling(total / 25d);
                if (pageIndex >= pageCount)
                {
                    pageIndex = Math.Max(0, pageCount - 1);
                }
                // The third page (index 2) shows entries 50 to 74.
                page = candidates.Skip(pageIndex * 25).Take(25)
                    .Select(x => new DictionaryRow(x.Id, x.PersianWord, x.TypedText, LanguageName(x.Language),
                        x.Language == EntryLanguage.Persian, UiText.Format(UiKey.ReviewUses, UiText.Count(x.UseCount), UiText.Date(x.LastSeenUtc))))
                    .ToArray();
            }
            else
            {
                // The catalog pages itself and hands back the page index it settled on.
                DictionaryCatalogPage catalog = Session.Dictionary.QueryCatalog(search.Text, language, pageIndex, 25,
                    _builtInMode ? DictionaryEntrySource.BuiltIn : DictionaryEntrySource.Personal);
                total = catalog.TotalCount;
                pageCount = catalog.PageCount;
                pageIndex = catalog.PageIndex;
                // A catalog row takes its Id from `UserEntryId`. Rows with a null Id can be
                // checked, but edit, remove and accept ignore them.
                page = catalog.Items
                    .Select(x => new DictionaryRow(x.UserEntryId, x.Term, LanguageName(x.Language),
                        UiText.Get(x.IsBuiltIn ? UiKey.SourceBuiltIn : UiKey.SourcePersonal),
                        x.Language == EntryLanguage.Persian,
                        x.IsBuiltIn
                            ? UiText.Get(UiKey.StatusReadOnly)
                            : UiText.Get(x.AutoLearned ? UiKey.StatusAddedAutomatically : UiKey.StatusAccepted) + " · " +
                              UiText.Get(!x.Enabled ? UiKey.StatusDisabled : x.PreventConversion ? UiKey.StatusProtected : UiKey.StatusAllowed)))
                    .ToArray();
            }
            rows.Clear();
            rows.AddRange(page);
            // A new array each time: the same list set again would not make the view read it anew.
            DictionaryList.ItemsSource = page;
            // Rows whose Id was selected before are checked again, so the selection survives a
            // reload after a command or a search.
            foreach (DictionaryRow row in rows.Where(row => selected.Contains(row.Id)))
            {
                DictionaryList.SelectedItems.Add(row);
            }
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The page number stays blank for one page or none. Index 1 of 4 pages shows "2 / 4".
            pageNumber.Text = pageCount <= 1 ? "" : $"{UiText.Count(pageIndex + 1)} / {UiText.Count(pageCount)}";
            previous.IsEnabled = pageIndex > 0;
            next.IsEnabled = pageIndex + 1 < pageCount;
            // This runs last so the footer uses the new `total`.
            UpdateCommands();
        };
        // The single-shot timer debounces search: each keystroke restarts it. 180 ms after the
        // last keystroke it jumps to the first page and refreshes. Text changed by code does not
        // restart it, and submitting a query cancels any pending tick and refreshes at once.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(180);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { pageIndex = 0; _refreshDictionary(); };
        search.TextChanged += (_, arguments) =>
        {
            if (arguments.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                timer.Stop();
                timer.Start();
            }
        };
        search.QuerySubmitted += (_, arguments) => { timer.Stop(); pageIndex = 0; _refreshDictionary(); };
        // Stopping the timer on unload keeps a pending tick from refreshing a page that has gone.
        root.Unloaded += (_, _) => timer.Stop();

        // After the first fill, at most one notice is shown. A blocked store comes first, then
        // unsaved review proposals, then the last unreadable-file problem.
        _refreshDictionary();
        if (BlockedReason() is string problem)
        {
            Notice(problem, InfoBarSeverity.Error);
        }
        else if (_reviewMode && Session.Review.UnsavedReason is not null)
        {
            Notice(UiText.Get(UiKey.UnsavedProposals), InfoBarSeverity.Warning);
        }
        else if (UnreadableFileBackup.LastProblem is string preservation)
        {
            Notice(UiKey.NothingWasOverwritten, InfoBarSeverity.Warning, preservation);
        }
        return root;
    }

    /// <summary>
    /// Puts the element in the grid and assigns it to the given row.
    /// </summary>
    private static void Add(Grid grid, FrameworkElement element, int row)
    {
        grid.Children.Add(element);
        Grid.SetRow(element, row);
    }

    /// <summary>
    /// Splits the text on spaces, tabs, line breaks, commas and semicolons, dropping empty pieces
    /// and trimming each. Option 0 leaves the language to detection. After adding, the same terms
    /// are removed from the review queue under the chosen language. When detecting, a term counts
    /// as Persian if it has a character in U+0600–U+06FF and as English if it has an ASCII letter.
    /// For example, "salam, سلام" removes "salam" from the English queue and "سلام" from the
    /// Persian one.
    /// </summary>
    internal async Task AddWordsAsync()
    {
        TextBox words = Ui.Input(UiText.Get(UiKey.Words), "");
        words.AcceptsReturn = true;
        words.Height = 144;
        words.TextWrapping = TextWrapping.Wrap;
        words.VerticalContentAlignment = VerticalAlignment.Top;
        ComboBox lang = Ui.Choice(UiText.Get(UiKey.WordLanguage), [UiText.Get(UiKey.DetectFromLetters), UiText.Get(UiKey.LanguagePersian), UiText.Get(UiKey.LanguageEnglish)], 0, _ => { });
        if (await Dialog(UiText.Get(UiKey.AddToPersonalDictionary), Ui.Stack(words, lang), UiText.Get(UiKey.AddWords)) is not ContentDialogResult.Primary)
        {
            return;
        }

        var terms = words.Text.Split([' ', '\t', '\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        EntryLanguage? chosen = lang.SelectedIndex == 0 ? null : (EntryLanguage)(lang.SelectedIndex - 1);
        DictionaryAddResult result = Session.Dictionary.AddTermsDetailed(terms, chosen);
        foreach (EntryLanguage language in new[] { EntryLanguage.Persian, EntryLanguage.English })
        {
            if (chosen is null || chosen == language)
            {
                Session.Review.RemoveWords(terms.Where(term => chosen is not null || (language == EntryLanguage.Persian
                    ? term.Any(character => character is >= '\u0600' and <= '\u06ff')
                    : term.Any(character => ((character is >= 'a' and <= 'z') || (character is >= 'A' and <= 'Z'))))), language);
            }
        }

        // The notice warns when any term was rejected and reports success otherwise.
        Notice(result.Summary(), result.RejectedCount > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task to fit the `Func&lt;Task&gt;` that `Command`
    /// takes. The notice warns when the queue was not updated or any word was rejected, and shows
    /// success otherwise.
    /// </summary>
    private Task AcceptReviewAsync(IEnumerable<Guid> ids)
    {
        ReviewAcceptanceResult result = ReviewAcceptance.Accept(Session.Dictionary, Session.Review, ids);
        Notice(result.Summary(), result.QueueUpdated
            ? result.Rejected > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success
            : InfoBarSeverity.Warning);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The language box index equals `(int)entry.Language`, and the neutral third option is added
    /// only for entries already marked `Both`. The category box uses the `CategoryNames` order the
    /// same way. The `with` copy keeps every other field of the entry, and an unset checkbox state
    /// counts as false.
    /// </summary>
    internal async Task EditWordAsync(DictionaryEntry entry)
    {
        TextBox word = Ui.Input(UiText.Get(UiKey.Word), entry.Term);
        var languageNames = new List<string>
        {
            UiText.Get(UiKey.LanguagePersian),
            UiText.Get(UiKey.LanguageEnglish),
        };
        if (entry.Language == EntryLanguage.Both)
        {
            languageNames.Add(UiText.Get(UiKey.NeutralOlderEntry));
        }

        ComboBox lang = Ui.Choice(UiText.Get(UiKey.WordLanguage), languageNames, (int)entry.Language, _ => { });
        ComboBox category = Ui.Choice(UiText.Get(UiKey.Category), CategoryNames.Select(name => UiText.Get(name)), (int)entry.Category, _ => { });
        CheckBox protect = Ui.Localize(new CheckBox { Content = UiText.Get(UiKey.ProtectFromAutomaticConversion), IsChecked = entry.PreventConversion }, false);
        CheckBox enabled = Ui.Localize(new CheckBox { Content = UiText.Get(UiKey.EntryEnabled), IsChecked = entry.Enabled }, false);
        if (await Dialog(UiText.Get(UiKey.EditPersonalWord), Ui.Stack(word, Ui.Pair(lang, category), protect, enabled), UiText.Get(UiKey.Save)) is not ContentDialogResult.Primary)
        {
            return;
        }

        // Update returns false when the edited word is empty, not a single word, or already in
        // that language's dictionary, and the user is told so.
        var updated = Session.Dictionary.Update(entry with
        {
            Term = word.Text.Trim(),
            Language = (EntryLanguage)lang.SelectedIndex,
            Category = (DictionaryCategory)category.SelectedIndex,
            PreventConversion = protect.IsChecked.GetValueOrDefault(),
            Enabled = enabled.IsChecked.GetValueOrDefault()
        });
        Notice(UiText.Get(updated ? UiKey.WordSaved : UiKey.WordNotSaved), updated ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    /// <summary>
    /// Only asks the question and returns the dialog result, leaving the removal to the caller. The
    /// count is formatted into the message body.
    /// </summary>
    internal Task<ContentDialogResult> ConfirmRemovalAsync(bool review, int count) => Confirm(
        UiText.Get(review ? UiKey.RejectProposedWordsQuestion : UiKey.DeletePersonalWordsQuestion),
        UiText.Format(review ? UiKey.RejectProposedWordsBody : UiKey.DeletePersonalWordsBody, UiText.Count(count)),
        UiText.Get(review ? UiKey.Reject : UiKey.Remove));

    /// <summary>
    /// Confirms accepting the whole queue, with the count shown in the body, and returns the dialog
    /// result to the caller.
    /// </summary>
    internal Task<ContentDialogResult> ConfirmAcceptAllAsync(int count) => Confirm(
        UiText.Get(UiKey.AcceptAllQuestion), UiText.Format(UiKey.AcceptAllBody, UiText.Count(count)), UiText.Get(UiKey.AcceptAll));

    /// <summary>
    /// Asks before rejecting the whole queue or deleting every personal word, and returns the
    /// result without acting on it.
    /// </summary>
    internal Task<ContentDialogResult> ConfirmAllAsync(bool review) => Confirm(
        UiText.Get(review ? UiKey.RejectAllQuestion : UiKey.DeleteAllPersonalWordsQuestion),
        UiText.Get(review ? UiKey.RejectAllBody : UiKey.DeleteAllBody),
        UiText.Get(review ? UiKey.RejectAll : UiKey.DeleteAll));
}
