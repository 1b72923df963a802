/*
 * Runs the WinUI application's startup, fault handling and shutdown. The constructor sets up crash
 * recording before XAML initialization. OnLaunched then takes one of three paths: it seeds a
 * settings profile and quits, runs a verification pass against a given folder, or holds a
 * single-instance mutex and builds the typing session, main window, tray icon and shortcut host
 * and connects their events. Once launch completes, a capped number of window faults are survived;
 * past the cap, the crash flow takes over. Update outcomes and the startup update check run
 * asynchronously and report through the window and the tray.
 */
using System.Globalization;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Xaml;
using SmartInput.App.Tray;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Updates;

namespace SmartInput.WinUI;

public partial class App : Application
{
    private MainWindow? _window;
    private TypingSession? _session;
    private TrayIconController? _tray;
    private Mutex? _mutex;
    /// <summary>
    /// Absolute path taken from --verify. When non-null, startup runs in verification mode. It is
    /// kept in a field so the startup catch block can write its error file there.
    /// </summary>
    private string? _verification;
    /// <summary>
    /// Set only at the very end of OnLaunched; until then every window fault is treated as
    /// terminating.
    /// </summary>
    private bool _launched;
    /// <summary>
    /// Named per process id, so signalling it from outside asks only this instance to exit, once.
    /// </summary>
    private EventWaitHandle? _exitRequest;

    /// <summary>
    /// The full informational version, such as "1.2.0+abc123", or "unknown" when the attribute is
    /// absent.
    /// </summary>
    private static readonly string Informational =
        typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "unknown";
    /// <summary>
    /// Text before the first '+': "1.2.0+abc123" gives "1.2.0". Without a '+' the whole string is
    /// kept, including "unknown".
    /// </summary>
    public static string Version { get; } = Informational.Split('+')[0];
    /// <summary>
    /// Everything after the first '+': "abc123" in the example above.
    /// </summary>
    public static string Commit { get; } = Informational.Contains('+')
        ? Informational[(Informational.IndexOf('+') + 1)..] : "unknown";
    // Embedded date in our own d MMMM yyyy format; absent metadata reads as absent, unparsable strings are shown as stamped.
    private static string? FormatReleaseDate(string? stamped)
    {
        if (string.IsNullOrWhiteSpace(stamped))
            return null;
        // A yyyy-MM-dd stamp becomes the day without zero padding, the invariant-culture full
        // month name and the year. Any other text is returned unchanged.
        return DateOnly.TryParseExact(
            stamped,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var dated)
            ? $"{dated.Day} {dated.ToString("MMMM", CultureInfo.InvariantCulture)} {dated.Year}"
            : stamped;
    }

