namespace SmartInput.Core.Updates;

/// <summary>
/// The silent setup command line in one place, so every caller that starts the installer uses the same
/// arguments. /passive, not /quiet: /quiet would suppress setup's own compatibility dialogs, which must be
/// answered (or cancelled) in front of the user, and /passive is the same silence with the bar shown.
/// </summary>
public static class SetupCommandLine
{
    /// <summary>
    /// Exposed separately so a caller can check an argument list without rebuilding it.
    /// </summary>
    public const string Passive = "/passive";
    public const string NoRestart = "/norestart";
    public const string Log = "/log";

    public static string Arguments(string logPath)
    {
        // A log path goes out double-quoted with no escaping: a name carrying a quote, a newline or a
        // trailing backslash (which would eat the closing quote) fails here, not as a rejected command
        // line later.
        if (string.IsNullOrWhiteSpace(logPath)
            || logPath.IndexOfAny(['"', '\r', '\n', '\0']) >= 0
            || logPath.EndsWith('\\')
            || !Path.IsPathFullyQualified(logPath))
        {
            throw new ArgumentException("The setup log path must be a full path without quotes.", nameof(logPath));
        }

        // Example: "/passive /norestart /log \"C:\\Logs\\setup.log\"".
        return $"{Passive} {NoRestart} {Log} \"{logPath}\"";
    }
}
