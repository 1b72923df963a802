/*
 * Runs Fennovo setup. Main either runs a capture step on an STA thread when given "--capture" plus
 * one argument, or hands control to the WiX managed bootstrapper. Any unhandled exception goes to
 * Report, which appends it to a file in the temp folder and, unless Quiet is set, also shows a
 * message box. RunningFennovo finds Fennovo processes in setup's own session and asks each one to
 * exit through a named event. It records the first executable path it finds so that Start can
 * launch that copy again, and it also removes the Run registry entries. InstallChoices, PageFacts
 * and Outcome only hold values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Fennovo.Setup.Logic;
using Microsoft.Win32;
using WixToolset.BootstrapperApplicationApi;

namespace Fennovo.Setup
{
    internal static class Program
    {
        /// <summary>
        /// Report appends to this name in the temp folder, so failures from several runs collect in
        /// one file.
        /// </summary>
        public const string FailureFileName = "Fennovo.Setup-error.txt";
        // When set, an error is only written to the report file rather than shown.
        public static volatile bool Quiet;

        private static int Main(string[] args)
        {
            // Registered first so that failures in capture and in the bootstrapper are both
            // recorded; Quiet is read when the failure happens, not here.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Report(e.ExceptionObject as Exception, Quiet);

            // Only exactly two arguments with "--capture" first select capture mode; any other
            // command line, including "--capture" alone, goes to the bootstrapper.
            if (args.Length == 2 && args[0] == "--capture")
            {
                // The exit code from Capture becomes the process exit code.
                return OnStaThread(() => Capture.Run(args[1]));
            }

            ManagedBootstrapperApplication.Run(new FennovoBootstrapper());
            // This is reached once Run returns, and the exit code is 0 whatever the install did.
            return 0;
        }

        /// <summary>
        /// Runs the delegate on a new STA thread, which WPF windows need, and blocks until that
        /// thread ends.
        /// </summary>
        private static int OnStaThread(Func<int> run)
        {
            // Stays 1 unless run returns a value.
            var result = 1;
            var thread = new Thread(() => result = run()) { Name = "Fennovo setup capture" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        public static void Report(Exception? exception, bool quiet)
        {
            // Interpolating the exception uses its ToString, so the type, message and stack trace
            // are included; a null exception leaves that part empty.
            var failure = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Fennovo setup could not continue.{Environment.NewLine}{exception}";
            var report = Path.Combine(Path.GetTempPath(), FailureFileName);
            try
            {
                File.AppendAllText(report, failure + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception writeFailure) when (writeFailure is IOException || writeFailure is UnauthorizedAccessException)
            {
                // An empty path means no report exists, so the message box leaves out the Details
                // line.
                report = string.Empty;
            }

            // Quiet callers stop here, after the file write has been tried.
            if (quiet)
            {
                return;
            }

            try
            {
                // The null-conditional accesses turn a null exception into the text ": ".
                MessageBox.Show(
                    "Fennovo setup could not open its window." + Environment.NewLine + Environment.NewLine +
                    $"{exception?.GetType().Name}: {exception?.Message}" +
                    (report.Length == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + $"Details: {report}"),
                    "Fennovo Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception)
            {
                // When even the message box cannot open, the report file is the
                // only record of the failure.
            }
        }
    }

    internal sealed class RunningFennovo
    {
        private const string ProcessName = "SmartInput.WinUI";
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(10);
        private readonly Action<string> _log;

        public RunningFennovo(Action<string> log)
        {
            _log = log;
        }

        public bool WasRunning { get; private set; }
        public string? RunningPath { get; private set; }

        public bool Close()
        {
            // Setup's own session; processes in other sessions are disposed and left running.
            var sessionId = Process.GetCurrentProcess().SessionId;
            var matches = new List<Process>();
            foreach (var candidate in Process.GetProcessesByName(ProcessName))
            {
                // Keep Fennovo users of other terminal sessions untouched.
                bool sameSession;
                try
                {
                    sameSession = candidate.SessionId == sessionId;
                }
                catch (InvalidOperationException)
                {
                    // A process that cannot report its session is treated as belonging to another
                    // session.
                    sameSession = false;
                }

                if (sameSession)
                {
                    matches.Add(candidate);
                }
                else
                {
                    // Processes that don't match are disposed here; matched ones are disposed by
                    // the using below.
                    candidate.Dispose();
                }
            }

            // Counts processes found, not processes that could be closed.
            WasRunning = matches.Count > 0;
            var closed = true;
            foreach (var process in matches)
            {
                using (process)
                {
                    // Read once, before the process may exit, for use in the log lines.
                    var processId = process.Id;
                    try
                    {
                        // The path is recorded before anything is closed so that
                        // a refused exit request cannot lose where to start from.
                        RunningPath ??= process.MainModule?.FileName;
                    }
                    catch (Win32Exception)
                    {
                        // Without the path, Start falls back to the installed file.
                    }
                    catch (InvalidOperationException)
                    {
                        // Skips this process without setting closed to false.
                        continue;
                    }

                    try
                    {
                        // With no exit event to signal, the process can't be asked to close, so
                        // the overall result becomes false.
                        if (!RequestExit(processId))
                        {
                            _log($"Fennovo process {processId} has no exit request; Windows Installer closes it.");
                            closed = false;
                            continue;
                        }

                        // The cast turns the 10-second ExitWait into 10000 ms.
                        if (process.WaitForExit((int)ExitWait.TotalMilliseconds))
                        {
                            _log($"Fennovo process {processId} exited.");
                        }
                        else
                        {
                            _log($"Fennovo process {processId} did not exit within {ExitWait.TotalSeconds:0} s; Windows Installer closes it.");
                            closed = false;
                        }
                    }
                    catch (Exception exception)
                        when (exception is Win32Exception or InvalidOperationException or UnauthorizedAccessException)
                    {
                        _log($"Fennovo process {processId} could not be asked to exit ({exception.Message}); Windows Installer closes it.");
                        closed = false;
                    }
                }
            }

            // False if any matched process could not be asked to exit or did not exit in time;
            // true when none was found.
            return closed;
        }

        public bool Start(string installedPath, bool toTray)
        {
            // Prefers the running copy recorded by Close if its file still exists; otherwise uses
            // the installed path. For example, if RunningPath is null, installedPath is used.
            var path = RunningPath is not null && File.Exists(RunningPath)
                ? RunningPath
                : installedPath;

            if (!File.Exists(path))
            {
                _log($"Fennovo was not started: {path} does not exist.");
                return false;
            }

            try
            {
                // "--startup" is set only when toTray is true.
                var arguments = toTray ? "--startup" : string.Empty;
                if (IsElevated())
                {
                    // Started through Explorer so that Fennovo does not inherit
                    // the elevation of setup.
                    var startInfo = new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = false };
                    Process.Start(startInfo)?.Dispose();
                    _log($"Started Fennovo through Explorer (setup is elevated): {path}");
                }
                else
                {
                    // Shell execution, with the working directory set to the executable's folder.
                    var startInfo = new ProcessStartInfo(path, arguments)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty,
                    };
                    Process.Start(startInfo)?.Dispose();
                    _log($"Started Fennovo {arguments}: {path}");
                }

                // True means a start was requested, not that Fennovo is confirmed running.
                return true;
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
                _log($"Fennovo was not started: {exception.Message}");
                return false;
            }
        }

        public static bool StartupShortcutExists()
        {
            // Machine level first, then the current user.
            foreach (var folder in new[] { Environment.SpecialFolder.CommonStartup, Environment.SpecialFolder.Startup })
            {
                var directory = Environment.GetFolderPath(folder);
                // Fennovo.lnk in either folder counts; a folder path that comes back empty is
                // skipped.
                if (!string.IsNullOrEmpty(directory) && File.Exists(Path.Combine(directory, "Fennovo.lnk")))
                {
                    return true;
                }
            }

            return false;
        }

        public void RemoveStartupRunValues()
        {
            try
            {
                // Only the current user's Run key is touched; if the key is missing, there is
                // nothing to remove.
                using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
                if (run is null)
                {
                    return;
                }

                // The current name "Fennovo" is checked first, then the legacy names from
                // SetupFlow.
                foreach (var name in new[] { "Fennovo" }.Concat(SetupFlow.LegacyStartupRunValueNames))
                {
                    // Checking first keeps the log to entries that actually existed.
                    if (run.GetValue(name) is not null)
                    {
                        run.DeleteValue(name, throwOnMissingValue: false);
                        _log($@"Removed the startup entry HKCU\{RunKeyPath}\{name}.");
                    }
                }
            }
            catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
            {
                _log($"The startup entry could not be removed: {exception.Message}");
            }
        }

        /// <summary>
        /// Returns false when no exit event exists for that process id; otherwise returns the
        /// result of signalling it.
        /// </summary>
        private static bool RequestExit(int processId)
        {
            // Fennovo's tray application watches this name and terminates itself.
            if (!EventWaitHandle.TryOpenExisting($"Local\\SmartInput.App.Exit.{processId}", out var handle))
            {
                return false;
            }

            using (handle)
            {
                // A successful Set only means the signal was sent; Close still waits for the
                // process to exit.
                return handle.Set();
            }
        }

        /// <summary>
        /// Start uses this to decide whether to launch through Explorer.
        /// </summary>
        private static bool IsElevated()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    internal sealed class InstallChoices
    {
        public SetupLanguage AppLanguage { get; set; }

        /// <summary>
        /// Starting with Windows is on by default.
        /// </summary>
        public bool Startup { get; set; } = true;
    }

    internal sealed class PageFacts
    {
        public string DisplayVersion { get; set; } = string.Empty;
        public string InstalledVersion { get; set; } = string.Empty;
        public SetupMode Mode { get; set; }
        /// <summary>
        /// Starts from parsing no lines and an empty string, so the property holds a value before
        /// anything is assigned.
        /// </summary>
        public ReleaseInfo Release { get; set; } = ReleaseInfo.Parse(Array.Empty<string>(), string.Empty);
        public InstallChoices Choices { get; set; } = new();
        public bool FennovoRunning { get; set; }
        public string? LogPath { get; set; }
    }

    internal sealed class Outcome
    {
        public PlannedAction Action { get; set; }
        public bool Succeeded { get; set; }
        public bool Cancelled { get; set; }
        public bool Started { get; set; }
        public bool Restart { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Nullable, so callers have to check it before invoking it.
        /// </summary>
        public Action? OpenFennovo { get; set; }
    }
}