    // Requesting a key the build does not embed just returns null, so a plain
    // build keeps showing no date.
    public static string? ReleaseDate { get; } = FormatReleaseDate(
        typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "FennovoReleaseDate")?.Value);

    /// <summary>
    /// The commit is cut to at most 12 characters; a shorter one is kept whole, as in "1.2.0 (build
    /// abc123)".
    /// </summary>
    public static string VersionAndBuild { get; } = Commit == "unknown"
        ? Version
        : $"{Version} (build {Commit[..Math.Min(12, Commit.Length)]})";

    public App()
    {
        // Before anything that can throw, so even early startup faults leave evidence.
        CrashRecorder.Configure(
            CrashRecorder.DefaultDirectory,
            new CrashContext(Version, Commit, "", "unknown",
                RuntimeInformation.OSDescription, RuntimeInformation.FrameworkDescription,
                DateTimeOffset.Now, false, Environment.GetCommandLineArgs().Contains("--startup")));
        // Records with the runtime's own IsTerminating flag instead of assuming the process ends.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            CrashRecorder.Record("appdomain", e.ExceptionObject as Exception, e.IsTerminating);
        // Unobserved task faults only go to the fault ring and are not recorded as crashes.
        TaskScheduler.UnobservedTaskException += (_, e) =>
            FaultRing.Note(FaultSite.TaskUnobservedException, e.Exception);
        // Subscribed before InitializeComponent so that failures while loading the XAML also reach
        // the handler.
        UnhandledException += OnWindowException;
        InitializeComponent();
    }

    /// <summary>
    /// Counts survived window faults over the whole process lifetime and is never reset.
    /// </summary>
    private int _continuedWindowFaults;

    // Three survive - enough for a transient - and then the crash flow wins.
    private const int MaximumContinuedWindowFaults = 3;

    /// <summary>
    /// A separate counter with the same cap. It limits only how many non-fatal WinForms faults get
    /// written by the crash recorder; all of them still reach the fault ring.
    /// </summary>
    private int _recordedWinFormsFaults;

    private void OnWindowException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        var exception = e.Exception;
        // Fatal when the window never came up or is exiting, or when the three
        // keepalives already ran out.
        var continued = _launched
            && _window is { ExitRequested: false }
            && exception is not null
            && !IsFatal(exception)
            && Interlocked.Increment(ref _continuedWindowFaults) <= MaximumContinuedWindowFaults;
        // Handled stays false here, so the runtime's crash path proceeds after recording.
        if (!continued)
        {
            CrashRecorder.Record("xaml", exception, terminating: true);
            return;
        }
        // Accessing the window may touch the very state that threw and fail again.
        e.Handled = true;
        FaultRing.Note(FaultSite.XamlUnhandledException, exception);
        CrashRecorder.RecordFault("xaml", exception);
        // Wrapped so that a second failure while showing the notice is noted instead of escaping
        // the handler.
        try
        {
            _window?.Notice(UiText.Get(UiKey.WindowErrorTypingContinues), Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
        }
        catch (Exception noticeFailure)
        {
            FaultRing.Note(FaultSite.XamlUnhandledException, noticeFailure);
        }
    }

    private void OnWinFormsException(object sender, ThreadExceptionEventArgs e)
    {
        FaultRing.Note(FaultSite.WinFormsThreadException, e.Exception);
        // Fatal exceptions are recorded and then end the process immediately. Non-fatal ones
        // return normally and the message loop carries on.
        if (IsFatal(e.Exception))
        {
            CrashRecorder.Record("winforms", e.Exception, terminating: true);
            Environment.FailFast("Fennovo.WinFormsCorruptedState", e.Exception);
        }
        else if (Interlocked.Increment(ref _recordedWinFormsFaults) <= MaximumContinuedWindowFaults)
        {
            CrashRecorder.RecordFault("winforms", e.Exception);
        }
    }

    // Bad program or corrupted process: unsafe past any handler.
    private static bool IsFatal(Exception exception)
        => exception is OutOfMemoryException or AccessViolationException or StackOverflowException
            or InvalidProgramException or BadImageFormatException or TypeLoadException
            or SEHException;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Subscribed before any branch so that WinForms faults raised during startup also reach
        // the handler.
        System.Windows.Forms.Application.ThreadException += OnWinFormsException;
        try
        {
            var arguments = Environment.GetCommandLineArgs();
            var seedIndex = Array.IndexOf(arguments, "--seed-profile");
            // The flag needs a following value. A trailing --seed-profile with no path is ignored
            // and normal startup proceeds.
            if (seedIndex >= 0 && seedIndex + 1 < arguments.Length)
            {
                SeedProfile(arguments[seedIndex + 1], arguments);
                Exit();
                return;
            }
            var verifyIndex = Array.IndexOf(arguments, "--verify");
            var verification = _verification =
                verifyIndex >= 0 && verifyIndex + 1 < arguments.Length
                    ? Path.GetFullPath(arguments[verifyIndex + 1]) : null;
            // Verification mode skips the stored UI language and the single-instance mutex, so it
            // can run beside a normal instance.
            if (verification is null)
            {
                TextCatalog.Language = new SmartInput.App.Services.AppSettingsStore().PeekUiLanguage();
                // Requests initial ownership; isNew is false when another process in this session
                // already created the name. The mutex stays in a field so it lives until exit.
                _mutex = new Mutex(true, @"Local\SmartInput.App.SingleInstance", out var isNew);
                if (!isNew)
                {
                    ShowBox(UiText.Get(UiKey.AlreadyRunning), "Fennovo");
                    Exit();
                    return;
                }
            }
            // Verification gives the session a "profile" subfolder of the verification path; null
            // keeps the session's default location.
            _session = new TypingSession(verification is null ? null : Path.Combine(verification, "profile"));
            _window = new MainWindow(_session);
            // Each disposal runs through ExitStep, so one failure does not skip the rest.
            // MarkCleanExit and the optional restart still run after a failed step.
            _window.Exiting += () =>
            {
                ExitStep(() => _window.Shortcuts?.Dispose());
                ExitStep(() => _tray?.Dispose());
                ExitStep(() => _session.Dispose());
                ExitStep(() => _mutex?.Dispose());
                _session.MarkCleanExit();
                if (_window.RestartRequested && Environment.ProcessPath is { } executable)
                    ExitStep(() => Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false })?.Dispose());
                Exit();
            };
            // Verification returns before the tray, hotkeys, exit event and session Start are set
            // up.
            if (verification is not null)
            {
                _window.Activate();
                _ = Verification.VerifyAsync(_window, verification);
                return;
            }
            _tray = new(_window.Open, () =>
            {
                _window.Open();
                _window.Navigate("settings");
                _window.ShowSettings(0);
                _window.CheckUpdatesAsync();
            },
            _window.ExitApp, TextCatalog.Language, () =>
            {
                _window.Open();
                _window.Navigate("settings");
                _window.ShowSettings(0);
                _window.ShowPendingUpdate();
            },
            _window.TogglePause);
            // The tray's paused state is the inverse of General.Enabled. Later changes are
            // marshalled onto the window's dispatcher queue before touching the tray.
            _tray.SetPaused(!_session.Settings.General.Enabled);
            _session.Changed += () => _window.DispatcherQueue.TryEnqueue(() => _tray?.SetPaused(!_session.Settings.General.Enabled));
            _window.LanguageChanged += language => _tray?.SetLanguage(language);
            SmartInput.Windows.Environments.EndSessionHandler.RegisterApplicationRestart("--startup");
            _window.Shortcuts = new ShortcutHost(_session, message =>
            {
                _window.Notice(message);
                _tray.ShowShortcutNotice(message);
            }, _window.DispatcherQueue);
            _session.ShortcutNotice += message =>
            {
                _window.Notice(message);
                _tray.ShowShortcutNotice(message);
            };
            // Clears when the translation run settles.
            string? translating = null;
            _session.TranslationRuns.RunningChanged += run =>
            {
                if (run is null)
                {
                    if (translating is not null)
                        _window.CloseNotice(translating);
                    translating = null;
                    return;
                }
                // Looks up the display text of the hotkey bound to the run's command, so the
                // notice names the key to press again.
                var hotkey = ShortcutHost.Values(_session.Settings.Hotkeys)[run.Command];
                translating = UiText.Format(UiKey.TranslatingPressAgainToCancel, hotkey);
                _window.Notice(
                    translating,
                    Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational,
                    UiText.Get(UiKey.CancelOperation), () => _session.CancelTranslation());
                _tray.ShowShortcutNotice(translating);
            };
            // A failed registration shows the problem as a warning, but startup continues.
            if (!_window.Shortcuts.Register(_session.Settings.Hotkeys, out var problem))
                _window.Notice(problem, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
            _exitRequest = new(false, EventResetMode.AutoReset, $@"Local\SmartInput.App.Exit.{Environment.ProcessId}");
            // Waits with no timeout and fires only once. The callback runs on a thread-pool
            // thread, so ExitApp is queued onto the UI thread.
            ThreadPool.RegisterWaitForSingleObject(_exitRequest, (_, _) => _window.DispatcherQueue.TryEnqueue(() => _window.ExitApp()), null, -1, executeOnlyOnce: true);
            _session.Start();
            _session.BeginSessionMarker();
            if (_session.SettingsProblem is { Length: > 0 } settingsProblem)
            {
                _window.Notice(settingsProblem, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                _tray.ShowShortcutNotice(settingsProblem);
            }
            if (_session.TextServiceProblem is { Length: > 0 } textServiceProblem)
            {
                _window.Notice(textServiceProblem, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                _tray.ShowShortcutNotice(textServiceProblem);
            }
            // Logon starts are background starts: take no user attention for them.
            var outcome = _session.UpdateOutcome;
            // Without --startup the window is always shown. A logon start stays hidden unless the
            // update outcome asks for the window now.
            if (!arguments.Contains("--startup") || outcome.ShowsWindow(DateTimeOffset.UtcNow))
                _window.Activate();
            else
                _window.AppWindow.Hide();
            // Logged after the show/hide decision so the recorded visibility matches what the user
            // sees.
            _session.LogLaunch(arguments, _window.AppWindow.IsVisible);
            // A delegate rather than a value, so install code reads the visibility current at the
            // time it asks.
            _session.UpdateInstall.WindowVisible = () => _window.AppWindow.IsVisible;
            // Matches only when the previous session left a record. Its first element tells an
            // unexpected termination apart from an exit that recorded nothing.
            if (_session.UnexpectedPreviousSession is var (outcomeBefore, _))
            {
                var terminated = outcomeBefore == SessionOutcome.UnexpectedTermination;
                var message = UiText.Get(terminated
                    ? UiKey.PreviousSessionEndedUnexpectedly
                    : UiKey.PreviousSessionExitedWithoutRecording);
                _window.Notice(message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning,
                    UiText.Get(UiKey.OpenCrashFolder),
                    () => OpenFolder(_session.CrashDirectory));
                // A tray notice is added only when the window is hidden, where the warning would
                // otherwise go unseen.
                if (!_window.AppWindow.IsVisible) _tray.ShowShortcutNotice(message);
                _session.MarkPreviousSessionNoticed();
            }
            ShowUpdateOutcome(outcome);
            // A launched install may settle later, so that wait runs in the background while
            // startup continues.
            if (outcome.Kind == UpdateOutcomeKind.InstallLaunched)
            {
                _ = WaitForUpdateOutcomeAsync();
            }
            // Set after all wiring, so from here on window faults may be survived.
            _launched = true;
            CrashTestTrigger.Arm(_window, _session);
            if (_session.Settings.General.CheckForUpdatesAutomatically)
                _ = CheckStartupUpdatesAsync();
        }
        catch (Exception exception)
        {
            // Records and logs the failure, then disposes whatever was created. A verification run
            // writes the full exception to a file instead of showing a box, and the exit code is
            // 1.
            CrashRecorder.Record("startup", exception, terminating: true);
            DiagnosticLog.Write("Session", $"Startup failed: {exception.GetType().FullName} (0x{exception.HResult:X8}){Environment.NewLine}{exception.StackTrace}");
            _window?.Shortcuts?.Dispose();
            _tray?.Dispose();
            _session?.Dispose();
            _mutex?.Dispose();
            if (_verification is not null)
            {
                Directory.CreateDirectory(_verification);
                File.WriteAllText(Path.Combine(_verification, "verification-error.txt"), exception.ToString());
            }
            else ShowBox(TextCatalog.IsPersian ? exception.Message + "\u200e" : exception.Message, UiText.Get(UiKey.CouldNotStart));
            Environment.ExitCode = 1;
            Exit();
        }
    }

    private static void ExitStep(Action step)
    {
        try { step(); }
        catch (Exception failure) { FaultRing.Note(FaultSite.ExitStepFailed, failure); }
    }

    private async Task WaitForUpdateOutcomeAsync()
    {
        try
        {
            var outcome = await _session!.UpdateInstall.WaitForOutcomeAsync(
                TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(2), CancellationToken.None);
            // An outcome that has not settled after the wait is dropped without any notice.
            if (!outcome.IsSettled)
                return;
            _window?.DispatcherQueue.TryEnqueue(() =>
            {
                // Checked again on the UI thread because exit may have started while the wait was
                // running.
                if (_window == null || _window.ExitRequested)
                    return;
                // Open only if the wait surfaced this after startup had already hidden
                // the window (a laggier installer); startup surfaces its own otherwise.
                if (outcome.ShowsWindow(DateTimeOffset.UtcNow) && !_window.AppWindow.IsVisible)
                    _window.Open();
                ShowUpdateOutcome(outcome);
            });
        }
        catch (Exception exception) { DiagnosticLog.Write("Updates", $"Outcome wait failed: {exception.GetType().FullName} (0x{exception.HResult:X8})"); }
    }

    private void ShowUpdateOutcome(UpdateOutcome outcome)
    {
        // The window builds the message. Null means there is nothing to report, and nothing is
        // logged.
        if (_window == null) return;
        var message = _window.ShowUpdateOutcome(outcome);
        if (message == null) return;
        var shown = _window.AppWindow.IsVisible;
        if (!shown) _tray?.ShowShortcutNotice(message); // Silent start earlier: say it, otherwise it looks unexplained.
        DiagnosticLog.Write("Updates", $"Outcome shown kind={outcome.Kind} window={(shown ? "visible" : "hidden")}");
    }

    private async Task CheckStartupUpdatesAsync()
    {
        try
        {
            var result = await _session!.RunStartupUpdateCheckAsync();
            // Only an available update that carries a release produces notices. A null result and
            // every other status are ignored.
            if (result?.Status == SmartInput.App.Services.Updates.UpdateCheckStatus.UpdateAvailable && result.Release is { } release)
            {
                _tray?.ShowUpdateAvailable(release.Version);
                _window?.ShowUpdateNotice(release);
            }
        }
        catch (Exception exception) { DiagnosticLog.Write("Updates", $"Startup check failed: {exception.GetType().FullName} (0x{exception.HResult:X8})"); }
    }

    private static void OpenFolder(string folder)
    {
        // Created first so Explorer opens an existing folder even before any crash was written.
        // The path is quoted so spaces survive.
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    private static void ShowBox(string text, string caption)
        => System.Windows.Forms.MessageBox.Show(text, caption, System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.None,
            System.Windows.Forms.MessageBoxDefaultButton.Button1,
            TextCatalog.IsPersian
                ? System.Windows.Forms.MessageBoxOptions.RtlReading | System.Windows.Forms.MessageBoxOptions.RightAlign
                : 0);

    private static void SeedProfile(string resultPath, string[] arguments)
    {
        // Without the settings-directory variable it writes a JSON error to the result path and
        // saves nothing.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY")))
        {
            File.WriteAllText(resultPath, """{"error":"SMARTINPUT_SETTINGS_DIRECTORY is required"}""");
            return;
        }
        var store = new SmartInput.App.Services.AppSettingsStore();
        var settings = store.Load();
        var savesIndex = Array.IndexOf(arguments, "--saves");
        // --saves must be followed by "true" or "false"; any other value leaves the setting as
        // loaded.
        if (savesIndex >= 0 && savesIndex + 1 < arguments.Length && bool.TryParse(arguments[savesIndex + 1], out var saves)) settings = settings with { SelectedWord = settings.SelectedWord with { SaveToPersonalDictionary = saves } };

        store.Save(settings);
        // A fresh store reads back from disk, so the snapshot shows what was actually saved, not
        // the in-memory settings.
        var reloaded = new SmartInput.App.Services.AppSettingsStore().Load();
        var snapshot = JsonSerializer.Serialize(new
        {
            saveToPersonalDictionary = reloaded.SelectedWord.SaveToPersonalDictionary,
            savesSelectedWordCorrections = reloaded.SavesSelectedWordCorrections,
            toggle = reloaded.Hotkeys.ToggleSelectedText,
            undo = reloaded.Hotkeys.UndoManualCorrection,
            enabled = reloaded.General.Enabled
        });
        File.WriteAllText(resultPath, snapshot);
    }
}
