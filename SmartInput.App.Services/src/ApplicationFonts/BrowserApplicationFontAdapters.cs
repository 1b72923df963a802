/*
 * Reports on, writes and undoes a chosen font family in each application's own settings. The
 * manual adapter only reports whether an app is installed and never edits anything. The Chromium
 * adapter finds each profile's Preferences JSON under a user-data folder and checks whether six
 * dotted font keys already hold the font. It rewrites those keys only while the browser is not
 * running. Before editing a file it records the old key values in the shared backup store, which
 * Restore later writes back and then clears. Both writes go through a file transaction that rolls
 * back on failure.
 */
namespace SmartInput.App.Services.ApplicationFonts;

using System.Text.Json.Nodes;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Text.Localization;

/// <summary>
/// Pairs a display name with a list of executable names.
/// </summary>
internal sealed record FontCheckLauncher(string DisplayName, IReadOnlyList<string> Executables);

/// <summary>
/// Target that is never edited automatically; its state comes only from the isInstalled callback,
/// which is called afresh on each Inspect.
/// </summary>
internal sealed class ManualApplicationFontAdapter(string id, string displayName, MessageKey scope, Func<bool> isInstalled) : IApplicationFontAdapter
{
    private readonly Func<bool> _isInstalled = isInstalled;
    public string Id { get; } = id;
    private readonly string _displayName = displayName;
    private readonly MessageKey _scope = scope;

    public ApplicationFontTargetInfo Inspect(string fontFamily, bool thorough = false)
    {
        // CanApply is always false here, so an installed app reports ManualSetup and a missing one
        // reports NotInstalled.
        var installed = _isInstalled();
        return new(Id, _displayName, MessageText.Get(_scope), installed, false,
            installed ? ApplicationFontTargetState.ManualSetup : ApplicationFontTargetState.NotInstalled,
            MessageText.Get(installed ? MessageKey.FontStatusManualSetup : MessageKey.FontStatusNotInstalled));
    }

    /// <summary>
    /// Apply and Restore change nothing. Inspect ignores the font argument, so Restore's empty
    /// string has no effect.
    /// </summary>
    public ApplicationFontTargetInfo Apply(string fontFamily) => Inspect(fontFamily);
    public ApplicationFontTargetInfo Restore() => Inspect(string.Empty);
}

