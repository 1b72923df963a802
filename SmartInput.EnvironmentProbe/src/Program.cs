using System.Collections.Immutable;
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.EnvironmentProbe;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = EnvironmentObservationOptions.Default;
        await using Stream stdin = Console.OpenStandardInput();
        await using Stream stdout = Console.OpenStandardOutput();
        // Change notices are written from pool threads while the read loop writes replies, so
        // every frame goes through this gate to keep frames from interleaving on stdout.
        using var writeGate = new SemaphoreSlim(1, 1);
        async Task WriteAsync(ProbeFrame frame)
        {
            await writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await ProbeFrameCodec.WriteFrameAsync(stdout, frame, options, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                writeGate.Release();
            }
        }

        UiaProbeFocusSource? source = null;
        UiaChangeSubscriber? subscriber = null;
        try
        {
            try
            {
                try
                {
                    // If UI Automation cannot be set up, the helper still greets and answers;
                    // every probe then reports ProcessUnavailable instead of the process failing.
                    source = new UiaProbeFocusSource(options);
                    subscriber = new UiaChangeSubscriber(source.Automation);
                }
                catch (Exception)
                {
                    source = null;
                    subscriber = null;
                }

                string version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";
                // The hello is sent with generation 0 and request id 0 because no generation
                // exists until the parent's helloAccepted assigns one.
                await WriteAsync(ProbeFrameCodec.EncodePayload(
                        0,
                        0,
                        ProbeMessageKind.Hello,
                        new HelloPayload { ProbeExecutableVersion = version },
                        options))
                    .ConfigureAwait(false);
                ProbeFrame ack = await ProbeFrameCodec.ReadFrameAsync(
                        stdin,
                        options,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                // Any other first reply ends the handshake with exit code 1; no request is served
                // without acceptance.
                if (ack.MessageKind != ProbeMessageKind.HelloAccepted)
                {
                    await Console.Error.WriteLineAsync($"ProtocolError: expected helloAccepted, got {ack.MessageKind}")
                        .ConfigureAwait(false);
                    return 1;
                }

                int helperGeneration = ack.HelperGeneration;
                var tracker = new ContextChangeTracker(options.RawContextRetentionLimit);
                var notifyPending = 0;
                ProbeOrchestrator? orchestrator = source == null ? null : new ProbeOrchestrator(
                    source,
                    options,
                    tracker,
                    subscriber,
                    kind =>
                    {
                        // Only the first change in a burst schedules a notice; later changes are
                        // dropped until the delay below ends, so each coalescing window sends at
                        // most one contextChanged frame.
                        if (Interlocked.Exchange(ref notifyPending, 1) == 1)
                        {
                            return;
                        }

                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // The kind sent is the one that opened the window, not the latest;
                                // ChangeEventCount is read after the delay so it covers the whole
                                // burst.
                                await Task.Delay(options.TextSelectionEventCoalescing).ConfigureAwait(false);
                                // The flag is cleared before the frame is built, so a change
                                // arriving during encoding or writing starts a new window instead
                                // of being lost.
                                Interlocked.Exchange(ref notifyPending, 0);
                                var payload = new ContextChangedPayload
                                {
                                    Kind = kind,
                                    ChangeEventCount = tracker.ChangeEventCount,
                                };
                                // Pushed notices use request id 0 because they answer no request;
                                // replies echo request.RequestId so the parent can match them.
                                ProbeFrame frame = ProbeFrameCodec.EncodePayload(
                                    helperGeneration,
                                    0,
                                    ProbeMessageKind.ContextChanged,
                                    payload,
                                    options);
                                await WriteAsync(frame).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                            }
                        });
                    });

                while (true)
                {
                    ProbeFrame request;
                    try
                    {
                        request = await ProbeFrameCodec.ReadFrameAsync(stdin, options, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (ProbeProtocolException ex) when (ex.FailureKind == ProbeProtocolFailureKind.StreamClosed)
                    {
                        return 0;
                    }

                    switch (request.MessageKind)
                    {
                        case ProbeMessageKind.Stop:
                        {
                            ProbeFrame stopped = ProbeFrameCodec.EncodePayload(
                                helperGeneration,
                                0,
                                ProbeMessageKind.Stopped,
                                new StoppedPayload(),
                                options);
                            await WriteAsync(stopped).ConfigureAwait(false);
                            // Returning runs the finally block, so the automation subscriber and
                            // source are disposed after Stopped is written.
                            return 0;
                        }

                        case ProbeMessageKind.ProbeRequest:
                        {
                            var payload = ProbeFrameCodec.DecodePayload<ProbeRequestPayload>(request, options);
                            TypingEnvironmentSnapshot snapshot = SafeProbe(orchestrator, payload.Tokens, payload.Mode);
                            var result = new ProbeResultPayload
                            {
                                Snapshot = snapshot,
                                SurfaceSerial = orchestrator?.SurfaceSerial ?? 0,
                            };
                            ProbeFrame resultFrame = ProbeFrameCodec.EncodePayload(
                                helperGeneration,
                                request.RequestId,
                                ProbeMessageKind.ProbeResult,
                                result,
                                options);
                            await WriteAsync(resultFrame).ConfigureAwait(false);
                            break;
                        }

                        // Unknown message kinds are ignored so the loop keeps serving.
                        default:
                            break;
                    }
                }
            }
            catch (ProbeProtocolException ex)
            {
                await Console.Error.WriteLineAsync($"ProtocolError: {ex.FailureKind}").ConfigureAwait(false);
                return 1;
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"Fatal: {ex.GetType().Name}").ConfigureAwait(false);
                return 1;
            }
        }
        finally
        {
            // The subscriber is disposed before the source whose Automation object it was built
            // on.
            subscriber?.Dispose();
            source?.Dispose();
        }
    }

    /// <summary>
    /// Never throws: a missing orchestrator or any probe failure yields an unresolved snapshot, so
    /// one bad probe cannot end the request loop.
    /// </summary>
    private static TypingEnvironmentSnapshot SafeProbe(
        ProbeOrchestrator? orchestrator,
        EnvironmentTokens tokens,
        ObservationMode mode)
    {
        if (orchestrator == null)
        {
            return ProbeOrchestrator.Unresolved(tokens, ObservationStatus.ProcessUnavailable);
        }

        try
        {
            return orchestrator.Probe(tokens, mode);
        }
        catch (Exception)
        {
            return ProbeOrchestrator.Unresolved(tokens, ObservationStatus.ProcessUnavailable);
        }
    }
}
