using SmartInput.Core.Diagnostics;

namespace SmartInput.App.Services.Updates;

/// <summary>
/// Runs the update checks, the user's and the automatic one after start, records when the feed
/// was read, and holds the release on offer: <see cref="PendingChanged"/> tells the installer of
/// each new one (null when the app is up to date).
/// </summary>
internal sealed class UpdateCheckCoordinator
{
    private readonly IUpdateService _service;
    private readonly UpdateCheckStateStore _state;
    private readonly UpdateCheckSchedule _schedule;
    private readonly string _version;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <param name="delay">The wait before the automatic check; null is <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.</param>
    public UpdateCheckCoordinator(
        IUpdateService service, UpdateCheckStateStore state, UpdateCheckSchedule schedule, string version,
        Func<TimeSpan, CancellationToken, Task>? delay)
    {
        _service = service;
        _state = state;
        _schedule = schedule;
        _version = version;
        _delay = delay ?? Task.Delay;
    }

    public event Action<UpdateRelease?>? PendingChanged;

    /// <summary>The release the last successful check found, or null.</summary>
    public UpdateRelease? Pending { get; private set; }

    public Task<UpdateCheckResult> CheckNowAsync(bool includePreview) => CheckAsync(includePreview, CancellationToken.None);

    /// <summary>
    /// The automatic check: only when it is on and due, and only after the start has settled;
    /// the settings are read again after the wait, so a change made meanwhile counts.
    /// </summary>
    public async Task<UpdateCheckResult> RunStartupCheckAsync(
        Func<bool> automatic, Func<bool> includePreview, CancellationToken cancellationToken)
    {
        var notChecked = new UpdateCheckResult(UpdateCheckStatus.NotChecked, _version);
        if (!automatic() || !_schedule.IsDue(_state.Read()))
            return notChecked;
        await _delay(UpdateCheckSchedule.StartupDelay, cancellationToken);
        return automatic() ? await CheckAsync(includePreview(), cancellationToken) : notChecked;
    }

    private async Task<UpdateCheckResult> CheckAsync(bool includePreview, CancellationToken cancellationToken)
    {
        var result = await _service.CheckAsync(includePreview, cancellationToken);
        DiagnosticLog.Write("Updates", $"Check status={result.Status} failure={result.Failure} release={result.Release?.Version ?? "-"}");
        if (result.Status == UpdateCheckStatus.CheckFailed)
            return result;

        _state.Update(state => state with { LastCheckedUtc = _schedule.Now });
        var pending = result.Status == UpdateCheckStatus.UpdateAvailable ? result.Release : null;
        if (pending != Pending)
        {
            Pending = pending;
            PendingChanged?.Invoke(pending);
        }

        return result;
    }
}
