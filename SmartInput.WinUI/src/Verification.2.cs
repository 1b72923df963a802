/*
 * Drives the running main window through a scripted screenshot-and-assertion pass with no desktop
 * input. VerifyAsync resizes the window, navigates pages, stores settings through the session and
 * opens dialogs, and hands each view to SaveElementAsync, which renders it to a PNG in the output
 * folder and rejects blank renders. The Require* helpers walk the visual tree and throw
 * InvalidOperationException on a mismatch, and each check that passes appends a PASS line to one
 * shared results list. Most steps depend on call order, because stored settings, the interface
 * language, the theme and the window size carry over from one step to the next. An exception ends
 * the pass in VerifyAsync's catch, which writes verification-error.txt and sets exit code 1, and
 * the finally block asks the window to close and records whether it left through the Exit path.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SmartInput.App.Services;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Updates;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Ui = SmartInput.WinUI.Views.Ui;

namespace SmartInput.WinUI;

/// <summary>
/// Holds no mutable state: every method takes the window, the output folder and the results list as
/// arguments, so the order of calls in VerifyAsync and VerifyPersianInterfaceAsync is the only
/// thing linking the steps.
/// </summary>
internal static class Verification
{
    /// <summary>Two shortcuts that could not be registered because their keys are taken.</summary>
    private static readonly ShortcutFailure[] FixtureShortcutFailures =
    [
        new(ShortcutHost.Labels[1], "Ctrl+Alt+Z", ShortcutFailureReason.Taken),
        new(ShortcutHost.Labels[4], "Ctrl+Alt+T", ShortcutFailureReason.Taken),
    ];

    /// <summary>
    /// The path both RequireNoticePath branches compare against. In Persian it must appear as one
    /// left-to-right isolated run in the chrome font, and in English inside the ReportSaved
    /// sentence formatted with it.
    /// </summary>
    private const string FixtureReportPath = @"C:\Users\Client\AppData\Local\SmartInput\Reports\typing-problem-20261008-1430.txt";

    /// <summary>Sample application font targets, with their descriptions and states in the interface language.</summary>
    internal static IReadOnlyList<ApplicationFontTargetInfo> FontTargets =>
    [
        new("notepad", "Notepad", MessageText.Get(MessageKey.FontTargetTextEditor), true, false, ApplicationFontTargetState.Unknown, MessageText.Get(MessageKey.UnknownFontTarget)),
        new("word", "Microsoft Word", MessageText.Get(MessageKey.FontTargetWordProcessor), true, true, ApplicationFontTargetState.Classic, MessageText.Get(MessageKey.NotOpenFontTarget)),
        new("edge", "Microsoft Edge", MessageText.Get(MessageKey.FontTargetBrowser), true, true, ApplicationFontTargetState.Pending, MessageText.Format(MessageKey.PendingFilesFontTarget, 2)),
        new("firefox", "Mozilla Firefox", MessageText.Get(MessageKey.FontTargetBrowser), true, false, ApplicationFontTargetState.PendingAccess, MessageText.Format(MessageKey.AccessDeniedFontTarget, "Shabnam", "Shabnam FD")),
    ];

    /// <summary>
    /// Runs the whole pass. The output folder must be writable, and SaveBlockedDictionaryAsync also
    /// needs a profile subfolder there holding review.json. The collected lines reach
    /// verification.txt only when every step completes, and any exception goes to
    /// verification-error.txt instead.
    /// </summary>
    internal static async Task VerifyAsync(MainWindow window, string output)
    {
        Directory.CreateDirectory(output);
        var results = new List<string>();
        try
        {
            // Gives the window time for its first layout before the first resize. Here and
            // throughout, the waits are fixed delays and not waits on an event.
            await Task.Delay(TimeSpan.FromMilliseconds(1200));
            window.Root.RequestedTheme = ElementTheme.Light;
            // Stores the Classic engine at the start. RequireNoEngineChoice reports that the page
            // offers no engine choice "with Classic stored", so this value stays in the settings
            // while the typing tabs are shown.
            window.Session.Save(s => s with { Correction = s.Correction with { Engine = TypingEngine.Classic } });
            foreach (int width in new int[] { 1280, 960 })
            {
                // AppWindow.Resize takes physical pixels, so the logical size is multiplied by the
                // rasterization scale: at a scale of 1.5, 1280 × 820 becomes 1920 × 1230. The
                // scale is read again on each width pass.
                double currentScale = window.Root.XamlRoot.RasterizationScale;
                window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(width * currentScale), (int)(820 * currentScale)));
                await Task.Delay(300);
                window.Navigate("settings");
                // Captures every Settings tab under its name in MainWindow.SettingsTabs. Only tab
                // 1, the typing tab, also gets the engine-choice check in this loop.
                for (int tab = 0; tab < MainWindow.SettingsTabs.Length; tab++)
                {
                    window.ShowSettings(tab);
                    await SaveAsync(window, output, $"{width}-settings-{MainWindow.SettingsTabs[tab]}", results);
                    if (tab == 1) RequireNoEngineChoice(window, $"{width}-settings-typing (Automatic correction)", results);
                }
                // Stores Direct typing with correction turned off, then shows tab 1 again so the
                // screenshot and the engine check see that mode.
                window.Session.Save(s => s with { General = s.General with { TypingMode = TypingMode.Direct }, Correction = s.Correction with { Mode = CorrectionMode.Off } });
                window.ShowSettings(1);
                await SaveAsync(window, output, $"{width}-settings-typing-direct", results);
                RequireNoEngineChoice(window, $"{width}-settings-typing-direct", results);
                // Caps Lock switching is stored with both the typing mode and CapsLockBehavior set
                // to LanguageSwitch. Only General changes here, so correction stays Off from the
                // previous step.
                window.Session.Save(s => s with { General = s.General with { TypingMode = TypingMode.CapsLockLanguageSwitch, CapsLockBehavior = CapsLockBehavior.LanguageSwitch } });
                window.ShowSettings(1);
                await SaveAsync(window, output, $"{width}-settings-typing-capslock", results);
                RequireNoEngineChoice(window, $"{width}-settings-typing-capslock", results);
                // Stores Smart input, an absorbed Caps Lock and automatic correction again, so the
                // later pages start from that typing state.
                window.Session.Save(s => s with { General = s.General with { TypingMode = TypingMode.SmartInput, CapsLockBehavior = CapsLockBehavior.Absorb }, Correction = s.Correction with { Mode = CorrectionMode.Automatic } });
                // Selects the "azure" translation provider before tab 2 is captured under the
                // width-azure name.
                window.Session.Save(s => s with { Translation = s.Translation with { Provider = "azure" } });
                window.ShowSettings(2);
                await SaveAsync(window, output, $"{width}-azure", results);
                // Adds two English terms so the personal list has at least two rows for the
                // multi-selection check below. The second width pass adds the same two terms
                // again.
                window.Session.Dictionary.AddTerms(new[] { "verification-a", "verification-b" }, EntryLanguage.English);
                window.ShowDictionary(false);
                await SaveAsync(window, output, $"{width}-dictionary", results);
                var list = window.DictionaryList;
                if (list.Items.Count < 2) throw new InvalidOperationException("Personal dictionary failed to load.");
                // Selects two rows through SelectedItems and reads the count back, which fails if
                // the list allows only single selection. The selection is cleared before the
                // built-in list is shown.
                list.SelectedItems.Add(list.Items[0]);
                list.SelectedItems.Add(list.Items[1]);
                if (list.SelectedItems.Count != 2) throw new InvalidOperationException("Native multi-selection failed.");
                list.SelectedItems.Clear();
                window.ShowDictionary(true);
                await SaveAsync(window, output, $"{width}-dictionary-builtin", results);
                if (window.DictionaryList.Items.Count < 2) throw new InvalidOperationException("Built-in dictionary failed to load.");
                // Records two Persian review candidates so the review queue has rows for
                // RequireReviewDates and for the two-row selection that follows.
                window.Session.Review.Record("verification-one", "واژه‌آزمایشی", EntryLanguage.Persian);
                window.Session.Review.Record("verification-two", "آزمایش‌دوم", EntryLanguage.Persian);
                window.ShowReview(true);
                await SaveAsync(window, output, $"{width}-review", results);
                RequireReviewDates(window, UiLanguage.English, $"{width}-review", results);
                // DictionaryList is read again after ShowReview, so the selection goes to the list
                // that is showing the review rows now.
                list = window.DictionaryList;
                list.SelectedItems.Add(list.Items[0]);
                list.SelectedItems.Add(list.Items[1]);
                if (list.SelectedItems.Count != 2) throw new InvalidOperationException("Review multi-selection failed.");
                await SaveAsync(window, output, $"{width}-review-selected", results);
                // Both checks get the bare width as their prefix. SaveBlockedDictionaryAsync
                // therefore skips its Persian assertions, and the negative control runs on the
                // English Add words dialog.
                await SaveBlockedDictionaryAsync(window, output, $"{width}", results);
                await RequireEnglishCheckCanFailAsync(window, output, $"{width}-add-words-dialog", results);
                window.ShowReview(false);
                foreach (var page in new[] { "help", "about" })
                {
                    window.Navigate(page);
                    await SaveAsync(window, output, $"{width}-{page}", results);
                }
                // Help is opened again after About so its language can be checked: English first,
                // then the Persian guide through ShowPersianHelp, whose prose must keep every
                // Latin word inside an isolated run.
                window.Navigate("help");
                RequireHelpLanguage(window, UiLanguage.English, $"{width}-help", results);
                window.ShowPersianHelp();
                await SaveAsync(window, output, $"{width}-help-persian", results);
                RequireHelpLanguage(window, UiLanguage.Persian, $"{width}-help-persian", results);
                RequirePersianHelpProse(window.Root, $"{width}-help-persian", results);
                // Opens the Caps Lock topic once in each language. The dialog task is started
                // without awaiting, the window gets 600 ms to show it, and the task is awaited
                // only after Hide. Awaiting it first would wait on a dialog that nothing closes.
                foreach (var persian in new[] { false, true })
                {
                    var help = window.ShowHelpTopicAsync(HelpTopic.CapsLock, persian);
                    await Task.Delay(TimeSpan.FromMilliseconds(600));
                    var dialog = window.ActiveDialog;
                    // Under the English interface the primary button carries the English
                    // open-full-help label even when the topic is shown in Persian.
                    if (dialog is null || dialog.PrimaryButtonText != UiText.Get(UiKey.OpenFullHelp, UiLanguage.English))
                        throw new InvalidOperationException("Contextual help dialog did not open.");
                    await SaveElementAsync(dialog, output, $"{width}-help-dialog-{(persian ? "persian" : "english")}", results);
                    dialog.Hide();
                    await help;
                }
            }
            // Returns to 1280 wide after the 960 pass, because the update-panel screenshots that
            // follow are named for 1280.
            double scale = window.Root.XamlRoot.RasterizationScale;
            window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(1280 * scale), (int)(820 * scale)));
            await Task.Delay(300);
            await SaveUpdateStatesAsync(window, output, "1280", results);
            // Builds a choice that is never added to the window, with a save callback that always
            // throws. Setting SelectedIndex to 1 must leave it at 0, which means Ui.Choice caught
            // the failure and put the old value back. If the exception escaped instead, the outer
            // catch would end the run.
            Microsoft.UI.Xaml.Controls.ComboBox failedChoice = Ui.Choice("Verification choice", new[] { "First", "Second" }, 0, _ => throw new IOException("Expected verification save failure."));
            failedChoice.SelectedIndex = 1;
            if (failedChoice.SelectedIndex != 0) throw new InvalidOperationException("Failed choice save was not restored.");
            // Same rule for a toggle: switching it on through a failing save must leave IsOn
            // false.
            Microsoft.UI.Xaml.Controls.ToggleSwitch failedToggle = Ui.Toggle("Verification toggle", false, _ => throw new IOException("Expected verification save failure."), null);
            failedToggle.IsOn = true;
            if (failedToggle.IsOn) throw new InvalidOperationException("Failed toggle save was not restored.");
            results.Add("PASS: failed settings saves restore choice and toggle values.");
            // Keeps the current hotkeys so they can be compared once the recorder has been
            // cancelled.
            var originalShortcuts = window.Session.Settings.Hotkeys;
            window.Navigate("settings");
            window.ShowSettings(4);
            // Starts recording for shortcut 0 and waits 300 ms for its dialog. Before any chord is
            // recorded, the primary button must be disabled and the close button must read the
            // Cancel label.
            var recording = window.RecordShortcutAsync(0);
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            if (window.ActiveDialog is null || window.ActiveDialog.IsPrimaryButtonEnabled || window.ActiveDialog.CloseButtonText != UiText.Get(UiKey.Cancel))
                throw new InvalidOperationException("Shortcut recording lacks a cancellable initial state.");
            window.ActiveDialog.Hide();
            await recording;
            // Compares the stored Hotkeys with the value read before recording. Any change left by
            // the cancelled dialog fails the run.
            if (window.Session.Settings.Hotkeys != originalShortcuts) throw new InvalidOperationException("Cancelling changed shortcuts.");
            results.Add("PASS: shortcut dialog cancellation preserves all shortcuts.");
            // Switches to the dark theme before the general tab is captured, and
            // VerifyPersianInterfaceAsync starts from there.
            window.Root.RequestedTheme = ElementTheme.Dark;
            window.Navigate("settings");
            window.ShowSettings(0);
            await SaveAsync(window, output, "dark-general", results);
            // The Persian pass switches the interface to Persian and back to English itself, so
            // the additions check and the final file run on the English interface.
            await VerifyPersianInterfaceAsync(window, output, results);
            RequireCommonPersianAdditions(window, results);
            // Reached only when no step threw: the collected lines and one closing PASS line are
            // written together. A FAIL line from RequireCommonPersianAdditions is written here
            // too, with the exit code already set to 1.
            await File.WriteAllLinesAsync(Path.Combine(output, "verification.txt"), results.Append("PASS: dictionary multi-selection and all pages rendered without desktop input."));
        }
        catch (Exception problem)
        {
            // Marks the process as failed and keeps the full exception text. The lines gathered so
            // far are not written to verification.txt.
            Environment.ExitCode = 1;
            await File.WriteAllTextAsync(Path.Combine(output, "verification-error.txt"), problem.ToString());
        }
        finally
        {
            // Every terminal path — success, fixture error or an uncaught exception — reaches the host's one quit path.
            bool requested = window.RequestCloseApp();
            // RequestCloseApp's return value says whether the window agreed to close. The exit
            // counts only if it agreed and ExitRequested then shows it went through the Exit path.
            bool exited = requested && window.ExitRequested;
            // AppendAllLines creates verification.txt when the run failed before writing it, so
            // the exit result is recorded on success and on failure.
            File.AppendAllLines(Path.Combine(output, "verification.txt"), new[]
            {
                exited ? "PASS: the Restart Manager's end-session request exited through the Exit path."
                    : $"FAIL: end-session request (agreed={requested}) did not exit through the Exit path.",
            });
            // When the close request did not lead to an exit, the run is marked failed and ExitApp
            // is called directly so the process still ends.
            if (!exited) { Environment.ExitCode = 1; window.ExitApp(); }
        }
    }


    /// <summary>
    /// Compares the number of common Persian additions the session loaded with the number read
    /// straight from the built-in Persian, metadata and additions files, passing null for the other
    /// sources. This check does not throw: a mismatch sets exit code 1 and adds a FAIL line, and
    /// the run goes on to write its results.
    /// </summary>
    private static void RequireCommonPersianAdditions(MainWindow window, List<string> results)
    {
        int expected = LexiconLoader.LoadFromFiles(null, DictionaryPaths.BuiltinPersian, null, DictionaryPaths.Metadata, null, DictionaryPaths.PersianCommonAdditions).CommonPersianAdditionCount;
        int loaded = window.Session.CommonPersianAdditionsLoaded;
        bool setting = window.Session.Settings.Correction.CommonPersianAdditions;
        // All three must hold. Example: setting on, expected 120 and loaded 120 passes; setting on
        // with loaded 0 fails; expected 0 fails even when loaded is also 0, so an empty file
        // cannot pass.
        if (setting && expected > 0 && loaded == expected)
        {
            results.Add($"PASS: the dictionary loaded {loaded} common Persian additions with the default setting on (ADR-062).");
            return;
        }
        Environment.ExitCode = 1;
        results.Add($"FAIL: the dictionary loaded {loaded} common Persian additions, expected {expected} with the setting {(setting ? "on" : "off")} (ADR-062).");
    }

    /// <summary>
    /// Checks the English and Persian catalogs for gaps, switches the interface to Persian through
    /// the Language card, then repeats the page, dialog, notice and help captures at both widths.
    /// It ends by switching back to English and checking the pages again.
    /// </summary>
    private static async Task VerifyPersianInterfaceAsync(MainWindow window, string output, List<string> results)
    {
        // FindProblems compares the English and Persian tables of each catalog. Any problem stops
        // the pass before the interface is switched, and the PASS line quotes the number of keys
        // in the enum.
        var problems = TextCatalog.FindProblems(UiText.Table(UiLanguage.English), UiText.Table(UiLanguage.Persian));
        if (problems.Count > 0) throw new InvalidOperationException("Interface catalog: " + string.Join(" ", problems));
        results.Add($"PASS: the interface catalog has English and Persian text for all {Enum.GetValues<UiKey>().Length} keys (ADR-057).");
        var messageProblems = TextCatalog.FindProblems(MessageText.Table(UiLanguage.English), MessageText.Table(UiLanguage.Persian));
        if (messageProblems.Count > 0) throw new InvalidOperationException("Message catalog: " + string.Join(" ", messageProblems));
        results.Add($"PASS: the message catalog has English and Persian text for all {Enum.GetValues<MessageKey>().Length} keys (ADR-057).");

        // Light theme is set again first, so the Persian captures in the width loop use the same
        // theme as the English ones. The dark captures come after the loop.
        window.Root.RequestedTheme = ElementTheme.Light;
        // After the switch the window root must be right to left and the Pause button named in
        // Persian. The rich-text rules are checked once, independently of any page.
        await SwitchOnLanguageCardAsync(window, output, UiLanguage.Persian, results);
        RequireShell(window, UiLanguage.Persian, FlowDirection.RightToLeft, results);
        RequireRichValues(results);
        foreach (int width in new[] { 1280, 960 })
        {
            // Same physical-pixel resize as in the English pass, reading the rasterization scale
            // for each width.
            double currentScale = window.Root.XamlRoot.RasterizationScale;
            window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(width * currentScale), (int)(820 * currentScale)));
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            window.Navigate("settings");
            window.ShowSettings(0);
            await SaveAsync(window, output, $"fa-{width}-settings-general", results);
            // In the Persian interface every help glyph on the general tab must be mirrored.
            RequireNoEnglishCatalogText(window, $"fa-{width}-settings-general", results);
            RequireHelpButtonGlyph(window, mirrored: true, $"fa-{width}-settings-general", results);
            await SavePersianSettingsTabsAsync(window, output, width, results);
            await SavePersianDictionaryAsync(window, output, width, results);
            window.Navigate("settings");
            window.ShowSettings(0);
            // Raises the report-saved notice with the report path, so RequireNoticePath can check
            // how the path is laid out in Persian.
            window.Notice(UiKey.ReportSaved, InfoBarSeverity.Success, FixtureReportPath);
            await SaveAsync(window, output, $"fa-{width}-notice-path", results);
            RequireNoticePath(window, UiLanguage.Persian, $"fa-{width}-notice-path", results);
            await SaveShortcutNoticeAsync(window, output, $"fa-{width}-notice-shortcuts", results);
            window.Navigate("help");
            await SaveAsync(window, output, $"fa-{width}-help", results);
            RequireHelpLanguage(window, UiLanguage.Persian, $"fa-{width}-help", results);
            // Walks every help section in Persian, capturing and checking each one before the
            // English guide is shown.
            await SavePersianHelpTopicsAsync(window, output, $"fa-{width}-help", results);
            // Shows the English guide while the interface stays Persian. The negative control then
            // requires the Latin-prose check to find Latin text in it, or that check could never
            // fail.
            window.ShowHelp(persian: false);
            await SaveAsync(window, output, $"fa-{width}-help-english", results);
            RequireHelpLanguage(window, UiLanguage.English, $"fa-{width}-help-english", results);
            RequireLatinProseCheckCanFail(window, $"fa-{width}-help-english", results);
            window.Navigate("about");
            await SaveAsync(window, output, $"fa-{width}-about", results);
            foreach (bool persian in new[] { true, false })
            {
                // The dialog follows the interface language, so its "open full help" label is the Persian one either way.
                var help = window.ShowHelpTopicAsync(HelpTopic.CapsLock, persian);
                await Task.Delay(TimeSpan.FromMilliseconds(600));
                var dialog = window.ActiveDialog;
                if (dialog is null || dialog.PrimaryButtonText != UiText.Get(UiKey.OpenFullHelp, UiLanguage.Persian) || dialog.FlowDirection != FlowDirection.RightToLeft)
                    throw new InvalidOperationException("The contextual help dialog is not in the Persian interface.");
                await SaveElementAsync(dialog, output, $"fa-{width}-help-dialog-{(persian ? "persian" : "english")}", results);
                // The dialog shows the same bundled guide as the page, so its Persian prose is checked the same way (ADR-057).
                if (persian) RequirePersianHelpProse(dialog, $"fa-{width}-help-dialog-persian", results);
                dialog.Hide();
                await help;
            }

            // The update dialog (ADR-067): the offer's text goes through Services, and its close label in the same catalog.
            await SaveUpdateDialogAsync(window, output, $"fa-{width}-update-dialog", results);
        }
        // Named fa-960 because the width loop above ends with the window at 960 wide.
        await SaveUpdateStatesAsync(window, output, "fa-960", results);
        // Dark-theme captures of the general, typing and shortcuts tabs in the Persian interface.
        window.Root.RequestedTheme = ElementTheme.Dark;
        window.Navigate("settings");
        window.ShowSettings(0);
        await SaveAsync(window, output, "fa-dark-general", results);
        window.ShowSettings(1);
        await SaveAsync(window, output, "fa-dark-typing", results);
        window.ShowSettings(4);
        await SaveAsync(window, output, "fa-dark-shortcuts", results);
        // Restores light theme, then switches back to English through the Language card. The steps
        // after it repeat the English checks to show nothing Persian is left on the rebuilt pages.
        window.Root.RequestedTheme = ElementTheme.Light;
        await SwitchOnLanguageCardAsync(window, output, UiLanguage.English, results);
        RequireShell(window, UiLanguage.English, FlowDirection.LeftToRight, results);
        // Sets 1280 × 820 again with the scale read after the switch.
        double scale = window.Root.XamlRoot.RasterizationScale;
        window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(1280 * scale), (int)(820 * scale)));
        await Task.Delay(TimeSpan.FromMilliseconds(300));
        window.Navigate("settings");
        window.ShowSettings(0);
        await SaveAsync(window, output, "en-after-switch-general", results);
        RequireHelpButtonGlyph(window, mirrored: false, "en-after-switch-general", results);
        window.Notice(UiKey.ReportSaved, InfoBarSeverity.Success, FixtureReportPath);
        await SaveAsync(window, output, "en-after-switch-notice-path", results);
        RequireNoticePath(window, UiLanguage.English, "en-after-switch-notice-path", results);
        await SaveShortcutNoticeAsync(window, output, "en-after-switch-notice-shortcuts", results);
        window.Navigate("settings");
        window.ShowSettings(1);
        await SaveAsync(window, output, "en-after-switch-typing", results);
        // On the Dictionary page the help glyph check also requires the command bar's Help
        // command, and none of the glyphs may be mirrored.
        window.ShowDictionary(preserve: false);
        await SaveAsync(window, output, "en-after-switch-dictionary", results);
        RequireHelpButtonGlyph(window, mirrored: false, "en-after-switch-dictionary", results, dictionary: true);
        window.ShowReview(true);
        await SaveAsync(window, output, "en-after-switch-review", results);
        RequireReviewDates(window, UiLanguage.English, "en-after-switch-review", results);
        window.ShowReview(false);
        window.Navigate("help");
        await SaveAsync(window, output, "en-after-switch-help", results);
        RequireHelpLanguage(window, UiLanguage.English, "en-after-switch-help", results);
        await SaveUpdateDialogAsync(window, output, "en-after-switch-update-dialog", results);
        // Both the stored setting and the live catalog language must be English before the round
        // trip is reported as passed.
        if (window.Session.Settings.General.UiLanguage != UiLanguage.English || TextCatalog.Language != UiLanguage.English)
            throw new InvalidOperationException("The switch back to English was not saved.");
        results.Add("PASS: the interface switched English → Persian → English live on the Language card, saved in the isolated profile (ADR-057).");
    }

    /// <summary>
    /// Switches the interface to <paramref name="language"/> the way the person does — through the drop-down on the
    /// Language card — and checks the card before and after the switch (ADR-057).
    /// </summary>
    private static async Task SwitchOnLanguageCardAsync(MainWindow window, string output, UiLanguage language, List<string> results)
    {
        // The prefix names the captures after the language being left: switching from Persian
        // gives fa-language-card, then fa-to-en-language-card after the change.
        UiLanguage from = TextCatalog.Language;
        string prefix = from == UiLanguage.Persian ? "fa" : "en";
        double currentScale = window.Root.XamlRoot.RasterizationScale;
        window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(1280 * currentScale), (int)(820 * currentScale)));
        window.Navigate("settings");
        window.ShowSettings(0);
        await Task.Delay(TimeSpan.FromMilliseconds(300));
        var card = window.LanguageChoice ?? throw new InvalidOperationException("Settings › General has no Language card.");
        RequireLanguageCard(card, from, prefix + "-language-card", results);
        await SaveAsync(window, output, prefix + "-language-card", results);
        // Index 1 is the Persian item and 0 the English one, the same order RequireLanguageCard
        // checks. The 600 ms wait gives the change time to be stored and the shell to be rebuilt.
        card.SelectedIndex = language == UiLanguage.Persian ? 1 : 0;
        await Task.Delay(TimeSpan.FromMilliseconds(600));
        if (window.Session.Settings.General.UiLanguage != language || TextCatalog.Language != language)
            throw new InvalidOperationException($"The Language card did not switch the interface to {language}.");
        // The drop-down is rebuilt with the page on a change, so the one to check is the card the shell is showing now.
        var shown = window.LanguageChoice;
        // A card that is the same object as before means the page was not built again, and that
        // fails here even when the language did change.
        if (shown is null || ReferenceEquals(shown, card))
            throw new InvalidOperationException($"The Language card switched to {language}, but the shell was not built again.");
        RequireLanguageCard(shown, language, prefix + "-to-" + (language == UiLanguage.Persian ? "fa" : "en") + "-language-card", results);
    }

    /// <summary>
    /// Checks the Language card: its header, its name and its tooltip come from the catalog in the interface's language,
    /// and the list offers English and فارسی, laid out in the interface's direction, with the current language selected.
    /// </summary>
    private static void RequireLanguageCard(ComboBox choice, UiLanguage language, string name, List<string> results)
    {
        // The header and the automation name must both equal the InterfaceLanguage label in the
        // language being checked.
        string label = UiText.Get(UiKey.InterfaceLanguage, language);
        if (choice.Header as string != label || AutomationProperties.GetName(choice) != label)
            throw new InvalidOperationException($"{name}: the language choice is not labelled and named \"{label}\".");
        // The tooltip must be a ToolTip whose Content is a string equal to the tip text. A tooltip
        // set as a bare string fails this pattern.
        if ((ToolTipService.GetToolTip(choice) as ToolTip)?.Content is not string tip || tip != UiText.Get(UiKey.InterfaceLanguageTip, language))
            throw new InvalidOperationException($"{name}: the language choice has no tooltip in {language}.");
        // Expects exactly two ComboBoxItem entries, English first. Each item's text and automation
        // name are in its own language whatever the interface language, both share the interface's
        // flow direction, and the Persian item uses Ui.PersianFont.
        if (choice.Items.Count != 2 || choice.Items[0] is not ComboBoxItem english || (english.Content as string) != "English"
            || choice.Items[1] is not ComboBoxItem persian || (persian.Content as string) != "فارسی"
            || english.FlowDirection != persian.FlowDirection || english.FlowDirection != (language == UiLanguage.Persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight)
            || AutomationProperties.GetName(english) != "English" || AutomationProperties.GetName(persian) != "فارسی"
            || persian.FontFamily?.Source != Ui.PersianFont.Source)
            throw new InvalidOperationException($"{name}: the language choice does not offer English and فارسی, each in its own language.");
        // The selected item must be the current language: index 1 for Persian, 0 for English.
        if (choice.SelectedIndex != (language == UiLanguage.Persian ? 1 : 0))
            throw new InvalidOperationException($"{name}: the language choice does not show {language} selected.");
        results.Add($"PASS: {name}: the Language card offers English and فارسی, labelled, named and with a tooltip in {language} (ADR-057).");
    }

    /// <summary>
    /// The notice a failed shortcut registration raises, in the interface language, with each chord isolated
    /// (ADR-057); the diagnostics report for the same failures stays English.
    /// </summary>
    private static async Task SaveShortcutNoticeAsync(MainWindow window, string output, string name, List<string> results)
    {
        // Reads the interface language first: the notice message must be in it, while the report
        // must stay English.
        UiLanguage language = TextCatalog.Language;
        // Report returns a user-facing message and a diagnostics report for the same failures. The
        // report must equal ShortcutRegistrationPolicy.Describe's English text, contain no Persian
        // letter and open with the count sentence for two failures.
        var (message, report) = ShortcutHost.Report(FixtureShortcutFailures, 4);
        if (message.Length == 0) throw new InvalidOperationException(name + ": no message for two failed shortcuts.");
        if (report != ShortcutRegistrationPolicy.Describe(FixtureShortcutFailures, 4, UiLanguage.English) || report.Any(TextCatalog.IsPersianLetter)
            || !report.StartsWith("2 shortcuts could not be registered: ", StringComparison.Ordinal))
            throw new InvalidOperationException(name + ": the diagnostics report is not the English one: " + report);
        window.Navigate("settings");
        window.ShowSettings(0);
        window.Notice(message, InfoBarSeverity.Warning);
        await SaveAsync(window, output, name, results);
        // The chord label here is the interface-language name of the undo-last-translation
        // command, and the message must contain it in both languages.
        string chord = UiText.Get(UiKey.CommandUndoLastTranslation, language);
        // English: the message must open with the count sentence and end with the advice sentence.
        // Persian: it must contain Persian letters and Ctrl+Alt+Z between U+2068 and U+2069, and
        // must not contain the English count phrase.
        bool matches = window.NoticeBar.Message == message && message.Contains(chord, StringComparison.Ordinal)
            && (language != UiLanguage.Persian
                ? message.StartsWith("2 shortcuts could not be registered: ", StringComparison.Ordinal) && message.EndsWith("The other shortcuts are working. Choose different keys in Settings > Shortcuts.", StringComparison.Ordinal)
                : message.Any(TextCatalog.IsPersianLetter) && message.Contains("\u2068Ctrl+Alt+Z\u2069", StringComparison.Ordinal) && !message.Contains("could not be registered", StringComparison.Ordinal));
        if (!matches) throw new InvalidOperationException(name + ": the shortcut notice says \"" + window.NoticeBar.Message + "\".");
        results.Add($"PASS: {name}: the shortcut-registration notice is the Services message in {language}, each chord isolated, and the diagnostics report stays English (ADR-057).");
    }

    /// <summary>
    /// Visits every Settings tab and its dialogs in the Persian interface and checks that no app-owned text from the
    /// English catalog is shown (ADR-057).
    /// </summary>
    private static async Task SavePersianSettingsTabsAsync(MainWindow window, string output, int width, List<string> results)
    {
        // Stores each typing mode in turn and captures the typing tab, then the hold-key labels,
        // the remaining tabs, the translation setup dialog and the shortcut recorder. Each capture
        // must show no English catalog text.
        window.Navigate("settings");
        // Each row gives a typing-tab capture name with the typing and correction modes stored for
        // it. Only Direct turns correction off.
        var typingModes = new (string name, TypingMode mode, CorrectionMode correction)[]
        {
            ("settings-typing", TypingMode.SmartInput, CorrectionMode.Automatic),
            ("settings-typing-direct", TypingMode.Direct, CorrectionMode.Off),
            ("settings-typing-capslock", TypingMode.CapsLockLanguageSwitch, CorrectionMode.Automatic),
            ("settings-typing-shift", TypingMode.ShiftLanguageSwitch, CorrectionMode.Automatic),
        };
        foreach (var (name, mode, correction) in typingModes)
        {
            // The Shift switch flag is on only for Shift switching, and Caps Lock is set to
            // LanguageSwitch only for Caps Lock switching and absorbed otherwise.
            window.Session.Save(s => s with
            {
                General = s.General with { TypingMode = mode, ShiftLanguageSwitchEnabled = mode == TypingMode.ShiftLanguageSwitch, CapsLockBehavior = mode == TypingMode.CapsLockLanguageSwitch ? CapsLockBehavior.LanguageSwitch : CapsLockBehavior.Absorb },
                Correction = s.Correction with { Mode = correction },
            });
            window.ShowSettings(1);
            await SaveAsync(window, output, $"fa-{width}-{name}", results);
            RequireNoEngineChoice(window, $"fa-{width}-{name}", results);
            RequireNoEnglishCatalogText(window, $"fa-{width}-{name}", results);
        }
        // Keeps both hold keys so they can be put back after the hold-key capture. The Persian
        // hold key uses the same EnglishHoldKey type.
        var originalGap = window.Session.Settings.Correction.EnglishHoldKey;
        var originalPersianGap = window.Session.Settings.Correction.PersianHoldKey;
        window.Session.Save(s => s with
        {
            General = s.General with { TypingMode = TypingMode.SmartInput, ShiftLanguageSwitchEnabled = false, CapsLockBehavior = CapsLockBehavior.Absorb },
            Correction = s.Correction with { Mode = CorrectionMode.Automatic, EnglishHoldKey = EnglishHoldKey.LeftControl, PersianHoldKey = EnglishHoldKey.LeftShift },
            Translation = s.Translation with { Provider = "local" },
        });
        window.ShowSettings(1);
        await SaveAsync(window, output, $"fa-{width}-settings-typing-holdkey", results);
        RequireNoEnglishCatalogText(window, $"fa-{width}-settings-typing-holdkey", results);
        // Left Shift is the Persian hold key here, so the typing tab must show its label as a
        // right-to-left isolate with the Shift keycap in the chrome font.
        RequirePersianPhrase(window, UiText.Get(UiKey.KeyLeftShift), $"fa-{width}-settings-typing-holdkey", results);
        // Puts back the hold keys read before, so later tabs and passes see the earlier values.
        window.Session.Save(s => s with { Correction = s.Correction with { EnglishHoldKey = originalGap, PersianHoldKey = originalPersianGap } });
        // Captures tabs 2 to 4 with the local provider stored above, so tab 2 appears here without
        // its "azure" fields.
        foreach (int tab in new[] { 2, 3, 4 })
        {
            window.ShowSettings(tab);
            await SaveAsync(window, output, $"fa-{width}-settings-{MainWindow.SettingsTabs[tab]}", results);
            RequireNoEnglishCatalogText(window, $"fa-{width}-settings-{MainWindow.SettingsTabs[tab]}", results);
        }
        window.Session.Save(s => s with { Translation = s.Translation with { Provider = "azure" } });
        window.ShowSettings(2);
        await SaveAsync(window, output, $"fa-{width}-azure", results);
        RequireNoEnglishCatalogText(window, $"fa-{width}-azure", results);
        // Opens the translation setup help with the "azure" provider stored. Its close label and
        // right-to-left layout are checked before it is hidden and its task awaited, and the
        // provider goes back to local afterwards.
        var azureHelp = window.ShowAzureHelpAsync();
        await Task.Delay(TimeSpan.FromMilliseconds(600));
        var azureDialog = window.ActiveDialog;
        if (azureDialog is null || azureDialog.CloseButtonText != UiText.Get(UiKey.Close) || azureDialog.FlowDirection != FlowDirection.RightToLeft)
            throw new InvalidOperationException("The Azure setup dialog is not in the Persian interface.");
        await SaveElementAsync(azureDialog, output, $"fa-{width}-azure-help", results);
        azureDialog.Hide();
        await azureHelp;
        window.Session.Save(s => s with { Translation = s.Translation with { Provider = "local" } });

        // Same cancel check as in the English pass, but here the recorder must also show the Save
        // shortcut label and a right-to-left layout, and the wait is 600 ms.
        window.ShowSettings(4);
        var originalShortcuts = window.Session.Settings.Hotkeys;
        var recording = window.RecordShortcutAsync(0);
        await Task.Delay(TimeSpan.FromMilliseconds(600));
        var recorder = window.ActiveDialog;
        if (recorder is null || recorder.CloseButtonText != UiText.Get(UiKey.Cancel) || recorder.PrimaryButtonText != UiText.Get(UiKey.SaveShortcut) || recorder.FlowDirection != FlowDirection.RightToLeft)
            throw new InvalidOperationException("The shortcut recorder is not in the Persian interface.");
        await SaveElementAsync(recorder, output, $"fa-{width}-shortcut-recorder", results);
        recorder.Hide();
        await recording;
        if (window.Session.Settings.Hotkeys != originalShortcuts) throw new InvalidOperationException("Cancelling the Persian recorder changed shortcuts.");
    }

    /// <summary>
    /// Fills the personal dictionary and review queue, then captures the dictionary, built-in list
    /// and review pages and each confirmation and word dialog in Persian. Each dialog is opened by
    /// calling the window method and passing its task straight to RequirePersianDialogAsync, which
    /// closes it with Hide.
    /// </summary>
    private static async Task SavePersianDictionaryAsync(MainWindow window, string output, int width, List<string> results)
    {
        window.Session.Dictionary.AddTerms(new[] { "verification-a", "verification-b" }, EntryLanguage.English);
        window.Session.Dictionary.AddTerms(new[] { "آزمونک" }, EntryLanguage.Persian);
        window.Session.Review.Record("verification-one", "واژه‌آزمایشی", EntryLanguage.Persian);
        window.Session.Review.Record("verification-two", "آزمایش‌دوم", EntryLanguage.Persian);
        // Records a third review candidate alongside the two recorded earlier.
        window.Session.Review.Record("\u037Ejhf", "کتاب", EntryLanguage.Persian);
        var pages = new[] { (name: "dictionary", builtin: false), (name: "dictionary-builtin", builtin: true) };
        foreach (var page in pages)
        {
            window.ShowDictionary(page.builtin);
            await SaveAsync(window, output, $"fa-{width}-{page.name}", results);
            // The Word column header in the interface language must be among the texts read,
            // showing the walk reached the list.
            RequireNoEnglishCatalogText(window, $"fa-{width}-{page.name}", results, UiText.Get(UiKey.Word));
            // Only the personal page is checked for a mirrored Help command in the command bar.
            if (!page.builtin) RequireHelpButtonGlyph(window, mirrored: true, $"fa-{width}-{page.name}", results, dictionary: true);
        }
        window.ShowReview(true);
        await SaveAsync(window, output, $"fa-{width}-review", results);
        // The proposed-word column header must be read on the review page, before and after the
        // two-row selection.
        RequireNoEnglishCatalogText(window, $"fa-{width}-review", results, UiText.Get(UiKey.ColumnProposedWord));
        RequireReviewDates(window, UiLanguage.Persian, $"fa-{width}-review", results);
        var persianList = window.DictionaryList;
        persianList.SelectedItems.Add(persianList.Items[0]);
        persianList.SelectedItems.Add(persianList.Items[1]);
        if (persianList.SelectedItems.Count != 2) throw new InvalidOperationException("Persian review multi-selection failed.");
        await SaveAsync(window, output, $"fa-{width}-review-selected", results);
        RequireNoEnglishCatalogText(window, $"fa-{width}-review-selected", results, UiText.Get(UiKey.ColumnProposedWord));
        persianList.SelectedItems.Clear();
        // ConfirmAcceptAllAsync gets the current number of review entries, and ConfirmRemovalAsync
        // gets a count of 2 in both its review and its dictionary form.
        await RequirePersianDialogAsync(window, window.ConfirmAcceptAllAsync(window.Session.Review.GetAll().Count), UiKey.AcceptAll, output, $"fa-{width}-accept-all-confirm", results);
        await RequirePersianDialogAsync(window, window.ConfirmAllAsync(preserve: true), UiKey.RejectAll, output, $"fa-{width}-reject-all-confirm", results);
        await RequirePersianDialogAsync(window, window.ConfirmRemovalAsync(preserve: true, 2), UiKey.Reject, output, $"fa-{width}-reject-confirm", results);
        // A prefix starting with fa- turns on the Persian-language assertions for the locked-file
        // notice.
        await SaveBlockedDictionaryAsync(window, output, $"fa-{width}", results);
        window.ShowDictionary(false);
        await SaveOverflowAsync(window, output, $"fa-{width}-dictionary-overflow", results);
        await RequirePersianDialogAsync(window, window.AddWordsAsync(), UiKey.AddWords, output, $"fa-{width}-add-words-dialog", results);
        // The term is added again before editing. The first entry whose term matches is handed to
        // the edit dialog, and no match fails the step.
        window.Session.Dictionary.AddTerms(new[] { "آزمونک" }, EntryLanguage.Persian);
        var added = window.Session.Dictionary.GetAll().FirstOrDefault(entry => entry.Term == "آزمونک")
            ?? throw new InvalidOperationException($"fa-{width}-edit-word-dialog: the personal dictionary did not keep the added Persian word.");
        await RequirePersianDialogAsync(window, window.EditWordAsync(added), UiKey.Save, output, $"fa-{width}-edit-word-dialog", results);
        await RequirePersianDialogAsync(window, window.ConfirmRemovalAsync(preserve: false, 2), UiKey.Delete, output, $"fa-{width}-delete-confirm", results);
        await RequirePersianDialogAsync(window, window.ConfirmAllAsync(preserve: false), UiKey.DeleteAll, output, $"fa-{width}-delete-all-confirm", results);
    }

    private static async Task SaveOverflowAsync(MainWindow window, string output, string name, List<string> results)
    {
        // Waits for the Dictionary page to settle, opens the command bar's overflow, and closes it
        // again in finally even when a check throws.
        await Task.Delay(TimeSpan.FromMilliseconds(300));
        var bar = window.DictionaryCommands ?? throw new InvalidOperationException(name + ": the Dictionary page has no command bar.");
        bar.IsOpen = true;
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(450));
            // The overflow presenter may sit in an open popup or inside the bar's own tree, so
            // both are searched, popups first, and the first presenter found is the one checked.
            var presenter = VisualTreeHelper.GetOpenPopupsForXamlRoot(window.Root.XamlRoot)
                    .Where(popup => popup.Child is not null)
                    .SelectMany(popup => Descendants(popup.Child))
                    .Concat(Descendants(bar))
                .OfType<CommandBarOverflowPresenter>().FirstOrDefault()
                ?? throw new InvalidOperationException(name + ": the overflow menu did not open.");
            if (presenter.FlowDirection != FlowDirection.RightToLeft) throw new InvalidOperationException(name + ": the overflow menu is " + presenter.FlowDirection + ", not right to left.");
            await SaveElementAsync(presenter, output, name, results);
            // The Select page label must be read, showing the English-text walk reached the
            // overflow items themselves.
            RequireNoEnglishCatalogText(presenter, name, results, UiText.Get(UiKey.SelectPage));
            results.Add("PASS: " + name + " is right to left.");
        }
        finally { bar.IsOpen = false; }
    }

    /// <summary>Every visual descendant, the children of popups included.</summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // Depth-first and lazy. Nothing is pruned, so hidden elements are yielded as well.
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            yield return node;
            // A Popup's Child is pushed as well, so popup content is walked along with the rest of
            // the tree.
            if (node is Popup popup && popup.Child is not null) pending.Push(popup.Child);
            // Children are pushed last to first, so they are popped and yielded in their visual
            // order.
            for (int index = VisualTreeHelper.GetChildrenCount(node) - 1; index >= 0; index--) pending.Push(VisualTreeHelper.GetChild(node, index));
        }
    }

    /// <summary>Unreadable personal files: the notice is in the interface language (ADR-057), and Retry lifts the block.</summary>
    private static async Task SaveBlockedDictionaryAsync(MainWindow window, string output, string prefix, List<string> results)
    {
        // The language comes from the name prefix: only prefixes starting with fa- get the Persian
        // assertions.
        bool persian = prefix.StartsWith("fa-", StringComparison.Ordinal);
        string dictionary = Path.Combine(output, "profile", "dictionary.json");
        // Resets the personal dictionary file to an empty entries list with schema version 1
        // before locking it. review.json is not rewritten and must already exist, because
        // FileMode.Open throws otherwise.
        File.WriteAllText(dictionary, "{\"schemaVersion\":1,\"entries\":[]}");
        string review = Path.Combine(output, "profile", "review.json");
        // Both files stay open with FileShare.None for the whole block, so no other open of either
        // file succeeds until the streams are disposed.
        using (var keepDictionary = new FileStream(dictionary, FileMode.Open, FileAccess.Read, FileShare.None))
        using (var keepReview = new FileStream(review, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // UnreadableFileBackup.Keep must fail, returning null, for both locked files. If
            // either copy succeeds, the lock is not in effect and the step has nothing to test.
            if (UnreadableFileBackup.Keep(dictionary, "IOException") is not null || UnreadableFileBackup.Keep(review, "IOException") is not null)
                throw new InvalidOperationException("Fixture failed: the locked file could be copied.");
            window.ShowDictionary(false);
            await SaveAsync(window, output, prefix + "-dictionary-blocked", results);
            if (persian) RequireNoEnglishCatalogText(window, prefix + "-dictionary-blocked", results, UiText.Get(UiKey.Word));
            window.ShowReview(true);
            await SaveAsync(window, output, prefix + "-review-blocked", results);
            if (persian) RequireNoEnglishCatalogText(window, prefix + "-review-blocked", results, UiText.Get(UiKey.ColumnProposedWord));
            if (window.Session.Dictionary.WriteBlockedReason is null || window.Session.Review.WriteBlockedReason is null)
                throw new InvalidOperationException("Blocked state was not reported.");
            var dictionaryWarning = window.Session.Dictionary.WriteBlockedReason ?? string.Empty;
            // Takes the language-neutral part of the English message: the text before the first
            // '(' with the {0} slot removed and trimmed. For a template "X {0} Y (Z)" this gives
            // "X  Y".
            string explanation = MessageText.Get(MessageKey.PersonalFileUnreadable, UiLanguage.English).Split('(')[0].Replace("{0}", "", StringComparison.Ordinal).Trim();
            // English interface: the warning must contain that part and no Persian letter. Persian
            // interface: it must contain a Persian letter and not that part.
            if (persian != dictionaryWarning.Any(TextCatalog.IsPersianLetter) || persian == dictionaryWarning.Contains(explanation, StringComparison.Ordinal))
                throw new InvalidOperationException(prefix + ": the blocked notice is not in the interface language: " + dictionaryWarning);
            results.Add("PASS: " + prefix + "-dictionary-blocked: the unreadable-file notice from Services is in the interface language (ADR-057).");
        }

        // The locks are released once the using block ends, so retrying must now lift the block on
        // both stores. Review is not tried if Dictionary fails first.
        if (!window.Session.Dictionary.TryRetryPreservation() || !window.Session.Review.TryRetryPreservation())
            throw new InvalidOperationException("Retry did not lift the block once the copy was possible.");
    }

    /// <summary>A confirmation or word dialog in the Persian interface: its buttons from the catalog, right to left, and no English catalog text (ADR-057).</summary>
    private static async Task RequirePersianDialogAsync(MainWindow window, Task pending, UiKey primary, string output, string name, List<string> results)
    {
        // The caller started the pending task while evaluating the argument, so the dialog is
        // already opening. The 600 ms wait lets it appear before ActiveDialog is read.
        await Task.Delay(TimeSpan.FromMilliseconds(600));
        var dialog = window.ActiveDialog;
        if (dialog is null || dialog.PrimaryButtonText != UiText.Get(primary) || dialog.CloseButtonText != UiText.Get(UiKey.Cancel)
            || dialog.FlowDirection != FlowDirection.RightToLeft)
            throw new InvalidOperationException($"{name}: the dialog is not in the Persian interface.");
        await SaveElementAsync(dialog, output, name, results);
        // The title and both button labels must be among the texts read, showing that the
        // English-text walk covered the dialog's own labels.
        RequireNoEnglishCatalogText(dialog, name, results, (string)dialog.Title, dialog.PrimaryButtonText, dialog.CloseButtonText);
        dialog.Hide();
        // Awaited after Hide, so the dialog's task has finished before the next dialog opens.
        await pending;
    }

    /// <summary>
    /// The negative control (ADR-019): the English-text check has to find English catalog text in the English
    /// Add words dialog, or it could never fail.
    /// </summary>
    private static async Task RequireEnglishCheckCanFailAsync(MainWindow window, string output, string name, List<string> results)
    {
        // Uses a fresh seen set and no required texts. The dialog is hidden and awaited before the
        // verdict, so a failed control does not leave it open.
        window.ShowDictionary(false);
        var pending = window.AddWordsAsync();
        await Task.Delay(TimeSpan.FromMilliseconds(600));
        var dialog = window.ActiveDialog ?? throw new InvalidOperationException("The English Add words dialog did not open.");
        await SaveElementAsync(dialog, output, name, results);
        var found = FirstEnglishCatalogText(dialog, out int read, new HashSet<string>(StringComparer.Ordinal));
        dialog.Hide();
        await pending;
        if (found is null)
            throw new InvalidOperationException($"The English-text check found no English catalog text in the English Add words dialog ({read} texts read): it cannot fail.");
        results.Add("PASS: the English-text check finds \"" + found + "\" in the English Add words dialog (negative control, ADR-019).");
    }

    /// <summary>
    /// Ui.Rich leaves an already isolated date as it is, and keeps a grouped count isolated in the interface font
    /// rather than the chrome font (ADR-057).
    /// </summary>
    private static void RequireRichValues(List<string> results)
    {
        // Formats one fixed moment with UiText.Date, which must already be isolated, and passes it
        // into the ReviewUses template with a count of 3. The date must survive as one run with
        // exactly the same text.
        string date = UiText.Date(new DateTimeOffset(2026, 10, 8, 11, 0, 0, TimeSpan.Zero));
        var runs = Ui.Rich(UiKey.ReviewUses, false, 3, date).Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>().ToList();
        if (!TextCatalog.IsIsolated(date) || !runs.Any(run => run.Text == date)) throw new InvalidOperationException("Ui.Rich wrapped the isolated date again: \"" + string.Concat(runs.Select(run => run.Text)) + "\".");
        // 45123 is grouped by UiText.Count. The run holding it must be exactly that text between
        // U+2068 and U+2069, and must not use the chrome font.
        string count = UiText.Count(45123);
        var grouped = Ui.Rich(UiKey.WordCount, false, count).Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>().FirstOrDefault(run => run.Text.Contains(count, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Ui.Rich lost the grouped count.");
        if (grouped.Text != $"\u2068{count}\u2069" || grouped.FontFamily?.Source == Ui.ChromeFont.Source) throw new InvalidOperationException("Ui.Rich showed the grouped count \"" + count + "\" as a Latin value.");
        results.Add("PASS: Ui.Rich keeps an isolated Jalali date as it is and a grouped count in the interface font (ADR-057).");
    }

    /// <summary>
    /// Checks that every word review row shows the date of its entry's last sighting — in the Jalali calendar under
    /// Persian and as before under English — against the review entry itself.
    /// </summary>
    private static void RequireReviewDates(MainWindow window, UiLanguage language, string name, List<string> results)
    {
        // Rows are matched to review entries by Id. A row with a null Id, or with an Id missing
        // from the queue, throws, and the outer catch records that as a failure.
        var shown = window.DictionaryList.Items.OfType<DictionaryRow>().ToList();
        var entries = window.Session.Review.GetAll().ToDictionary(candidate => candidate.Id);
        if (shown.Count == 0) throw new InvalidOperationException(name + ": the word review queue shows no row.");
        foreach (DictionaryRow row in shown)
        {
            var entry = entries[row.Id!.Value];
            // English rows must equal the N0-grouped use count, then " use(s) · ", then
            // LastSeenDisplay. Persian rows must contain the Persian date of the local last-seen
            // time between U+2067 and U+2069, and must not contain LastSeenDisplay.
            var seen = entry.LastSeenUtc.ToLocalTime().DateTime;
            bool matches = language == UiLanguage.English
                ? row.Status == $"{entry.UseCount:N0} use(s) · {entry.LastSeenDisplay}"
                : row.Status.Contains("\u2067" + InterfaceFormat.Date(seen, UiLanguage.Persian) + "\u2069", StringComparison.Ordinal) && !row.Status.Contains(entry.LastSeenDisplay, StringComparison.Ordinal);
            if (!matches) throw new InvalidOperationException($"{name}: the row for \"{row.Word}\" says \"{row.Status}\".");
        }
        results.Add($"PASS: {name}: every word review row shows its date {(language == UiLanguage.Persian ? "in the Jalali calendar" : "as before")}.");
    }

    /// <summary>
    /// No app-owned text may be English in the Persian interface (ADR-057). The texts are read back from the screen,
    /// and the number read is checked, so a pass that read nothing never passes (ADR-019).
    /// </summary>
    private static void RequireNoEnglishCatalogText(MainWindow window, string name, List<string> results, params string[] mustSee)
        => RequireNoEnglishCatalogText(window.Root, name, results, mustSee);

    /// <summary>
    /// seen collects every non-empty text read, so mustSee can prove that particular labels were
    /// reached. With no mustSee, only the non-zero read count guards against an empty walk.
    /// </summary>
    private static void RequireNoEnglishCatalogText(DependencyObject root, string name, List<string> results, params string[] mustSee)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? found = FirstEnglishCatalogText(root, out int read, seen);
        if (found is not null) throw new InvalidOperationException(name + " shows English catalog text in the Persian interface: \"" + found + "\"");
        if (read == 0) throw new InvalidOperationException(name + ": the English-text check read no text, so it checked nothing.");
        // A check that can pass without ever reaching the controls it names is no check at all (ADR-019).
        string? missing = mustSee.FirstOrDefault(text => !seen.Contains(text));
        if (missing is not null) throw new InvalidOperationException(name + ": the English-text check never reached \"" + missing + "\".");
        results.Add($"PASS: {name} shows no English text from the catalog ({read} texts read) (ADR-057).");
    }

    /// <summary>
    /// The first visible text that is an English catalog entry differing from its Persian one: text blocks, and the
    /// headers, placeholders and on/off labels of combo boxes and toggles.
    /// </summary>
    private static string? FirstEnglishCatalogText(DependencyObject root, out int read, ISet<string> seen)
    {
        // The English set holds UI catalog values that differ from their Persian counterparts,
        // plus message values that contain a space and differ. Values equal in both languages
        // never match, and one-word messages are left out.
        var english = UiText.Table(UiLanguage.English).Where(entry => entry.Value != UiText.Get(entry.Key, UiLanguage.Persian)).Select(entry => entry.Value)
            .Concat(MessageText.Table(UiLanguage.English).Where(entry => entry.Value.Contains(' ') && entry.Value != MessageText.Get(entry.Key, UiLanguage.Persian)).Select(entry => entry.Value))
            .ToHashSet(StringComparer.Ordinal);
        // read counts every non-empty text examined, up to and including a match.
        read = 0;
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            // An element that is not Visible is skipped along with its whole subtree, so hidden
            // English text is neither read nor counted.
            if (node is UIElement active && active.Visibility != Visibility.Visible) continue;
            var values = new List<string?>();
            if (node is TextBlock block) values.Add(block.Text);
            // Headers are read only when they are plain strings; other header content is not read.
            if (node is ComboBox choice) values.AddRange([choice.Header as string, choice.PlaceholderText]);
            if (node is ToggleSwitch toggle) values.AddRange([toggle.Header as string, toggle.OnContent as string, toggle.OffContent as string]);
            foreach (var value in values)
            {
                // Each non-empty value counts as read and goes into seen before it is matched, so
                // a returned text is in seen too.
                if (string.IsNullOrEmpty(value)) continue;
                read++;
                seen.Add(value);
                if (english.Contains(value)) return value;
            }
            // A combo box's items are not walked: only its header and placeholder are read.
            if (node is ComboBox) continue;
            // Pushes children last to first, so they are examined in visual order.
            for (int index = VisualTreeHelper.GetChildrenCount(node) - 1; index >= 0; index--) pending.Push(VisualTreeHelper.GetChild(node, index));
        }
        return null;
    }

    /// <summary>
    /// The Help page in Persian, section by section (ADR-057): each section's prose keeps its Latin names in isolated
    /// runs, and its buttons and labels come from the catalog.
    /// </summary>
    private static async Task SavePersianHelpTopicsAsync(MainWindow window, string output, string prefix, List<string> results)
    {
        // Goes through the topics in enum order. A topic without a section fails, and each section
        // is captured and then checked for Latin prose and English catalog text.
        foreach (HelpTopic topic in Enum.GetValues<HelpTopic>())
        {
            if (!window.HelpSections.TryGetValue(topic, out FrameworkElement? section)) throw new InvalidOperationException($"{prefix}: the Help page has no {topic} section.");
            // The section is brought into view from its own top before the page screenshot is taken.
            section.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false });
            // The topic name becomes part of the file name, for example fa-1280-help-caps-lock.
            string name = prefix + "-" + Kebab(topic.ToString());
            await SaveAsync(window, output, name, results);
            RequirePersianHelpProse(section, name, results);
            RequireNoEnglishCatalogText(section, name, results);
        }
        var glossary = window.HelpSections[HelpTopic.Glossary];
        // The glossary must show the English Settings navigation name as its own run, wrapped in
        // U+2066 and U+2069 and set in the chrome font.
        string settings = $"\u2066{UiText.Get(UiKey.NavSettings, UiLanguage.English)}\u2069";
        if (!Descendants(glossary).OfType<TextBlock>().Any(block => block.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>().Any(run => run.Text == settings && run.FontFamily?.Source == Ui.ChromeFont.Source)))
            throw new InvalidOperationException(prefix + "-glossary: the English names are not isolated Latin values in the chrome font.");
        results.Add("PASS: " + prefix + "-glossary shows each English name as an isolated Latin value in the chrome font.");
    }

    /// <summary>Checks the language the Help page is shown in.</summary>
    private static void RequireHelpLanguage(MainWindow window, UiLanguage language, string name, List<string> results)
    {
        // HelpLanguageShown is checked separately from the interface language, since the Persian
        // interface can show the English guide and the other way round.
        if (window.HelpLanguageShown != language) throw new InvalidOperationException($"{name}: the Help page is in {window.HelpLanguageShown}, not {language}.");
        results.Add($"PASS: {name}: the Help page is in {language}.");
    }

    /// <summary>
    /// Persian help prose may not carry bare Latin (ADR-057): every Latin name sits in an isolated run in the chrome
    /// font. The number of paragraphs read is checked, so a check that read nothing never passes.
    /// </summary>
    private static void RequirePersianHelpProse(DependencyObject root, string name, List<string> results)
    {
        // read counts help-prose paragraphs, and a pass that read none fails.
        string? found = FirstLatinHelpProse(root, out int read);
        if (found is not null) throw new InvalidOperationException(name + ": Persian help prose shows Latin text outside an isolated run: \"" + found + "\"");
        if (read == 0) throw new InvalidOperationException(name + ": the Persian help prose check read no prose, so it checked nothing.");
        results.Add($"PASS: {name}: the Persian help prose has no Latin text outside its isolated runs ({read} paragraphs read) (ADR-057).");
    }

    /// <summary>
    /// The negative control for the help prose check (ADR-019): it has to find Latin prose in the English Help.
    /// </summary>
    private static void RequireLatinProseCheckCanFail(MainWindow window, string name, List<string> results)
    {
        // Looks only at the Getting started section of whichever guide is shown. The caller shows
        // the English guide just before this.
        if (FirstLatinHelpProse(window.HelpSections[HelpTopic.GettingStarted], out _) is null)
            throw new InvalidOperationException(name + ": the Persian help prose check found no Latin text in the English Help, so it cannot fail.");
        results.Add("PASS: " + name + ": the Persian help prose check finds the English Help's Latin prose (negative control).");
    }

    /// <summary>First prose paragraph bearing a Latin letter with no isolate around it, as it reads; the count of paragraphs looked at.</summary>
    private static string? FirstLatinHelpProse(DependencyObject root, out int read)
    {
        // Only visible TextBlocks tagged help-prose count. The visibility test is on the block
        // itself, because Descendants prunes nothing.
        read = 0;
        foreach (var node in Descendants(root))
        {
            if (node is not TextBlock block || block.Tag as string != "help-prose" || block.Visibility != Visibility.Visible) continue;
            read++;
            var runs = block.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>().ToList();
            string text = string.Concat(runs.Select(run => run.Text));
            // Any ASCII letter left after the isolated spans are removed fails the paragraph:
            // "Press " followed by LRI, "Ctrl", PDI passes, while a bare "Press Ctrl" fails.
            if (OutsideIsolates(text).Any(char.IsAsciiLetter)) return text;
            // An isolated Latin run must also be in the chrome font.
            var stray = runs.FirstOrDefault(run => run.Text.StartsWith('\u2066') && run.FontFamily?.Source != Ui.ChromeFont.Source);
            if (stray is not null) return stray.Text + " (not in the chrome font)";
        }
        return null;
    }

    /// <summary>The characters of a text outside any bidirectional isolate.</summary>
    private static string OutsideIsolates(string text)
    {
        var outside = new System.Text.StringBuilder();
        // depth counts open isolates: LRI, RLI and FSI (U+2066 to U+2068) open one, and PDI
        // (U+2069) closes one. A PDI at depth 0 has nothing to close and is kept as an ordinary
        // character. Example: "ab", LRI, "cd", PDI, "e" gives "abe".
        int depth = 0;
        foreach (char character in text)
            switch (character)
            {
                case '\u2066' or '\u2067' or '\u2068': depth++; break;
                case '\u2069' when depth > 0: depth--; break;
                default: if (depth == 0) outside.Append(character); break;
            }
        return outside.ToString();
    }

    /// <summary>A PascalCase topic name in kebab case: CapsLock → caps-lock.</summary>
    private static string Kebab(string name) => string.Concat(name.Select((c, i) => char.IsUpper(c) && i > 0 ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));

    /// <summary>
    /// A visible text shows <paramref name="phrase"/> as a right-to-left isolate, with its Shift keycap in the chrome font (ADR-057).
    /// </summary>
    private static void RequirePersianPhrase(MainWindow window, string phrase, string name, List<string> results)
    {
        // The phrase must appear wrapped in RLI and PDI within the joined runs of one visible
        // TextBlock. The first such block decides the result, and a run in it containing "Shift"
        // must use the chrome font.
        string wanted = $"\u2067{phrase}\u2069";
        var pending = new Stack<DependencyObject>();
        pending.Push(window.Root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node is UIElement element && element.Visibility != Visibility.Visible) continue;
            if (node is TextBlock text)
            {
                var runs = text.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>().ToList();
                string value = string.Concat(runs.Select(run => run.Text));
                if (value.Contains(wanted, StringComparison.Ordinal))
                {
                    if (!runs.Any(run => run.Text.Contains("Shift", StringComparison.Ordinal)
                        && run.FontFamily?.Source == Ui.ChromeFont.Source))
                        throw new InvalidOperationException(name + ": the keycap in \"" + phrase + "\" is not in the chrome font.");
                    results.Add($"PASS: {name} shows \"{phrase}\" as a right-to-left isolate with its keycap in the chrome font.");
                    return;
                }
            }
            // A block without the phrase is walked further, and its children are pushed in reverse
            // so they come off the stack in visual order.
            for (int index = VisualTreeHelper.GetChildrenCount(node) - 1; index >= 0; index--) pending.Push(VisualTreeHelper.GetChild(node, index));
        }
        // Reaching the end of the visible tree without a match fails.
        throw new InvalidOperationException(name + ": no text shows \"" + phrase + "\" as a right-to-left isolate.");
    }

    /// <summary>
    /// A notice that carries a file path: in Persian the path is its own isolated left-to-right run in the chrome font,
    /// in English the notice is the plain sentence (ADR-060).
    /// </summary>
    private static void RequireNoticePath(MainWindow window, UiLanguage language, string name, List<string> results)
    {
        // Persian: the plain Message must be empty and Content a TextBlock with a run equal to the
        // path between LRI and PDI in the chrome font. English: Content must be null and Message
        // must equal ReportSaved formatted with the path.
        var bar = window.NoticeBar;
        if (language == UiLanguage.Persian)
        {
            string path = $"\u2066{FixtureReportPath}\u2069";
            if (!(string.IsNullOrEmpty(bar.Message) && bar.Content is TextBlock block
                && block.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>().Any(run => run.Text == path && run.FontFamily?.Source == Ui.ChromeFont.Source)))
                throw new InvalidOperationException(name + ": the Persian notice does not show the path as a left-to-right run, alone.");
        }
        else if (bar.Content is not null || bar.Message != UiText.Format(UiKey.ReportSaved, FixtureReportPath))
            throw new InvalidOperationException(name + ": the English notice is not the plain sentence.");
        results.Add($"PASS: {name}: the notice shows the path as {(language == UiLanguage.Persian ? "an isolated Latin run" : "plain text")}.");
    }

    /// <summary>The window takes its direction from the interface language, and the Pause button its name (ADR-057).</summary>
    private static void RequireShell(MainWindow window, UiLanguage language, FlowDirection direction, List<string> results)
    {
        // The root's flow direction must match the language. The expected button name follows the
        // Enabled setting: the pause name while enabled, the resume name otherwise.
        if (window.Root.FlowDirection != direction) throw new InvalidOperationException($"{language} interface: the window is {window.Root.FlowDirection}.");
        string pause = UiText.Get(window.Session.Settings.General.Enabled ? UiKey.PowerPauseName : UiKey.PowerResumeName, language);
        if (AutomationProperties.GetName(window.PowerButton) != pause) throw new InvalidOperationException($"{language} interface: the Pause button is named \"{AutomationProperties.GetName(window.PowerButton)}\", not \"{pause}\".");
        results.Add($"PASS: {language} interface: the window is {direction} and the Pause button is named \"{pause}\".");
    }

    /// <summary>
    /// Every help glyph on the page — section help buttons, the Help navigation item and the Dictionary's Help
    /// command — is mirrored under a right-to-left interface and not under a left-to-right one (ADR-057).
    /// </summary>
    private static void RequireHelpButtonGlyph(MainWindow window, bool mirrored, string name, List<string> results, bool dictionary = false)
    {
        // Help buttons are found by the HelpButtonName text before its {0} slot, so every name
        // built from that template passes the StartsWith test.
        string glyph = char.ConvertFromUtf32(0xE11B);
        string namePrefix = UiText.Get(UiKey.HelpButtonName).Split("{0}")[0];
        var buttons = Descendants(window.Root).OfType<Button>()
            .Where(button => (AutomationProperties.GetName(button) ?? string.Empty).StartsWith(namePrefix, StringComparison.Ordinal))
            .Select(button => button.Content).OfType<FontIcon>().Where(icon => icon.Glyph == glyph).ToList();
        // Section help buttons are required except on the Dictionary page, where the command bar's
        // Help command is required instead.
        if (!dictionary && buttons.Count == 0) throw new InvalidOperationException(name + ": the page shows no help button.");
        // The navigation item tagged "help" must have a FontIcon with the same glyph, on every
        // page.
        var navigation = (Descendants(window.Root).OfType<Microsoft.UI.Xaml.Controls.NavigationViewItem>().FirstOrDefault(item => Equals(item.Tag, "help"))?.Icon as FontIcon);
        if (navigation is null || navigation.Glyph != glyph) throw new InvalidOperationException(name + ": the Help navigation item shows no help glyph that can mirror.");
        // The Dictionary page carries its Help in the command bar.
        var command = Descendants(window.Root).OfType<CommandBar>()
            .SelectMany(bar => bar.PrimaryCommands.Concat(bar.SecondaryCommands))
            .OfType<AppBarButton>().Select(button => button.Icon).OfType<FontIcon>().Where(icon => icon.Glyph == glyph).ToList();
        if (dictionary && command.Count == 0) throw new InvalidOperationException(name + ": the Dictionary command bar shows no Help command with a help glyph that can mirror.");
        // Every FontIcon in the tree with the same glyph is added too, and Distinct drops those
        // already collected, so the PASS count is of distinct icons. Each must have
        // MirroredWhenRightToLeft equal to mirrored.
        var glyphs = buttons.Append(navigation).Concat(command).Concat(Descendants(window.Root).OfType<FontIcon>().Where(icon => icon.Glyph == glyph)).Distinct().ToList();
        if (glyphs.Any(icon => icon.MirroredWhenRightToLeft != mirrored))
            throw new InvalidOperationException(name + ": a help glyph's question mark is " + (mirrored ? "not mirrored" : "mirrored") + ".");
        results.Add($"PASS: {name}: {glyphs.Count} help glyph(s) (section buttons, the Help navigation item{(dictionary ? ", the Dictionary Help command" : string.Empty)}) show the question mark {(mirrored ? "mirrored (؟)" : "unmirrored (?)")}.");
    }

    /// <summary>The dialog a found update opens (ADR-067): its close and install labels come from the catalog.</summary>
    private static async Task SaveUpdateDialogAsync(MainWindow window, string output, string name, List<string> results)
    {
        // Opens the update offer with formatted offer text and restart set. The dialog is checked
        // after 600 ms, captured and hidden, then its task is awaited.
        var update = window.ShowUpdateAvailableAsync(MessageText.Format(MessageKey.UpdateOfferText, "9.9.9"), new System.Uri("https://www.vendor.example/"), restart: true);
        await Task.Delay(TimeSpan.FromMilliseconds(600));
        var dialog = window.ActiveDialog;
        if (dialog is null || dialog.CloseButtonText != UiText.Get(UiKey.Close) || dialog.PrimaryButtonText != UiText.Get(UiKey.DownloadAndInstall))
            throw new InvalidOperationException(name + ": the update dialog did not open with Download and install.");
        await SaveElementAsync(dialog, output, name, results);
        dialog.Hide();
        await update;
    }

    /// <summary>
    /// The Settings › General updates panel at each state of an update run (ADR-067 / ADR-082): the coordinator does not
    /// act in a verification session, and the download shows a named progress bar at its value.
    /// </summary>
    private static async Task SaveUpdateStatesAsync(MainWindow window, string output, string prefix, List<string> results)
    {
        // Shows a Confirming status and calls DownloadAsync and InstallAsync. In a verification
        // session the coordinator must stay disabled and still report Confirming afterwards.
        var install = window.Session.UpdateInstall;
        UpdateTarget target = new("9.9.9", new System.Uri("https://updates.example/releases/9.9.9"), new System.Uri("https://updates.example/downloads/App-9.9.9-win-x64-setup.exe"), new string('a', 64), 71_234_567);
        install.ShowForVerification(new UpdateRunStatus(UpdateRunState.Confirming, target, 0, UpdateRunFailure.None, null, null));
        await install.DownloadAsync();
        await install.InstallAsync();
        if (install.Enabled || install.Status.State != UpdateRunState.Confirming)
            throw new InvalidOperationException(prefix + "-update: the update coordinator acted in a verification session.");
        results.Add("PASS: " + prefix + "-update: the update coordinator refuses to download or install in verification (ADR-082).");

        // The setup log path is under profile/Updates in the output folder, and
        // SaveUpdateOutcomesAsync creates the file there.
        string log = Path.Combine(output, "profile", "Updates", "setup-9.9.9.log");
        // One status per panel state. The downloading state carries 42 percent of the target size
        // by integer arithmetic: a size of 1,000 would give 420, which the progress bar must show
        // as 42 within 0.5.
        var states = new (string name, UpdateRunStatus status)[]
        {
            ("available", new UpdateRunStatus(UpdateRunState.Confirming, target, 0, UpdateRunFailure.None, null, null)),
            ("downloading", new UpdateRunStatus(UpdateRunState.Downloading, target, target.Size * 42 / 100, UpdateRunFailure.None, null, null)),
            ("ready", new UpdateRunStatus(UpdateRunState.Ready, target, target.Size, UpdateRunFailure.None, null, null)),
            ("installing", new UpdateRunStatus(UpdateRunState.Launching, target, 0, UpdateRunFailure.None, null, log)),
            ("permission-refused", new UpdateRunStatus(UpdateRunState.Declined, target, 0, UpdateRunFailure.None, 1223, log)),
            ("failed", new UpdateRunStatus(UpdateRunState.Failed, target, 0, UpdateRunFailure.InstallFailure, 1603, log)),
        };
        foreach (var (name, status) in states)
        {
            install.ShowForVerification(status);
            window.Navigate("settings");
            window.ShowSettings(0);
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            var panel = window.UpdatePanelElement ?? throw new InvalidOperationException(prefix + "-update-" + name + ": Settings › General has no Updates panel.");
            // The panel must be visible and have at least one child for every state.
            if (panel.Visibility != Visibility.Visible || panel.Children.Count == 0)
                throw new InvalidOperationException(prefix + "-update-" + name + ": the Updates panel is empty.");
            if (name == "downloading")
            {
                // The panel must hold exactly one ProgressBar among its direct children;
                // SingleOrDefault throws if there is more than one.
                var progress = panel.Children.OfType<ProgressBar>().SingleOrDefault();
                if (progress is null || progress.IsIndeterminate || Math.Abs(progress.Value - 42) > 0.5 || AutomationProperties.GetName(progress) != UiText.Get(UiKey.UpdateDownloadProgressName))
                    throw new InvalidOperationException(prefix + "-update-downloading: no named determinate progress bar at 42 %.");
                results.Add("PASS: " + prefix + "-update-downloading: the progress bar is named and at 42 %.");
            }
            // Brings the panel into view before the window capture, so the state is in the image.
            panel.StartBringIntoView();
            await SaveAsync(window, output, prefix + "-update-" + name, results);
        }
        // Goes back to Idle before the start-notice outcomes are shown.
        install.ShowForVerification(UpdateRunStatus.Idle);
        await SaveUpdateOutcomesAsync(window, output, prefix, log, results);
    }

    /// <summary>
    /// The notice shown at start after an update run (ADR-082): each outcome gives its sentence, and only a run that did
    /// not finish offers to open the setup log.
    /// </summary>
    private static async Task SaveUpdateOutcomesAsync(MainWindow window, string output, string prefix, string log, List<string> results)
    {
        // Creates the Updates folder and a log file, so the log path in the marker refers to an
        // existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(log, "verification");
        // The marker's setup path is the setup file name for that version, in the same folder as
        // the log.
        var marker = new PendingUpdateMarker("9.9.9", App.Version, DateTimeOffset.UtcNow, Path.Combine(Path.GetDirectoryName(log)!, UpdateFileNames.SetupFileName("9.9.9")), log, true);
        var outcomes = new (string name, UpdateOutcome outcome, UiKey text, bool logButton)[]
        {
            ("updated", new UpdateOutcome(UpdateOutcomeKind.Updated, marker, null), UiKey.UpdatedToText, false),
            ("did-not-finish", new UpdateOutcome(UpdateOutcomeKind.DidNotFinish, marker, new SetupResultFile(1603, "0x80070643", "9.9.9", false)), UiKey.UpdateDidNotFinishText, true),
        };
        foreach (var (name, outcome, text, logButton) in outcomes)
        {
            window.Navigate("settings");
            window.ShowSettings(0);
            await Task.Delay(TimeSpan.FromMilliseconds(200));
            // ShowUpdateOutcome returns the sentence it shows, which must equal the outcome's
            // catalog text formatted with the version.
            if (window.ShowUpdateOutcome(outcome) != UiText.Format(text, "9.9.9"))
                throw new InvalidOperationException(prefix + "-update-outcome-" + name + ": the outcome did not give its sentence.");
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            var notice = window.NoticeBar;
            var action = notice.ActionButton as Button;
            // With logButton true, an action button named Open setup log must be present; with
            // false, there must be no action button. The notice must be open in both cases.
            if (!notice.IsOpen || (logButton ? action is null || AutomationProperties.GetName(action) != UiText.Get(UiKey.OpenSetupLog) : action is not null))
                throw new InvalidOperationException(prefix + "-update-outcome-" + name + ": the notice is not open with its action.");
            results.Add($"PASS: {prefix}-update-outcome-{name}: the start notice after an update is shown{(logButton ? " with Open the setup log" : string.Empty)} (ADR-082).");
            await SaveAsync(window, output, prefix + "-update-outcome-" + name, results);
        }
    }


    /// <summary>No text, name or list item on the page names an engine or offers a choice of one (ADR-056).</summary>
    private static void RequireNoEngineChoice(MainWindow window, string name, List<string> results)
    {
        // Walks every node, hidden ones included, testing its automation name, a TextBlock's text
        // and the string form of each combo box item. "engine" and "Classic" are matched ignoring
        // case, so "classical" would also fail; the Persian term is matched exactly.
        var pending = new Stack<DependencyObject>();
        pending.Push(window.Root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            var values = new List<string?> { AutomationProperties.GetName(node) };
            if (node is TextBlock text) values.Add(text.Text);
            if (node is ComboBox combo) values.AddRange(combo.Items.Select(item => item?.ToString()));
            string? named = values.FirstOrDefault(v => !string.IsNullOrEmpty(v) && ((v.Contains("engine", StringComparison.OrdinalIgnoreCase) || v.Contains("Classic", StringComparison.OrdinalIgnoreCase) || v.Contains("موتور", StringComparison.Ordinal))));
            if (named is not null) throw new InvalidOperationException(name + " names an engine (ADR-056): \"" + named + "\"");
            for (int index = VisualTreeHelper.GetChildrenCount(node) - 1; index >= 0; index--) pending.Push(VisualTreeHelper.GetChild(node, index));
        }
        results.Add("PASS: " + name + " offers no engine choice, with Classic stored (ADR-056).");
    }

    /// <summary>
    /// Captures the whole window root.
    /// </summary>
    private static Task SaveAsync(MainWindow window, string output, string name, List<string> results) => SaveElementAsync(window.Root, output, name, results);

    /// <summary>
    /// Waits 450 ms for layout, then renders the element to a bitmap.
    /// </summary>
    private static async Task SaveElementAsync(UIElement element, string output, string name, List<string> results)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(450));
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(element);
        // A render under 100 pixels on either side is treated as an empty layout.
        if (bitmap.PixelWidth < 100 || bitmap.PixelHeight < 100) throw new InvalidOperationException("Blank layout: " + name);
        var pixels = (await bitmap.GetPixelsAsync()).ToArray();
        // The buffer holds raw BGRA bytes, so Distinct counts distinct byte values. A single flat
        // colour gives at most four and fails as blank, since 16 are required.
        if (pixels.Distinct().Take(16).Count() < 16) throw new InvalidOperationException("Blank pixels: " + name);
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // Written at 96 DPI whatever the scale, so the PNG has exactly the rendered pixel
        // dimensions.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels);
        await encoder.FlushAsync();
        // Rewinds the memory stream before copying it into the file; without Seek(0) the copy
        // would start at the end and write nothing.
        stream.Seek(0);
        using var file = File.Create(Path.Combine(output, name + ".png"));
        await stream.AsStreamForRead().CopyToAsync(file);
        // The PASS line records the capture name with the rendered width and height.
        results.Add($"PASS: {name} ({bitmap.PixelWidth} x {bitmap.PixelHeight})");
    }


}
