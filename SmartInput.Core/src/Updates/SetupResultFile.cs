using System.Globalization;

namespace SmartInput.Core.Updates;

/// <summary>
/// What an unattended setup run leaves beside its log for the app to read after it exits: the exit
/// code it passed to the engine, the engine's raw status (as 0x-prefixed hex), the version it
/// installed and whether Windows must restart. One "Name=value" line each.
/// </summary>
public sealed record SetupResultFile(int ExitCode, string Status, string Version, bool RestartRequired)
{
    /// <summary>The file's text, as the setup writes it.</summary>
    public string ToText() => string.Join(
        Environment.NewLine,
        $"{nameof(ExitCode)}={ExitCode.ToString(CultureInfo.InvariantCulture)}",
        $"{nameof(Status)}={Status}",
        $"{nameof(Version)}={Version}",
        $"{nameof(RestartRequired)}={(RestartRequired ? "true" : "false")}") + Environment.NewLine;

    /// <summary>
    /// The result at <paramref name="path"/>, or null when the file is missing, unreadable or has no
    /// readable exit code (a setup that died before writing it).
    /// </summary>
    public static SetupResultFile? Read(string path)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            var split = line.IndexOf('=');
            if (split > 0)
            {
                values[line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }

        if (!values.TryGetValue(nameof(ExitCode), out var exit)
            || !int.TryParse(exit, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exitCode))
        {
            return null;
        }

        return new SetupResultFile(
            exitCode,
            values.GetValueOrDefault(nameof(Status), string.Empty),
            values.GetValueOrDefault(nameof(Version), string.Empty),
            bool.TryParse(values.GetValueOrDefault(nameof(RestartRequired)), out var restart) && restart);
    }
}
