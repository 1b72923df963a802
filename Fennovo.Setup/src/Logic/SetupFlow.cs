using System.Collections.Generic;
using System.Globalization;
using SmartInput.Core.Updates;

namespace Fennovo.Setup.Logic;

/// <summary>
/// The setup's rules, free of WPF and the engine: the page from what was asked and what is installed,
/// what an unattended run does, the MSI's variables, cancelling, starting Fennovo afterwards, and what
/// the run ends with for the app's updater (exit code and result file, through Core's shared definitions).
/// </summary>
internal static class SetupFlow
{
    /// <summary>The bundle's MSI package.</summary>
    public const string MsiPackageId = "CoCoTypingMsi";
    private const int InstallUserExitStatus = unchecked((int)0x80070642); // HRESULT of ERROR_INSTALL_USEREXIT
    private const string TestBuildVersion = "0.0.0";

    /// <summary>Run value names of earlier releases; the same list as the app's StartupRegistrationService.LegacyRunValueNames.</summary>
    public static IEnumerable<string> LegacyStartupRunValueNames { get; } = ["SmartInput", "CoCo Typing"];

    /// <summary>The bundle's own display version (with its pre-release part), else the engine's version.</summary>
    public static string DisplayVersion(string? variableValue, string bundleVersion) =>
        string.IsNullOrWhiteSpace(variableValue) ? bundleVersion : variableValue.Trim();

    public static SetupLanguage InitialLanguage(CultureInfo uiCulture) =>
        uiCulture.TwoLetterISOLanguageName == "fa" ? SetupLanguage.Persian : SetupLanguage.English;

    /// <summary>
    /// A test build ships version 0.0.0, so every installed release looks newer: it may replace one,
    /// though not another test build.
    /// </summary>
    public static bool MayReplaceNewer(bool testBuild, string installedBundleVersion) =>
        testBuild && installedBundleVersion.Trim() != TestBuildVersion;

    /// <summary>A newer install outranks an older one, and either outranks this version's own package.</summary>
    public static InstalledRelation Relation(bool packagePresent, bool relatedOlder, bool relatedNewer) =>
        relatedNewer ? InstalledRelation.Newer
        : relatedOlder ? InstalledRelation.Older
        : packagePresent ? InstalledRelation.Same
        : InstalledRelation.None;

    /// <summary>
    /// Uninstall and help are taken as asked; install, repair and modify follow what is installed. A test
    /// build is offered as an update even over a newer version (its MSI reads as a downgrade).
    /// </summary>
    public static SetupMode Mode(RequestedAction requested, InstalledRelation installed, bool testBuild) => requested switch
    {
        RequestedAction.Help => SetupMode.Help,
        RequestedAction.Uninstall => SetupMode.Uninstall,
        RequestedAction.Other => SetupMode.Unsupported,
        _ => installed switch
        {
            InstalledRelation.None => SetupMode.Install,
            InstalledRelation.Older => SetupMode.Update,
            InstalledRelation.Same => SetupMode.Maintenance,
            _ => testBuild ? SetupMode.Update : SetupMode.NewerInstalled,
        },
    };

    /// <summary>What a run without buttons does on each page; maintenance repairs.</summary>
    public static PlannedAction Unattended(SetupMode mode) => mode switch
    {
        SetupMode.Install or SetupMode.Update => PlannedAction.Install,
        SetupMode.Maintenance => PlannedAction.Repair,
        SetupMode.Uninstall => PlannedAction.Uninstall,
        _ => PlannedAction.None,
    };

    /// <summary>
    /// The MSI's startup shortcut ("1" or "0"): a fresh install takes the choice on the page; an update or
    /// repair keeps the shortcut there is. The app's own Run value is not the MSI's and survives either way.
    /// </summary>
    public static string StartupValue(SetupMode mode, bool startupChosen, bool startupShortcutExists) =>
        (mode == SetupMode.Install ? startupChosen : (mode is SetupMode.Update or SetupMode.Maintenance) && startupShortcutExists)
            ? "1" : "0";

