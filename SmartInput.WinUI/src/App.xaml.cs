using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using SmartInput.App.Services.Translation;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Updates;
using SmartInput.Windows.Environments;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SmartInput.WinUI;

public partial class App : Application
{
    private MainWindow _window = null!;
    private TypingSession _session = null!;
    private SmartInput.App.Tray.TrayIconController _tray = null!;
    private Mutex? _mutex;
    private string? _verification;
    private const int MaximumContinuedWindowFaults = 3;
    private int _continuedWindowFaults;
    private int _recordedWinFormsFaults;
    private bool _launched;
    /// <summary>Signal the already-running app raises when asked to leave cleanly.</summary>
    private EventWaitHandle? _exitRequest;

    /// <summary>
    /// Missing the attribute gives "unknown", and Version then reads "unknown" as well. For
    /// example, "1.4.2+abc123" yields Version "1.4.2" and Commit "abc123".
    /// </summary>
    private static readonly string Informational =
        typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

    /// <summary>The release version, without the commit marker the informational string carries for traceable builds.</summary>
    public static string Version { get; } = Informational.Split('+')[0];
    /// <summary>The short commit hash the build was made from, `unknown` when the marker is absent.</summary>
    public static string Commit { get; } = Informational.Contains('+') ? Informational[(Informational.IndexOf('+') + 1)..] : "unknown";
    /// <summary>How a version reads beside the interface, along with which edition is installed.</summary>
    public static string VersionAndBuild { get; } =
        (Commit == "unknown" ? Version : $"{Version} (build {Commit[..Math.Min(12, Commit.Length)]})") +
        (Services.Edition.IsStore ? " · Microsoft Store" : "");

