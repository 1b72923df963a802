using System.Text.Json;

namespace SmartInput.App.Services.Updates;

/// <summary>What one update check found.</summary>
public enum UpdateCheckStatus
{
    /// <summary>No check ran: automatic checks are off or the last check is recent.</summary>
    NotChecked,
    UpToDate,
    UpdateAvailable,
    CheckFailed,
}

/// <summary>Why a check failed; <see cref="None"/> for a check that did not.</summary>
public enum UpdateCheckFailure
{
    None,
    InstalledVersionInvalid,
    Network,
    TimedOut,
    HttpStatus,
    InvalidManifest,
    Unsigned,
    SignatureInvalid,
    Expired,
    Replayed,
    NoValidRelease,
}

/// <summary>
/// The update checks' memory between runs: when the feed was last read, and the highest manifest
/// serial accepted, below which a manifest is refused as replayed.
/// </summary>
public sealed record UpdateCheckState(DateTimeOffset? LastCheckedUtc, long HighestSerial)
{
    public static UpdateCheckState Empty { get; } = new(null, 0);
}

/// <summary>Keeps <see cref="UpdateCheckState"/> in a JSON file; a missing or unreadable file is a fresh state.</summary>
public sealed class UpdateCheckStateStore(string path)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly Lock _gate = new();

    public UpdateCheckState Read()
    {
        lock (_gate)
            return Load();
    }

    /// <summary>Applies <paramref name="change"/> to the stored state and saves it.</summary>
    public void Update(Func<UpdateCheckState, UpdateCheckState> change)
    {
        lock (_gate)
        {
            var next = change(Load());
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(next, Options));
        }
    }

    private UpdateCheckState Load()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpdateCheckState>(File.ReadAllText(path), Options) ?? UpdateCheckState.Empty
                : UpdateCheckState.Empty;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return UpdateCheckState.Empty;
        }
    }
}

/// <summary>When the automatic check runs: some time after start, at most once a day.</summary>
public sealed class UpdateCheckSchedule(TimeProvider time)
{
    public static TimeSpan Interval { get; } = TimeSpan.FromDays(1);

    /// <summary>How long after start the automatic check waits, so it never slows the start.</summary>
    public static TimeSpan StartupDelay { get; } = TimeSpan.FromSeconds(30);

    public DateTimeOffset Now => time.GetUtcNow();

    /// <summary>Due when never checked, a day after the last check, or when the clock went back past it.</summary>
    public bool IsDue(UpdateCheckState state)
        => state.LastCheckedUtc is not { } last || Now - last >= Interval || last > Now;
}
