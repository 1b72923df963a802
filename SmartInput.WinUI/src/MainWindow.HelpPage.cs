/*
 * Builds the main window's help, about and typing-mode pages. Help text from HelpContent becomes a
 * headed stack of marker-and-prose rows, and ApplyHelpLanguage styles each element for English or
 * Persian. Left-to-right parts of the text are added as values. A help button opens a dialog whose
 * language switch re-renders the topic, and the dialog's primary button swaps in the full help
 * page. The typing page reads Session.Settings, and every choice or toggle writes back through
 * Session.Save. SaveTypingMode also rebuilds the settings view so the card for the new mode
 * appears.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;

namespace SmartInput.WinUI;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// The heading is always the first child, before any content, so a caller can drop the title by
    /// removing child 0.
    /// </summary>
    private static StackPanel HelpHeading(string title, bool persian, params UIElement[] content)
    {
        var stack = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 24) };
        var heading = new TextBlock
        {
            Text = title,
            Style = Ui.Style("SubtitleTextBlockStyle"),
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        // Level 2 lets screen readers jump between help sections by heading.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        stack.Children.Add(heading);
        foreach (var element in content)
            stack.Children.Add(element);
        ApplyHelpLanguage(heading, persian);
        // This runs after ApplyHelpLanguage has set the general Persian font, so the stronger
        // heading font replaces it and is not overwritten.
        if (persian)
            heading.FontFamily = Ui.PersianStrongFont;
        return stack;
    }

    private static StackPanel HelpPoints(HelpText text, bool persian)
    {
        var list = new StackPanel { Spacing = 8 };
        for (int i = 0; i < text.Bullets.Count; i++)
        {
            // Numbered lists count from one, in Persian digits when persian is true: for example,
            // i = 0 gives "۱." and i = 11 in English gives "12.". Unnumbered lists use a bullet
            // for every row.
            string marker = text.Numbered
                ? (persian ? ToPersianDigits(i + 1) : (i + 1).ToString()) + "."
                : "•";
            var row = new Grid { ColumnSpacing = 10 };
            // A fixed 20-wide column keeps every marker aligned, and the second column takes the
            // remaining width so the body wraps.
            row.ColumnDefinitions.Add(new() { Width = new GridLength(20) });
            row.ColumnDefinitions.Add(new());
            var markBlock = HelpParagraph(marker, persian);
            markBlock.VerticalAlignment = VerticalAlignment.Top;
            var body = HelpProse(text.Bullets[i], persian);
            row.Children.Add(markBlock);
            row.Children.Add(body);
            // Only the body needs a column set; the marker stays in the default column 0.
            Grid.SetColumn(body, 1);
            list.Children.Add(row);
        }
        return list;
    }

    private static TextBlock HelpProse(string text, bool persian)
    {
        // The block starts empty and SetHelpText fills its inlines, so mixed-direction parts are
        // laid out separately instead of as one string.
        var block = HelpParagraph(string.Empty, persian);
        SetHelpText(block, text, persian);
        // The tag tells these prose blocks apart from the marker and heading blocks, which are
        // built the same way.
        block.Tag = "help-prose";
        return block;
    }

    private static void SetHelpText(TextBlock block, string text, bool persian)
    {
        // Clearing first makes a repeat call replace the text rather than append to it.
        block.Inlines.Clear();
        foreach (var part in HelpContent.Parts(text))
        {
            // Parts flagged Ltr go through Ui.AddValue with the language flag. All other parts
            // become plain runs that take the block's own language and flow direction.
            if (part.Ltr)
            {
                Ui.AddValue(block, part.Text, persian);
                continue;
            }
            block.Inlines.Add(new Run { Text = part.Text });
        }
    }

    private static TextBlock HelpParagraph(string text, bool persian, bool secondary = false)
    {
        var block = Ui.Text(text, secondary);
        block.TextWrapping = TextWrapping.Wrap;
        block.VerticalAlignment = VerticalAlignment.Top;
        ApplyHelpLanguage(block, persian);
        return block;
    }

    private static void ApplyHelpLanguage(FrameworkElement element, bool persian)
    {
        // English goes entirely through Ui.Localize. Persian sets the language, right-to-left flow
        // and the CocoPersianFont resource here.
        if (!persian)
        {
            Ui.Localize(element, UiLanguage.English, false);
            return;
        }
        element.Language = "fa-IR";
        element.FlowDirection = FlowDirection.RightToLeft;
        var font = (FontFamily)Application.Current.Resources["CocoPersianFont"];
        // Text blocks also get a 28 line height and a reading order that follows the flow
        // direction. Other controls get only the font, and any other element gets only the
        // language and direction.
        if (element is TextBlock block)
        {
            block.FontFamily = font;
            block.LineHeight = 28;
            block.TextReadingOrder = TextReadingOrder.UseFlowDirection;
        }
        else if (element is Control control)
            control.FontFamily = font;
    }

    /// <summary>Converts ASCII numerals (0–9) to Persian (Arabic-Indic) digits (۰–۹).</summary>
    private static string ToPersianDigits(int value)
        => new(value.ToString().Select(digit => (char)(0x06F0 + (digit - '0'))).ToArray());

    internal Button HelpButton(HelpTopic topic)
    {
        var entry = HelpContent.Get(topic);
        // The button's name uses the plain title in the current catalog language, the icon is
        // mirrored for a Persian UI, and a click opens the topic dialog.
        return Ui.Icon(UiText.Format(UiKey.HelpButtonName, HelpContent.Plain(entry.In(SmartInput.Core.Text.Localization.TextCatalog.Language).Title)), Symbol.Help, () => ShowHelpTopicAsync(topic), size: 28, mirror: Ui.Persian);
    }

    /// <summary>
    /// One topic's section in the given language, without its title: the dialog's language switch
    /// above it already names the topic.
    /// </summary>
    private static UIElement HelpTopicPanel(HelpEntry entry, bool persian)
    {
        // The section is built in the language the dialog currently shows, and the title at index
        // 0 is removed.
        StackPanel section = HelpTopicSection(entry.Topic, entry.In(persian ? UiLanguage.Persian : UiLanguage.English), persian);
        section.Children.RemoveAt(0);
        section.Margin = new Thickness(0);
        // Direction is set on the whole section so the bullet grids also lay out right to left.
        section.FlowDirection = persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        return section;
    }

    internal async Task ShowHelpTopicAsync(HelpTopic topic, bool? persian = null)
    {
        var entry = HelpContent.Get(topic);
        // When no language is passed, the dialog opens in the UI's language. The RenderTopic
        // closure shares showPersian with the selection handler.
        bool showPersian = persian ?? Ui.Persian;
        ContentControl content = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        SelectorBar languages = HelpLanguageSwitch(showPersian);
        void RenderTopic()
        {
            content.Content = HelpTopicPanel(entry, showPersian);
        }
        languages.SelectionChanged += (_, _) =>
        {
            // The code treats the switch's second item as Persian.
            bool selectedPersian = languages.SelectedItem == languages.Items[1];
            // The topic is rebuilt only when the selected language differs from the one already
            // shown.
            if (selectedPersian != showPersian)
            {
                showPersian = selectedPersian;
                RenderTopic();
            }
        };
        // The first render happens before the dialog opens, so content is never empty.
        RenderTopic();
        // Height is capped at 420 with scrolling, and horizontal scrolling is turned off so long
        // help text wraps.
        StackPanel dialogContent = Ui.Stack(languages, new ScrollViewer { Content = content, MaxHeight = 420, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        dialogContent.MinWidth = 440;
        // The dialog title follows the catalog language, not the language picked inside the
        // dialog. The primary button opens the full help.
        if (await Dialog(HelpContent.Plain(entry.In(SmartInput.Core.Text.Localization.TextCatalog.Language).Title), dialogContent, UiText.Get(UiKey.OpenFullHelp), UiText.Get(UiKey.Close))
            == ContentDialogResult.Primary)
        {
            Navigate("help");
            // This is assigned after Navigate("help"), so the full help page that ends up showing
            // uses the dialog's last language and this topic.
            _page.Content = HelpPage(showPersian, topic);
        }
    }

    private UIElement AboutPage()
    {
        // Left-to-right flow keeps the logo from being mirrored in a Persian UI.
        var logo = new Image
        {
            Width = 96,
            Height = 96,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        // The image's own ActualTheme is read on load and on every theme change, because it is not
        // final until the element is in the tree.
        logo.Loaded += (_, _) => App.ApplyLogo(logo, logo.ActualTheme == ElementTheme.Dark);
        // This is the same logo update as on load, repeated whenever the theme changes later.
        logo.ActualThemeChanged += (sender, _) => App.ApplyLogo((Image)sender, sender.ActualTheme == ElementTheme.Dark);
        var brand = Ui.Localize(new TextBlock
        {
            Text = "Fennovo",
            Style = Ui.Style("SubtitleTextBlockStyle"),
            HorizontalAlignment = HorizontalAlignment.Center
        }, true);
        // This marks the brand name as the about page's level-2 heading.
        AutomationProperties.SetHeadingLevel(brand, AutomationHeadingLevel.Level2);
        var header = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left, Children = { logo, brand } };
        var identity = new List<UIElement> { header, Ui.Text(UiKey.AboutTagline), Ui.Text(UiKey.AboutDedication), Ui.Fact(UiKey.AboutVersion, App.VersionAndBuild, true) };
        // The release date row appears only when App.ReleaseDate has a value.
        if (App.ReleaseDate is { } releaseDate)
            identity.Add(Ui.Fact(UiKey.AboutReleaseDate, releaseDate, true));
        identity.Add(Ui.Text(UiKey.AboutPreview, true));
        return Ui.Page(
            Ui.Card(null, [.. identity]),
            Ui.Section(UiText.Get(UiKey.AboutSupportTitle), Ui.Text(UiKey.AboutSupportText), Ui.Link(UiText.Get(UiKey.AboutSupportLink), DonationUrl)),
            Ui.Section("Contoso", Ui.Link(SupportSite, SupportUrl, true), Ui.Link(PublisherSite, PublisherUrl, true), Ui.Link(DeveloperSite, DeveloperUrl, true), Ui.Text(UiKey.AboutCopyright, true)),
            Ui.Section(UiText.Get(UiKey.License), Ui.Text(UiKey.LicenseSummary), Ui.Actions(
                Ui.Button(UiText.Get(UiKey.ReadLicense), () => ShowDocumentAsync(UiText.Get(UiKey.License), "LICENSE.txt")),
                Ui.Button(UiText.Get(UiKey.ThirdPartyNotices), () => ShowDocumentAsync(UiText.Get(UiKey.ThirdPartyNotices), "THIRD_PARTY_NOTICES.md"))))
        );
    }

    private async Task ShowDocumentAsync(string title, string filename)
    {
        // Documents are read from the application's base directory. If the file is absent, a
        // localized notice is shown instead.
        string path = Path.Combine(AppContext.BaseDirectory, filename);
        TextBlock text = File.Exists(path)
            ? Ui.Value(await File.ReadAllTextAsync(path), false)
            : Ui.Text(UiKey.DocumentMissing);
        // Selection is enabled so license and notice text can be copied.
        text.IsTextSelectionEnabled = true;
        // Passing null for the primary button leaves only Close.
        await Dialog(title, new ScrollViewer
        {
            Content = text,
            MaxHeight = 440,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, null, UiText.Get(UiKey.Close));
    }

    /// <summary>
    /// Shift switching is on only in ShiftSwitch mode, which the controller requires; Automatic
    /// sets automatic correction and Manual manual correction, any other mode leaves it. Caps Lock
    /// mode starts as the language switch its card shows, where Caps Lock was left as a plain toggle.
    /// </summary>
    private void SaveTypingMode(TypingMode newMode)
    {
        // For example, choosing CapsLockSwitch while Caps Lock is Toggle saves SwitchToEnglish.
        // Choosing ShiftSwitch turns shift switching on and leaves correction unchanged. Choosing
        // Automatic turns shift switching off.
        Session.Save(settings => settings with
        {
            General = settings.General with
            {
                TypingMode = newMode,
                ShiftLanguageSwitchEnabled = newMode == TypingMode.ShiftSwitch,
                CapsLockBehavior = newMode == TypingMode.CapsLockSwitch && settings.General.CapsLockBehavior == CapsLockBehavior.Toggle
                    ? CapsLockBehavior.SwitchToEnglish
                    : settings.General.CapsLockBehavior,
            },
            Correction = newMode switch
            {
                TypingMode.Automatic => settings.Correction with { Mode = CorrectionMode.Automatic },
                TypingMode.Manual => settings.Correction with { Mode = CorrectionMode.Manual },
                _ => settings.Correction,
            },
        });
        // The settings view is rebuilt on the same tab so the page shows the card for the new
        // mode.
        ShowSettings(_settingsTab);
    }

    private UIElement TypingPage()
    {
        var settings = Session.Settings;
        var current = settings.General.TypingMode;
        // FindIndex returns -1 when the current mode is not in that list; at most one of the two
        // lists is expected to hold it.
        int primaryIndex = Array.FindIndex(PrimaryModes, option => option.Mode == current);
        int otherIndex = Array.FindIndex(OtherModes, option => option.Mode == current);
        var primaryChoice = Ui.Choice(UiText.Get(UiKey.TypingMode),
            PrimaryModes.Select(option => UiText.Get(option.Title)), primaryIndex,
            index => SaveTypingMode(PrimaryModes[index].Mode));
        // When the mode is an "other" mode, the primary picker has no selection and shows a
        // placeholder instead.
        if (primaryIndex < 0)
            primaryChoice.PlaceholderText = UiText.Get(UiKey.AnotherModeSelected);
        var otherChoice = Ui.Choice(UiText.Get(UiKey.OtherMode),
            OtherModes.Select(option => UiText.Get(option.Title)), otherIndex,
            index => SaveTypingMode(OtherModes[index].Mode));
        if (otherIndex < 0)
            otherChoice.PlaceholderText = UiText.Get(UiKey.NotInUse);
        // If the mode is in neither list, the first primary mode's description is shown.
        var description = primaryIndex >= 0 ? PrimaryModes[primaryIndex].Description : otherIndex >= 0 ? OtherModes[otherIndex].Description : PrimaryModes[0].Description;
        var options = new List<UIElement>
        {
            Ui.Section(UiText.Get(UiKey.TypingMode), HelpButton(HelpTopic.TypingModes), primaryChoice, Ui.Text(description, true), Ui.Text(UiKey.OnlyOneModeActive, true),
                Ui.Expander(UiText.Get(UiKey.OtherModes), otherIndex >= 0, otherChoice, Ui.Text(UiKey.OtherModesExplanation, true)))
        };
        // Each of these cases adds one mode-specific card; any other mode adds none.
        switch (current)
        {
            case TypingMode.Automatic or TypingMode.Manual:
                options.Add(CorrectionModeCard(settings, current));
                break;
            case TypingMode.CapsLockSwitch:
                options.Add(CapsLockModeCard(settings));
                break;
            case TypingMode.ShiftSwitch:
                options.Add(ShiftSwitchModeCard(settings));
                break;
        }
        options.Add(EnglishOnlyPlacesSection(settings));
        options.Add(KeyboardSection(settings));
        return Ui.Page(options.ToArray());
    }

    private UIElement EnglishOnlyPlacesSection(AppSettings settings)
    {
        var correction = settings.Correction;
        // The password row is always shown on and cannot be changed, so its handler does nothing.
        var password = Ui.Toggle(UiText.Get(UiKey.PlacePasswordField), true, _ => { }, UiText.Get(UiKey.PlacePasswordFieldTip));
        password.IsEnabled = false;

        var content = new List<UIElement>
        {
            Ui.Text(UiKey.EnglishOnlyPlacesIntro, true),
            Ui.Group(UiText.Get(UiKey.EnglishOnlyFields), null,
                PlaceToggle(correction, "field:browser-address-bar", UiText.Get(UiKey.PlaceBrowserAddressBar), UiText.Get(UiKey.PlaceBrowserAddressBarTip)),
                PlaceToggle(correction, "field:web-address", UiText.Get(UiKey.PlaceWebAddressField), UiText.Get(UiKey.PlaceWebAddressFieldTip)),
                Ui.Toggle(UiText.Get(UiKey.PlacePaymentCardField), correction.ProtectPaymentFields, value => Session.Save(s => s with
                {
                    Correction = s.Correction with { ProtectPaymentFields = value }
                }), UiText.Get(UiKey.PlacePaymentCardFieldTip)),
                password,
                Ui.Text(UiKey.EnglishOnlyFieldsNote, true))
        };

        var applications = new List<UIElement> { Ui.Text(UiKey.EnglishOnlyApplicationsNote, true) };
        foreach (var (group, heading) in ApplicationGroups)
        {
            // Places are grouped by their Group value, in the order ApplicationGroups lists.
            var places = EnglishOnlyPlaces.Applications.Where(place => place.Group == group).ToList();
            // This counts places in the group that do not keep English. The group's expander
            // starts open when the count is above zero, so those choices are visible.
            int switchedBackCount = places.Count(place => !EnglishOnlyPlaces.KeepsEnglish(correction, place.Id));
            applications.Add(Ui.Expander(UiText.Get(heading), switchedBackCount > 0, [.. places.Select(place =>
                PlaceToggle(correction, place.Id, place.ProductName, null, latin: true))]));
        }
        content.Add(Ui.Group(UiText.Get(UiKey.EnglishOnlyApplications), null, applications.ToArray()));
        return Ui.Section(UiText.Get(UiKey.EnglishOnlyPlacesTitle), HelpButton(HelpTopic.AutomaticCorrection), content.ToArray());
    }

    /// <summary>
    /// The initial state comes from KeepsEnglish. Each change stores the result of WithPlace in
    /// EnglishOnlyPlacesTurnedOff, reading s inside Save so it starts from the latest settings
    /// rather than the captured correction.
    /// </summary>
    private ToggleSwitch PlaceToggle(CorrectionSettings correction, string placeId, string label, string? tooltip, bool latin = false)
        => Ui.Toggle(label, EnglishOnlyPlaces.KeepsEnglish(correction, placeId),
            value => Session.Save(s => s with
            {
                Correction = s.Correction with
                {
                    EnglishOnlyPlacesTurnedOff = EnglishOnlyPlaces.WithPlace(s.Correction.EnglishOnlyPlacesTurnedOff, placeId, value)
                }
            }), tooltip, latin);
}
