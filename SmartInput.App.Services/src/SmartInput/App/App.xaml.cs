/*
 * Runs the typing assistant as one instance per session. Startup takes a named mutex, loads
 * settings and dictionaries, and builds the services and the typing controller. It then wires them
 * into the main window and tray icon through callbacks. Window setters go through SaveSettings,
 * which derives a new settings record, pushes it to the controller and writes it to disk, while
 * the getters read the shared _settings field at call time. Manual conversion events from the
 * controller feed the learning and review services, and undoing a conversion can remove a word
 * that was just added automatically. Closing the window only hides it: ExitApplication is the path
 * that really quits, and OnExit disposes whatever startup managed to create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using SmartInput.App.Services;
using SmartInput.App.Services.Translation;
using SmartInput.App.Services.Updates;
using SmartInput.App.Tray;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so another user's session
    /// can run its own instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\SmartInput.App.SingleInstance";

    /// <summary>
    /// Non-null only while this process owns the mutex; OnExit releases it through this field.
    /// </summary>
    private System.Threading.Mutex? _instanceMutex;

    private TrayIconController? _trayIconController;
    private TypingAssistantController? _typingAssistantController;
    private AppSettingsStore? _settingsStore;
    private AppSettings _settings = new();
    private UserDictionaryService? _userDictionaryService;
    private ManualConversionReviewService? _manualConversionReviewService;
    private ForcedConversionLearningService? _forcedConversionLearningService;
    private ITranslationFeature? _translationFeature;
    private IUpdateService? _updateService;
    private StartupRegistrationService? _startupRegistrationService;
    /// <summary>
    /// The Persian word most recently added to the dictionary by forced-conversion learning, kept
    /// so an undo of that same conversion can take it back out.
    /// </summary>
    private string? _lastAutomaticallyAddedWord;
    /// <summary>
    /// Stays false until ExitApplication runs; the window's Closing handler cancels and hides
    /// unless it is set.
    /// </summary>
    private bool _allowWindowClose;

    /// <summary>
    /// Initialises a new instance of the <see cref="App"/> class.
    /// </summary>
    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { _ = e.ExceptionObject; };
        // Leaving Handled false lets WPF keep treating the exception as unhandled instead of
        // swallowing it.
        DispatcherUnhandledException += (_, e) => { e.Handled = false; };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // createdNew is false when another process in this session already holds the name; in
            // that case this instance disposes its handle and shuts down without building
            // anything.
            _instanceMutex = new System.Threading.Mutex(initiallyOwned: true, SingleInstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                _instanceMutex.Dispose();
                _instanceMutex = null;
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }
        catch (Exception)
        {
            Shutdown();
            return;
        }

        // Any exception from here on is shown to the user and ends the app, so a partly built set
        // of services is never left running.
        try
        {
            _settingsStore = new AppSettingsStore();
            var settings = _settings = _settingsStore.Load();
            // Environment.ProcessPath can be null, so the path falls back to the executable name
            // inside the app's base directory.
            var executablePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SmartInput.App.exe");
            _startupRegistrationService = StartupRegistrationService.CreateForCurrentUser(executablePath);
            // Brings the Windows startup entry in line with the saved RunAtWindowsStartup value;
            // the result is discarded.
            _ = _startupRegistrationService.Synchronize(settings.General.RunAtWindowsStartup);
            var lexiconStore = LexiconLoader.LoadFromFiles(
                DictionaryPaths.BuiltinEnglish,
                DictionaryPaths.BuiltinPersian,
                DictionaryPaths.UserDictionary,
                DictionaryPaths.Metadata,
                DictionaryPaths.PersianFrequency,
                DictionaryPaths.PersianCommonAdditions);
            _userDictionaryService = new UserDictionaryService(lexiconStore);
            _manualConversionReviewService = new ManualConversionReviewService();
            _forcedConversionLearningService = new ForcedConversionLearningService(_userDictionaryService, _manualConversionReviewService);
            _typingAssistantController = new TypingAssistantController(settings, lexiconStore);
            // These handlers are detached in OnExit before the controller is disposed.
            _typingAssistantController.ManualConversionUndone += OnManualConversionUndone;
            _typingAssistantController.ManualConversionsCompleted += OnManualConversionsCompleted;
            _typingAssistantController.Start();
            // The router gets factories rather than instances for the local and Azure providers.
            // The settings getter reads _settings on each call, and saving goes through
            // SaveSettings, so translation shares the single settings record.
            _translationFeature = new TranslationFeature(
                new TranslationProviderRouter(
                    () => new FoundryLocalTranslationProvider(),
                    () => new AzureTranslationProvider(new WindowsTranslationCredentialStore())),
                _typingAssistantController.TranslationSelectionEditor,
                () => _settings.Translation,
                translation => SaveSettings(current => current with { Translation = translation }),
                _typingAssistantController.TranslationClipboard);
            // Anything after '+' in the informational version is dropped, so "1.2.0+abc" becomes
            // "1.2.0"; the literal is used only when the attribute is absent.
            _updateService = ManifestUpdateService.CreateForApplication(
                typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0] ?? "0.5.0-alpha.1",
                settings.General.UpdateFeedUrl,
                null,
                new UpdateCheckStateStore(Path.Combine(_settingsStore.DirectoryPath, "update-state.json")),
                settings.General.RequireSignedUpdateManifest,
                null);

            var mainWindow = new MainWindow(
                onConvertPreviousWord: ConvertPreviousWord,
                onUndoLastConversion: () =>
                {
                    // Translation undo is tried first, and conversion undo runs only when
                    // translation reports NothingToUndo, so the most recent translation is
                    // reverted before any conversion.
                    var translationResult = _translationFeature.UndoLastTranslation();
                    return translationResult.State != TranslationActionState.NothingToUndo
                        ? translationResult.Succeeded
                        : _typingAssistantController.UndoLastConversion();
                },
                onToggleSelectedText: () => _typingAssistantController.ToggleSelectedText(),
                onAddSelectedToDictionary: AddSelectedToDictionary,
                onConvertNonDictionaryWords: ConvertSelectedOrPreviousToPersian,
                getMode: () => _settings.Correction.Mode,
                onModeChanged: mode => SaveSettings(s => s with { Correction = s.Correction with { Mode = mode } }),
                getMixedDirectionStabilization: () => _settings.Correction.StabilizeMixedDirectionText,
                onMixedDirectionStabilizationChanged: enabled => SaveSettings(s => s with { Correction = s.Correction with { StabilizeMixedDirectionText = enabled } }),
                getPersianAmountFormatting: () => _settings.Correction.FormatPersianAmounts,
                onPersianAmountFormattingChanged: enabled => SaveSettings(s => s with { Correction = s.Correction with { FormatPersianAmounts = enabled } }),
                getAutoAddForcedConversions: () => _settings.Dictionary.AutoAddForcedConversions,
                onAutoAddForcedConversionsChanged: enabled => SaveSettings(s => s with { Dictionary = s.Dictionary with { AutoAddForcedConversions = enabled } }),
                getEnabled: () => _settings.General.Enabled,
                onEnabledChanged: enabled => SaveSettings(s => s with { General = s.General with { Enabled = enabled } }),
                getCapsLockBehavior: () => _settings.General.CapsLockBehavior,
                onCapsLockBehaviorChanged: behavior => SaveSettings(s => s with { General = s.General with { CapsLockBehavior = behavior } }),
                getCapsLockEnglishTypingStyle: () => _settings.General.CapsLockEnglishTypingStyle,
                onCapsLockEnglishTypingStyleChanged: style => SaveSettings(s => s with { General = s.General with { CapsLockEnglishTypingStyle = style } }),
                getPersianKeyboardLayout: () => _settings.General.PersianKeyboardLayout,
                onPersianKeyboardLayoutChanged: layout => SaveSettings(s => s with { General = s.General with { PersianKeyboardLayout = layout } }),
                getTypingFontFamily: () => _settings.General.TypingFontFamily,
                onTypingFontFamilyChanged: fontFamily => SaveSettings(s => s with { General = s.General with { TypingFontFamily = fontFamily } }),
                getHotkeys: () => _settings.Hotkeys,
                onHotkeysChanged: hotkeys => SaveSettings(s => s with { Hotkeys = hotkeys }),
                userDictionaryService: _userDictionaryService,
                manualConversionReviewService: _manualConversionReviewService,
                translationFeature: _translationFeature,
                updateService: _updateService,
                getAutomaticUpdateChecks: () => _settings.General.CheckForUpdatesAutomatically,
                onAutomaticUpdateChecksChanged: enabled => SaveSettings(settings => settings with { General = settings.General with { CheckForUpdatesAutomatically = enabled } }),
                getIncludePreviewUpdates: () => _settings.General.IncludePreviewUpdates,
                onIncludePreviewUpdatesChanged: enabled => SaveSettings(settings => settings with { General = settings.General with { IncludePreviewUpdates = enabled } }),
                getUpdateFeedUrl: () => _settings.General.UpdateFeedUrl,
                onUpdateFeedUrlChanged: url => SaveSettings(settings => settings with { General = settings.General with { UpdateFeedUrl = url } }),
                onUpdateAvailable: result =>
                {
                    if (result.Release is not null)
                    {
                        // The tray is created after the window, hence the null-conditional call.
                        _trayIconController?.ShowUpdateAvailable(result.Release.Version);
                    }
                },
                getStartupRegistration: () => _startupRegistrationService!.GetStatus(),
                onStartupRegistrationChanged: SetStartupRegistration);

            _trayIconController = new TrayIconController(
                onSettings: () => ShowSettings(mainWindow),
                onCheckForUpdates: () => _ = mainWindow.CheckForUpdatesAsync(userInitiated: true),
                onExit: ExitApplication,
                language: TextCatalog.Language,
                onUpdateClicked: () => ShowSettings(mainWindow),
                // The window's own status button: it saves the setting and redraws its status.
                onTogglePause: () => mainWindow.OnQuickStatusClicked(mainWindow, new RoutedEventArgs())
            );
            // Starts the tray in the paused state when the saved settings have the assistant
            // disabled.
            _trayIconController.SetPaused(!settings.General.Enabled);
            mainWindow.Closing += (_, args) =>
            {
                if (_allowWindowClose)
                {
                    return;
                }

                // Cancelling turns a user close into a hide, so the app keeps running in the tray.
                args.Cancel = true;
                mainWindow.Hide();
            };

            // Launches from Windows logon pass "--startup", matched case-insensitively.
            var startedAtWindowsLogon = e.Args.Any(argument =>
                string.Equals(argument, "--startup", StringComparison.OrdinalIgnoreCase));
            if (startedAtWindowsLogon)
            {
                // At logon the window is shown minimized, without activation or a taskbar entry,
                // and hidden at once. The taskbar and state flags are then put back so a later
                // ShowSettings brings it up normally.
                mainWindow.ShowActivated = false;
                mainWindow.ShowInTaskbar = false;
                mainWindow.WindowState = WindowState.Minimized;
                mainWindow.Show();
                mainWindow.Hide();
                mainWindow.ShowInTaskbar = true;
                mainWindow.WindowState = WindowState.Normal;
            }
            else
            {
                mainWindow.Show();
            }
        }
        catch (Exception ex)
        {
            // The message includes both the short message and the full exception text.
            System.Windows.MessageBox.Show(
                $"Failed to start application: {ex.Message}\n\nDetails:\n{ex}",
                "Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Every step is null-safe because startup may have failed before some of these objects were
    /// created.
    /// </summary>
    protected override void OnExit(ExitEventArgs exitEventArgs)
    {
        _trayIconController?.Dispose();
        _updateService?.Dispose();
        _translationFeature?.Dispose();
        if (_typingAssistantController is not null)
        {
            _typingAssistantController.ManualConversionUndone -= OnManualConversionUndone;
            _typingAssistantController.ManualConversionsCompleted -= OnManualConversionsCompleted;
        }

        _typingAssistantController?.Dispose();
        // _instanceMutex is null when another instance was already running, so only the owning
        // process releases the mutex.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(exitEventArgs);
    }

    /// <summary>
    /// Does nothing until startup has created the controller and the store. The update receives the
    /// current settings, so changing one section keeps the others. Every section is pushed to the
    /// controller and kept in memory before the whole record is written to disk.
    /// </summary>
    private void SaveSettings(Func<AppSettings, AppSettings> update)
    {
        if (_typingAssistantController is null || _settingsStore is null)
        {
            return;
        }

        var current = _settings;
        var updated = update(current);
        // All five sections are pushed on every save, whichever one the update changed.
        _typingAssistantController.UpdateCorrectionSettings(updated.Correction);
        _typingAssistantController.UpdateDictionarySettings(updated.Dictionary);
        _typingAssistantController.UpdateGeneralSettings(updated.General);
        _typingAssistantController.UpdateHotkeys(updated.Hotkeys);
        _typingAssistantController.UpdateTranslationSettings(updated.Translation);
        _settings = updated;
        // Keeps the tray's paused state in step with General.Enabled, however that value was
        // changed.
        _trayIconController?.SetPaused(!updated.General.Enabled);
        // The file is written last, after memory and controller are updated, so a failing Save
        // still leaves the new settings in effect for this session.
        _settingsStore.Save(updated);
    }

    private StartupRegistrationResult SetStartupRegistration(bool enabled)
    {
        if (_startupRegistrationService is null)
        {
            // A failed result is returned instead of throwing when startup registration was never
            // set up.
            return new StartupRegistrationResult(false, false, "Windows startup is not available.");
        }

        var result = _startupRegistrationService.SetEnabled(enabled);
        // RunAtWindowsStartup is saved only when registration succeeded, so the stored setting
        // never claims a state Windows rejected.
        if (result.Succeeded)
        {
            SaveSettings(settings => settings with
            {
                General = settings.General with { RunAtWindowsStartup = enabled },
            });
        }

        return result;
    }

    private int AddSelectedToDictionary()
    {
        if (_typingAssistantController is null || _userDictionaryService is null)
        {
            return 0;
        }

        // Words are split on spaces, tabs, line breaks, commas and semicolons, with blanks
        // removed; for example "foo, bar;baz" gives three words.
        var words = _typingAssistantController.GetSelectedText()
            .Split([' ', '\t', '\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
        {
            // With nothing selected, it falls back to the latest manual conversion from the last
            // ten minutes and adds its Persian word explicitly as Persian.
            var latest = _typingAssistantController.GetLatestManualConversion(TimeSpan.FromMinutes(10));
            if (latest is null)
            {
                return 0;
            }

            var latestResult = _userDictionaryService.AddTerms([latest.PersianWord], EntryLanguage.Persian);
            _manualConversionReviewService?.RemoveWords([latest.PersianWord]);
            // Clearing the latest conversion stops a second call with no selection from adding the
            // same word again.
            _typingAssistantController.ClearLatestManualConversion();
            return latestResult;
        }

        // Selected words are added without a language argument and also dropped from the review
        // list; the return value is whatever count AddTerms reports.
        var result = _userDictionaryService.AddTerms(words);
        _manualConversionReviewService?.RemoveWords(words);
        return result;
    }

    /// <summary>
    /// The controller converts the previous word inside its keyboard hook; the registered shortcut
    /// only tells the user how that stands, and converts nothing itself.
    /// </summary>
    private bool ConvertPreviousWord()
    {
        if (_typingAssistantController?.PreviousWordShortcutMessage() is { } message)
        {
            _trayIconController?.ShowShortcutNotice(message);
        }

        // Returns false in every case.
        return false;
    }

    private void OnManualConversionsCompleted(IReadOnlyList<ManualConversionResult> conversions)
    {
        // An empty batch is ignored before the learning service is called.
        if (_typingAssistantController is null || _forcedConversionLearningService is null || conversions.Count == 0)
        {
            return;
        }

        var result = _forcedConversionLearningService.Process(
            conversions,
            _settings.Dictionary.AutoAddForcedConversions);
        // Overwritten on every batch, so only the word from the most recent batch can be undone
        // here.
        _lastAutomaticallyAddedWord = result.AutomaticallyAddedWord;
    }

    private void OnManualConversionUndone(object? sender, ManualConversionResult conversion)
    {
        // The undone word leaves the review list whether or not it was auto-added.
        _manualConversionReviewService?.RemoveWords([conversion.PersianWord]);
        // The dictionary entry is removed only when the undone word matches the last auto-added
        // word exactly under ordinal comparison.
        if (_lastAutomaticallyAddedWord is null
            || !string.Equals(_lastAutomaticallyAddedWord, conversion.PersianWord, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            _userDictionaryService?.RemoveTerms([conversion.PersianWord]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // Cleared in every outcome, so one automatic addition can be undone at most once.
            _lastAutomaticallyAddedWord = null;
        }
    }

    private void ShowSettings(System.Windows.Window window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        // Toggling Topmost on and off brings the window in front of other windows without leaving
        // it always on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private void ExitApplication()
    {
        // The flag must be set before Close, or the Closing handler would cancel and only hide the
        // window.
        _allowWindowClose = true;
        MainWindow?.Close();
        Shutdown();
    }

    private bool ConvertSelectedOrPreviousToPersian()
    {
        var converted = _typingAssistantController.ConvertNonDictionaryWordsInSelectedText();
        if (!converted)
        {
            // The tray notice tells the user why nothing changed, since the call itself gives only
            // false.
            _trayIconController?.ShowShortcutNotice(
                    "Nothing changed. Select text, or place the caret in a typing area containing Persian words typed with English keys.");
        }

        return converted;
    }
}
