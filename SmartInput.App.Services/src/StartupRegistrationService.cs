using Microsoft.Win32;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>Result of checking or changing the current user's startup registration.</summary>
public sealed record StartupRegistrationResult(
    bool IsEnabled,
    bool Succeeded,
    string Message);

/// <summary>Synchronizes the startup preference with this user's Windows logon startup value.</summary>
internal sealed class StartupRegistrationService
{
    /// <summary>The current per-user Run value. Writing it also removes the legacy
    /// names, so changing the executable replaces the old autostart rather than
    /// forking it.</summary>
    internal const string RunValueName = "Fennovo";
    /// <summary>Startup-folder shortcut name.</summary>
    private const string StartupShortcutName = "Fennovo.lnk";
    /// <summary>Run value names written by earlier releases, removed whenever this
    /// build writes or deletes its own Run value.</summary>
    internal static readonly string[] LegacyRunValueNames = ["SmartInput", "CoCo Typing"];

    // Startup-folder shortcut name from earlier releases.
    private const string LegacyStartupShortcutName = "CoCo Typing.lnk";

    private readonly IStartupRegistrationBackend _backend;
    private readonly string _startupCommand;
    private readonly IReadOnlyList<string> _legacyShortcutPaths;

    public StartupRegistrationService(
        IStartupRegistrationBackend backend,
        string executablePath,
        IReadOnlyList<string> legacyShortcutPaths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        _backend = backend;
        // For example, C:\Tools\app.exe is stored as "C:\Tools\app.exe" --startup, quoted so a
        // path with spaces stays one argument. A relative path is resolved against the current
        // directory at construction time.
        _startupCommand = $"\"{Path.GetFullPath(executablePath)}\" --startup";
        _legacyShortcutPaths = legacyShortcutPaths;
    }

    public static StartupRegistrationService CreateForCurrentUser(string executablePath)
    {
        // Both folders, because an installed copy may have been migrated machine-wide
        // while an older one was per-user. Reading only one left the other invisible.
        string[] shortcuts =
        [
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                StartupShortcutName),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                StartupShortcutName),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                LegacyStartupShortcutName),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                LegacyStartupShortcutName),
        ];
        // This service never creates a shortcut itself, so a shortcut found at any of these four
        // paths, current name or legacy, counts as a leftover.
        return new StartupRegistrationService(
            new WindowsStartupRegistrationBackend(),
            executablePath,
            shortcuts);
    }

    /// <summary>
    /// Applies the saved preference. A null first-run value leaves the registration
    /// as it is and only reports its current state.
    /// </summary>
    public StartupRegistrationResult Synchronize(bool? preference)
        => preference.HasValue ? SetEnabled(preference.Value) : GetStatus();

    public StartupRegistrationResult GetStatus()
    {
        try
        {
            string? command = _backend.ReadRunCommand();
            // Probed before the comparison, so a failure reading a shortcut also ends in the
            // unavailable-status result.
            bool hasLegacyShortcut = _legacyShortcutPaths.Any(_backend.ShortcutExists);
            // Compared ignoring case, so a stored path that differs only in letter case still
            // counts as this build's command.
            if (string.Equals(command, _startupCommand, StringComparison.OrdinalIgnoreCase))
            {
                return new StartupRegistrationResult(
                    true,
                    true,
                    MessageText.Get(MessageKey.StartupStartsHidden));
            }
            // A shortcut alone reports enabled, even when the Run value is missing or belongs to
            // another command.
            if (hasLegacyShortcut)
            {
                return new StartupRegistrationResult(
                    true,
                    true,
                    MessageText.Get(MessageKey.StartupThroughInstaller));
            }
            // A blank value counts as not registered. Any other text means a different program
            // holds this value name.
            return string.IsNullOrWhiteSpace(command)
                ? new StartupRegistrationResult(
                    false,
                    true,
                    MessageText.Get(MessageKey.StartupOff))
                : new StartupRegistrationResult(
                    false,
                    true,
                    MessageText.Get(MessageKey.StartupOlderInstallation));
        }
        catch (Exception exception) when (IsRegistrationException(exception))
        {
            // Here IsEnabled false means the state is unknown, not off. Succeeded false marks the
            // difference.
            return new StartupRegistrationResult(
                false,
                false,
                MessageText.Get(MessageKey.StartupStatusUnreadable));
        }
    }

    public StartupRegistrationResult SetEnabled(bool enabled)
    {
        try
        {
            if (enabled)
            {
                // Written first. If the write throws, no shortcut has been deleted yet, so the
                // existing autostart survives.
                _backend.WriteRunCommand(_startupCommand);
                // Enabling startup owns the whole autostart for this user: remove
                // shortcuts left in startup folders too, or both would launch.
                foreach (string shortcut in _legacyShortcutPaths.Where(_backend.ShortcutExists))
                {
                    TryDeleteLegacyShortcut(shortcut);
                }
            }
            else
            {
                // Turning it off must end both registration forms, or a leftover
                // startup-folder shortcut would keep launching the app anyway.
                _backend.DeleteRunCommand();
                foreach (string shortcut in _legacyShortcutPaths.Where(_backend.ShortcutExists))
                {
                    // Unlike enabling, a shortcut that cannot be deleted fails the whole call
                    // through the catch below, since it would still launch the app.
                    _backend.DeleteShortcut(shortcut);
                }
            }
        }
        catch (Exception exception) when (IsRegistrationException(exception))
        {
            // The state is re-read so IsEnabled shows what actually remains after a partial
            // change.
            return GetStatus() with
            {
                Succeeded = false,
                Message = enabled
                    ? MessageText.Get(MessageKey.StartupEnableFailed)
                    : MessageText.Get(MessageKey.StartupDisableNeedsPermission),
            };
        }

        // Read back instead of trusting the writes. A value that reads back differently, or a
        // shortcut that remains, reports failure.
        var status = GetStatus();
        if (status.IsEnabled != enabled)
        {
            return status with
            {
                Succeeded = false,
                Message = enabled
                    ? MessageText.Get(MessageKey.StartupNotAccepted)
                    : MessageText.Get(MessageKey.StartupEntryStillActive),
            };
        }
        return status;
    }

    /// <summary>
    /// Only these are expected from the registry and file system. Anything else propagates to the
    /// caller.
    /// </summary>
    private static bool IsRegistrationException(Exception exception)
        => exception is IOException or UnauthorizedAccessException or System.Security.SecurityException;

    // The Run value already launches the app, so a shortcut that cannot be deleted
    // (for example one in the machine-wide folder) is left in place.
    private void TryDeleteLegacyShortcut(string shortcutPath)
    {
        try
        {
            _backend.DeleteShortcut(shortcutPath);
        }
        catch (Exception exception) when (IsRegistrationException(exception))
        {
        }
    }

    /// <summary>Where this user's launch is actually arranged, for the log.
    /// Shortcut contents are not read: proving one points at this executable needs
    /// COM, and a decoy file is easy to write.</summary>
    internal string DescribeForLog()
    {
        try
        {
            string? command = _backend.ReadRunCommand();
            int shortcuts = _legacyShortcutPaths.Where(_backend.ShortcutExists).Count();
            // Only a missing value reads as absent. An empty string shows as a different command.
            string entry = command is null
                ? "absent"
                : string.Equals(command, _startupCommand, StringComparison.OrdinalIgnoreCase)
                    ? "present, the command this build writes"
                    : $"present, a different command: {command}";
            return $"HKCU Run '{RunValueName}': {entry}; "
                + $"StartupApproved\\Run: "
                + $"{StartupRegistrationDiagnostics.DescribeApproval(RunValueName)}; "
                + $"startup-folder shortcuts: {shortcuts}";
        }
        catch (Exception exception) when (IsRegistrationException(exception))
        {
            // Only the exception type is logged.
            return "could not be read: " + exception.GetType().Name;
        }
    }
}

