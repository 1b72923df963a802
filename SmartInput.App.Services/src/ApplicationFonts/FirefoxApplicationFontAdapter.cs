/*
 * Writes a chosen font family into each browser profile under a profiles directory by keeping a
 * marked block of user_pref lines in that profile's user.js, and can undo it from a backup.
 * Inspect derives a state from whether every profile's user.js holds the exact block and whether
 * prefs.js already carries the family, then from the backup store and a process check. Apply
 * snapshots the affected prefs.js values into ApplicationFontBackupStore, rewrites all user.js
 * files as one batch that is rolled back on failure, and verifies the block. Restore strips the
 * block and writes the saved values back into prefs.js. Apply and Restore both stop while the
 * process is running.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SmartInput.App.Services.ApplicationFonts;

internal sealed partial class FirefoxApplicationFontAdapter : IApplicationFontAdapter
{
    /// <summary>
    /// These two marker lines delimit the block, so ManagedBlockRegex must stay in step with their
    /// exact text.
    /// </summary>
    private const string ManagedStart = "// Fennovo application fonts - begin";
    private const string ManagedEnd = "// Fennovo application fonts - end";
    /// <summary>
    /// All six keys are snapshotted from prefs.js before the first write, including the two
    /// font.default keys that the block sets to "sans-serif".
    /// </summary>
    private static readonly string[] FontPreferences =
    [
        "font.default.x-unicode",
        "font.name.sans-serif.x-unicode",
        "font.name.serif.x-unicode",
        "font.default.ar",
        "font.name.sans-serif.ar",
        "font.name.serif.ar"
    ];

    /// <summary>
    /// Only the keys that hold the family name itself; PrefsCarryFont compares these, since the
    /// font.default keys hold "sans-serif" rather than the family.
    /// </summary>
    private static readonly string[] FamilyPreferences =
    [
        "font.name.sans-serif.x-unicode",
        "font.name.serif.x-unicode",
        "font.name.sans-serif.ar",
        "font.name.serif.ar"
    ];

    private readonly string _profilesPath;
    private readonly ApplicationFontBackupStore _backups;
    /// <summary>
    /// Called with _processName by Inspect, Apply and Restore to decide whether the user must close
    /// the application first.
    /// </summary>
    private readonly Func<string, bool> _isProcessRunning;
    private readonly string _displayName;
    private readonly string _processName;

    public FirefoxApplicationFontAdapter(
        string profilesPath,
        ApplicationFontBackupStore backups,
        Func<string, bool> isProcessRunning,
        string id = "firefox",
        string displayName = "Mozilla Firefox",
        string processName = "firefox",
        SmartInput.Core.Text.Localization.MessageKey scope = SmartInput.Core.Text.Localization.MessageKey.FontScopeWebFallback)
    {
        _profilesPath = profilesPath;
        _backups = backups;
        _isProcessRunning = isProcessRunning;
        Id = id;
        _displayName = displayName;
        _processName = processName;
        Scope = scope;
    }

    public string Id { get; }

    private SmartInput.Core.Text.Localization.MessageKey Scope { get; }

    /// <summary>
    /// The checks run in a fixed order and the first hit wins, so for example a profile set that is
    /// fully written takes precedence over a running process. The thorough flag is not read here.
    /// </summary>
    public ApplicationFontTargetInfo Inspect(string fontFamily, bool thorough = false)
    {
        if (!Directory.Exists(_profilesPath))
        {
            return Result(false, false, ApplicationFontTargetState.NotInstalled,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNotInstalled));
        }

        var profiles = GetProfiles();
        if (profiles.Count == 0)
        {
            return Result(true, false, ApplicationFontTargetState.ManualSetup,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusOpenAppOnce));
        }

        // Exact, case-sensitive comparison with the block that would be generated for this family,
        // so any difference in family text or line layout counts as not applied.
        if (profiles.All(profile => ManagedBlockMatches(profile, fontFamily)))
        {
            // prefs.js carrying the family means the application has started with the block; until
            // then the state stays Written, pending a restart.
            if (profiles.All(profile => PrefsCarryFont(profile, fontFamily)))
            {
                return Result(true, true, ApplicationFontTargetState.Applied,
                    SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusAppliedToProfiles, profiles.Count));
            }

            return Result(true, true, ApplicationFontTargetState.Written,
                SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusWrittenRestart, profiles.Count, _displayName));
        }

        // The block is gone but the store records this family as applied, so something removed it
        // after Apply.
        if (_backups.WasApplied(Id, fontFamily))
        {
            Log($"inspect target={Id} font=\"{fontFamily}\" appliedAt={_backups.GetAppliedAt(Id):O} profiles={profiles.Count} state=Reverted");
            return Result(true, true, ApplicationFontTargetState.Reverted,
                SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusReverted, _displayName));
        }

        return _isProcessRunning(_processName)
            ? Result(true, true, ApplicationFontTargetState.CloseApplication,
                SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusClose, _displayName))
            : Result(true, true, ApplicationFontTargetState.Ready,
                SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusReadyProfiles, profiles.Count));
    }

    /// <summary>
    /// Only proceeds from Ready, Reverted or CloseApplication. NotInstalled and ManualSetup have
    /// CanApply false, and Applied or Written need no write.
    /// </summary>
    public ApplicationFontTargetInfo Apply(string fontFamily)
    {
        var current = Inspect(fontFamily);
        if (!current.CanApply || current.State is ApplicationFontTargetState.Applied or ApplicationFontTargetState.Written)
        {
            return current;
        }

        // CloseApplication has CanApply true, so the process is checked again here before anything
        // is touched.
        if (_isProcessRunning(_processName))
        {
            return Result(true, true, ApplicationFontTargetState.CloseApplication,
                SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusClose, _displayName));
        }

        var profiles = GetProfiles();
        var writes = new List<(string Path, string Original, string Content)>();
        foreach (var profile in profiles)
        {
            var userPath = Path.Combine(profile, "user.js");
            var prefsPath = Path.Combine(profile, "prefs.js");
            var prefs = File.Exists(prefsPath) ? File.ReadAllText(prefsPath) : string.Empty;
            // The snapshot maps each of the six keys to its raw prefs.js text, or null where the
            // key is absent. Restore later writes these back, and a null removes the line.
            _backups.GetOrAdd(Id, profile, () => FontPreferences.ToDictionary(key => key, key => GetPreferenceValue(prefs, key), StringComparer.Ordinal));
            var original = File.Exists(userPath) ? File.ReadAllText(userPath) : string.Empty;
            // Files are only staged here; nothing is written until every profile has been read.
            writes.Add((userPath, original, ReplaceManagedBlock(original, CreateManagedBlock(fontFamily))));
        }

        // If any write throws, files already written are put back to their staged original text.
        WriteTransaction(writes);
        // The check runs after the batch has committed, so a failure here leaves the new user.js
        // files in place and skips SetAppliedFont.
        if (!profiles.All(profile => ManagedBlockMatches(profile, fontFamily)))
        {
            throw new InvalidOperationException("The Firefox font preferences could not be verified.");
        }

        _backups.SetAppliedFont(Id, fontFamily);
        Log($"apply target={Id} font=\"{fontFamily}\" wrote={profiles.Count} state=Written");
        return Result(true, true, ApplicationFontTargetState.Written,
            SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusWrittenRestart, profiles.Count, _displayName));
    }

    /// <summary>
    /// Restore does not require at least one profile; it works from the profiles recorded in the
    /// backup store.
    /// </summary>
    public ApplicationFontTargetInfo Restore()
    {
        if (!Directory.Exists(_profilesPath))
        {
            return Result(false, false, ApplicationFontTargetState.NotInstalled,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNotInstalled));
        }

        if (_isProcessRunning(_processName))
        {
            return Result(true, true, ApplicationFontTargetState.CloseApplication,
                SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusClose, _displayName));
        }

        // With no backup recorded there is nothing to undo, so the status reports this instead of
        // writing.
        var target = _backups.GetTarget(Id);
        if (target.Count == 0)
        {
            return Result(true, true, ApplicationFontTargetState.Ready,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNoBackup));
        }

        var writes = new List<(string Path, string Original, string Content)>();
        // Profiles whose directory no longer exists are skipped, and their backup is still cleared
        // below.
        foreach (var (profile, preferences) in target)
        {
            if (!Directory.Exists(profile))
            {
                continue;
            }

            var userPath = Path.Combine(profile, "user.js");
            var original = File.Exists(userPath) ? File.ReadAllText(userPath) : string.Empty;
            // A null replacement removes the marked block and keeps the rest of the user.js text.
            writes.Add((userPath, original, ReplaceManagedBlock(original, null)));

            var prefsPath = Path.Combine(profile, "prefs.js");
            var prefs = File.Exists(prefsPath) ? File.ReadAllText(prefsPath) : string.Empty;
            // Each saved key is rewritten, or dropped where the snapshot held null. For example, a
            // saved "\"Arial\"" becomes user_pref("font.name.serif.ar", "Arial");.
            foreach (var (key, rawValue) in preferences)
            {
                prefs = SetPreferenceValue(prefs, key, rawValue);
            }

            // The file is read again to get the rollback text, because prefs was overwritten in
            // the loop.
            writes.Add((prefsPath, File.Exists(prefsPath) ? File.ReadAllText(prefsPath) : string.Empty, prefs));
        }

        WriteTransaction(writes);
        // Runs only after the whole batch succeeded; a throw in WriteTransaction keeps the backup.
        _backups.ClearTarget(Id);
        Log($"restore target={Id} wrote={writes.Count} state=RestartRequired");
        return Result(true, true, ApplicationFontTargetState.RestartRequired,
            SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusRestoredRestart, _displayName));
    }

    private IReadOnlyList<string> GetProfiles()
    {
        try
        {
            // Only subdirectories that contain a prefs.js count as profiles, and ordinal
            // case-insensitive sorting gives a stable order.
            return Directory.EnumerateDirectories(_profilesPath)
                .Where(path => File.Exists(Path.Combine(path, "prefs.js")))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            // Any enumeration failure yields no profiles, which Inspect reports as ManualSetup.
            return [];
        }
    }

    /// <summary>
    /// Returns false for a blank family, so Inspect never treats a blank family as applied.
    /// </summary>
    private static bool ManagedBlockMatches(string profilePath, string fontFamily)
    {
        if (string.IsNullOrWhiteSpace(fontFamily))
        {
            return false;
        }

        var userPath = Path.Combine(profilePath, "user.js");
        if (!File.Exists(userPath))
        {
            return false;
        }

        var block = CreateManagedBlock(fontFamily);
        // The generated block uses Environment.NewLine, so a user.js with other line endings does
        // not match.
        return File.ReadAllText(userPath).Contains(block, StringComparison.Ordinal);
    }

    private static bool PrefsCarryFont(string profilePath, string fontFamily)
    {
        try
        {
            var prefsPath = Path.Combine(profilePath, "prefs.js");
            if (!File.Exists(prefsPath))
            {
                return false;
            }

            var prefs = File.ReadAllText(prefsPath);
            // Each stored value is a raw literal such as "\"Arial\"", decoded before a
            // case-insensitive comparison. A missing key decodes to null and fails the check.
            return FamilyPreferences.All(key => string.Equals(DecodeString(GetPreferenceValue(prefs, key)), fontFamily, StringComparison.OrdinalIgnoreCase));
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a raw prefs.js value into text when it is a JSON-style string literal. Non-string
    /// literals such as true, or malformed text, give null.
    /// </summary>
    private static string? DecodeString(string? rawValue)
    {
        if (rawValue is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<string>(rawValue);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Log(ref SmartInput.Core.Diagnostics.DiagnosticMessageHandler message)
    {
        SmartInput.Core.Diagnostics.DiagnosticLog.Write("Fonts", ref message);
    }

    /// <summary>
    /// The family is serialized as a JSON string, so quotes and backslashes in the name are escaped
    /// into a valid user_pref literal.
    /// </summary>
    private static string CreateManagedBlock(string fontFamily)
    {
        var familyLiteral = JsonSerializer.Serialize(fontFamily);
        var lines = new[]
        {
            ManagedStart,
            "user_pref(\"font.default.x-unicode\", \"sans-serif\");",
            $"user_pref(\"font.name.sans-serif.x-unicode\", {familyLiteral});",
            $"user_pref(\"font.name.serif.x-unicode\", {familyLiteral});",
            "user_pref(\"font.default.ar\", \"sans-serif\");",
            $"user_pref(\"font.name.sans-serif.ar\", {familyLiteral});",
            $"user_pref(\"font.name.serif.ar\", {familyLiteral});",
            ManagedEnd
        };
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Removes every existing marked block, then appends the replacement. For example, "a\n" with
    /// block B gives "a" + NL + NL + B + NL, and empty content gives B + NL.
    /// </summary>
    private static string ReplaceManagedBlock(string content, string? replacement)
    {
        var stripped = ManagedBlockRegex().Replace(content, string.Empty).TrimEnd();
        if (string.IsNullOrEmpty(replacement))
        {
            // With only the block present and no replacement, the file becomes empty rather than a
            // lone newline.
            return string.IsNullOrEmpty(stripped) ? string.Empty : stripped + Environment.NewLine;
        }

        return string.IsNullOrEmpty(stripped)
            ? replacement + Environment.NewLine
            : stripped + Environment.NewLine + Environment.NewLine + replacement + Environment.NewLine;
    }

    private static string? GetPreferenceValue(string content, string key)
    {
        // The last match is used because a later user_pref line for the same key overrides earlier
        // ones. The value group keeps the raw literal, quotes included.
        return PreferenceRegex(key).Matches(content).Cast<Match>().LastOrDefault()?.Groups["value"].Value.Trim();
    }

    /// <summary>
    /// Every line for the key is removed first, so at most one line for that key remains, appended
    /// at the end.
    /// </summary>
    private static string SetPreferenceValue(string content, string key, string? rawValue)
    {
        var stripped = PreferenceRegex(key).Replace(content, string.Empty).TrimEnd();
        if (rawValue is null)
        {
            return string.IsNullOrEmpty(stripped) ? string.Empty : stripped + Environment.NewLine;
        }

        var preference = $"user_pref(\"{key}\", {rawValue});";
        return string.IsNullOrEmpty(stripped)
            ? preference + Environment.NewLine
            : stripped + Environment.NewLine + preference + Environment.NewLine;
    }

    /// <summary>
    /// Matches one whole line user_pref("key", value); including its line break, so removal leaves
    /// no blank line behind. The key is escaped so the dots in names match literally.
    /// </summary>
    private static Regex PreferenceRegex(string key)
    {
        return new Regex(
            "^[ \\t]*user_pref\\(\\\"" + Regex.Escape(key) + "\\\"[ \\t]*,[ \\t]*(?<value>.*?)[ \\t]*\\);[ \\t]*(?:\\r?\\n|$)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The optional line breaks around the markers are consumed too, and Singleline lets .*? span
    /// the block's lines.
    /// </summary>
    [GeneratedRegex("(?:\\r?\\n)?// Fennovo application fonts - begin.*?// Fennovo application fonts - end(?:\\r?\\n)?", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex ManagedBlockRegex();

    /// <summary>
    /// Each item pairs a path with its pre-write text. On failure, the completed files are
    /// rewritten in order from that text and the exception is rethrown; files that were never
    /// written are left alone.
    /// </summary>
    private static void WriteTransaction(IReadOnlyList<(string Path, string Original, string Content)> files)
    {
        var completed = new List<(string Path, string Original)>();
        try
        {
            foreach (var file in files)
            {
                WriteAtomic(file.Path, file.Content);
                completed.Add((file.Path, file.Original));
            }
        }
        catch
        {
            foreach (var item in completed)
            {
                WriteAtomic(item.Path, item.Original);
            }

            throw;
        }
    }

    /// <summary>
    /// The parent directory is created first, then the content goes to a temporary sibling that is
    /// moved over the target, so the target is replaced in one move rather than rewritten in place.
    /// </summary>
    private static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("The Firefox preference path has no directory."));
        var temp = path + ".coco.tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// The scope label is looked up each time a result is built.
    /// </summary>
    private ApplicationFontTargetInfo Result(bool installed, bool canApply, ApplicationFontTargetState state, string status)
        => new(Id, _displayName, SmartInput.Core.Text.Localization.MessageText.Get(Scope), installed, canApply, state, status);
}