    /// <summary>When this build was made, said plainly. Absent on a build made before the release date was stamped in, and shown as nothing rather than as a guess.</summary>
    public static string? ReleaseDate { get; } = FormatReleaseDate(
        typeof(App).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "FennovoReleaseDate")?.Value);

    /// <summary>
    /// Blank gives null. A stamp that does not match yyyy-MM-dd is shown as stamped. A matching one
    /// becomes day, English month name, year.
    /// </summary>
    private static string? FormatReleaseDate(string? stamped)
    {
        if (string.IsNullOrWhiteSpace(stamped))
            return null;
        if (!DateOnly.TryParseExact(stamped, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
            return stamped;
        // Plain words rather than a system short date: "2026-06-12" reads poorly in Farsi and dd.MM.yyyy is as ambiguous as MM/dd.
        return $"{date.Day} {date.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture)} {date.Year}";
    }

    /// <summary>
    /// The light artwork sits on the dark theme; every other theme gets the navy one.
    /// </summary>
    internal static void ApplyLogo(Image image, bool dark) =>
        image.Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri(dark
            ? "ms-appx:///Assets/Branding/fennovo-logo-light.svg"
            : "ms-appx:///Assets/Branding/fennovo-logo-navy.svg"));

    public App()
    {
        // Configured first, so a crash during InitializeComponent is already recorded with
        // version, commit and whether this was a --startup launch.
        CrashRecorder.Configure(CrashRecorder.DefaultDirectory, new CrashContext(Version, Commit, "", "unknown", RuntimeInformation.OSDescription, RuntimeInformation.FrameworkDescription, DateTimeOffset.Now, false, Environment.GetCommandLineArgs().Contains("--startup")));
        // A crash of a background thread cannot unwind through the message loop, so it is only ever recorded here, however abrupt the process dies.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashRecorder.Record("appdomain", e.ExceptionObject as Exception, e.IsTerminating);
        // Unobserved task faults are only noted and never end the process.
        TaskScheduler.UnobservedTaskException += (_, e) => FaultRing.Note(FaultSite.UnobservedTask, e.Exception);
        UnhandledException += OnWindowException;
        InitializeComponent();
    }

    private void OnWindowException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        var exception = e.Exception;
        // A window fault is absorbed only once launch has finished, the window is not exiting, and
        // the exception is non-null and not fatal. Because of short-circuiting, the counter
        // advances only when all of those hold. The fourth such fault is left unhandled.
        var continuing = _launched &&
            _window is { ExitRequested: false } &&
            exception is not null &&
            !IsFatal(exception) &&
            Interlocked.Increment(ref _continuedWindowFaults) <= MaximumContinuedWindowFaults;
        // A fault that is not absorbed is recorded as a crash, and e.Handled stays false so XAML
        // ends the process.
        if (!continuing)
        {
            CrashRecorder.Record("xaml", exception, terminating: true);
            return;
        }
        e.Handled = true;
        FaultRing.Note(FaultSite.WindowException, exception);
        CrashRecorder.RecordFault("xaml", exception);
        // The notice can itself throw. That is caught so the handler never raises a second
        // exception.
        try { _window?.Notice(UiText.Get(UiKey.WindowErrorTypingContinues), InfoBarSeverity.Warning); }
        catch (Exception problem) { FaultRing.Note(FaultSite.WindowException, problem); }
    }

    /// <summary>
    /// Typing hooks, the suggestion window and update handoff run under the Windows Forms message pump. A handled pump exception without this leaves SmartInput.App.exe alive but no longer typing.
    /// </summary>
    private void OnWinFormsException(object sender, ThreadExceptionEventArgs e)
    {
        FaultRing.Note(FaultSite.WinFormsPump, e.Exception);
        if (IsFatal(e.Exception))
        {
            // Never leave the process corrupted merely because one message was handled. Synchronous persistence happens before the failure is converted into a fast fail.
            CrashRecorder.Record("winforms", e.Exception, terminating: true);
            // FailFast ends the process at once, without running finally blocks or exit handlers.
            Environment.FailFast("Fennovo.WinFormsCorruptedState", e.Exception);
            return;
        }
        // Only the first three pump faults are persisted. Later ones still reach FaultRing, and
        // the pump keeps running either way.
        if (Interlocked.Increment(ref _recordedWinFormsFaults) <= MaximumContinuedWindowFaults)
            CrashRecorder.RecordFault("winforms", e.Exception);
        // WinForms continues normally after ThreadException. A visible notice would be unexpected during ordinary typing.
    }

    /// <summary>
    /// These exceptions mean the process state cannot be trusted, so they are never absorbed.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or AccessViolationException or StackOverflowException or
            InvalidProgramException or BadImageFormatException or TypeLoadException or SEHException;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Subscribed before the try so pump faults raised during startup itself are already
        // routed.
        System.Windows.Forms.Application.ThreadException += OnWinFormsException;
        try
        {
        var arguments = Environment.GetCommandLineArgs();
        // Seeding is handled before the mutex, so it runs and exits even while a normal copy is
        // running.
        var seedIndex = Array.IndexOf(arguments, "--seed-profile");
        if (seedIndex >= 0 && seedIndex + 1 < arguments.Length)
        {
            SeedProfile(arguments[seedIndex + 1], arguments);
            Exit();
            return;
        }
        var verificationIndex = Array.IndexOf(arguments, "--verify");
        var guideIndex = Array.IndexOf(arguments, "--guide");
        var guideFolder = guideIndex >= 0 && guideIndex + 1 < arguments.Length
            ? Path.GetFullPath(arguments[guideIndex + 1]) : null;
        string? verificationFolder = _verification = verificationIndex >= 0 && verificationIndex + 1 < arguments.Length
            ? Path.GetFullPath(arguments[verificationIndex + 1])
            // A guide run is a verification run as well; --verify outranks --guide.
            : guideFolder;
        // Verification and guide runs skip the mutex, so they can run beside a normal copy.
        if (verificationFolder is null)
        {
            // Known before the window exists, so before the catalogue is filled: the very first page opens in the chosen language, not English until something switches it.
            TextCatalog.Language = new SmartInput.App.Services.AppSettingsStore().PeekUiLanguage();
            // The Local\ prefix scopes the name to the current sign-in session. Requesting initial
            // ownership means `created` is false when another copy holds it.
            _mutex = new Mutex(true, "Local\\SmartInput.App.SingleInstance", out var created);
            // A second instance does nothing at all; only a start the user asked for says so.
            if (!created)
            {
                if (!Environment.GetCommandLineArgs().Contains("--startup"))
                    // A repeated start must name what is happening.
                    ShowBox(UiText.Get(UiKey.AlreadyRunning), "Fennovo");
                Exit();
                return;
            }
        }

        // Verification keeps its profile in a "profile" subfolder of the given folder. Null
        // selects the normal profile.
        _session = new TypingSession(verificationFolder is null ? null : Path.Combine(verificationFolder, "profile"));
        _window = new MainWindow(_session);
        _window.Exiting += () =>
        {
            // Each cleanup stands alone. Saving settings still occurs if releasing a shortcut fails, and the single-use mutex is released before any restart launch.
            ExitStep(() => _window.Shortcuts?.Dispose());
            ExitStep(() => _tray?.Dispose());
            ExitStep(() => _session.Dispose());
            ExitStep(() => _mutex?.Dispose());
            // Runs after every dispose step, whether or not any of them threw.
            _session.MarkCleanExit();
            if (_window.RestartRequested && Environment.ProcessPath is { } executable)
                // The single-instance mutex is already released, so this starts a fresh copy only after ownership ends.
                ExitStep(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false })?.Dispose());
            Exit();
        };
        // Verification captures real screenshots; a tray-only window has nothing to capture.
        if (verificationFolder is not null)
        {
            _window.Activate();
            // Only an exact "en" selects English. A missing or other value gives Persian.
            var guideLanguage = Array.IndexOf(arguments, "--guide-language") is var i && i >= 0 && i + 1 < arguments.Length &&
                arguments[i + 1] == "en" ? UiLanguage.English : UiLanguage.Persian;
            if (guideFolder is null)
                Verification.VerifyAsync(_window, verificationFolder);
            else
                Verification.CaptureGuideAsync(_window, verificationFolder, guideLanguage);
        }
        else
        {
            // The Store edition passes null for the update item.
            _tray = new SmartInput.App.Tray.TrayIconController(_window.Open,
                Services.Edition.IsStore ? null : new Action(() => { _window.Open(); _window.Navigate("settings"); _window.ShowSettings(0); _window.CheckUpdatesAsync(); }),
                _window.ExitApp,
                TextCatalog.Language,
                // Settings is where a manual update's result lands, so opening it in place of Home is what makes the item say something rather than look dead.
                () => { _window.Open(); _window.Navigate("settings"); _window.ShowSettings(0); _window.ShowPendingUpdate(); },
                _window.TogglePause);
            // Paused survives a restart by design, so the state the user left is on the menu from the first moment rather than after they first look.
            _tray.SetPaused(!_session.Settings.General.Enabled);
            // The tray is updated through the window's dispatcher, not on the thread that raised
            // Changed.
            _session.Changed += () => _window.DispatcherQueue.TryEnqueue(() => _tray?.SetPaused(!_session.Settings.General.Enabled));
            _window.LanguageChanged += language => _tray?.SetLanguage(language);
            // A restart by Windows comes back as a startup launch.
            EndSessionHandler.RegisterApplicationRestart("--startup");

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
            // Holds the exact text of the current translating notice, because that text is what
            // CloseNotice is given to remove it.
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
                var key = ShortcutHost.Values(_session.Settings.Hotkeys)[run.Command];
                translating = UiText.Format(UiKey.TranslatingPressAgainToCancel, key);
                _window.Notice(translating, InfoBarSeverity.Informational, UiText.Get(UiKey.CancelOperation), () => _session.CancelTranslation());
                _tray.ShowShortcutNotice(translating);
            };
            if (!_window.Shortcuts.Register(_session.Settings.Hotkeys, out var shortcutProblem))
                _window.Notice(shortcutProblem, InfoBarSeverity.Warning);

            // Another process may ask this copy to leave cleanly by raising its exit event.
            _exitRequest = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\SmartInput.App.Exit.{Environment.ProcessId}");
            ThreadPool.RegisterWaitForSingleObject(_exitRequest, (_, _) =>
                _window.DispatcherQueue.TryEnqueue(_window.ExitApp), null, Timeout.Infinite, executeOnlyOnce: true);

            _session.Start();
            _session.BeginSessionMarker();
            if (_session.SettingsProblem is { Length: > 0 } settingsProblem)
            {
                _window.Notice(settingsProblem, InfoBarSeverity.Warning);
                _tray.ShowShortcutNotice(settingsProblem);
            }
            if (_session.TextServiceProblem is { Length: > 0 } serviceProblem)
            {
                _window.Notice(serviceProblem, InfoBarSeverity.Warning);
                _tray.ShowShortcutNotice(serviceProblem);
            }
            // What the previous run learned while no process survived to say it.
            var outcome = _session.UpdateOutcome;
            // Either a --startup argument or the startup task counts as a sign-in start. Such a
            // start stays hidden unless the update outcome asks for the window.
            var started = arguments.Contains("--startup") || Services.Edition.StartedByStartupTask();
            if (!started || outcome.ShowsWindow(DateTimeOffset.UtcNow))
                _window.Activate();
            else
                // Started at sign-in: alive and reachable from the tray, without a window.
                _window.AppWindow.Hide();
            // Logged after visibility is decided, so the log records the real state.
            _session.LogLaunch(arguments, _window.AppWindow.IsVisible);
            // Judged when a relaunch is due rather than when one is requested.
            _session.UpdateInstall.WindowVisible = () => _window.AppWindow.IsVisible;
            if (_session.UnexpectedPreviousSession is var unexpectedPreviousSession && unexpectedPreviousSession is not null)
            {
                var message = UiText.Get(unexpectedPreviousSession.Value.Item1 == SessionOutcome.EndedWithoutRecord
                    ? UiKey.ClosedWithoutRecord
                    : UiKey.ClosedUnexpectedly);
                _window.Notice(message, InfoBarSeverity.Warning, UiText.Get(UiKey.OpenCrashFolder), () => OpenFolder(_session.CrashDirectory));
                // The tray repeats the message only when the window is hidden, so a sign-in start
                // still surfaces it.
                if (!_window.AppWindow.IsVisible)
                    _tray.ShowShortcutNotice(message);
                _session.MarkPreviousSessionNoticed();
            }
            ShowUpdateOutcome(outcome);
            // Not awaited. The method catches its own failures.
            if (outcome.Kind == UpdateOutcomeKind.InProgress)
                _ = WaitForUpdateOutcomeAsync();
            // Set only after everything is wired. Window faults during startup, and every fault in
            // a seed or verification run (which never reach here), therefore count as crashes
            // rather than continued faults.
            _launched = true;
            CrashTestTrigger.Arm(_window, _session);
            // The automatic check never runs for the Store edition.
            if (_session.Settings.General.CheckForUpdatesAutomatically && !Services.Edition.IsStore)
                _ = CheckStartupUpdatesAsync();
        }
        }
        catch (Exception exception)
        {
            CrashRecorder.Record("startup", exception, terminating: true);
            DiagnosticLog.Write("Session", $"Startup failed: {exception.GetType().FullName} (0x{exception.HResult:X8}){Environment.NewLine}{exception.StackTrace}");
            // Null-conditional throughout, because startup can fail before any of these exist.
            _window?.Shortcuts?.Dispose();
            _tray?.Dispose();
            _session?.Dispose();
            _mutex?.Dispose();
            // A verification run writes the error to a file instead of opening a box that would
            // wait for a click.
            if (_verification is not null)
            {
                Directory.CreateDirectory(_verification);
                File.WriteAllText(Path.Combine(_verification, "verification-error.txt"), exception.ToString());
            }
            else
            {
                // In a right-to-left box the message is closed with a left-to-right mark so its trailing punctuation stays in place.
                var message = TextCatalog.IsPersian ? exception.Message + "\u200E" : exception.Message;
                ShowBox(message, UiText.Get(UiKey.CouldNotStart));
            }
            // A nonzero exit code tells whatever launched the process that the start failed.
            Environment.ExitCode = 1;
            Exit();
        }
    }

    /// <summary>
    /// Runs one cleanup step. A failure is only noted, so later steps still run.
    /// </summary>
    private static void ExitStep(Action step)
    {
        try
        {
            step();
        }
        catch (Exception exception)
        {
            FaultRing.Note(FaultSite.ExitStep, exception);
        }
    }

    private static void OpenFolder(string folder)
    {
        // Created first so Explorer is never pointed at a folder that does not exist yet.
        Directory.CreateDirectory(folder);
        // Quoted, with the path resolved through the edition, so Explorer opens the folder the data actually sits in.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + Edition.ShellPath(folder) + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// For Persian, the box is right-aligned and reads right to left.
    /// </summary>
    private static void ShowBox(string text, string caption) =>
        System.Windows.Forms.MessageBox.Show(
            text, caption,
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.None,
            System.Windows.Forms.MessageBoxDefaultButton.Button1,
            TextCatalog.IsPersian ? System.Windows.Forms.MessageBoxOptions.RightAlign | System.Windows.Forms.MessageBoxOptions.RtlReading : default);

    private static void SeedProfile(string resultPath, string[] arguments)
    {
        // Without the variable, only an error object is written. No settings are loaded or saved.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY")))
        {
            File.WriteAllText(resultPath, "{\"error\":\"SMARTINPUT_SETTINGS_DIRECTORY is required\"}");
            return;
        }
        var store = new SmartInput.App.Services.AppSettingsStore();
        var settings = store.Load();
        var savesIndex = Array.IndexOf(arguments, "--saves");
        // bool.TryParse accepts "true" or "false" in any letter case. Any other value leaves the
        // setting as loaded.
        if (savesIndex >= 0 && savesIndex + 1 < arguments.Length && bool.TryParse(arguments[savesIndex + 1], out var saves))
            settings = settings with { SelectedWord = settings.SelectedWord with { SaveToPersonalDictionary = saves } };
        store.Save(settings);
        // A fresh store reloads from disk, so the result shows what was persisted rather than the
        // copy in memory.
        var saved = new SmartInput.App.Services.AppSettingsStore().Load();
        File.WriteAllText(resultPath, JsonSerializer.Serialize(new
        {
            saved.SelectedWord.SaveToPersonalDictionary,
            saved.SavesSelectedWordCorrections,
            saved.Hotkeys.ToggleSelectedText,
            saved.Hotkeys.UndoManualCorrection,
            saved.General.Enabled,
        }));
    }

    /// <summary>Reports what the previous run learned while nothing survived to say it.</summary>
    private void ShowUpdateOutcome(UpdateOutcome outcome)
    {
        if (_window is null)
            return;
        var message = _window.ShowUpdateOutcome(outcome);
        if (message is null)
            return;
        // The tray repeats the message only when the window is hidden.
        var shown = _window.AppWindow.IsVisible;
        if (!shown)
            _tray?.ShowShortcutNotice(message);
        DiagnosticLog.Write("Updates", $"Outcome shown kind={outcome.Kind} window={(shown ? "visible" : "hidden")}");
    }

    /// <summary>Waits for the hand-off to settle and reports its outcome on the window's thread.</summary>
    private async Task WaitForUpdateOutcomeAsync()
    {
        try
        {
            var outcome = await _session.UpdateInstall.WaitForOutcomeAsync(TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(2), CancellationToken.None);
            // An outcome still unsettled when the wait ends is dropped. Whatever was shown at
            // launch stays as it was.
            if (!outcome.IsSettled)
                return;
            _window?.DispatcherQueue.TryEnqueue(() =>
            {
                // The window may have begun exiting while the wait ran.
                if (_window is null || _window.ExitRequested)
                    return;
                // Only a settled outcome may bring the window forward.
                if (outcome.ShowsWindow(DateTimeOffset.UtcNow) && !_window.AppWindow.IsVisible)
                    _window.Open();
                ShowUpdateOutcome(outcome);
            });
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("Updates", $"Outcome wait failed: {exception.GetType().FullName} (0x{exception.HResult:X8})");
        }
    }

    /// <summary>A fault in the background check is logged rather than left unobserved.</summary>
    private async Task CheckStartupUpdatesAsync()
    {
        try
        {
            var result = await _session.RunStartupUpdateCheckAsync();
            // A null result, or any other status, shows nothing.
            if (result?.Status == UpdateCheckStatus.UpdateAvailable && result.Release is { } update)
            {
                _tray?.ShowUpdateAvailable(update.Version);
                _window?.ShowUpdateNotice(update);
            }
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("Updates", $"Startup check failed: {exception.GetType().FullName} (0x{exception.HResult:X8})");
        }
    }
}
