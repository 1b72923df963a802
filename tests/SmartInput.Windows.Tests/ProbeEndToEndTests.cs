using System.Diagnostics;
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;
using SmartInput.Windows.Environments;

namespace SmartInput.Windows.Tests;

/// <summary>
/// The real probe (over the UI Automation stand-in) behind the real host and observer.
/// The stand-in's focused text is the file named by SMARTINPUT_UIA_STANDIN_TEXT_FILE.
/// </summary>
[Collection("Probe process")]
public sealed class ProbeEndToEndTests : IDisposable
{
    private readonly string _textFile = Path.Combine(Path.GetTempPath(), $"probe-text-{Guid.NewGuid():N}.txt");

    public ProbeEndToEndTests()
    {
        File.WriteAllText(_textFile, "hello");
        // This variable is process-wide, and the probe started later inherits it. Sharing the
        // "Probe process" collection keeps these tests from running in parallel.
        Environment.SetEnvironmentVariable("SMARTINPUT_UIA_STANDIN_TEXT_FILE", _textFile);
    }

    public void Dispose() => File.Delete(_textFile);

    /// <summary>The built probe, found from the test's own output folder (…/bin/{Configuration}/{tfm}/).</summary>
    private static string ProbePath()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // The parent of the output folder is named after the configuration, and the probe is
        // looked up under that same configuration.
        var configuration = output.Parent!.Name;
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "SmartInput.slnx"))) root = root.Parent!;
        return Path.Combine(root.FullName, "SmartInput.EnvironmentProbe", "bin", configuration, "net10.0", "SmartInput.EnvironmentProbe.exe");
    }

    [Fact]
    public async Task The_observer_reads_the_focused_field_follows_its_changes_and_stops_the_probe_cleanly()
    {
        var log = new List<string>();
        var handle = EnvironmentObserverComposition.TryCreate(
            null, false, ProbePath(), line => { lock (log) log.Add(line); }, null, new NoFocusSignals(), new AvailableSession())!;
        await handle.StartAsync(default);

        await WaitUntil(() => handle.Client.Current.Assessment.Kind == AssessmentKind.Assessment);
        var first = handle.Client.Current;
        Assert.Equal(FieldRole.GeneralText, first.Role);
        Assert.True(first.Assessment.ContentReadsPermitted);

        var changed = Path.ChangeExtension(_textFile, ".new");
        File.WriteAllText(changed, "hello world");
        // Writing a side file and moving it over the original swaps the text in one step, so the
        // probe never reads a partly written file.
        File.Move(changed, _textFile, overwrite: true);
        await WaitUntil(() => handle.Client.Current.Tokens.ObservedChangeSequence > first.Tokens.ObservedChangeSequence);

        await handle.DisposeAsync();
        await WaitUntil(() => { lock (log) return log.Any(line => line.Contains("wasStopRequested=True") && line.Contains("exitCode=0")); });
    }

    [Fact]
    public async Task A_probe_that_dies_is_started_again_once()
    {
        // Off Windows the built probe has no .exe extension.
        await using var host = new ProbeProcessHost(OperatingSystem.IsWindows() ? ProbePath() : Path.ChangeExtension(ProbePath(), null));
        await host.StartAsync(default);
        var tokens = new EnvironmentTokens { ObserverSessionId = Guid.NewGuid(), HelperGeneration = 1, FocusEpoch = 1, SurfaceEpoch = 0, ObservedChangeSequence = 0, RequestId = 1 };
        Assert.Equal(ProbeOutcomeStatus.Succeeded, (await host.ProbeAsync(ObservationMode.ComputeAssessment, tokens)).Status);

        // Killing the child outside the host gives it an unrequested exit. The host should then
        // start generation 2 by itself.
        Process.GetProcessById(host.CurrentProcessId!.Value).Kill();
        await WaitUntil(() => host.HelperGeneration == 2 && host.CurrentProcessId is not null);

        Assert.Equal(1, host.RestartCount);
        var again = await host.ProbeAsync(ObservationMode.ComputeAssessment, tokens with { HelperGeneration = 2, RequestId = 2 });
        Assert.Equal(ProbeOutcomeStatus.Succeeded, again.Status);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms and fails after about 10 s of delays. Time spent in the condition is
        // not counted.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(20);
        }
    }

    private sealed class NoFocusSignals : IForegroundSignalSource
    {
        public event EventHandler? FocusHintChanged { add { } remove { } }
    }

    private sealed class AvailableSession : ISessionStateSource
    {
        public SessionAvailability Current => SessionAvailability.Available;
        public event EventHandler<SessionAvailability>? SessionStateChanged { add { } remove { } }
        public void Refresh() { }
    }
}
