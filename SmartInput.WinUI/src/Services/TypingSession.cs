/*
 * Holds one running session of the typing assistant: the constructor loads settings, dictionaries
 * and learning stores and wires update checking and installing, and, outside verification runs,
 * also builds the typing controller, the environment observer and the translation feature, which
 * Start then launches. Settings changes made here go through Save, which stores them first and
 * then pushes each section to the controller, the text service and the diagnostic log. A
 * per-process session marker file, rewritten under a lock by a five-second timer and at clean
 * exit, lets the next launch judge how earlier sessions ended. Shortcut commands, selected-word
 * addition, problem reports and diagnostic snapshots are routed through here too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SmartInput.App.Services;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.App.Services.TextService;
using SmartInput.App.Services.Translation;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Environments;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Updates;
using SmartInput.Windows.Environments;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;
using SmartInput.WinUI.Text;
using Microsoft.Win32;

namespace SmartInput.WinUI.Services;

internal sealed partial class TypingSession : IDisposable
{
    /// <summary>
    /// This run's marker; it is replaced as a whole with `with` copies, and every read or
    /// replacement happens under _markerGate because the timer thread and the UI-side callers both
    /// touch it.
    /// </summary>
    private SessionMarker _marker;
    /// <summary>
    /// Fires RefreshMarker every five seconds once BeginSessionMarker succeeds; MarkCleanExit
    /// disposes it and sets it to null.
    /// </summary>
    private Timer _markerTimer;
    /// <summary>
    /// FaultRing version last written into the marker, so a periodic refresh can skip the file
    /// write when no new fault was noted.
    /// </summary>
    private long _markerFaultVersion;
    /// <summary>
    /// Serialises every read and replacement of _marker and _markerFaultVersion across threads.
    /// </summary>
    private readonly object _markerGate = new();
    private readonly AppSettingsStore _store;
    private readonly TypingAssistantController _controller;
    private readonly StartupRegistrationService _startup;
    private readonly ForcedConversionLearningService _learning;
    private readonly ConversionLearningStore _conversionLearning;
    private readonly EnglishPreferenceLearning _english;
    private readonly LexiconStore _lexicon;
    private SelectedWordOperation _selectedWord;
    /// <summary>
    /// Result of the last forced-conversion learning pass, kept so that undoing that conversion can
    /// withdraw what it added.
    /// </summary>
    private ForcedConversionLearningResult _lastContribution;
    /// <summary>
    /// Persian word of the last conversion batch, set only when that batch held exactly one word;
    /// OnUndone compares against it before withdrawing _lastContribution.
    /// </summary>
    private string _lastContributionWord;
    /// <summary>
    /// Temporary suspension that is never stored in settings; it is ANDed with General.Enabled
    /// whenever settings reach the controller or the diagnostic snapshot.
    /// </summary>
    private bool _typingSuspended;
    /// <summary>
    /// Cancelled in Dispose so a running startup update check stops with the session.
    /// </summary>
    private readonly CancellationTokenSource _updateCancellation = new();
    private EnvironmentObserverHandle _environmentObserver;
    private readonly TranslationModelWarmUp _warmUp;

    internal const string LogPathVariable = "SMARTINPUT_LOG_PATH";
    private const string LogFormatVariable = "SMARTINPUT_LOG_FORMAT";
    private const string LogDetailVariable = "SMARTINPUT_LOG_DETAIL";

    /// <summary>
    /// True while logging is on only because the log-path environment variable was set; cleared by
    /// SetDebug or by any change of the stored debug setting.
    /// </summary>
    private bool _debugForcedByPath;
    /// <summary>
    /// Stored debug setting as seen by the previous ApplyDebugMode call, used to detect that the
    /// user changed it.
    /// </summary>
    private bool _debugSettingAtLastApply;
    private bool _debugInitialized;
    /// <summary>
    /// Set when logging starts in compact mode, so the journal session starts only once the
    /// controller exists and can register with it.
    /// </summary>
    private bool _diagnosticsSessionPending;
    /// <summary>
    /// Hotkey registration outcome text, filled by NoteShortcutRegistration and shown in diagnostic
    /// settings snapshots.
    /// </summary>
    private string _shortcutRegistration;
    private TextServicePublication _textServicePublication;
    private TextServiceBroker _textServiceBroker;
    private ManualCorrectionCoordinator _textServiceCoordinator;
    private long _textServiceRevision;
    private string _publishedTextServiceSignature;

    /// <summary>
    /// Upper bound for one selected-text or clipboard translation run.
    /// </summary>
    private static readonly TimeSpan TranslationTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Upper bound for undoing the last translation.
    /// </summary>
    private static readonly TimeSpan UndoTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Upper bound for reading the explicit selection when a word is added to the dictionary; it
    /// also appears in the timed-out log entry.
    /// </summary>
    private static readonly TimeSpan SelectionReadTimeout = TimeSpan.FromSeconds(3);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder text, int maxCount);

    /// <summary>
    /// Starts at the recorder's default folder and is replaced in ConfigureCrashRecording; marker
    /// files and crash records are both read from and written to this folder.
    /// </summary>
    public string CrashDirectory { get; private set; } = CrashRecorder.DefaultDirectory;

    /// <summary>
    /// Earlier session the classifier chose to surface to the user, paired with its marker so
    /// MarkPreviousSessionNoticed can save it back with Noticed set.
    /// </summary>
    public (SessionOutcome, SessionMarker)? UnexpectedPreviousSession { get; private set; }

    /// <summary>
    /// Outcome of the newest earlier session judged at startup, with the time its marker was last
    /// refreshed.
    /// </summary>
    public (SessionOutcome Outcome, DateTimeOffset At)? LastSessionOutcome { get; private set; }

    /// <summary>
    /// The folder is chosen in order: a verification folder gets its own crashes subfolder, a
    /// non-blank SMARTINPUT_SETTINGS_DIRECTORY puts crashes under the settings store folder, and
    /// otherwise the default folder is used. Any exception is logged and swallowed, so a broken
    /// crash folder never stops the session from being built. The crash context records build, OS,
    /// runtime, process start and whether --startup was on the command line.
    /// </summary>
    private void ConfigureCrashRecording(string verificationDirectory)
    {
        try
        {
            bool isolatedProfile = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY"));
            CrashDirectory = verificationDirectory != null
                ? Path.Combine(verificationDirectory, "crashes")
                : isolatedProfile ? Path.Combine(_store.DirectoryPath, "crashes") : CrashRecorder.DefaultDirectory;
            CrashRecorder.Configure(CrashDirectory, new CrashContext(
                App.Version,
                BuildCommit(),
                FileVersion(),
                InstallKind(),
                $"{RuntimeInformation.OSDescription} ({Environment.OSVersion.VersionString}, {RuntimeInformation.OSArchitecture})",
                RuntimeInformation.FrameworkDescription,
                ProcessStart(),
                IsVerification,
                Environment.GetCommandLineArgs().Contains("--startup")));
            CrashRecorder.SetState(Settings.General.TypingMode.ToString(), Settings.General.Enabled);
            CrashRecorder.Breadcrumb("session.created", IsVerification ? "verification" : null);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Crash", $"Crash recording is unavailable ({ex.GetType().FullName}).");
        }
    }

    /// <summary>
    /// Must run after ConfigureCrashRecording, since it uses CrashDirectory. Earlier markers are
    /// judged before this run's marker is written, so the new file is never judged as a previous
    /// session; LoadOthers also filters on this process id. Pruning keeps the folder bounded with a
    /// limit of 20. The timer first fires five seconds in and then every five seconds. Any failure
    /// is logged and leaves _marker null, which makes every later refresh a no-op.
    /// </summary>
    public void BeginSessionMarker()
    {
        try
        {
            // A lighter context than the crash recorder's: file version, install kind, OS and
            // runtime are left empty here.
            var context = new CrashContext(
                App.Version, BuildCommit(), "", "", "", "", ProcessStart(), IsVerification,
                Environment.GetCommandLineArgs().Contains("--startup"));
            JudgePreviousSessions();
            SessionMarkerStore.Prune(CrashDirectory, 20);
            lock (_markerGate)
            {
                _marker = SessionMarkerStore.Begin(CrashDirectory, context, Settings.General.TypingMode.ToString());
            }
            CrashRecorder.Breadcrumb("session.started", null);
            _markerTimer = new Timer(_ => RefreshMarker(false), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Crash", $"The session marker could not be written ({ex.GetType().FullName}).");
        }
    }

    /// <summary>
    /// The timer is stopped first, but a callback already in flight can still run; that is harmless
    /// because RefreshMarker skips non-clean writes once the marker is marked clean.
    /// </summary>
    public void MarkCleanExit()
    {
        try
        {
            _markerTimer?.Dispose();
            _markerTimer = null;
            CrashRecorder.Breadcrumb("exit.clean", null);
            RefreshMarker(true);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Crash", $"The clean-exit marker could not be written ({ex.GetType().FullName}).");
        }
    }

    /// <summary>
    /// Only the stored marker file changes; UnexpectedPreviousSession keeps its value for the rest
    /// of this run.
    /// </summary>
    public void MarkPreviousSessionNoticed()
    {
        if (UnexpectedPreviousSession is { } previous)
        {
            SessionMarkerStore.Save(CrashDirectory, previous.Item2 with { Noticed = true });
        }
    }

    /// <summary>Notes in this run's marker who ended the session through Windows.</summary>
    internal void NoteSessionEnd(string endedBy)
    {
        lock (_markerGate)
        {
            if (_marker == null)
                return;
            _marker = _marker with { EndedBy = endedBy };
            SessionMarkerStore.Save(CrashDirectory, _marker);
        }
    }

    /// <summary>
    /// With clean false, the marker is rewritten only while it is not yet clean and only when
    /// FaultRing.Version moved since the last write, so a quiet session does not touch the file
    /// every five seconds and LastSeen only advances with new faults or at clean exit. With clean
    /// true, the marker is always written, with Clean set and the current typing mode and fault
    /// summary. Exceptions are logged and dropped, so the timer keeps running.
    /// </summary>
    private void RefreshMarker(bool clean)
    {
        try
        {
            lock (_markerGate)
            {
                SessionMarker marker = _marker;
                if (marker == null)
                    return;
                long faultVersion = FaultRing.Version;
                if (!clean && (marker.Clean || faultVersion == _markerFaultVersion))
                    return;
                _markerFaultVersion = faultVersion;
                _marker = marker with
                {
                    LastSeen = DateTimeOffset.Now,
                    Clean = clean,
                    TypingMode = Settings.General.TypingMode.ToString(),
                    Faults = FaultRing.Summarize()
                };
                SessionMarkerStore.Save(CrashDirectory, _marker);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Crash", $"The session marker could not be updated ({ex.GetType().FullName}).");
        }
    }

    /// <summary>
    /// The classifier receives the other processes' markers, a lookup of each marker's crash
    /// records and StillRunning, so markers of processes still alive are not judged as ended. Newly
    /// judged markers are saved back so later launches do not judge them again.
    /// </summary>
    private void JudgePreviousSessions()
    {
        var judgement = SessionOutcomeClassifier.JudgeAll(
            SessionMarkerStore.LoadOthers(CrashDirectory, Environment.ProcessId),
            marker => SessionMarkerStore.CrashRecordsOf(CrashDirectory, marker),
            StillRunning);
        foreach (SessionMarker judged in judgement.NewlyJudged)
        {
            SessionMarkerStore.Save(CrashDirectory, judged);
        }
        if (judgement.Newest is { } newest)
        {
            var (outcome, marker) = newest;
            LastSessionOutcome = (outcome, marker.LastSeen);
            DiagnosticLog.Write("Crash", $"Previous session {marker.Pid} ({marker.Version}) ended: {outcome}; handled faults {marker.FaultCount}.");
        }
        UnexpectedPreviousSession = judgement.ToNotice;
    }

    /// <summary>
    /// Treats the marker's process as alive only when a process with that id exists and its start
    /// time is within two seconds of the recorded start, so an id reused by an unrelated process
    /// does not count. For example, starts 1.4 s apart give true, while a reused id started minutes
    /// later gives false. A missing or inaccessible process also gives false.
    /// </summary>
    private static bool StillRunning(SessionMarker marker)
    {
        try
        {
            using Process process = Process.GetProcessById(marker.Pid);
            TimeSpan difference = process.StartTime - marker.Start.LocalDateTime;
            return Math.Abs(difference.TotalSeconds) < 2d;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Falls back to the current time when the process start time cannot be read, so the crash
    /// context always gets a value.
    /// </summary>
    private static DateTimeOffset ProcessStart()
    {
        try
        {
            using Process process = Process.GetCurrentProcess();
            return new DateTimeOffset(process.StartTime);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return DateTimeOffset.Now;
        }
    }

    /// <summary>
    /// Returns an empty string when the process path is unknown, the file has no version resource
    /// or reading it fails.
    /// </summary>
    private static string FileVersion()
    {
        try
        {
            string path = Environment.ProcessPath;
            return path == null ? "" : FileVersionInfo.GetVersionInfo(path).FileVersion ?? "";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            return "";
        }
    }

    public AppSettings Settings { get; private set; }

    public UserDictionaryService Dictionary { get; }

    public ManualConversionReviewService Review { get; }

    public ITranslationFeature Translation { get; }

    public IUpdateService Updates { get; }

    internal UpdateCheckCoordinator UpdateChecks { get; }

    internal UpdateInstallCoordinator UpdateInstall { get; }

    internal UpdateOutcome UpdateOutcome { get; }

    public IApplicationFontService Fonts { get; } = new ApplicationFontService();

    public bool IsVerification { get; }

    internal int CommonPersianAdditionsLoaded => _lexicon.CommonPersianAdditionCount;

    /// <summary>
    /// Created on first use and then reused. Its editor is the unavailable one, and mapping, save
    /// preference and journal are read through delegates at each run, so later settings changes are
    /// seen without rebuilding it.
    /// </summary>
    internal SelectedWordOperation SelectedWord => _selectedWord ??= new SelectedWordOperation(
        new UnavailableSelectedWordEditor(),
        () => _controller.ManualMapping,
        () => Settings.SavesSelectedWordCorrections,
        new CorrectionLearningService(Dictionary, () => DiagnosticLog.Journal, "selectedword", _english),
        () => DiagnosticLog.Journal);

    /// <summary>
    /// Decided by the last-word settings together with the route currently in force.
    /// </summary>
    public bool LastWordHotkeyActive => LastWordExecutionRoute.HotkeyIsActive(Settings.LastWord, LastWordExecutionRoute.Current);

    /// <summary>
    /// Always false: the selected-word command has no active hotkey through this property.
    /// </summary>
    public bool SelectedWordHotkeyActive => false;

    public event Action Changed;

    /// <summary>
    /// Null when the observer could not be created or in verification runs.
    /// </summary>
    public ITypingEnvironmentSource EnvironmentObserver => _environmentObserver?.Client;

    /// <summary>
    /// Order matters: settings load first because everything below reads them, debug mode and crash
    /// recording follow before anything else can fail, and the lexicon is shared by the dictionary
    /// service, the learning services and the controller. A verification directory redirects the
    /// user dictionary, conversion learning, review and crash files into that folder, swaps
    /// translation for an unavailable stub and returns early, so no startup registration,
    /// environment observer, controller or model warm-up exists; the code below guards those fields
    /// with null checks.
    /// </summary>
    public TypingSession(string verificationDirectory = null)
    {
        IsVerification = verificationDirectory != null;
        _store = new AppSettingsStore(verificationDirectory, null);
        Settings = _store.Load();
        TextCatalog.Language = Settings.General.UiLanguage;
        ApplyDebugMode();
        ConfigureCrashRecording(verificationDirectory);

        LexiconStore lexicon = LexiconLoader.LoadFromFiles(
            DictionaryPaths.BuiltinEnglish,
            DictionaryPaths.BuiltinPersian,
            verificationDirectory == null ? DictionaryPaths.UserDictionary : Path.Combine(verificationDirectory, "dictionary.json"),
            DictionaryPaths.Metadata,
            DictionaryPaths.PersianFrequency,
            Settings.Correction.CommonPersianAdditions ? DictionaryPaths.PersianCommonAdditions : null);
        _lexicon = lexicon;
        _conversionLearning = new ConversionLearningStore(verificationDirectory == null
            ? DictionaryPaths.ConversionLearning
            : Path.Combine(verificationDirectory, "conversion-learning.json"));
        Dictionary = new UserDictionaryService(lexicon, IsVerification ? (_ => { }) : null);
        Review = new ManualConversionReviewService(verificationDirectory == null ? null : Path.Combine(verificationDirectory, "review.json"));
        _learning = new ForcedConversionLearningService(Dictionary, Review);
        // The target-identity delegate tolerates a null controller because _controller is assigned
        // further down and never in verification runs; until then the stored Persian layout
        // setting is used.
        _english = new EnglishPreferenceLearning(
            _conversionLearning,
            lexicon,
            Dictionary,
            () => Settings.Correction.LearnEnglishFromManualCorrections,
            () => KeyboardLayoutRegistry.GetTargetIdentity(_controller?.ManualMapping ?? Settings.General.PersianKeyboardLayout),
            null);

        var updateState = new UpdateCheckStateStore(Path.Combine(_store.DirectoryPath, "update-state.json"));
        Updates = ManifestUpdateService.CreateForApplication(App.Version, Settings.General.UpdateFeedUrl, null, updateState, Settings.General.RequireSignedUpdateManifest, null);
        UpdateChecks = new UpdateCheckCoordinator(Updates, updateState, new UpdateCheckSchedule(TimeProvider.System), App.Version, null);
        UpdateInstall = UpdateInstallCoordinator.CreateForApplication(App.Version, Settings.General.InstallUpdatesInApp, verificationDirectory);
        // Each pending update found by the checker is handed to the installer as an offer.
        UpdateChecks.PendingChanged += UpdateInstall.Offer;
        UpdateOutcome = UpdateInstall.ReadStartOutcome();

        if (IsVerification)
        {
            Translation = new UnavailableTranslationFeature();
            BeginDiagnosticsSession();
            return;
        }

        _startup = StartupRegistrationService.CreateForCurrentUser(Environment.ProcessPath);
        // Brings the Windows startup entry in line with the stored preference at every launch.
        _startup.Synchronize(Settings.General.RunAtWindowsStartup);
        TryStartEnvironmentObserver();
        // Built after the observer so it can receive the observer's client, which may be null.
        _controller = new TypingAssistantController(Settings, lexicon, null, null, _environmentObserver?.Client, null);
        _controller.ManualConversionsCompleted += OnConverted;
        _controller.ManualConversionUndone += OnUndone;
        _controller.EnglishWordRestored += OnEnglishRestored;
        _controller.PreviousWordCommandNotice += OnPreviousWordNotice;
        // Any journal session left pending by ApplyDebugMode in the constructor can only start now
        // that the controller exists.
        BeginDiagnosticsSession();

        var router = new TranslationProviderRouter(
            () => new FoundryLocalTranslationProvider(),
            () => new AzureTranslationProvider(new WindowsTranslationCredentialStore(), null));
        // The feature reads translation settings through a delegate and writes them back through
        // Save, so changes it makes pass through the same persistence and fan-out as any other
        // setting.
        Translation = new TranslationFeature(
            router,
            _controller.TranslationSelectionEditor,
            () => Settings.Translation,
            value => Save(s => s with { Translation = value }),
            _controller.TranslationClipboard);
        _warmUp = new TranslationModelWarmUp(router, () => Settings.Translation, null);
    }

    /// <summary>
    /// Allows one translation run at a time; CancelTranslation cancels the current one.
    /// </summary>
    internal TranslationRunGate TranslationRuns { get; } = new TranslationRunGate();

    public bool CancelTranslation() => TranslationRuns.CancelCurrent();

    /// <summary>
    /// Only creates the observer handle; starting it is left to StartEnvironmentObserverAsync,
    /// called from Start. The expected failures leave _environmentObserver null and are logged;
    /// other exception types propagate to the constructor.
    /// </summary>
    private void TryStartEnvironmentObserver()
    {
        try
        {
            string probePath = Path.Combine(AppContext.BaseDirectory, "EnvironmentProbe", "SmartInput.EnvironmentProbe.exe");
            _environmentObserver = EnvironmentObserverComposition.TryCreate(
                Environment.GetEnvironmentVariable("SMARTINPUT_ENVIRONMENT_OBSERVER"),
                IsVerification,
                probePath,
                msg => DiagnosticLog.Write("Environment", msg),
                null,
                null,
                null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException)
        {
            DiagnosticLog.Write("Environment", $"ObserverUnavailable: {ex.GetType().Name}");
            _environmentObserver = null;
        }
    }

    /// <summary>
    /// Async void so Start does not wait for the observer. All exceptions are caught here because
    /// nothing else could observe them; only types outside the expected set are also recorded in
    /// the fault ring.
    /// </summary>
    private async void StartEnvironmentObserverAsync()
    {
        if (_environmentObserver == null)
            return;
        try
        {
            await _environmentObserver.StartAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            bool expected = ex is InvalidOperationException or TimeoutException or Win32Exception or IOException;
            if (!expected)
            {
                FaultRing.Note(FaultSite.EnvironmentObserver, ex);
            }
            DiagnosticLog.Write("Environment", $"ObserverUnavailable: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Called after construction; in a verification run the controller and warm-up are null and the
    /// observer has not been created, so only the text service step takes effect beyond the null
    /// checks.
    /// </summary>
    public void Start()
    {
        _controller?.Start();
        StartTextService();
        StartEnvironmentObserverAsync();
        _warmUp?.Apply();
    }

    public static string DebugLogPath => DiagnosticLog.CurrentPath;

    public string SettingsProblem => _store.LoadProblem;

    /// <summary>
    /// The automatic-check and preview preferences are passed as delegates, so the coordinator
    /// reads them at check time rather than the values at call time.
    /// </summary>
    internal Task<UpdateCheckResult> RunStartupUpdateCheckAsync()
    {
        return UpdateChecks.RunStartupCheckAsync(
            () => Settings.General.CheckForUpdatesAutomatically,
            () => Settings.General.IncludePreviewUpdates,
            _updateCancellation.Token);
    }

    /// <summary>
    /// The store writes first, so if saving throws, Settings and the controller keep their old
    /// values. The controller receives Enabled ANDed with the suspension flag, so a suspended
    /// session stays off even when the stored setting is on. Settings are published to the journal
    /// only when logging was on both before and after; when logging just turned on, ApplyDebugMode
    /// has already published the full session-start snapshot.
    /// </summary>
    public void Save(Func<AppSettings, AppSettings> update)
    {
        AppSettings updated = update(Settings);
        _store.Save(updated);
        Settings = updated;
        TextCatalog.Language = updated.General.UiLanguage;
        CrashRecorder.SetState(updated.General.TypingMode.ToString(), updated.General.Enabled);
        CrashRecorder.Breadcrumb("settings.saved", updated.General.TypingMode.ToString());
        bool wasLogging = DiagnosticLog.IsEnabled;
        _controller?.UpdateCorrectionSettings(updated.Correction);
        _controller?.UpdateGeneralSettings(updated.General with { Enabled = updated.General.Enabled && !_typingSuspended });
        _controller?.UpdateDictionarySettings(updated.Dictionary);
        _controller?.UpdateTranslationSettings(updated.Translation);
        _controller?.UpdateHotkeys(updated.Hotkeys);
        _warmUp?.Apply();
        PublishTextService();
        ApplyDebugMode();
        if (wasLogging && DiagnosticLog.IsEnabled)
        {
            PublishDiagnosticSettings("settings-changed");
        }
        Changed?.Invoke();
    }

    public event Action PauseToggled;

    /// <summary>
    /// Flips the stored Enabled flag, not the temporary suspension; the returned text is the
    /// resumed or paused message for the new state.
    /// </summary>
    public string TogglePause()
    {
        bool resume = !Settings.General.Enabled;
        Save(s => s with { General = s.General with { Enabled = resume } });
        DiagnosticLog.Write("Session", $"Typing {(resume ? "resumed" : "paused")}: General.Enabled={resume}.");
        PauseToggled?.Invoke();
        return MessageText.Get(resume ? MessageKey.TypingResumed : MessageKey.TypingPaused);
    }

    /// <summary>
    /// Only the controller's view changes, not the stored settings, so a later Save keeps honouring
    /// the flag through its own AND.
    /// </summary>
    public void SuspendTyping(bool suspend)
    {
        _typingSuspended = suspend;
        _controller?.UpdateGeneralSettings(Settings.General with { Enabled = !suspend && Settings.General.Enabled });
        PublishTextService();
    }

    /// <summary>
    /// Without a startup service (verification runs) it reports the stored preference, treating
    /// unset as false, as a successful result with an isolation note.
    /// </summary>
    public StartupRegistrationResult StartupStatus()
    {
        return _startup?.GetStatus()
            ?? new StartupRegistrationResult(
                Settings.General.RunAtWindowsStartup.GetValueOrDefault(),
                true,
                UiText.Get(UiKey.StartupIsolatedInVerification));
    }

    /// <summary>
    /// The stored preference is saved only when the registration change succeeded, so a failure
    /// leaves settings and the registry agreeing with each other.
    /// </summary>
    public StartupRegistrationResult SetStartup(bool value)
    {
        StartupRegistrationResult result = _startup?.SetEnabled(value)
            ?? new StartupRegistrationResult(value, true, UiText.Get(UiKey.StartupSavedInVerification));
        if (result.Succeeded)
        {
            Save(s => s with { General = s.General with { RunAtWindowsStartup = value } });
        }
        return result;
    }

    public InputMarker CaptureInputMarker() => _controller?.CaptureInputMarker() ?? default;

    public static string CancelledMessage => MessageText.Get(MessageKey.CancelledAfterShortcut);

    /// <summary>
    /// Maps numeric command ids to actions; with no controller every command returns null. Command
    /// 6 and any unlisted id fall to the default and also return null. A null result means no
    /// notice to show. Translation commands return the busy message when another run holds the
    /// gate; the run is disposed when its block ends, which releases the gate for the next command.
    /// </summary>
    private async Task<string> RunShortcutCoreAsync(int command, InputMarker marker)
    {
        if (_controller == null)
            return null;

        switch (command)
        {
            case 0:
                return _controller.PreviousWordShortcutMessage();
            case 1:
            {
                using var timeout = new CancellationTokenSource(UndoTimeout);
                TranslationActionResult undone = await Translation.UndoLastTranslationAsync(timeout.Token);
                return undone.Succeeded ? null : undone.Message;
            }
            case 2:
            {
                // The predicate lets the operation stop when input changed after the shortcut was
                // captured.
                SelectedWordResult converted = SelectedWord.Run(() => _controller.IsInputCurrent(marker));
                Changed?.Invoke();
                return converted.Message;
            }
            case 3:
                return await AddSelectedWordAsync(marker);
            case 4:
            {
                using TranslationRun run = TranslationRuns.Begin(command, TranslationTimeout);
                if (run == null)
                    return MessageText.Get(MessageKey.TranslationBusy);
                TranslationActionResult translated = await Translation.TranslateSelectedTextAsync(marker, run.Token);
                return run.Describe(translated);
            }
            case 5:
                return MessageText.Get(MessageKey.NonDictionaryWordsUnavailable);
            case 7:
            {
                using TranslationRun run = TranslationRuns.Begin(command, TranslationTimeout);
                if (run == null)
                    return MessageText.Get(MessageKey.TranslationBusy);
                TranslationActionResult translated = await Translation.TranslateClipboardAsync(run.Token);
                return run.Describe(translated);
            }
            case 8:
                return TogglePause();
            default:
                return null;
        }
    }

    /// <summary>
    /// The marker is checked twice: before the read, and again after it, because the read is
    /// asynchronous and the user may type, click or switch focus meanwhile; in either case the
    /// cancelled message is returned and nothing is added. Busy, timed-out and failed reads return
    /// their own messages; any other state falls through to the read result, whose refusal text is
    /// returned when nothing was read.
    /// </summary>
    private async Task<string> AddSelectedWordAsync(InputMarker marker)
    {
        LogAddWord(AddWordLog.Start);
        if (!_controller.IsInputCurrent(marker))
        {
            LogAddWord(AddWordLog.CancelledBeforeRead);
            return CancelledMessage;
        }

        ExplicitSelectionAttempt attempt = await _controller.SelectionWorker.ReadAsync(_controller.ReadExplicitSelection, SelectionReadTimeout);
        switch (attempt.State)
        {
            case ExplicitSelectionAttemptState.Busy:
                LogAddWord(AddWordLog.Busy);
                return MessageText.Get(MessageKey.SelectionReadBusy);
            case ExplicitSelectionAttemptState.TimedOut:
                LogAddWord(AddWordLog.TimedOut);
                return MessageText.Get(MessageKey.EditorNoAnswer);
            case ExplicitSelectionAttemptState.Failed:
                LogAddWord(AddWordLog.Failed);
                return MessageText.Get(MessageKey.SelectionReadFailed);
        }

        ExplicitSelectionRead read = attempt.Read;
        LogAddWordRead(read);
        if (!read.IsRead)
            return read.Refusal;
        if (!_controller.IsInputCurrent(marker))
        {
            LogAddWord(AddWordLog.CancelledAfterRead);
            return CancelledMessage;
        }
        ExplicitAdditionResult added = ExplicitWordAddition.Add(read.Text, Dictionary, Review);
        Changed?.Invoke();
        return added.Message;
    }

    /// <summary>
    /// Persian conversions feed English preference learning when it is enabled. The
    /// forced-conversion result is always kept, but the word is remembered only for a single-word
    /// batch; after a two-word batch the word is null, so a later undo cannot withdraw that
    /// contribution.
    /// </summary>
    private void OnConverted(IReadOnlyList<ManualConversionResult> words)
    {
        if (_english.Enabled)
        {
            foreach (ManualConversionResult word in words.Where(word => word.Language == EntryLanguage.Persian))
            {
                _english.ConvertedToPersian(word.TypedText, word.PersianWord, "hook", null, null);
            }
        }
        _lastContribution = _learning.Process(words, Settings.Dictionary.AutoAddForcedConversions);
        _lastContributionWord = words.Count == 1 ? words[0].PersianWord : null;
        Changed?.Invoke();
    }

    public event Action<string> ShortcutNotice;

    private void OnPreviousWordNotice(string message)
    {
        ShortcutNotice?.Invoke(message);
    }

    /// <summary>
    /// The contribution is withdrawn only when the undone word matches the remembered one, and both
    /// fields are then cleared so a second undo cannot withdraw twice.
    /// </summary>
    private void OnUndone(object sender, ManualConversionResult word)
    {
        if (_english.Enabled && word.Language == EntryLanguage.Persian)
        {
            _english.WithdrawConversion(word.TypedText, null, null);
        }
        ForcedConversionLearningResult contribution = _lastContribution;
        if (contribution != null && _lastContributionWord == word.PersianWord)
        {
            _learning.Withdraw(contribution);
            _lastContribution = null;
            _lastContributionWord = null;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The text service stops first so it no longer calls into the controller, and handlers are
    /// detached before the controller is disposed. Update work is cancelled before the installer is
    /// disposed. The closing line is written before the log is reconfigured with no path, and the
    /// update service is disposed last.
    /// </summary>
    public void Dispose()
    {
        StopTextService();
        if (_controller != null)
        {
            _controller.ManualConversionsCompleted -= OnConverted;
            _controller.ManualConversionUndone -= OnUndone;
            _controller.EnglishWordRestored -= OnEnglishRestored;
            _controller.PreviousWordCommandNotice -= OnPreviousWordNotice;
        }
        _controller?.Dispose();
        _warmUp?.Dispose();
        ((IDisposable)Translation).Dispose();
        DisposeEnvironmentObserver();
        _updateCancellation.Cancel();
        UpdateInstall.Dispose();
        DiagnosticLog.Write("Session", "Fennovo closed.");
        DiagnosticLog.Configure(null, false, DiagnosticDetail.Full);
        ((IDisposable)Updates).Dispose();
    }

    /// <summary>
    /// Waits at most five seconds for the observer to shut down, so closing never blocks longer
    /// than that on it; the listed exception types are dropped.
    /// </summary>
    private void DisposeEnvironmentObserver()
    {
        try
        {
            EnvironmentObserverHandle observer = _environmentObserver;
            if (observer != null)
            {
                observer.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception ex) when (ex is AggregateException or TimeoutException)
        {
        }
    }

    public bool DebugEffective => DiagnosticLog.IsEnabled;

    /// <summary>
    /// True only when the log-path variable alone keeps logging on and the stored setting is off.
    /// </summary>
    public bool DebugOnForThisRunOnly => DiagnosticLog.IsEnabled && _debugForcedByPath && !Settings.General.DebugMode;

    /// <summary>
    /// Clearing the forced flag first makes the stored value decide, so turning debug off really
    /// stops logging even when the log-path variable is set.
    /// </summary>
    public void SetDebug(bool value)
    {
        _debugForcedByPath = false;
        Save(s => s with { General = s.General with { DebugMode = value } });
    }

    /// <summary>
    /// On first call the forced flag comes from whether the log-path variable is non-blank. Later,
    /// a change of the stored debug setting clears that flag. Logging is wanted when forced, or
    /// when the setting is on outside verification runs. For example, with the variable set and the
    /// setting off, logging runs; toggling the setting on and off again clears the flag, and
    /// logging stops. The legacy format writes plain session lines; otherwise a journal session is
    /// marked pending and started when possible.
    /// </summary>
    private void ApplyDebugMode()
    {
        string logPath = Environment.GetEnvironmentVariable(LogPathVariable);
        if (!_debugInitialized)
        {
            _debugInitialized = true;
            _debugForcedByPath = !string.IsNullOrWhiteSpace(logPath);
            _debugSettingAtLastApply = Settings.General.DebugMode;
        }
        else if (Settings.General.DebugMode != _debugSettingAtLastApply)
        {
            _debugForcedByPath = false;
            _debugSettingAtLastApply = Settings.General.DebugMode;
        }

        bool wanted = _debugForcedByPath || Settings.General.DebugMode && !IsVerification;
        bool wasEnabled = DiagnosticLog.IsEnabled;
        if (!wanted)
        {
            if (wasEnabled)
            {
                DiagnosticLog.Stop(true);
            }
            return;
        }

        string path = !string.IsNullOrWhiteSpace(logPath) ? logPath : DiagnosticLog.DefaultPath;
        // Format and detail are read from the environment on every call, case-insensitively; any
        // value other than the named one gives the compact format and full detail.
        bool legacy = string.Equals(Environment.GetEnvironmentVariable(LogFormatVariable), "legacy", StringComparison.OrdinalIgnoreCase);
        DiagnosticDetail detail = string.Equals(Environment.GetEnvironmentVariable(LogDetailVariable), "incidents", StringComparison.OrdinalIgnoreCase)
            ? DiagnosticDetail.Incidents
            : DiagnosticDetail.Full;
        DiagnosticLog.Configure(path, !legacy, detail);
        if (DiagnosticLog.IsEnabled && !wasEnabled)
        {
            if (legacy)
            {
                WriteLegacySessionLines();
                return;
            }
            _diagnosticsSessionPending = true;
            BeginDiagnosticsSession();
        }
    }

    /// <summary>
    /// Skips when there is no journal, when no session is pending, or when a normal run has no
    /// controller yet. In verification the controller is never built, so the session starts without
    /// it. The pending flag is cleared before starting so the session starts only once.
    /// </summary>
    private void BeginDiagnosticsSession()
    {
        DiagnosticJournal journal = DiagnosticLog.Journal;
        if (journal == null || !_diagnosticsSessionPending || _controller == null && !IsVerification)
            return;
        _diagnosticsSessionPending = false;
        _controller?.RegisterDiagnostics(journal);
        journal.StartSession(SessionEnvironment());
        PublishDiagnosticSettings("session-start", true);
    }

    /// <summary>
    /// Label names the reason for the snapshot; full is passed only for the session-start snapshot.
    /// </summary>
    private void PublishDiagnosticSettings(string label, bool full = false)
    {
        DiagnosticJournal journal = DiagnosticLog.Journal;
        if (journal == null)
            return;
        journal.PublishSettings(label, EffectiveSettings(), full);
    }

    public void NoteShortcutRegistration(bool allRegistered, string error)
    {
        _shortcutRegistration = allRegistered ? "all Windows hotkeys registered" : "failed: " + error;
        PublishDiagnosticSettings("shortcuts-registered");
    }

    /// <summary>
    /// Starts from every stored setting flattened under the settings prefix, then adds derived
    /// values: enabled after suspension, tracking flags that count only in automatic mode, the
    /// requested, policy-resolved and running engine, the resolved keyboard layout pair and
    /// mapping, shortcut and text-service state, and dictionary files. Booleans use invariant
    /// culture so snapshots compare the same on every machine.
    /// </summary>
    private Dictionary<string, string> EffectiveSettings()
    {
        Dictionary<string, string> values = SettingsSnapshot.Flatten(Settings, "settings.");
        GeneralSettings general = Settings.General;
        CorrectionSettings correction = Settings.Correction;
        TypingEngine resolvedEngine = TypingEnginePolicy.Resolve(general.TypingMode, correction.Engine);

        values["effective.enabled"] = (general.Enabled && !_typingSuspended).ToString(CultureInfo.InvariantCulture);
        values["effective.typingMode"] = general.TypingMode.ToString();
        values["effective.uiLanguage"] = TextCatalog.Language.ToString();
        values["effective.correctionMode"] = correction.Mode.ToString();
        values["effective.priority"] = correction.AmbiguousInputPriority.ToString();
        values["effective.wordForms"] = correction.WordFormRecognition.ToString();
        values["effective.trackEditorOwnedCorrections"] = (general.TypingMode == TypingMode.Automatic && correction.TrackEditorOwnedCorrections).ToString(CultureInfo.InvariantCulture);
        values["effective.learnEnglishFromManualCorrections"] = correction.LearnEnglishFromManualCorrections.ToString(CultureInfo.InvariantCulture);
        values["effective.trackTextServiceCorrections"] = (general.TypingMode == TypingMode.Automatic && correction.TrackTextServiceCorrections).ToString(CultureInfo.InvariantCulture);
        values["effective.lastWord.savesToPersonalDictionary"] = Settings.SavesLastWordCorrections.ToString(CultureInfo.InvariantCulture);
        values["effective.engine.requested"] = correction.Engine.ToString();
        values["effective.engine.resolvedByPolicy"] = resolvedEngine.ToString();
        // The text only differs in whether the stored engine matches what the policy resolves.
        values["effective.engine.policy"] = correction.Engine == resolvedEngine
            ? "only Smart runs (ADR-056)"
            : $"only Smart runs (ADR-056); the stored {correction.Engine} is frozen in the code and not run";
        values["effective.engine.running"] = _controller == null ? "no controller (verification session)" : _controller.RunningEngine.ToString();

        // Layouts are queried fresh for each snapshot, so a layout installed during the session
        // shows up in the next one.
        IReadOnlyList<InstalledKeyboardLayout> installed = KeyboardLayoutInventory.GetInstalled(false);
        KeyboardLayoutPair pair = KeyboardLayoutInventory.ResolvePair(installed, general.PreferredEnglishLayoutId, general.PreferredPersianLayoutId, general.PersianKeyboardLayout);
        PersianKeyboardLayout mapping = KeyboardLayoutInventory.ResolveMapping(general.PersianKeyboardLayout, pair.Persian);
        values["effective.mapping.selected"] = general.PersianKeyboardLayout.ToString();
        values["effective.mapping.resolved"] = mapping.ToString();
        values["effective.mapping.version"] = KeyboardLayoutRegistry.GetTargetIdentity(mapping);
        values["effective.mapping.english"] = KeyboardLayoutRegistry.SourceIdentity;
        values["effective.layoutPair.english"] = pair.English?.Klid ?? "none";
        values["effective.layoutPair.persian"] = pair.Persian?.Klid ?? "none";
        values["windows.installedInputLayouts"] = string.Join("; ", installed.Select(l => $"{l.DisplayName} [{l.Klid} {l.Language}]"));
        values["effective.shortcuts.registration"] = _shortcutRegistration;
        values["effective.textService.installed"] = TextServiceInstalled.ToString(CultureInfo.InvariantCulture);
        values["effective.textService.published"] = (_textServicePublication != null).ToString(CultureInfo.InvariantCulture);
        values["effective.textService.hosts"] = string.Join(';', TextServiceHosts.Select(h => h.Executable + (h.TextStoreIsAuthoritative ? "" : "(unconfirmed)")));
        if (_controller != null)
        {
            values["effective.shortcuts.convertPreviousWordOnHook"] = _controller.PreviousWordOnHookAvailable.ToString(CultureInfo.InvariantCulture);
            values["effective.shortcuts.hotkeyEditCommands"] = _controller.HotkeyEditCommandsAvailable.ToString(CultureInfo.InvariantCulture);
        }
        values["dictionary.builtinEnglish"] = DescribeDictionaryFile(DictionaryPaths.BuiltinEnglish, _lexicon.BuiltinEnglishWordCount);
        values["dictionary.builtinPersian"] = DescribeDictionaryFile(DictionaryPaths.BuiltinPersian, _lexicon.BuiltinPersianWordCount);
        values["dictionary.persianAdditions"] = _lexicon.CommonPersianAdditionCount > 0
            ? DescribeDictionaryFile(DictionaryPaths.PersianCommonAdditions, _lexicon.CommonPersianAdditionCount) + "; loaded"
            : "off";
        values["dictionary.detectionMetadata"] = DescribeDictionaryFile(DictionaryPaths.Metadata, -1);
        values["dictionary.userEntries"] = _lexicon.GetUserEntries().Count.ToString(CultureInfo.InvariantCulture);
        return values;
    }

    /// <summary>
    /// A count of -1 leaves out the word count. For example, count 5000 with an existing file gives
    /// "5000 words; &lt;size&gt; bytes, modified &lt;UTC time&gt;", and a missing file gives "5000
    /// words; file missing". IO errors give "unreadable".
    /// </summary>
    private static string DescribeDictionaryFile(string path, int count)
    {
        try
        {
            var file = new FileInfo(path);
            string state = file.Exists ? $"{file.Length} bytes, modified {file.LastWriteTimeUtc:yyyy-MM-ddTHH:mm:ssZ}" : "file missing";
            return count >= 0 ? $"{count} words; {state}" : state;
        }
        catch (IOException)
        {
            return "unreadable";
        }
    }

    /// <summary>
    /// Fixed descriptive entries are followed by every environment variable whose name starts with
    /// SMARTINPUT_ in any case, copied under an override. prefix with a null value stored as empty,
    /// so each active override appears in the journal.
    /// </summary>
    private Dictionary<string, string> SessionEnvironment()
    {
        var environment = new Dictionary<string, string>
        {
            ["app.version"] = App.Version,
            ["app.commit"] = BuildCommit(),
            ["app.build"] = App.VersionAndBuild,
            ["app.directory"] = AppContext.BaseDirectory,
            ["app.installKind"] = InstallKind(),
            ["os"] = RuntimeInformation.OSDescription,
            ["os.version"] = Environment.OSVersion.VersionString,
            ["runtime"] = RuntimeInformation.FrameworkDescription,
            ["process.architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["os.architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["profile.settingsDirectory"] = Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY") ?? "(default: %APPDATA%\\SmartInput)",
            ["profile.isolated"] = (IsVerification || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY"))).ToString(CultureInfo.InvariantCulture),
            ["log.path"] = DiagnosticLog.CurrentPath ?? "(none)",
            ["log.format"] = "compact v1",
            ["log.detail"] = DiagnosticLog.Detail == DiagnosticDetail.Full
                ? "full: every word and context event as it completes, plus incidents and per-application summaries (SMARTINPUT_LOG_DETAIL=incidents for incident windows only)"
                : "incidents: incident windows, aggregates and per-application summaries only (SMARTINPUT_LOG_DETAIL=incidents)",
            ["log.rotation"] = string.Create(CultureInfo.InvariantCulture, $"{DiagnosticLog.Rotation.Item1} files of {DiagnosticLog.Rotation.Item2 / 1048576L} MiB"),
            ["log.contains"] = "typed text, editor text samples and window titles of the typing targets; it stays on this PC",
            ["log.debugForcedByPathVariable"] = _debugForcedByPath.ToString(CultureInfo.InvariantCulture),
            ["windows.displayUILanguage"] = CultureInfo.CurrentUICulture.Name,
            ["windows.installedUILanguage"] = CultureInfo.InstalledUICulture.Name,
            ["windows.regionalCulture"] = CultureInfo.CurrentCulture.Name,
            ["windows.observedTargetLayout"] = "not observed at session start (the foreground window is Fennovo's own); see layout.observed events"
        };
        foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
        {
            if (variable.Key is string name && name.StartsWith("SMARTINPUT_", StringComparison.OrdinalIgnoreCase))
            {
                environment["override." + name] = variable.Value?.ToString() ?? string.Empty;
            }
        }
        return environment;
    }

    /// <summary>
    /// The folder path is trimmed of a trailing backslash and given exactly one, so a sibling
    /// folder whose name merely starts with the same text does not match. Empty folder paths are
    /// skipped. Anything outside both Program Files folders counts as portable.
    /// </summary>
    private static string InstallKind()
    {
        string baseDirectory = AppContext.BaseDirectory;
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string folderPath = Environment.GetFolderPath(folder);
            if (folderPath.Length > 0 && baseDirectory.StartsWith(folderPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return "installed (Program Files)";
        }
        return "portable";
    }

    /// <summary>
    /// Tries three sources in order: the embedded commit, the first line of the build-info file
    /// starting with Commit: (the whole line is returned), then the assembly's informational
    /// version. An existing file with no such line returns an explanatory text instead of falling
    /// through.
    /// </summary>
    private static string BuildCommit()
    {
        if (App.Commit != "unknown")
            return App.Commit;
        try
        {
            string buildInfo = Path.Combine(AppContext.BaseDirectory, "BUILD-INFO.txt");
            if (File.Exists(buildInfo))
            {
                return File.ReadLines(buildInfo).FirstOrDefault(l => l.StartsWith("Commit:", StringComparison.OrdinalIgnoreCase))
                    ?? "BUILD-INFO.txt has no Commit line";
            }
        }
        catch (IOException)
        {
        }
        return typeof(TypingSession).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "unknown";
    }

    /// <summary>
    /// Writes nothing when logging is off. The first argument is skipped in the args field. Uptime
    /// comes from TickCount64; for example, 3,725,000 ms is written as "1h 2m 5s". Process age
    /// falls back to unknown when the start time cannot be read.
    /// </summary>
    internal void LogLaunch(string[] arguments, bool windowVisible)
    {
        if (!DiagnosticLog.IsEnabled)
            return;

        string processAge;
        try
        {
            using Process process = Process.GetCurrentProcess();
            processAge = ((long)(DateTime.Now - process.StartTime).TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " ms";
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            processAge = "unknown";
        }

        bool startupArgument = arguments.Contains("--startup");
        TimeSpan uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        DiagnosticLog.Command("app.launch", new object[]
        {
            "args", string.Join(' ', arguments.Skip(1).Select(argument => DiagnosticLog.Escaped(argument))),
            "startupArgument", startupArgument,
            "runAtStartupSetting", Settings.General.RunAtWindowsStartup?.ToString() ?? "unset",
            "registeredStartup", _startup?.DescribeForLog() ?? "not read (isolated profile)",
            "systemUptimeMs", Environment.TickCount64,
            "systemUptime", $"{(int)uptime.TotalHours}h {uptime.Minutes}m {uptime.Seconds}s",
            "processAge", processAge,
            "mainWindow", startupArgument ? "started hidden to the tray (--startup)" : "shown (activated)",
            "windowVisibleAfter", windowVisible,
            "version", App.VersionAndBuild,
            "pid", Environment.ProcessId
        });
    }

    private string DescribeControllerForLog()
    {
        // The command-state version returned through out is discarded here.
        return _controller?.DescribeCommandStateForLog(out _) ?? "no controller";
    }

    /// <summary>
    /// Each stage writes one cmd.add-word entry; the default branch covers Failed.
    /// </summary>
    private static void LogAddWord(AddWordLog point)
    {
        if (!DiagnosticLog.IsEnabled)
            return;

        switch (point)
        {
            case AddWordLog.Start:
                DiagnosticLog.Command("cmd.add-word", new object[] { "stage", "start", "command", "Add selected word to dictionary", "route", "UI Automation TextPattern (no clipboard, no key)" });
                return;
            case AddWordLog.CancelledBeforeRead:
                DiagnosticLog.Command("cmd.add-word", new object[] { "stage", "result", "outcome", "Cancelled", "reason", "a key, click, focus, settings or layout change arrived between the shortcut and the read" });
                return;
            case AddWordLog.CancelledAfterRead:
                DiagnosticLog.Command("cmd.add-word", new object[] { "stage", "result", "outcome", "Cancelled", "reason", "input changed while the selection was being read; the text read is dropped" });
                return;
            case AddWordLog.Busy:
                DiagnosticLog.Command("cmd.add-word", new object[] { "stage", "result", "outcome", "Error", "reason", "another selection read is still running (busy)" });
                return;
            case AddWordLog.TimedOut:
                DiagnosticLog.Command("cmd.add-word", new object[] { "stage", "result", "outcome", "Error", "reason", "the editor did not answer the selection read in time", "timeoutMs", (long)SelectionReadTimeout.TotalMilliseconds });
                return;
            default:
                DiagnosticLog.Command("cmd.add-word", new object[] { "stage", "result", "outcome", "Error", "reason", "the selection read failed" });
                return;
        }
    }

    /// <summary>
    /// Logs the read stage, and also an error result when nothing was read, since
    /// AddSelectedWordAsync returns the refusal without logging it.
    /// </summary>
    private static void LogAddWordRead(ExplicitSelectionRead read)
    {
        if (!DiagnosticLog.IsEnabled)
            return;

        DiagnosticLog.Command("cmd.add-word", new object[]
        {
            "stage", "read",
            "route", "TextPattern",
            "isRead", read.IsRead,
            "text", DiagnosticLog.Escaped(read.Text),
            "length", read.Text.Length,
            "refused", read.IsRead ? "none" : "disabled or protected field, or the editor's selection was not readable through TextPattern (the injector does not say which)"
        });
        if (!read.IsRead)
        {
            DiagnosticLog.Command("cmd.add-word", new object[] { "stage", "result", "outcome", "Error", "reason", "selection not read" });
        }
    }

    /// <summary>
    /// With logging off or no controller, the command runs directly. Otherwise the controller's
    /// command state and version are captured before and after, and the result entry is written in
    /// finally, so a throwing command is logged with its exception type and still rethrown.
    /// bufferUpdated is true when the version changed across the command.
    /// </summary>
    public async Task<string> RunShortcutAsync(int command, InputMarker marker = default)
    {
        TypingAssistantController controller = _controller;
        if (controller == null || !DiagnosticLog.IsEnabled)
            return await RunShortcutCoreAsync(command, marker);

        string name = ShortcutLogName(command);
        long started = Environment.TickCount64;
        string before = controller.DescribeCommandStateForLog(out int versionBefore);
        DiagnosticLog.Command("cmd.shortcut", new object[] { "stage", "start", "command", name, "id", command, "route", "registered hotkey, window thread", "before", before });
        string notice = null;
        string outcome = "Completed";
        try
        {
            notice = await RunShortcutCoreAsync(command, marker);
            if (notice != null)
            {
                outcome = "Completed with a notice";
            }
            return notice;
        }
        catch (Exception ex)
        {
            outcome = "Threw " + ex.GetType().Name;
            throw;
        }
        finally
        {
            string after = controller.DescribeCommandStateForLog(out int versionAfter);
            DiagnosticLog.Command("cmd.shortcut", new object[]
            {
                "stage", "result",
                "command", name,
                "outcome", outcome,
                "noticeShown", notice != null,
                "noticeLength", notice?.Length ?? 0,
                "ms", Environment.TickCount64 - started,
                "bufferVersion", $"{versionBefore}->{versionAfter}",
                "bufferUpdated", versionBefore != versionAfter,
                "after", after
            });
        }
    }

    /// <summary>
    /// Log names for the numeric ids used by RunShortcutCoreAsync; ids outside 0 to 8 get an
    /// unknown label with the number.
    /// </summary>
    private static string ShortcutLogName(int command)
    {
        return command switch
        {
            0 => "Toggle last typed word (text service owns it; the registered hotkey only answers)",
            1 => "Undo last translation",
            2 => "Convert selected word (registered-hotkey route)",
            3 => "Add selected word to dictionary",
            4 => "Translate selected text",
            5 => "Convert non-dictionary words (no route in this build)",
            6 => "Undo last manual correction",
            7 => "Translate clipboard text",
            8 => "Pause or resume typing",
            _ => "Unknown command " + command.ToString()
        };
    }

    /// <summary>
    /// Used only when logging starts in the legacy format; it writes plain lines instead of
    /// starting a journal session.
    /// </summary>
    private void WriteLegacySessionLines()
    {
        GeneralSettings general = Settings.General;
        CorrectionSettings correction = Settings.Correction;
        DiagnosticLog.Write("Session", $"Debug mode on (legacy verbose log). Fennovo {App.VersionAndBuild}, {Environment.OSVersion}, .NET {Environment.Version}.");

        // Unlike the snapshot in EffectiveSettings, which passes false, this call passes true.
        IReadOnlyList<InstalledKeyboardLayout> installed = KeyboardLayoutInventory.GetInstalled(true);
        KeyboardLayoutPair pair = KeyboardLayoutInventory.ResolvePair(installed, general.PreferredEnglishLayoutId, general.PreferredPersianLayoutId, general.PersianKeyboardLayout);
        DiagnosticLog.Write("Session",
            $"Installed layouts: {string.Join(", ", installed.Select(l => $"{l.DisplayName} [{l.Klid} {l.Language}]"))}. " +
            $"Default pair: English={pair.English?.Klid ?? "none"} Persian={pair.Persian?.Klid ?? "none"}; " +
            $"key mapping={KeyboardLayoutInventory.ResolveMapping(general.PersianKeyboardLayout, pair.Persian)}.");

        DiagnosticLog.Write("Session",
            $"Settings: enabled={general.Enabled} mode={general.TypingMode} correction={correction.Mode}" +
            $" capsLock={general.CapsLockBehavior} englishHoldKey={correction.EnglishHoldKey} persianHoldKey={correction.PersianHoldKey}" +
            $" holdKeyYieldsToShortcuts={correction.HoldKeyYieldsToShortcuts} heldBoundaryEndsEnglishLock={correction.HeldBoundaryEndsEnglishLock}" +
            $" holdLanguage={correction.HoldLanguage} keyboard={general.PersianKeyboardLayout} typos={correction.CorrectPersianTypos}" +
            $" stabilize={correction.StabilizeMixedDirectionText} backspaceUndo={correction.UndoConversionOnBackspace}" +
            $" backspaceReopen={correction.ReopenConvertedWordOnBackspace} capsLockManualTypesDirectly={correction.CapsLockManualTypesDirectly}" +
            $" directTypingAllLayoutCharacters={correction.DirectTypingTypesAllLayoutCharacters} wawAtOnceOnlyInPersianWords={correction.WawAtOnceOnlyInPersianWords}" +
            $" protectPaymentFields={correction.ProtectPaymentFields} amounts={correction.FormatPersianAmounts}" +
            $" guardAmountExpansion={correction.GuardAmountExpansion} shiftSwitchKeepsEmbeddingOpen={general.ShiftSwitchKeepsEmbeddingOpen}" +
            $" paragraphDirectionPrefix={correction.ParagraphDirectionPrefix} rewriteParagraphStartForDirection={correction.RewriteParagraphStartForDirection}" +
            $" trackEditorOwned={correction.TrackEditorOwnedCorrections} trackTextService={correction.TrackTextServiceCorrections}" +
            $" learnEnglishFromManualCorrections={correction.LearnEnglishFromManualCorrections} resetWordOnLayoutChange={correction.ResetWordOnLayoutChange}" +
            $" guardVisibleFirstTokenRecovery={correction.GuardVisibleFirstTokenRecovery} visibleRecoveryNeedsTypedKeys={correction.VisibleRecoveryNeedsTypedKeys}" +
            $" persianHoldContext={correction.PersianHoldIsPersianContext} persianOnlyKeyTypo={correction.PersianOnlyKeyMayBeEnglishTypo}" +
            $" commonPersianAdditions={correction.CommonPersianAdditions} punctuationKeyWordsConvert={correction.PunctuationKeyWordsConvert}" +
            $" persianDigits={correction.PersianDigitsInPersianText} capitalizeEnglishAfterPersian={correction.CapitalizeEnglishAfterPersian}" +
            $" keepEnglishInEnglishOnlyApps={correction.KeepEnglishInEnglishOnlyApps} keepNonTextTargetsUntouched={correction.KeepNonTextTargetsUntouched}" +
            $" englishOnlyPlacesTurnedOff={correction.EnglishOnlyPlacesTurnedOff ?? PlaceIdList.Empty}" +
            $" contextualIgnoresCapitalized={correction.ContextualIgnoresCapitalizedTerms} restoreContextAfterRetype={correction.RestoreContextAfterRetype}" +
            $" forgetContextWhenTypedTextIsDeleted={correction.ForgetContextWhenTypedTextIsDeleted} reopenNeedsTrustedEditor={correction.ReopenNeedsTrustedEditor}" +
            $" shortWordsIgnoreCapitalizedTerms={correction.ShortWordsIgnoreCapitalizedTerms} bilingualKeptWordIsNeutralContext={correction.BilingualKeptWordIsNeutralContext}" +
            $" directionMarksAreWordBoundary={correction.DirectionMarksAreWordBoundary} persianOnlyKeyInsertionTypo={correction.PersianOnlyKeyInsertionMayBeEnglishTypo}" +
            $" punctuationFollowsWordBeforeCaret={correction.PunctuationFollowsWordBeforeCaret} periodMarkWaitsForBoundary={correction.PeriodMarkWaitsForBoundary}" +
            $" windowsHardwareKeyboardAutocorrect={HardwareKeyboardAutocorrectForLog()}.");
    }

    /// <summary>
    /// Refreshes the cached autocorrect state when stale before describing it, so the log line
    /// reflects the current value.
    /// </summary>
    private static string HardwareKeyboardAutocorrectForLog()
    {
        HardwareKeyboardAutocorrect.RefreshIfStale();
        return HardwareKeyboardAutocorrect.Describe();
    }

    /// <summary>
    /// The foreground window is described right away, because by the time the user finishes
    /// describing the problem another window may be in front; the journal report itself is left as
    /// a task. Without a journal the report is an empty string, which SaveProblemReportAsync treats
    /// as nothing to save.
    /// </summary>
    public ProblemCapture CaptureProblemReport()
    {
        string foreground = DescribeWindow(GetForegroundWindow().ToInt64());
        DiagnosticJournal journal = DiagnosticLog.Journal;
        return new ProblemCapture(journal == null ? Task.FromResult(string.Empty) : journal.CaptureReport(null, "problem"), foreground);
    }

    /// <summary>
    /// Returns null for an empty report. The expected text is cut to 200 characters. The report is
    /// expected to start with the report prefix; those characters are replaced by the prefix plus
    /// the extra fields, so the extra fields become the first properties of the report object. The
    /// last typing window is parsed as hexadecimal and described now, with the age of the newest
    /// record relative to the report's ms value. The file name carries local time to the
    /// millisecond.
    /// </summary>
    public async Task<string> SaveProblemReportAsync(ProblemCapture capture, string expected)
    {
        string report = await capture.Report;
        if (report.Length == 0)
            return null;

        var extra = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(expected))
        {
            extra.Append("\"expected\":\"").Append(DiagnosticJournal.Escape(expected.Length > 200 ? expected.Substring(0, 200) : expected)).Append("\",");
        }
        extra.Append("\"capturedWhileForeground\":\"").Append(DiagnosticJournal.Escape(capture.ForegroundAtCapture)).Append("\",");
        if (DiagnosticReports.LastTypingWindow(report) is { } lastWindow)
        {
            long reportMs = JsonDocument.Parse(report).RootElement.GetProperty("ms").GetInt64();
            extra.Append("\"lastTypingTarget\":\"")
                .Append(DiagnosticJournal.Escape(DescribeWindow(Convert.ToInt64(lastWindow.Item1, 16)) + "; a window, not proof of the field; newest record " + DiagnosticReports.DescribeAge(reportMs, lastWindow.Item2)))
                .Append("\",");
        }
        else
        {
            extra.Append("\"lastTypingTarget\":\"no word or invalidation recorded a window in the retained history\",");
        }

        const string prefix = "{\"t\":\"report\",";
        report = prefix + extra + report.Substring(prefix.Length);
        string directory = DiagnosticLog.ReportsDirectory;
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, $"problem-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
        await File.WriteAllTextAsync(path, report, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Zero gives "none"; a non-zero handle that is no longer a window gives its hex value and a
    /// note. For a live window the owning process name, or unknown process when it cannot be read,
    /// and the class name are described, with the class name read into a 128-character buffer.
    /// </summary>
    private static string DescribeWindow(long handle)
    {
        nint window = new IntPtr(handle);
        if (handle == 0L || !IsWindow(window))
        {
            if (handle != 0L)
                return $"0x{handle:X} (no longer exists)";
            return "none";
        }

        GetWindowThreadProcessId(window, out uint processId);
        string processName = "unknown process";
        try
        {
            processName = Process.GetProcessById((int)processId).ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
        }
        var className = new StringBuilder(128);
        GetClassName(window, className, className.Capacity);
        return $"0x{handle:X}: process {processName}, window class {className}";
    }

    public static bool TextServiceInstalled => TextServiceDllPath != null;

    /// <summary>
    /// Reads the default value of the text service's registered in-process server key and returns
    /// it only when that file exists; a missing key, a missing file or an access error all give
    /// null.
    /// </summary>
    public static string TextServiceDllPath
    {
        get
        {
            try
            {
                using RegistryKey key = Registry.ClassesRoot.OpenSubKey("CLSID\\{8300838D-53DF-4662-AB3F-94609D7FB24E}\\InprocServer32");
                string path = key?.GetValue(null) as string;
                return path != null && File.Exists(path) ? path : null;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The three gestures are passed as format arguments to the missing-service message.
    /// </summary>
    public static string TextServiceMissingMessage =>
        MessageText.Format(MessageKey.TextServiceMissing, new object[] { "Ctrl+Alt+Enter", "Ctrl+Alt+Space", "Ctrl+Alt+U" });

    public string TextServiceProblem { get; private set; } = string.Empty;

    /// <summary>
    /// Takes the first word after the first ": " in an outcome string. For example, "first word: ok
    /// more" gives "ok", "first word: ok" gives "ok", text with no ": " gives "unparsed", and
    /// "first word: " gives "empty".
    /// </summary>
    internal static string DeferredResult(string outcome)
    {
        int separator = outcome.IndexOf(": ", StringComparison.Ordinal);
        if (separator < 0)
            return "unparsed";
        string rest = outcome.Substring(separator + 2).TrimStart();
        int space = rest.IndexOf(' ');
        string result = space < 0 ? rest : rest.Substring(0, space);
        return result.Length != 0 ? result : "empty";
    }

    /// <summary>
    /// Returns null when the gesture does not parse or has modifier bit 8 set; otherwise only the
    /// three low modifier bits are kept. For example, modifiers 6 stay 6, while 12 gives null.
    /// </summary>
    private static TextServiceChord? ChordOf(string value)
    {
        if (!HotkeyGesture.TryParse(value, out HotkeyGesture gesture, out _) || (gesture.Modifiers & 8u) != 0u)
            return null;
        return new TextServiceChord(gesture.VirtualKey, gesture.Modifiers & 7u);
    }

    /// <summary>
    /// Requires a live coordinator and publication, a foreground process, an executable listed
    /// among the text service hosts and an existing per-process pending event; any missing piece
    /// returns false. The coordinator is armed before the event is set, so the request is already
    /// in place when the waiting side is woken. The event handle is disposed right after
    /// signalling.
    /// </summary>
    private bool RequestDeferredFirstWord(string source, string target)
    {
        ManualCorrectionCoordinator coordinator = _textServiceCoordinator;
        if (coordinator == null || _textServicePublication == null)
            return false;

        GetWindowThreadProcessId(GetForegroundWindow(), out uint processId);
        if (processId == 0u)
            return false;

        string executable;
        try
        {
            executable = Process.GetProcessById((int)processId).ProcessName + ".exe";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
        if (TextServiceHostPolicy.Find(TextServiceHosts, executable) == null)
            return false;
        if (!EventWaitHandle.TryOpenExisting($"Local\\TalleNorTyping.TextService.Pending.{processId}", out EventWaitHandle pending))
            return false;
        using (pending)
        {
            coordinator.ArmPending((int)processId, source, target);
            pending.Set();
        }
        return true;
    }

    /// <summary>
    /// Pending work is cancelled and the controller's editor-owned callbacks are detached before
    /// the publication and broker are disposed, so the controller no longer calls into a service
    /// being torn down. Safe to call when nothing was started, since every step checks for null.
    /// </summary>
    private void StopTextService()
    {
        _textServiceCoordinator?.CancelPending();
        if (_controller != null)
        {
            _controller.EditorOwnedCorrection = null;
            _controller.CancelEditorOwnedCorrection = null;
        }
        _textServiceCoordinator = null;
        _textServicePublication?.Dispose();
        _textServicePublication = null;
        _textServiceBroker?.Dispose();
        _textServiceBroker = null;
    }

    /// <summary>
    /// Fixed list of host applications, used both for the snapshot and to decide whether a deferred
    /// first-word request applies.
    /// </summary>
    public static IReadOnlyList<TextServiceHost> TextServiceHosts { get; } = TextServiceHostPolicy.Product;

    /// <summary>
    /// Pairs the pending journal report with the foreground window described when the capture was
    /// taken.
    /// </summary>
    public sealed record ProblemCapture(Task<string> Report, string ForegroundAtCapture);

    /// <summary>
    /// Stages of the add-word command that LogAddWord turns into log entries.
    /// </summary>
    private enum AddWordLog
    {
        Start = 0,
        CancelledBeforeRead = 1,
        CancelledAfterRead = 2,
        Busy = 3,
        TimedOut = 4,
        Failed = 5,
    }
}
