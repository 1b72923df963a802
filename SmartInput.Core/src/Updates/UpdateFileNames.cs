namespace SmartInput.Core.Updates;

/// <summary>
/// The names of an update's files in the update folder, shared by the app (which downloads the setup
/// and starts it with <c>/log</c>) and the setup (which writes its result file beside that log).
/// </summary>
public static class UpdateFileNames
{
    /// <summary>The extension that turns a setup log's name into its result file's name.</summary>
    public const string ResultExtension = ".result";

    public static string SetupFileName(string version) => $"Fennovo-Setup-{version}.exe";

    /// <summary>The download while it is incomplete.</summary>
    public static string PartialFileName(string version) => SetupFileName(version) + ".partial";

    public static string SetupLogFileName(string version) => $"Fennovo-Setup-{version}.log";

    public static string SetupResultFileName(string version) => ResultPathForLog(SetupLogFileName(version));

    /// <summary>
    /// The result file beside a setup log: the setup knows only the log path it was given, so the
    /// result's name is derived from it, and the app's <see cref="SetupResultFileName"/> agrees.
    /// </summary>
    public static string ResultPathForLog(string logPath) => Path.ChangeExtension(logPath, ResultExtension);
}
