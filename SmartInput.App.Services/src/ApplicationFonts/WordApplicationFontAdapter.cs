/*
 * Switches the target application's default font for new documents and can put the previous font
 * back, keeping a copy of that font between calls. Inspect works out a status from three sources:
 * whether the application is installed, what the backup store recorded about an earlier apply, and
 * whether a "WINWORD" process is running. Apply and Restore change anything only when no such
 * process runs. Apply reads the current font pair through the bridge, stores it in the backup
 * store, writes the requested family into both fields and checks the read-back. Restore writes the
 * stored pair back and clears the store's entry for this target.
 */
namespace SmartInput.App.Services.ApplicationFonts;

internal sealed record WordFontSnapshot(string Name, string NameBi);

internal sealed class WordApplicationFontAdapter(
    ApplicationFontBackupStore backups,
    IWordFontBridge bridge,
    Func<string, bool> isProcessRunning)
    : IApplicationFontAdapter
{
    /// <summary>
    /// Key inside this target's backup entry under which the pre-apply "Name" and "NameBi" values
    /// are kept.
    /// </summary>
    private const string BackupItemId = "normal-template";
    private const string DisplayName = "Microsoft Word";

    /// <summary>
    /// Key for all backup store calls; it matches the "word" literal used in Result.
    /// </summary>
    public string Id => "word";

    public ApplicationFontTargetInfo Inspect(string fontFamily, bool thorough = false)
    {
        if (!bridge.IsInstalled)
        {
            return Result(
                installed: false,
                canApply: false,
                ApplicationFontTargetState.NotInstalled,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNotInstalled));
        }

        // An applied status comes from the store's record alone, so a non-thorough inspection
        // returns Applied without reading the font.
        if (backups.WasApplied(Id, fontFamily))
        {
            // The read-back happens only when thorough and no process is running, so a running
            // instance keeps the status at Applied.
            if (thorough && !isProcessRunning("WINWORD"))
            {
                var snapshot = bridge.Read();
                // Any change to either field since the apply, even to just one of them, is
                // reported as Reverted.
                if (!UsesFont(snapshot, fontFamily))
                {
                    Log(
                        $"inspect target={Id} font=\"{fontFamily}\" appliedAt={backups.GetAppliedAt(Id):O} " +
                        $"found=(\"{SmartInput.Core.Diagnostics.DiagnosticLog.Escaped(snapshot.Name)}\", " +
                        $"\"{SmartInput.Core.Diagnostics.DiagnosticLog.Escaped(snapshot.NameBi)}\") state=Reverted");
                    return Result(
                        installed: true,
                        canApply: true,
                        ApplicationFontTargetState.Reverted,
                        SmartInput.Core.Text.Localization.MessageText.Format(
                            SmartInput.Core.Text.Localization.MessageKey.FontStatusReverted,
                            DisplayName));
                }
            }

            return Result(
                installed: true,
                canApply: true,
                ApplicationFontTargetState.Applied,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusAppliedNewDocuments));
        }

        if (!isProcessRunning("WINWORD"))
        {
            return Result(
                installed: true,
                canApply: true,
                ApplicationFontTargetState.Ready,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusReady));
        }

        return Result(
            installed: true,
            canApply: true,
            ApplicationFontTargetState.CloseApplication,
            SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusCloseWord));
    }

    public ApplicationFontTargetInfo Apply(string fontFamily)
    {
        // This is a non-thorough inspection, so it can never return Reverted, and a recorded apply
        // returns early below.
        var inspection = Inspect(fontFamily);
        if (!inspection.CanApply || inspection.State == ApplicationFontTargetState.Applied)
        {
            return inspection;
        }

        // The process check runs again because a CloseApplication inspection still has CanApply
        // true and falls through to this point.
        if (isProcessRunning("WINWORD"))
        {
            return Result(
                installed: true,
                canApply: true,
                ApplicationFontTargetState.CloseApplication,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusCloseWord));
        }

        var previous = bridge.Read();
        // The values passed in are the ones read before this write, so the stored backup holds the
        // font that was in effect before this apply.
        backups.GetOrAdd(Id, BackupItemId, () => new Dictionary<string, string>
        {
            ["Name"] = previous.Name,
            ["NameBi"] = previous.NameBi
        });

        var applied = bridge.Write(fontFamily, fontFamily);
        // If the write is not retained, the method throws. The backup stays stored but no applied
        // font is recorded, so Restore can still write the earlier pair back.
        if (!UsesFont(applied, fontFamily))
        {
            throw new InvalidOperationException("Word did not retain the selected font.");
        }

        backups.SetAppliedFont(Id, fontFamily);
        Log(
            $"apply target={Id} font=\"{fontFamily}\" readback=(\"{SmartInput.Core.Diagnostics.DiagnosticLog.Escaped(applied.Name)}\", " +
            $"\"{SmartInput.Core.Diagnostics.DiagnosticLog.Escaped(applied.NameBi)}\") state=Applied");
        return Result(
            installed: true,
            canApply: true,
            ApplicationFontTargetState.Applied,
            SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusAppliedNewDocuments));
    }

    public ApplicationFontTargetInfo Restore()
    {
        if (!bridge.IsInstalled)
        {
            return Result(
                installed: false,
                canApply: false,
                ApplicationFontTargetState.NotInstalled,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNotInstalled));
        }

        if (isProcessRunning("WINWORD"))
        {
            return Result(
                installed: true,
                canApply: true,
                ApplicationFontTargetState.CloseApplication,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusCloseWord));
        }

        var backup = backups.GetTarget(Id);
        // A missing entry or a missing "Name" value gives Ready with the no-backup message and
        // writes nothing.
        if (!backup.TryGetValue(BackupItemId, out var previous) ||
            previous.GetValueOrDefault("Name") is not { } previousName)
        {
            return Result(
                installed: true,
                canApply: true,
                ApplicationFontTargetState.Ready,
                SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusNoBackup));
        }

        // A missing "NameBi" falls back to the stored "Name", so both fields are written with the
        // same family.
        var previousNameBi = previous.GetValueOrDefault("NameBi") ?? previousName;
        bridge.Write(previousName, previousNameBi);
        // The entry is cleared after the write, and the write's returned snapshot is not checked
        // here.
        backups.ClearTarget(Id);
        return Result(
            installed: true,
            canApply: true,
            ApplicationFontTargetState.Ready,
            SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontStatusRestored));
    }

    /// <summary>
    /// Both fields must match, ignoring case. For example, "Arial"/"ARIAL" counts as a match, while
    /// "Arial"/"Calibri" does not.
    /// </summary>
    private static bool UsesFont(WordFontSnapshot snapshot, string fontFamily) =>
        string.Equals(snapshot.Name, fontFamily, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(snapshot.NameBi, fontFamily, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Passes the interpolated message by reference to the diagnostic log under the "Fonts"
    /// category.
    /// </summary>
    private static void Log(ref SmartInput.Core.Diagnostics.DiagnosticMessageHandler message) =>
        SmartInput.Core.Diagnostics.DiagnosticLog.Write("Fonts", ref message);

    /// <summary>
    /// Every result carries the same new-documents scope text, and only the flags, the state and
    /// the status message vary.
    /// </summary>
    private static ApplicationFontTargetInfo Result(
        bool installed,
        bool canApply,
        ApplicationFontTargetState state,
        string status) =>
        new("word", DisplayName, SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.FontScopeNewDocuments), installed, canApply, state, status);
}
