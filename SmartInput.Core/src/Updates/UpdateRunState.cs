/*
 * Defines the snapshot of an update run and the pure rules that map it to the next user action and
 * classify setup exits and process start errors. UpdateRunMachine reads Action and IsBusy for its
 * guards and calls AfterExit and AfterStartError to choose the state after an install attempt.
 */
namespace SmartInput.Core.Updates;

public sealed record UpdateRunStatus(
    UpdateRunState State,
    UpdateTarget? Target,
    long BytesReceived = 0,
    UpdateRunFailure Failure = UpdateRunFailure.None,
    int? ExitCode = null,
    string? LogPath = null)
{
    public static UpdateRunStatus Idle { get; } = new(UpdateRunState.Idle, null);

    /// <summary>
    /// These three states have an external step in flight; UpdateRunMachine refuses new offers
    /// while any is set.
    /// </summary>
    public bool IsBusy => State is UpdateRunState.Downloading
        or UpdateRunState.Verifying
        or UpdateRunState.Installing;

    public UpdateRunAction Action => UpdateRunRules.ActionFor(this);
}

public static class UpdateRunRules
{
    public const int VirusInfectedError = 225;
    public const int VirusDeletedError = 226;
    public const int CancelledError = 1223;

    /// <summary>
    /// With no target there is nothing to act on. Otherwise, for example, Failed with HashFailed
    /// yields Download so the file is fetched again, while Failed with BlockedBySecurity yields
    /// Install to retry the downloaded file; SetupFailed and NewerInstalled yield None.
    /// Downloading, Verifying, Installing, Idle and RestartWindows also yield None.
    /// </summary>
    public static UpdateRunAction ActionFor(UpdateRunStatus status)
    {
        if (status.Target is null) return UpdateRunAction.None;
        return status.State switch
        {
            UpdateRunState.Available => UpdateRunAction.Download,
            UpdateRunState.Ready or UpdateRunState.PermissionRefused
                or UpdateRunState.Cancelled => UpdateRunAction.Install,
            UpdateRunState.RestartFennovo => UpdateRunAction.RestartFennovo,
            UpdateRunState.Failed => status.Failure switch
            {
                UpdateRunFailure.DownloadFailed or UpdateRunFailure.HashFailed
                    or UpdateRunFailure.SignatureFailed => UpdateRunAction.Download,
                UpdateRunFailure.BlockedBySecurity or UpdateRunFailure.LaunchFailed =>
                    UpdateRunAction.Install,
                _ => UpdateRunAction.None,
            },
            _ => UpdateRunAction.None,
        };
    }

    /// <summary>
    /// Any outcome not listed, including ones SetupExitCodes may add later, falls to SetupFailed.
    /// </summary>
    public static (UpdateRunState State, UpdateRunFailure Failure) AfterExit(int exitCode) =>
        SetupExitCodes.Classify(exitCode) switch
        {
            SetupOutcome.Succeeded => (UpdateRunState.RestartFennovo, UpdateRunFailure.None),
            SetupOutcome.RestartRequired => (UpdateRunState.RestartWindows, UpdateRunFailure.None),
            SetupOutcome.Cancelled => (UpdateRunState.Cancelled, UpdateRunFailure.None),
            SetupOutcome.PermissionRefused => (UpdateRunState.PermissionRefused, UpdateRunFailure.None),
            SetupOutcome.NewerInstalled => (UpdateRunState.Failed, UpdateRunFailure.NewerInstalled),
            _ => (UpdateRunState.Failed, UpdateRunFailure.SetupFailed),
        };

    /// <summary>
    /// For example 1223 maps to PermissionRefused with no failure, whose action is Install so the
    /// user can retry; 225 or 226 map to BlockedBySecurity; any other code is LaunchFailed.
    /// </summary>
    public static (UpdateRunState State, UpdateRunFailure Failure) AfterStartError(int win32Error) =>
        win32Error switch
        {
            VirusInfectedError or VirusDeletedError =>
                (UpdateRunState.Failed, UpdateRunFailure.BlockedBySecurity),
            CancelledError => (UpdateRunState.PermissionRefused, UpdateRunFailure.None),
            _ => (UpdateRunState.Failed, UpdateRunFailure.LaunchFailed),
        };
}
