using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.Windows.Environments;

/// <summary>
/// Builds the environment observer the app runs: the probe host, its client and the Windows
/// focus and session signal sources.
/// </summary>
public static class EnvironmentObserverComposition
{
    /// <summary>
    /// Null when observation is off: in verification, or when <paramref name="setting"/> (the
    /// SMARTINPUT_ENVIRONMENT_OBSERVER variable) is "off". A setting naming an
    /// <see cref="ObservationMode"/> selects it; otherwise the observer computes assessments.
    /// Signal sources left null are the Windows ones.
    /// </summary>
    public static EnvironmentObserverHandle? TryCreate(
        string? setting,
        bool isVerification,
        string probePath,
        Action<string>? diagnosticSink,
        EnvironmentObservationOptions? options,
        IForegroundSignalSource? foregroundSignal,
        ISessionStateSource? sessionState)
    {
        if (isVerification || string.Equals(setting, "off", StringComparison.OrdinalIgnoreCase))
            return null;
        var mode = Enum.TryParse<ObservationMode>(setting, true, out var chosen) ? chosen : ObservationMode.ComputeAssessment;
        // Off Windows the probe's apphost has no ".exe".
        var host = new ProbeProcessHost(
            OperatingSystem.IsWindows() ? probePath : Path.ChangeExtension(probePath, null),
            options: options,
            diagnosticSink: diagnosticSink);
        foregroundSignal ??= new WindowsForegroundSignalSource();
        sessionState ??= new WindowsSessionStateSource();
        var client = new EnvironmentObserverClient(host, foregroundSignal, mode, options, sessionState: sessionState);
        return new EnvironmentObserverHandle(host, client, foregroundSignal, sessionState);
    }
}

/// <summary>
/// The running observer: starts the probe before its client and stops them in reverse order.
/// </summary>
public sealed class EnvironmentObserverHandle : IAsyncDisposable
{
    private readonly ProbeProcessHost _host;
    private readonly IForegroundSignalSource _foregroundSignal;
    private readonly ISessionStateSource _sessionState;

    internal EnvironmentObserverHandle(
        ProbeProcessHost host,
        EnvironmentObserverClient client,
        IForegroundSignalSource foregroundSignal,
        ISessionStateSource sessionState)
    {
        _host = host;
        Client = client;
        _foregroundSignal = foregroundSignal;
        _sessionState = sessionState;
    }

    public EnvironmentObserverClient Client { get; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The host first: a probe the client asks for before the child runs would launch another.
        await _host.StartAsync(cancellationToken).ConfigureAwait(false);
        await Client.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync().ConfigureAwait(false);
        await _host.DisposeAsync().ConfigureAwait(false);
        (_foregroundSignal as IDisposable)?.Dispose();
        (_sessionState as IDisposable)?.Dispose();
    }
}
