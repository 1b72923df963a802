using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.Windows.Tests;

/// <summary>
/// The test assembly's entry point, never run by the test host: started as its own program it is
/// a stand-in probe child speaking the frame protocol. It answers ComputeAssessment requests with
/// a snapshot whose reason is "Answered" and exits on a MetadataOnly request, as a crash would.
/// </summary>
public static class ProbeChildProgram
{
    public static async Task<int> Main()
    {
        var options = EnvironmentObservationOptions.Default;
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        await ProbeFrameCodec.WriteFrameAsync(output, ProbeFrameCodec.EncodePayload(
            0, 0, ProbeMessageKind.Hello, new HelloPayload { ProbeExecutableVersion = "0" }, options), options, default);
        var generation = (await ProbeFrameCodec.ReadFrameAsync(input, options, default)).HelperGeneration;
        while (true)
        {
            var frame = await ProbeFrameCodec.ReadFrameAsync(input, options, default);
            if (frame.MessageKind == ProbeMessageKind.Stop)
                return 0;
            var request = ProbeFrameCodec.DecodePayload<ProbeRequestPayload>(frame, options);
            if (request.Mode == ObservationMode.MetadataOnly)
                return 3;
            var result = new ProbeResultPayload
            {
                Snapshot = TypingEnvironmentSnapshot.Invalidated(request.Tokens, 0, DateTimeOffset.UtcNow, "Answered"),
                SurfaceSerial = 1
            };
            await ProbeFrameCodec.WriteFrameAsync(output, ProbeFrameCodec.EncodePayload(
                generation, frame.RequestId, ProbeMessageKind.ProbeResult, result, options), options, default);
        }
    }
}
