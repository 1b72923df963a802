/*
 * Code-behind for the main settings window of a typing-correction app. It shows pages for general
 * settings, a user dictionary, help and about, and wires each control to getter and setter
 * callbacks from the host, so the window itself holds no settings. Global shortcuts are registered
 * against the window's HWND in OnSourceInitialized and arrive as WM_HOTKEY in WndProc. Each
 * shortcut's callback runs only after its modifiers are released. The recorder overlay unregisters
 * the shortcuts while it captures a chord and registers the saved set again when it closes. The
 * dictionary page pages a catalog through UserDictionaryService and lists words from
 * ManualConversionReviewService that wait for review; translation, application-font and update
 * work is handed to optional services, with busy flags and disabled buttons so font and
 * model-setup operations do not overlap.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;
using SmartInput.App.Services;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.App.Services.Translation;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Windows.Input;

namespace SmartInput.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The Windows WM_HOTKEY message number. WndProc lets every other message pass through to
    /// normal WPF handling.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Ids passed to GlobalHotkeyRegistrar at registration and returned in the message's wParam.
    /// They only need to be distinct from each other. UnregisterHotkeys releases all six by these
    /// ids.
    /// </summary>
    private const int ConvertPreviousWordHotkeyId = 0x5001;
    private const int UndoLastConversionHotkeyId = 0x5002;
    private const int ToggleSelectedTextHotkeyId = 0x5003;
    private const int AddSelectedWordHotkeyId = 0x5004;
    private const int TranslateSelectedTextHotkeyId = 0x5005;
    private const int ConvertNonDictionaryWordsHotkeyId = 0x5006;
    /// <summary>
    /// Rows requested per catalog page. RefreshWordList and the previous and next buttons always
    /// work in whole pages of this size.
    /// </summary>
    private const int DictionaryPageSize = 250;

    /// <summary>
    /// Host callbacks. Controls are filled from the getters in OnLoaded, and each user change is
    /// passed straight to the matching action. The host therefore owns the stored values and their
    /// persistence.
    /// </summary>
    private readonly Func<bool> _onConvertPreviousWord;
    private readonly Func<bool> _onUndoLastConversion;
    private readonly Func<bool> _onToggleSelectedText;
    private readonly Func<int> _onAddSelectedToDictionary;
    private readonly Func<bool> _onConvertNonDictionaryWords;
    private readonly Func<CorrectionMode> _getMode;
    private readonly Action<CorrectionMode> _onModeChanged;
    private readonly Func<bool> _getMixedDirectionStabilization;
    private readonly Action<bool> _onMixedDirectionStabilizationChanged;
    private readonly Func<bool> _getPersianAmountFormatting;
    private readonly Action<bool> _onPersianAmountFormattingChanged;
    private readonly Func<bool> _getAutoAddForcedConversions;
    private readonly Action<bool> _onAutoAddForcedConversionsChanged;
    private readonly Func<bool> _getEnabled;
    private readonly Action<bool> _onEnabledChanged;
    private readonly Func<CapsLockBehavior> _getCapsLockBehavior;
    private readonly Action<CapsLockBehavior> _onCapsLockBehaviorChanged;
    private readonly Func<CapsLockEnglishTypingStyle> _getCapsLockEnglishTypingStyle;
    private readonly Action<CapsLockEnglishTypingStyle> _onCapsLockEnglishTypingStyleChanged;
    private readonly Func<PersianKeyboardLayout> _getPersianKeyboardLayout;
    private readonly Action<PersianKeyboardLayout> _onPersianKeyboardLayoutChanged;
    private readonly Func<string> _getTypingFontFamily;
    private readonly Action<string> _onTypingFontFamilyChanged;
    private readonly Func<HotkeySettings> _getHotkeys;
    private readonly Action<HotkeySettings> _onHotkeysChanged;
    /// <summary>
    /// The window creates these two services itself instead of receiving them from the host.
    /// </summary>
    private readonly DictionaryImportService _dictionaryImportService = new();
    private readonly DictionaryExportService _dictionaryExportService = new();
    /// <summary>
    /// Store of personal words. It is also queried for the paged catalog, which mixes in built-in
    /// words that cannot be edited or deleted.
    /// </summary>
    private readonly UserDictionaryService _userDictionaryService;
    /// <summary>
    /// Queue of words from manual conversions that wait for review. The constructor subscribes to
    /// its Changed event and OnClosed unsubscribes.
    /// </summary>
    private readonly ManualConversionReviewService _manualConversionReviewService;
    private readonly IApplicationFontService _applicationFontService;
    private readonly ITranslationFeature _translationFeature;
    /// <summary>
    /// Null turns the update features off. The check button is disabled, saving a feed URL reports
    /// that updates are unavailable, and CheckForUpdatesAsync returns at once.
    /// </summary>
    private readonly IUpdateService? _updateService;
    private readonly Func<bool> _getAutomaticUpdateChecks;
    private readonly Action<bool> _onAutomaticUpdateChecksChanged;
    private readonly Func<bool> _getIncludePreviewUpdates;
    private readonly Action<bool> _onIncludePreviewUpdatesChanged;
    private readonly Func<string> _getUpdateFeedUrl;
    private readonly Action<string> _onUpdateFeedUrlChanged;
    private readonly Action<UpdateCheckResult> _onUpdateAvailable;
    private readonly Func<StartupRegistrationResult> _getStartupRegistration;
    private readonly Func<bool, StartupRegistrationResult> _onStartupRegistrationChanged;
    private readonly bool _enableGlobalHotkeys;
    /// <summary>
    /// Debounces typing in the dictionary search box. It restarts on each change and fires once
    /// after 180 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _dictionarySearchTimer;
    /// <summary>
    /// Both stay null when global hotkeys are disabled or no HWND was available. TryRegisterHotkeys
    /// then succeeds without registering anything, and UnregisterHotkeys does nothing.
    /// </summary>
    private HwndSource? _hwndSource;
    private GlobalHotkeyRegistrar? _hotkeyRegistrar;
    /// <summary>
    /// The shortcut set that was loaded at start or last saved successfully. A failed save rolls
    /// back to it, and the recorder re-registers it when it closes.
    /// </summary>
    private HotkeySettings _activeHotkeys = new();
    /// <summary>
    /// Id of the personal entry being edited. While it is non-null, OnAddWordClicked updates that
    /// entry instead of adding words.
    /// </summary>
    private Guid? _editingEntryId;
    /// <summary>
    /// Starts as an empty page with zero items and zero pages until the first RefreshWordList.
    /// OnNextDictionaryPageClicked compares the index against its PageCount.
    /// </summary>
    private DictionaryCatalogPage _dictionaryPage = new(
        [],
        0,
        0,
        DictionaryPageSize);
    private int _dictionaryPageIndex;
    /// <summary>
    /// ShowPage uses this to load the catalog only on the first visit to the dictionary page.
    /// AddReviewCandidates clears it so the next visit reloads.
    /// </summary>
    private bool _dictionaryLoaded;
    /// <summary>
    /// Selects which of the two dictionary views is shown. It also decides whether ShowPage
    /// refreshes the review list or the word list.
    /// </summary>
    private bool _showReviewWords;
    private IReadOnlyList<string> _fontOptions = [];
    private IReadOnlyList<ApplicationFontTargetItem> _applicationFontTargets = [];
    /// <summary>
    /// Set to false while the font list is rebuilt, so that setting the select-all checkbox in code
    /// does not run OnSelectAllApplicationFontsChanged. It is also false before the first
    /// inspection, which makes that inspection check every applicable target.
    /// </summary>
    private bool _applicationFontsInitialized;
    /// <summary>
    /// True while an inspect, apply or restore runs. Each font handler returns early while it is
    /// set, so two font operations never overlap.
    /// </summary>
    private bool _applicationFontsBusy;
    /// <summary>
    /// Stops SaveTranslationSettings while LoadTranslationSettings fills the controls. Without it,
    /// their selection events would write half-loaded values back to the service.
    /// </summary>
    private bool _loadingTranslationSettings;
    private bool _showPersianHelp;
    /// <summary>
    /// Kept so that returning to the General page reopens the last settings section instead of the
    /// first one.
    /// </summary>
    private string _activeSettingsSectionName = nameof(SettingsGeneralPanel);
    /// <summary>
    /// Non-null only while a model download runs. It also serves as the in-progress flag that
    /// blocks a second setup and locks the model combo box.
    /// </summary>
    private CancellationTokenSource? _translationSetupCancellation;
    /// <summary>
    /// Release page from the last check that found an update. It stays null until such a check
    /// succeeds.
    /// </summary>
    private Uri? _availableUpdatePageUri;
    /// <summary>
    /// True while the recorder overlay is open. WndProc then drops hotkey messages without acting
    /// on them.
    /// </summary>
    private bool _isCapturingShortcut;
    /// <summary>
    /// The field the recorder writes into and the recorded chord waiting for confirmation.
    /// CloseShortcutRecorder clears both.
    /// </summary>
    private TextBox? _shortcutCaptureTarget;
    private string? _pendingShortcut;

    public MainWindow(
        Func<bool> onConvertPreviousWord,
        Func<bool> onUndoLastConversion,
        Func<bool> onToggleSelectedText,
        Func<int> onAddSelectedToDictionary,
        Func<bool> onConvertNonDictionaryWords,
        Func<CorrectionMode> getMode,
        Action<CorrectionMode> onModeChanged,
        Func<bool> getMixedDirectionStabilization,
        Action<bool> onMixedDirectionStabilizationChanged,
        Func<bool> getPersianAmountFormatting,
        Action<bool> onPersianAmountFormattingChanged,
        Func<bool> getAutoAddForcedConversions,
        Action<bool> onAutoAddForcedConversionsChanged,
        Func<bool> getEnabled,
        Action<bool> onEnabledChanged,
        Func<CapsLockBehavior> getCapsLockBehavior,
        Action<CapsLockBehavior> onCapsLockBehaviorChanged,
        Func<CapsLockEnglishTypingStyle> getCapsLockEnglishTypingStyle,
        Action<CapsLockEnglishTypingStyle> onCapsLockEnglishTypingStyleChanged,
        Func<PersianKeyboardLayout> getPersianKeyboardLayout,
        Action<PersianKeyboardLayout> onPersianKeyboardLayoutChanged,
        Func<string> getTypingFontFamily,
        Action<string> onTypingFontFamilyChanged,
        Func<HotkeySettings> getHotkeys,
        Action<HotkeySettings> onHotkeysChanged,
        UserDictionaryService userDictionaryService,
        ManualConversionReviewService manualConversionReviewService,
        IApplicationFontService? applicationFontService = null,
        ITranslationFeature? translationFeature = null,
        IUpdateService? updateService = null,
        Func<bool>? getAutomaticUpdateChecks = null,
        Action<bool>? onAutomaticUpdateChecksChanged = null,
        Func<bool>? getIncludePreviewUpdates = null,
        Action<bool>? onIncludePreviewUpdatesChanged = null,
        Func<string>? getUpdateFeedUrl = null,
        Action<string>? onUpdateFeedUrlChanged = null,
        Action<UpdateCheckResult>? onUpdateAvailable = null,
        Func<StartupRegistrationResult>? getStartupRegistration = null,
        Func<bool, StartupRegistrationResult>? onStartupRegistrationChanged = null,
        bool enableGlobalHotkeys = true)
    {
        _onConvertPreviousWord = onConvertPreviousWord;
        _onUndoLastConversion = onUndoLastConversion;
        _onToggleSelectedText = onToggleSelectedText;
        _onAddSelectedToDictionary = onAddSelectedToDictionary;
        _onConvertNonDictionaryWords = onConvertNonDictionaryWords;
        _getMode = getMode;
        _onModeChanged = onModeChanged;
        _getMixedDirectionStabilization = getMixedDirectionStabilization;
        _onMixedDirectionStabilizationChanged = onMixedDirectionStabilizationChanged;
        _getPersianAmountFormatting = getPersianAmountFormatting;
        _onPersianAmountFormattingChanged = onPersianAmountFormattingChanged;
        _getAutoAddForcedConversions = getAutoAddForcedConversions;
        _onAutoAddForcedConversionsChanged = onAutoAddForcedConversionsChanged;
        _getEnabled = getEnabled;
        _onEnabledChanged = onEnabledChanged;
        _getCapsLockBehavior = getCapsLockBehavior;
        _onCapsLockBehaviorChanged = onCapsLockBehaviorChanged;
        _getCapsLockEnglishTypingStyle = getCapsLockEnglishTypingStyle;
        _onCapsLockEnglishTypingStyleChanged = onCapsLockEnglishTypingStyleChanged;
        _getPersianKeyboardLayout = getPersianKeyboardLayout;
        _onPersianKeyboardLayoutChanged = onPersianKeyboardLayoutChanged;
        _getTypingFontFamily = getTypingFontFamily;
        _onTypingFontFamilyChanged = onTypingFontFamilyChanged;
        _getHotkeys = getHotkeys;
        _onHotkeysChanged = onHotkeysChanged;
        _userDictionaryService = userDictionaryService;
        _manualConversionReviewService = manualConversionReviewService;
        // Optional services fall back to defaults: a real font service, and a translation feature
        // that reports itself as unavailable.
        _applicationFontService = applicationFontService ?? new ApplicationFontService();
        _translationFeature = translationFeature ?? new UnavailableTranslationFeature();
        _updateService = updateService;
        // Missing update callbacks get defaults. Automatic checks are off, preview releases are
        // included, the feed URL is a fixed string, and the change actions do nothing.
        _getAutomaticUpdateChecks = getAutomaticUpdateChecks ?? (() => false);
        _onAutomaticUpdateChecksChanged = onAutomaticUpdateChecksChanged ?? (_ => { });
        _getIncludePreviewUpdates = getIncludePreviewUpdates ?? (() => true);
        _onIncludePreviewUpdatesChanged = onIncludePreviewUpdatesChanged ?? (_ => { });
        _getUpdateFeedUrl = getUpdateFeedUrl ?? (() => "https://updates.example/update.json");
        _onUpdateFeedUrlChanged = onUpdateFeedUrlChanged ?? (_ => { });
        _onUpdateAvailable = onUpdateAvailable ?? (_ => { });
        // With no host startup callback, the checkbox starts unchecked. Toggling it reports
        // success with a matching message, although nothing is registered with Windows.
        _getStartupRegistration = getStartupRegistration ?? (() => new StartupRegistrationResult(
            false,
            true,
            "Does not start with Windows."));
        _onStartupRegistrationChanged = onStartupRegistrationChanged ?? (enabled => new StartupRegistrationResult(
            enabled,
            true,
            enabled
                ? "Starts hidden in the notification area when you sign in."
                : "Does not start with Windows."));
        _enableGlobalHotkeys = enableGlobalHotkeys;
        // Creates the named XAML controls. The code below and every handler assume they exist.
        InitializeComponent();

        // OnDictionarySearchChanged restarts this timer on each edit, so only the last edit in a
        // burst triggers a catalog query.
        _dictionarySearchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _dictionarySearchTimer.Tick += (_, _) =>
        {
            // The timer is stopped first so that one burst produces one query. The search restarts
            // at the first page because the old page offset may not exist in the new results.
            _dictionarySearchTimer.Stop();
            _dictionaryPageIndex = 0;
            RefreshWordList();
        };
        // OnClosed removes this handler again, so the review service does not keep calling into a
        // closed window.
        _manualConversionReviewService.Changed += OnManualConversionReviewChanged;
        // SourceInitialized is the first point at which the window has an HWND, and hotkey
        // registration needs one.
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Fills every control from the host's current values before any page is shown. The font
        // and translation checks that may be slow run afterwards and are awaited.
        UpdateEnabledUi(_getEnabled());
        ApplyStartupRegistrationStatus(
            _getStartupRegistration());
        SelectMode(_getMode());
        MixedDirectionCheckBox.IsChecked = _getMixedDirectionStabilization();
        PersianAmountCheckBox.IsChecked = _getPersianAmountFormatting();
        AutoAddForcedConversionsCheckBox.IsChecked = _getAutoAddForcedConversions();
        UpdateReviewWordCount();
        SelectCapsLockBehavior(_getCapsLockBehavior());
        SelectCapsLockEnglishTypingStyle(_getCapsLockEnglishTypingStyle());
        UpdateCapsLockEnglishTypingStyleAvailability(_getCapsLockBehavior());
        SelectPersianKeyboardLayout(_getPersianKeyboardLayout());
        LoadFontOptions(_getTypingFontFamily());
        LoadHotkeyFields(_getHotkeys());
        LoadTranslationSettings();
        LoadUpdateSettings();
        // The shown version comes from the assembly's informational version attribute. A fixed
        // string is used when that attribute is missing or blank.
        var informationalVersion = typeof(MainWindow).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        VersionInfoText.Text = string.IsNullOrWhiteSpace(informationalVersion)
            ? "0.5.0-alpha.1"
            : informationalVersion;
        // Showing General also applies the remembered settings section, which starts as the
        // general panel.
        ShowPage("General");
        // The model is checked only when translation is enabled. Otherwise a static message fills
        // the status line.
        if (_translationFeature.GetSettings().Enabled)
        {
            await RefreshTranslationModelStatusAsync();
        }
        else
        {
            TranslationModelStatusText.Text = "Translation is off";
        }
        // Inspects the application font targets once at start to fill the list, its checkboxes and
        // the summary line.
        await RefreshApplicationFontTargetsAsync();
        // The automatic check runs as not user-initiated. The status text therefore changes only
        // when an update is available or the app is up to date.
        if (_updateService is not null && _getAutomaticUpdateChecks())
        {
            await CheckForUpdatesAsync(userInitiated: false);
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // A host can pass enableGlobalHotkeys as false. The registrar then stays null, and every
        // later registration call succeeds without doing anything.
        if (!_enableGlobalHotkeys)
        {
            return;
        }

        // If no window source is available, the method logs this and leaves global shortcuts off
        // for the life of the window.
        _hwndSource = HwndSource.FromVisual(this) as HwndSource;
        if (_hwndSource is null)
        {
            LogShortcutDiagnostic("Source initialization did not provide an HWND");
            return;
        }

        // The registrar is bound to this HWND. The hook lets WndProc see the WM_HOTKEY messages
        // that Windows posts to that window.
        _hotkeyRegistrar = new GlobalHotkeyRegistrar(_hwndSource.Handle);
        _hwndSource.AddHook(WndProc);

        // _activeHotkeys is assigned before registering. A later save can then roll back to it
        // even if this first registration fails.
        _activeHotkeys = _getHotkeys();
        // On failure the window stays usable, and the error goes to the log, the title and the
        // shortcuts status line. TryRegisterHotkeys stops at the first failure, so earlier
        // shortcuts in the set may already be registered.
        if (!TryRegisterHotkeys(_activeHotkeys, out var error))
        {
            LogShortcutDiagnostic(error);
            Title = "CoCo Typing - shortcuts unavailable";
            ShortcutStatusText.Text = error;
            return;
        }

        LogShortcutDiagnostic($"Shortcuts registered; Handle={_hwndSource.Handle}");
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Cancels a running model download so that it does not keep running after the window has
        // closed.
        _translationSetupCancellation?.Cancel();
        _manualConversionReviewService.Changed -= OnManualConversionReviewChanged;
        // Releases all six global shortcuts, then detaches WndProc from the HWND and drops the
        // source reference.
        UnregisterHotkeys();
        if (_hwndSource is not null)
        {
            _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
        }
    }

    private nint WndProc(
        nint hwnd,
        int msg,
        nint wParam,
        nint lParam,
        ref bool handled)
    {
        // Returning zero with handled left false lets WPF process all other messages normally.
        if (msg != WmHotkey)
        {
            return nint.Zero;
        }

        // Hotkey messages are marked handled in every case. While the recorder is open they are
        // dropped entirely.
        handled = true;
        if (_isCapturingShortcut)
        {
            return nint.Zero;
        }

        // wParam carries the id given at registration. Dispatch is fire-and-forget, so the message
        // loop returns at once instead of waiting while the user still holds the modifiers.
        var hotkeyId = wParam.ToInt32();
        if (hotkeyId == ConvertNonDictionaryWordsHotkeyId)
        {
            _ = DispatchConvertNonDictionaryWordsAfterModifierReleaseAsync();
        }
        else
        {
            _ = DispatchHotkeyAfterModifierReleaseAsync(hotkeyId);
        }
        return nint.Zero;
    }

    /// <summary>
    /// Runs the non-dictionary conversion and logs whether the callback reported a change. The log
    /// lines are written only when the diagnostic log path is set.
    /// </summary>
    private void DispatchConvertNonDictionaryWords()
    {
        LogShortcutDiagnostic("Convert non-dictionary words shortcut received");
        LogShortcutDiagnostic(_onConvertNonDictionaryWords()
            ? "Convert non-dictionary words shortcut completed"
            : "Convert non-dictionary words shortcut made no change");
    }

    private async Task DispatchConvertNonDictionaryWordsAfterModifierReleaseAsync()
    {
        await WaitForShortcutModifiersReleasedAsync();
        DispatchConvertNonDictionaryWords();
    }

    private async Task DispatchHotkeyAfterModifierReleaseAsync(int hotkeyId)
    {
        await WaitForShortcutModifiersReleasedAsync();
        // The callbacks' return values are discarded here, and an id that matches no case does
        // nothing.
        switch (hotkeyId)
        {
            case ConvertPreviousWordHotkeyId:
                _onConvertPreviousWord();
                break;
            case UndoLastConversionHotkeyId:
                _onUndoLastConversion();
                break;
            case ToggleSelectedTextHotkeyId:
                _onToggleSelectedText();
                break;
            case AddSelectedWordHotkeyId:
                _onAddSelectedToDictionary();
                // Refreshes the grid so that words added from the current selection appear at
                // once.
                RefreshWordList();
                break;
            case TranslateSelectedTextHotkeyId:
                // Translation starts without being awaited. Its outcome is reported through
                // TranslationModelStatusText.
                _ = TranslateSelectionAsync();
                break;
        }
    }

    private static async Task WaitForShortcutModifiersReleasedAsync()
    {
        // Polls the modifier state every 15 ms for up to 40 tries. An action therefore waits about
        // 600 ms at most, or longer if delays overrun, and then runs even if a modifier is still
        // down.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (GlobalHotkeyRegistrar.AreShortcutModifiersReleased())
            {
                break;
            }

            await Task.Delay(15);
        }
    }

    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        // Nav buttons carry the page name in their Tag. A button without a Tag opens General.
        if (sender is Button button)
        {
            ShowPage(button.Tag?.ToString() ?? "General");
        }
    }

    private void OnSettingsSectionClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string targetName })
        {
            return;
        }

        ShowSettingsSection(targetName);
    }

    private void ShowSettingsSection(string targetName)
    {
        // Maps a section name to its nav button. Any name not listed, including the general
        // panel's own name, lands on General.
        var sectionButton = targetName switch
        {
            nameof(TranslationPanel) => SettingsTranslationNavButton,
            nameof(TypingSettingsPanel) => SettingsTypingNavButton,
            nameof(ApplicationFontsPanel) => SettingsFontsNavButton,
            nameof(ShortcutsPanel) => SettingsShortcutsNavButton,
            _ => SettingsGeneralNavButton
        };

        // Stores the chosen button's Tag, or the general panel name if the Tag is missing, so
        // ShowPage can reopen the same section later.
        _activeSettingsSectionName = sectionButton.Tag?.ToString() ?? nameof(SettingsGeneralPanel);
        var showGeneral = ReferenceEquals(sectionButton, SettingsGeneralNavButton);
        // General also shows the updates panel, and Typing shows two panels. Every other panel is
        // collapsed, so only one section's content is visible.
        SettingsGeneralPanel.Visibility = showGeneral ? Visibility.Visible : Visibility.Collapsed;
        UpdatesPanel.Visibility = showGeneral ? Visibility.Visible : Visibility.Collapsed;
        TranslationPanel.Visibility = ReferenceEquals(sectionButton, SettingsTranslationNavButton)
            ? Visibility.Visible
            : Visibility.Collapsed;
        var showTyping = ReferenceEquals(sectionButton, SettingsTypingNavButton);
        TypingSettingsPanel.Visibility = showTyping ? Visibility.Visible : Visibility.Collapsed;
        LanguageKeyboardPanel.Visibility = showTyping ? Visibility.Visible : Visibility.Collapsed;
        ApplicationFontsPanel.Visibility = ReferenceEquals(sectionButton, SettingsFontsNavButton)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShortcutsPanel.Visibility = ReferenceEquals(sectionButton, SettingsShortcutsNavButton)
            ? Visibility.Visible
            : Visibility.Collapsed;

        SetActiveSettingsSection(sectionButton);
        // Scrolls back to the top so that a newly chosen section does not open at the previous
        // section's scroll offset.
        GeneralSettingsScrollViewer.ScrollToTop();
        GeneralSettingsScrollViewer.Focus();
    }

    private void SetActiveSettingsSection(Button activeButton)
    {
        // Gives exactly one of the five section buttons the active style and the other four the
        // normal style.
        foreach (var button in new[]
        {
            SettingsGeneralNavButton,
            SettingsTranslationNavButton,
            SettingsTypingNavButton,
            SettingsFontsNavButton,
            SettingsShortcutsNavButton
        })
        {
            button.Style = (Style)button.FindResource(
                ReferenceEquals(button, activeButton)
                    ? "ActiveSettingsSectionNavButton"
                    : "SettingsSectionNavButton");
        }
    }

    private void ShowPage(string page)
    {
        // Page names are compared ordinally. For the four known names exactly one page is visible;
        // any other string hides all four and marks no nav button active.
        var general = string.Equals(page, "General", StringComparison.Ordinal);
        var dictionary = string.Equals(page, "Dictionary", StringComparison.Ordinal);
        var help = string.Equals(page, "Help", StringComparison.Ordinal);
        var about = string.Equals(page, "About", StringComparison.Ordinal);

        PageGeneral.Visibility = general ? Visibility.Visible : Visibility.Collapsed;
        PageDictionary.Visibility = dictionary ? Visibility.Visible : Visibility.Collapsed;
        PageHelp.Visibility = help ? Visibility.Visible : Visibility.Collapsed;
        PageAbout.Visibility = about ? Visibility.Visible : Visibility.Collapsed;

        NavGeneral.Style = (Style)FindResource(general ? "ActiveNavButton" : "NavButton");
        NavDictionary.Style = (Style)FindResource(dictionary ? "ActiveNavButton" : "NavButton");
        NavHelp.Style = (Style)FindResource(help ? "ActiveNavButton" : "NavButton");
        NavAbout.Style = (Style)FindResource(about ? "ActiveNavButton" : "NavButton");

        // The review view refreshes on every visit. The word list loads only on the first visit or
        // after AddReviewCandidates marks it stale, which keeps the current page instead of
        // querying each time.
        if (dictionary && _showReviewWords)
        {
            RefreshReviewWordList();
        }
        else if (dictionary && !_dictionaryLoaded)
        {
            RefreshWordList();
        }
        // Reapplies the stored help language. The page is already visible at this point, so
        // UpdateHelpShortcutLabels inside it does not skip its work.
        if (help)
        {
            ShowHelpLanguage(_showPersianHelp);
        }
        if (general)
        {
            // Reapplies the remembered section so that panel visibility matches the highlighted
            // section button.
            ShowSettingsSection(_activeSettingsSectionName);
        }
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes before Loaded and items whose Tag is not a CorrectionMode name. The name
        // is parsed ignoring case.
        if (!IsLoaded ||
            CorrectionModeComboBox.SelectedItem is not ComboBoxItem item ||
            !Enum.TryParse<CorrectionMode>(item.Tag?.ToString(), ignoreCase: true, out var mode))
        {
            return;
        }

        _onModeChanged(mode);
    }

    private void LoadUpdateSettings()
    {
        AutomaticUpdateCheckBox.IsChecked = _getAutomaticUpdateChecks();
        // The channel box uses index 1 when previews are included and index 0 otherwise.
        // OnUpdateChannelChanged reads the Tag, not the index.
        UpdateChannelComboBox.SelectedIndex = _getIncludePreviewUpdates() ? 1 : 0;
        // Shows the service's own feed when a service exists, otherwise the URL stored by the
        // host.
        UpdateFeedUrlTextBox.Text = _updateService?.FeedUri.AbsoluteUri
            ?? _getUpdateFeedUrl();
        SetUpdateFeedEditing(false);
        CheckForUpdatesButton.IsEnabled = _updateService is not null;
        // The status line depends on whether the service exists and, if it does, on the
        // automatic-check setting.
        UpdateStatusText.Text = _updateService is null
            ? "Update checks are unavailable in this build."
            : _getAutomaticUpdateChecks()
                ? "CoCo Typing checks for updates when it starts."
                : "Automatic update checks are off.";
    }

    private void OnEditUpdateFeedClicked(object sender, RoutedEventArgs e) =>
        SetUpdateFeedEditing(true);

    private void OnCancelUpdateFeedClicked(object sender, RoutedEventArgs e)
    {
        // Cancel throws the edit away by reloading the current feed and hiding any validation
        // message.
        UpdateFeedUrlTextBox.Text = _updateService?.FeedUri.AbsoluteUri
            ?? _getUpdateFeedUrl();
        UpdateFeedUrlValidationText.Visibility = Visibility.Collapsed;
        SetUpdateFeedEditing(false);
    }

    private void OnSaveUpdateFeedClicked(object sender, RoutedEventArgs e)
    {
        if (_updateService is null)
        {
            ShowUpdateFeedValidation("Update checks are unavailable in this build.");
            return;
        }

        // ConfigureFeed rejects bad text with ArgumentException. Its message is shown, and the box
        // stays editable with the text selected for correction.
        try
        {
            _updateService.ConfigureFeed(UpdateFeedUrlTextBox.Text);
        }
        catch (ArgumentException exception)
        {
            ShowUpdateFeedValidation(exception.Message);
            UpdateFeedUrlTextBox.Focus();
            UpdateFeedUrlTextBox.SelectAll();
            return;
        }

        // Reads back the service's URI so that the box and the host's stored value hold the same
        // normalized form the service uses.
        var savedUrl = _updateService.FeedUri.AbsoluteUri;
        UpdateFeedUrlTextBox.Text = savedUrl;
        _onUpdateFeedUrlChanged(savedUrl);
        UpdateFeedUrlValidationText.Visibility = Visibility.Collapsed;
        UpdateStatusText.Text = "Update URL saved. Choose Check now to verify it.";
        SetUpdateFeedEditing(false);
    }

    private void SetUpdateFeedEditing(bool isEditing)
    {
        // When read-only, only Edit is shown. In editing mode Save and Cancel are shown, and the
        // box gets focus with its text selected.
        UpdateFeedUrlTextBox.IsReadOnly = !isEditing;
        EditUpdateFeedButton.Visibility = isEditing
            ? Visibility.Collapsed
            : Visibility.Visible;
        SaveUpdateFeedButton.Visibility = isEditing
            ? Visibility.Visible
            : Visibility.Collapsed;
        CancelUpdateFeedButton.Visibility = isEditing
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (isEditing)
        {
            UpdateFeedUrlValidationText.Visibility = Visibility.Collapsed;
            UpdateFeedUrlTextBox.Focus();
            UpdateFeedUrlTextBox.SelectAll();
        }
    }

    private void ShowUpdateFeedValidation(string message)
    {
        UpdateFeedUrlValidationText.Text = message;
        UpdateFeedUrlValidationText.Visibility = Visibility.Visible;
    }

    private void OnAutomaticUpdateCheckClicked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Stores the checkbox state and changes the status line to describe it. No check is
        // started here.
        var enabled = AutomaticUpdateCheckBox.IsChecked == true;
        _onAutomaticUpdateChecksChanged(enabled);
        UpdateStatusText.Text = enabled
            ? "CoCo Typing checks for updates when it starts."
            : "Automatic update checks are off.";
    }

    private void OnUpdateChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || UpdateChannelComboBox.SelectedItem is not ComboBoxItem selectedChannel)
        {
            return;
        }

        // True only for an item whose Tag is exactly "Preview". Any other selected item limits
        // checks to stable releases.
        _onIncludePreviewUpdatesChanged(
            string.Equals(
                selectedChannel.Tag?.ToString(),
                "Preview",
                StringComparison.Ordinal));
    }

    private async void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e) =>
        await CheckForUpdatesAsync(userInitiated: true);

    private void OnOpenUpdatePageClicked(object sender, RoutedEventArgs e)
    {
        if (_availableUpdatePageUri is null)
        {
            return;
        }

        // Opens the release page with the shell's default handler. It does nothing until a check
        // has found an update.
        Process.Start(new ProcessStartInfo(_availableUpdatePageUri.AbsoluteUri)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Check now is disabled during the check and re-enabled in finally, even on exception, which
    /// still propagates. A background check changes the status only for UpdateAvailable or
    /// UpToDate; other statuses keep the existing text. The release page button is hidden
    /// at the start of each check and shown again only for an available update.
    /// </summary>
    internal async Task CheckForUpdatesAsync(bool userInitiated)
    {
        if (_updateService is null)
        {
            return;
        }

        CheckForUpdatesButton.IsEnabled = false;
        OpenUpdatePageButton.Visibility = Visibility.Collapsed;
        if (userInitiated)
        {
            UpdateStatusText.Text = "Checking for updates...";
        }

        try
        {
            // The preview preference is read at check time, so a channel change applies to the
            // next check. The check cannot be cancelled from this window.
            var result = await _updateService.CheckAsync(_getIncludePreviewUpdates(), CancellationToken.None);
            // An available update that comes without release details falls through to the next
            // branch.
            if (result.Status is UpdateCheckStatus.UpdateAvailable
                && result.Release is not null)
            {
                _availableUpdatePageUri = result.Release.ReleasePageUri;
                UpdateStatusText.Text = result.Message;
                OpenUpdatePageButton.Visibility = Visibility.Visible;
                _onUpdateAvailable(result);
            }
            else if (userInitiated || result.Status is UpdateCheckStatus.UpToDate)
            {
                UpdateStatusText.Text = result.Message;
            }
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    private void OnCapsLockBehaviorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded ||
            CapsLockBehaviorComboBox.SelectedItem is not ComboBoxItem item ||
            !Enum.TryParse<CapsLockBehavior>(item.Tag?.ToString(), ignoreCase: true, out var behavior))
        {
            return;
        }

        // Stores the new behavior, then enables or disables the English typing style box, which
        // applies only to SwitchToEnglish.
        _onCapsLockBehaviorChanged(behavior);
        UpdateCapsLockEnglishTypingStyleAvailability(behavior);
    }

    private void OnRunAtWindowsStartupClicked(object sender, RoutedEventArgs e)
    {
        // The checkbox is then overwritten from the result. A registration that fails or is
        // refused therefore puts the box back to the actual state, and the message turns the
        // danger colour.
        var enabled = RunAtWindowsStartupCheckBox.IsChecked == true;
        ApplyStartupRegistrationStatus(_onStartupRegistrationChanged(enabled));
    }

    private void ApplyStartupRegistrationStatus(
        StartupRegistrationResult result)
    {
        RunAtWindowsStartupCheckBox.IsChecked = result.IsEnabled;
        StartupRegistrationStatusText.Text = result.Message;
        StartupRegistrationStatusText.Foreground = result.Succeeded
            ? (Brush)FindResource("MutedBrush")
            : (Brush)FindResource("DangerBrush");
    }

    private void OnCapsLockEnglishTypingStyleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded ||
            CapsLockEnglishTypingStyleComboBox.SelectedItem is not ComboBoxItem item ||
            !Enum.TryParse<CapsLockEnglishTypingStyle>(item.Tag?.ToString(), ignoreCase: true, out var style))
        {
            return;
        }

        _onCapsLockEnglishTypingStyleChanged(style);
    }

    private void OnPersianKeyboardLayoutChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded ||
            PersianKeyboardLayoutComboBox.SelectedItem is not ComboBoxItem item ||
            !Enum.TryParse<PersianKeyboardLayout>(item.Tag?.ToString(), ignoreCase: true, out var layout))
        {
            return;
        }

        _onPersianKeyboardLayoutChanged(layout);
    }

    private void OnTypingFontFamilyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || TypingFontFamilyComboBox.SelectedItem is not string option)
        {
            return;
        }

        // Stores the new family, then inspects the font targets again, because InspectAsync takes
        // the selected family into account.
        _onTypingFontFamilyChanged(option);
        _ = RefreshApplicationFontTargetsAsync();
    }

    private async void OnApplyApplicationFontsClicked(object sender, RoutedEventArgs e)
    {
        // Ignored while another font operation runs.
        if (_applicationFontsBusy)
        {
            return;
        }

        // Only targets that are both checked and applicable are sent. A checked target that can no
        // longer apply is left out.
        var selectedIds = _applicationFontTargets
            .Where(target => target.IsSelected && target.CanApply)
            .Select(target => target.Id)
            .ToArray();
        if (selectedIds.Length == 0)
        {
            ApplicationFontSummaryText.Text = "Select at least one available application.";
            return;
        }

        SetApplicationFontsBusy(true);
        try
        {
            var result = await _applicationFontService.ApplyAsync(
                selectedIds,
                GetSelectedUiFontId());
            // Busy is cleared before the refresh because RefreshApplicationFontTargetsAsync
            // returns at once while busy. The summary is written after the refresh, which would
            // otherwise replace it with the target counts.
            SetApplicationFontsBusy(false);
            await RefreshApplicationFontTargetsAsync();
            ApplicationFontSummaryText.Text = SummarizeApplicationFontResults(result, "Applied");
        }
        finally
        {
            // Clears busy again if ApplyAsync or the refresh throws. The exception still
            // propagates.
            SetApplicationFontsBusy(false);
        }
    }

    private void OnHelpEnglishClicked(object sender, RoutedEventArgs e) =>
        ShowHelpLanguage(false);

    private void OnHelpPersianClicked(object sender, RoutedEventArgs e) =>
        ShowHelpLanguage(true);

    private void ShowHelpLanguage(bool showPersian)
    {
        // Stores the chosen language so that reopening Help keeps it, and refreshes the shortcut
        // labels in the section being shown.
        _showPersianHelp = showPersian;
        HelpPageTitle.Text = showPersian ? "راهنما" : "Help";
        HelpEnglishContent.Visibility = showPersian ? Visibility.Collapsed : Visibility.Visible;
        HelpPersianContent.Visibility = showPersian ? Visibility.Visible : Visibility.Collapsed;
        HelpEnglishButton.Style = (Style)FindResource(showPersian ? "SegmentButton" : "ActiveSegmentButton");
        HelpPersianButton.Style = (Style)FindResource(showPersian ? "ActiveSegmentButton" : "SegmentButton");
        UpdateHelpShortcutLabels(_getHotkeys());
        PageHelp.ScrollToTop();
    }

    private async void OnRestoreApplicationFontsClicked(object sender, RoutedEventArgs e)
    {
        if (_applicationFontsBusy)
        {
            return;
        }

        // Same selection rule as apply: checked and applicable targets only.
        var selectedIds = _applicationFontTargets
            .Where(target => target.IsSelected && target.CanApply)
            .Select(target => target.Id)
            .ToArray();
        if (selectedIds.Length == 0)
        {
            ApplicationFontSummaryText.Text = "Select at least one available application.";
            return;
        }

        SetApplicationFontsBusy(true);
        try
        {
            // Same flow as apply, except that restore takes no font family.
            var result = await _applicationFontService.RestoreAsync(selectedIds);
            SetApplicationFontsBusy(false);
            await RefreshApplicationFontTargetsAsync();
            ApplicationFontSummaryText.Text = SummarizeApplicationFontResults(result, "Restored");
        }
        finally
        {
            SetApplicationFontsBusy(false);
        }
    }

    private async void OnRefreshApplicationFontsClicked(object sender, RoutedEventArgs e)
    {
        // A click during another font operation does nothing.
        if (!_applicationFontsBusy)
        {
            await RefreshApplicationFontTargetsAsync();
        }
    }

    private void OnSelectAllApplicationFontsChanged(object sender, RoutedEventArgs e)
    {
        // Ignored while the list is being rebuilt, because the checkbox is then set in code rather
        // than by the user.
        if (!_applicationFontsInitialized)
        {
            return;
        }

        var selected = SelectAllApplicationFontsCheckBox.IsChecked == true;
        // Targets that cannot apply keep their state. Items.Refresh then redraws the rows from the
        // changed items.
        foreach (var target in _applicationFontTargets.Where(target => target.CanApply))
        {
            target.IsSelected = selected;
        }

        ApplicationFontTargetsList.Items.Refresh();
    }

    private async Task RefreshApplicationFontTargetsAsync()
    {
        if (_applicationFontsBusy)
        {
            return;
        }

        // Remembers the checked ids, compared ignoring case, so that a refresh keeps the user's
        // choice.
        var selectedIds = _applicationFontTargets
            .Where(target => target.IsSelected)
            .Select(target => target.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Before the first load there is nothing to keep, so every applicable target starts
        // checked.
        var preserveSelection = _applicationFontsInitialized;
        SetApplicationFontsBusy(true);
        try
        {
            var snapshot = await _applicationFontService.InspectAsync(
                GetSelectedUiFontId(),
                thorough: false);
            // Example: after the first load, A and B are applicable and only A is checked; a
            // refresh keeps A checked and B unchecked. A target that cannot apply is never
            // checked.
            _applicationFontTargets = snapshot.Select(target => new ApplicationFontTargetItem
            {
                Id = target.Id,
                DisplayName = target.DisplayName,
                Scope = target.Scope,
                Status = target.Status,
                CanApply = target.CanApply,
                State = target.State,
                IsSelected = target.CanApply && (!preserveSelection || selectedIds.Contains(target.Id))
            }).ToArray();

            // The flag is lowered while the checkbox is set in code, so
            // OnSelectAllApplicationFontsChanged does not rewrite every row.
            _applicationFontsInitialized = false;
            ApplicationFontTargetsList.ItemsSource = _applicationFontTargets;
            var availableCount = _applicationFontTargets.Count(target => target.CanApply);
            var selectedCount = _applicationFontTargets.Count(target =>
                target.CanApply && target.IsSelected);
            SelectAllApplicationFontsCheckBox.IsEnabled = availableCount > 0;
            // Checked only when every applicable target is checked. With no applicable targets the
            // checkbox is unchecked and disabled.
            SelectAllApplicationFontsCheckBox.IsChecked = availableCount > 0
                && selectedCount == availableCount;
            _applicationFontsInitialized = true;

            var manualCount = _applicationFontTargets.Count(target =>
                target.State == ApplicationFontTargetState.ManualSetup);
            var missingCount = _applicationFontTargets.Count(target =>
                target.State == ApplicationFontTargetState.NotInstalled);
            // Example: 3 applicable targets, 1 needing manual setup and 2 not installed give "3
            // supported, 1 manual, 2 not installed".
            ApplicationFontSummaryText.Text = $"{availableCount} supported, {manualCount} manual, {missingCount} not installed";
        }
        finally
        {
            // Runs even if InspectAsync throws, so the flag comes back up and the buttons do not
            // stay disabled.
            _applicationFontsInitialized = true;
            SetApplicationFontsBusy(false);
        }
    }

    private string GetSelectedUiFontId() =>
        TypingFontFamilyComboBox.SelectedItem as string
            ?? "Shabnam";

    /// <summary>
    /// Any state other than Applied, Written, RestartRequired, Ready (restored) or CloseApplication
    /// counts as failed. Example: Applied, Ready, CloseApplication and two others give "Applied: 2,
    /// close app: 1, failed: 2". Parts with a zero count are left out, and an empty list gives "Applied:
    /// 0".
    /// </summary>
    private static string SummarizeApplicationFontResults(
        IReadOnlyList<ApplicationFontTargetInfo> results,
        string action)
    {
        var succeeded = results.Count(result => result.State is
            ApplicationFontTargetState.Applied or
            ApplicationFontTargetState.Written or
            ApplicationFontTargetState.RestartRequired or
            ApplicationFontTargetState.Ready);
        var closeApplication = results.Count(result =>
            result.State == ApplicationFontTargetState.CloseApplication);
        // Failed is whatever remains once the success and close-app groups are counted.
        var failed = results.Count - succeeded - closeApplication;
        var parts = new List<string> { $"{action}: {succeeded}" };
        if (closeApplication > 0)
        {
            parts.Add($"close app: {closeApplication}");
        }
        if (failed > 0)
        {
            parts.Add($"failed: {failed}");
        }

        return string.Join(", ", parts);
    }

    private void SetApplicationFontsBusy(bool busy)
    {
        // Apply, restore and select-all also need at least one applicable target, while refresh
        // needs only not being busy. The summary is replaced on entering busy, and callers set it
        // again on leaving.
        _applicationFontsBusy = busy;
        var hasSelectableApplication = _applicationFontTargets.Any(target => target.CanApply);
        ApplyApplicationFontsButton.IsEnabled = !busy && hasSelectableApplication;
        RestoreApplicationFontsButton.IsEnabled = !busy && hasSelectableApplication;
        RefreshApplicationFontsButton.IsEnabled = !busy;
        SelectAllApplicationFontsCheckBox.IsEnabled = !busy && hasSelectableApplication;
        ApplicationFontTargetsList.IsEnabled = !busy;
        if (busy)
        {
            ApplicationFontSummaryText.Text = "Checking application settings...";
        }
    }

    private void OnEnableClicked(object sender, RoutedEventArgs e)
    {
        // Tells the host first, then redraws the status area to match.
        var enabled = EnableCheckBox.IsChecked == true;
        _onEnabledChanged(enabled);
        UpdateEnabledUi(enabled);
    }

    private void OnMixedDirectionClicked(object sender, RoutedEventArgs e)
    {
        _onMixedDirectionStabilizationChanged(MixedDirectionCheckBox.IsChecked == true);
    }

    private void OnPersianAmountChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        _onPersianAmountFormattingChanged(PersianAmountCheckBox.IsChecked == true);
    }

    internal void OnQuickStatusClicked(object sender, RoutedEventArgs e)
    {
        // Toggles from the host's stored state, not from the checkbox, so it gives the right
        // result when called from outside the settings page. It is internal, so other code in the
        // assembly can call it.
        var enabled = !_getEnabled();
        _onEnabledChanged(enabled);
        UpdateEnabledUi(enabled);
    }

    private void UpdateEnabledUi(bool enabled)
    {
        // Also sets the checkbox, keeping it in step when the state changes through the quick
        // status button. Setting IsChecked in code does not raise Click, so OnEnableClicked is not
        // entered again.
        EnableCheckBox.IsChecked = enabled;
        StatusTextBlock.Text = enabled ? "Active" : "Paused";
        var accent = (Brush)FindResource(enabled ? "AccentBrush" : "WarmBrush");
        var accentSoft = (Brush)FindResource(enabled ? "AccentSoftBrush" : "WarmSoftBrush");
        StatusIndicator.Fill = accent;
        StatusTextBlock.Foreground = accent;
        StatusActionText.Text = enabled ? "Click to pause" : "Click to resume";
        StatusPowerIcon.Foreground = Brushes.White;
        StatusPowerSurface.Background = accent;
        QuickStatusButton.Background = accentSoft;
        QuickStatusButton.BorderBrush = accent;
        QuickStatusButton.ToolTip = enabled ? "Turn CoCo Typing off" : "Turn CoCo Typing on";
        // Sets the accessible name to the action the button will take next.
        AutomationProperties.SetName(
            QuickStatusButton,
            enabled ? "Pause CoCo Typing" : "Activate CoCo Typing");
    }

    private void OnWebsiteNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link with the shell's default handler and marks the event handled, so the
        // hyperlink does not try to navigate on its own.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OnAzureSetupHelpClicked(object sender, RoutedEventArgs e)
    {
        // Shows the setup help as a modal dialog owned by this window.
        var window = new AzureTranslationHelpWindow
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void OnLicenseOpen(object sender, RoutedEventArgs e)
    {
        // The license file is looked for next to the executable. If it is missing, the click does
        // nothing.
        var path = Path.Combine(AppContext.BaseDirectory, "LICENSE.txt");
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    private void OnSaveShortcutsClicked(object sender, RoutedEventArgs e)
    {
        // The three shortcuts this window doesn't show keep their values.
        var newSettings = _activeHotkeys with
        {
            ConvertPreviousWord = ConvertPreviousWordShortcut.Text.Trim(),
            UndoLastConversion = UndoShortcut.Text.Trim(),
            ToggleSelectedText = ToggleSelectionShortcut.Text.Trim(),
            AddSelectedToDictionary = AddSelectionShortcut.Text.Trim(),
            TranslateSelectedText = TranslateSelectionShortcut.Text.Trim(),
            ConvertNonDictionaryWords = ConvertNonDictionaryWordsShortcut.Text.Trim()
        };

        // The current set is unregistered first so that the new set can reuse a chord the old set
        // held under another id. If any registration fails, the partial new set is dropped and the
        // old one is registered again. Settings are stored only after all six succeed.
        var oldSettings = _activeHotkeys;
        UnregisterHotkeys();
        if (!TryRegisterHotkeys(newSettings, out var error))
        {
            UnregisterHotkeys();
            // The rollback's own result is ignored. The user sees the error from the new set.
            _ = TryRegisterHotkeys(oldSettings, out _);
            ShortcutStatusText.Text = error;
            return;
        }

        _activeHotkeys = newSettings;
        _onHotkeysChanged(newSettings);
        // Help labels follow the saved set, not the field text.
        UpdateHelpShortcutLabels(newSettings);
        ShortcutStatusText.Text = "Shortcuts saved";
    }

    private void OnShortcutRecorderClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox target)
        {
            return;
        }

        // Marked handled so that the click opens the recorder instead of putting a caret in the
        // text box.
        e.Handled = true;
        OpenShortcutRecorder(target);
    }

    private void OnShortcutRecorderFieldPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. The overlay
        // handler unwraps keys the same way.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only Enter or Space on a field opens the recorder, which gives keyboard users the same
        // access as a click. Other keys pass through.
        if (key is not (Key.Enter or Key.Space) || sender is not TextBox target)
        {
            return;
        }

        e.Handled = true;
        OpenShortcutRecorder(target);
    }

    private void OpenShortcutRecorder(TextBox target)
    {
        // A second open while recording is ignored.
        if (_isCapturingShortcut)
        {
            return;
        }

        _shortcutCaptureTarget = target;
        _pendingShortcut = null;
        _isCapturingShortcut = true;
        // Global shortcuts are released while recording, so pressing an existing chord reaches the
        // overlay instead of firing as a hotkey. CloseShortcutRecorder registers them again.
        UnregisterHotkeys();
        // The field's Tag names the command in the dialog and in the duplicate message.
        ShortcutRecorderActionText.Text =
            target.Tag as string ?? "Keyboard command";
        ShortcutRecorderCurrentText.Text = target.Text;
        ShortcutRecorderValueText.Text = "Press keys...";
        ShortcutRecorderFeedbackText.Foreground = (Brush)FindResource("MutedBrush");
        ShortcutRecorderFeedbackText.Text = "Escape also cancels recording.";
        UseRecordedShortcutButton.IsEnabled = false;
        ShortcutRecorderOverlay.Visibility = Visibility.Visible;
        // Focus is set at Input priority so that it happens after the overlay has been made
        // visible and laid out.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ShortcutRecorderOverlay.Focus();
            Keyboard.Focus(ShortcutRecorderOverlay);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnShortcutRecorderOverlayPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            e.Handled = true;
            CloseShortcutRecorder("Shortcut recording cancelled");
            return;
        }

        // Let keyboard-selected recorder buttons retain normal Enter/Space
        // activation; in every other case the overlay records the shortcut.
        if (Keyboard.FocusedElement is Button)
        {
            return;
        }

        e.Handled = true;
        // A lone modifier only updates the preview. A shortcut also needs a key that is not a
        // modifier.
        if (HotkeyGesture.IsModifierKey(key))
        {
            ShortcutRecorderValueText.Text = FormatModifierPreview(Keyboard.Modifiers);
            ShortcutRecorderFeedbackText.Foreground = (Brush)FindResource("MutedBrush");
            ShortcutRecorderFeedbackText.Text = "Keep holding the modifier keys and press one more key.";
            return;
        }

        // TryFormat turns the key and modifiers into the stored text form, or gives the reason the
        // chord is not allowed. A rejected chord clears any pending one and disables Use.
        if (!HotkeyGesture.TryFormat(key, Keyboard.Modifiers, out var shortcut, out var error))
        {
            _pendingShortcut = null;
            UseRecordedShortcutButton.IsEnabled = false;
            ShortcutRecorderValueText.Text = "Press keys...";
            ShortcutRecorderFeedbackText.Foreground = (Brush)FindResource("WarmBrush");
            ShortcutRecorderFeedbackText.Text = error;
            return;
        }

        // The duplicate check compares against the other fields' current text, including unsaved
        // edits, trimmed and ignoring case. The target field itself is skipped, so recording the
        // chord it already has is allowed.
        var duplicate = GetShortcutFields()
            .FirstOrDefault(field =>
                !ReferenceEquals(field, _shortcutCaptureTarget) &&
                string.Equals(field.Text.Trim(), shortcut, StringComparison.OrdinalIgnoreCase));
        if (duplicate is not null)
        {
            _pendingShortcut = null;
            UseRecordedShortcutButton.IsEnabled = false;
            // The display puts spaces around each plus sign, so "Ctrl+Alt+K" shows as "Ctrl + Alt
            // + K". The pending value keeps the compact form.
            ShortcutRecorderValueText.Text = shortcut.Replace(
                "+",
                " + ",
                StringComparison.Ordinal);
            ShortcutRecorderFeedbackText.Foreground = (Brush)FindResource("WarmBrush");
            ShortcutRecorderFeedbackText.Text =
                $"Already used by {duplicate.Tag}.";
            return;
        }

        _pendingShortcut = shortcut;
        ShortcutRecorderValueText.Text = shortcut.Replace(
            "+",
            " + ",
            StringComparison.Ordinal);
        ShortcutRecorderFeedbackText.Foreground = (Brush)FindResource("AccentBrush");
        ShortcutRecorderFeedbackText.Text = "Shortcut ready.";
        UseRecordedShortcutButton.IsEnabled = true;
    }

    private void OnCancelShortcutRecorderClicked(object sender, RoutedEventArgs e) =>
        CloseShortcutRecorder("Shortcut recording cancelled");

    private void OnUseRecordedShortcutClicked(object sender, RoutedEventArgs e)
    {
        // Does nothing without a target or a valid pending chord, which keeps Use from clearing a
        // field.
        if (_shortcutCaptureTarget is null || string.IsNullOrWhiteSpace(_pendingShortcut))
        {
            return;
        }

        var shortcut = _pendingShortcut;
        // Writes the chord into the field only. It is registered when the user saves.
        _shortcutCaptureTarget.Text = shortcut;
        CloseShortcutRecorder($"Captured {shortcut}. Save shortcuts to apply changes.");
    }

    private void CloseShortcutRecorder(string status)
    {
        ShortcutRecorderOverlay.Visibility = Visibility.Collapsed;
        _shortcutCaptureTarget = null;
        _pendingShortcut = null;
        _isCapturingShortcut = false;
        Keyboard.ClearFocus();
        ShortcutStatusText.Foreground = (Brush)FindResource("AccentBrush");
        ShortcutStatusText.Text = status;
        // Registers the saved set again, not the fields' text, so a captured but unsaved chord is
        // not active yet. On failure the status is replaced by the error in the warning colour.
        UnregisterHotkeys();
        if (!TryRegisterHotkeys(_activeHotkeys, out var error))
        {
            ShortcutStatusText.Foreground = (Brush)FindResource("WarmBrush");
            ShortcutStatusText.Text = error;
        }
    }

    /// <summary>
    /// The six fields in the same order as the registration table. They are used for the duplicate
    /// check.
    /// </summary>
    private IReadOnlyList<TextBox> GetShortcutFields() =>
    [
        ConvertPreviousWordShortcut,
        UndoShortcut,
        ToggleSelectionShortcut,
        AddSelectionShortcut,
        TranslateSelectionShortcut,
        ConvertNonDictionaryWordsShortcut
    ];

    private static string FormatModifierPreview(ModifierKeys modifiers)
    {
        // Example: Ctrl and Shift held give "Ctrl + Shift + ...". The order is always Ctrl, Alt,
        // Shift, Win, and no modifiers give the default prompt.
        var parts = new List<string>(4);
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }
        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }
        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }
        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        return parts.Count == 0
            ? "Press keys..."
            : string.Join(" + ", parts) + " + ...";
    }

    /// <summary>
    /// Snapshot of the six chords, set as the Content of the visible help section so that it can
    /// show the current shortcuts.
    /// </summary>
    private sealed record HelpShortcutLabels(
        string ConvertPreviousWord,
        string UndoLastConversion,
        string ToggleSelectedText,
        string AddSelectedToDictionary,
        string TranslateSelectedText,
        string ConvertNonDictionaryWords);

    private void OnAddWordClicked(object sender, RoutedEventArgs e)
    {
        // Input is split into terms first. Empty input, or input made only of separators, is
        // rejected before either branch.
        var terms = SplitTerms(NewWordBox.Text);
        if (terms.Count == 0)
        {
            DictStatusText.Text = "Enter one or more words";
            return;
        }

        if (_editingEntryId is { } editingId)
        {
            // An edit replaces exactly one entry, so more than one term is refused.
            if (terms.Count != 1)
            {
                DictStatusText.Text = "Edit one word at a time";
                return;
            }

            // The entry is fetched again because it may have been removed since editing began, for
            // example by a delete-all.
            var original = _userDictionaryService.GetAll()
                .FirstOrDefault(entry => entry.Id == editingId);
            if (original is null)
            {
                CancelDictionaryEdit();
                DictStatusText.Text = "The word no longer exists";
                return;
            }

            var selectedLanguage = GetSelectedLanguage();
            // With no language chosen, the language is detected from the term.
            var language = selectedLanguage ?? UserDictionaryService.DetectLanguage(terms[0]);
            var changedLanguage = language != original.Language;
            // PreventConversion is recomputed only when the language changes: moving to English
            // turns it on, and moving to any other language turns it off. Otherwise the entry
            // keeps its flag.
            var edited = original with
            {
                Term = terms[0],
                Language = language,
                PreventConversion = changedLanguage
                    ? language == EntryLanguage.English
                    : original.PreventConversion
            };
            // Update returns false when another entry already has this term. The editor stays open
            // so the user can change the word.
            var updated = _userDictionaryService.Update(edited);
            if (!updated)
            {
                DictStatusText.Text = "Another entry already uses this word";
                return;
            }

            CancelDictionaryEdit();
            RefreshWordList();
            DictStatusText.Text = "Updated " + edited.Term;
            return;
        }

        // AddTerms returns how many terms were new, so 0 means every term was already present. The
        // box is cleared either way.
        var added = _userDictionaryService.AddTerms(terms, GetSelectedLanguage());
        NewWordBox.Clear();
        RefreshWordList();
        DictStatusText.Text = added == 0
            ? "Already in dictionary"
            : $"Added {added} word{(added == 1 ? string.Empty : "s")}";
    }

    private void OnDictionaryWordsViewClicked(object sender, RoutedEventArgs e)
    {
        ShowDictionaryView(showReviewWords: false);
    }

    private void OnDictionaryReviewViewClicked(object sender, RoutedEventArgs e)
    {
        ShowDictionaryView(showReviewWords: true);
    }

    private void ShowDictionaryView(bool showReviewWords)
    {
        // Switches eight panels between the word set and the review set.
        _showReviewWords = showReviewWords;

        DictionaryAddPanel.Visibility = showReviewWords
            ? Visibility.Collapsed
            : Visibility.Visible;
        DictionaryToolbar.Visibility = showReviewWords
            ? Visibility.Collapsed
            : Visibility.Visible;
        DictionaryGridPanel.Visibility = showReviewWords
            ? Visibility.Collapsed
            : Visibility.Visible;
        DictionaryFooter.Visibility = showReviewWords
            ? Visibility.Collapsed
            : Visibility.Visible;
        DictionaryReviewSettingsPanel.Visibility = showReviewWords
            ? Visibility.Visible
            : Visibility.Collapsed;
        DictionaryReviewToolbar.Visibility = showReviewWords
            ? Visibility.Visible
            : Visibility.Collapsed;
        DictionaryReviewGridPanel.Visibility = showReviewWords
            ? Visibility.Visible
            : Visibility.Collapsed;
        DictionaryReviewFooter.Visibility = showReviewWords
            ? Visibility.Visible
            : Visibility.Collapsed;

        DictionaryWordsViewButton.Style = (Style)FindResource(showReviewWords
            ? "SegmentButton"
            : "ActiveSegmentButton");
        DictionaryReviewViewButton.Style = (Style)FindResource(showReviewWords
            ? "ActiveSegmentButton"
            : "SegmentButton");

        // Switching to review cancels an open edit, because the add panel is hidden. Each switch
        // refreshes the list it shows.
        if (showReviewWords)
        {
            CancelDictionaryEdit();
            RefreshReviewWordList();
        }
        else
        {
            RefreshWordList();
        }
    }

    private void OnAutoAddForcedConversionsChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        var enabled = AutoAddForcedConversionsCheckBox.IsChecked == true;
        _onAutoAddForcedConversionsChanged(enabled);
        // Turning learning off only reports the change. Turning it on also adds every waiting
        // candidate at once.
        if (!enabled)
        {
            ReviewStatusText.Text = "Automatic learning is off";
            return;
        }

        var candidates = _manualConversionReviewService.GetAll();
        var added = AddReviewCandidates(candidates);
        // Example: 4 waiting candidates with 1 already in the dictionary give "added 3 words".
        ReviewStatusText.Text = candidates.Count == 0
            ? "Automatic learning is on"
            : $"Automatic learning is on; added {added} word{(added == 1 ? string.Empty : "s")}";
    }

    private void OnDictionaryReviewSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The filter is applied on each keystroke, unlike the debounced word search. It is ignored
        // while the review view is hidden.
        if (IsLoaded && _showReviewWords)
        {
            RefreshReviewWordList();
        }
    }

    private void OnReviewWordSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateReviewActionState();
    }

    private void OnRowSelectionCheckBoxPreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // The visible checkbox is part of the row content, while DataGrid owns
        // row selection. Toggle that row explicitly so a mouse click updates an
        // individual selection without requiring ctrl+click.
        if (sender is not CheckBox checkBox ||
            ItemsControl.ContainerFromElement(null, checkBox) is not DataGridRow row)
        {
            return;
        }

        row.IsSelected = !row.IsSelected;
        checkBox.Focus();
        e.Handled = true;

        // The handler serves both grids, so it finds the grid that owns the row and updates that
        // grid's buttons.
        if (ItemsControl.ItemsControlFromItemContainer(row) ==
            (ItemsControl)ReviewWordDataGrid)
        {
            UpdateReviewActionState();
        }
        else
        {
            UpdateDictionaryActionState();
        }
    }

    private void OnSelectAllReviewWordsClicked(object sender, RoutedEventArgs e)
    {
        // Only the checked state selects every visible row. Unchecked or indeterminate clears the
        // selection.
        if (SelectAllReviewWordsCheckBox.IsChecked == true)
        {
            ReviewWordDataGrid.SelectAll();
        }
        else
        {
            ReviewWordDataGrid.UnselectAll();
        }

        UpdateReviewActionState();
    }

    private void OnAddSelectedReviewWordsClicked(object sender, RoutedEventArgs e)
    {
        // Added can be lower than reviewed. Every selected word leaves the queue, but only words
        // not already in the dictionary count as added: 3 selected with 1 present give "Added 2;
        // reviewed 3".
        var selected = ReviewWordDataGrid.SelectedItems
            .Cast<ManualConversionCandidate>()
            .ToArray();
        var added = AddReviewCandidates(selected);
        ReviewStatusText.Text = selected.Length == 0
            ? "Select one or more words"
            : $"Added {added}; reviewed {selected.Length}";
    }

    private void OnAddAllReviewWordsClicked(object sender, RoutedEventArgs e)
    {
        // Uses the whole queue and ignores the search filter.
        var candidates = _manualConversionReviewService.GetAll();
        var added = AddReviewCandidates(candidates);
        ReviewStatusText.Text = candidates.Count == 0
            ? "No words are waiting"
            : $"Added {added}; reviewed all {candidates.Count}";
    }

    private void OnRemoveSelectedReviewWordsClicked(object sender, RoutedEventArgs e)
    {
        var selected = ReviewWordDataGrid.SelectedItems
            .Cast<ManualConversionCandidate>()
            .ToArray();
        // Removes words from the review queue only. Nothing is added to the dictionary.
        var removed = _manualConversionReviewService.RemoveMany(selected.Select(candidate => candidate.Id));
        RefreshReviewWordList();
        ReviewStatusText.Text = removed == 0
            ? "Select one or more words"
            : $"Removed {removed} review word{(removed == 1 ? string.Empty : "s")}";
    }

    private void OnClearReviewWordsClicked(object sender, RoutedEventArgs e)
    {
        // An empty queue returns before the prompt.
        var count = _manualConversionReviewService.GetAll().Count;
        if (count == 0)
        {
            return;
        }

        // The prompt defaults to No, so pressing Enter keeps the list.
        var result = MessageBox.Show(
            this,
            $"Clear all {count} words waiting for review?",
            "Clear review words",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        var cleared = _manualConversionReviewService.Clear();
        RefreshReviewWordList();
        ReviewStatusText.Text = $"Cleared {cleared} review word{(cleared == 1 ? string.Empty : "s")}";
    }

    private int AddReviewCandidates(IReadOnlyCollection<ManualConversionCandidate> candidates)
    {
        // An empty collection returns 0 without touching either service.
        if (candidates.Count == 0)
        {
            return 0;
        }

        // Each candidate's PersianWord is added as Persian.
        var added = _userDictionaryService.AddTerms(
            candidates.Select(candidate => candidate.PersianWord),
            EntryLanguage.Persian);
        // Every candidate leaves the queue, whether or not its word was new. The word list is
        // marked stale instead of being reloaded now.
        _manualConversionReviewService.RemoveMany(candidates.Select(candidate => candidate.Id));
        _dictionaryLoaded = false;
        RefreshReviewWordList();
        return added;
    }

    private void OnManualConversionReviewChanged(object? sender, EventArgs e)
    {
        // Posts the work to the window's dispatcher, so the handler works whichever thread raises
        // Changed. The count always updates; the list updates only when the review view is on
        // screen.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateReviewWordCount();
            if (_showReviewWords && PageDictionary.Visibility == Visibility.Visible)
            {
                RefreshReviewWordList();
            }
        });
    }

    private void RefreshReviewWordList()
    {
        // The grid shows the filtered queue, while the count badge shows the unfiltered total.
        var candidates = _manualConversionReviewService.GetAll(DictionaryReviewSearchBox.Text);
        ReviewWordDataGrid.ItemsSource = candidates;
        UpdateReviewWordCount();
        UpdateReviewActionState();
    }

    private void UpdateReviewWordCount()
    {
        var count = _manualConversionReviewService.GetAll().Count;
        DictionaryReviewCountText.Text = count.ToString("N0", CultureInfo.CurrentCulture);
    }

    private void UpdateReviewActionState()
    {
        var visibleCount = ReviewWordDataGrid.Items.Count;
        var selectedCount = ReviewWordDataGrid.SelectedItems.Count;

        SelectAllReviewWordsCheckBox.IsEnabled = visibleCount > 0;
        // Three-state select-all: nothing selected gives unchecked, every visible row gives
        // checked, and anything in between gives indeterminate. For example, 2 of 5 selected gives
        // null.
        SelectAllReviewWordsCheckBox.IsChecked = selectedCount == 0
            ? false
            : selectedCount == visibleCount
                ? true
                : null;

        AddSelectedReviewWordsButton.IsEnabled = selectedCount > 0;
        RemoveSelectedReviewWordsButton.IsEnabled = selectedCount > 0;
        AddAllReviewWordsButton.IsEnabled = visibleCount > 0;
        // Clear looks at the whole queue, so it stays enabled even when the filter hides every
        // row.
        ClearReviewWordsButton.IsEnabled = _manualConversionReviewService.GetAll().Count > 0;

        ReviewSelectionStatusText.Text = selectedCount == 0
            ? $"{visibleCount:N0} word{(visibleCount == 1 ? string.Empty : "s")} waiting"
            : $"{selectedCount} selected";
    }

    private void OnAddSelectedWordClicked(object sender, RoutedEventArgs e)
    {
        // Runs the same callback as the add-selection hotkey. Any open edit is cancelled first so
        // that the box does not keep a stale edit.
        CancelDictionaryEdit();
        var added = _onAddSelectedToDictionary();
        RefreshWordList();
        DictStatusText.Text = added == 0
            ? "No new selected words"
            : $"Added {added} selected word{(added == 1 ? string.Empty : "s")}";
    }

    private void OnRemoveWordClicked(object sender, RoutedEventArgs e)
    {
        // Built-in rows are filtered out before the prompt, which counts only personal words.
        var selected = WordDataGrid.SelectedItems
            .Cast<DictionaryCatalogItem>()
            .ToList();
        var userItems = selected
            .Where(item => !item.IsBuiltIn)
            .ToList();
        // Built-in entries remain part of the catalog and are deliberately
        // non-deletable.
        if (userItems.Count == 0)
        {
            DictStatusText.Text = "Built-in words are read-only";
            return;
        }

        var result = MessageBox.Show(
            this,
            $"Delete {userItems.Count} selected personal word{(userItems.Count == 1 ? string.Empty : "s")}? This cannot be undone.",
            "Delete dictionary words",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        var removed = _userDictionaryService.RemoveMany(userItems.Select(
            item => item.UserEntryId!.Value));
        // If the entry being edited was deleted, the editor is reset so that Save cannot target a
        // missing id.
        if (_editingEntryId is { } editingId &&
            userItems.Any(item => item.UserEntryId == editingId))
        {
            CancelDictionaryEdit();
        }
        RefreshWordList();
        // Example: 5 selected rows with 2 built-in give "Deleted 3; kept 2 built-in words".
        var skipped = selected.Count - userItems.Count;
        DictStatusText.Text = skipped == 0
            ? $"Deleted {removed} word{(removed == 1 ? string.Empty : "s")}"
            : $"Deleted {removed}; kept {skipped} built-in word{(skipped == 1 ? string.Empty : "s")}";
    }

    private void OnRemoveAllWordsClicked(object sender, RoutedEventArgs e)
    {
        // Counts personal words only; built-in words are never deleted. An empty dictionary skips
        // the prompt.
        var count = _userDictionaryService.GetAll().Count;
        if (count == 0)
        {
            return;
        }

        var result = MessageBox.Show(
            this,
            $"Delete all {count} personal dictionary words? This cannot be undone.",
            "Delete all dictionary words",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Any open edit is cancelled because its entry is gone.
        var removed = _userDictionaryService.Clear();
        CancelDictionaryEdit();
        RefreshWordList();
        DictStatusText.Text = $"Deleted all {removed} words";
    }

    private void OnSelectAllWordsClicked(object sender, RoutedEventArgs e)
    {
        // Works as a toggle: when every row on the page is selected it clears them, otherwise it
        // selects every row on the current page only.
        var allSelected = WordDataGrid.Items.Count > 0
            && WordDataGrid.SelectedItems.Count == WordDataGrid.Items.Count;
        if (allSelected)
        {
            WordDataGrid.UnselectAll();
        }
        else
        {
            WordDataGrid.SelectAll();
        }
    }

    private void OnSelectAllCheckBoxClicked(object sender, RoutedEventArgs e)
    {
        if (SelectAllWordsCheckBox.IsChecked == true)
        {
            WordDataGrid.SelectAll();
        }
        else
        {
            WordDataGrid.UnselectAll();
        }

        UpdateDictionaryActionState();
    }

    private void OnEditWordClicked(object sender, RoutedEventArgs e)
    {
        // Editing needs exactly one selected row. The built-in check happens in
        // BeginDictionaryEdit.
        if (WordDataGrid.SelectedItems.Count != 1 ||
            WordDataGrid.SelectedItem is not DictionaryCatalogItem item)
        {
            DictStatusText.Text = "Select one word to edit";
            return;
        }

        BeginDictionaryEdit(item);
    }

    private void OnWordListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click edits only when exactly one row is selected. Otherwise it does nothing
        // and shows no message.
        if (WordDataGrid.SelectedItems.Count == 1 &&
            WordDataGrid.SelectedItem is DictionaryCatalogItem item)
        {
            BeginDictionaryEdit(item);
        }
    }

    private void BeginDictionaryEdit(DictionaryCatalogItem item)
    {
        // Catalog rows carry only the user entry id, so the full entry is fetched and the editor
        // starts from current data. If the entry is gone, nothing happens.
        if (item.IsBuiltIn || item.UserEntryId is not { } id)
        {
            DictStatusText.Text = "Built-in words are read-only";
            return;
        }

        if (_userDictionaryService.GetAll().FirstOrDefault(
                candidate => candidate.Id == id) is { } entry)
        {
            BeginDictionaryEdit(entry);
        }
    }

    private void BeginDictionaryEdit(DictionaryEntry entry)
    {
        // Turns the add button into a save button and sets the language box to the entry's
        // language. CancelDictionaryEdit reverses each of these changes.
        _editingEntryId = entry.Id;
        NewWordBox.Text = entry.Term;
        SelectDictionaryLanguage(entry.Language);
        AddWordsIcon.Text = "\uE73E";
        AddWordsLabel.Text = "Save changes";
        CancelEditButton.Visibility = Visibility.Visible;
        NewWordBox.Focus();
        NewWordBox.SelectAll();
        DictStatusText.Text = "Editing " + entry.Term;
    }

    private void OnCancelEditClicked(object sender, RoutedEventArgs e)
    {
        CancelDictionaryEdit();
        DictStatusText.Text = "Edit cancelled";
    }

    private void CancelDictionaryEdit()
    {
        // Leaves edit mode: clears the box, resets the language choice to the first item and
        // restores the add button.
        _editingEntryId = null;
        NewWordBox.Clear();
        NewWordLanguage.SelectedIndex = 0;
        AddWordsIcon.Text = "\uE710";
        AddWordsLabel.Text = "Add words";
        CancelEditButton.Visibility = Visibility.Collapsed;
    }

    private void OnWordSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDictionaryActionState();
    }

    private void OnDictionarySearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Stop then Start restarts the 180 ms interval, so each change postpones the query.
        _dictionarySearchTimer.Stop();
        _dictionarySearchTimer.Start();
    }

    private void OnDictionaryLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }
        // A new language filter starts from the first page, because the old page index may not
        // exist in the narrowed results.
        _dictionaryPageIndex = 0;
        RefreshWordList();
    }

    private void OnPreviousDictionaryPageClicked(object sender, RoutedEventArgs e)
    {
        // Nothing happens on the first page.
        if (_dictionaryPageIndex == 0)
        {
            return;
        }

        _dictionaryPageIndex--;
        RefreshWordList();
    }

    private void OnNextDictionaryPageClicked(object sender, RoutedEventArgs e)
    {
        // Nothing happens on the last page. The initial empty page has PageCount 0, so this also
        // does nothing before the first load.
        if (_dictionaryPageIndex + 1 >= _dictionaryPage.PageCount)
        {
            return;
        }

        _dictionaryPageIndex++;
        RefreshWordList();
    }

    private void OnImportDictionaryClicked(object sender, RoutedEventArgs e)
    {
        // A dialog invocation is not enough evidence by itself: callers need to
        // know whether it was reached, whether a file was chosen, and whether
        // the merge completed. Use that trail to diagnose user-reported reports
        // without adding UI or touching dictionary contents.
        LogDictionaryImport("Import command invoked.");
        // CheckFileExists and single selection mean Import always receives one existing path.
        var dialog = new OpenFileDialog
        {
            Title = "Import dictionary",
            Filter = "Dictionary files (*.json;*.csv;*.txt)|*.json;*.csv;*.txt|CoCo Typing JSON (*.json)|*.json|CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt",
            CheckFileExists = true,
            Multiselect = false
        };

        var result = dialog.ShowDialog(this);
        LogDictionaryImport($"File dialog completed with result {result}.");
        if (result != true)
        {
            return;
        }

        try
        {
            // Import merges the file into the user dictionary and returns added, duplicate and
            // invalid counts. The status is built from the non-zero parts, for example "Imported
            // 10; skipped 2 duplicates; ignored 1 invalid row".
            var importResult = _dictionaryImportService.Import(
                dialog.FileName,
                _userDictionaryService);
            RefreshWordList();

            var parts = new List<string>
            {
                $"Imported {importResult.AddedCount}"
            };
            if (importResult.DuplicateCount > 0)
            {
                parts.Add($"skipped {importResult.DuplicateCount} duplicate{(importResult.DuplicateCount == 1 ? string.Empty : "s")}");
            }
            if (importResult.InvalidCount > 0)
            {
                parts.Add($"ignored {importResult.InvalidCount} invalid row{(importResult.InvalidCount == 1 ? string.Empty : "s")}");
            }

            DictStatusText.Text = string.Join("; ", parts);
            // The tooltip shows the first row error, or no tooltip when there were no errors.
            DictStatusText.ToolTip = importResult.Errors.FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and unsupported-path errors are reported here. Any other exception
            // propagates.
            DictStatusText.Text = "Import failed";
            DictStatusText.ToolTip = ex.Message;
            LogDictionaryImport("Import failed: " + ex.Message);
        }
    }

    private void OnExportDictionaryClicked(object sender, RoutedEventArgs e)
    {
        // Exports personal words only, sorted by term. An empty dictionary stops before the dialog
        // opens.
        var entries = _userDictionaryService.GetAll()
            .OrderBy(entry => entry.Term)
            .ToList();
        if (entries.Count == 0)
        {
            DictStatusText.Text = "The dictionary is empty";
            return;
        }

        // The suggested file name includes today's date. JSON is the default extension when the
        // user types none, and overwriting asks first.
        var dialog = new SaveFileDialog
        {
            Title = "Export dictionary",
            Filter = "CoCo Typing JSON (*.json)|*.json|CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt",
            DefaultExt = ".json",
            AddExtension = true,
            FileName = $"CoCo-Typing-dictionary-{DateTime.Now:yyyy-MM-dd}.json",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Export returns the number of entries written, and the tooltip keeps the file path.
            var count = _dictionaryExportService.Export(dialog.FileName, entries);
            DictStatusText.Text = $"Exported {count} word{(count == 1 ? string.Empty : "s")}";
            DictStatusText.ToolTip = dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            DictStatusText.Text = "Export failed";
            DictStatusText.ToolTip = ex.Message;
        }
    }

    private static void LogDictionaryImport(string message)
    {
        // Logging is on only when this environment variable names a file. Each call appends one
        // line with a round-trip timestamp.
        var logPath = Environment.GetEnvironmentVariable("SMARTINPUT_IMPORT_LOG_PATH");
        if (string.IsNullOrWhiteSpace(logPath))
        {
            return;
        }

        // Any write failure is swallowed, so diagnostics never break the import command.
        try
        {
            File.AppendAllText(logPath,
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static void LogShortcutDiagnostic(string message)
    {
        // Works like LogDictionaryImport but reads a separate variable. It logs shortcut
        // registration and dispatch.
        var logPath = Environment.GetEnvironmentVariable("SMARTINPUT_LOG_PATH");
        if (string.IsNullOrWhiteSpace(logPath))
        {
            return;
        }

        try
        {
            File.AppendAllText(logPath,
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private bool TryRegisterHotkeys(HotkeySettings settings, out string error)
    {
        error = string.Empty;
        // Global shortcuts are desktop integration, not core typing
        // behaviour.
        if (_hotkeyRegistrar is null)
        {
            return true;
        }

        // Pairs each id with a readable label used in error messages.
        var shortcuts = new[]
        {
            (ConvertPreviousWordHotkeyId, "Convert previous word", settings.ConvertPreviousWord),
            (UndoLastConversionHotkeyId, "Undo last conversion", settings.UndoLastConversion),
            (ToggleSelectedTextHotkeyId, "Toggle selected text", settings.ToggleSelectedText),
            (AddSelectedWordHotkeyId, "Add selection", settings.AddSelectedToDictionary),
            (TranslateSelectedTextHotkeyId, "Translate selected text", settings.TranslateSelectedText),
            (ConvertNonDictionaryWordsHotkeyId, "Convert non-dictionary words", settings.ConvertNonDictionaryWords)
        };

        // Each chord is parsed, rejected if its gesture already appears in this set, and then
        // registered, stopping at the first failure. Shortcuts registered before a failure stay
        // registered, so callers unregister afterwards.
        var parsedShortcuts = new HashSet<HotkeyGesture>();
        foreach (var (id, label, chord) in shortcuts)
        {
            if (!HotkeyGesture.TryParse(chord, out var gesture, out var parseError))
            {
                // Example message: "Undo last conversion: " followed by the parser's reason.
                error = $"{label}: {parseError}";
                return false;
            }

            // Register the parsed HotkeyGesture, not the typed text. Text such
            // as "Ctrl + Space" normalizes to the same value as "Ctrl+Space";
            // registering both lexical spellings would make the second native
            // RegisterHotKey call fail and roll back the whole save.
            if (!parsedShortcuts.Add(gesture))
            {
                error = $"Duplicate shortcut: {chord}";
                return false;
            }

            // Registration fails when the chord is already taken, for example by another program.
            if (!_hotkeyRegistrar.Register(id, gesture.Modifiers, gesture.VirtualKey))
            {
                error = $"Shortcut unavailable: {chord}";
                return false;
            }
        }

        return true;
    }

    private void UnregisterHotkeys()
    {
        // Releases all six ids, whether or not each one is currently registered.
        _hotkeyRegistrar?.Unregister(ConvertPreviousWordHotkeyId);
        _hotkeyRegistrar?.Unregister(UndoLastConversionHotkeyId);
        _hotkeyRegistrar?.Unregister(ToggleSelectedTextHotkeyId);
        _hotkeyRegistrar?.Unregister(AddSelectedWordHotkeyId);
        _hotkeyRegistrar?.Unregister(TranslateSelectedTextHotkeyId);
        _hotkeyRegistrar?.Unregister(ConvertNonDictionaryWordsHotkeyId);
    }

    private void LoadHotkeyFields(HotkeySettings settings)
    {
        // Fills the six fields from the settings. The help labels update only if Help is showing.
        ConvertPreviousWordShortcut.Text = settings.ConvertPreviousWord;
        UndoShortcut.Text = settings.UndoLastConversion;
        ToggleSelectionShortcut.Text = settings.ToggleSelectedText;
        AddSelectionShortcut.Text = settings.AddSelectedToDictionary;
        TranslateSelectionShortcut.Text = settings.TranslateSelectedText;
        ConvertNonDictionaryWordsShortcut.Text = settings.ConvertNonDictionaryWords;
        UpdateHelpShortcutLabels(settings);
    }

    private void UpdateHelpShortcutLabels(HotkeySettings settings)
    {
        // Help is hidden, so there is nothing to update. ShowHelpLanguage calls this method again
        // each time the page opens.
        if (PageHelp.Visibility != Visibility.Visible)
        {
            return;
        }

        var labels = new HelpShortcutLabels(
            settings.ConvertPreviousWord,
            settings.UndoLastConversion,
            settings.ToggleSelectedText,
            settings.AddSelectedToDictionary,
            settings.TranslateSelectedText,
            settings.ConvertNonDictionaryWords);
        // Only the visible language section gets the labels. The other section gets them when its
        // language is chosen.
        if (_showPersianHelp)
        {
            HelpPersianContent.Content = labels;
        }
        else
        {
            HelpEnglishContent.Content = labels;
        }
    }

    private void LoadTranslationSettings()
    {
        // The flag is set inside try/finally, so an exception while loading cannot leave saving
        // switched off.
        _loadingTranslationSettings = true;
        try
        {
            // Item sources are assigned before SelectedValue so that the stored values have items
            // to match.
            TranslationLanguageComboBox.ItemsSource = TranslationLanguageCatalog.Languages;
            TranslationModelComboBox.ItemsSource = TranslationModelCatalog.Models;
            TranslationProviderComboBox.ItemsSource = TranslationProviderCatalog.Providers;
            var settings = _translationFeature.GetSettings();
            TranslationEnabledCheckBox.IsChecked = settings.Enabled;
            TranslationProviderComboBox.SelectedValue = settings.Provider;
            TranslationLanguageComboBox.SelectedValue = settings.TargetLanguage;
            TranslationModelComboBox.SelectedValue = settings.ModelAlias;
            TranslationDirectionCheckBox.IsChecked = settings.UpdateParagraphDirection;
            TranslationUndoCheckBox.IsChecked = settings.UndoWithUndoShortcut;
            AzureRegionTextBox.Text = settings.AzureRegion;
            UpdateTranslationControls(settings.Enabled);
            UpdateTranslationProviderUi(settings);
        }
        finally
        {
            _loadingTranslationSettings = false;
        }
    }

    private void OnTranslationSettingChanged(object sender, RoutedEventArgs e)
    {
        SaveTranslationSettings();
    }

    private void OnTranslationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SaveTranslationSettings();
    }

    private void SaveTranslationSettings()
    {
        if (_loadingTranslationSettings || !IsLoaded)
        {
            return;
        }

        var current = _translationFeature.GetSettings();
        // An invalid region keeps the stored region instead of failing the save. The save-key and
        // test buttons report region errors.
        var regionValid = AzureTranslationConfiguration.TryNormalizeRegion(
            AzureRegionTextBox.Text,
            out var normalizedRegion,
            out _);
        // Combo boxes with no selection keep the current values.
        var settings = current with
        {
            Enabled = TranslationEnabledCheckBox.IsChecked == true,
            Provider = TranslationProviderComboBox.SelectedValue?.ToString()
                ?? current.Provider,
            TargetLanguage = TranslationLanguageComboBox.SelectedValue?.ToString()
                ?? current.TargetLanguage,
            ModelAlias = TranslationModelComboBox.SelectedValue?.ToString()
                ?? current.ModelAlias,
            UpdateParagraphDirection = TranslationDirectionCheckBox.IsChecked == true,
            UndoWithUndoShortcut = TranslationUndoCheckBox.IsChecked == true,
            AzureRegion = regionValid ? normalizedRegion : current.AzureRegion
        };
        _translationFeature.UpdateSettings(settings);
        UpdateTranslationControls(settings.Enabled);
        UpdateTranslationProviderUi(settings);
        if (!string.Equals(current.ModelAlias, settings.ModelAlias, StringComparison.Ordinal))
        {
            // Do not retain a readiness message for the previous model. The
            // service can confirm readiness only after inspecting the newly
            // selected model alias.
            TranslationModelStatusText.Text = "Check the selected model";
            TranslationSetupButton.Content = "Set up model";
            TranslationSetupButton.IsEnabled = true;
        }
    }

    private void UpdateTranslationControls(bool enabled)
    {
        TranslationLanguageComboBox.IsEnabled = enabled;
        TranslationProviderComboBox.IsEnabled = enabled;
        // The model box stays locked while a download runs, even when translation is enabled.
        TranslationModelComboBox.IsEnabled = enabled && _translationSetupCancellation is null;
        TranslationDirectionCheckBox.IsEnabled = enabled;
        TranslationUndoCheckBox.IsEnabled = enabled;
        AzureApiKeyBox.IsEnabled = enabled;
        AzureRegionTextBox.IsEnabled = enabled;
        SaveAzureCredentialButton.IsEnabled = enabled;
        // Testing also needs a stored credential.
        TestAzureConnectionButton.IsEnabled = enabled && _translationFeature.HasCloudCredential();
    }

    private void UpdateTranslationProviderUi(TranslationSettings settings)
    {
        // Only the provider id "azure", compared exactly, shows the cloud panel. Any other
        // provider shows the local model panels.
        var provider = TranslationProviderCatalog.Resolve(settings.Provider);
        var isAzure = string.Equals(provider.Id, "azure", StringComparison.Ordinal);
        TranslationPrivacyText.Text = provider.PrivacyLabel;
        LocalTranslationModelPanel.Visibility = isAzure ? Visibility.Collapsed : Visibility.Visible;
        LocalTranslationActionPanel.Visibility = isAzure ? Visibility.Collapsed : Visibility.Visible;
        TranslationModelStatusPanel.Visibility = isAzure ? Visibility.Collapsed : Visibility.Visible;
        AzureTranslationPanel.Visibility = isAzure ? Visibility.Visible : Visibility.Collapsed;

        var hasCredential = _translationFeature.HasCloudCredential();
        TestAzureConnectionButton.IsEnabled = settings.Enabled && hasCredential;
        SetAzureCredentialStatus(
            hasCredential
                ? "API key stored securely for this Windows user. Test the connection after changing the region."
                : "No API key is saved for this Windows user.",
            hasCredential ? SettingsFeedback.Success : SettingsFeedback.Neutral);
    }

    private void OnSaveAzureCredentialClicked(object sender, RoutedEventArgs e)
    {
        // The key is trimmed. A blank key asks the user for one and focuses the field.
        var apiKey = AzureApiKeyBox.Password.Trim();
        if (apiKey.Length == 0)
        {
            SetAzureCredentialStatus(
                "Enter Key 1 or Key 2 from the Azure Keys and Endpoint page.",
                SettingsFeedback.Error);
            AzureApiKeyBox.Focus();
            return;
        }

        // The region is checked before anything is stored. On error the message is shown and the
        // region box gets focus.
        if (!AzureTranslationConfiguration.TryNormalizeRegion(
                AzureRegionTextBox.Text,
                out var normalizedRegion,
                out var regionError))
        {
            SetAzureCredentialStatus(regionError, SettingsFeedback.Error);
            AzureRegionTextBox.Focus();
            return;
        }

        // The save button is locked during the save, and the finally block re-enables it only if
        // translation is enabled.
        SaveAzureCredentialButton.IsEnabled = false;
        try
        {
            // The region is saved first. If storing the key then fails, the new region stays
            // saved.
            var updatedSettings = _translationFeature.GetSettings() with
            {
                AzureRegion = normalizedRegion
            };
            _translationFeature.UpdateSettings(updatedSettings);
            AzureRegionTextBox.Text = normalizedRegion;

            var stored = _translationFeature.SaveCloudCredential(apiKey);
            // Both the store result and a fresh lookup must confirm that the key is present.
            if (!stored || !_translationFeature.HasCloudCredential())
            {
                SetAzureCredentialStatus(
                    "Windows Credential Manager could not store the API key.",
                    SettingsFeedback.Error);
                return;
            }

            // Clear the editable PasswordBox only after the key has been
            // stored.
            AzureApiKeyBox.Clear();
            TestAzureConnectionButton.IsEnabled = true;
            SetAzureCredentialStatus(
                "Connection details saved securely. Select Test connection to verify the key and region.",
                SettingsFeedback.Success);
        }
        catch
        {
            // Any exception becomes a generic error message, and the typed key stays in the box.
            SetAzureCredentialStatus(
                "The connection details could not be saved. Try again.",
                SettingsFeedback.Error);
        }
        finally
        {
            SaveAzureCredentialButton.IsEnabled = TranslationEnabledCheckBox.IsChecked == true;
        }
    }

    private async void OnTestAzureConnectionClicked(object sender, RoutedEventArgs e)
    {
        // Same region check as saving, so an invalid region never reaches the connection test.
        if (!AzureTranslationConfiguration.TryNormalizeRegion(
                AzureRegionTextBox.Text,
                out var normalizedRegion,
                out var regionError))
        {
            SetAzureCredentialStatus(regionError, SettingsFeedback.Error);
            AzureRegionTextBox.Focus();
            return;
        }

        if (!_translationFeature.HasCloudCredential())
        {
            SetAzureCredentialStatus(
                "Save an API key before testing the connection.",
                SettingsFeedback.Error);
            return;
        }

        // Persist the selected region before testing the stored credential.
        var updatedSettings = _translationFeature.GetSettings() with
        {
            AzureRegion = normalizedRegion
        };
        _translationFeature.UpdateSettings(updatedSettings);
        AzureRegionTextBox.Text = normalizedRegion;

        // Only the credential buttons are locked while the test runs.
        SaveAzureCredentialButton.IsEnabled = false;
        TestAzureConnectionButton.IsEnabled = false;
        SetAzureCredentialStatus(
            "Testing the Azure connection...",
            SettingsFeedback.Busy);
        try
        {
            // The result picks the success or error colour. Cancellation shows a neutral message,
            // and other exceptions propagate after the finally block restores the buttons.
            var status = await _translationFeature.TestCloudConnectionAsync();
            SetAzureCredentialStatus(
                status.Message,
                status.IsReady ? SettingsFeedback.Success : SettingsFeedback.Error);
        }
        catch (OperationCanceledException)
        {
            SetAzureCredentialStatus(
                "Connection test cancelled.",
                SettingsFeedback.Neutral);
        }
        finally
        {
            SaveAzureCredentialButton.IsEnabled = TranslationEnabledCheckBox.IsChecked == true;
            // Buttons are restored from the current state, so a credential that disappeared during
            // the test leaves Test disabled.
            TestAzureConnectionButton.IsEnabled =
                TranslationEnabledCheckBox.IsChecked == true &&
                _translationFeature.HasCloudCredential();
        }
    }

    private void OnDeleteAzureCredentialClicked(object sender, RoutedEventArgs e)
    {
        if (!_translationFeature.HasCloudCredential())
        {
            SetAzureCredentialStatus(
                "No API key is currently saved.",
                SettingsFeedback.Neutral);
            return;
        }

        // The prompt defaults to No.
        var confirmation = MessageBox.Show(
            this,
            "Remove the saved Azure Translator API key from Windows Credential Manager?",
            "Remove Azure connection",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _translationFeature.DeleteCloudCredential();
            AzureApiKeyBox.Clear();
            TestAzureConnectionButton.IsEnabled = false;
            SetAzureCredentialStatus(
                "API key removed from Windows Credential Manager.",
                SettingsFeedback.Neutral);
            // The model status line also points out that the key is now missing.
            TranslationModelStatusText.Text = "Add your Azure Translator API key";
        }
        catch
        {
            SetAzureCredentialStatus(
                "The API key could not be removed. Try again.",
                SettingsFeedback.Error);
        }
    }

    /// <summary>
    /// Visual states of the credential status panel. Busy is used while a connection test runs.
    /// </summary>
    private enum SettingsFeedback
    {
        Neutral,
        Success,
        Error,
        Busy
    }

    private void SetAzureCredentialStatus(
        string message,
        SettingsFeedback feedback)
    {
        // Each state picks a background brush, a foreground brush and an icon glyph. Any value not
        // listed falls back to the neutral look.
        var (backgroundKey, foregroundKey, iconGlyph) = feedback switch
        {
            SettingsFeedback.Success => ("AccentSoftBrush", "AccentBrush", "\uE73E"),
            SettingsFeedback.Error => ("WarmSoftBrush", "WarmBrush", "\uEA39"),
            SettingsFeedback.Busy => ("InsetBrush", "AccentBrush", "\uE895"),
            _ => ("InsetBrush", "MutedBrush", "\uE946")
        };

        AzureCredentialStatusPanel.Background = (Brush)FindResource(backgroundKey);
        AzureCredentialStatusIcon.Foreground = (Brush)FindResource(foregroundKey);
        AzureCredentialStatusIcon.Text = iconGlyph;
        AzureCredentialStatusText.Foreground = (Brush)FindResource(foregroundKey);
        AzureCredentialStatusText.Text = message;
    }

    private async void OnCheckTranslationModelClicked(object sender, RoutedEventArgs e)
    {
        await RefreshTranslationModelStatusAsync();
    }

    private async Task RefreshTranslationModelStatusAsync()
    {
        // The check button is disabled during the check and re-enabled in finally, even if
        // CheckModelAsync throws.
        TranslationModelStatusText.Text = "Checking translation service...";
        TranslationCheckButton.IsEnabled = false;
        try
        {
            var status = await _translationFeature.CheckModelAsync();
            ApplyTranslationModelStatus(status);
        }
        finally
        {
            TranslationCheckButton.IsEnabled = true;
        }
    }

    private async void OnSetupTranslationModelClicked(object sender, RoutedEventArgs e)
    {
        // A second click is ignored while a download runs.
        if (_translationSetupCancellation is not null)
        {
            return;
        }

        var setupReady = false;
        // The confirmation names the selected model and its download size, and defaults to No.
        var currentModel = TranslationModelCatalog.Resolve(
            _translationFeature.GetSettings().ModelAlias);
        var confirmation = MessageBox.Show(
            $"Download the {currentModel.DisplayName} local translation model ({currentModel.DownloadSize})?\n\n" +
            "Internet is required only for this setup. Translations run on this computer after the model is cached.",
            "Set up local translation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // A new token source marks setup as running, and UpdateTranslationControls then locks the
        // model box.
        _translationSetupCancellation = new CancellationTokenSource();
        TranslationSetupButton.IsEnabled = false;
        TranslationCancelSetupButton.Visibility = Visibility.Visible;
        TranslationProgressBar.Visibility = Visibility.Visible;
        TranslationProgressBar.Value = 0;
        UpdateTranslationControls(TranslationEnabledCheckBox.IsChecked == true);
        // Progress<T> captures the UI context when it is created, so this callback can update
        // controls directly.
        var progress = new Progress<float>(value =>
        {
            // AI Foundry supplies a 0-1 value. Some package paths report a
            // 0-100 value; support both rather than leaving the bar unchanged.
            var percent = value <= 1.0f ? value * 100.0f : value;
            // Example: 0.42 gives 42%, 57 stays 57%, and any value over 100 is clamped to 100.
            TranslationProgressBar.Value = Math.Clamp(percent, 0, 100);
            TranslationModelStatusText.Text = $"Downloading {TranslationProgressBar.Value:0}%";
        });

        try
        {
            var status = await _translationFeature.SetupModelAsync(
                progress,
                _translationSetupCancellation.Token);
            // The setup button stays disabled afterwards only if the model ended up ready.
            setupReady = status.IsReady;
            ApplyTranslationModelStatus(status);
        }
        catch (OperationCanceledException)
        {
            TranslationModelStatusText.Text = "Model setup cancelled";
        }
        finally
        {
            // Disposed and cleared in finally, so a failed or cancelled setup can be started
            // again.
            _translationSetupCancellation.Dispose();
            _translationSetupCancellation = null;
            TranslationSetupButton.IsEnabled = !setupReady;
            TranslationCancelSetupButton.Visibility = Visibility.Collapsed;
            TranslationProgressBar.Visibility = Visibility.Collapsed;
            UpdateTranslationControls(TranslationEnabledCheckBox.IsChecked == true);
        }
    }

    private void OnCancelTranslationSetupClicked(object sender, RoutedEventArgs e)
    {
        // Requests cancellation. The running setup reports it through its
        // OperationCanceledException handler.
        _translationSetupCancellation?.Cancel();
    }

    private void ApplyTranslationModelStatus(TranslationModelStatus status)
    {
        TranslationModelStatusText.Text = status.Message;
        TranslationSetupButton.Content = status.IsReady ? "Model ready" : "Set up model";
        // The setup button is enabled only when the model is not ready and no setup is running.
        TranslationSetupButton.IsEnabled = !status.IsReady && _translationSetupCancellation is null;
    }

    private async Task TranslateSelectionAsync()
    {
        // Translates the current selection and always shows the message. When the model is not
        // ready and the window is visible, it scrolls to the translation panel.
        var result = await _translationFeature.TranslateSelectedTextAsync();
        TranslationModelStatusText.Text = result.Message;
        if (result.State == TranslationActionState.ModelNotReady && IsVisible)
        {
            GeneralSettingsScrollViewer.ScrollToVerticalOffset(0);
            TranslationPanel.BringIntoView();
        }
    }

    private void SelectMode(CorrectionMode mode)
    {
        // Matches each item's Tag to the enum name, ignoring case. If no item matches, the current
        // selection is left as it is.
        foreach (var item in CorrectionModeComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), mode.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                CorrectionModeComboBox.SelectedItem = item;
                return;
            }
        }
    }

    private void SelectCapsLockBehavior(CapsLockBehavior behavior)
    {
        // Same Tag matching as SelectMode, for the Caps Lock behavior box.
        foreach (var item in CapsLockBehaviorComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), behavior.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                CapsLockBehaviorComboBox.SelectedItem = item;
                return;
            }
        }
    }

    private void SelectCapsLockEnglishTypingStyle(CapsLockEnglishTypingStyle style)
    {
        // Same Tag matching, for the English typing style box.
        foreach (var item in CapsLockEnglishTypingStyleComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), style.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                CapsLockEnglishTypingStyleComboBox.SelectedItem = item;
                return;
            }
        }
    }

    private void UpdateCapsLockEnglishTypingStyleAvailability(CapsLockBehavior behavior)
    {
        // The English typing style applies only when Caps Lock switches to English.
        CapsLockEnglishTypingStyleComboBox.IsEnabled = behavior == CapsLockBehavior.SwitchToEnglish;
    }

    private void SelectPersianKeyboardLayout(PersianKeyboardLayout layout)
    {
        // Same Tag matching, for the Persian layout box.
        foreach (var item in PersianKeyboardLayoutComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), layout.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                PersianKeyboardLayoutComboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// The installed families, and the two the installer adds, even before they are installed.
    /// The saved family is selected, ignoring case; one not in the list leaves nothing selected.
    /// </summary>
    private void LoadFontOptions(string selectedFontId)
    {
        _fontOptions = Fonts.SystemFontFamilies.Select(family => family.Source)
            .Concat(["Shabnam", "Shabnam FD"]).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
        TypingFontFamilyComboBox.ItemsSource = _fontOptions;

        TypingFontFamilyComboBox.SelectedItem = _fontOptions.FirstOrDefault(name =>
            string.Equals(name, selectedFontId, StringComparison.OrdinalIgnoreCase));
    }

    private EntryLanguage? GetSelectedLanguage()
    {
        // The Tag is parsed case-sensitively. An item whose Tag does not parse gives null, and
        // OnAddWordClicked then detects the language from the term.
        return NewWordLanguage.SelectedItem is ComboBoxItem { Tag: string tag } &&
               Enum.TryParse<EntryLanguage>(tag, out var language)
            ? language
            : null;
    }

    private static IReadOnlyList<string> SplitTerms(string input)
    {
        // Example: "cat, dog;\tbird" gives cat, dog and bird. Spaces also split, so a phrase of
        // several words cannot be entered as one term.
        return input.Split(
            [' ', '\t', '\r', '\n', ',', ';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private void RefreshWordList()
    {
        // Queries one page for the current search text, language filter and page index.
        _dictionaryPage = _userDictionaryService.QueryCatalog(
            DictionarySearchBox.Text,
            GetDictionaryFilterLanguage(),
            _dictionaryPageIndex,
            DictionaryPageSize);
        // A text/language filter can shrink the result set while a later page
        // offset remains valid for the previous query. Clamp the index and, when
        // needed, rerun immediately so pagination and the visible rows always
        // describe the same catalog snapshot.
        if (_dictionaryPageIndex >= _dictionaryPage.PageCount)
        {
            // Example: on page index 3, a new filter that leaves 2 pages moves the index to 1 and
            // fetches that page again.
            _dictionaryPageIndex = _dictionaryPage.PageCount - 1;
            _dictionaryPage = _userDictionaryService.QueryCatalog(
                DictionarySearchBox.Text,
                GetDictionaryFilterLanguage(),
                _dictionaryPageIndex,
                DictionaryPageSize);
        }
        // Marks the list as loaded so that ShowPage does not reload it on the next visit.
        _dictionaryLoaded = true;
        WordDataGrid.ItemsSource = _dictionaryPage.Items;
        // Pages are shown counting from 1.
        DictionaryPageText.Text = $"Page {_dictionaryPageIndex + 1} of {_dictionaryPage.PageCount}";
        PreviousDictionaryPageButton.IsEnabled = _dictionaryPageIndex > 0;
        NextDictionaryPageButton.IsEnabled = _dictionaryPageIndex + 1 < _dictionaryPage.PageCount;
        UpdateDictionaryActionState();
    }

    private EntryLanguage? GetDictionaryFilterLanguage()
    {
        // Parses like GetSelectedLanguage. Null means no language filter.
        return DictionaryLanguageFilter.SelectedItem is ComboBoxItem { Tag: string tag } &&
               Enum.TryParse<EntryLanguage>(tag, out var language)
            ? language
            : null;
    }

    private void SelectDictionaryLanguage(EntryLanguage language)
    {
        // Same Tag matching as the other Select helpers. If no item matches, the selection stays
        // as it is.
        foreach (var item in NewWordLanguage.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), language.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                NewWordLanguage.SelectedItem = item;
                return;
            }
        }
    }

    private void UpdateDictionaryActionState()
    {
        // Counts come from the current page's rows and selection, plus the total number of
        // personal words.
        var visibleCount = WordDataGrid.Items.Count;
        var selectedCount = WordDataGrid.SelectedItems.Count;
        var deletableSelectedCount = WordDataGrid.SelectedItems
            .Cast<DictionaryCatalogItem>()
            .Count(item => !item.IsBuiltIn);
        var totalCount = _userDictionaryService.GetAll().Count;

        SelectAllWordsButton.IsEnabled = visibleCount > 0;
        SelectAllWordsCheckBox.IsEnabled = visibleCount > 0;
        // Same three-state rule as the review grid: none, all or some of the visible rows.
        SelectAllWordsCheckBox.IsChecked = selectedCount == 0
            ? false
            : selectedCount == visibleCount
                ? true
                : null;
        // Edit needs exactly one selected row, and it must be a personal word. Remove needs at
        // least one personal word in the selection.
        EditWordButton.IsEnabled = selectedCount == 1 && deletableSelectedCount == 1;
        RemoveSelectedWordsButton.IsEnabled = deletableSelectedCount > 0;
        // Remove-all and export depend on the personal word count, not on the filtered page.
        RemoveAllWordsButton.IsEnabled = totalCount > 0;
        ExportDictionaryButton.IsEnabled = totalCount > 0;
        // With nothing selected, this shows the filtered catalog total, built-in words included.
        // With a selection, it shows how many rows are selected on this page only.
        SelectionStatusText.Text = selectedCount == 0
            ? $"{_dictionaryPage.TotalCount:N0} word{(_dictionaryPage.TotalCount == 1 ? string.Empty : "s")}"
            : $"{selectedCount} selected on this page";
    }
}
