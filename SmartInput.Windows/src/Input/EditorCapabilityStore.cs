using SmartInput.Core.Diagnostics;

namespace SmartInput.Windows.Input;

/// <summary>
/// What has been learned about each editor, keyed by application and window class, for as long as
/// the program runs. Safe to use from the hook thread and the workers at once.
/// </summary>
public static class EditorCapabilityStore
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, EditorCapabilities> Known = new(StringComparer.Ordinal);

    /// <summary>The key of an editor: its process name and window class.</summary>
    public static string Key(string application, string windowClass) => $"{application}|{windowClass}";

    /// <summary>What is known of the editor; nothing, for an editor not seen before.</summary>
    public static EditorCapabilities For(string key)
    {
        lock (Gate) return Known.GetValueOrDefault(key, EditorCapabilities.Unknown);
    }

    /// <summary>
    /// Records what an editor was just seen to do, and logs the change with its reason, the word
    /// concerned and what the editor answered.
    /// </summary>
    public static void Observe(
        string key,
        Func<EditorCapabilities, EditorCapabilities> update,
        string reason,
        string? source = null,
        string? read = null)
    {
        EditorCapabilities before, after;
        lock (Gate)
        {
            before = Known.GetValueOrDefault(key, EditorCapabilities.Unknown);
            after = update(before);
            Known[key] = after;
        }
        // Only a change is logged, so an editor that keeps answering the same way is written once.
        if (after == before) return;
        var word = source is null ? string.Empty : $" (word '{source}'{(read is null ? string.Empty : $", read '{read}'")})";
        DiagnosticLog.Write("Editor", $"{key}: {reason}{word}; now {after.Summary}.");
    }
}

/// <summary>
/// What one editor has been seen to do. Everything starts unknown, that is false.
/// </summary>
/// <param name="PaintedOrder">Its text before the caret came back in painted, not stored, order.</param>
/// <param name="StaleText">It returned the same text for a later, different word.</param>
/// <param name="TextPattern">It answered through the UI Automation text pattern.</param>
/// <param name="OffsetsAreStored">A range built from character offsets selected the word.</param>
/// <param name="ConfirmsSelection">It reported a selection made in it as selected.</param>
public sealed record EditorCapabilities(
    bool PaintedOrder = false,
    bool StaleText = false,
    bool TextPattern = false,
    bool OffsetsAreStored = false,
    bool ConfirmsSelection = false)
{
    public static EditorCapabilities Unknown { get; } = new();

    /// <summary>Reads that did not match are worth reading again only while its text still follows the typing.</summary>
    public bool ShouldRetryOffsetReads => !StaleText;

    /// <summary>The known facts in one line, for the journal.</summary>
    public string Summary
    {
        get
        {
            var facts = new List<string>(5);
            if (PaintedOrder) facts.Add("painted-order");
            if (StaleText) facts.Add("stale-text");
            if (TextPattern) facts.Add("text-pattern");
            if (OffsetsAreStored) facts.Add("stored-offsets");
            if (ConfirmsSelection) facts.Add("confirms-selection");
            return facts.Count == 0 ? "nothing known" : string.Join(' ', facts);
        }
    }
}
