using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.WinUI.Text;

namespace SmartInput.WinUI.Views;

// Screen construction helpers only: MainWindow owns the frame, runtime state, and lifecycle.
internal static class Ui
{
    /// <summary>
    /// An en space between a fact's label and its value. It is a fixed-width character, so the gap
    /// stays the same whatever the font's normal space width.
    /// </summary>
    private const string FactGap = "\u2002";
    private const double MaximumContentWidth = 1040;
    /// <summary>
    /// Also used as the column gap in Pair, the bottom margin of a card and the bottom padding of a
    /// page, so changing it changes all of those spacings.
    /// </summary>
    public const double PersianLineHeight = 24;   // 16 px Shabnam × 1.5 (SPEC §13.7)

    /// <summary>
    /// Sets the accessible name and returns the same control, so it can wrap an initializer inline.
    /// Callers pass it the visible label, which keeps the spoken name and the visible text the
    /// same.
    /// </summary>
    public static T Named<T>(T control, string name) where T : FrameworkElement
    {
        AutomationProperties.SetName(control, name);
        return control;
    }

    /// <summary>
    /// Throws if the key is missing from application resources, or if the resource is not a Style.
    /// </summary>
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    public static bool Persian => TextCatalog.IsPersian;
    public static FlowDirection Direction => Persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public static FontFamily ChromeFont => (FontFamily)Application.Current.Resources["CocoChromeFont"];
    public static FontFamily PersianFont => (FontFamily)Application.Current.Resources["CocoPersianFont"];
    public static FontFamily PersianStrongFont => (FontFamily)Application.Current.Resources["CocoPersianStrongFont"];

    /// <summary>
    /// Installs the two live typography policies: Latin chrome follows
    /// Cocogoose Pro, while Persian prose uses the size-tuned, Persian-only Shabnam.
    /// </summary>
    public static void ApplyLanguageResources(UiLanguage language)
    {
        // Removing the key in English mode lets the theme's default font apply again, instead of
        // leaving the Persian font set application-wide.
        var resources = Application.Current.Resources;
        if (language == UiLanguage.Persian)
            resources["ContentControlThemeFontFamily"] = PersianFont;
        else if (resources.ContainsKey("ContentControlThemeFontFamily"))
            resources.Remove("ContentControlThemeFontFamily");
    }

    public static T Localize<T>(T element, bool strong = false) where T : FrameworkElement
        => Localize(element, TextCatalog.Language, strong);

    public static T Localize<T>(T element, UiLanguage language, bool strong = false) where T : FrameworkElement
    {
        // The explicit language can differ from the window's language. LanguageItem uses this to
        // render each language choice in its own script.
        if (language == UiLanguage.Persian)
        {
            element.Language = "fa-IR";
            if (element is TextBlock text)
            {
                text.FontFamily = strong ? PersianStrongFont : PersianFont;
                // An empty TextBlock counts as Persian because Fact and Rich create it empty and
                // fill it later through Inlines. Text that is already all Latin keeps the default
                // reading order.
                if (text.Text.Length == 0 || text.Text.Any(TextCatalog.IsPersianLetter))
                    text.TextReadingOrder = TextReadingOrder.UseFlowDirection;
                // Only regular prose gets the fixed line height. Strong headings keep their
                // style's own line height.
                if (!strong) text.LineHeight = PersianLineHeight;
            }
            else switch (element)
            {
                case Control control:
                    control.FontFamily = PersianFont;
                    break;
            }
        }
        else if (Persian)
        {
            element.Language = "en-US";
            if (element is TextBlock text)
            {
                text.FontFamily = ChromeFont;
                // ClearValue puts back the style or default value, rather than forcing a fixed
                // one.
                text.ClearValue(TextBlock.TextReadingOrderProperty);
                text.ClearValue(TextBlock.LineHeightProperty);
            }
            else switch (element)
            {
                case Control control:
                    control.FontFamily = ChromeFont;
                    break;
            }
        }
        return element;
    }

    // Tooltips follow the window's mirrored layout, even when attached to legacy LTR controls.
    public static ToolTip Tip(string text)
        => Localize(new ToolTip { Content = text, FlowDirection = Direction });

    // ── Widgets shared by every screen ──
    public static TextBlock Text(string value, bool secondary = false) => Localize(new TextBlock
    {
        Text = value,
        Style = Style(secondary ? "CocoSecondary" : "CocoBody"),
        VerticalAlignment = VerticalAlignment.Center
    });

    public static TextBlock Text(UiKey key, bool secondary = false) => Text(UiText.Get(key), secondary);

