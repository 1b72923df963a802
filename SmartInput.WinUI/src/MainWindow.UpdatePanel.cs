/*
 * Builds the main window's update card and its help page. Update status changes are queued onto
 * the window's dispatcher, and RefreshUpdatePanel redraws the card from
 * Session.UpdateInstall.Status. While a download keeps running, it only moves the saved progress
 * bar and text instead of rebuilding. UpdateCard picks the card's content from the run state, and
 * each update button decides what to do from the status action at the moment it is clicked. The
 * help page is built from HelpContent as topic sections, a wrapping table of contents that scrolls
 * to them, the user's shortcuts and a glossary table, laid out right-to-left for Persian. Choosing
 * the other language replaces the page with a freshly built one, and HelpSections and
 * HelpLanguageShown always describe the latest build.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    /// <summary>The panel that holds the update card.</summary>
    internal StackPanel UpdatePanelElement => _updatePanel;

    /// <summary>
    /// Each call makes a new panel and resets _updatePanelState to null, so the first refresh
    /// cannot take the in-place download path and always builds the full card.
    /// </summary>
    private StackPanel UpdatePanel()
    {
        _updatePanel = new StackPanel { Spacing = 8 };
        _updatePanelState = null;
        RefreshUpdatePanel();
        return _updatePanel;
    }

    /// <summary>
    /// The status argument is ignored because RefreshUpdatePanel reads the current status itself;
    /// queueing on DispatcherQueue means the controls are only touched from the window's thread.
    /// </summary>
    private void UpdateStatusChanged(global::SmartInput.Core.Updates.UpdateRunStatus status) =>
        DispatcherQueue.TryEnqueue(RefreshUpdatePanel);

    /// <summary>Download progress moves the one created control, so a full card layout never pulls the scroll back up.</summary>
    private void RefreshUpdatePanel()
    {
        // Status events can arrive before UpdatePanel has created the panel; in that case there is
        // nothing to draw.
        if (_updatePanel is null) return;

        var status = Session.UpdateInstall.Status;
        // The in-place path needs the last full build to have been for Downloading too, and both
        // saved controls to exist; moving into Downloading from any other state falls through to
        // the full rebuild, which creates them.
        if (status.State == global::SmartInput.Core.Updates.UpdateRunState.Downloading
            && status.Target is { } downloading
            && _updatePanelState == global::SmartInput.Core.Updates.UpdateRunState.Downloading
            && _downloadBar is not null && _downloadText is not null)
        {
            // Only the bar value and the text change, so the card's layout and the page scroll
            // stay where they are.
            _downloadBar.Value = Percent(status.BytesReceived, downloading.Size);
            Ui.SetRich(_downloadText, UiKey.UpdateDownloadingText, downloading.Version,
                global::SmartInput.Core.Updates.UpdateDownloadRules.Megabytes(status.BytesReceived),
                global::SmartInput.Core.Updates.UpdateDownloadRules.Megabytes(downloading.Size));
            return;
        }

        // On a full rebuild the saved controls are dropped first; UpdateCard assigns them again
        // only in the Downloading case, so a stale bar from an earlier card is never updated.
        _updatePanel.Children.Clear();
        _downloadBar = null;
        _downloadText = null;
        _updatePanelState = status.State;
        foreach (var element in UpdateCard(status)) _updatePanel.Children.Add(element);
        // An empty card collapses the panel, for example when there is no install target and no
        // pending check result.
        _updatePanel.Visibility = _updatePanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private List<UIElement> UpdateCard(global::SmartInput.Core.Updates.UpdateRunStatus status)
    {
        var children = new List<UIElement>();
        // Without an install target, the card can only mention an update found by a check, with a
        // link to its release page; otherwise it stays empty.
        if (status.Target is not { } target)
        {
            if (Session.UpdateChecks.Pending is { } pending)
            {
                children.Add(Ui.Rich(UiKey.PendingUpdateText, false, pending.Version));
                children.Add(Ui.Link(UiText.Get(UiKey.ViewReleaseAndInstallers), pending.ReleasePageUri.AbsoluteUri));
            }
            return children;
        }

        // The same release link is reused by the Available and Failed cards; the other states
        // leave it unused.
        var releasePage = Ui.Link(UiText.Get(UiKey.ViewRelease), target.ReleasePageUri.AbsoluteUri);

        switch (status.State)
        {
            case global::SmartInput.Core.Updates.UpdateRunState.Available:
                children.Add(Ui.Rich(UiKey.UpdateAvailableCardText, false, target.Version,
                    global::SmartInput.Core.Updates.UpdateDownloadRules.Megabytes(target.Size)));
                children.Add(Ui.Actions(UpdateButton(UiKey.UpdateNow), releasePage));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.Downloading:
                // The text and bar are kept in fields so later progress events can update them
                // without rebuilding the card.
                _downloadText = Ui.Rich(UiKey.UpdateDownloadingText, false, target.Version,
                    global::SmartInput.Core.Updates.UpdateDownloadRules.Megabytes(status.BytesReceived),
                    global::SmartInput.Core.Updates.UpdateDownloadRules.Megabytes(target.Size));
                _downloadBar = Ui.Progress(UiText.Get(UiKey.UpdateDownloadProgressName), Percent(status.BytesReceived, target.Size));
                children.Add(_downloadText);
                children.Add(_downloadBar);
                children.Add(Ui.Actions(Ui.Button(UiText.Get(UiKey.CancelDownload),
                    () => { Session.UpdateInstall.CancelDownload(); return Task.CompletedTask; })));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.Verifying:
                children.Add(Ui.Text(UiKey.UpdateVerifyingText));
                children.Add(Ui.Progress(UiText.Get(UiKey.UpdateVerifyingText), percent: null));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.Ready:
                children.Add(Ui.Rich(UiKey.UpdateReadyText, false, target.Version));
                children.Add(Ui.Actions(UpdateButton(UiKey.InstallAndRestart)));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.Installing:
                children.Add(Ui.Rich(UiKey.UpdateInstallingText, false, target.Version));
                children.Add(Ui.Progress(UiText.Format(UiKey.UpdateInstallingText, target.Version), percent: null));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.PermissionRefused:
                children.Add(Ui.Text(UiKey.UpdatePermissionRefusedText));
                children.Add(Ui.Actions(UpdateButton(UiKey.TryAgain)));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.Cancelled:
                children.Add(Ui.Text(UiKey.UpdateCancelledText));
                children.Add(Ui.Actions(UpdateButton(UiKey.InstallAndRestart)));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.RestartWindows:
                children.Add(Ui.Rich(UiKey.UpdateRestartWindowsText, false, target.Version));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.RestartFennovo:
                children.Add(Ui.Rich(UiKey.UpdateRestartFennovoText, false, target.Version));
                children.Add(Ui.Actions(UpdateButton(UiKey.RestartFennovo)));
                break;
            case global::SmartInput.Core.Updates.UpdateRunState.Failed:
                children.Add(UpdateFailureText(status, target));
                var actions = new List<UIElement>();
                // Try again appears only when the status offers an action; UpdateButton then runs
                // whichever action is current when it is clicked.
                if (status.Action != global::SmartInput.Core.Updates.UpdateRunAction.None) actions.Add(UpdateButton(UiKey.TryAgain));
                // The setup log button is offered only when a log path is set and the file exists
                // at the time the card is built.
                if (status.LogPath is { } log && File.Exists(log))
                    actions.Add(Ui.Button(UiText.Get(UiKey.OpenSetupLog), () => { OpenWithShell(log); return Task.CompletedTask; }, icon: Symbol.Document));
                // For a security block, the folder button opens the log path's directory; a null
                // log path, or one with no directory part, yields no folder and therefore no
                // button.
                if (status.Failure == global::SmartInput.Core.Updates.UpdateRunFailure.BlockedBySecurity
                    && Path.GetDirectoryName(status.LogPath) is { Length: > 0 } folder)
                    actions.Add(Ui.Button(UiText.Get(UiKey.OpenUpdateFolder),
                        () => { OpenWithShell(folder); return Task.CompletedTask; }, icon: Symbol.OpenLocal));
                actions.Add(releasePage);
                children.Add(Ui.Actions(actions.ToArray()));
                break;
        }
        return children;
    }

    /// <summary>
    /// The action is read when the button is clicked, not when it is built, so a stale card still
    /// follows the live status; Action None does nothing. The download and install tasks are
    /// started but not awaited, and the handler returns at once.
    /// </summary>
    private Button UpdateButton(UiKey label) => Ui.Button(UiText.Get(label), () =>
    {
        switch (Session.UpdateInstall.Status.Action)
        {
            case global::SmartInput.Core.Updates.UpdateRunAction.Download: Session.UpdateInstall.DownloadAsync(); break;
            case global::SmartInput.Core.Updates.UpdateRunAction.Install: Session.UpdateInstall.InstallAsync(); break;
            case global::SmartInput.Core.Updates.UpdateRunAction.RestartFennovo: RestartApp(); break;
        }
        return Task.CompletedTask;
    }, true);

    /// <summary>
    /// NotEnoughSpace shows the free space still required, worked out from the target size and the
    /// bytes already received; SetupFailed shows the exit code, or 0 when none was recorded; any
    /// other failure falls back to the download-failed text.
    /// </summary>
    private static TextBlock UpdateFailureText(global::SmartInput.Core.Updates.UpdateRunStatus status, global::SmartInput.Core.Updates.UpdateTarget target) => status.Failure switch
    {
        global::SmartInput.Core.Updates.UpdateRunFailure.FileRejected => Ui.Text(UiKey.UpdateFileRejectedText),
        global::SmartInput.Core.Updates.UpdateRunFailure.NotEnoughSpace => Ui.Rich(UiKey.UpdateNotEnoughSpaceText, false,
            global::SmartInput.Core.Updates.UpdateDownloadRules.Megabytes(
                global::SmartInput.Core.Updates.UpdateDownloadRules.RequiredFreeSpace(target.Size, status.BytesReceived))),
        global::SmartInput.Core.Updates.UpdateRunFailure.BlockedBySecurity => Ui.Text(UiKey.UpdateBlockedBySecurityText),
        global::SmartInput.Core.Updates.UpdateRunFailure.NewerInstalled => Ui.Text(UiKey.UpdateNewerInstalledText),
        global::SmartInput.Core.Updates.UpdateRunFailure.SetupFailed => Ui.Rich(UiKey.UpdateFailedText, false, status.ExitCode ?? 0),
        global::SmartInput.Core.Updates.UpdateRunFailure.LaunchFailed => Ui.Text(UiKey.UpdateLaunchFailedText),
        _ => Ui.Text(UiKey.UpdateDownloadFailedText),
    };

    /// <summary>
    /// For example, 5,242,880 bytes of 20,971,520 gives 25. A size of zero or less gives 0 instead
    /// of dividing by zero, and the clamp keeps a byte count above the size at 100.
    /// </summary>
    private static double Percent(long bytes, long size) =>
        size > 0 ? Math.Clamp(bytes * 100.0 / size, 0, 100) : 0;

    /// <summary>
    /// Shell execution lets Windows open a file or folder with whatever handler is associated with
    /// it.
    /// </summary>
    private static void OpenWithShell(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>The automatic check names the page it found; "View release" opens that exact page. Install stays off until the user agrees a download is wanted.</summary>
    internal Task<ContentDialogResult> ShowUpdateAvailableAsync(string message, Uri releasePage, bool offerInstall = false) => Dialog(
        UiText.Get(UiKey.UpdateAvailable),
        Ui.Stack(Ui.Text(message), Ui.Link(UiText.Get(UiKey.ViewReleaseAndInstallers), releasePage.AbsoluteUri)),
        offerInstall ? UiText.Get(UiKey.DownloadAndInstall) : null, UiText.Get(UiKey.Close));

    /// <summary>The help page and its table of contents; switching the language builds the page anew.</summary>
    private UIElement HelpPage(bool persian, HelpTopic? scrollTo = null)
    {
        // The bool picks the language of the help content, independent of the app's own UI
        // language.
        var uiLanguage = persian ? UiLanguage.Persian : UiLanguage.English;
        var languages = HelpLanguageSwitch(persian);
        // Items[1] is the Persian item, as ordered in HelpLanguageSwitch. The rebuilt page passes
        // no scrollTo, so it opens at the top. The handler is attached after the initial selection
        // is set, so building the page does not trigger a rebuild.
        languages.SelectionChanged += (_, _) => _page.Content = HelpPage(languages.SelectedItem == languages.Items[1]);

        // Sections are keyed by topic so the contents links and scrollTo can find their targets; a
        // repeated topic would keep only its last section in the map.
        var sections = new Dictionary<HelpTopic, FrameworkElement>();
        var contents = Ui.Stack();
        foreach (var entry in HelpContent.All)
        {
            var section = HelpTopicSection(entry.Topic, entry.In(uiLanguage), persian);
            sections[entry.Topic] = section;
            contents.Children.Add(section);
        }
        // These describe only the page just built; each rebuild replaces them.
        HelpSections = sections;
        HelpLanguageShown = uiLanguage;

        // The fixed item width lines up the contents links in even columns that wrap with the
        // window width.
        var links = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 240 };
        foreach (var entry in HelpContent.All)
        {
            var target = sections[entry.Topic];
            var title = entry.In(uiLanguage).Title;
            var link = Ui.Named(new HyperlinkButton { Content = HelpProse(title, persian) }, HelpContent.Plain(title));
            link.Padding = new Thickness(0, 4, 8, 4);
            ApplyHelpLanguage(link, persian);
            // A ratio of 0 brings the top of the section to the top of the visible area.
            link.Click += (_, _) => target.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0 });
            links.Children.Add(link);
        }

        var intro = Ui.Text(UiText.Get(UiKey.HelpIntro, uiLanguage), secondary: true);
        intro.TextWrapping = TextWrapping.Wrap;
        ApplyHelpLanguage(intro, persian);

        var body = Ui.Stack(
            intro,
            HelpHeading(UiText.Get(UiKey.HelpContents, uiLanguage), persian, links),
            ShortcutSummary(persian),
            contents,
            HelpHeading(UiText.Get(UiKey.HelpSupport, uiLanguage), persian,
                HelpParagraph(UiText.FormatIn(UiKey.HelpSupportText, uiLanguage, App.VersionAndBuild), persian),
                Ui.Link(SupportSite, SupportUrl, value: true)));
        // Only the body is flipped; the language switch sits outside it in the page.
        body.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var page = Ui.Page(languages, body);
        // The scroll waits for Loaded because the section has to be laid out before it can be
        // brought into view; it runs without animation so the page opens already at the topic, and
        // an unknown topic is ignored.
        if (scrollTo is { } first && sections.TryGetValue(first, out var destination))
        {
            page.Loaded += (_, _) => destination.StartBringIntoView(
                new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false });
        }
        return page;
    }

    internal UiLanguage HelpLanguageShown { get; private set; } = UiLanguage.English;

    /// <summary>The help page's own language switch - each standard item keeps its real language-name automation name.</summary>
    private static SelectorBar HelpLanguageSwitch(bool persian)
    {
        var switcher = Ui.Named(new SelectorBar(), UiText.Get(UiKey.HelpLanguage));
        var english = new SelectorBarItem { Text = "English" };
        var farsi = new SelectorBarItem { Text = "فارسی" };
        // Ui.Persian reflects the app's language, not the help page's; when the app is in Persian,
        // each item is marked with its own language so it is shown and read in that language.
        if (Ui.Persian)
        {
            Ui.Localize(english, UiLanguage.English, strong: false);
            Ui.Localize(farsi, UiLanguage.Persian, strong: false);
        }
        switcher.Items.Add(english);
        switcher.Items.Add(farsi);
        // Index 0 is English and 1 is Persian, which is what the check in HelpPage relies on.
        switcher.SelectedItem = switcher.Items[persian ? 1 : 0];
        return switcher;
    }

    /// <summary>The user's own shortcuts, each beside the command it runs, in the help page's language.</summary>
    private UIElement ShortcutSummary(bool persian)
    {
        var uiLanguage = persian ? UiLanguage.Persian : UiLanguage.English;
        // Rows are made only for ActiveCommands, each looked up by command in the table of key
        // text built from the saved hotkeys.
        var commands = ShortcutHost.Values(Session.Settings.Hotkeys);
        var rows = Ui.Stack();
        rows.Spacing = 8;
        foreach (var command in ShortcutHost.ActiveCommands)
        {
            var label = HelpParagraph(UiText.Get(ShortcutHost.Commands[command], uiLanguage), persian);
            var keys = Ui.Value(commands[command]);
            // The key text sits at the reading-start edge: right for Persian, left for English.
            keys.HorizontalAlignment = persian ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            keys.FontFamily = new FontFamily("Consolas");
            rows.Children.Add(Ui.Pair(label, keys));
        }

        return HelpHeading(UiText.Get(UiKey.HelpYourShortcuts, uiLanguage), persian,
            HelpParagraph(UiText.Get(UiKey.HelpShortcutsNote, uiLanguage), persian, secondary: true), rows);
    }

    private static StackPanel HelpTopicSection(HelpTopic topic, HelpText text, bool persian)
    {
        // The body always comes first, then the bullet list when there are bullets; only the
        // Glossary topic gets the term table.
        var paragraphs = new List<UIElement> { HelpProse(text.Body, persian) };
        if (text.Bullets.Count > 0) paragraphs.Add(HelpPoints(text, persian));
        if (topic == HelpTopic.Glossary) paragraphs.Add(GlossaryRows(persian));

        var section = HelpHeading(text.Title, persian, paragraphs.ToArray());
        // This relies on HelpHeading putting the title TextBlock first; that title's text is set
        // again through SetHelpText, and its automation name is set to the plain form of the
        // title.
        var title = (TextBlock)section.Children[0];
        SetHelpText(title, text.Title, persian);
        title.Tag = "help-prose";
        AutomationProperties.SetName(title, HelpContent.Plain(text.Title));
        return section;
    }

    /// <summary>The glossary as a table - one row per term, English and فارسی side by side in each language copy.</summary>
    private static Grid GlossaryRows(bool persian)
    {
        // The first column is in the help page's language and the second in the other one, so each
        // language copy of the glossary leads with its own words.
        var first = persian ? UiLanguage.Persian : UiLanguage.English;
        var second = persian ? UiLanguage.English : UiLanguage.Persian;
        var table = new Grid { ColumnSpacing = 20, RowSpacing = 8 };
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var firstHeader = HelpParagraph(persian ? "فارسی" : "English", persian);
        var secondHeader = HelpParagraph(string.Empty, true);
        Ui.AddValue(secondHeader, persian ? "English" : "فارسی", persian: true);
        // The second header always carries Persian settings, so it always gets the Persian font;
        // the first gets it only on the Persian page.
        if (persian) firstHeader.FontFamily = Ui.PersianStrongFont;
        secondHeader.FontFamily = Ui.PersianStrongFont;
        foreach (var header in new[] { firstHeader, secondHeader })
        {
            header.FontWeight = FontWeights.SemiBold;
            // The headers are marked as level-three headings so screen readers can move through
            // the table by heading.
            AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level3);
        }
        Grid.SetColumn(secondHeader, 1);
        table.Children.Add(firstHeader);
        table.Children.Add(secondHeader);

        for (var index = 0; index < HelpContent.GlossaryKeys.Count; index++)
        {
            var term = HelpContent.GlossaryKeys[index];
            // Term rows start at 1 because row 0 holds the headers; each term adds its own
            // auto-height row.
            var row = index + 1;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var firstTerm = HelpParagraph(UiText.Get(term, first), persian);
            // The second cell carries the opposite language's words but is read in the same direction as the first.
            var secondTerm = HelpParagraph(string.Empty, true);
            Ui.AddValue(secondTerm, UiText.Get(term, second), persian: true);
            Grid.SetRow(firstTerm, row);
            Grid.SetRow(secondTerm, row);
            Grid.SetColumn(secondTerm, 1);
            table.Children.Add(firstTerm);
            table.Children.Add(secondTerm);
        }
        return table;
    }
}
