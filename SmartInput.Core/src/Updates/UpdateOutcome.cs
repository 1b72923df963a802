namespace SmartInput.Core.Updates;

/// <summary>
/// What an earlier setup run came to, read from its marker and its result file: the kind, the
/// marker and result it was judged from, and what of it carries into the update page.
/// </summary>
public sealed record UpdateOutcome(UpdateOutcomeKind Kind, PendingUpdateMarker? Marker, SetupResultFile? Result)
{
    /// <summary>No setup was pending.</summary>
    public static UpdateOutcome None { get; } = new(UpdateOutcomeKind.None, null, null);

    /// <summary>The version the setup was meant to install.</summary>
    public string? Version => Marker?.ExpectedVersion;

    /// <summary>
    /// Whether the outcome is final, so its marker can go: not while nothing is known yet (a setup
    /// still running) or while Windows still has to restart to finish the update.
    /// </summary>
    public bool IsSettled => Kind is not (UpdateOutcomeKind.None or UpdateOutcomeKind.InProgress
        or UpdateOutcomeKind.UpdatedRestartPending);

    /// <summary>
    /// Whether the setup ran and the update did not finish: permission refused, setup cancelled or
    /// failed, or no result long after it started (Windows restarted during it).
    /// </summary>
    public bool DidNotFinish => Kind is UpdateOutcomeKind.PermissionRefused or UpdateOutcomeKind.Cancelled
        or UpdateOutcomeKind.Failed or UpdateOutcomeKind.Unknown;

    /// <summary>
    /// The run's end as the update page continues it, for a result the page still has to act on:
    /// a Windows restart to finish, or a failed setup with its exit code and log.
    /// </summary>
    public UpdateRunCarry? Carry => Kind switch
    {
        UpdateOutcomeKind.UpdatedRestartPending => new UpdateRunCarry(
            Version!, UpdateRunState.RestartWindows, UpdateRunFailure.None, Result?.ExitCode, Marker!.LogPath),
        UpdateOutcomeKind.Failed => new UpdateRunCarry(
            Version!, UpdateRunState.Failed, UpdateRunFailure.SetupFailed, Result?.ExitCode, Marker!.LogPath),
        _ => null,
    };

    /// <summary>
    /// Whether the app should open its window to tell the outcome: a finished update the user
    /// started from the window, or a setup that failed or was refused, within a day of its start.
    /// </summary>
    public bool ShowsWindow(DateTimeOffset now)
        => IsSettled && Marker is { } marker && now - marker.StartedUtc <= UpdateOutcomeRules.ShowWindowFor
           && (marker.WindowVisible || Kind is UpdateOutcomeKind.Failed or UpdateOutcomeKind.PermissionRefused
               or UpdateOutcomeKind.Damaged);
}

/// <summary>Judges a pending setup from its marker, its result file and the running version.</summary>
public static class UpdateOutcomeRules
{
    /// <summary>How long a setup without a result may still be running.</summary>
    public static TimeSpan InProgressFor { get; } = TimeSpan.FromMinutes(30);

    /// <summary>How long after a setup started its outcome may still open the window.</summary>
    public static TimeSpan ShowWindowFor { get; } = TimeSpan.FromDays(1);

    public static UpdateOutcome Classify(
        PendingUpdateMarker.ReadState state, PendingUpdateMarker? marker, SetupResultFile? result,
        string installedVersion, DateTimeOffset now)
    {
        if (state == PendingUpdateMarker.ReadState.NoMarker)
            return UpdateOutcome.None;
        if (state == PendingUpdateMarker.ReadState.Damaged || marker is null
            || !SemanticVersion.TryParse(marker.ExpectedVersion, out var expected))
            return new(UpdateOutcomeKind.Damaged, marker, result);

        // A running version that cannot be read counts as not yet the expected one.
        int order = SemanticVersion.TryParse(installedVersion, out var running) ? running!.CompareTo(expected) : -1;
        if (order > 0)
            return new(UpdateOutcomeKind.Superseded, marker, result);
        if (result is null)
        {
            // The running version is the one the setup installed: it finished, whatever it wrote.
            if (order == 0)
                return new(UpdateOutcomeKind.Updated, marker, null);
            return new(now - marker.StartedUtc < InProgressFor ? UpdateOutcomeKind.InProgress : UpdateOutcomeKind.Unknown,
                marker, null);
        }

        var kind = SetupExitCodes.Classify(result.ExitCode) switch
        {
            SetupOutcome.Succeeded => UpdateOutcomeKind.Updated,
            // Once this process runs the new version, Windows has restarted since.
            SetupOutcome.RestartRequired => order == 0 ? UpdateOutcomeKind.Updated : UpdateOutcomeKind.UpdatedRestartPending,
            SetupOutcome.Cancelled => UpdateOutcomeKind.Cancelled,
            SetupOutcome.PermissionRefused => UpdateOutcomeKind.PermissionRefused,
            SetupOutcome.NewerInstalled => UpdateOutcomeKind.NewerInstalled,
            _ => UpdateOutcomeKind.Failed,
        };
        return new(kind, marker, result);
    }
}
