using System.Diagnostics;
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.EnvironmentProbe.Tests;

/// <summary>The built probe run as a child process against the UI Automation stand-in.</summary>
public class ProbeProcessTests
{
    private static readonly EnvironmentObservationOptions Options = EnvironmentObservationOptions.Default;
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);
    private const int Generation = 7;

    private static readonly EnvironmentTokens Tokens = new()
    {
        ObserverSessionId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000005"),
        HelperGeneration = Generation, FocusEpoch = 1, SurfaceEpoch = 1, ObservedChangeSequence = 0, RequestId = 5
    };

    private static async Task Run(Func<Process, Task> exchange)
    {
        var textFile = Path.GetTempFileName();
        File.WriteAllText(textFile, "hello world");
        // DOTNET_HOST_PATH names the dotnet running the tests. Otherwise the one on PATH is used.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SmartInput.EnvironmentProbe.dll"));
        start.Environment["SMARTINPUT_UIA_STANDIN_TEXT_FILE"] = textFile;
        using var probe = Process.Start(start)!;
        try
        {
            var hello = await Read(probe);
            // Hello carries generation 0. Generation applies only to the frames the test sends
            // afterwards.
            Assert.Equal((ProbeMessageKind.Hello, 0), (hello.MessageKind, hello.HelperGeneration));
            Assert.NotEmpty(ProbeFrameCodec.DecodePayload<HelloPayload>(hello, Options).ProbeExecutableVersion);
            await Write(probe, ProbeMessageKind.HelloAccepted, 0, new HelloAcceptedPayload { AcceptedProtocolVersion = 1 });

            await exchange(probe);

            Assert.True(probe.WaitForExit(Deadline));
            // Standard error becomes the failure message when the exit code is not 0.
            Assert.True(probe.ExitCode == 0, probe.StandardError.ReadToEnd());
        }
        finally
        {
            // A probe still running after a failed assertion is killed so it does not outlive the
            // test.
            if (!probe.HasExited)
                probe.Kill();
            File.Delete(textFile);
        }
    }

    /// <summary>
    /// Every read is bounded by the deadline, so a silent probe fails the test instead of hanging
    /// it.
    /// </summary>
    private static Task<ProbeFrame> Read(Process probe) =>
        ProbeFrameCodec.ReadFrameAsync(probe.StandardOutput.BaseStream, Options, default).WaitAsync(Deadline);

    private static Task Write<T>(Process probe, ProbeMessageKind kind, int requestId, T payload) =>
        ProbeFrameCodec.WriteFrameAsync(probe.StandardInput.BaseStream,
            ProbeFrameCodec.EncodePayload(Generation, requestId, kind, payload, Options), Options, default);

    [Fact]
    public Task The_probe_answers_a_request_with_the_focused_field_and_stops_on_request() => Run(async probe =>
    {
        // Request id 5 matches Tokens.RequestId and must come back on the reply.
        await Write(probe, ProbeMessageKind.ProbeRequest, 5, new ProbeRequestPayload { Mode = ObservationMode.ComputeAssessment, Tokens = Tokens });
        var reply = await Read(probe);
        Assert.Equal((ProbeMessageKind.ProbeResult, Generation, 5), (reply.MessageKind, reply.HelperGeneration, reply.RequestId));
        var snapshot = ProbeFrameCodec.DecodePayload<ProbeResultPayload>(reply, Options).Snapshot;
        Assert.Equal(Tokens, snapshot.Tokens);
        Assert.Equal((IdentityStrength.Verified, FieldRole.GeneralText, Editability.Editable, AssessmentKind.Assessment),
            (snapshot.IdentityStrength, snapshot.Role, snapshot.Editability, snapshot.Assessment.Kind));
        Assert.True(snapshot.Assessment.ContentReadsPermitted);

        await Write(probe, ProbeMessageKind.Stop, 0, new StopPayload());
        Assert.Equal(ProbeMessageKind.Stopped, (await Read(probe)).MessageKind);
    });

    [Fact]
    public Task A_clean_close_of_its_input_ends_the_probe_with_exit_code_0() =>
        Run(probe =>
        {
            // Closing standard input without sending Stop must still end the probe with exit code
            // 0.
            probe.StandardInput.Close();
            return Task.CompletedTask;
        });
}