/// <summary>
/// With the optional callbacks left null, a running process counts as having open windows and can
/// never be stopped, so any running instance blocks writes.
/// </summary>
internal sealed class ChromiumApplicationFontAdapter(
    string id,
    string displayName,
    MessageKey scope,
    string userDataPath,
    string processName,
    ApplicationFontBackupStore backups,
    Func<string, bool> isProcessRunning,
    Func<string, bool>? hasOpenWindows = null,
    Func<string, bool>? stopWindowlessProcesses = null) : IApplicationFontAdapter
{
    /// <summary>
    /// Apply sets every key here, and each one is backed up per file. A profile counts as written
    /// only when all of them equal the font, ignoring case. Logs show only the first key.
    /// </summary>
    private static readonly string[] FontPreferencePaths =
    {
        "webkit.webprefs.fonts.standard.Zyyy",
        "webkit.webprefs.fonts.sansserif.Zyyy",
        "webkit.webprefs.fonts.serif.Zyyy",
        "webkit.webprefs.fonts.standard.Arab",
        "webkit.webprefs.fonts.sansserif.Arab",
        "webkit.webprefs.fonts.serif.Arab"
    };

    private readonly string _displayName = displayName;
    private readonly MessageKey _scope = scope;
    private readonly Func<string, bool> _hasOpenWindows = hasOpenWindows ?? (_ => true);
    private readonly Func<string, bool> _stopWindowlessProcesses = stopWindowlessProcesses ?? (_ => false);

    public string Id { get; } = id;

    /// <summary>
    /// Checks run in order and the first match wins. No folder gives NotInstalled, and no
    /// Preferences files asks the user to open the app once. If all files already hold the font the
    /// result is Written. If the store says this font was applied but the files no longer match,
    /// the result is Reverted. Otherwise it is Ready when the process is stopped or windowless,
    /// else CloseApplication.
    /// </summary>
    public ApplicationFontTargetInfo Inspect(string fontFamily, bool thorough = false) // Browser profiles are always checked completely.
    {
        if (!Directory.Exists(userDataPath))
            return Result(false, false, ApplicationFontTargetState.NotInstalled, MessageText.Get(MessageKey.FontStatusNotInstalled));
        var files = GetPreferenceFiles();
        if (files.Count == 0)
            return Result(true, false, ApplicationFontTargetState.ManualSetup, MessageText.Get(MessageKey.FontStatusOpenAppOnce));
        if (ProfilesUseFont(files, fontFamily))
            return Result(true, true, ApplicationFontTargetState.Written, MessageText.Format(MessageKey.FontStatusWrittenToProfiles, files.Count));
        if (backups.WasApplied(Id, fontFamily))
        {
            Log($"inspect target={Id} font=\"{fontFamily}\" appliedAt={backups.GetAppliedAt(Id):O} found={{{DescribeProfiles(files)}}} state=Reverted");
            return Result(true, true, ApplicationFontTargetState.Reverted, MessageText.Format(MessageKey.FontStatusReverted, _displayName));
        }
        if (!isProcessRunning(processName))
            return Result(true, true, ApplicationFontTargetState.Ready, MessageText.Format(MessageKey.FontStatusReadyProfiles, files.Count));
        if (!_hasOpenWindows(processName))
            return Result(true, true, ApplicationFontTargetState.Ready,
                MessageText.Format(MessageKey.FontStatusReadyStopBackground, files.Count, _displayName));
        return CloseWindowsResult();
    }

    /// <summary>
    /// Returns true only when the browser is confirmed stopped. A process with open windows is left
    /// alone. A windowless one is stopped and then checked again, so a process that survives the
    /// stop still gives false.
    /// </summary>
    private bool EnsureNotRunning()
    {
        if (!isProcessRunning(processName)) return true;
        if (_hasOpenWindows(processName)) return false;
        return _stopWindowlessProcesses(processName) && !isProcessRunning(processName);
    }

    private ApplicationFontTargetInfo CloseWindowsResult() =>
        Result(true, true, ApplicationFontTargetState.CloseApplication, MessageText.Format(MessageKey.FontStatusCloseAllWindows, _displayName));

    public ApplicationFontTargetInfo Apply(string fontFamily)
    {
        var inspection = Inspect(fontFamily);
        // Written and non-applicable results come back unchanged, so applying the same font twice
        // writes nothing.
        if (!inspection.CanApply || inspection.State == ApplicationFontTargetState.Written) return inspection;
        if (!EnsureNotRunning())
        { Log($"apply target={Id} font=\"{fontFamily}\" state=CloseApplication (a window is open or a process survived the stop)"); return CloseWindowsResult(); }
        // All files are read and edited in memory first, so a file that fails to parse stops Apply
        // before anything is written.
        var changes = new List<(string Path, string Original, string Updated)>();
        foreach (var path in GetPreferenceFiles())
        {
            var original = File.ReadAllText(path);
            var root = ParseObject(original, path);
            // The snapshot maps each key to its current value, or null when the key is missing or
            // not a string. Restore removes the keys whose saved value is null.
            backups.GetOrAdd(Id, path, () => FontPreferencePaths.ToDictionary(key => key, key => GetString(root, key), StringComparer.Ordinal));
            foreach (var key in FontPreferencePaths) SetString(root, key, fontFamily);
            changes.Add((path, original, root.ToJsonString()));
        }
        // Checked again because the browser may have started while the files were being edited in
        // memory; nothing has been written yet at this point.
        if (isProcessRunning(processName))
        { Log($"apply target={Id} font=\"{fontFamily}\" state=CloseApplication (the browser started again before the write)"); return CloseWindowsResult(); }
        WriteTransaction(changes);
        var paths = changes.Select(item => item.Path).ToArray();
        // Reads the files back. A mismatch throws after the new content is already on disk, and no
        // applied font is recorded.
        if (!ProfilesUseFont(paths, fontFamily))
            throw new InvalidOperationException("The browser font preferences could not be verified.");
        // Recording the font lets a later Inspect that finds the files changed back report
        // Reverted instead of Ready.
        backups.SetAppliedFont(Id, fontFamily);
        Log($"apply target={Id} font=\"{fontFamily}\" wrote={paths.Length} profiles=[{string.Join(", ", paths.Select(ProfileName))}] state=Written");
        return Result(true, true, ApplicationFontTargetState.Written, MessageText.Format(MessageKey.FontStatusWrittenToProfiles, paths.Length));
    }

    public ApplicationFontTargetInfo Restore()
    {
        if (!Directory.Exists(userDataPath))
            return Result(false, false, ApplicationFontTargetState.NotInstalled, MessageText.Get(MessageKey.FontStatusNotInstalled));
        if (!EnsureNotRunning()) return CloseWindowsResult();
        var original = backups.GetTarget(Id);
        // An empty backup means nothing was applied for this target or it was already restored.
        if (original.Count == 0) return Result(true, true, ApplicationFontTargetState.Ready, MessageText.Get(MessageKey.FontStatusNoBackup));
        var changes = new List<(string Path, string Original, string Updated)>();
        foreach (var (path, values) in original)
        {
            // Profiles deleted since the backup are skipped, and their entries are still cleared
            // below.
            if (!File.Exists(path)) continue;
            var content = File.ReadAllText(path);
            var root = ParseObject(content, path);
            foreach (var (key, value) in values)
                if (value is null) Remove(root, key);
                else SetString(root, key, value);
            changes.Add((path, content, root.ToJsonString()));
        }
        WriteTransaction(changes);
        // Runs only after the whole transaction succeeded; if it throws, the store keeps the
        // backup for another attempt.
        backups.ClearTarget(Id);
        Log($"restore target={Id} wrote={changes.Count} state=Ready");
        return Result(true, true, ApplicationFontTargetState.Ready, MessageText.Get(MessageKey.FontStatusRestored));
    }

    /// <summary>
    /// Collects the Preferences files from the Default folder, from every folder named "Profile "
    /// followed by anything, and from the user-data root. Only existing files are kept,
    /// de-duplicated and sorted ignoring case. Any error while listing yields an empty list, which
    /// Inspect reports as open-the-app-once.
    /// </summary>
    private IReadOnlyList<string> GetPreferenceFiles()
    {
        try
        {
            return Directory.EnumerateDirectories(userDataPath)
                .Where(path =>
                {
                    var name = Path.GetFileName(path);
                    return string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase);
                })
                .Select(path => Path.Combine(path, "Preferences"))
                .Append(Path.Combine(userDataPath, "Preferences"))
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// For a path ending in "Profile 2/Preferences" this gives "Profile 2".
    /// </summary>
    private static string ProfileName(string preferencesPath) =>
        Path.GetFileName(Path.GetDirectoryName(preferencesPath)) ?? string.Empty;

    /// <summary>
    /// Produces entries of the form name:value, taken from the first font key; a file that cannot
    /// be read or parsed shows the exception type instead.
    /// </summary>
    private static string DescribeProfiles(IEnumerable<string> paths) =>
        string.Join(", ", paths.Select(path =>
        {
            try
            {
                return ProfileName(path) + ":" + SmartInput.Core.Diagnostics.DiagnosticLog.Escaped(
                    GetString(ParseObject(File.ReadAllText(path), path), FontPreferencePaths[0]));
            }
            catch (Exception e) { return ProfileName(path) + ":unreadable " + e.GetType().Name; }
        }));

    /// <summary>
    /// Takes the interpolated message through DiagnosticMessageHandler by ref and writes it under
    /// the "Fonts" category.
    /// </summary>
    private static void Log(ref DiagnosticMessageHandler message) =>
        DiagnosticLog.Write("Fonts", ref message);

    /// <summary>
    /// Gives false for a blank font, an unreadable or invalid file, or any key that differs. Once
    /// the font is non-blank, an empty path list gives true.
    /// </summary>
    private static bool ProfilesUseFont(IEnumerable<string> paths, string fontFamily)
    {
        if (string.IsNullOrWhiteSpace(fontFamily)) return false;
        foreach (var path in paths)
        {
            try
            {
                var root = ParseObject(File.ReadAllText(path), path);
                if (FontPreferencePaths.Any(key =>
                        !string.Equals(GetString(root, key), fontFamily, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            catch { return false; }
        }
        return true;
    }

    /// <summary>
    /// Rejects files whose top-level JSON is not an object, such as an array.
    /// </summary>
    private static JsonObject ParseObject(string json, string path) =>
        JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("Invalid browser preferences: " + path);

    /// <summary>
    /// Walks the dotted path one object at a time. For example, "webkit.webprefs.fonts.serif.Arab"
    /// passes through five nested levels. A missing level, a non-object in between, or a final
    /// value that is not a string gives null.
    /// </summary>
    private static string? GetString(JsonObject root, string path)
    {
        JsonNode? node = root;
        foreach (var part in path.Split('.'))
        {
            node = (node as JsonObject)?[part];
            if (node is null) return null;
        }
        try { return node.GetValue<string?>(); }
        catch { return null; }
    }

    /// <summary>
    /// Any missing or non-object level is replaced by a new empty object, discarding a non-object
    /// value stored there. The last part is then set to the value.
    /// </summary>
    private static void SetString(JsonObject root, string path, string value)
    {
        var parts = path.Split('.');
        JsonObject objectNode = root;
        for (var index = 0; index < parts.Length - 1; index++)
        {
            if (objectNode[parts[index]] is not JsonObject child)
            {
                child = new JsonObject();
                objectNode[parts[index]] = child;
            }
            objectNode = child;
        }
        objectNode[parts[^1]] = value;
    }

    /// <summary>
    /// Stops without change if any intermediate level is missing or not an object. Emptied parent
    /// objects are left in place.
    /// </summary>
    private static void Remove(JsonObject root, string path)
    {
        var parts = path.Split('.');
        JsonObject objectNode = root;
        for (var index = 0; index < parts.Length - 1; index++)
            if (objectNode[parts[index]] is not JsonObject child) return;
            else objectNode = child;
        objectNode.Remove(parts[^1]);
    }

    /// <summary>
    /// Writes files in order. On the first failure, the files already written get their original
    /// text back and the exception is rethrown. The file whose write failed is not in the written
    /// list, so it is not rewritten.
    /// </summary>
    private static void WriteTransaction(IReadOnlyList<(string Path, string Original, string Updated)> files)
    {
        var written = new List<(string Path, string Original)>();
        try
        {
            foreach (var item in files) { WriteAtomic(item.Path, item.Updated); written.Add((item.Path, item.Original)); }
        }
        catch { foreach (var item in written) WriteAtomic(item.Path, item.Original); throw; }
    }

    /// <summary>
    /// The content goes to a sibling temporary file that is then moved over the target, instead of
    /// truncating and rewriting the target in place.
    /// </summary>
    private static void WriteAtomic(string path, string content)
    {
        var temp = path + ".coco.tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Fills in the id, display name and localized scope, so each caller supplies only installed,
    /// canApply, state and status.
    /// </summary>
    private ApplicationFontTargetInfo Result(bool installed, bool canApply, ApplicationFontTargetState state, string status) =>
        new(Id, _displayName, MessageText.Get(_scope), installed, canApply, state, status);
}
