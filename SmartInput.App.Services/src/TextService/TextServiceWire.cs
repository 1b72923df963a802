/*
 * Defines the framing used to exchange flat string maps with the text service over a stream.
 * WriteAsync calls Encode, which sorts and escapes the fields into LF-terminated key=value lines,
 * then prefixes the UTF-8 bytes with a 4-byte length. ReadAsync reads that length, reads exactly
 * that many bytes, and passes them to Decode. It keeps the result only if the field v equals "1".
 * Any breach of the format (bad key, duplicate key, unknown escape, invalid UTF-8, missing final
 * LF, or size over MaxPayload) turns into null rather than an exception. The one exception is
 * WriteAsync, which throws when Encode fails.
 */
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmartInput.App.Services.TextService;

/// <summary>Length-prefixed key/value frame format for the text service.</summary>
/// <remarks>
/// 4-byte length prefix, then a UTF-8 payload of <c>key=value</c> lines
/// separated by LF (strict UTF-8, no BOM; keys are 1 to 32 lowercase ASCII
/// letters; values escape % \n \r = as %25 %0A %0D %3D). Fields are emitted
/// sorted by ordinal key, so the decoder is a dependency-free <c>Dictionary</c> fill.
/// </remarks>
internal static class TextServiceWire
{
    /// <summary>
    /// 16384 bytes of UTF-8 payload, excluding the 4-byte prefix. Encode, Decode and ReadAsync each
    /// enforce it.
    /// </summary>
    public const int MaxPayload = 16 * 1024;

    /// <summary>Encodes a field set to a framed payload; null when it cannot be encoded.</summary>
    public static byte[]? Encode(IReadOnlyDictionary<string, string> fields)
    {
        var builder = new StringBuilder();

        // Ordinal sorting makes equal field sets produce identical bytes. One invalid key rejects
        // the whole message.
        foreach (var (key, value) in fields.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (!ValidKey(key))
            {
                return null;
            }

            // After escaping, a value holds no LF or '=', so each line splits unambiguously at its
            // first '='. For example, "a=b%" is written as "a%3Db%25".
            builder.Append(key).Append('=').Append(Escape(value)).Append('\n');
        }

        byte[] payload;

        try
        {
            // The strict encoding throws on unpaired surrogates, which the catch turns into null.
            payload = Strict.GetBytes(builder.ToString());
        }
        catch (EncoderFallbackException)
        {
            return null;
        }

        // The limit applies to encoded bytes, not characters, so multi-byte text reaches it
        // sooner.
        return payload.Length <= MaxPayload ? payload : null;
    }

    /// <summary>Decodes a payload into its fields; null when malformed or duplicated.</summary>
    public static Dictionary<string, string>? Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayload)
        {
            return null;
        }

        string text;

        try
        {
            text = Strict.GetString(payload);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var cursor = 0;

        // An empty payload skips the loop and yields an empty dictionary.
        while (cursor < text.Length)
        {
            var newline = text.IndexOf('\n', cursor);

            // Every line, including the last, must end with LF, so trailing text without one
            // rejects the payload.
            if (newline < 0)
            {
                return null;
            }

            var line = text[cursor..newline];
            var equals = line.IndexOf('=');

            if (equals < 0)
            {
                return null;
            }

            var key = line[..equals];

            // A repeated key is treated as malformed, not overwritten.
            if (!ValidKey(key) || fields.ContainsKey(key))
            {
                return null;
            }

            var value = Unescape(line[(equals + 1)..]);

            if (value is null)
            {
                return null;
            }

            fields[key] = value;
            cursor = newline + 1;
        }

        return fields;
    }

    public static async Task WriteAsync(
        Stream stream,
        IReadOnlyDictionary<string, string> fields,
        CancellationToken token)
    {
        var payload = Encode(fields) ?? throw new InvalidDataException("message cannot be encoded");
        var frame = new byte[4 + payload.Length];
        // The length is written in the machine's native byte order, and ReadAsync reads it back
        // with BitConverter in the same way.
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        // Flushes so the frame is sent at once instead of waiting in a buffer.
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>Reads one versioned payload; null on EOF, malformed frame, or unknown version.</summary>
    public static async Task<Dictionary<string, string>?> ReadAsync(Stream stream, CancellationToken token)
    {
        var head = new byte[4];

        if (!await ReadExactlyAsync(stream, head, token).ConfigureAwait(false))
        {
            return null;
        }

        var length = BitConverter.ToInt32(head, 0);

        // Zero is rejected here even though Decode accepts an empty payload, so a frame must carry
        // at least one byte.
        if (length is <= 0 or > MaxPayload)
        {
            return null;
        }

        var payload = new byte[length];

        if (!await ReadExactlyAsync(stream, payload, token).ConfigureAwait(false))
        {
            return null;
        }

        var fields = Decode(payload);

        // A payload of "v=1\n" passes. One that lacks v, or has "v=2", returns null like a
        // malformed frame.
        return fields is not null && fields.TryGetValue("v", out var version) && version == "1" ? fields : null;
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        var done = 0;

        while (done < buffer.Length)
        {
            // ReadAsync may return fewer bytes than requested, so the loop continues. A 0 means
            // the stream ended mid-frame.
            var read = await stream.ReadAsync(buffer.AsMemory(done), token).ConfigureAwait(false);

            if (read == 0)
            {
                return false;
            }

            done += read;
        }

        return true;
    }

    public static bool ValidKey(string key) =>
        key.Length is > 0 and <= 32 && key.All(c => c is >= 'a' and <= 'z');

    public static string Escape(string value)
    {
        var builder = new StringBuilder(value.Length);

        foreach (var c in value)
        {
            builder.Append(c switch
            {
                '%' => "%25",
                '\n' => "%0A",
                '\r' => "%0D",
                '=' => "%3D",
                _ => c.ToString()
            });
        }

        return builder.ToString();
    }

    /// <summary>Unescapes field values; null on a bare percent or unknown escape.</summary>
    public static string? Unescape(string value)
    {
        var builder = new StringBuilder(value.Length);

        for (var index = 0; index < value.Length; index++)
        {
            var c = value[index];

            if (c != '%')
            {
                builder.Append(c);
                continue;
            }

            // Two characters must follow '%'. For "a%2", index 1 gives 3 >= 3 and the result is
            // null.
            if (index + 2 >= value.Length)
            {
                return null;
            }

            var pair = value.Substring(index + 1, 2);
            // Matching is case-sensitive, so "%0a" is rejected as an unknown escape.
            var decoded = pair switch
            {
                "25" => '%',
                "0A" => '\n',
                "0D" => '\r',
                "3D" => '=',
                _ => '\0'
            };

            // NUL serves as the "unknown" marker because no escape decodes to it.
            if (decoded == '\0')
            {
                return null;
            }

            builder.Append(decoded);
            // Skips the two code characters already consumed.
            index += 2;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Emits no BOM and throws on invalid bytes, so Encode and Decode can catch the fallback
    /// exceptions.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, throwOnInvalidBytes: true);
}
