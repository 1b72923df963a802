/*
 * Carries probe messages over a byte stream as frames: a 4-byte little-endian length prefix
 * followed by that many bytes of UTF-8 JSON holding a ProbeFrame. WriteFrameAsync checks the size
 * limit, writes the prefix and body, then flushes. ReadFrameAsync reads and validates the prefix,
 * reads exactly the declared bytes, deserializes the frame and checks its protocol version. The
 * frame holds its typed body as a JSON element: EncodePayload builds that element from a record
 * such as ProbeRequestPayload, and DecodePayload turns it back into one. Every protocol failure
 * surfaces as ProbeProtocolException, tagged with a FailureKind.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmartInput.Core.Environments.Protocol;

public sealed record ProbeRequestPayload
{
    public required ObservationMode Mode { get; init; }

    public required EnvironmentTokens Tokens { get; init; }
}

public sealed record ProbeResultPayload
{
    public required TypingEnvironmentSnapshot Snapshot { get; init; }

    public int SurfaceSerial { get; init; }
}

public sealed record InvalidatePayload
{
    public required int SubscriptionGeneration { get; init; }

    public string? LastObservedSurfaceToken { get; init; }
}

public sealed record ContextChangedPayload
{
    public required ContextChangeKind Kind { get; init; }

    public required long ChangeEventCount { get; init; }
}

/// <summary>
/// Stop and Stopped carry no fields, so their bodies serialize as empty JSON objects.
/// </summary>
public sealed record StopPayload;

public sealed record StoppedPayload;

/// <summary>
/// FailureKind lets callers branch on the cause without parsing the message text.
/// </summary>
public sealed class ProbeProtocolException : Exception
{
    public ProbeProtocolFailureKind FailureKind { get; }

    public ProbeProtocolException(
        ProbeProtocolFailureKind failureKind,
        string message
    )
        : base(message)
    {
        FailureKind = failureKind;
    }
}

public static class ProbeFrameCodec
{
    public const int CurrentProtocolVersion = 1;

    /// <summary>
    /// Enums travel as camelCase names rather than integers, and Strict number handling rejects
    /// numbers written as quoted strings. A fresh options instance is built on every call, with the
    /// configured MaxJsonDepth.
    /// </summary>
    private static JsonSerializerOptions CreateOptions(int maxDepth)
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
            MaxDepth = maxDepth,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict
        };
    }

    public static async Task WriteFrameAsync(
        Stream stream,
        ProbeFrame frame,
        EnvironmentObservationOptions options,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(options);

        var payload = JsonSerializer.SerializeToUtf8Bytes(frame, CreateOptions(options.MaxJsonDepth));
        // The limit is checked before anything is written, so an oversized frame leaves the stream
        // untouched.
        if (payload.Length > options.MaxFramePayloadBytes)
        {
            throw new ProbeProtocolException(
                ProbeProtocolFailureKind.OversizedPayload,
                $"Frame payload of {payload.Length} bytes exceeds the {options.MaxFramePayloadBytes}-byte limit."
            );
        }

        Span<byte> lengthBuffer = stackalloc byte[sizeof(int)];
        // Example: a 300-byte payload (0x12C) gives the prefix bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(lengthBuffer, payload.Length);
        await stream.WriteAsync(lengthBuffer.ToArray(), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<ProbeFrame> ReadFrameAsync(
        Stream stream,
        EnvironmentObservationOptions options,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(options);

        var lengthBuffer = new byte[sizeof(int)];
        var readCount = await ReadExactAsync(stream, lengthBuffer, cancellationToken).ConfigureAwait(false);
        // Zero bytes means the stream ended cleanly between frames, whereas one to three bytes
        // means it ended partway through a prefix.
        if (readCount == 0)
        {
            throw new ProbeProtocolException(
                ProbeProtocolFailureKind.StreamClosed,
                "The pipe was closed before a frame length arrived."
            );
        }
        if (readCount < lengthBuffer.Length)
        {
            throw new ProbeProtocolException(
                ProbeProtocolFailureKind.TruncatedFrame,
                "The frame length prefix was truncated."
            );
        }

        var declaredLength = BinaryPrimitives.ReadInt32LittleEndian(lengthBuffer);
        // The range is checked before the buffer is allocated, so a declared length never sizes an
        // allocation above MaxFramePayloadBytes. A zero-length frame is rejected as well.
        if (declaredLength <= 0 || declaredLength > options.MaxFramePayloadBytes)
        {
            throw new ProbeProtocolException(
                ProbeProtocolFailureKind.InvalidLength,
                $"Declared frame length {declaredLength} is outside the valid 1..{options.MaxFramePayloadBytes} range."
            );
        }

        var payload = new byte[declaredLength];
        var payloadRead = await ReadExactAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        if (payloadRead < declaredLength)
        {
            throw new ProbeProtocolException(
                ProbeProtocolFailureKind.TruncatedFrame,
                "The frame payload was shorter than its declared length."
            );
        }

        ProbeFrame frame;
        try
        {
            // A body consisting of the JSON literal null deserializes to null and is reported as
            // MalformedJson.
            frame = JsonSerializer.Deserialize<ProbeFrame>(payload, CreateOptions(options.MaxJsonDepth))
                ?? throw new ProbeProtocolException(
                    ProbeProtocolFailureKind.MalformedJson,
                    "Frame payload deserialized to null."
                );
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught here, so the null case above propagates with its own
            // kind.
            throw new ProbeProtocolException(ClassifyJsonFailure(ex), "Frame payload was not valid JSON: " + ex.Message);
        }

        // The version is checked only after the whole frame has been parsed, so a version mismatch
        // is reported separately from malformed JSON.
        if (frame.ProtocolVersion != CurrentProtocolVersion)
        {
            throw new ProbeProtocolException(
                ProbeProtocolFailureKind.UnsupportedProtocolVersion,
                $"Frame declared protocol version {frame.ProtocolVersion}, expected {CurrentProtocolVersion}."
            );
        }

        return frame;
    }

    public static T DecodePayload<T>(ProbeFrame frame, EnvironmentObservationOptions options)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(options);

        try
        {
            // The element's raw text is parsed again as T with the same options, so depth and enum
            // rules apply to the body as well as to the frame.
            return JsonSerializer.Deserialize<T>(frame.Payload.GetRawText(), CreateOptions(options.MaxJsonDepth))
                ?? throw new ProbeProtocolException(
                    ProbeProtocolFailureKind.MalformedJson,
                    "Frame payload body deserialized to null."
                );
        }
        catch (JsonException ex)
        {
            throw new ProbeProtocolException(
                ClassifyJsonFailure(ex),
                "Frame payload body was invalid: " + ex.Message
            );
        }
    }

    private static ProbeProtocolFailureKind ClassifyJsonFailure(JsonException ex)
    {
        // The kind is picked from the serializer's message text: a message containing "could not
        // be converted" maps to InvalidEnumValue, and any other message maps to MalformedJson.
        if (!ex.Message.Contains("could not be converted", StringComparison.OrdinalIgnoreCase))
        {
            return ProbeProtocolFailureKind.MalformedJson;
        }

        return ProbeProtocolFailureKind.InvalidEnumValue;
    }

    public static ProbeFrame EncodePayload<T>(
        int helperGeneration,
        int requestId,
        ProbeMessageKind kind,
        T payloadBody,
        EnvironmentObservationOptions options
    )
    {
        ArgumentNullException.ThrowIfNull(options);

        // Stamping CurrentProtocolVersion means the receiving ReadFrameAsync accepts the frame,
        // provided both sides use the same constant.
        var element = JsonSerializer.SerializeToElement(payloadBody, CreateOptions(options.MaxJsonDepth));
        return new ProbeFrame
        {
            ProtocolVersion = CurrentProtocolVersion,
            HelperGeneration = helperGeneration,
            RequestId = requestId,
            MessageKind = kind,
            Payload = element
        };
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than requested, so this loops until the buffer is full. It
    /// returns the count actually read, which is short only when the stream ends, and callers use
    /// that count to tell a clean close from truncation.
    /// </summary>
    private static async Task<int> ReadExactAsync(
        Stream stream,
        byte[] buffer,
        CancellationToken cancellationToken
    )
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var read = await stream.ReadAsync(
                buffer.AsMemory(totalRead, buffer.Length - totalRead),
                cancellationToken
            ).ConfigureAwait(false);
            // A zero-byte read means the stream has ended, and further reads would not fill the
            // buffer.
            if (read == 0)
            {
                break;
            }

            totalRead += read;
        }

        return totalRead;
    }
}
