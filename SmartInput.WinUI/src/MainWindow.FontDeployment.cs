/*
 * Runs the font apply and restore flow for the checked applications and refreshes their font
 * status. DeployFontsAsync reads the checked rows of _fontChecks, asks for confirmation and calls
 * Session.Fonts. It then re-reads the state through InspectFontsAsync and combines the
 * per-application results into one notice. InspectFontsAsync is guarded by the shared _busy flag,
 * so an inspection requested while one is running is dropped rather than queued. In verification
 * sessions deployment stops before any change, no font check page is opened, and inspection reads
 * Verification.FontTargets.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Windows.Graphics;
using WinRT.Interop;
using SmartInput.App.Services;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Input;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using UiText = SmartInput.WinUI.Text.UiText;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow
{
private async Task DeployFontsAsync(bool restore)
{
    // Ids come only from rows whose check box is exactly true, so unchecked rows and indeterminate
    // (null) rows are both left out.
    string[] ids = [.. _fontChecks.Where(static item => item.Check.IsChecked == true).Select(static item => item.Data.Id)];
    if (ids.Length == 0)
    {
        Notice(UiText.Get(UiKey.SelectAtLeastOneApp), InfoBarSeverity.Warning);
        return;
    }

    // The condition is true in verification sessions, so they return here without changing any
    // font. Otherwise the method returns unless the user picks the primary button. The dialog
    // lists the display names of the same checked rows.
    if (Session.IsVerification || await Confirm(
            UiText.Get(restore ? UiKey.RestorePreviousFontsQuestion : UiKey.ApplyFontQuestion),
            string.Join(UiText.ListSeparator, _fontChecks.Where(static item => item.Check.IsChecked == true).Select(static item => item.Data.DisplayName)),
            UiText.Get(restore ? UiKey.Restore : UiKey.Apply)) != ContentDialogResult.Primary)
        return;

    IReadOnlyList<ApplicationFontTargetInfo> results = restore
        ? await Session.Fonts.RestoreAsync(ids)
        : await Session.Fonts.ApplyAsync(ids, _selectedFont);
    // Refreshes the shown targets after the change, with no thorough scan and no revert notice. If
    // an inspection is already running, _busy makes this call return without refreshing.
    await InspectFontsAsync(thorough: false, announce: false);
    // Each of these five states means the target was not left as intended and the user must act.
    ApplicationFontTargetInfo[] attention = [.. results.Where(static x => x.State is ApplicationFontTargetState.Failed
        or ApplicationFontTargetState.ManualSetup or ApplicationFontTargetState.CloseApplication
        or ApplicationFontTargetState.Reverted or ApplicationFontTargetState.FontNotInstalled)];
    // Apply leaves a changed target Applied; Restore leaves it Ready.
    bool changed = results.Any(static x => x.State
        is ApplicationFontTargetState.Applied or ApplicationFontTargetState.Ready);
    string text = string.Join("\n", results.Select(static x =>
        TextCatalog.Format("{0}: {1}", [x.DisplayName, x.Status], isolate: Ui.Persian)));
    // Example: 4 results with 1 needing attention give the SomeApplicationsChanged line with 3 of
    // 4, while 4 of 4 give NoApplicationChanged. An empty result list also takes the first branch,
    // since 0 equals 0.
    if (attention.Length == results.Count)
        text = UiText.Get(UiKey.NoApplicationChanged) + "\n" + text;
    else if (attention.Length > 0)
        text = UiText.Format(UiKey.SomeApplicationsChanged, results.Count - attention.Length, results.Count) + "\n" + text;
    if (!restore && results.Any(x => Session.Fonts.CanOpenFontCheck(x.Id)))
        text += "\n" + UiText.Get(UiKey.FontBrowsersNote);
    if (results.Any(static x => x.State == ApplicationFontTargetState.FontNotInstalled))
        text += "\n" + UiText.Format(UiKey.FontNotInstalledNote, _selectedFont);
    // Attention outranks everything; otherwise a real Applied or restored change is informational,
    // and success is left for results that changed nothing.
    Notice(text, attention.Length > 0 ? InfoBarSeverity.Warning : changed ? InfoBarSeverity.Informational : InfoBarSeverity.Success);
}

private Task ShowFontVerificationAsync(ApplicationFontTargetInfo browser)
{
    // Verification sessions open nothing and show no warning. Otherwise a false return from
    // OpenFontCheck means the check page for that application was not opened.
    if (!Session.IsVerification && !Session.Fonts.OpenFontCheck(browser.Id, _selectedFont))
        Notice(UiText.Format(UiKey.FontCheckNotOpened, browser.DisplayName), InfoBarSeverity.Warning);
    return Task.CompletedTask;
}

private async Task InspectFontsAsync(bool thorough, bool announce)
{
    // A call made while another inspection is still awaiting returns at once and leaves the
    // current list in place.
    if (_busy)
        return;
    _busy = true;
    try
    {
        IReadOnlyList<ApplicationFontTargetInfo> results = Session.IsVerification
            ? Verification.FontTargets
            : await Session.Fonts.InspectAsync(_selectedFont, thorough);
        ShowFontTargets(results);
        // Only installed applications whose change was put back since count as reverted.
        string[] removed = [.. results.Where(static x => x.IsInstalled && x.State == ApplicationFontTargetState.Reverted).Select(static x => x.DisplayName)];
        if (announce && removed.Length > 0)
            Notice(UiText.Format(UiKey.FontsRevertedNotice, string.Join(UiText.ListSeparator, removed)), InfoBarSeverity.Warning);
    }
    finally
    {
        // Cleared in finally so that a failed inspection does not block every later one.
        _busy = false;
    }
}

}
