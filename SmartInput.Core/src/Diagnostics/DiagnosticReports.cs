/*
 * Finds the window handle of the newest timestamped record in a report's "ops" and "context"
 * arrays, and phrases how long before capture a record was taken.
 */
using System.Globalization;
using System.Text.Json;

namespace SmartInput.Core.Diagnostics;

/// <summary>Correlates an upload with the latest typing evidence.</summary>
public static class DiagnosticReports
{
    public static (string HexUpper, long CapturedMs)? LastTypingWindow(string reportJson)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(reportJson);
            (string HexUpper, long CapturedMs)? latest = null;
            foreach (string property in new[] { "ops", "context" })
            {
                if (!document.RootElement.TryGetProperty(property, out JsonElement records))
                    continue;
                // Records lacking an "hwnd" string, with an empty one, or lacking an integer "ms"
                // are skipped; ">=" lets a later equal-time record win, so "context" beats "ops"
                // on ties.
                foreach (JsonElement record in records.EnumerateArray())
                    if (record.TryGetProperty("hwnd", out JsonElement hwnd)
                        && hwnd.GetString() is { Length: > 0 } hex
                        && record.TryGetProperty("ms", out JsonElement ms)
                        && ms.TryGetInt64(out long p)
                        && (!latest.HasValue || p >= latest.Value.CapturedMs))
                        latest = (hex, p);
            }
            return latest;
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, the same as finding no qualifying record.
            return null;
        }
    }

    /// <summary>
    /// For example, 5000 and 4200 give "800 ms before the report was captured".
    /// </summary>
    public static string DescribeAge(long reportMs, long recordMs) =>
        $"{(reportMs - recordMs).ToString(CultureInfo.InvariantCulture)} ms before the report was captured";
}
