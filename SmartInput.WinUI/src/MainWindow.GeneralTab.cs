/*
 * Builds the settings area of the main window: a selector bar of category tabs whose selection
 * swaps the page shown in a content control, and the General tab with language, enable, startup,
 * update and diagnostics sections. Controls write their changes through Session.Save, using record
 * copies of the General settings. Update results flow from CheckUpdatesAsync, ShowUpdateNotice and
 * ShowUpdateOutcome into the shared notice bar and the update panel. Tab changes go through the
 * selector's selection, so the bar and the shown page stay in step.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Settings;
using SmartInput.Core.Updates;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using Windows.Graphics;
using UiText = SmartInput.WinUI.Text.UiText;
using UiKey = SmartInput.WinUI.Text.UiKey;
using TextCatalog = SmartInput.Core.Text.Localization.TextCatalog;
using SmartInput.Core.Text.Localization;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Two rows: the selector bar takes its natural height in row 0, and the content control fills
    /// row 1.
    /// </summary>
    private Grid SettingsPage()
    {
        var page = new Grid { RowSpacing = 24 };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());

        _settingsSelector = Ui.Named(new SelectorBar(), UiText.Get(UiKey.SettingsCategories));
        foreach (var key in SettingsTabNames)
        {
            _settingsSelector.Items.Add(Ui.Localize(new SelectorBarItem { Text = UiText.Get(key) }, false));
        }
        _settingsContent = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // IndexOf gives -1 when nothing is selected, and that case is skipped.
        _settingsSelector.SelectionChanged += (_, _) =>
        {
            var index = _settingsSelector.Items.IndexOf(_settingsSelector.SelectedItem);
            if (index >= 0) { ShowSettings(index); }
        };
        page.Children.Add(_settingsSelector);
        page.Children.Add(_settingsContent);
        Grid.SetRow(_settingsContent, 1);
        // Setting SelectedItem raises SelectionChanged, which calls ShowSettings and builds the
        // first page. _settingsTab must index an existing item, or the Items indexer throws.
        _settingsSelector.SelectedItem = _settingsSelector.Items[_settingsTab];
        return page;
    }

    /// <summary>
    /// The index is stored first, so a call made before SettingsPage has run still decides which
    /// tab SettingsPage later opens.
    /// </summary>
    internal void ShowSettings(int index)
    {
        _settingsTab = index;
        if (_settingsSelector == null || _settingsContent == null) { return; }
        // On a direct call for another tab, only the selection changes. The SelectionChanged
        // handler then calls back with the same index, the items match, and the page is built
        // once.
        if (_settingsSelector.SelectedItem != _settingsSelector.Items[index])
        {
            _settingsSelector.SelectedItem = _settingsSelector.Items[index];
            return;
        }
        // The shared notice bar closes on every tab switch, so a message does not linger over an
        // unrelated page.
        _notice.IsOpen = false;
        // Each switch builds a fresh page from the current settings. Index 0 and any index not
        // listed fall back to the General page.
        _settingsContent.Content = index switch
        {
            1 => TypingPage(),
            2 => TranslationPage(),
            3 => FontsPage(),
            4 => ShortcutsPage(),
            _ => GeneralPage(),
        };
    }

    private UIElement GeneralPage()
    {
        // This snapshot supplies the initial values of the controls and the prefill of the feed
        // dialog. It is read once, when the page is built.
        var general = Session.Settings.General;
        var startupStatus = Ui.Text(Session.StartupStatus().Message);
        // After SetStartup, the status is read again, so the text below the toggle shows the state
        // that resulted, not the requested value.
        var startup = Ui.Toggle(UiText.Get(UiKey.RunWhenWindowsStarts),Session.StartupStatus().IsEnabled,value=>{
            Session.SetStartup(value);
            startupStatus.Text=Session.StartupStatus().Message;
        });
        // Shows the feed URI the update service is using, not the raw stored setting.
        var feed = Ui.Value(Session.Updates.FeedUri.AbsoluteUri);
        feed.IsTextSelectionEnabled=true;
        var edit=Ui.Icon(UiText.Get(UiKey.EditUpdateUrl),Symbol.Edit,async()=>{
            // The input is prefilled with the stored URL, or left empty when none is stored.
            try{var input=Ui.Input(UiText.Get(UiKey.UpdateManifestUrl),general.UpdateFeedUrl??"");
                if(await Dialog(UiText.Get(UiKey.UpdateSource),input)!=ContentDialogResult.Primary)return;
                var value=input.Text;
                // The setting is saved before ConfigureFeed runs. If ConfigureFeed throws, the new
                // text is already saved, the label keeps the previous URI, and the catch shows the
                // exception message.
                Session.Save(s=>s with{General=s.General with{UpdateFeedUrl=value}});var next=Session.Updates.ConfigureFeed(value);feed.Text=next.AbsoluteUri;Notice(UiText.Get(UiKey.UpdateSourceSaved),InfoBarSeverity.Success);}
            catch(Exception ex){Notice(ex.Message,InfoBarSeverity.Error);}
        },40);
        // For the release channel, any stored value other than false selects index 1. For example,
        // null opens on stable-and-preview. Choosing index 0 saves false, and choosing index 1
        // saves true.
        return Ui.Page([
            LanguageSection(),
            Ui.Section(UiText.Get(UiKey.TypingAssistant),HelpButton(HelpTopic.GettingStarted),Ui.Toggle(UiText.Get(UiKey.EnableCocoTyping),general.Enabled,value=>Session.Save(s=>s with{General=s.General with{Enabled=value}}))),
            Ui.Section(UiText.Get(UiKey.Startup),HelpButton(HelpTopic.StartupAndUpdates),startup,startupStatus),
            Ui.Section(UiText.Get(UiKey.Updates),HelpButton(HelpTopic.StartupAndUpdates),
                Ui.Pair(Ui.Toggle(UiText.Get(UiKey.CheckForUpdatesAtStartup), general.CheckForUpdatesAutomatically,value=>Session.Save(s=>s with{General=s.General with{CheckForUpdatesAutomatically=value}})),
                    Ui.Choice(UiText.Get(UiKey.ReleaseChannel),[UiText.Get(UiKey.StableReleases),UiText.Get(UiKey.StableAndPreviewReleases)],general.IncludePreviewUpdates!=false ? 1 : 0,index=>Session.Save(s=>s with{General=s.General with{IncludePreviewUpdates=index==1}}))),
                Ui.Pair(Ui.Stack(Ui.Text(UiKey.UpdateSource, false),feed),edit),
                Ui.Actions(Ui.Button(UiText.Get(UiKey.CheckForUpdates),CheckUpdatesAsync,false,Symbol.Sync),
                    Ui.Fact(UiKey.InstalledVersion, App.VersionAndBuild)),UpdatePanel()),
    DiagnosticsSection(general)]);
    }

    /// <summary>
    /// Refers to the combo box from the most recent LanguageSection call. It is replaced each time
    /// the General page is rebuilt.
    /// </summary>
    internal ComboBox LanguageChoice { get; private set; } = null!;

    private UIElement LanguageSection()
    {
        // Resolve turns the stored setting into a concrete language. Only Persian selects item 1,
        // and every other result selects English at 0.
        var current=TextCatalog.Resolve(Session.Settings.General.UiLanguage);
        var choice=Ui.Choice(UiText.Get(UiKey.InterfaceLanguage),[
            Ui.LanguageItem("English",UiLanguage.English),
            Ui.LanguageItem("فارسی",UiLanguage.Persian),
        ],current==UiLanguage.Persian ? 1 : 0,index=>{
            var language=index==1 ? UiLanguage.Persian : UiLanguage.English;
            // Picking the language already in effect does nothing, so neither a save nor
            // ApplyLanguage runs again.
            if(language==TextCatalog.Resolve(Session.Settings.General.UiLanguage))return;
            Session.Save(s=>s with{General=s.General with{UiLanguage=language}});
            // ApplyLanguage is queued on the dispatcher instead of running inside the selection
            // callback.
            DispatcherQueue.TryEnqueue(()=>ApplyLanguage(language));
        });
        ToolTipService.SetToolTip(choice,Ui.Tip(UiText.Get(UiKey.InterfaceLanguageTip)));
        LanguageChoice=choice;
        return Ui.Section(UiText.Get(UiKey.LanguageCardTitle), HelpButton(HelpTopic.InterfaceLanguage),
            choice,Ui.Text(UiKey.InterfaceLanguageNote));
    }

    private UIElement DiagnosticsSection(GeneralSettings general)
    {
        var status = Ui.Text(string.Empty);
        status.IsTextSelectionEnabled = true;
        // The status text is filled before the toggle exists. The toggle refreshes it again after
        // each SetDebug.
        ShowDebugStatus(status);
        var debug = Ui.Toggle(UiText.Get(UiKey.DebugMode),Session.DebugEffective,value => { Session.SetDebug(value); ShowDebugStatus(status); });
        var stack = new List<UIElement>
        {
            debug,
            Ui.Text(UiKey.DebugModeExplanation),
            status,
            Ui.Actions(Ui.Button(UiText.Get(UiKey.ReportTypingProblem),async()=>{
                // The report is captured at click time, before any dialog, so it reflects the
                // state when the user asked for it.
                var captured=Session.CaptureProblemReport();
                var expected=Ui.Input(UiText.Get(UiKey.ExpectedTextPrompt),"");
                // With debug off, a warning appears and no dialog opens.
                if(!Session.DebugEffective){Notice(UiText.Get(UiKey.TurnDebugOnFirst),InfoBarSeverity.Warning);return;}
                var answer=await Dialog(UiText.Get(UiKey.ReportTypingProblem),expected,UiText.Get(UiKey.SaveReport));
                // Expected text is passed only when the primary button was chosen, otherwise null.
                // A null result from saving means nothing was written.
                var saved=await Session.SaveProblemReportAsync(captured,answer==ContentDialogResult.Primary ? expected.Text : null);
                if(saved is null)Notice(UiText.Get(UiKey.NothingSavedDebugOff),InfoBarSeverity.Warning);
                else if(answer==ContentDialogResult.Primary)Notice(UiKey.ReportSaved,InfoBarSeverity.Success,saved);
                else Notice(UiKey.ReportSavedWithoutExpected,InfoBarSeverity.Informational,saved);
            },false,Symbol.Flag),
                Ui.Button(UiText.Get(UiKey.OpenLogFolder),() => {
                    // Uses the active debug log path, or else the default path. The folder is
                    // created first so Explorer opens an existing directory, and the quotes keep
                    // paths with spaces intact.
                    var directory = Path.GetDirectoryName(TypingSession.DebugLogPath ?? SmartInput.Core.Diagnostics.DiagnosticLog.DefaultPath)!;
                    Directory.CreateDirectory(directory);
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true });
                    return Task.CompletedTask;
                },false,Symbol.OpenLocal),
                Ui.Button(UiText.Get(UiKey.ClearLog),() => { SmartInput.Core.Diagnostics.DiagnosticLog.Clear(); Notice(UiText.Get(UiKey.LogCleared), InfoBarSeverity.Success); return Task.CompletedTask;},false,Symbol.Delete)),
        };
        // The crash status lines follow the action buttons and come before the crash-folder note.
        stack.AddRange(CrashStatus());
        stack.Add(Ui.Text(UiKey.CrashFolderNote));
        stack.Add(Ui.Actions(Ui.Button(UiText.Get(UiKey.OpenCrashFolder),() =>
        {
            Directory.CreateDirectory(Session.CrashDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Session.CrashDirectory}\"") { UseShellExecute = true });
            return Task.CompletedTask;
        },false,Symbol.OpenLocal)));
        return Ui.Section(UiText.Get(UiKey.Diagnostics), HelpButton(HelpTopic.Troubleshooting),[.. stack]);
    }

    /// <summary>
    /// Returns one or two text blocks: the outcome of the last session, when one is known, then the
    /// count of handled faults in this run.
    /// </summary>
    private List<UIElement> CrashStatus()
    {
        var output = new List<UIElement>();
        if (Session.LastSessionOutcome is { } last)
        {
            // Any outcome other than CleanExit or CrashedWithRecord uses the ended-without-record
            // text.
            var key = last.Outcome switch
            {
                SmartInput.Core.Diagnostics.SessionOutcome.CleanExit => UiKey.LastSessionEndedNormally,
                SmartInput.Core.Diagnostics.SessionOutcome.CrashedWithRecord => UiKey.LastSessionCrashed,
                _ => UiKey.LastSessionEndedWithoutRecord,
            };
            // The timestamp is converted to local time and formatted for the current catalog
            // language.
            var label=Ui.Text(string.Empty);Ui.SetRich(label,key,InterfaceFormat.Date(last.At.LocalDateTime,TextCatalog.Language));output.Add(label);
        }
        var since=Ui.Text(string.Empty);Ui.SetRich(since,UiKey.HandledFaultsThisSession,UiText.Count(SmartInput.Core.Diagnostics.FaultRing.Count));output.Add(since);
        return output;
    }
    /// <summary>
    /// Chooses one of three messages. With no log path, debug is off and the default path is shown.
    /// When debug is on for this run only, the message names the environment variable and the path.
    /// Otherwise it shows the persistent log path.
    /// </summary>
    private void ShowDebugStatus(TextBlock status)
    {
        var logPath = TypingSession.DebugLogPath;
        if (logPath is null)
        {
            Ui.SetRich(status,UiKey.DebugStatusOff,SmartInput.Core.Diagnostics.DiagnosticLog.DefaultPath);
        }
        else if (Session.DebugOnForThisRunOnly)
        {
            Ui.SetRich(status,UiKey.DebugStatusOnForThisRun,"SMARTINPUT_LOG_PATH",logPath);
        }
        else
        {
            Ui.SetRich(status,UiKey.DebugStatusOn,logPath);
        }
    }
    internal async Task CheckUpdatesAsync()
    {
        // Verification sessions never check for updates; they only show an informational notice.
        if(Session.IsVerification)
        {
            Notice(UiText.Get(UiKey.UpdatesDisabledInVerification),InfoBarSeverity.Informational);return;
        }
        Notice(UiText.Get(UiKey.CheckingForUpdates),InfoBarSeverity.Informational);
        // IncludePreviewUpdates is passed as stored, including null.
        var result=await Session.UpdateChecks.CheckNowAsync(Session.Settings.General.IncludePreviewUpdates);
        // The panel is refreshed before the result is read, whatever the result turns out to be.
        RefreshUpdatePanel();
        // A null result shows nothing more; any other result goes to the else branch.
        if(result?.Status is UpdateCheckStatus.UpdateAvailable && result.Release is { } release)
        {
            ShowUpdateNotice(release);
            var offer=Session.UpdateInstall.CanInstall(release);
            // The download starts only when the user accepts the dialog and installing is offered.
            // Accepting without an install offer starts nothing.
            if(await ShowUpdateAvailableAsync(result.Message,release.ReleasePageUri,offer)==ContentDialogResult.Primary && offer)
                StartUpdateDownload();
        }
        else if (result is not null)
        {
            // CheckFailed is shown as a warning, and every other non-available status as
            // informational.
            Notice(result.Message,result.Status==UpdateCheckStatus.CheckFailed ? InfoBarSeverity.Warning : InfoBarSeverity.Informational);
        }
    }

    internal void ShowUpdateNotice(UpdateRelease release)
    {
        // The notice is updated through the window's dispatcher queue, so callers on other threads
        // can use this method.
        DispatcherQueue.TryEnqueue(() =>
        {
            var canInstall = Session.UpdateInstall.CanInstall(release);
            _notice.Message = UiText.Format(UiKey.UpdateNoticeText,release.Version);
            _notice.Severity = InfoBarSeverity.Informational;
            // When the release can be installed, the notice shows a release link plus an Update
            // now button. Otherwise the link itself becomes the action button and there is no
            // extra content.
            _notice.Content = canInstall ? Ui.Link(UiText.Get(UiKey.ViewRelease), release.ReleasePageUri.AbsoluteUri) : null;
            _notice.ActionButton = canInstall
                ? Ui.Button(UiText.Get(UiKey.UpdateNow), () => { StartUpdateDownload(); return Task.CompletedTask; }, true)
                : Ui.Link(UiText.Get(UiKey.ViewRelease), release.ReleasePageUri.AbsoluteUri);
            _notice.IsOpen = true;
            RefreshUpdatePanel();
        });
    }

    /// <summary>
    /// Returns the text that was shown, or null when the outcome has no version or nothing needs
    /// reporting.
    /// </summary>
    internal string? ShowUpdateOutcome(UpdateOutcome outcome)
    {
        var version=outcome.Version; if(version is null)return null;
        if(outcome.Kind==UpdateOutcomeKind.Updated)
        {Notice(UiKey.UpdatedToText,InfoBarSeverity.Success,version);return UiText.Format(UiKey.UpdatedToText,version);}
        if(outcome.Kind==UpdateOutcomeKind.UpdatedRestartPending)
        {Notice(UiKey.UpdateRestartWindowsText,InfoBarSeverity.Informational,version);return UiText.Format(UiKey.UpdateRestartWindowsText,version);}
        // Only outcomes marked DidNotFinish go on to the warning.
        if(!outcome.DidNotFinish) return null;
        var log=outcome.Marker?.LogPath;
        // The Open setup log action is offered only when the marker names a log file that exists.
        if(log is not null&&File.Exists(log))
            NoticeWithAction(UiKey.UpdateDidNotFinishText,InfoBarSeverity.Warning,UiText.Get(UiKey.OpenSetupLog),()=>OpenWithShell(log),version);
        else Notice(UiKey.UpdateDidNotFinishText,InfoBarSeverity.Warning,version);
        RefreshUpdatePanel();
        return UiText.Format(UiKey.UpdateDidNotFinishText,version);
    }

    internal void ShowPendingUpdate()
    {
        if(Session.UpdateChecks.Pending is {} release)ShowUpdateNotice(release);
    }

    private void StartUpdateDownload()
    {
        // Switches to the settings view and the General tab, where the update panel lives, then
        // starts the download without waiting for it.
        Navigate("settings");ShowSettings(0);Session.UpdateInstall.DownloadAsync();
    }
}
