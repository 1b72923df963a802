using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SmartInput.WinUI;

internal partial class MainWindow
{
    private void ShowFontTargets(
        StackPanel apps,
        List<(ApplicationFontTargetInfo Info, CheckBox Box)> choices,
        string selected,
        TextBlock status,
        IReadOnlyList<ApplicationFontTargetInfo> all)
    {
        var fonts = Session.Fonts;
        apps.Children.Clear();
        choices.Clear();
        var targets = all
            .Where(x => x.IsInstalled)
            .ToArray();
        // Counts targets that are not installed; they get no row and only appear in the summary.
        var unavailable = all.Count - targets.Length;
        foreach (var target in targets)
        {
            var box = new CheckBox { Content = target.DisplayName };
            // Installed targets that cannot be applied still appear, but their box is disabled.
            box.IsEnabled = target.CanApply;
            box.MinHeight = 40;
            var row = Ui.Named(box, target.DisplayName);
            var details = Ui.Stack(
                Ui.Text(target.Scope),
                Ui.Text(target.Status, true));
            details.Spacing = 4;
            // The && applies to the whole pattern, so all three states need CanOpenFontCheck
            // before the browser button appears.
            if (target.State is ApplicationFontTargetState.FontCheckAvailable or
                ApplicationFontTargetState.BrowserNeedsSetup or
                ApplicationFontTargetState.EnterpriseManaged &&
                fonts.CanOpenFontCheck(target.Id))
            {
                // The click handler keeps this target and the font selected when the list was
                // built.
                var browser = target;
                var action = Ui.Button(
                    UiText.Get(UiKey.ShowFontInBrowser),
                    () =>
                    {
                        // In verification sessions no browser opens and no warning is shown.
                        if (!Session.IsVerification &&
                            !Session.Fonts.OpenFontCheck(
                                browser.Id,
                                selected))
                            Notice(
                                UiText.Format(
                                    UiKey.FontCheckNotOpened,
                                    browser.DisplayName),
                                InfoBarSeverity.Warning);
                        return Task.CompletedTask;
                    },
                    icon: Symbol.View);
                Ui.Named(
                    action,
                    TextCatalog.Format(
                        "{0}: {1}",
                        [UiText.Get(UiKey.ShowFontInBrowser), browser.DisplayName],
                        Ui.Persian));
                details.Children.Add(Ui.Actions(action));
            }
            apps.Children.Add(Ui.Pair(row, details));
            choices.Add((target, row));
        }
        var supported = targets.Count(x => x.CanApply);
        // The summary reports applicable targets, installed targets, and the count left out as not
        // installed.
        status.Text = targets.Length == 0
            ? UiText.Get(UiKey.NoSupportedAppDetected)
            : UiText.Format(
                UiKey.FontAppsSummary,
                supported,
                targets.Length,
                unavailable);
    }

    private static bool IsSelectedFont(string font, string selected)
    {
        return string.Equals(font, selected, StringComparison.OrdinalIgnoreCase);
    }

    private string ChangeTypingFont(
        string[] fontNames,
        int index,
        TextBlock preview)
    {
        var selected = fontNames[index];
        Session.Save(s => s with
        {
            General = s.General with
            {
                TypingFontFamily = selected
            }
        });
        // Shabnam names use the app's bundled Persian font instead of looking up an installed
        // family.
        preview.FontFamily = selected.StartsWith("Shabnam", StringComparison.OrdinalIgnoreCase)
            ? Ui.PersianFont
            : new FontFamily(selected);
        return selected;
    }

    private bool CanSetUpBrowser(ApplicationFontTargetInfo target)
    {
        // Both conditions must hold: the browser needs setup, and a font check can be opened for
        // it.
        return target.State == ApplicationFontTargetState.BrowserNeedsSetup &&
            Session.Fonts.CanOpenFontCheck(target.Id);
    }

    private Task RescanFontApplicationsAsync()
    {
        return RefreshFontApplicationAsync(true, true);
    }

    private Task SelectAllInstalledAsync(
        List<(
            ApplicationFontTargetInfo Info,
            CheckBox Box)> choices)
    {
        // Targets that cannot be applied are unchecked, not just left as they were.
        foreach (var choice in choices)
            choice.Box.IsChecked = choice.Info.CanApply;
        return Task.CompletedTask;
    }

    private Task ApplySelectedFontsAsync()
    {
        return ChangeApplicationFontsAsync(false);
    }

    private Task RestoreSelectedFontsAsync()
    {
        return ChangeApplicationFontsAsync(true);
    }

    /// <summary>
    /// An async void event handler catches here, because its exceptions cannot be awaited by the
    /// caller.
    /// </summary>
    private async void RefreshFontApplications(
        object sender,
        RoutedEventArgs args)
    {
        try
        {
            await RefreshFontApplicationAsync(false, true);
        }
        catch (Exception ex)
        {
            Notice(ex.Message, InfoBarSeverity.Error);
        }
    }
}
