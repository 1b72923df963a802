namespace SmartInput.Core.Updates;

/// <summary>The release an update run works toward; compared by value.</summary>
public sealed record UpdateTarget(string Version, Uri ReleasePageUri, Uri SetupUri, string Sha256, long Size);

/// <summary>A finished run's result, carried into the next process so its page can say what happened.</summary>
public sealed record UpdateRunCarry(string Version, UpdateRunState State, UpdateRunFailure Failure, int? ExitCode, string? LogPath);

/// <summary>
/// What a setup exit code means. Codes arrive as Win32 errors or as HRESULTs wrapping them
/// (0x8007xxxx), and both forms read the same.
/// </summary>
public static class SetupExitCodes
{
    public const int Success = 0;
    public const int AccessDenied = 5;
    public const int Cancelled = 1223;
    public const int InstallUserExit = 1602;
    public const int ProductVersion = 1638;
    public const int RestartInitiated = 1641;
    public const int RestartRequired = 3010;

    public static SetupOutcome Classify(int exitCode)
    {
        var code = (exitCode & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? exitCode & 0xFFFF : exitCode;
        return code switch
        {
            Success => SetupOutcome.Succeeded,
            RestartRequired or RestartInitiated => SetupOutcome.RestartRequired,
            Cancelled or InstallUserExit => SetupOutcome.Cancelled,
            AccessDenied => SetupOutcome.PermissionRefused,
            ProductVersion => SetupOutcome.NewerInstalled,
            _ => SetupOutcome.Failed,
        };
    }
}
