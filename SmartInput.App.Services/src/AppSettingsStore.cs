using System.IO;
using System.Text.Json;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>
/// Reads and atomically writes the user-scope JSON settings file under
/// <c>%APPDATA%\SmartInput\settings.json</c>, or under the directory named by
/// <c>SMARTINPUT_SETTINGS_DIRECTORY</c> when that is set.
/// </summary>
internal sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _settingsDirectoryPath;
    private readonly string _settingsFilePath;
    private readonly Func<string?> _installerLanguageReader;

    public AppSettingsStore(string? settingsDirectoryPath = null, Func<string?>? installerLanguageReader = null)
    {
        var directoryOverride = settingsDirectoryPath ?? Environment.GetEnvironmentVariable("SMARTINPUT_SETTINGS_DIRECTORY");
        // An explicit directory argument wins over the environment variable; either one replaces
        // the default location under the user's application data folder.
        installerLanguageReader ??= string.IsNullOrWhiteSpace(directoryOverride)
            ? InstallerLanguage.ReadRegistryValue
            : static () => null;
        _installerLanguageReader = installerLanguageReader;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _settingsDirectoryPath = string.IsNullOrWhiteSpace(directoryOverride)
            ? Path.Combine(appData, "SmartInput")
            : directoryOverride;
        _settingsFilePath = Path.Combine(_settingsDirectoryPath, "settings.json");
    }

    /// <summary>
    /// Reads the UI language out of an existing settings.json before localization is initialized.
    /// This is deliberately separate from <see cref="Load" />: it does not create settings, migrate,
    /// or write anything. A missing file uses the installer language; any failure (unreadable,
    /// malformed) falls back to English.
    /// </summary>
    public UiLanguage PeekUiLanguage()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return FirstRunUiLanguage();
            }

            // Sharing Write and Delete lets a concurrent Save replace or rename the file while
            // this read still holds it open.
            using var stream = new FileStream(_settingsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var settings = JsonSerializer.Deserialize<AppSettings>(reader.ReadToEnd(), SerializerOptions);
            // A missing General section or language value hands default(UiLanguage) to
            // TextCatalog.Resolve.
            return TextCatalog.Resolve(settings?.General?.UiLanguage ?? default);
        }
        catch
        {
            // Any failure here stays silent and writes nothing; Load does its own recovery later.
            return UiLanguage.English;
        }
    }

    private UiLanguage FirstRunUiLanguage()
    {
        try
        {
            return InstallerLanguage.Parse(_installerLanguageReader()) ?? UiLanguage.English;
        }
        catch
        {
            return UiLanguage.English;
        }
    }

    /// <summary>
    /// Set when the settings file could not be read or written back — the last <c>Load()</c> fell
    /// back to defaults rather than reporting "empty". Null when the file simply does not exist and
    /// was created (first run) or when it loaded cleanly.
    /// </summary>
    public string? LoadProblem { get; private set; }

    public string DirectoryPath => _settingsDirectoryPath;

    /// <summary>
    /// Ensures the settings file exists (creating it with defaults on first run) and reads it,
    /// applying value migrations and writing changed values back. Unreadable existing files are set
    /// aside into a clearly marked corrupt snapshot and reported through <see cref="LoadProblem" />.
    /// </summary>
    public AppSettings Load()
    {
        // Cleared on every call, so a problem from an earlier load is never reported again after a
        // clean one.
        LoadProblem = null;
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                var defaults = new AppSettings
                {
                    General = new GeneralSettings { UiLanguage = FirstRunUiLanguage() },
                    LastWord = new LastWordSettings { Enabled = true, SaveToPersonalDictionary = true },
                    SelectedWord = new SelectedWordSettings { SaveToPersonalDictionary = true },
                };
                // If this write throws, the general catch below returns a plain AppSettings instead
                // of these first-run defaults and sets LoadProblem.
                Save(defaults);
                return defaults;
            }

            var json = File.ReadAllText(_settingsFilePath);
            // A file holding only the JSON literal null deserializes to null. It is turned into a
            // JsonException so it takes the set-aside path.
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(json, SerializerOptions)
                ?? throw new JsonException(MessageText.Get(MessageKey.SettingsFileHoldsNoSettings));

            // Normalize nulls introduced by schema changes or partially-written files.
            var hotkeys = settings.Hotkeys ?? new HotkeySettings();
            var correction = settings.Correction ?? new CorrectionSettings();
            var dictionary = settings.Dictionary ?? new DictionarySettings();
            var translation = settings.Translation ?? new TranslationSettings();
            // Only changes that set this flag trigger a write-back. Filling null sections and
            // coercing undefined enum values stay in memory unless some other migration also ran.
            bool migrated = false;

            // Migrate retired hotkey defaults to the current chords.
            if (string.Equals(hotkeys.UndoLastConversion, "Alt+Shift+Z", StringComparison.OrdinalIgnoreCase))
            {
                hotkeys = hotkeys with { UndoLastConversion = "Ctrl+Alt+Z" };
                migrated = true;
            }
            if (string.Equals(hotkeys.ConvertPreviousWord, "Ctrl+Space", StringComparison.OrdinalIgnoreCase))
            {
                hotkeys = hotkeys with { ConvertPreviousWord = "Ctrl+Alt+Space" };
                migrated = true;
            }
            // Migrate prior 3000 ms default to the reduced conflict window.
            if (correction.UndoBackspaceWindowMs == 3000)
            {
                correction = correction with { UndoBackspaceWindowMs = 1200 };
                migrated = true;
            }
            if (correction.HoldLanguage == HoldLanguage.Persian)
            {
                // The per-language hold keys are derived from the current correction values before
                // HoldLanguage is cleared.
                var holdKeys = HoldKeyBindings.From(correction);
                correction = correction with
                {
                    EnglishHoldKey = holdKeys.English,
                    PersianHoldKey = holdKeys.Persian,
                    HoldLanguage = HoldLanguage.English,
                };
                migrated = true;
            }
            var schemaVersion = settings.SchemaVersion;
            // The version steps run in sequence on the local schemaVersion, so a version 0 or 1
            // file passes through both steps and ends at 3.
            if (schemaVersion < 2)
            {
                // Schema v2 introduces the ambiguous-word mode with Normal as its
                // explicit default.
                correction = correction with { AmbiguousInputPriority = AmbiguousInputPriority.Normal };
                schemaVersion = 2;
                migrated = true;
            }
            // This catches numeric values outside the enum, including ones written by a newer
            // build.
            if (!Enum.IsDefined(correction.AmbiguousInputPriority))
            {
                correction = correction with { AmbiguousInputPriority = AmbiguousInputPriority.Normal };
            }
            var lastWord = settings.LastWord ?? new LastWordSettings();
            if (schemaVersion < 3)
            {
                lastWord = lastWord with { Enabled = true };
                schemaVersion = 3;
                migrated = true;
            }
            var general = settings.General ?? new GeneralSettings();
            var normalizedCapsLockBehavior = CapsLockBehaviorPolicy.Normalize(general.CapsLockBehavior);
            if (normalizedCapsLockBehavior != general.CapsLockBehavior)
            {
                general = general with { CapsLockBehavior = normalizedCapsLockBehavior };
                migrated = true;
            }
            // The stored URL is trimmed and compared ignoring case. A null URL never matches a
            // retired entry.
            if (GeneralSettings.RetiredUpdateFeedUrls.Any(url =>
                string.Equals(url, general.UpdateFeedUrl?.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                general = general with { UpdateFeedUrl = "https://updates.example/update.json" };
                migrated = true;
            }
            // A future/unknown language value (downgrade) falls back to English rather than failing
            // the whole settings load — mirrors how unknown CapsLockBehavior values are coerced.
            if (!Enum.IsDefined(general.UiLanguage))
            {
                general = general with { UiLanguage = UiLanguage.English };
            }

            var normalized = settings with {
                SchemaVersion = schemaVersion,
                General = general,
                Hotkeys = hotkeys,
                Correction = correction,
                Dictionary = dictionary,
                Translation = translation,
                LastWord = lastWord,
                SelectedWord = settings.SelectedWord ?? new SelectedWordSettings(),
            };
            // A failing write here lands in the general catch, which returns defaults and sets
            // LoadProblem even though the file parsed.
            if (migrated) Save(normalized);
            return normalized;
        }
        catch (JsonException exception)
        {
            // The settings file exists but cannot be read back. The load falls back to defaults, and a
            // later save would overwrite the user's still-recoverable customizations. So set the
            // malformed file aside first, and expose LoadProblem so the user sees the cause and the
            // snapshot path.
            LoadProblem = SetAsideUnreadableSettings(exception);
            return new AppSettings();
        }
        catch (Exception exception)
        {
            LoadProblem = MessageText.Format(MessageKey.SettingsFileUnreadable, exception.Message.TrimEnd('.'));
            return new AppSettings();
        }
    }

    /// <summary>
    /// Renames the unreadable settings file to a timestamped sibling, so a later defaults-write
    /// starts a fresh file while the user's data survives to be inspected or hand-fixed. Returns the
    /// user-facing description of what happened (including the move failure if the file could not
    /// be set aside).
    /// </summary>
    private string SetAsideUnreadableSettings(JsonException exception)
    {
        // Local time at one-second resolution. A second set-aside within the same second
        // overwrites the earlier snapshot.
        var snapshotName = $"settings.json.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
        var problem = MessageText.Format(MessageKey.SettingsFileUnreadable, exception.Message.TrimEnd('.'));
        try
        {
            File.Move(_settingsFilePath, Path.Combine(_settingsDirectoryPath, snapshotName), overwrite: true);
            return MessageText.Format(MessageKey.SettingsFileKeptAs, problem, snapshotName, _settingsDirectoryPath);
        }
        catch (Exception moveException) when (moveException is IOException or UnauthorizedAccessException)
        {
            return MessageText.Format(MessageKey.SettingsFileNotSetAside, problem);
        }
    }

    /// <summary>Atomically writes settings via temp file and move-replace.</summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(_settingsDirectoryPath);
        // Every save uses the same temp name, so a leftover from an interrupted save is simply
        // overwritten.
        var temp = _settingsFilePath + ".tmp";
        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        File.WriteAllText(temp, json);
        // The temp file sits in the same directory, so readers see the old or the new content,
        // never a partial write.
        File.Move(temp, _settingsFilePath, overwrite: true);
    }
}
