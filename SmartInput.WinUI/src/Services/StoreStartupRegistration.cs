using SmartInput.App.Services;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Text.Localization;
using global::Windows.ApplicationModel;

namespace SmartInput.WinUI.Services;

// StartupTask starts a Store app at sign-in. The package declares the task; its
// state is read from Windows each time.
internal sealed class StoreStartupRegistration
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A null preference only reads the state and changes nothing.
    /// </summary>
    public StartupRegistrationResult Synchronize(bool? preference) =>
        preference is not null ? SetEnabled(preference.Value) : GetStatus();

    public StartupRegistrationResult GetStatus() =>
        Run(async () => Describe((await StartupTask.GetAsync(Edition.StartupTaskId)).State),
            MessageKey.StartupStatusUnreadable);

    public StartupRegistrationResult SetEnabled(bool enabled) => Run(async () =>
    {
        var task = await StartupTask.GetAsync(Edition.StartupTaskId);
        var state = task.State;
        // Only a plain Disabled state is asked to enable; other off states, set by the user or by
        // policy, are left as they are.
        if (enabled && state == StartupTaskState.Disabled)
            state = await task.RequestEnableAsync();
        else if (!enabled && state == StartupTaskState.Enabled)
        {
            task.Disable();
            // Disable is not awaited, so the state is read again at once.
            state = task.State;
        }
        var result = Describe(state);
        // A state that does not match the request, such as one set by the user or
        // by policy, is reported as it is but not as a success.
        return result.IsEnabled == enabled ? result : result with { Succeeded = false };
    }, enabled ? MessageKey.StartupEnableFailed : MessageKey.StartupEntryStillActive);

    /// <summary>
    /// Policy states still count as a successful read; an unknown state is a failure.
    /// </summary>
    internal static StartupRegistrationResult Describe(StartupTaskState state) => state switch
    {
        StartupTaskState.Enabled => new(true, true, MessageText.Get(MessageKey.StartupStartsHidden)),
        StartupTaskState.Disabled => new(false, true, MessageText.Get(MessageKey.StartupOff)),
        StartupTaskState.DisabledByUser => new(false, true, MessageText.Get(MessageKey.StartupOff)),
        StartupTaskState.EnabledByPolicy => new(true, true, MessageText.Get(MessageKey.StartupStartsHidden)),
        StartupTaskState.DisabledByPolicy => new(false, true, MessageText.Get(MessageKey.StartupOff)),
        _ => new(false, false, MessageText.Get(MessageKey.StartupStatusUnreadable)),
    };

    // Off the caller's thread and bounded: the query returns at once, but
    // RequestEnableAsync waits on the user's answer and this runs from the UI.
    private static StartupRegistrationResult Run(Func<Task<StartupRegistrationResult>> call,
        MessageKey failure)
    {
        try
        {
            var task = Task.Run(call);
            // On timeout the call keeps running in the background and its result is dropped.
            if (task.Wait(Timeout)) return task.Result;
            DiagnosticLog.Write("Startup", "StartupTask did not answer in time");
        }
        // A failure arrives wrapped in an AggregateException; only its type and
        // HRESULT are logged.
        catch (AggregateException aggregate)
        {
            DiagnosticLog.Write("Startup", $"StartupTask failed: "
                + $"{aggregate.InnerException?.GetType().FullName} "
                + $"(0x{aggregate.InnerException?.HResult ?? 0:X8})");
        }
        // Reached on timeout or failure; it reports startup as off and unsuccessful.
        return new StartupRegistrationResult(false, false, MessageText.Get(failure));
    }
}