    /// <summary>
    /// The app's first-run language for the MSI to record ("fa" or "en", as the app's InstallerLanguage
    /// reads it); only a fresh install chooses it, other runs pass "" and keep what is recorded.
    /// </summary>
    public static string LanguageValue(SetupMode mode, SetupLanguage appLanguage) =>
        mode != SetupMode.Install ? string.Empty : appLanguage == SetupLanguage.Persian ? "fa" : "en";

    /// <summary>A cancel request stops the engine only before the point of no return.</summary>
    public static bool HonoursCancel(bool cancelRequested, bool pastPointOfNoReturn) =>
        cancelRequested && !pastPointOfNoReturn;

    public static CancelOffer Cancel(bool cancelRequested, bool pastPointOfNoReturn) =>
        pastPointOfNoReturn ? CancelOffer.Gone
        : cancelRequested ? CancelOffer.Cancelling
        : CancelOffer.Offered;

    /// <summary>The MSI gave up on a cancel request: what follows is its rollback, which cannot be cancelled.</summary>
    public static bool EndsCancellation(string packageId, int status) =>
        packageId == MsiPackageId && status == InstallUserExitStatus;

    /// <summary>
    /// The code passed to the engine's Quit, which is the setup's process exit code and what the app's
    /// <see cref="SetupExitCodes.Classify"/> reads: success or 3010 for a restart; the user's cancel as
    /// ERROR_INSTALL_USEREXIT; a refused elevation prompt (Burn's ERROR_CANCELLED without a cancel
    /// request) as ERROR_ACCESS_DENIED; any other Win32 HRESULT as its Win32 code; else the status.
    /// </summary>
    public static int ExitCode(int status, bool restartRequired, bool cancelRequested)
    {
        if (status >= 0)
        {
            return restartRequired ? SetupExitCodes.RestartRequired : SetupExitCodes.Success;
        }
        if (cancelRequested)
        {
            return SetupExitCodes.InstallUserExit;
        }
        int code = (status & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? status & 0xFFFF : status;
        return code == SetupExitCodes.Cancelled ? SetupExitCodes.AccessDenied : code;
    }

    /// <summary>
    /// Beside the /log file the app passed (see <see cref="UpdateFileNames"/>); null (nothing written)
    /// when the window was shown, as no updater waits for such a run, or without a log.
    /// </summary>
    public static string? ResultFilePath(string bundleLogPath, bool windowShown) =>
        windowShown || string.IsNullOrEmpty(bundleLogPath) ? null : UpdateFileNames.ResultPathForLog(bundleLogPath);

    public static string ResultFileText(int exitCode, int status, string displayVersion, bool restartRequired) =>
        new SetupResultFile(exitCode, $"0x{status:X8}", displayVersion, restartRequired).ToText();

    /// <summary>The app's Run values go with a finished uninstall, unless another setup is replacing this one.</summary>
    public static bool RemovesStartupRunValues(PlannedAction planned, bool succeeded, bool runByAnotherSetup) =>
        planned == PlannedAction.Uninstall && succeeded && !runByAnotherSetup;

    /// <summary>
    /// After an install or repair that needs no restart: a Fennovo that was running is started again, and
    /// a fresh install with the window shown starts it for the first time.
    /// </summary>
    public static bool StartFennovoAfterwards(PlannedAction planned, SetupMode mode, bool windowShown, bool wasRunning, bool succeeded, bool restartRequired) =>
        succeeded && !restartRequired && (planned is PlannedAction.Install or PlannedAction.Repair)
        && (wasRunning || (windowShown && mode == SetupMode.Install));

    /// <summary>The done page offers to open Fennovo when it is installed, not started and needs no restart.</summary>
    public static bool OffersOpenFennovo(PlannedAction planned, bool succeeded, bool started, bool restartRequired) =>
        succeeded && !started && !restartRequired && (planned is PlannedAction.Install or PlannedAction.Repair);
}