/// <summary>Where the startup registration lives: the Run value and the startup-folder
/// shortcuts. Windows keeps them (the registry and the file system); a test hands in its own.</summary>
internal interface IStartupRegistrationBackend
{
    string? ReadRunCommand();
    void WriteRunCommand(string command);
    void DeleteRunCommand();
    bool ShortcutExists(string path);
    void DeleteShortcut(string path);
}

/// <summary>Reads and writes only the current user's startup values.</summary>
internal sealed class WindowsStartupRegistrationBackend : IStartupRegistrationBackend
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? ReadRunCommand()
    {
        // A missing key, or a value that is not a string, reads as null and is reported as absent.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(StartupRegistrationService.RunValueName) as string;
    }

    public void WriteRunCommand(string command)
    {
        // Creates the Run key if this user has none yet.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        key.SetValue(StartupRegistrationService.RunValueName, command, RegistryValueKind.String);
        // Older releases wrote these names; a leftover value would relaunch the
        // previous executable.
        foreach (string legacyName in StartupRegistrationService.LegacyRunValueNames)
        {
            key.DeleteValue(legacyName, throwOnMissingValue: false);
        }
    }

    public void DeleteRunCommand()
    {
        // When the key is missing there is nothing to delete, and it is not created.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(StartupRegistrationService.RunValueName, throwOnMissingValue: false);
        foreach (string legacyName in StartupRegistrationService.LegacyRunValueNames)
        {
            key?.DeleteValue(legacyName, throwOnMissingValue: false);
        }
    }

    public bool ShortcutExists(string path) => File.Exists(path);
    public void DeleteShortcut(string path) => File.Delete(path);
}

/// <summary>Reports the startup state Windows itself remembers for the user.</summary>
internal static class StartupRegistrationDiagnostics
{
    /// <summary>Whether Windows' startup-apps record lets the Run value start. Task Manager's
    /// per-app Disable writes here and nowhere else, so a disabled entry shows in Settings'
    /// only real toggle while SmartInput's own checkbox -- which never reads this -- stays on.</summary>
    internal static string DescribeApproval(string valueName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
                writable: false);
            // A value that is not binary is treated the same as no value.
            var data = key?.GetValue(valueName) as byte[];
            if (data is null || data.Length == 0)
            {
                return "no value (Windows recorded no choice; the entry runs)";
            }
            // Only the first byte is inspected.
            return data[0] switch
            {
                // Both 2 and 6 mean the entry is allowed to run.
                2 or 6 => $"enabled (first byte {data[0]})",
                3 => $"DISABLED by the user in Windows startup apps (first byte 3)",
                _ => $"unrecognized (first byte {data[0]})",
            };
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "could not be read: " + exception.GetType().Name;
        }
    }
}
