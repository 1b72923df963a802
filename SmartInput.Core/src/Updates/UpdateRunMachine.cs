/*
 * Tracks a single update through offer, download, verification, install and outcome, keeping the
 * current UpdateRunStatus plus an optional carried result as its state. Each step method checks
 * the current State, or the Action that UpdateRunRules derives from it, and returns false without
 * changing anything when the step does not apply, so a late or repeated callback is ignored.
 * Accepted steps go through Set, so a true result always means the status changed. A result given
 * to CarryOver waits in _carry until the next Offer, which either applies it to a matching version
 * or drops it.
 */
namespace SmartInput.Core.Updates;

public sealed class UpdateRunMachine
{
    /// <summary>
    /// Held between CarryOver and the next Offer that gets past its busy/cancelled guard; it is
    /// applied at most once.
    /// </summary>
    private UpdateRunCarry? _carry;

    public UpdateRunStatus Status { get; private set; } = UpdateRunStatus.Idle;

    /// <remarks>Called after every check.</remarks>
    public bool Offer(UpdateTarget? target)
    {
        // A busy run is never replaced mid-step, and Cancelled/PermissionRefused keep their
        // Install action open until the user acts, so a fresh check cannot overwrite them; the
        // carry stays pending in these cases.
        if (Status.IsBusy || Status.State is UpdateRunState.Cancelled or UpdateRunState.PermissionRefused) return false;
        var carry = _carry;
        _carry = null;
        if (target is null) return Set(UpdateRunStatus.Idle);
        // Re-offering the target already shown leaves its progress or result alone instead of
        // resetting it to Available.
        if (Status.Target == target && Status.State is not UpdateRunState.Idle) return false;
        // Version match is ordinal and exact, so a carried result reappears only for the same
        // release; BytesReceived restarts at 0.
        if (carry is not null && string.Equals(carry.Version, target.Version, StringComparison.Ordinal))
            return Set(new UpdateRunStatus(carry.State, target, 0, carry.Failure, carry.ExitCode, carry.LogPath));
        return Set(new UpdateRunStatus(UpdateRunState.Available, target));
    }

    /// <remarks>Only a pending restart result or a wording-safe failure survives a reopen.</remarks>
    public bool CarryOver(UpdateRunCarry carry)
    {
        // Accepted only before any target has been offered, so it cannot overwrite a live run.
        if (Status.State is not UpdateRunState.Idle || Status.Target is not null) return false;
        if (carry.State is not (UpdateRunState.RestartFennovo or UpdateRunState.RestartWindows
            or UpdateRunState.Failed)) return false;
        // Of the failures, only SetupFailed is carried; others are dropped so the next Offer
        // starts at Available.
        if (carry.State is UpdateRunState.Failed && carry.Failure is not UpdateRunFailure.SetupFailed)
            return false;
        _carry = carry;
        return true;
    }

    public bool BeginDownload()
    {
        // Download is the action for Available and for download, hash or signature failures, so
        // this also serves as retry; it requires a target.
        if (Status.Action is not UpdateRunAction.Download) return false;
        return Set(Status with
        {
            State = UpdateRunState.Downloading, Failure = UpdateRunFailure.None, ExitCode = null,
        });
    }

    public bool Progress(long bytesReceived) =>
        Status.State is UpdateRunState.Downloading &&
        Set(Status with { BytesReceived = bytesReceived });

    /// <remarks>Back to Available, not Idle, so Cancel can tell two kinds of dismissal apart.</remarks>
    public bool DownloadCancelled()
    {
        if (Status.State is not UpdateRunState.Downloading) return false;
        return Set(Status with { State = UpdateRunState.Available });
    }

    public bool DownloadFailed(UpdateRunFailure failure)
    {
        if (Status.State is not UpdateRunState.Downloading) return false;
        return Set(Status with { State = UpdateRunState.Failed, Failure = failure });
    }

    public bool BeginVerify()
    {
        // Besides the normal path from Downloading, an idle state whose action is Install (Ready,
        // Cancelled, PermissionRefused, or a security or launch failure) may verify the file again
        // before installing.
        if (Status.State is not UpdateRunState.Downloading &&
            !(Status.IsBusy is false && Status.Action is UpdateRunAction.Install)) return false;
        return Set(Status with
        {
            State = UpdateRunState.Verifying, Failure = UpdateRunFailure.None, ExitCode = null,
        });
    }

    public bool Verified()
    {
        if (Status.State is not UpdateRunState.Verifying) return false;
        // Target is non-null on the normal paths because ActionFor yields no Download or Install
        // action without one; the count is pinned to the full size.
        return Set(Status with { State = UpdateRunState.Ready, BytesReceived = Status.Target!.Size });
    }

    public bool Rejected(UpdateRunFailure failure)
    {
        if (Status.State is not UpdateRunState.Verifying) return false;
        // Zeroing BytesReceived shows the rejected file as not kept.
        return Set(Status with { State = UpdateRunState.Failed, Failure = failure, BytesReceived = 0 });
    }

    public bool BeginInstall(string logPath)
    {
        // Same entry rule as BeginVerify: Ready, or any idle state whose action is Install.
        if (Status.State is not UpdateRunState.Ready
            && !(Status.IsBusy is false && Status.Action is UpdateRunAction.Install)) return false;
        return Set(Status with
        {
            State = UpdateRunState.Installing, Failure = UpdateRunFailure.None, ExitCode = null,
            LogPath = logPath,
        });
    }

    public bool StartFailed(int win32Error)
    {
        if (Status.State is not UpdateRunState.Installing) return false;
        var (state, failure) = UpdateRunRules.AfterStartError(win32Error);
        // ExitCode holds the Win32 error here, not a setup exit code.
        return Set(Status with { State = state, Failure = failure, ExitCode = win32Error });
    }

    /// <summary>
    /// ExitCode stays null, as BeginInstall left it.
    /// </summary>
    public bool LaunchRefused() =>
        Status.State is UpdateRunState.Installing && Set(Status with
        {
            State = UpdateRunState.Failed, Failure = UpdateRunFailure.LaunchFailed,
        });

    public bool SetupExited(int exitCode)
    {
        if (Status.State is not UpdateRunState.Installing) return false;
        var (state, failure) = UpdateRunRules.AfterExit(exitCode);
        return Set(Status with { State = state, Failure = failure, ExitCode = exitCode });
    }

    /// <remarks>A lost external substep fails closed rather than leaving
    /// Installing/Verifying with no owner; a stale step is a no-op.</remarks>
    public bool Fault() => Status.State switch
    {
        UpdateRunState.Downloading => DownloadFailed(UpdateRunFailure.DownloadFailed),
        UpdateRunState.Verifying => Rejected(UpdateRunFailure.DownloadFailed),
        UpdateRunState.Installing => Set(Status with
        {
            State = UpdateRunState.Failed, Failure = UpdateRunFailure.LaunchFailed,
        }),
        _ => false,
    };

    /// <summary>
    /// Replaces the status without any state check or change detection, and leaves _carry
    /// untouched.
    /// </summary>
    public void ShowForVerification(UpdateRunStatus status) => Status = status;

    private bool Set(UpdateRunStatus next)
    {
        // Record value equality, so an identical status counts as no change and the caller gets
        // false.
        if (next == Status) return false;
        Status = next;
        return true;
    }
}