    public static TextBlock Value(string value, bool secondary = false)
    {
        var text = new TextBlock
        {
            Text = value,
            Style = Style(secondary ? "CocoSecondary" : "CocoBody"),
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight // SPEC §13.17: technical values remain LTR even in Persian mode.
        };
        // The value is forced to LeftToRight. Left alignment keeps it against the left edge
        // instead of the leading edge of the right-to-left layout.
        if (Persian)
        {
            text.FontFamily = ChromeFont;
            text.Language = "en-US";
            text.HorizontalAlignment = HorizontalAlignment.Left;
        }
        return text;
    }

    // A fact row: a gray label followed by the value. The value keeps its own direction.
    public static TextBlock Fact(UiKey label, string value, bool secondary = false)
    {
        var text = Text(string.Empty, secondary);
        text.Inlines.Add(new Run { Text = UiText.Get(label) + FactGap });
        AddValue(text, value, Persian);
        // Only the last inline gets the English language tag. When AddValue split the value into
        // several runs, the earlier runs keep the block's language.
        if (Persian && text.Inlines.Count > 0 &&
            text.Inlines[text.Inlines.Count - 1] is Run valueRun) valueRun.Language = "en-US";
        return text;
    }

    // A translated sentence containing one or more values; Persian values are direction-isolated.
    public static TextBlock Rich(UiKey key, bool secondary, params object[] values)
    {
        var text = Text(string.Empty, secondary);
        SetRich(text, key, values);
        return text;
    }

    public static void SetRich(TextBlock block, UiKey key, params object[] values)
    {
        // Clearing first lets SetRich refill an existing block when values change, without adding
        // duplicate runs.
        block.Inlines.Clear();
        foreach (var part in TextCatalog.Parse(UiText.Get(key)))
        {
            if (!part.IsValue) block.Inlines.Add(new Run { Text = part.Text });
            else AddValue(block, values[part.Value], Persian);
        }
    }

    public static void AddValue(TextBlock block, object raw, bool persian)
    {
        // Formats with the invariant culture, so numbers keep ASCII digits and '.' decimals
        // whatever the UI language is. A null value becomes the empty string.
        var text = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
        if (!persian)
            block.Inlines.Add(new Run { Text = text });
        else if (TextCatalog.IsIsolated(text))
            block.Inlines.Add(new Run { Text = text });
        else if (TextCatalog.IsPersianPhrase(text))
            AddPersianPhrase(block, text);
        else if (TextCatalog.IsProseValue(raw))
            // Persian redaction/error prose is a sentence, not a Latin chrome value: keep it in script.
            block.Inlines.Add(new Run { Text = $"{'\u2068'}{text}{'\u2069'}" });
        else
            block.Inlines.Add(new Run { Text = $"{'\u2066'}{text}{'\u2069'}", FontFamily = ChromeFont });
    }


    /// <summary>The run <see cref="AddValue"/> makes of a Latin value in Persian text: the value in a left-to-right isolate.</summary>
    public static string LatinValueText(string value) => $"{'\u2066'}{value}{'\u2069'}";

    // Rough phrases mix script families, so only Latin technical runs use Cocogoose.
    // The entire phrase is wrapped in one right-to-left isolate.
    private static void AddPersianPhrase(TextBlock block, string value)
    {
        // Latin runs may continue through digits and '+', but may only start at an ASCII letter.
        // For example, in "GPT4+ خوب" the first run is "GPT4+", and " خوب" becomes one non-Latin
        // run.
        static bool IsLatin(char value) => char.IsAsciiLetterOrDigit(value) || value == '+';
        var runs = new System.Collections.Generic.List<Run>();
        for (var i = 0; i < value.Length;)
        {
            var latin = char.IsAsciiLetter(value[i]);
            var end = i + 1;
            while (end < value.Length && (latin ? IsLatin(value[end]) : !char.IsAsciiLetter(value[end]))) end++;
            runs.Add(latin
                ? new Run { Text = value[i..end], FontFamily = ChromeFont }
                : new Run { Text = value[i..end] });
            i = end;
        }
        // Expects a non-empty value. An empty string produces no run to carry the isolate marks,
        // and runs[0] throws.
        runs[0].Text = '\u2067' + runs[0].Text;                 // opens the right-to-left isolate
        runs[^1].Text = runs[^1].Text + '\u2069';               // closes it
        foreach (var run in runs) block.Inlines.Add(run);
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = Space.Between };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    // A horizontal row of buttons with the standard gap.
    public static StackPanel Actions(params UIElement[] children)
    {
        var panel = Stack(children);
        panel.Orientation = Orientation.Horizontal;
        panel.Spacing = 8;
        return panel;
    }

