using System.Text.Json;

namespace SmartInput.Core.Updates;

/// <summary>
/// What the app writes into the update folder just before it starts a setup, so that the next
/// start (or the same process, still waiting) can tell what that setup was meant to do: the
/// version it installs, the version that started it and when, its file and log, and whether the
/// update window was in front. One JSON object.
/// </summary>
public sealed record PendingUpdateMarker(
    string ExpectedVersion,
    string StartedFromVersion,
    DateTimeOffset StartedUtc,
    string SetupPath,
    string LogPath,
    bool WindowVisible)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>What reading the marker found.</summary>
    public enum ReadState
    {
        NoMarker,
        /// <summary>A file is there but holds no marker this build can read.</summary>
        Damaged,
        Read,
    }

    public void Write(string path)
    {
        // Written beside and moved over, so a reader never sees half a marker.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Options));
        File.Move(temporary, path, overwrite: true);
    }

    public static (ReadState State, PendingUpdateMarker? Marker) Read(string path)
    {
        if (!File.Exists(path))
            return (ReadState.NoMarker, null);
        try
        {
            var marker = JsonSerializer.Deserialize<PendingUpdateMarker>(File.ReadAllText(path), Options);
            return string.IsNullOrWhiteSpace(marker?.ExpectedVersion)
                ? (ReadState.Damaged, null)
                : (ReadState.Read, marker);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return (ReadState.Damaged, null);
        }
    }
}
