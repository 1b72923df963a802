/*
 * Serializes a crash report into indented UTF-8 JSON bytes. The report covers build and process
 * context from CrashContext, typing state, the calling thread, the exception tree, recent
 * breadcrumbs and fault summaries. ToJson builds once with full limits and, if the result exceeds
 * 64 KiB, builds again from trimmed inputs. Build writes the top-level fields in a fixed order and
 * hands off to WriteException and WriteFaults. WriteException recurses through inner exceptions
 * and halves the stack budget at each level.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SmartInput.Core.Diagnostics;

public static class CrashRecordWriter
{
    /// <summary>
    /// Inner exception arrays are written only while depth is below this, so at most six nested
    /// exception levels appear (depths 0 through 5).
    /// </summary>
    private const int MaximumInnerDepth = 5;
    private const int MaximumStackChars = 12_000;

    public static byte[] ToJson(
        CrashContext context,
        string kind,
        string source,
        Exception? exception,
        bool isTerminating,
        DateTimeOffset now,
        int threadId,
        string threadName,
        string typingMode,
        bool typingEnabled,
        IReadOnlyList<(DateTime At, string Name, string? Value)> breadcrumbs,
        IReadOnlyList<FaultSummary> faults,
        bool debugLogOn)
    {
        // The first pass keeps every breadcrumb and fault and allows 12,000 stack characters at
        // the top level.
        byte[] bytes = Build(context, kind, source, exception, isTerminating, now, threadId, threadName,
            typingMode, typingEnabled, breadcrumbs, faults, debugLogOn, MaximumStackChars);
        if (bytes.Length <= 65_536)
            return bytes;

        // The second pass keeps the 16 newest breadcrumbs from the end of the list, the first 16
        // faults and a 2,000-character top-level stack. Its output is returned even if it is still
        // over 65,536 bytes.
        return Build(context, kind, source, exception, isTerminating, now, threadId, threadName,
            typingMode, typingEnabled, breadcrumbs.TakeLast(16).ToList(), faults.Take(16).ToList(), debugLogOn, 2_000);
    }

    private static byte[] Build(
        CrashContext context,
        string kind,
        string source,
        Exception? exception,
        bool isTerminating,
        DateTimeOffset now,
        int threadId,
        string threadName,
        string typingMode,
        bool typingEnabled,
        IReadOnlyList<(DateTime At, string Name, string? Value)> breadcrumbs,
        IReadOnlyList<FaultSummary> faults,
        bool debugLogOn,
        int stackChars)
    {
        using var memory = new MemoryStream();
        // The writer has its own using block so it is disposed, flushing its buffered output into
        // memory, before ToArray reads the stream. The relaxed encoder leaves non-ASCII and
        // HTML-sensitive characters unescaped.
        using (var writer = new Utf8JsonWriter(memory, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            writer.WriteStartObject();
            writer.WriteString("kind", kind);
            writer.WriteString("source", source);
            writer.WriteBoolean("isTerminating", isTerminating);
            writer.WriteString("time", now.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("version", context.Version);
            writer.WriteString("commit", context.Commit);
            writer.WriteString("fileVersion", context.FileVersion);
            writer.WriteString("installKind", context.InstallKind);
            writer.WriteString("os", context.Os);
            writer.WriteString("runtime", context.Runtime);
            writer.WriteNumber("processId", Environment.ProcessId);
            writer.WriteString("processStart", context.ProcessStart.ToString("O", CultureInfo.InvariantCulture));
            // Elapsed time since process start is rounded to one decimal, so 125.46 s becomes
            // 125.5. The systemUptimeSeconds field instead drops leftover milliseconds through
            // integer division.
            writer.WriteNumber("processUptimeSeconds", Math.Round((now - context.ProcessStart).TotalSeconds, 1));
            writer.WriteNumber("systemUptimeSeconds", Environment.TickCount64 / 1000);
            writer.WriteBoolean("startedHidden", context.StartedHidden);
            writer.WriteBoolean("verification", context.IsVerification);
            writer.WriteString("typingMode", typingMode);
            writer.WriteBoolean("typingEnabled", typingEnabled);
            writer.WriteBoolean("debugLogOn", debugLogOn);
            writer.WriteNumber("threadId", threadId);
            writer.WriteString("threadName", threadName ?? "");

            // The exception property is always present and is written as JSON null when there is
            // no exception.
            writer.WritePropertyName("exception");
            if (exception is null)
                writer.WriteNullValue();
            else
                WriteException(writer, exception, 0, stackChars);

            writer.WriteStartArray("breadcrumbs");
            foreach ((DateTime at, string name, string? value) in breadcrumbs)
            {
                writer.WriteStartObject();
                writer.WriteString("at", at.ToString("O", CultureInfo.InvariantCulture));
                writer.WriteString("name", name);
                // A null breadcrumb value leaves out the property rather than writing null.
                if (value is not null) writer.WriteString("value", value);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            WriteFaults(writer, faults);
            writer.WriteEndObject();
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Writes a named array, so the writer must already be inside an object.
    /// </summary>
    public static void WriteFaults(Utf8JsonWriter writer, IReadOnlyList<FaultSummary> faults)
    {
        writer.WriteStartArray("faults");
        foreach (FaultSummary f in faults)
        {
            writer.WriteStartObject();
            writer.WriteString("site", f.Site.ToString());
            writer.WriteString("type", f.TypeName);
            // X8 prints the int's 32-bit two's-complement pattern, so -1 becomes 0xFFFFFFFF.
            writer.WriteString("hresult", string.Create(CultureInfo.InvariantCulture, $"0x{f.HResult:X8}"));
            writer.WriteNumber("count", f.Count);
            writer.WriteNumber("firstMs", f.FirstMs);
            writer.WriteNumber("lastMs", f.LastMs);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
    }

    private static void WriteException(Utf8JsonWriter writer, Exception exception, int depth, int stackChars)
    {
        writer.WriteStartObject();
        Type type = exception.GetType();
        writer.WriteString("type", type.FullName ?? type.Name);
        writer.WriteString("hresult", string.Create(CultureInfo.InvariantCulture, $"0x{exception.HResult:X8}"));
        if (exception is System.Runtime.InteropServices.ExternalException external)
            writer.WriteString("errorCode", string.Create(CultureInfo.InvariantCulture, $"0x{external.ErrorCode:X8}"));

        // When the policy rejects the exception type, the record keeps only the message length in
        // place of its text.
        if (ExceptionMessagePolicy.Allows(type))
            writer.WriteString("message", exception.Message);
        else
        {
            writer.WriteString("message", "(withheld)");
            writer.WriteNumber("messageLength", exception.Message.Length);
        }

        string stack = exception.StackTrace ?? "";
        // Stacks longer than the budget are cut and marked with a trailing " ..."; a null stack
        // becomes an empty string.
        writer.WriteString("stack", stack.Length <= stackChars ? stack : stack[..stackChars] + " ...");

        // An AggregateException contributes all of its inner exceptions; any other exception
        // contributes zero or one.
        IReadOnlyList<Exception> inner = exception is AggregateException aggregate
            ? aggregate.InnerExceptions
            : exception.InnerException is null ? [] : [exception.InnerException];
        if (inner.Count > 0 && depth < MaximumInnerDepth)
        {
            writer.WriteStartArray("inner");
            // At most eight children are written per level, each with half the parent's budget:
            // 12,000 becomes 6,000, then 3,000, down to 375 at depth 5.
            foreach (Exception child in inner.Take(8))
                WriteException(writer, child, depth + 1, stackChars / 2);
            writer.WriteEndArray();
        }

        writer.WriteEndObject();
    }
}
