/*
 * The bundle's WiX bootstrapper application drives detect, plan and apply, and turns their results
 * into the setup's exit code. The constructor hooks engine events through Guard. Run reads bundle
 * variables, then blocks on a dedicated STA thread that owns the WPF dispatcher, and engine
 * callbacks reach that thread through Ui. Detection callbacks fill flags that OnDetected turns
 * into a SetupMode, which leads to the start page or to an unattended Begin. Begin sets MSI
 * variables and plans, OnPlanned applies, OnExecuteBegin closes the running app and OnApplied
 * decides the relaunch and the last page. Volatile cancel flags are shared between engine threads
 * and the UI, and Finish stores the status that Run hands to engine.Quit once the UI thread has
 * ended.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Fennovo.Setup.Logic;
using WixToolset.BootstrapperApplicationApi;

namespace Fennovo.Setup
{
    /// <summary>
    /// The bundle's own logic: what is installed, the one page's buttons, the MSI's variables and what is
    /// done to a running Fennovo. Windows, buttons and text live in SetupPages and SetupWindow; checkbox rules
    /// live in the COM-free Fennovo.Setup.Logic.
    /// </summary>
    internal sealed class FennovoBootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// Keeps package-id checks, such as the one in OnPackageDetected, on the same id that
        /// SetupFlow uses.
        /// </summary>
        private const string MsiPackageId = SetupFlow.MsiPackageId;
        /// <summary>
        /// This code and the user-exit code mark a refused elevation or a cancel. OnApplied and
        /// ShowDone use them to tell a decline apart from a failure.
        /// </summary>
        private const int ErrorCancelled = -2147023673; // ERROR_CANCELLED
        private const int ErrorInstallUserExit = -2147023294; // ERROR_INSTALL_USEREXIT
        /// <summary>
        /// Becomes the exit status in Begin when a newer version is installed and there is nothing
        /// to do.
        /// </summary>
        private const int ErrorProductVersion = -2147023258; // ERROR_PRODUCT_VERSION

        /// <summary>
        /// Built in the constructor with Log. It closes the app when execution begins and records
        /// WasRunning, which the relaunch decision reads.
        /// </summary>
        private readonly RunningFennovo _running;

        /// <summary>
        /// Set in OnCreate. Every use goes through ?. with a default, so a missing command counts
        /// as a full display and an Install.
        /// </summary>
        private IBootstrapperCommand _command;
        /// <summary>
        /// The UI thread's dispatcher. It stays null until ShowWindowAndDetect runs, and Ui drops
        /// any action while it is null or shutting down.
        /// </summary>
        private Dispatcher _dispatcher;
        private SetupWindow _window;
        /// <summary>
        /// Exists only when no window is built. It supplies the owner handle for elevation prompts.
        /// </summary>
        private HwndSource _hiddenOwner;
        /// <summary>
        /// Passed to engine.Apply as the parent window. It comes from the visible window once its
        /// native handle exists, or else from the hidden owner.
        /// </summary>
        private IntPtr _windowHandle;
        private SetupLanguage _language;
        private readonly InstallChoices _choices = new InstallChoices();
        /// <summary>
        /// Parsed from no lines so it is never null before Run loads release.ini.
        /// </summary>
        private ReleaseInfo _release = ReleaseInfo.Parse(new string[0], string.Empty);
        private string _bundleVersion = string.Empty;
        private string _displayVersion = string.Empty;
        private string _installedVersion = string.Empty;
        /// <summary>
        /// Case-insensitive ids of related bundles that are newer by number but get replaced by a
        /// test build. Written during detection and read when the related-bundle plan type is
        /// chosen.
        /// </summary>
        private readonly HashSet<string> _replacedNewer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _testBuild;
        private bool _packagePresent;
        private bool _relatedOlder;
        private bool _relatedNewer;
        /// <summary>
        /// Stays Unsupported until OnDetected picks the page.
        /// </summary>
        private SetupMode _mode = SetupMode.Unsupported;
        /// <summary>
        /// None means nothing is armed. The Closed handler uses this to treat a close as the user
        /// declining.
        /// </summary>
        private PlannedAction _planned = PlannedAction.None;
        private bool _windowShown;
        /// <summary>
        /// True from Begin until OnApplied or Failed. While it is set, closing the window becomes a
        /// cancel request.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Set when execution starts. It lets OnApplied tell a refused elevation (never executed)
        /// from a run that was cancelled or failed.
        /// </summary>
        private bool _executeBegan;
        /// <summary>
        /// Volatile because engine threads read it in progress callbacks while the UI thread writes
        /// it.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Set once the MSI has itself ended on a cancel. From then on HonoursCancel stops asking
        /// the engine to cancel, and the cancel button is withdrawn.
        /// </summary>
        private volatile bool _pastPointOfNoReturn;
        /// <summary>
        /// The last non-blank error text, from either an MSI error message or the engine's Error
        /// event. The done page shows it.
        /// </summary>
        private string _lastError;
        private int _exitCode;
        private bool _restartRequired;
        /// <summary>
        /// The last status line. A cancel redraw can then rebuild the progress page with the same
        /// text.
        /// </summary>
        private Func<SetupText, string> _progressStatus = text => text.WaitingForPermission;

        public FennovoBootstrapper()
        {
            // Passing Log sends the helper's messages into the bundle log.
            _running = new RunningFennovo(Log);

            // Only DetectComplete and PlanComplete pass endsRun. A throw there would leave no next
            // step started, so the run is failed instead.
            DetectRelatedBundle += Guard<DetectRelatedBundleEventArgs>("DetectRelatedBundle", OnRelatedBundle);
            PlanRelatedBundleType += Guard<PlanRelatedBundleTypeEventArgs>("PlanRelatedBundleType", (_, e) =>
            {
                // A test build ships version 0.0.0: installing one over a setup of the same identity makes
                // the engine apply the major-upgrade rules and lets the older one win. Such an installed
                // setup is newer by number but replaced.
                if (_replacedNewer.Contains(e.BundleId) && e.Type == RelatedBundlePlanType.Downgrade)
                {
                    // Turning the plan into Upgrade makes the engine remove the related bundle
                    // instead of leaving it. The id is matched against those recorded in
                    // OnRelatedBundle.
                    e.Type = RelatedBundlePlanType.Upgrade;
                    Log("Installed setup " + e.BundleId + " is newer by number but replaced (test build); removed as an upgrade.");
                }
            });
            DetectRelatedMsiPackage += Guard<DetectRelatedMsiPackageEventArgs>("DetectRelatedMsiPackage", OnRelatedMsiPackage);
            DetectPackageComplete += Guard<DetectPackageCompleteEventArgs>("DetectPackageComplete", OnPackageDetected);
            DetectComplete += Guard<DetectCompleteEventArgs>("DetectComplete", OnDetected, endsRun: true);
            PlanComplete += Guard<PlanCompleteEventArgs>("PlanComplete", OnPlanned, endsRun: true);
            ElevateComplete += Guard<ElevateCompleteEventArgs>("ElevateComplete", OnElevated);
            ExecuteBegin += Guard<ExecuteBeginEventArgs>("ExecuteBegin", OnExecuteBegin);
            Progress += Guard<ProgressEventArgs>("Progress", (_, e) =>
            {
                // Progress arrives on an engine thread, so the bar is updated through Ui. The
                // window is null in quiet mode.
                Ui(() => _window?.SetProgress(e.OverallPercentage));
                // Setting Cancel asks the engine to stop. SetupFlow answers from the request and
                // the point of no return, so after that point a pending request is no longer
                // passed on.
                e.Cancel = SetupFlow.HonoursCancel(_cancelRequested, _pastPointOfNoReturn);
            });
            ExecuteProgress += Guard<ExecuteProgressEventArgs>("ExecuteProgress", (_, e) =>
            {
                Ui(() => _window?.SetProgress(e.OverallPercentage));
                e.Cancel = SetupFlow.HonoursCancel(_cancelRequested, _pastPointOfNoReturn);
            });
            ExecuteMsiMessage += Guard<ExecuteMsiMessageEventArgs>("ExecuteMsiMessage", (_, e) =>
            {
                // The MSI states its own reason as an error message. Keep such a message, not whatever the
                // engine said afterwards.
                if (e.MessageType == InstallMessage.Error && !string.IsNullOrWhiteSpace(e.Message))
                {
                    _lastError = e.Message;
                }
                // Cancel at the engine's own boundary too.
                if (SetupFlow.HonoursCancel(_cancelRequested, _pastPointOfNoReturn))
                {
                    e.Result = Result.Cancel;
                }
            });
            // Logs every field of the error. A non-blank message replaces whatever _lastError
            // held.
            Error += Guard<WixToolset.BootstrapperApplicationApi.ErrorEventArgs>("Error", (_, e) =>
            {
                Log(string.Format(
                    "Error {0} in {1}: code {2}, UI hint {3}: {4}",
                    e.ErrorType,
                    e.PackageId,
                    e.ErrorCode,
                    e.UIHint,
                    e.ErrorMessage));
                if (!string.IsNullOrWhiteSpace(e.ErrorMessage))
                {
                    _lastError = e.ErrorMessage;
                }
            });
            // ShouldExecute false means the engine is running the package's rollback, which the
            // log line marks.
            ExecutePackageBegin += Guard<ExecutePackageBeginEventArgs>("ExecutePackageBegin", (_, e) =>
                Log(string.Format(
                    "Package {0} begins: {1}{2}.",
                    e.PackageId,
                    e.Action,
                    e.ShouldExecute ? string.Empty : " (rollback)")));
            ExecuteFilesInUse += Guard<ExecuteFilesInUseEventArgs>("ExecuteFilesInUse", (_, e) =>
            {
                // Files in use are the MSI's own business: they are logged and ignored here, never
                // answered with Retry/Cancel.
                Log(string.Format(
                    "Files in use ({0}), continuing without closing: {1}",
                    e.Source,
                    string.Join(", ", e.Files ?? Array.Empty<string>())));
                e.Result = Result.Ignore;
            });
            ExecutePackageComplete += Guard<ExecutePackageCompleteEventArgs>("ExecutePackageComplete", (_, e) =>
            {
                Log(string.Format(
                    "Package {0} finished: 0x{1:X8}, restart {2}.",
                    e.PackageId,
                    e.Status,
                    e.Restart));
                // When the MSI itself gave up on a cancel request, the rollback that follows belongs to the
                // cancel, not to a failure.
                if (!_pastPointOfNoReturn
                    && SetupFlow.EndsCancellation(e.PackageId, e.Status))
                {
                    _pastPointOfNoReturn = true;
                    // Redraws only while still applying and with the same status text.
                    // ShowProgress now sees the new state and withdraws the cancel button.
                    Ui(() =>
                    {
                        if (_applying)
                        {
                            ShowProgress(_progressStatus);
                        }
                    });
                }
            });
            ApplyComplete += Guard<ApplyCompleteEventArgs>("ApplyComplete", OnApplied);
        }

        /// <summary>
        /// An exception must not die on an engine callback's thread: it would reach the WiX core
        /// unobserved and crash the process. The event thread is waiting; this fails the run instead
        /// (endsRun) which unblocks it.
        /// </summary>
        private EventHandler<T> Guard<T>(string name, EventHandler<T> handler, bool endsRun = false) where T : EventArgs
        {
            // Catches any exception from the handler. The name only labels the log line.
            return (sender, e) =>
            {
                try
                {
                    handler(sender, e);
                }
                catch (Exception exception)
                {
                    Log(string.Format("{0} failed: {1}", name, exception));
                    if (endsRun)
                    {
                        // Posts the failure to the UI thread with a generic failure status. Ui
                        // drops it if the dispatcher is gone.
                        Ui(() => Failed(unchecked((int)0x80004005)));
                    }
                }
            };
        }

        protected override void OnCreate(CreateEventArgs args)
        {
            base.OnCreate(args);
            // Kept for Display, Action and Relation, which Run, OnDetected and RunByAnotherSetup
            // read later.
            _command = args.Command;
        }

        protected override void Run()
        {
            // Variable returns an empty string for a missing variable, so a bundle without the
            // flag is not a test build.
            _testBuild = string.Equals(Variable("FennovoTestBuild"), "true", StringComparison.OrdinalIgnoreCase);
            _bundleVersion = Variable("WixBundleVersion");
            _displayVersion = SetupFlow.DisplayVersion(Variable("FennovoDisplayVersion"), _bundleVersion);
            _release = LoadRelease(_displayVersion);
            var display = _command?.Display ?? Display.Full;
            // Only a Full or Unknown display gets the interactive page. Passive still gets a
            // window (see ShowWindowAndDetect) but is run unattended.
            _windowShown = display == Display.Full || display == Display.Unknown;

            Program.Quiet = !_windowShown;

            Log(string.Format(
                "Fennovo setup {0} ({1}), action {2}, display {3}, test build {4}.",
                _displayVersion,
                _bundleVersion,
                _command?.Action,
                display,
                _testBuild));

            // WPF needs an STA thread. Join blocks Run until the dispatcher shuts down, so the
            // exit-code fields are final when they are read below.
            var thread = new System.Threading.Thread(() => UiThread(display))
            {
                IsBackground = false,
                Name = "Fennovo setup window"
            };
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            thread.Join();

            // Combines the stored status, the restart flag and whether a cancel was requested.
            int exit = SetupFlow.ExitCode(_exitCode, _restartRequired, _cancelRequested);
            Log(string.Format(
                "Exit code {0} (status 0x{1:X8}, restart {2}).",
                exit,
                _exitCode,
                _restartRequired ? "required" : "not required"));
            // A last line for scripted callers.
            WriteResultFile(exit);
            // Called only after the result file, so scripted callers find it once the process
            // ends.
            engine.Quit(exit);
        }

        private void WriteResultFile(int exitCode)
        {
            string path = SetupFlow.ResultFilePath(Variable("WixBundleLog"), _windowShown);
            // A null path means no result file is wanted for this log location or display mode.
            if (path == null)
            {
                return;
            }
            string text = SetupFlow.ResultFileText(exitCode, _exitCode, _displayVersion, _restartRequired);
            string failure;
            // Any write failure comes back as text and is logged, not thrown.
            if (SetupResultWriter.TryWrite(path, text, out failure))
            {
                Log(string.Format("Result file written: exit code {0}.", exitCode));
            }
            else
            {
                Log("Result file not written: " + failure);
            }
        }

        // -- the window and the detection ------------------------------------------------

        private void UiThread(Display display)
        {
            try
            {
                // Covers failures while building the window and any exception from Detect or the
                // dispatcher loop.
                ShowWindowAndDetect(display);
            }
            catch (Exception exception)
            {
                Fail(exception, display);
            }
        }

        /// <summary>
        /// A failure building the window, or an exception that escaped to the window's dispatcher.
        /// </summary>
        private void Fail(Exception exception, Display display)
        {
            Log(string.Format("The setup window failed: {0}", exception));
            // Keeps an exit code that is already set; otherwise records a generic failure.
            if (_exitCode == 0)
            {
                _exitCode = unchecked((int)0x80004005);
            }
            // The second argument is true for every display except Full and Unknown.
            Program.Report(exception, display != Display.Full && display != Display.Unknown);
            try
            {
                _window?.Close();
            }
            catch (Exception)
            {
                // Best effort while the dispatcher is going down.
            }

            // Ending the dispatcher returns from Dispatcher.Run, ends the thread and lets Run's
            // Join return.
            _dispatcher?.InvokeShutdown();
        }

        private void ShowWindowAndDetect(Display display)
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            // Handled stops WPF from rethrowing. Fail then records the failure and shuts the
            // dispatcher down.
            _dispatcher.UnhandledException += (_, e) =>
            {
                e.Handled = true;
                Fail(e.Exception, display);
            };

            // The starting language comes from the current UI culture. It also becomes the app
            // language chosen for the install.
            _language = SetupFlow.InitialLanguage(CultureInfo.CurrentUICulture);
            _choices.AppLanguage = _language;

            if (_windowShown || display == Display.Passive)
            {
                _window = new SetupWindow(SetupTheme.Load(), SetupText.For(_language));
                // Keeps _language in step with the window's language picker.
                _window.LanguageChanged += (_, __) => _language = _window.Text.Language;
                _window.Closing += (_, e) =>
                {
                    if (_applying)
                    {
                        // A close during apply is refused and turned into a cancel request. The
                        // window stays open until OnApplied finishes.
                        e.Cancel = true;
                        RequestCancel();
                    }
                };
                _window.Closed += (_, __) =>
                {
                    // A close while the page is up (the title-bar button, Alt+F4) is the user declining:
                    // the refused-elevation exit code, not a program error.
                    if (_exitCode == 0 && !_applying && _windowShown
                        && _planned == PlannedAction.None)
                    {
                        _exitCode = ErrorInstallUserExit;
                    }
                    // Any close ends the dispatcher, which lets Run go on to the exit code.
                    _dispatcher.InvokeShutdown();
                };

                // Until detection answers the window shows a one-line wait, not the wrong page.
                _window.ShowProgress(text => text.WindowTitle, text => text.Checking, null, false);
                // Stores the native handle once it exists; it is the owner passed to Apply.
                _window.SourceInitialized += (_, __) => _windowHandle = new WindowInteropHelper(_window).Handle;
                _window.Show();
            }
            else
            {
                // An owner for UAC prompts only: the engine's own window needs an HWND.
                _hiddenOwner = new HwndSource(new HwndSourceParameters("Fennovo setup")
                {
                    WindowStyle = 0,
                    Width = 0,
                    Height = 0
                });
                _windowHandle = _hiddenOwner.Handle;
            }

            // Detect runs asynchronously and reports through the engine callbacks. Dispatcher.Run
            // then pumps UI work until shutdown.
            engine.Detect();
            Dispatcher.Run();
        }

        private void OnRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Only upgrade-related bundles, meaning other setups of this identity, count here.
            if (e.RelationType != RelationType.Upgrade)
            {
                return;
            }
            // Compares the installed bundle's version with this bundle's. For example, a test
            // build at 0.0.0 meeting an installed 2.1.0 gets a positive result, and
            // MayReplaceNewer decides whether that one is replaced or reported as newer.
            int comparison = engine.CompareVersions(e.Version, _bundleVersion);
            if (comparison < 0)
            {
                _relatedOlder = true;
            }
            else if (comparison > 0 && SetupFlow.MayReplaceNewer(_testBuild, e.Version))
            {
                // A test build ships version 0.0.0: installing it over any other setup of this identity
                // makes the engine apply the major-upgrade rules and leave THAT one installed. Recorded,
                // so the plan step can force an upgrade of the related bundle
                // (plan flags are not readable back for related bundles, hence the manual record).
                _relatedOlder = true;
                _replacedNewer.Add(e.ProductCode);
            }
            else if (comparison > 0)
            {
                _relatedNewer = true;
            }

            string installed = null;
            try
            {
                // The product's own version key, here and later: the engine's "Version" property strips
                // the pre-release part (release.ini marks the channel with it), which would name an
                // installed pre-release build by its base number.
                installed = engine.GetRelatedBundleVariable(e.ProductCode, "FennovoDisplayVersion");
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception || exception is System.Runtime.InteropServices.COMException)
            {
                // An older setup lacks the variable: its version is the only thing it can be named by.
            }

            // Each related bundle overwrites the installed version, so the last one detected is
            // named.
            _installedVersion = SetupFlow.DisplayVersion(installed, e.Version);
            Log("Installed Fennovo setup " + e.Version + " (" + _installedVersion + "): "
                + (comparison < 0 ? "older" : comparison > 0 ? "newer" : "same") + ".");
        }

        private void OnRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            // The embedded MSI's own upgrade code.
            if (e.Operation == RelatedOperation.MajorUpgrade)
            {
                // A major upgrade means the installed MSI is older, and a downgrade means it is
                // newer.
                _relatedOlder = true;
            }
            else if (e.Operation == RelatedOperation.Downgrade)
            {
                _relatedNewer = true;
            }
            // A version from a related bundle takes precedence; the MSI's version is used only
            // when none was found.
            if (_installedVersion.Length == 0)
            {
                _installedVersion = SetupFlow.DisplayVersion(null, e.Version);
            }
            Log(string.Format("Installed Fennovo MSI {0}: {1}.", e.Version, e.Operation));
        }

        private void OnPackageDetected(object sender, DetectPackageCompleteEventArgs e)
        {
            if (e.PackageId == MsiPackageId)
            {
                // Anything other than exactly Present counts as absent.
                _packagePresent = e.State == PackageState.Present;
            }
        }

        private void OnDetected(object sender, DetectCompleteEventArgs e)
        {
            // A negative status is a failure HRESULT. The run ends through Failed on the UI
            // thread.
            if (e.Status < 0)
            {
                Log(string.Format("Detection failed: 0x{0:X8}.", e.Status));
                Ui(() => Failed(e.Status));
                return;
            }

            var installed = SetupFlow.Relation(_packagePresent, _relatedOlder, _relatedNewer);
            // A missing command is treated as an Install request.
            _mode = SetupFlow.Mode(Requested(_command?.Action ?? LaunchAction.Install), installed, _testBuild);
            if (_installedVersion.Length == 0)
            {
                // With nothing installed to name, the page shows this bundle's own version.
                _installedVersion = _displayVersion;
            }

            Log(string.Format("Installed: {0}; page: {1}.", installed, _mode));
            Ui(() =>
            {
                if (_windowShown)
                {
                    ShowStart(permissionRefused: false);
                }
                else
                {
                    // Unattended runs pick the action straight from the page mode.
                    Begin(SetupFlow.Unattended(_mode));
                }
            });
        }

        // -- pages and buttons ------------------------------------------------------------

        private void ShowStart(bool permissionRefused)
        {
            var facts = Facts();
            // Counts only processes in this user's session, so the app running in other sessions
            // does not set the flag.
            facts.FennovoRunning = Process.GetProcessesByName("SmartInput.WinUI").Any(process => process.SessionId == Process.GetCurrentProcess().SessionId);
            // Begin is the start page's button callback.
            SetupPages.Start(_window, facts, permissionRefused, Begin);
        }

        private PageFacts Facts()
        {
            // Built fresh each time, so the page sees the current mode and versions. Choices is
            // the shared object whose page edits Begin reads.
            return new PageFacts
            {
                Mode = _mode,
                DisplayVersion = _displayVersion,
                InstalledVersion = _installedVersion,
                LogPath = Variable("WixBundleLog"),
                Release = _release,
                Choices = _choices
            };
        }

        private void Begin(PlannedAction action)
        {
            _planned = action;

            if (action == PlannedAction.None)
            {
                Log(string.Format("Nothing to do unattended on page {0}.", _mode));
                // A newer installed version ends with the product-version status, and any other
                // mode with nothing to do ends with zero.
                int status = _mode == SetupMode.NewerInstalled
                    ? ErrorProductVersion
                    : 0;
                // A passive run shows the start page as a notice and finishes after 8 seconds. The
                // timer stops itself, so Finish runs once.
                if (_window != null && !_windowShown)
                {
                    _exitCode = status;
                    ShowStart(permissionRefused: false);
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                    timer.Tick += (_, __) =>
                    {
                        timer.Stop();
                        Finish(status);
                    };
                    timer.Start();
                }
                else
                {
                    Finish(status);
                }

                return;
            }

            // Both variables are set before Plan so the MSI receives them. The startup value also
            // depends on whether a startup shortcut already exists.
            engine.SetVariableString(
                "FennovoStartup",
                SetupFlow.StartupValue(_mode, _choices.Startup, RunningFennovo.StartupShortcutExists()),
                false);
            engine.SetVariableString("FennovoLanguage", SetupFlow.LanguageValue(_mode, _choices.AppLanguage), false);

            // These are reset on every attempt. After a refused elevation the start page returns
            // and the user may try again.
            _applying = true;
            _cancelRequested = false;
            _pastPointOfNoReturn = false;
            _executeBegan = false;
            _lastError = null;
            // The first status is the wait for the elevation prompt.
            ShowProgress(text => text.WaitingForPermission);
            Log(string.Format(
                "Planning {0} (startup {1}, language '{2}').",
                action,
                Variable("FennovoStartup"),
                Variable("FennovoLanguage")));
            // Repair and Uninstall map directly, and every other action is planned as an Install.
            engine.Plan(action == PlannedAction.Repair ? LaunchAction.Repair
                : action == PlannedAction.Uninstall ? LaunchAction.Uninstall
                : LaunchAction.Install);
        }

        private void OnPlanned(object sender, PlanCompleteEventArgs e)
        {
            if (e.Status < 0)
            {
                Log(string.Format("Planning failed: 0x{0:X8}.", e.Status));
                Ui(() => Failed(e.Status));
                return;
            }

            try
            {
                // Apply runs asynchronously, and the handle owns the elevation prompt.
                engine.Apply(_windowHandle);
            }
            catch (Exception exception)
            {
                Log(string.Format("Apply could not start: {0} (0x{1:X8}).", exception.Message, exception.HResult));
                // A non-negative HResult would not read as a failure, so the generic failure
                // status is used.
                int status = exception.HResult < 0 ? exception.HResult : unchecked((int)0x80004005);
                Ui(() => Failed(status));
            }
        }

        private void OnElevated(object sender, ElevateCompleteEventArgs e)
        {
            // The engine may have been cancelled before the elevated process answered; the start page is
            // already back and must not be turned into a progress bar.
            if (e.Status >= 0)
            {
                Ui(() => ShowProgress(SetupPages.ProgressStatus(_planned, _mode)));
            }
        }

        private void OnExecuteBegin(object sender, ExecuteBeginEventArgs e)
        {
            // Set before the early return, so OnApplied knows execution started even when another
            // setup handles the app.
            _executeBegan = true;
            if (RunByAnotherSetup)
            {
                // The related bundle closes Fennovo for itself.
                Log(string.Format(
                    "Run by another setup ({0}); Fennovo is left to it.",
                    _command?.Relation));
                return;
            }

            Ui(() => ShowProgress(text => text.ClosingFennovo));
            try
            {
                // Fennovo is closed only once execution begins, after elevation was granted, so a
                // refused prompt leaves it running.
                _running.Close();
            }
            catch (Exception exception)
            {
                // Let the MSI deal with what is still locked.
                Log("Closing Fennovo failed, left to Windows Installer: " + exception.Message);
            }

            Ui(() => ShowProgress(SetupPages.ProgressStatus(_planned, _mode)));
        }

        private void OnApplied(object sender, ApplyCompleteEventArgs e)
        {
            // A negative status means the apply failed.
            bool succeeded = e.Status >= 0;
            bool restart = e.Restart == ApplyRestart.RestartRequired;
            // Kept for the exit code that Run works out.
            _restartRequired = restart;
            bool started = false;

            try
            {
                Log(string.Format(
                    "Apply finished: 0x{0:X8}, restart {1}, exit code {2}; ",
                    e.Status,
                    e.Restart,
                    SetupFlow.ExitCode(e.Status, restart, _cancelRequested))
                    + "MSI log " + Variable("WixBundleLog_CoCoTypingMsi") + ".");

                // The app's own startup values, removed before the relaunch below.
                if (SetupFlow.RemovesStartupRunValues(_planned, succeeded, RunByAnotherSetup))
                {
                    _running.RemoveStartupRunValues();
                }

                // Starting the app is done from the non-elevated engine process: restarting it from an
                // elevated process would elevate the app as well.
                if (!RunByAnotherSetup
                    && SetupFlow.StartFennovoAfterwards(_planned, _mode, _windowShown, _running.WasRunning, succeeded, restart))
                {
                    // The second argument is true when no interactive window is shown. The result
                    // decides whether the done page reports the app as started.
                    started = _running.Start(InstalledExe(), !_windowShown);
                }
            }
            catch (Exception exception)
            {
                Log(string.Format("After the apply: {0}", exception));
                // Any failure after the apply counts as not started, but the run still finishes
                // below.
                started = false;
            }
            finally
            {
                // Running this in finally guarantees the UI gets its last step even if the
                // relaunch throws.
                Ui(() =>
                {
                    _applying = false;
                    // For example, a declined elevation prompt ends with ErrorCancelled, no
                    // execution and no cancel request. That case returns to the start page instead
                    // of finishing.
                    if (!succeeded && !_executeBegan && !_cancelRequested
                        && (e.Status == ErrorCancelled || e.Status == ErrorInstallUserExit)
                        && _windowShown)
                    {
                        // Planning was accepted but the engine never began executing: there is
                        // nothing to undo. Show the start page again with the refused-elevation notice;
                        // nothing was armed yet, the buttons plan afresh.
                        _planned = PlannedAction.None;
                        ShowStart(permissionRefused: true);
                        return;
                    }

                    if (_windowShown)
                    {
                        ShowDone(succeeded, started, restart, e.Status);
                    }

                    // With the interactive window, the done page stays until the user closes it;
                    // otherwise the window is closed. In both cases the status is stored.
                    Finish(e.Status, closeWindow: !_windowShown);
                });
            }
        }

        private void ShowDone(bool succeeded, bool started, bool restart, int status)
        {
            SetupPages.Done(_window, Facts(), new Outcome
            {
                Action = _planned,
                Succeeded = succeeded,
                Cancelled = !succeeded && (_cancelRequested || status == ErrorCancelled || status == ErrorInstallUserExit),
                Started = started,
                Restart = restart,
                Error = _lastError,
                OpenFennovo = SetupFlow.OffersOpenFennovo(_planned, succeeded, started, restart)
                    ? (Action)OpenFennovo : null
            });
        }

        private void OpenFennovo()
        {
            // Starts the app then closes the window, and the Closed handler ends the setup.
            _running.Start(InstalledExe(), false);
            _window?.Close();
        }

        private string InstalledExe()
        {
            // FormatString resolves the bracketed property to the 64-bit Program Files folder.
            return engine.FormatString("[ProgramFiles64Folder]Northwind\\Fennovo\\SmartInput.WinUI.exe");
        }

        private void ShowProgress(Func<SetupText, string> status)
        {
            _progressStatus = status;
            // While cancelling, the page shows the cancelling text; once the offer is gone, no
            // cancel action is passed.
            var offer = SetupFlow.Cancel(_cancelRequested, _pastPointOfNoReturn);
            _window?.ShowProgress(
                SetupPages.ProgressTitle(_planned, _mode),
                offer == CancelOffer.Cancelling ? (Func<SetupText, string>)(text => text.Cancelling) : status,
                offer == CancelOffer.Gone ? null : (Action)RequestCancel,
                offer == CancelOffer.Cancelling);
        }

        private void RequestCancel()
        {
            // Ignored outside an apply or after the point of no return. The engine stops at its
            // next progress or MSI-message callback, through HonoursCancel.
            if (!_applying || _pastPointOfNoReturn)
            {
                return;
            }
            _cancelRequested = true;
            Log("Cancel requested.");
            // The redraw is queued and only happens if the apply is still running when it
            // executes.
            _dispatcher?.BeginInvoke(new Action(() =>
            {
                if (_applying)
                {
                    ShowProgress(_progressStatus);
                }
            }));
        }

        private void Failed(int status)
        {
            // Clears applying first, so closing the window is no longer turned into a cancel.
            _applying = false;
            if (_windowShown)
            {
                ShowDone(succeeded: false, started: false, restart: false, status: status);
            }

            Finish(status, closeWindow: !_windowShown);
        }

        private void Finish(int status, bool closeWindow = true)
        {
            _exitCode = status;
            // The status is stored first because Run reads it after the UI thread ends.
            if (_window == null)
            {
                // Without a window nothing else would end the dispatcher, so it is shut down here.
                _dispatcher?.InvokeShutdown();
            }
            else if (closeWindow)
            {
                // Closing raises Closed, which shuts the dispatcher down. That handler sets the
                // user-exit code only when nothing was planned and the stored code is zero.
                _window.Close();
            }
        }

        /// <summary>
        /// The release notes are embedded next to the bundle; a bundle without them (an older test build)
        /// simply names the raw version and has no notes to show.
        /// </summary>
        private ReleaseInfo LoadRelease(string buildVersion)
        {
            // Looked up in the application's base directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release.ini");
            try
            {
                // A missing file is parsed as no lines, so only the build version is known.
                return ReleaseInfo.Parse(File.Exists(path) ? File.ReadAllLines(path) : new string[0], buildVersion);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Log("Could not read release.ini: " + exception.Message);
                return ReleaseInfo.Parse(new string[0], buildVersion);
            }
        }

        private bool RunByAnotherSetup
        {
            // A relation other than None means another setup launched this bundle.
            get { return _command != null && _command.Relation != RelationType.None; }
        }

        private static RequestedAction Requested(LaunchAction action)
        {
            switch (action)
            {
                case LaunchAction.Install:
                    return RequestedAction.Install;
                case LaunchAction.UnsafeUninstall:
                // An unsafe uninstall is requested like a normal uninstall.
                case LaunchAction.Uninstall:
                    return RequestedAction.Uninstall;
                case LaunchAction.Repair:
                    return RequestedAction.Repair;
                case LaunchAction.Modify:
                    return RequestedAction.Modify;
                case LaunchAction.Help:
                    return RequestedAction.Help;
                default:
                    // Every unlisted launch action maps to Other.
                    return RequestedAction.Other;
            }
        }

        private string Variable(string name)
        {
            try
            {
                // A missing or null variable, or a COM or Win32 failure, yields an empty string.
                // Callers can compare against that without null checks.
                return engine.ContainsVariable(name)
                    ? engine.GetVariableString(name) ?? string.Empty
                    : string.Empty;
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception || exception is System.Runtime.InteropServices.COMException)
            {
                return string.Empty;
            }
        }

        private void Ui(Action action)
        {
            var dispatcher = _dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return;
            }
            // Runs inline when already on the UI thread. Otherwise it queues the action without
            // waiting, so the engine thread is not blocked.
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }
            dispatcher.BeginInvoke(action);
        }

        private void Log(string message)
        {
            try
            {
                // The engine may be null early on, and every message gets the same prefix in the
                // bundle log.
                engine?.Log(LogLevel.Standard, "Fennovo setup: " + message);
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception || exception is System.Runtime.InteropServices.COMException)
            {
                // Logging must never fail the setup.
            }
        }
    }
}
