/*
 * Hosts the app's single main window, which holds a navigation shell with settings, dictionary,
 * help and about pages, a pause/resume button in the pane footer, a page title and a notice bar.
 * The shell is rebuilt from scratch whenever the UI language changes. Events from the typing
 * session (changes, pause toggles and update status) reach the UI through the window's dispatcher
 * queue. Closing the window only hides it unless an exit was requested or the session is in
 * verification. An end-session handler tied to the native window handle records how the session
 * ended and then exits. Dialogs are serialized so at most one is open, with shortcuts suspended
 * meanwhile.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using SmartInput.Core.Updates;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using Input = Microsoft.UI.Xaml.Input;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using SmartInput.Windows.Environments;
using WinRT.Interop;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// These shell controls are created anew by BuildShell, which both the constructor and
    /// ApplyLanguage call; the null! initializers rely on the constructor's call happening before
    /// any use.
    /// </summary>
    private NavigationView _navigation = null!;
    private ContentControl _page = null!;
    private InfoBar _notice = null!;
    private TextBlock _title = null!;
    private Button _power = null!;
    /// <summary>
    /// Guards Dialog against re-entry; it is true only between the start of a Dialog call and its
    /// finally block.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// Set only by ExitApp so the Closing handler lets the close go through instead of hiding the
    /// window.
    /// </summary>
    private bool _exit;
    private readonly EndSessionHandler _endSession;
    /// <summary>
    /// ShowReview and ShowDictionary set these two flags before opening the dictionary page, and
    /// each call clears the other flag, so the two calls never leave both set.
    /// </summary>
    private bool _reviewMode;
    private bool _builtInMode;
    private Action? _refreshDictionary;
    /// <summary>
    /// Item container style for list views: rows stretch horizontally and are at least 48 pixels
    /// tall.
    /// </summary>
    private const string ContainerStyle = """
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="ListViewItem" BasedOn="{StaticResource DefaultListViewItemStyle}">
  <Setter Property="HorizontalContentAlignment" Value="Stretch"/>
  <Setter Property="MinHeight" Value="48"/>
  <Setter Property="Padding" Value="8,4"/>
</Style>
""";
    /// <summary>
    /// Four-column row for dictionary entries with star widths 3:2:1:2, eight parts in all; if 560
    /// pixels remain after the 20 pixels of padding and the three 16-pixel gaps, they split 210,
    /// 140, 70 and 140.
    /// </summary>
    private const string RowTemplate = """
<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
  <Grid ColumnSpacing="16" Padding="12,4,8,4">
    <Grid.ColumnDefinitions><ColumnDefinition Width="3*"/><ColumnDefinition Width="2*"/><ColumnDefinition Width="*"/><ColumnDefinition Width="2*"/></Grid.ColumnDefinitions>
    <TextBlock Text="{Binding Word}" FontFamily="{Binding Font}" FlowDirection="{Binding Direction}" HorizontalAlignment="Left" VerticalAlignment="Center" TextTrimming="CharacterEllipsis"/>
    <TextBlock Grid.Column="1" Text="{Binding Detail}" VerticalAlignment="Center" TextTrimming="CharacterEllipsis"/>
    <TextBlock Grid.Column="2" Text="{Binding Source}" VerticalAlignment="Center" TextTrimming="CharacterEllipsis" Foreground="{ThemeResource TextFillColorSecondaryBrush}"/>
    <TextBlock Grid.Column="3" Text="{Binding Status}" VerticalAlignment="Center" TextTrimming="CharacterEllipsis" Foreground="{ThemeResource TextFillColorSecondaryBrush}"/>
  </Grid>
</DataTemplate>
""";
    /// <summary>
    /// Remembers the selected settings tab so a pause toggle can rebuild the settings page on the
    /// same tab.
    /// </summary>
    private int _settingsTab;
    private SelectorBar _settingsSelector = null!;
    private ContentControl _settingsContent = null!;
    private StackPanel _updatePanel = null!;
    private UpdateRunState? _updatePanelState;
    private ProgressBar _downloadBar = null!;
    private TextBlock _downloadText = null!;
    private const string SupportUrl = "https://support-site.example/";
    private const string SupportSite = "support-site.example";
    private const string PublisherUrl = "https://publisher-site.example/";
    private const string PublisherSite = "publisher-site.example";
    private const string DeveloperUrl = "https://www.developer-site.example/";
    private const string DeveloperSite = "www.developer-site.example";
    private const string DonationUrl = "https://nowpayments.io/donation/example-maker";
    private const string PersianCommaChord = "Shift+7";
    /// <summary>
    /// Set in the constructor and cleared when the window closes, so it is null once the window is
    /// gone.
    /// </summary>
    internal static MainWindow? Current { get; private set; }
    internal TypingSession Session { get; }
    internal ShortcutHost? Shortcuts { get; set; }
    /// <summary>
    /// Non-null only while Dialog awaits ShowAsync; the finally block resets it.
    /// </summary>
    internal ContentDialog? ActiveDialog { get; private set; }
    internal event Action? Exiting;
    internal event Action<UiLanguage>? LanguageChanged;
    internal Button PowerButton => _power;
    /// <summary>
    /// Built from XAML so the theme resource background resolves; it stays the window content
    /// across rebuilds, and only its children are replaced.
    /// </summary>
    internal Grid Root { get; } = (Grid)XamlReader.Load("""<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Background='{ThemeResource ApplicationPageBackgroundThemeBrush}'/>""");
    /// <summary>
    /// The last tag Navigate handled; BuildShell reselects it after a rebuild, so a language change
    /// keeps the current page.
    /// </summary>
    private string _currentTag = "settings";
    internal IReadOnlyDictionary<Views.HelpTopic, FrameworkElement> HelpSections { get; private set; } = new Dictionary<Views.HelpTopic, FrameworkElement>();
    public MainWindow(TypingSession session)
    {
        Current = this; Session = session;
        Title = "Fennovo";
        // Initial size in pixels, before any content is built.
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(1280, 820));
        var icon = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "fennovo.ico");
        // The icon is set only when the asset file exists, so a missing file leaves the default
        // icon.
        if (System.IO.File.Exists(icon)) AppWindow.SetIcon(icon);
        Content = Root;
        BuildShell();
        Session.Changed += SessionChanged; Session.PauseToggled += PauseToggled; Session.UpdateInstall.StatusChanged += UpdateStatusChanged;
        // Closing is cancelled and the window hidden, leaving the app running, unless ExitApp set
        // _exit or the session is in verification.
        AppWindow.Closing += (_, e) => { if (!_exit && !Session.IsVerification) { e.Cancel = true; AppWindow.Hide(); } };
        // On the real close the session handlers are detached so the session no longer calls into
        // this window, Exiting is raised, and Current is cleared.
        Closed += (_, _) => { Session.Changed -= SessionChanged; Session.PauseToggled -= PauseToggled; Session.UpdateInstall.StatusChanged -= UpdateStatusChanged; Exiting?.Invoke(); Current = null; };
        // The handler needs the native window handle, so it is created after the window exists;
        // its callback records the reason and exits through ExitApp.
        _endSession = new EndSessionHandler(WindowNative.GetWindowHandle(this), endedBy => { Session.NoteSessionEnd(endedBy); ExitApp(); });
    }
    /// <summary>
    /// Saves only when the stored language differs, then rebuilds the shell and raises
    /// LanguageChanged with TextCatalog.Language, the language the catalog now uses.
    /// </summary>
    internal void ApplyLanguage(UiLanguage language)
    {
        if (Session.Settings.General.UiLanguage != language) Session.Save(s => s with { General = s.General with { UiLanguage = language } });
        BuildShell();
        LanguageChanged?.Invoke(TextCatalog.Language);
    }
/// <summary>
/// MemberNotNull tells the compiler the five shell fields are assigned here. Language resources and
/// flow direction are applied first so every control created afterwards picks up the new strings
/// and direction.
/// </summary>
[MemberNotNull(nameof(_navigation), nameof(_page), nameof(_notice), nameof(_title), nameof(_power))]
private void BuildShell()
{
    Views.Ui.ApplyLanguageResources(TextCatalog.Language);
    Root.FlowDirection = Views.Ui.Direction;
    // With Auto mode the pane is expanded at 1000 pixels of width or more, compact from 680, and
    // minimal below that.
    _navigation = new NavigationView { IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed, IsSettingsVisible = false, PaneDisplayMode = NavigationViewPaneDisplayMode.Auto, OpenPaneLength = 224, ExpandedModeThresholdWidth = 1000, CompactModeThresholdWidth = 680 };
    _page = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    _notice = Views.Ui.Localize(new InfoBar { IsClosable = true, Margin = new Thickness(0, 0, 0, 16) }, false);
    _title = Views.Ui.Localize(new TextBlock { Style = Views.Ui.Style("CocoPageTitle") }, true);
    // Clearing the children drops the previous navigation view together with the handlers attached
    // to it.
    Root.Children.Clear(); Root.Children.Add(_navigation);
    AddNavigation(Text.UiKey.NavSettings, "settings", new SymbolIcon(Symbol.Setting));
    AddNavigation(Text.UiKey.NavDictionary, "dictionary", new SymbolIcon(Symbol.Library));
    AddNavigation(Text.UiKey.NavHelp, "help", new FontIcon { Glyph = char.ConvertFromUtf32(0xE11B), MirroredWhenRightToLeft = Views.Ui.Persian });
    AddNavigation(Text.UiKey.NavAbout, "about", new SymbolIcon(Symbol.ContactInfo));
    // TogglePause is synchronous, so the lambda returns a completed task to fit the button helper.
    _power = Views.Ui.Button(UiText.Get(Text.UiKey.PauseTypingAssistant), () => { Session.TogglePause(); return Task.CompletedTask; }, false);
    _power.HorizontalAlignment = HorizontalAlignment.Stretch;
    _power.Margin = new Thickness(12, 8, 12, 20);
    // The button's look depends on whether the pane is open, so it is refreshed on every display
    // mode, pane and size change.
    _navigation.PaneFooter = _power; _navigation.DisplayModeChanged += (_, _) => UpdatePower(); _navigation.PaneOpened += (_, _) => UpdatePower(); _navigation.PaneClosed += (_, _) => UpdatePower(); _navigation.SizeChanged += (_, _) => UpdatePower();
    // Three rows: title and notice take their natural height, and the page fills the rest.
    var content = new Grid { Padding = new Thickness(32, 24, 24, 16), RowSpacing = 0 }; content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new());
    content.Children.Add(_title); content.Children.Add(_notice); content.Children.Add(_page); Grid.SetRow(_notice, 1); Grid.SetRow(_page, 2); _navigation.Content = content;
    _navigation.SelectionChanged += (_, e) => { if (e.SelectedItem is NavigationViewItem item) Navigate((string)item.Tag!); };
    // Queues the first UpdatePower so the footer button gets its content.
    SessionChanged();
    // Setting SelectedItem raises SelectionChanged, which calls Navigate and builds the page; an
    // unknown tag falls back to the first item.
    _navigation.SelectedItem = _navigation.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(x => Equals(x.Tag, _currentTag)) ?? _navigation.MenuItems[0];
}
    internal bool ExitRequested => _exit;
    internal bool RequestCloseApp() => _endSession.RequestCloseApp();
    private void AddNavigation(Text.UiKey label, string tag, IconElement icon)
    {
        _navigation.MenuItems.Add(Views.Ui.Localize(Views.Ui.Named(new NavigationViewItem { Content = UiText.Get(label), Tag = tag, Icon = icon }, UiText.Get(label)), false));
    }
    /// <summary>
    /// Runs in two passes. If another menu item has the tag, only the selection changes and
    /// SelectionChanged calls Navigate again; on that pass the item is already selected, so the
    /// page is built. For example, Navigate("help") from settings selects Help, and the second call
    /// fills the title and the help page. A tag with no menu item is built directly and shows the
    /// settings page.
    /// </summary>
    internal void Navigate(string tag)
    {
        if (_navigation.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(x => Equals(x.Tag, tag)) is { } destination && destination != _navigation.SelectedItem)
        {
            // Navigate through the control selection; its event builds the page.
            _navigation.SelectedItem = destination;
            return;
        }
        _currentTag = tag;
        // Any notice is closed so it does not carry over to the new page.
        _notice.IsOpen = false;
        _title.Text = tag switch { "dictionary" => UiText.Get(Text.UiKey.NavDictionary), "help" => UiText.Get(Text.UiKey.NavHelp), "about" => UiText.Get(Text.UiKey.NavAbout), _ => UiText.Get(Text.UiKey.NavSettings) };
        _page.Content = tag switch { "dictionary" => DictionaryPage(), "help" => HelpPage(Views.Ui.Persian), "about" => AboutPage(), _ => SettingsPage() };
    }
    internal void Open() { AppWindow.Show(); Activate(); }
    /// <summary>
    /// _exit must be set before Close, or the Closing handler would cancel the close and hide the
    /// window.
    /// </summary>
    internal void ExitApp() { _exit = true; Close(); }
    internal bool RestartRequested { get; private set; }
    /// <summary>
    /// The flag is set before the exit starts, so it is already true when Closed runs.
    /// </summary>
    internal void RestartApp() { RestartRequested = true; ExitApp(); }
    /// <summary>
    /// Session events are routed through the dispatcher queue so control updates run on the
    /// window's thread.
    /// </summary>
    private void SessionChanged() => DispatcherQueue.TryEnqueue(UpdatePower);
    private void PauseToggled()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Rebuilds the settings page only while it is selected, keeping the remembered tab.
            if (_navigation.SelectedItem is NavigationViewItem { Tag: "settings" }) ShowSettings(_settingsTab);
        });
    }
    internal void TogglePause() => Session.TogglePause();
    /// <summary>
    /// With the pane open, the button shows an icon and a label; when the pane is closed it shows
    /// the icon alone with tighter spacing. For example, when enabled with the pane closed, it
    /// shows the Pause icon with padding 8 and margin 4,8,4,20. The accessible name and tooltip
    /// follow the enabled state.
    /// </summary>
    private void UpdatePower()
    {
        var enabled = Session.Settings.General.Enabled; var expanded = _navigation.IsPaneOpen;
        _power.Content = expanded ? Views.Ui.Actions(new UIElement[] { new SymbolIcon(enabled ? Symbol.Pause : Symbol.Play), Views.Ui.Text(enabled ? Text.UiKey.PowerActive : Text.UiKey.PowerPaused) }) : new SymbolIcon(enabled ? Symbol.Pause : Symbol.Play);
        _power.Padding = new Thickness(expanded ? 20 : 8, 8, expanded ? 20 : 8, 8);
        _power.Margin = new Thickness(expanded ? 12 : 4, 8, expanded ? 12 : 4, 20);
        Views.Ui.Named(_power, UiText.Get(enabled ? Text.UiKey.PauseTypingAssistant : Text.UiKey.ResumeTypingAssistant));
        ToolTipService.SetToolTip(_power, Views.Ui.Tip(UiText.Get(enabled ? Text.UiKey.PowerActiveTip : Text.UiKey.PowerPausedTip)));
    }
    internal InfoBar NoticeBar => _notice;
    /// <summary>
    /// Content is cleared so rich content left by an earlier notice does not hide this message; an
    /// action button appears only when both a label and an action are given.
    /// </summary>
    internal void Notice(string message, InfoBarSeverity severity = InfoBarSeverity.Informational, string? actionLabel = null, Action? action = null)
    {
        DispatcherQueue.TryEnqueue(() => { _notice.Content = null; _notice.Message = message; _notice.Severity = severity; _notice.ActionButton = actionLabel is not null && action is not null ? Views.Ui.Button(actionLabel, () => { action(); return Task.CompletedTask; }, false) : null; _notice.IsOpen = true; });
    }
    /// <summary>
    /// Closes the bar only if it still shows this exact message, so a newer notice is not closed by
    /// an older request.
    /// </summary>
    internal void CloseNotice(string message) => DispatcherQueue.TryEnqueue(() => { if (_notice.IsOpen && _notice.Message == message) { _notice.IsOpen = false; _notice.ActionButton = null; } });
    internal void Notice(Text.UiKey key, InfoBarSeverity severity = InfoBarSeverity.Informational, params object[] values)
    {
        // Persian text with inserted values is shown as rich content and Message is emptied; every
        // other case uses plain formatted text.
        if (!Views.Ui.Persian || values.Length == 0) { Notice(UiText.Format(key, values), severity); return; }
        DispatcherQueue.TryEnqueue(() => { _notice.Message = string.Empty; _notice.Content = Views.Ui.Rich(key, false, values); _notice.ActionButton = null; _notice.Severity = severity; _notice.IsOpen = true; });
    }
    /// <summary>
    /// Same choice between rich and plain text as the keyed Notice, but the action button is always
    /// attached.
    /// </summary>
    internal void NoticeWithAction(Text.UiKey key, InfoBarSeverity severity, string actionLabel, Action action, params object[] values)
    {
        DispatcherQueue.TryEnqueue(() => { if (Views.Ui.Persian && values.Length != 0) { _notice.Message = string.Empty; _notice.Content = Views.Ui.Rich(key, false, values); } else { _notice.Content = null; _notice.Message = UiText.Format(key, values); } _notice.ActionButton = Views.Ui.Button(actionLabel, () => { action(); return Task.CompletedTask; }, false); _notice.Severity = severity; _notice.IsOpen = true; });
    }
    internal async Task<ContentDialogResult> Dialog(string title, UIElement content, string? primary = null, string? close = null)
    {
        // Only one dialog may be open at a time. A second request returns None at once and shows
        // nothing. Shortcuts are suspended while it is open and resumed in finally.
        if (_dialogOpen) return ContentDialogResult.None;
        _dialogOpen = true;
        Shortcuts?.Suspend(true);
        try
        {
            // The current page is disabled and focus moves to the next element within Root, so
            // focus does not stay on a disabled control.
            if (_page.Content is Control active) { active.IsEnabled = false; Input.FocusManager.TryMoveFocus(Input.FocusNavigationDirection.Next, new Input.FindNextElementOptions { SearchRoot = Root }); }
            // With no close text given, the close button reads Cancel; without a primary button,
            // Close is the default. The dialog follows the window's theme and reading direction.
            var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, Content = content, PrimaryButtonText = primary ?? "", CloseButtonText = close ?? UiText.Get(Text.UiKey.Cancel), DefaultButton = primary is null ? ContentDialogButton.Close : ContentDialogButton.Primary, RequestedTheme = Root.ActualTheme, FlowDirection = Root.FlowDirection };
            ActiveDialog = Views.Ui.Localize(dialog);
            return await dialog.ShowAsync();
        }
        finally { if (_page.Content is Control active) active.IsEnabled = true; ActiveDialog = null; _dialogOpen = false; Shortcuts?.Suspend(false); }
    }
    /// <summary>
    /// The action text becomes the primary button, which Dialog then makes the default button.
    /// </summary>
    private Task<ContentDialogResult> Confirm(string title, string body, string action) => Dialog(title, Views.Ui.Text(body), action);
    internal void ShowReview(bool review) { _reviewMode = review; _builtInMode = false; Navigate("dictionary"); }
    internal void ShowDictionary(bool builtIn) { _reviewMode = false; _builtInMode = builtIn; Navigate("dictionary"); }
    internal void ShowPersianHelp() => ShowHelp(true);
    /// <summary>
    /// Navigate builds the help page using the current language setting, and that page is then
    /// replaced with one for the requested language.
    /// </summary>
    internal void ShowHelp(bool persian) { Navigate("help"); _page.Content = HelpPage(persian); }

    /// <summary>
    /// Any language other than Persian or English maps to the neutral label.
    /// </summary>
    private static string LanguageName(Core.Dictionaries.EntryLanguage language) => UiText.Get(language switch { Core.Dictionaries.EntryLanguage.Persian => Text.UiKey.LanguagePersian, Core.Dictionaries.EntryLanguage.English => Text.UiKey.LanguageEnglish, _ => Text.UiKey.LanguageNeutral });

    internal ListView? DictionaryList { get; private set; }
    internal CommandBar? DictionaryCommands { get; private set; }
}
