/*
 * Sets a font family in an application's JSON settings file, at one or more property paths, and
 * can undo it. Inspect parses the file, tolerating comments and trailing commas, and reports
 * whether every path already holds the family. Apply saves the file's whole original text in
 * ApplicationFontBackupStore, writes the family to each path, re-reads the file to verify it, and
 * records the applied font. Restore writes that saved text back verbatim, which also returns
 * comments and formatting that the parsed rewrite drops.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SmartInput.App.Services.ApplicationFonts;

internal sealed class JsonSettingsApplicationFontAdapter : IApplicationFontAdapter
{
    /// <summary>
    /// The backup entry for the settings path stores the complete original file text under this
    /// single key.
    /// </summary>
    internal const string OriginalFileBackupKey = "__originalFile";
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _displayName;
    private readonly SmartInput.Core.Text.Localization.MessageKey _scope;
    private readonly string _settingsPath;
    /// <summary>
    /// Each entry is a property path from the root. For example, ["editor","font"] addresses
    /// root.editor.font.
    /// </summary>
    private readonly IReadOnlyList<string[]> _fontKeys;
    private readonly ApplicationFontBackupStore _backups;

    public JsonSettingsApplicationFontAdapter(
        string id,
        string displayName,
        SmartInput.Core.Text.Localization.MessageKey scope,
        string settingsPath,
        IReadOnlyList<string[]> fontKeys,
        ApplicationFontBackupStore backups)
    {
        Id = id;
        _displayName = displayName;
        _scope = scope;
        _settingsPath = settingsPath;
        _fontKeys = fontKeys;
        _backups = backups;
    }

    public string Id { get; }

    /// <summary>
    /// A missing file is ManualSetup when its folder exists and NotInstalled otherwise, and
    /// unparsable JSON is ManualSetup. The thorough flag is not read.
    /// </summary>
    public ApplicationFontTargetInfo Inspect(string fontFamily, bool thorough = false)
    {
        if (!File.Exists(_settingsPath))
        {
            var directory = Path.GetDirectoryName(_settingsPath);
            return directory is not null && Directory.Exists(directory)
                ? Result(true, false, ApplicationFontTargetState.ManualSetup, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusOpenAppOnce))
                : Result(false, false, ApplicationFontTargetState.NotInstalled, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNotInstalled));
        }

        if (!TryReadRoot(out var root))
        {
            return Result(true, false, ApplicationFontTargetState.ManualSetup, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusInvalidJson));
        }

        if (UsesFont(root, fontFamily))
        {
            return Result(true, true, ApplicationFontTargetState.Applied, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusApplied));
        }

        if (_backups.WasApplied(Id, fontFamily))
        {
            // The log reads the first key path, so this line needs at least one entry in
            // _fontKeys.
            Log($"inspect target={Id} font=\"{fontFamily}\" appliedAt={_backups.GetAppliedAt(Id):O} found=\"{SmartInput.Core.Diagnostics.DiagnosticLog.Escaped(GetValue(root, _fontKeys[0]))}\" state=Reverted");
            return Result(true, true, ApplicationFontTargetState.Reverted,
                SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.FontStatusReverted, _displayName));
        }

        return Result(true, true, ApplicationFontTargetState.Ready, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusReady));
    }

    public ApplicationFontTargetInfo Apply(string fontFamily)
    {
        var current = Inspect(fontFamily);
        if (!current.CanApply || current.State == ApplicationFontTargetState.Applied)
        {
            return current;
        }

        // The raw text is captured before any change, so the backup holds the file exactly as it
        // was on disk.
        var original = File.ReadAllText(_settingsPath);
        if (!TryReadRoot(out var root))
        {
            return Result(true, false, ApplicationFontTargetState.ManualSetup, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusInvalidJson));
        }

        // Only the text read on this call is offered to the store as the original file.
        _backups.GetOrAdd(Id, _settingsPath, () => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [OriginalFileBackupKey] = original
        });
        foreach (var key in _fontKeys)
        {
            SetValue(root, key, fontFamily);
        }

        // Serializing the parsed tree drops comments and uses indented output, so the file's
        // formatting changes after Apply.
        Write(root.ToJsonString(WriteOptions));
        // The file is re-read from disk so the check covers what was actually saved. On failure
        // the new content stays written and SetAppliedFont is skipped.
        if (!TryReadRoot(out var written) || !UsesFont(written, fontFamily))
        {
            throw new InvalidOperationException($"The {_displayName} font setting could not be verified.");
        }

        _backups.SetAppliedFont(Id, fontFamily);
        Log($"apply target={Id} font=\"{fontFamily}\" keys={_fontKeys.Count} state=Applied");
        return Result(true, true, ApplicationFontTargetState.Applied, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusApplied));
    }

    public ApplicationFontTargetInfo Restore()
    {
        if (!File.Exists(_settingsPath))
        {
            return Result(false, false, ApplicationFontTargetState.NotInstalled, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNotInstalled));
        }

        var target = _backups.GetTarget(Id);
        // A backup is needed for this exact settings path, with the original-text key present and
        // not null; otherwise nothing is written.
        if (!target.TryGetValue(_settingsPath, out var backup) || !backup.TryGetValue(OriginalFileBackupKey, out var original) || original is null)
        {
            return Result(true, true, ApplicationFontTargetState.Ready, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNoBackup));
        }

        Write(original);
        _backups.ClearTarget(Id);
        return Result(true, true, ApplicationFontTargetState.Ready, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusRestored));
    }

    private static void Log(ref SmartInput.Core.Diagnostics.DiagnosticMessageHandler message)
    {
        SmartInput.Core.Diagnostics.DiagnosticLog.Write("Fonts", ref message);
    }

    /// <summary>
    /// A blank file parses as an empty object. A non-object root such as an array, or any read or
    /// parse error, returns false with an empty placeholder object.
    /// </summary>
    private bool TryReadRoot(out JsonObject root)
    {
        try
        {
            var content = File.ReadAllText(_settingsPath);
            root = JsonNode.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content, nodeOptions: default, ParseOptions) as JsonObject
                   ?? throw new InvalidOperationException("The settings root is not a JSON object.");
            return true;
        }
        catch
        {
            root = [];
            return false;
        }
    }

    /// <summary>
    /// Every path must equal the family, ignoring case, and a blank family never matches. With no
    /// paths configured, All is true for any non-blank family.
    /// </summary>
    private bool UsesFont(JsonObject root, string fontFamily)
        => !string.IsNullOrWhiteSpace(fontFamily) &&
           _fontKeys.All(key => string.Equals(GetValue(root, key), fontFamily, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Walks the path one property at a time and yields null as soon as a step is missing or is not
    /// an object.
    /// </summary>
    private static string? GetValue(JsonObject root, IReadOnlyList<string> key)
    {
        JsonNode? node = root;
        foreach (var part in key)
        {
            if (node is not JsonObject item || !item.TryGetPropertyValue(part, out node))
            {
                return null;
            }
        }

        return node?.GetValue<string>();
    }

    /// <summary>
    /// Any intermediate step that is missing or not an object is replaced by a new empty object, so
    /// the final property can always be set.
    /// </summary>
    private static void SetValue(JsonObject root, IReadOnlyList<string> key, string value)
    {
        var node = root;
        for (var i = 0; i < key.Count - 1; i++)
        {
            if (node[key[i]] is not JsonObject child)
            {
                child = [];
                node[key[i]] = child;
            }

            node = child;
        }

        node[key[^1]] = value;
    }

    /// <summary>
    /// The content goes to a temporary sibling that is moved over the settings file. Unlike the
    /// browser adapter, this does not create the parent directory.
    /// </summary>
    private void Write(string content)
    {
        var temp = _settingsPath + ".coco.tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, _settingsPath, overwrite: true);
    }

    private ApplicationFontTargetInfo Result(bool installed, bool canApply, ApplicationFontTargetState state, string status)
        => new(Id, _displayName, SmartInput.Core.Text.Localization.MessageText.Get(_scope), installed, canApply, state, status);
}
