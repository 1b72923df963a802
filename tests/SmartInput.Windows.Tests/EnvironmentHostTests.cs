using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;
using SmartInput.Windows.Environments;

namespace SmartInput.Windows.Tests;

public sealed class EnvironmentHostTests
{
    // The test assembly's own program (ProbeChildProgram) stands in for the probe; off Windows
    // the composition drops the ".exe".
    private static readonly string ChildExe = Path.Combine(AppContext.BaseDirectory, "SmartInput.Windows.Tests.exe");

    [Fact]
    public async Task OneCrashOfTheProbeRelaunchesItOnce()
    {
        await using var host = new ProbeProcessHost(OperatingSystem.IsWindows() ? ChildExe : Path.ChangeExtension(ChildExe, null));
        await host.StartAsync(default);
        var tokens = new EnvironmentTokens
        {
            ObserverSessionId = Guid.NewGuid(), HelperGeneration = 1, FocusEpoch = 1,
            SurfaceEpoch = 0, ObservedChangeSequence = 0, RequestId = 1
        };

        // Its exit and its closed stream both report the one death.
        var outcome = await host.ProbeAsync(ObservationMode.MetadataOnly, tokens);
        // After the relaunch, wait one second more. A second report of the same death would then
        // show up as generation 3 and two restarts.
        await WaitUntil(() => host.HelperGeneration >= 2);
        await Task.Delay(1000);

        Assert.Equal(ProbeOutcomeStatus.Failed, outcome.Status);
        Assert.Equal(2, host.HelperGeneration);
        Assert.Equal(1, host.RestartCount);
    }

    [Fact]
    public async Task ObserverPublishesTheProbeResultThenTheLockedSession()
    {
        var session = new SessionStandIn();
        await using var observer = EnvironmentObserverComposition.TryCreate(
            null, false, ChildExe, null, null, new FocusStandIn(), session)!;
        await observer.StartAsync(default);

        // Wait for the probe's first answer so the session change lands on a real result, not on
        // the starting state.
        await WaitUntil(() => observer.Client.Current.Assessment.ReasonCodes.Contains("Answered"));
        session.Raise(SessionAvailability.Unavailable);

        // Single: the unavailable session's reason replaces the probe's reason rather than joining
        // it.
        Assert.Equal("DesktopOrSessionUnavailable", Assert.Single(observer.Client.Current.Assessment.ReasonCodes));
    }

    [Fact]
    public void ObservationIsOffInVerificationOrWhenSetOff()
    {
        // An "OFF" setting or verification mode yields no observer at all, not a disabled one.
        Assert.Null(EnvironmentObserverComposition.TryCreate("OFF", false, ChildExe, null, null, null, null));
        Assert.Null(EnvironmentObserverComposition.TryCreate(null, true, ChildExe, null, null, null, null));
    }

    /// <summary>
    /// Only connect state 0 with session flag 1 counts as available, which the test name calls
    /// active and unlocked.
    /// </summary>
    [Theory]
    [InlineData(0, 1, SessionAvailability.Available)]
    [InlineData(0, 0, SessionAvailability.Unavailable)]
    [InlineData(4, 1, SessionAvailability.Unavailable)]
    public void SessionIsAvailableOnlyActiveAndUnlocked(int connectState, int sessionFlags, SessionAvailability expected) =>
        Assert.Equal(expected, WindowsSessionStateSource.From(connectState, sessionFlags));

    /// <summary>
    /// Polls every 20 ms and fails after 10 seconds instead of hanging the run.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(20);
        }
    }

    private sealed class FocusStandIn : IForegroundSignalSource
    {
        public event EventHandler? FocusHintChanged { add { } remove { } }
    }

    private sealed class SessionStandIn : ISessionStateSource
    {
        public SessionAvailability Current { get; private set; }
        public event EventHandler<SessionAvailability>? SessionStateChanged;
        public void Refresh() { }
        /// <summary>
        /// Current is assigned before the event is raised, so handlers that read Current see the
        /// new value.
        /// </summary>
        public void Raise(SessionAvailability availability) => SessionStateChanged?.Invoke(this, Current = availability);
    }
}