    // Primary and secondary actions share the safely named wrapper; only visual emphasis differs.
    public static Button Button(string label, Func<Task> action, bool primary = false,
        Symbol? icon = null, bool mirrorIcon = false)
    {
        // Named runs before Localize, so the accessible name is the raw label. When there is an
        // icon, the visible label is a separate localized Text.
        var button = Localize(Named(new Button { Style = Style(primary ? "CocoAccentButton" : "CocoButton") }, label));
        button.Content = icon is { } symbol
            ? Actions(new FontIcon { Glyph = char.ConvertFromUtf32((int)symbol), FontSize = 16, MirroredWhenRightToLeft = mirrorIcon },
                Text(label))
            : label;
        button.Click += async (_, _) =>
        {
            // Disabling the button during the await blocks double clicks that would start the
            // action twice. The finally block re-enables it even when the action fails.
            button.IsEnabled = false;
            // Failures become an error notice instead of escaping the async void handler. With no
            // current window, the exception is swallowed.
            try { await action(); } catch (Exception exception) { MainWindow.Current?.Notice(exception.Message, InfoBarSeverity.Error); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    // A round, icon-only button; its text alternative lives in a tooltip.
    public static Button Icon(string name, Symbol icon, Func<Task> action, double size = 40, bool mirror = false)
    {
        // Reuses Button so the click guard and error notice are shared. The label only becomes the
        // accessible name and the tooltip.
        var button = Button(name, action);
        button.Content = new FontIcon
        {
            Glyph = char.ConvertFromUtf32((int)icon),
            FontSize = size <= 32 ? 14 : 20,
            MirroredWhenRightToLeft = mirror
        };
        button.Width = size;
        button.Height = size;
        // The minimum sizes are set too, so the style's minimums cannot stretch the button past
        // size.
        button.MinWidth = size;
        button.MinHeight = size;
        button.Padding = new Thickness(0);
        // A radius of half the size makes a circle. For example, size 40 gives radius 20.
        button.CornerRadius = new CornerRadius(size / 2);
        ToolTipService.SetToolTip(button, Tip(name));
        return button;
    }

    // Latin values stay LTR in Persian mode.
    public static TextBox Input(string label, string value = "", bool latin = false)
    {
        var box = Localize(Named(new TextBox { Header = label, Text = value, Style = Style("CocoInput") }, label));
        if (latin && Persian)
        {
            box.TextAlignment = TextAlignment.Left;
            // The box is turned LeftToRight for the Latin value, so its header is replaced with an
            // explicit right-to-left text block. Otherwise the Persian label would follow the
            // box's direction.
            box.Header = LatinValueBox(box, label);
        }
        return box;
    }

    /// <summary>
    /// The accessible name comes from name, not from label, so the two can differ.
    /// </summary>
    public static PasswordBox Secret(string label, string name)
    {
        var box = Localize(Named(new PasswordBox
            { Header = label, MinHeight = 40, PasswordRevealMode = PasswordRevealMode.Hidden }, name));
        // In Persian mode every secret is treated as a Latin value: a left-to-right box with a
        // right-to-left header.
        if (Persian) box.Header = LatinValueBox(box, label);
        return box;
    }

    private static TextBlock LatinValueBox(Control box, string label)
    {
        box.FontFamily = ChromeFont;
        box.FlowDirection = FlowDirection.LeftToRight;
        var header = Text(label);
        header.FlowDirection = FlowDirection.RightToLeft;
        return header;
    }

    // A failed change must snap the widget back to the live value, or it shows a
    // choice that was never applied.
    public static ComboBox Choice(string label, IEnumerable<string> values, int selected, Action<int> changed)
        => ChoiceOf(label, values, selected, changed);

    public static ComboBox Choice(string label, IEnumerable<ComboBoxItem> items, int selected, Action<int> changed)
        => ChoiceOf(label, items, selected, changed);

    // UI-language choices render in their OWN language and direction, so users can recognise
    // their language whichever language the window is in.
    public static ComboBoxItem LanguageItem(string name, UiLanguage language)
    {
        var item = new ComboBoxItem { Content = name, FlowDirection = Direction };
        // An English item in an English window is left at its defaults. In a Persian window, every
        // item is set to its own language explicitly.
        if (language == UiLanguage.Persian || Persian) Localize(item, language);
        AutomationProperties.SetName(item, name);
        return item;
    }

    private static ComboBox ChoiceOf<T>(string label, IEnumerable<T> values, int selected, Action<int> changed)
    {
        var box = Localize(Named(new ComboBox
            { Header = label.Length == 0 ? null : label, Style = Style("CocoCombo"), VerticalAlignment = VerticalAlignment.Top }, label));
        foreach (var value in values) box.Items.Add(value);
        box.SelectedIndex = selected;
        // restoring suppresses the SelectionChanged raised by the snap-back itself. Without it,
        // resetting the index would call changed again for the old value.
        var restoring = false;
        box.SelectionChanged += (_, _) =>
        {
            // An index below zero means the selection was cleared, not chosen, so nothing is
            // applied.
            if (restoring || box.SelectedIndex < 0) return;
            // selected moves forward only after changed succeeds, so it always holds the last
            // applied index. For example, with 1 applied, choosing 2 throws and the box returns to
            // 1.
            try { changed(box.SelectedIndex); selected = box.SelectedIndex; }
            catch (Exception exception)
            {
                restoring = true;
                try { box.SelectedIndex = selected; } finally { restoring = false; }
                MainWindow.Current?.Notice(exception.Message, InfoBarSeverity.Error);
            }
        };
        return box;
    }

    // Latin marketing names stay LTR in Persian.
    public static ToggleSwitch Toggle(string label, bool value, Action<bool> changed, string? tooltip = null,
        bool latin = false)
    {
        var toggle = Localize(Named(new ToggleSwitch
        {
            Header = latin ? (object)Value(label) : label,
            IsOn = value,
            OnContent = UiText.Get(UiKey.On),
            OffContent = UiText.Get(UiKey.Off)
        }, label));
        if (tooltip is not null) ToolTipService.SetToolTip(toggle, Tip(tooltip));
        // Same guard as in ChoiceOf. value records the last state that was applied, and the
        // snap-back toggle is not treated as a user change.
        var restoring = false;
        toggle.Toggled += (_, _) =>
        {
            if (restoring) return;
            try { changed(toggle.IsOn); value = toggle.IsOn; }
            catch (Exception exception)
            {
                restoring = true;
                try { toggle.IsOn = value; } finally { restoring = false; }
                MainWindow.Current?.Notice(exception.Message, InfoBarSeverity.Error);
            }
        };
        return toggle;
    }

    public static Grid Pair(FrameworkElement left, FrameworkElement right)
    {
        // The column gap reuses the 24 px Persian line height.
        var grid = new Grid { ColumnSpacing = PersianLineHeight };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.Children.Add(left);
        grid.Children.Add(right);
        Grid.SetColumn(right, 1);
        // Layout is decided again on every size change, so the pair can switch between side by
        // side and stacked as the window is resized.
        grid.SizeChanged += (_, e) =>
        {
            // Side-by-side groups stack paired controls only when they cannot
            // share the line: below 660 DIP the row spacing opens the gap back up.
            var stack = e.NewSize.Width < 660;
            grid.RowSpacing = stack ? 12 : 0;
            // When stacked, the right element moves to row 1, column 0, and both elements span
            // both columns, so each gets the full width.
            Grid.SetColumn(right, stack ? 0 : 1);
            Grid.SetRow(right, stack ? 1 : 0);
            Grid.SetColumnSpan(left, stack ? 2 : 1);
            Grid.SetColumnSpan(right, stack ? 2 : 1);
        };
        return grid;
    }

    // A group of labeled rows — window chrome now lives in native title-bar buttons.
    public static Border Section(string title, params UIElement[] content) => Card(title, content);
    public static Border Section(string title, FrameworkElement headerAction, UIElement[] content) =>
        Card(title, headerAction, content);

    // Same card, with an action rendered on the title row's trailing edge (the
    // header-action pattern) — the note card's Edit button, for one.
    public static Border Card(string? title, FrameworkElement headerAction, UIElement[] content)
    {
        // Built untitled, then the header with its action is inserted at index 0. This relies on
        // Card's Child being the StackPanel that Stack creates.
        var card = Card(null, content);
        ((StackPanel)card.Child).Children.Insert(0, Header(title, headerAction, new(0)));
        return card;
    }

    // A headed section WITHOUT the card chrome: rows, separators and controls separate on the
    // plain window background; one card may remain where content truly boxes (the easy-to-miss
    // note). Header-action pattern for Security/General groups and the Mods review.
    public static StackPanel Group(string title, FrameworkElement? headerAction,
        params UIElement[] content)
    {
        var panel = new StackPanel { Margin = new(0, Space.Between, 0, 0), Spacing = Space.Inside };
        var heading = Localize(new TextBlock { Text = title, Style = Style("BodyStrongTextBlockStyle"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }, true);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level3);
        // Without an action the heading goes straight into the panel. With one, a three-column
        // grid keeps the action right after the heading and leaves the remaining space empty.
        if (headerAction is null) panel.Children.Add(heading);
        else
        {
            var header = new Grid { ColumnSpacing = Space.Tight };
            header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new());
            headerAction.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(heading);
            header.Children.Add(headerAction);
            Grid.SetColumn(headerAction, 1);
            panel.Children.Add(header);
        }
        foreach (var child in content) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Uses the same three-column layout as the Group header, but with a level-2 heading for cards.
    /// </summary>
    private static Grid Header(string? title, FrameworkElement action, Thickness margin)
    {
        var heading = Localize(new TextBlock { Text = title, Style = Style("SubtitleTextBlockStyle"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }, true);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        var header = new Grid { Margin = margin, ColumnSpacing = Space.Tight };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new());
        action.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(heading);
        header.Children.Add(action);
        Grid.SetColumn(action, 1);
        return header;
    }

    // Surfaces use the theme's card resources, so they follow the active theme.
    public static Border Card(string? title, params UIElement[] content)
    {
        var panel = Stack();
        // A null or empty title adds no heading at all. There is no blank heading element.
        if (!string.IsNullOrEmpty(title))
        {
            var heading = Localize(new TextBlock { Text = title, Style = Style("SubtitleTextBlockStyle") }, true);
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
            panel.Children.Add(heading);
        }
        foreach (var child in content) panel.Children.Add(child);
        return new Border
        {
            Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 0, PersianLineHeight),
            Child = panel
        };
    }

    // Progressive disclosure for advanced options.
    public static Expander Expander(string title, bool expanded, params UIElement[] content)
    {
        var panel = new StackPanel { Spacing = Space.Inside };
        foreach (var child in content) panel.Children.Add(child);
        // Passing false for strong keeps the regular Persian font and line height.
        return Localize(Named(new Expander { Header = title, Content = panel,
            IsExpanded = expanded, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch }, title), false);
    }

    // A rule between groups — subtle, so the groups read as sets.
    public static Rectangle Divider() => new()
    {
        Height = 1,
        Fill = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
        Margin = new Thickness(0, 4, 0, Space.Between),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    // A page sized to its content: the page scrolls vertically, and the bottom
    // padding is the line height so the last child keeps its gap.
    public static ScrollViewer Page(params UIElement[] content)
    {
        var body = new Border
        {
            Child = Stack(content), HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 0, Space.Between, PersianLineHeight)
        };
        var scroll = new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Cap the content column at the approved width. Relayout follows the viewport's REAL
        // arranged width (SizeChanged), since Left alignment gives the body no Width at all.
        scroll.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Clamps the column to between 0 and 1040. For example, a 1200 px viewport gives 1040, and
        // a 700 px viewport gives 700.
        scroll.SizeChanged += (_, e) =>
            body.Width = Math.Max(0, Math.Min(MaximumContentWidth, e.NewSize.Width));
        return scroll;
    }

    // Panel-body link button. Latin marketing names are
    // spelled verbatim even in Persian mode, so they ride the LTR chrome font.
    public static HyperlinkButton Link(string label, string url, bool value = false)
    {
        var link = Named(new HyperlinkButton { Content = label,
            Padding = new Thickness(0, 8, 0, 8), NavigateUri = new(url) }, label);
        // Ordinary links are localized. Value links skip Localize and are forced to left-to-right
        // chrome only in Persian mode.
        if (!value) return Localize(link);
        if (Persian)
        {
            link.FlowDirection = FlowDirection.LeftToRight;
            link.FontFamily = ChromeFont;
            link.HorizontalAlignment = HorizontalAlignment.Left;
        }
        return link;
    }

    // Inline status and download progress.
    public static InfoBar Warning(string message, string name) => Localize(Named(new InfoBar
    {
        Severity = InfoBarSeverity.Warning, Message = message, IsOpen = true, IsClosable = false
    }, name));

    // Determinate bar for a known percent; indeterminate when null (download state).
    public static ProgressBar Progress(string name, double? percent = default) => Localize(Named(new ProgressBar
    {
        Minimum = 0,
        Maximum = 100,
        Value = Math.Clamp(percent ?? 0, 0, 100),
        IsIndeterminate = percent is null,
        HorizontalAlignment = HorizontalAlignment.Stretch
    }, name));

    /// <summary>
    /// Shared spacing scale in DIP. Tight is for gaps within a header row, Inside is for gaps
    /// within a group, and Between is for gaps between stacked blocks.
    /// </summary>
    internal static class Space
    {
        public const double Tight = 8;
        public const double Inside = 12;
        public const double Between = 20;
        public const double Below = 24;
        public const double Gutter = 12;
    }
}
