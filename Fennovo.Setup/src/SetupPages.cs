/*
 * Builds every page the setup window shows: the first page is picked by the mode the engine
 * reached, and the last page by how the run ended. Start and Done each give SetupWindow.ShowPage a
 * builder that fills the page's body, footer and action row through the private helpers, which
 * share the window's theme and text. Choices on the install page are written straight into
 * facts.Choices as the controls change. The page's main button calls the begin delegate with the
 * planned action, and the caller runs it. ProgressTitle and ProgressStatus give the Progress page
 * its lines as functions of the text, the same way the pages give their own titles.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Fennovo.Setup
{
    /// <summary>
    /// Builds the setup's pages: the first page for the mode the engine reached, and the last page for how
    /// the run ended.
    /// </summary>
    internal static class SetupPages
    {
        /// <summary>
        /// Shows the first page for the mode the engine reached.
        /// </summary>
        public static void Start(SetupWindow window, PageFacts facts, bool permissionRefused, Action<Logic.PlannedAction> begin)
        {
            // The theme is read once here and captured by every page builder below; the builders
            // receive the text as a parameter but not the theme.
            var theme = window.Theme;

            // Every mode but an update frames the window the same way; an update frames its own.
            if (facts.Mode != Logic.SetupMode.Update)
            {
                // The second argument depends on the mode: 688 here, 608 in the Update branch,
                // which calls Frame itself before building its page.
                window.Frame(text => text.WindowTitle, 688);
            }

            // Each branch makes exactly one ShowPage call, and its builder adds to parts.Body in
            // the order the calls run, so that order is the order of the body's children.
            switch (facts.Mode)
            {
                // First page: what the user is about to install, and where they can say how.
                case Logic.SetupMode.Install:
                {
                    window.ShowPage(text => text.WelcomeTitle, text => text.WelcomeSubtitle, (text, parts) =>
                    {
                        // Every builder that calls Refused calls it first, so a permission note,
                        // when there is one, becomes the body's first child.
                        Refused(window, parts, permissionRefused);

                        parts.Body.Children.Add(window.Section(text.LanguageSection));

                        // The setup's own language and the app's are picked here, each language named in its
                        // own script.
                        FrameworkElement setupLanguage = theme.Segmented(text.PersianName, theme.PersianFont, text.EnglishName, theme.LatinFont, text.Language == Logic.SetupLanguage.Persian,
                                                                         Logic.TextRuns.PlainFor(text, text.SetupLanguageTitle), on => window.ChooseLanguage(on ? Logic.SetupLanguage.Persian : Logic.SetupLanguage.English));

                        // The app language starts from facts.Choices.AppLanguage and its handler
                        // writes back to that same field, so facts holds the choice, not the
                        // control. For example, picking the English segment sets AppLanguage to
                        // English before Install is ever pressed.
                        FrameworkElement appLanguage = theme.Segmented(text.PersianName, theme.PersianFont, text.EnglishName, theme.LatinFont, facts.Choices.AppLanguage == Logic.SetupLanguage.Persian,
                                                                       Logic.TextRuns.PlainFor(text, text.AppLanguageTitle), on => facts.Choices.AppLanguage = on ? Logic.SetupLanguage.Persian : Logic.SetupLanguage.English);

                        parts.Body.Children.Add(window.Card(
                            window.Row(text.SetupLanguageTitle, text.SetupLanguageDescription, setupLanguage, height: 95),
                            window.Row(text.AppLanguageTitle, text.AppLanguageDescription, appLanguage, height: 95)));

                        // The toggle starts from facts.Choices.Startup and writes every change
                        // back to it, the same pattern as the app language above.
                        FrameworkElement startup = theme.Toggle(facts.Choices.Startup, text.On, text.Off, window.Font, Logic.TextRuns.PlainFor(text, text.StartupTitle), on => facts.Choices.Startup = on);

                        parts.Body.Children.Add(window.Card(window.Row(text.StartupTitle, text.StartupDescription, startup, height: 85)));

                        // About comes last in the body on every page that calls it.
                        About(window, text, facts, parts);

                        // The footer lines are given as functions of the text, like the page's
                        // title and subtitle, rather than as strings fixed at this point.
                        parts.FooterTitle = t => t.ReadyTitle;
                        parts.FooterNote = t => t.ReadyNote;

                        // The licence terms are a link beside the actions.
                        Licence(window, text, facts, parts);

                        // Licence, Cancel and Primary all add to parts.Actions in this order, so
                        // the action row's children are the licence link, Cancel, then Install.
                        Cancel(window, text, parts);
                        // Install is the only action this page can begin; begin receives it, and
                        // this class does nothing more with the run.
                        Primary(window, parts, text.InstallButton, arrow: true, () => begin(Logic.PlannedAction.Install));
                    });
                    break;
                }

                // An update: the versions before and after, what happens to the running app, the settings kept,
                // and the licence. It begins as an install.
                case Logic.SetupMode.Update:
                {
                    // This mode calls Frame itself, with its own title and 608, because the shared
                    // call at the top of Start skips Update.
                    window.Frame(text => text.UpdateWindowTitle, 608);

                    window.ShowPage(text => text.UpdateTitle, text => text.Tagline, (text, parts) =>
                    {
                        Refused(window, parts, permissionRefused);

                        parts.Body.Children.Add(window.Section(text.UpdateSection));

                        // The card keeps its own space above the note on kept settings.
                        Border card = window.Card(Versions(window, text, facts), WhatHappens(window, text, facts));
                        // The margin is set on the border that Card returns, leaving 16 units
                        // below the card before the settings note.
                        card.Margin = new Thickness(0, 0, 0, 16);
                        parts.Body.Children.Add(card);

                        parts.Body.Children.Add(Kept(window, text));

                        About(window, text, facts, parts);

                        // This page sets a footer title but no footer note, unlike the install
                        // page, which sets both.
                        parts.FooterTitle = t => t.UpdateReadyTitle;

                        Licence(window, text, facts, parts);
                        Cancel(window, text, parts);
                        // Primary returns the button, so this page can give it a minimum width of
                        // 166 after it is already in the action row.
                        Primary(window, parts, text.UpdateButton, arrow: true, () => begin(Logic.PlannedAction.Install)).MinWidth = 166;
                    });
                    break;
                }

                // Maintenance: the product is present, and can be repaired or removed.
                case Logic.SetupMode.Maintenance:
                {
                    // This page has no Cancel and no footer title: repair and uninstall start from
                    // the buttons in the rows, and the primary button only closes. It is the only
                    // page in Start that passes arguments to ShowPage, here the display version.
                    window.ShowPage(text => text.MaintenanceTitle, text => text.Tagline, (text, parts) =>
                    {
                        Refused(window, parts, permissionRefused);

                        parts.Body.Children.Add(window.Section(text.MaintenanceSection));

                        // Each Secondary button sits inside its own row rather than in the action
                        // row, and each calls begin with its own action.
                        parts.Body.Children.Add(window.Card(
                            window.Row(text.RepairTitle, text.RepairDescription, Secondary(window, text.RepairButton, () => begin(Logic.PlannedAction.Repair)), height: 93),
                            window.Row(text.UninstallRowTitle, text.UninstallRowDescription, Secondary(window, text.UninstallButton, () => begin(Logic.PlannedAction.Uninstall)), height: 93)));

                        About(window, text, facts, parts);
                        Licence(window, text, facts, parts);
                        Primary(window, parts, text.CloseButton, arrow: false, () => window.Close());
                    }, arguments: facts.DisplayVersion);
                    break;
                }

                // Uninstalling: the page names the change and asks before it acts.
                case Logic.SetupMode.Uninstall:
                {
                    window.ShowPage(text => text.UninstallTitle, text => text.Tagline, (text, parts) =>
                    {
                        Refused(window, parts, permissionRefused);

                        parts.Body.Children.Add(window.Section(text.UninstallSection));

                        // Null takes the place of the row's control, so the description stands
                        // alone; the removal itself starts from the primary Uninstall button
                        // below.
                        parts.Body.Children.Add(window.Card(window.Row(text.UninstallRowTitle, text.UninstallBody, null, height: 93)));

                        About(window, text, facts, parts);

                        parts.FooterTitle = t => t.UninstallReadyTitle;

                        Cancel(window, text, parts);
                        // Arrow is false here, as on every page whose main action closes or
                        // removes; only the Install and Update buttons pass true.
                        Primary(window, parts, text.UninstallButton, arrow: false, () => begin(Logic.PlannedAction.Uninstall));
                    });
                    break;
                }

                // Offered a version older than the one installed: the page says so rather than offering an
                // install.
                case Logic.SetupMode.NewerInstalled:
                {
                    window.ShowPage(text => text.NewerTitle, text => text.Tagline, (text, parts) =>
                    {
                        // This Row overload takes an empty title with no title arguments, then the
                        // body text with the installed version as its argument, and no control.
                        parts.Body.Children.Add(window.Card(window.Row(string.Empty, Array.Empty<string>(), text.NewerBody, new[] { facts.InstalledVersion }, null, 93)));

                        About(window, text, facts, parts);
                        // Close is the only action: nothing on this page calls begin.
                        Primary(window, parts, text.CloseButton, arrow: false, () => window.Close());
                    });
                    break;
                }

                // Anything else: the help page.
                default:
                {
                    // The help page skips Refused and About; it shows only the help text and a
                    // Close button.
                    window.ShowPage(text => text.HelpTitle, text => text.Tagline, (text, parts) =>
                    {
                        // The help text is always laid out left to right in the Latin font,
                        // whichever setup language is in use.
                        var body = new TextBlock
                        {
                            Text = text.HelpBody,
                            FontFamily = theme.LatinFont,
                            FontSize = 13,
                            LineHeight = 22,
                            Foreground = theme.Text,
                            TextWrapping = TextWrapping.Wrap,
                            FlowDirection = FlowDirection.LeftToRight,
                            Margin = new Thickness(22, 20, 22, 20)
                        };

                        // The text goes straight into a theme card panel, built from the theme
                        // rather than through window.Card, which the other pages use for rows.
                        Border card = theme.CardPanel(body);

                        parts.Body.Children.Add(card);
                        Primary(window, parts, text.CloseButton, arrow: false, () => window.Close());
                    });
                    break;
                }
            }
        }

        /// <summary>The headline of the Progress page for the action it is carrying out.</summary>
        public static Func<Logic.SetupText, string> ProgressTitle(Logic.PlannedAction action, Logic.SetupMode mode)
        {
            // The checks run in order, so the uninstall action wins over the mode. Uninstall with
            // mode Update gives UninstallTitle, while Repair with mode Update reaches the mode
            // check first and gives UpdateTitle.
            if (action == Logic.PlannedAction.Uninstall)
            {
                return text => text.UninstallTitle;
            }

            if (mode == Logic.SetupMode.Update)
            {
                return text => text.UpdateTitle;
            }

            if (action == Logic.PlannedAction.Repair)
            {
                return text => text.RepairTitle;
            }

            // Everything left over, including Install in any mode other than Update, gets the
            // welcome title.
            return text => text.WelcomeTitle;
        }

        /// <summary>The status line of the Progress page while the engine is working.</summary>
        public static Func<Logic.SetupText, string> ProgressStatus(Logic.PlannedAction action, Logic.SetupMode mode)
        {
            // Here the action is checked before the mode, so Repair with mode Update gives
            // Repairing, although the title above for the same pair is UpdateTitle.
            if (action == Logic.PlannedAction.Repair)
            {
                return text => text.Repairing;
            }

            if (action == Logic.PlannedAction.Uninstall)
            {
                return text => text.Removing;
            }

            // Install falls through to the mode: Updating when the engine reached Update,
            // Installing otherwise.
            return mode == Logic.SetupMode.Update ? text => text.Updating : text => text.Installing;
        }

        /// <summary>Lays out the last page from what the run ended with.</summary>
        public static void Done(SetupWindow window, PageFacts facts, Outcome outcome)
        {
            // The title is chosen in order: failure first, split into cancelled or failed; then
            // uninstall, repair, an update, and last whether the app was started. For example, a
            // successful Install in Install mode with Started true gives DoneInstalledRunning, and
            // the same run with Started false gives DoneInstalled. Cancelled is only consulted
            // when the run did not succeed.
            Func<Logic.SetupText, string> title = !outcome.Succeeded
                ? (outcome.Cancelled ? (text => text.CancelledTitle) : (text => text.FailedTitle))
                : outcome.Action == Logic.PlannedAction.Uninstall ? (text => text.DoneRemoved)
                : outcome.Action == Logic.PlannedAction.Repair ? (text => text.DoneRepaired)
                : facts.Mode == Logic.SetupMode.Update ? (text => text.DoneUpdated)
                : outcome.Started ? (text => text.DoneInstalledRunning) : (text => text.DoneInstalled);

            window.ShowPage(title, text => text.Tagline, (text, parts) =>
            {
                // Every paragraph for the outcome goes into this panel, and the panel is placed on
                // the page only if something was added to it.
                var card = new StackPanel { Margin = new Thickness(22, 22, 22, 6) };

                    if (!outcome.Succeeded)
                    {
                        // A cancelled run asks nothing of the user and offers them no log: there is nothing
                        // wrong to report, only a run that stopped because they asked it to.
                        card.Children.Add(window.Paragraph(outcome.Cancelled ? text.CancelledBody : text.FailedBody));

                        // The error line appears only for a real failure; a null, empty or
                        // whitespace-only error adds nothing.
                        if (!outcome.Cancelled && !string.IsNullOrWhiteSpace(outcome.Error))
                        {
                            // The error is trimmed before the direction test and before display,
                            // so blank lines around it add no space.
                            string detail = outcome.Error.Trim();
                            // The paragraph starts empty and the error is added as a Run of its
                            // own, so the error is never passed to Paragraph as its text.
                            var message = window.Paragraph(string.Empty, mute: true);
                            message.Inlines.Add(new Run(detail));
                            message.FontFamily = window.Theme.LatinFont;
                            // The direction follows the error's own script: one character from the
                            // Arabic block turns the whole message right to left; otherwise it
                            // reads left to right.
                            message.FlowDirection = HasArabicScript(detail) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                            message.Foreground = window.Theme.Danger;
                            card.Children.Add(message);
                        }

                        // The path is copied into a local variable, which the click handler below
                        // captures.
                        string log = facts.LogPath;

                        // The log link is offered only when the path is set and the file exists at
                        // the moment the page is built; a missing log gives no link.
                        if (!outcome.Cancelled && !string.IsNullOrEmpty(log) && File.Exists(log))
                        {
                            // Open passes the log path to the shell, which opens it with whatever
                            // program is registered for the file.
                            var link = window.Link(text.OpenLog, () => Open(log));
                            link.Margin = new Thickness(0, 0, 0, 16);
                            card.Children.Add(link);
                        }
                    }
                    else
                    {
                        // An update names the version it brought.
                        if (facts.Mode == Logic.SetupMode.Update && outcome.Action == Logic.PlannedAction.Install)
                        {
                            // Only an Install in update mode names the version; a repair in update
                            // mode skips this and goes on to the later checks.
                            card.Children.Add(window.Paragraph(text.DoneUpdatedVersion, arguments: facts.DisplayVersion));
                        }

                        if (outcome.Started && facts.Mode == Logic.SetupMode.Install)
                        {
                            // The tray hint appears only for an Install-mode run whose app was
                            // started; an update that started the app gets no hint.
                            card.Children.Add(window.Paragraph(text.DoneTrayHint));
                        }

                        if (outcome.Action == Logic.PlannedAction.Uninstall)
                        {
                            // After a removal, the uninstall body text is reused as a muted note.
                            card.Children.Add(window.Paragraph(text.UninstallBody, mute: true));
                        }

                        // A restart note can follow any successful action, and it comes last in
                        // the card, in bold.
                        if (outcome.Restart)
                        {
                            var note = window.Paragraph(text.RestartNeeded);
                            note.FontWeight = FontWeights.Bold;
                            card.Children.Add(note);
                        }
                    }

                    // Some successes add nothing, such as an Install in Install mode that did not
                    // start the app and needs no restart; in that case no empty card is shown.
                    if (card.Children.Count > 0)
                    {
                        parts.Body.Children.Add(window.Theme.CardPanel(card));
                    }

                    // The footer note is set for every outcome, failed and cancelled runs
                    // included.
                    parts.FooterNote = t => t.DoneNote;

                    // This button exists only when the outcome carries a delegate for it, and it
                    // is added before Close, so it comes first in the action row.
                    if (outcome.OpenFennovo != null)
                    {
                        // The label goes through Logic.TextRuns.PlainFor, and false gives the same
                        // non-primary style that Cancel uses.
                        Button open = window.Theme.Button(Logic.TextRuns.PlainFor(text, text.OpenFennovoButton), false, window.Font);
                        open.Margin = new Thickness(0, 0, 12, 0);
                        open.Click += delegate { outcome.OpenFennovo(); };
                        parts.Actions.Children.Add(open);
                    }

                    Primary(window, parts, text.CloseButton, arrow: false, () => window.Close());
            });
        }

        /// <summary>The two versions side by side: the one installed, and the one this file carries.</summary>
        private static FrameworkElement Versions(SetupWindow window, Logic.SetupText text, PageFacts facts)
        {
            SetupTheme theme = window.Theme;

            // The two outer columns are star-sized and split the leftover width equally; the
            // middle column is auto, as wide as the 40-unit arrow square.
            var grid = new Grid { Margin = new Thickness(24, 22, 24, 22) };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The installed version's column stays in the default column 0, so it needs no
            // SetColumn call.
            grid.Children.Add(VersionColumn(window, text.CurrentVersion, facts.InstalledVersion, current: true));

            // Between the two, an arrow on a small square of the page's background.
            var arrow = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(6),
                Background = theme.Background,
                VerticalAlignment = VerticalAlignment.Center,
                Child = theme.Arrow(theme.Heading)
            };
            Grid.SetColumn(arrow, 1);
            grid.Children.Add(arrow);

            FrameworkElement next = VersionColumn(window, text.NewVersion, facts.DisplayVersion, current: false);
            // The 32-unit left margin keeps the new version clear of the arrow; the installed
            // column has no margin.
            next.Margin = new Thickness(32, 0, 0, 0);
            Grid.SetColumn(next, 2);
            grid.Children.Add(next);

            return grid;
        }

        /// <summary>One column of the versions pair: a label, and the number under it.</summary>
        private static FrameworkElement VersionColumn(SetupWindow window, string label, string version, bool current)
        {
            SetupTheme theme = window.Theme;

            var host = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var caption = new TextBlock { FontSize = 13, Foreground = theme.SecondaryText };
            SetupWindow.Lines(caption, 20);
            window.Fill(caption, label);
            host.Children.Add(caption);

            // A blank version shows the NotSet text. The installed version is drawn at normal
            // weight in the secondary colour, and the new one in bold in the heading colour.
            var number = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(version) ? window.Text.NotSet : version,
                FontFamily = theme.LatinFont,
                FontSize = 22,
                FontWeight = current ? FontWeights.Normal : FontWeights.Bold,
                Foreground = current ? theme.SecondaryText : theme.Heading,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };

            SetupWindow.Lines(number, 30);
            host.Children.Add(number);

            return host;
        }

        /// <summary>The circular-arrow mark and the line beside it: what happens to the running app.</summary>
        private static FrameworkElement WhatHappens(SetupWindow window, Logic.SetupText text, PageFacts facts)
        {
            SetupTheme theme = window.Theme;

            // The row is fixed at 54 units high and starts with the refresh glyph, so the text
            // added next sits beside it.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 24, 0), Height = 54, Children = { theme.RefreshGlyph() } };

            var body = new TextBlock { FontSize = 14, Foreground = theme.Text, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            SetupWindow.Lines(body, 22);
            // Which line appears depends only on the running flag in facts.
            window.Fill(body, facts.FennovoRunning ? text.UpdateRunning : text.UpdateNotRunning);
            row.Children.Add(body);

            return row;
        }

        /// <summary>The note that the user's settings are kept.</summary>
        private static FrameworkElement Kept(SetupWindow window, Logic.SetupText text)
        {
            SetupTheme theme = window.Theme;

            // The 24-unit bottom margin is the gap between this note and the About section that
            // follows it on the update page.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24), Children = { theme.ShieldGlyph() } };

            var body = new TextBlock { FontSize = 13, Foreground = theme.SecondaryText, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            SetupWindow.Lines(body, 20);
            window.Fill(body, text.SettingsKept);
            row.Children.Add(body);

            return row;
        }

        /// <summary>
        /// The release's facts: its version, its release date, and its website.
        /// </summary>
        private static void About(SetupWindow window, Logic.SetupText text, PageFacts facts, PageParts parts)
        {
            SetupTheme theme = window.Theme;

            parts.Body.Children.Add(window.Section(text.AboutSection));

            // Two columns: the version and date take the star column and fill the width, and the
            // website link sits in the auto column at the far end.
            var about = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            about.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            about.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var details = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // A blank version or release date falls back to the NotSet text inside Fact.
            details.Children.Add(Fact(window, text.VersionLabel, facts.Release.Version, text.NotSet));

            // A rule one unit wide and 16 units high separates the two facts, with 16 units of
            // space on each side.
            var rule = new Border { Width = 1, Height = 16, Background = theme.Border, Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            details.Children.Add(rule);

            details.Children.Add(Fact(window, text.ReleaseDateLabel, facts.Release.ReleaseDate, text.NotSet));

            about.Children.Add(details);

            // The website link reads left to right in either language.
            var link = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight };
            link.Children.Add(theme.ExternalGlyph());

            link.Children.Add(new TextBlock
            {
                Text = facts.Release.WebsiteLabel,
                FontFamily = theme.LatinFont,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = theme.Heading,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The button shows the website label, while its second argument is built from the
            // plain Website text, a colon and the address itself.
            Button website = theme.LinkButton(link, Logic.TextRuns.PlainFor(text, text.Website) + ": " + facts.Release.Website, false);
            // The click passes the address to Open, which catches its failures, so an address that
            // cannot be opened leaves the page as it was.
            website.Click += delegate { Open(facts.Release.Website); };
            Grid.SetColumn(website, 1);
            about.Children.Add(website);

            parts.Body.Children.Add(about);
        }

        /// <summary>One of the pair of facts in the About section: its label, and its value.</summary>
        private static FrameworkElement Fact(SetupWindow window, string label, string value, string notSet)
        {
            var host = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var key = new TextBlock { FontSize = 12, Foreground = window.Theme.SecondaryText, VerticalAlignment = VerticalAlignment.Center };
            window.Fill(key, label);
            host.Children.Add(key);

            // The value is trimmed and shown left to right in the Latin font; a null or blank
            // value shows the notSet text instead, so Trim is never reached on null.
            host.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(value) ? notSet : value.Trim(),
                FontFamily = window.Theme.LatinFont,
                FontSize = 13,
                Foreground = window.Theme.Text,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(14, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            return host;
        }

        /// <summary>The note at the top of the page when permission was refused.</summary>
        private static void Refused(SetupWindow window, PageParts parts, bool refused)
        {
            // Pages built without a refusal get nothing from this method, not even an empty
            // placeholder.
            if (!refused)
            {
                return;
            }

            TextBlock note = window.Paragraph(window.Text.PermissionRefused);
            note.Foreground = window.Theme.Danger;
            // The 14-unit bottom margin separates the note from the section heading that each
            // caller adds next.
            note.Margin = new Thickness(0, 0, 0, 14);
            parts.Body.Children.Add(note);
        }

        /// <summary>A link to the licence terms, beside the actions.</summary>
        private static void Licence(SetupWindow window, Logic.SetupText text, PageFacts facts, PageParts parts)
        {
            // FontFor is told whether the label contains Arabic-script characters, so the font
            // follows the label's own script.
            var label = new TextBlock
            {
                Text = text.LicenceTerms,
                FontFamily = window.Theme.FontFor(HasArabicScript(text.LicenceTerms)),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = window.Theme.Heading
            };

            // The label text is passed again as the button's second argument, and true is passed
            // where the website link passes false.
            Button link = window.Theme.LinkButton(label, text.LicenceTerms, true);
            link.Margin = new Thickness(0, 0, 18, 0);
            link.Click += delegate
            {
                // The address is checked when the link is clicked, not when the page is built; an
                // empty address falls back to the file shipped beside the setup.
                if (facts.Release.LicenceUrl.Length > 0)
                {
                    Open(facts.Release.LicenceUrl);
                }
                else
                {
                    // No published licence: the one beside this file is shown.
                    ShowLicense(window);
                }
            };

            // Every caller runs Licence before Cancel and Primary, so the link is always the first
            // of those in the action row.
            parts.Actions.Children.Add(link);
        }

        /// <summary>A button that closes the window without changing anything.</summary>
        private static void Cancel(SetupWindow window, Logic.SetupText text, PageParts parts)
        {
            Button button = window.Theme.Button(text.CancelButton, false, window.Font);
            button.Margin = new Thickness(0, 0, 12, 0);
            // IsCancel makes the Escape key press this button, so Escape closes the window on any
            // page that has Cancel.
            button.IsCancel = true;
            button.Click += delegate { window.Close(); };
            parts.Actions.Children.Add(button);
        }

        /// <summary>The one action that takes the page forward.</summary>
        private static Button Primary(SetupWindow window, PageParts parts, string template, bool arrow, Action click)
        {
            // The template passes through Logic.TextRuns.PlainFor with the window's current text;
            // true selects the primary style, and the arrow flag is passed on to the theme.
            Button button = window.Theme.Button(Logic.TextRuns.PlainFor(window.Text, template), true, window.Font, arrow);
            button.Click += delegate { click(); };
            parts.Actions.Children.Add(button);
            // The button is returned so a caller can adjust it, as the update page does with its
            // minimum width.
            return button;
        }

        /// <summary>An action that changes the page's own work (repair, uninstall), pinned at the button height.</summary>
        private static Button Secondary(SetupWindow window, string text, Action click)
        {
            // Unlike Primary and Cancel, this button is not added to any panel; the caller places
            // it, here inside a card row.
            Button button = window.Theme.Button(text, false, window.Font);
            // A minimum width of 104 and a fixed height of 40 give the repair and uninstall
            // buttons the same size in their rows.
            button.MinWidth = 104;
            button.Height = 40;
            button.Click += delegate { click(); };
            return button;
        }

        /// <summary>
        /// Scans for any character from U+0600 through U+06FF, the Arabic block, which also holds
        /// the Persian letters; it returns on the first match, and an empty string gives false.
        /// </summary>
        private static bool HasArabicScript(string text)
        {
            foreach (char character in text)
            {
                if (character >= '\u0600' && character <= '\u06FF')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the licence file beside the setup in a window of its own, for a release that publishes no
        /// licence link.
        /// </summary>
        private static void ShowLicense(SetupWindow owner)
        {
            // The file is looked for in the setup's base directory, not in the current working
            // directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE.txt");

            // If the file is absent, a fixed address is shown in its place; the window's title,
            // icon and colours come from the owner.
            var dialog = new Window
            {
                Owner = owner,
                Title = owner.Text.LicenseTitle,
                Width = 600,
                Height = 520,
                ResizeMode = ResizeMode.CanResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = owner.Theme.Background,
                Icon = owner.Icon,
                Content = new ScrollViewer
                {
                    Padding = new Thickness(28),
                    Content = new TextBlock
                    {
                        Text = File.Exists(path) ? File.ReadAllText(path) : "https://product.example",
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = owner.Theme.LatinFont,
                        FontSize = 13,
                        LineHeight = 21,
                        Foreground = owner.Theme.Text,
                        FlowDirection = FlowDirection.LeftToRight
                    }
                }
            };

            // ShowDialog blocks until the licence window is closed; with Owner set, the window
            // stays above the setup window and opens centred on it.
            dialog.ShowDialog();
        }

        private static void Open(string target)
        {
            try
            {
                // UseShellExecute hands the target to the shell, so a web address opens in the
                // default browser and a file opens in the program registered for its type.
                var start = new ProcessStartInfo(target) { UseShellExecute = true };
                // Process.Start can return null when it starts no new process, hence the
                // null-conditional call; Dispose releases only the process handle and leaves the
                // opened program running.
                Process.Start(start)?.Dispose();
            }
            catch (Win32Exception)
            {
                // No handler registered: nothing to open it with.
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
