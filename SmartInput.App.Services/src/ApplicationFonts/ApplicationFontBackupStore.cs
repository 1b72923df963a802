using System.IO;
using System.Text.Json;

namespace SmartInput.App.Services.ApplicationFonts;

/// <summary>
/// Persists target backups independently of settings schema so an interrupted
/// write cannot destroy conversion settings. The store is single-process app
/// owned and intentionally synchronous.
/// </summary>
internal sealed class ApplicationFontBackupStore
{
    private const int CurrentSchemaVersion = 2;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _filePath;
    private ApplicationFontBackupDocument? _document;

    /// <summary>Reuses the settings directory so SmartInput.Qa has one switch.</summary>
    public ApplicationFontBackupStore(string? settingsDirectoryPath = null)
    {
        // An explicit argument wins over SMARTINPUT_SETTINGS_DIRECTORY; a blank result falls back
        // to a SmartInput folder under the roaming application data folder.
        var configuredDirectory = settingsDirectoryPath
            ?? Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY");
        var applicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        var directory = string.IsNullOrWhiteSpace(configuredDirectory)
            ? Path.Combine(applicationData, "SmartInput")
            : configuredDirectory;
        _filePath = Path.Combine(directory, "application-font-backups.json");
    }

    /// <summary>
    /// Returns every stable item backup for one target. A missing item ID means
    /// the target was never converted, so no current value can be overwritten.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetOrAdd(
        string targetId,
        string itemId,
        Func<IReadOnlyDictionary<string, string>> createValues)
    {
        var document = Load();
        if (!document.Targets.TryGetValue(targetId, out var target))
        {
            target = new Dictionary<string, Dictionary<string, string>>(
                StringComparer.OrdinalIgnoreCase);
            document.Targets[targetId] = target;
        }

        // An existing snapshot is returned untouched, so a later conversion cannot replace the
        // captured originals with already converted values.
        if (target.TryGetValue(itemId, out var existing))
            return existing;

        // Copied so later changes to the factory's dictionary cannot alter the stored snapshot;
        // value keys compare case-sensitively.
        var values = new Dictionary<string, string>(
            createValues(),
            StringComparer.Ordinal);
        target[itemId] = values;
        // Saved before returning, so the originals are on disk before the caller can act on the
        // result.
        Save();
        return values;
    }

    /// <summary>Returns the immutable original-value snapshot for restore.</summary>
    public IReadOnlyDictionary<string, Dictionary<string, string>> GetTarget(
        string targetId) =>
        Load().Targets.TryGetValue(targetId, out var target)
            ? target
            : new Dictionary<string, Dictionary<string, string>>();

    /// <summary>
    /// Returns the font this app last set. GDI registry and WPF resource
    /// dictionary writes are separate operations, so the pair can become
    /// partial during a capacity or permission failure.
    /// </summary>
    public string? GetAppliedFont(string targetId) =>
        Load().AppliedFonts.GetValueOrDefault(targetId);

    /// <summary>Returns the last successful-font timestamp for diagnostics and UI.</summary>
    public DateTimeOffset? GetAppliedAt(string targetId) =>
        Load().AppliedAt.TryGetValue(targetId, out var appliedAt)
            ? appliedAt
            : null;

    /// <summary>
    /// True when this app's last applied font still equals the selected font.
    /// This only recognizes our own pair, not arbitrary external GDI state.
    /// </summary>
    public bool WasApplied(string targetId, string fontFamily) =>
        !string.IsNullOrWhiteSpace(fontFamily) &&
        string.Equals(
            GetAppliedFont(targetId),
            fontFamily,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Marks a GDI-plus-runtime-resource pair as one recoverable state.</summary>
    public void SetAppliedFont(string targetId, string fontFamily)
    {
        var document = Load();
        document.AppliedFonts[targetId] = fontFamily;
        document.AppliedAt[targetId] = DateTimeOffset.UtcNow;
        document.SchemaVersion = CurrentSchemaVersion;
        Save();
    }

    /// <summary>Removes a target after original values have been written back.</summary>
    public void ClearTarget(string targetId)
    {
        var document = Load();
        // All three maps are cleared together so no applied font or timestamp outlives the
        // target's backups.
        document.Targets.Remove(targetId);
        document.AppliedFonts.Remove(targetId);
        document.AppliedAt.Remove(targetId);
        Save();
    }

    private ApplicationFontBackupDocument Load()
    {
        // The file is read once per instance; later outside edits to it are not picked up.
        if (_document is not null) return _document;

        try
        {
            // A missing file, or a JSON null, yields an empty document, and the next Save writes
            // that over the file. An unreadable or invalid file throws and is left on disk.
            _document = File.Exists(_filePath)
                ? JsonSerializer.Deserialize<ApplicationFontBackupDocument>(
                    File.ReadAllText(_filePath),
                    SerializerOptions)
                : null;
        }
        catch
        {
            _document = null;
            throw;
        }

        return _document ??= new ApplicationFontBackupDocument();
    }

    private void Save()
    {
        var directory = Path.GetDirectoryName(_filePath)
            ?? throw new InvalidOperationException("The application font backup path has no directory.");
        Directory.CreateDirectory(directory);
        // Writing a temp file and then moving it over the original keeps the previous file whole
        // if the write is interrupted.
        var tempFile = $"{_filePath}.tmp";
        File.WriteAllText(tempFile, JsonSerializer.Serialize(Load(), SerializerOptions));
        File.Move(tempFile, _filePath, overwrite: true);
    }

    private sealed class ApplicationFontBackupDocument
    {
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> Targets { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> AppliedFonts { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, DateTimeOffset> AppliedAt { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
