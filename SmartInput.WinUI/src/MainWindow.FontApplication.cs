/*
 * Builds the Fonts tab, which stores the chosen typing font in the settings and lists the
 * applications that font can be applied to. FontsPage creates the controls and keeps the list
 * panel, status line and check-box rows in fields. The page's Loaded event starts an inspection,
 * and ShowFontTargets rebuilds the list from the inspected targets. Choosing a font saves it at
 * once and updates the right-to-left preview. Select supported checks the rows held in
 * _fontChecks. Apply and Restore both go through DeployFontsAsync and differ only in its restore
 * flag.
 */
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
    /// <summary>The application rows of the Fonts tab and their check boxes, in list order.</summary>
    private readonly List<(ApplicationFontTargetInfo Data, CheckBox Check)> _fontChecks = [];
    /// <summary>The typing font the tab applies: the saved one, then the one chosen.</summary>
    private string _selectedFont = "";
    /// <summary>True while an inspection runs; a second one meanwhile does nothing.</summary>
    private bool _busy;
    /// <summary>
    /// Assigned in FontsPage. ShowFontTargets writes into this panel and _fontStatus, so the page
    /// must be built before any inspection result is shown.
    /// </summary>
    private StackPanel _fontApps = null!;
    private TextBlock _fontStatus = null!;

    /// <summary>
    /// The Fonts tab: the typing font with a Persian preview, and the applications it can be
    /// applied to, inspected when the tab opens.
    /// </summary>
    private UIElement FontsPage()
    {
        // The installed families, and the two the installer adds, even before they are installed.
        string[] fontNames;
        // The using block disposes the font collection once the names are copied out. Duplicates
        // are removed ignoring case, and the list is then sorted.
        using (var installed = new System.Drawing.Text.InstalledFontCollection())
            fontNames = installed.Families.Select(family => family.Name)
                .Concat(["Shabnam", "Shabnam FD"]).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
        _selectedFont = Session.Settings.General.TypingFontFamily;
        var preview = Ui.Text(UiText.FontPreviewSample);
        preview.FontSize = 22;
        preview.FlowDirection = FlowDirection.RightToLeft;
        // A Shabnam family is drawn with Ui.PersianFont rather than looked up by name, so the
        // preview works even when that family is not installed yet.
        preview.FontFamily = _selectedFont.StartsWith("Shabnam", StringComparison.OrdinalIgnoreCase) ? Ui.PersianFont : new FontFamily(_selectedFont);
        // FindIndex gives -1 when the saved family is not in the list, so nothing is selected.
        var font = Ui.Choice(UiText.Get(UiKey.TypingFont), fontNames, Array.FindIndex(fontNames, name => IsSelectedFont(name, _selectedFont)),
            index => _selectedFont = ChangeTypingFont(fontNames, index, preview));
        _fontApps = new StackPanel { Spacing = 8 };
        _fontStatus = Ui.Text(string.Empty, true);
        // The page is rebuilt each time it is created, so rows from an earlier build are
        // discarded.
        _fontChecks.Clear();
        var page = Ui.Page(
            Ui.Section(UiText.Get(UiKey.TypingFont), font, preview),
            Ui.Section(UiText.Get(UiKey.ApplicationDefaults), HelpButton(HelpTopic.Fonts),
                Ui.Actions(Ui.Icon(UiText.Get(UiKey.RefreshApplications), Symbol.Refresh, RescanFontApplicationsAsync),
                    Ui.Button(UiText.Get(UiKey.SelectSupported), () => SelectSupportedAsync(_fontChecks))),
                _fontApps,
                _fontStatus,
                Ui.Actions(Ui.Button(UiText.Get(UiKey.ApplyFont), ApplySelectedFontsAsync, true, Symbol.Font),
                    Ui.Button(UiText.Get(UiKey.RestorePrevious), RestoreSelectedFontsAsync, false, Symbol.Undo))));
        // Every load of the page starts a quick inspection, not a thorough one.
        page.Loaded += RefreshFontApplications;
        return page;
    }

    /// <summary>Shows inspected targets in the Fonts tab's list.</summary>
    private void ShowFontTargets(IReadOnlyList<ApplicationFontTargetInfo> all) =>
        ShowFontTargets(_fontApps, _fontChecks, _selectedFont, _fontStatus, all);

    private void ShowFontTargets(
        StackPanel apps,
        List<(ApplicationFontTargetInfo Info, CheckBox Box)> choices,
        string selected,
        TextBlock status,
        IReadOnlyList<ApplicationFontTargetInfo> all)
    {
        var fonts = Session.Fonts;
        // Both the panel and the row list are cleared together, so _fontChecks always matches the
        // rows on screen.
        apps.Children.Clear();
        choices.Clear();
        var targets = all
            .Where(x => x.IsInstalled)
            .ToArray();
        // Targets that are not installed are counted but not listed. For example, 5 targets with 3
        // installed, 2 of them applicable, give the summary 2, 3 and 2.
        var unavailable = all.Count - targets.Length;
        foreach (var target in targets)
        {
            var box = new CheckBox { Content = target.DisplayName };
            // Rows that cannot take the font are shown but cannot be checked.
            box.IsEnabled = target.CanApply;
            box.MinHeight = 40;
            var row = Ui.Named(box, target.DisplayName);
            var details = Ui.Stack(
                Ui.Text(target.Scope),
                Ui.Text(target.Status, true));
            details.Spacing = 4;
            // The && applies to the whole pattern, so both states need CanOpenFontCheck before
            // the browser button appears: a font written to the profiles is checked there, and a
            // browser that needs setting up by hand shows the font there.
            if (target.State is ApplicationFontTargetState.Written or
                ApplicationFontTargetState.ManualSetup &&
                fonts.CanOpenFontCheck(target.Id))
            {
                var browser = target;
                var action = Ui.Button(
                    UiText.Get(UiKey.ShowFontInBrowser),
                    () =>
                    {
                        // In a verification session nothing is opened and no warning is shown. The
                        // check uses the font that was selected when this list was built.
                        if (!Session.IsVerification &&
                            !Session.Fonts.OpenFontCheck(
                                browser.Id,
                                selected))
                            Notice(
                                UiText.Format(
                                    UiKey.FontCheckNotOpened,
                                    browser.DisplayName),
                                InfoBarSeverity.Warning);
                        // The button takes a Func<Task>, so this synchronous handler returns a
                        // completed task.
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
            // The tuple stores the CheckBox that Ui.Named returned, and SelectSupportedAsync later
            // reads its IsChecked.
            choices.Add((target, row));
        }
        // An empty installed list shows its own message instead of a summary with zero counts.
        var supported = targets.Count(x => x.CanApply);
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
        // Matching ignores case, in the same way as the Distinct call that built the list.
        return string.Equals(font, selected, StringComparison.OrdinalIgnoreCase);
    }

    private string ChangeTypingFont(
        string[] fontNames,
        int index,
        TextBlock preview)
    {
        // The index comes from the choice control built over the same fontNames array.
        var selected = fontNames[index];
        Session.Save(s => s with
        {
            General = s.General with
            {
                TypingFontFamily = selected
            }
        });
        preview.FontFamily = selected.StartsWith("Shabnam", StringComparison.OrdinalIgnoreCase)
            ? Ui.PersianFont
            : new FontFamily(selected);
        // The name is returned so the caller can store it in _selectedFont.
        return selected;
    }

    private bool CanSetUpBrowser(ApplicationFontTargetInfo target)
    {
        // This is true only for the ManualSetup state, not for Written, and only when a font check
        // can be opened for that target.
        return target.State == ApplicationFontTargetState.ManualSetup &&
            Session.Fonts.CanOpenFontCheck(target.Id);
    }

    private Task RescanFontApplicationsAsync()
    {
        // A manual rescan is thorough, while the scan on page load is quick. Both announce their
        // result.
        return InspectFontsAsync(thorough: true, announce: true);
    }

    private Task SelectSupportedAsync(
        List<(
            ApplicationFontTargetInfo Info,
            CheckBox Box)> choices)
    {
        // Supported rows are checked and all others are unchecked, so earlier choices are replaced
        // rather than extended.
        foreach (var choice in choices)
            choice.Box.IsChecked = choice.Info.CanApply;
        return Task.CompletedTask;
    }

    private Task ApplySelectedFontsAsync()
    {
        return DeployFontsAsync(restore: false);
    }

    private Task RestoreSelectedFontsAsync()
    {
        return DeployFontsAsync(restore: true);
    }

    /// <summary>
    /// This is an async void event handler, so a failure cannot reach a caller. It is caught here
    /// and shown as an error notice.
    /// </summary>
    private async void RefreshFontApplications(
        object sender,
        RoutedEventArgs args)
    {
        try
        {
            await InspectFontsAsync(thorough: false, announce: true);
        }
        catch (Exception ex)
        {
            Notice(ex.Message, InfoBarSeverity.Error);
        }
    }
}
