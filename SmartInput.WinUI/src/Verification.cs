/*
 * Drives the running main window through a scripted pass and saves a PNG of each view it reaches.
 * VerifyAsync changes the session settings, switches pages, tabs, themes, window widths and the
 * interface language (English, then Persian, then English again), and checks what is on screen.
 * Most checks walk the visual tree, either with an explicit stack or through Descendants, and
 * compare the text shown with the UiText and MessageText catalogs. Each passed check adds a PASS
 * line to a shared results list, and the first failed check throws, which ends the pass.
 * CaptureGuideAsync reuses the same helpers to save numbered guide pages, and SaveFullScrollAsync
 * with Paste stitches scrolled content into one tall image. Steps rely on the settings and
 * language that earlier steps leave behind, so their order matters.
 */
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using SmartInput.App.Services;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Updates;
using SmartInput.WinUI.Services;
using SmartInput.WinUI.Text;
using SmartInput.WinUI.Views;

namespace SmartInput.WinUI;

/// <summary>Live settings, dictionary, localization and rendering verification.</summary>
internal static class Verification
{
    /// <summary>
    /// Fixed path text passed to window.Notice with UiKey.ReportSaved and then looked for by
    /// RequireNoticePath. Nothing here opens or writes a file at this path. It only gives the
    /// notice a long Latin value to lay out inside Persian text.
    /// </summary>
    private const string FixtureReportPath = "C:\\Users\\Client\\AppData\\Local\\SmartInput\\Reports\\typing-problem-20261008-1430.txt";

    /// <summary>Shortcut failures shaped like the ones registration returns, to compare with the delivered text.</summary>
    private static readonly ShortcutFailure[] FixtureShortcutFailures =
    [
        new(ShortcutHost.Labels[1], "Ctrl+Alt+Z", ShortcutFailureReason.TakenByAnotherApplication),
        new(ShortcutHost.Labels[4], "Ctrl+Alt+T", ShortcutFailureReason.TakenByAnotherApplication),
    ];

    /// <summary>
    /// Builds a new four-item list on every read, because the property is expression-bodied. The
    /// scope and status texts come from MessageText at the moment of the read, not once when the
    /// type loads.
    /// </summary>
    internal static IReadOnlyList<ApplicationFontTargetInfo> FontTargets => [
        new("notepad", "Notepad", MessageText.Get(MessageKey.FontScopeEditor), true, false, ApplicationFontTargetState.ManualSetup, MessageText.Get(MessageKey.FontStatusManualSetup)),
        new("word", "Microsoft Word", MessageText.Get(MessageKey.FontScopeNewDocuments), true, true, ApplicationFontTargetState.Applied, MessageText.Get(MessageKey.FontStatusAppliedNewDocuments)),
        new("edge", "Microsoft Edge", MessageText.Get(MessageKey.FontScopeWebFallback), true, true, ApplicationFontTargetState.CloseApplication, MessageText.Format(MessageKey.FontStatusCloseAllWindows, "Microsoft Edge")),
        new("firefox", "Mozilla Firefox", MessageText.Get(MessageKey.FontScopeWebFallback), true, false, ApplicationFontTargetState.Reverted, MessageText.Format(MessageKey.FontStatusReverted, "Mozilla Firefox")),
    ];

    /// <summary>
    /// Main verification pass. Creates the output folder, runs every check in order, and writes
    /// verification.txt only if all of them pass. Any exception goes to verification-error.txt and
    /// sets exit code 1. The finally block always runs an end-of-session check and appends its two
    /// lines to verification.txt. File.AppendAllLines creates the file if it is missing, so after a
    /// failure that file holds only the session lines. Dictionary and review checks also use the
    /// profile folder inside output.
    /// </summary>
    internal static async Task VerifyAsync(MainWindow window, string output)
    {
        Directory.CreateDirectory(output);
        var results = new List<string>();
        try
        {
            // Every wait in this file is a fixed Task.Delay and nothing signals when the UI has
            // finished. This first, longer wait gives the window time for its initial layout
            // before anything is rendered.
            await Task.Delay(1200);
            ((FrameworkElement)window.Root).RequestedTheme = ElementTheme.Light;
            // Stores the Classic engine so that RequireNoEngineChoice proves the typing tab names
            // no engine even while one is stored, as its PASS line states.
            window.Session.Save(s => s with { Correction = s.Correction with { Engine = TypingEngine.Classic } });
            // The full English pass runs twice, at 1280 and at 960 logical pixels wide. Each
            // screenshot name starts with the width so the two passes do not overwrite each other.
            foreach (var width in new[] { 1280, 960 })
            {
                // AppWindow.Resize takes physical pixels, so the logical size is multiplied by the
                // current RasterizationScale. For example, at scale 1.5, a width of 1280 and a
                // height of 820 become 1920 x 1230.
                var scale = window.Root.XamlRoot.RasterizationScale;
                window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(width * scale), (int)(820 * scale)));
                await Task.Delay(300);
                window.Navigate("settings");
                // Saves every settings tab by its name in SettingsTabs. Tab 1, which the file
                // names call typing, is also checked for engine names.
                for (var tab = 0; tab < MainWindow.SettingsTabs.Length; tab++)
                {
                    window.ShowSettings(tab);
                    await SaveAsync(window, output, $"{width}-settings-{MainWindow.SettingsTabs[tab]}", results);
                    if (tab == 1)
                        RequireNoEngineChoice(window, $"{width}-settings-typing (Automatic correction)", results);
                }

                // Switches typing and correction to Manual so tab 1 can be rendered in its direct
                // variant. The next saves move it on to the Caps Lock variant.
                window.Session.Save(s => s with
                {
                    General = s.General with { TypingMode = TypingMode.Manual },
                    Correction = s.Correction with { Mode = CorrectionMode.Manual },
                });
                // ShowSettings is called again after each Save so the tab is shown with the
                // settings just stored.
                window.ShowSettings(1);
                await SaveAsync(window, output, $"{width}-settings-typing-direct", results);
                RequireNoEngineChoice(window, $"{width}-settings-typing-direct", results);

                window.Session.Save(s => s with { General = s.General with { TypingMode = TypingMode.CapsLockSwitch, CapsLockBehavior = CapsLockBehavior.SwitchToEnglish } });
                window.ShowSettings(1);
                await SaveAsync(window, output, $"{width}-settings-typing-capslock", results);
                RequireNoEngineChoice(window, $"{width}-settings-typing-capslock", results);
                // Returns typing to Automatic, Caps Lock to Toggle and correction to Automatic, so
                // the later screenshots in this width pass show the default typing settings.
                window.Session.Save(s => s with
                {
                    General = s.General with { TypingMode = TypingMode.Automatic, CapsLockBehavior = CapsLockBehavior.Toggle },
                    Correction = s.Correction with { Mode = CorrectionMode.Automatic },
                });

                // Sets the provider to "azure" so tab 2 shows that provider's fields. The value
                // stays set until SavePersianSettingsTabsAsync sets "local".
                window.Session.Save(s => s with { Translation = s.Translation with { Provider = "azure" } });
                window.ShowSettings(2);
                await SaveAsync(window, output, $"{width}-azure", results);

                // Adds two English terms so the personal list has at least two rows. Without them,
                // the multi-selection check below could not select Items[1].
                window.Session.Dictionary.AddTerms(["verification-a", "verification-b"], EntryLanguage.English);
                window.ShowDictionary(false);
                await SaveAsync(window, output, $"{width}-dictionary", results);
                var list = window.DictionaryList;
                // Checks the count first so that a short list fails with a readable message
                // instead of an index error on the next lines.
                if (list.Items.Count < 2)
                    throw new InvalidOperationException("Personal dictionary failed to load.");
                // Selects two rows directly through SelectedItems, with no synthesized input, to
                // prove the list accepts more than one selection.
                list.SelectedItems.Add(list.Items[0]);
                list.SelectedItems.Add(list.Items[1]);
                if (list.SelectedItems.Count != 2)
                    throw new InvalidOperationException("Native multi-selection failed.");
                // Clears the selection so the built-in dictionary screenshot that follows starts
                // with nothing selected.
                list.SelectedItems.Clear();

                window.ShowDictionary(true);
                await SaveAsync(window, output, $"{width}-dictionary-builtin", results);
                if (window.DictionaryList.Items.Count < 2)
                    throw new InvalidOperationException("Built-in dictionary failed to load.");

                // Records two Persian review candidates whose words contain U+200C, the zero-width
                // non-joiner, so the review rows render joined Persian text.
                window.Session.Review.Record("verification-one", "واژه\u200Cآزمایشی", EntryLanguage.Persian);
                window.Session.Review.Record("verification-two", "آزمایش\u200Cدوم", EntryLanguage.Persian);
                window.ShowReview(true);
                await SaveAsync(window, output, $"{width}-review", results);
                // Checks that each review row shows its use count and last-seen date in the
                // English form.
                RequireReviewDates(window, UiLanguage.English, $"{width}-review", results);
                // Reads DictionaryList again after ShowReview instead of reusing the earlier
                // reference. The selection made here is left in place for the review-selected
                // screenshot.
                list = window.DictionaryList;
                list.SelectedItems.Add(list.Items[0]);
                list.SelectedItems.Add(list.Items[1]);
                if (list.SelectedItems.Count != 2)
                    throw new InvalidOperationException("Review multi-selection failed.");
                await SaveAsync(window, output, $"{width}-review-selected", results);

                // Runs the locked-file check with an English prefix, so the blocked notice is
                // expected in English. Then it runs the negative control proving the English-text
                // check can find English text at all.
                await SaveBlockedDictionaryAsync(window, output, $"{width}", results);
                await RequireEnglishCheckCanFailAsync(window, output, $"{width}-add-words-dialog", results);
                window.ShowReview(false);

                foreach (var page in new[] { "help", "about" })
                {
                    window.Navigate(page);
                    await SaveAsync(window, output, $"{width}-{page}", results);
                }

                // English help comes first. Then ShowPersianHelp shows the Persian help while the
                // interface is still English, and its prose is checked across the whole window
                // root.
                window.Navigate("help");
                RequireHelpLanguage(window, UiLanguage.English, $"{width}-help", results);
                window.ShowPersianHelp();
                await SaveAsync(window, output, $"{width}-help-persian", results);
                RequireHelpLanguage(window, UiLanguage.Persian, $"{width}-help-persian", results);
                RequirePersianHelpProse(window.Root, $"{width}-help-persian", results);

                // Opens the Caps Lock contextual help once with English content and once with
                // Persian content. The task is started but not awaited, because it only completes
                // after the dialog closes. The code waits, inspects ActiveDialog, saves it, hides
                // it, and only then awaits the task.
                foreach (var persian in new[] { false, true })
                {
                    var help = window.ShowHelpTopicAsync(HelpTopic.CapsLock, persian);
                    await Task.Delay(600);
                    var dialog = window.ActiveDialog;
                    // The primary button must use the English OpenFullHelp text in both runs. The
                    // interface is still English here, and the persian flag only selects the
                    // topic's content.
                    if (dialog == null || dialog.PrimaryButtonText != UiText.Get(UiKey.OpenFullHelp, UiLanguage.English))
                        throw new InvalidOperationException("Contextual help dialog did not open.");
                    await SaveElementAsync(dialog, output, $"{width}-help-dialog-{(persian ? "persian" : "english")}", results);
                    dialog.Hide();
                    await help;
                }
            }

            // Returns to 1280 wide after the width loop, so the update-state screenshots carry the
            // "1280" prefix.
            var finalScale = window.Root.XamlRoot.RasterizationScale;
            window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(1280 * finalScale), (int)(820 * finalScale)));
            await Task.Delay(300);
            await SaveUpdateStatesAsync(window, output, "1280", results);

            // Ui.Choice receives a save callback that always throws IOException. Setting
            // SelectedIndex to 1 must leave the index back at 0, showing that a failed save
            // restores the earlier value. The toggle below is checked the same way, from false to
            // true and back.
            ComboBox choice = Ui.Choice("Verification choice", ["First", "Second"], 0, _ => throw new IOException("Expected verification save failure."));
            choice.SelectedIndex = 1;
            if (choice.SelectedIndex != 0)
                throw new InvalidOperationException("Failed choice save was not restored.");
            ToggleSwitch toggle = Ui.Toggle("Verification toggle", false, _ => throw new IOException("Expected verification save failure."), null, false);
            toggle.IsOn = true;
            if (toggle.IsOn)
                throw new InvalidOperationException("Failed toggle save was not restored.");
            results.Add("PASS: failed settings saves restore choice and toggle values.");

            // Takes the shortcuts before recording starts, to compare them with the value after
            // the recorder is cancelled.
            var shortcuts = window.Session.Settings.Hotkeys;
            window.Navigate("settings");
            window.ShowSettings(4);
            // Starts recording for shortcut 0 without awaiting. The dialog must start with its
            // primary button disabled and a Cancel close button, then it is hidden and the task is
            // awaited.
            var recording = window.RecordShortcutAsync(0);
            await Task.Delay(300);
            if (window.ActiveDialog == null || window.ActiveDialog.IsPrimaryButtonEnabled || window.ActiveDialog.CloseButtonText != UiText.Get(UiKey.Cancel))
                throw new InvalidOperationException("Shortcut recording lacks a cancellable initial state.");
            window.ActiveDialog.Hide();
            await recording;
            if (window.Session.Settings.Hotkeys != shortcuts)
                throw new InvalidOperationException("Cancelling changed shortcuts.");
            results.Add("PASS: shortcut dialog cancellation preserves all shortcuts.");

            ((FrameworkElement)window.Root).RequestedTheme = ElementTheme.Dark;
            // Saves one dark-theme screenshot of the General tab before the Persian pass, which
            // switches back to the light theme.
            window.Navigate("settings");
            window.ShowSettings(0);
            await SaveAsync(window, output, "dark-general", results);

            // Runs the whole Persian pass. It ends with the interface switched back to English and
            // that switch checked as saved.
            await VerifyPersianInterfaceAsync(window, output, results);
            // Unlike the other checks, this one does not throw. On failure it sets exit code 1 and
            // adds a FAIL line, so verification.txt is still written.
            RequireCommonPersianAdditions(window, results);
            await File.WriteAllLinesAsync(Path.Combine(output, "verification.txt"), results.Append("PASS: dictionary multi-selection and all pages rendered without desktop input."));
        }
        catch (Exception error)
        {
            // Only the exception text is written here. The PASS lines collected before the failure
            // are not saved.
            Environment.ExitCode = 1;
            await File.WriteAllTextAsync(Path.Combine(output, "verification-error.txt"), error.ToString());
        }
        finally
        {
            // Starts a session marker and then asks the window to close, as an end-of-session
            // request would. The exit counts only if the window agreed and set ExitRequested.
            window.Session.BeginSessionMarker();
            var agreed = window.RequestCloseApp();
            var exited = agreed && window.ExitRequested;
            // Reads the marker for this process. It reads clean only when it exists, records
            // "installer" as the ender, and has Clean set.
            var marker = ReadOwnMarker(window.Session.CrashDirectory);
            var clean = marker != null && marker.EndedBy == "installer" && marker.Clean;
            File.AppendAllLines(Path.Combine(output, "verification.txt"), new[]
            {
                exited
                    ? "PASS: the Restart Manager's end-session request exited through the Exit path."
                    : $"FAIL: end-session request (agreed={agreed}) did not exit through the Exit path.",
                clean
                    ? "PASS: the session marker noted the installer's end of session before the exit and reads clean after it."
                    : $"FAIL: the session marker after the end-session request reads endedBy={marker?.EndedBy ?? "(none)"} clean={marker?.Clean.ToString() ?? "(no marker)"}.",
            });
            // Either failure sets exit code 1. If the window did not take the exit path, ExitApp
            // is called directly so the window still closes.
            if (!exited || !clean)
            {
                Environment.ExitCode = 1;
                if (!exited)
                    window.ExitApp();
            }
        }
    }

    /// <summary>
    /// Builds the marker path from the crash directory and this process id. It returns null when
    /// the file is missing, or when reading it raises an IO or access error. Only those two
    /// exception types are caught here, so other exceptions from reading or parsing reach the
    /// caller.
    /// </summary>
    private static SessionMarker? ReadOwnMarker(string crashDirectory)
    {
        try
        {
            var path = SessionMarkerStore.PathFor(crashDirectory, Environment.ProcessId);
            return File.Exists(path) ? SessionMarkerStore.Parse(File.ReadAllText(path)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void RequireCommonPersianAdditions(MainWindow window, List<string> results)
    {
        // Loads the lexicon files again, separately from the session, to get the expected count of
        // common Persian additions. That count is compared with the number the session reports as
        // loaded.
        var expected = LexiconLoader.LoadFromFiles(null, DictionaryPaths.BuiltinPersian, null, DictionaryPaths.Metadata, null, DictionaryPaths.PersianCommonAdditions).CommonPersianAdditionCount;
        var loaded = window.Session.CommonPersianAdditionsLoaded;
        var enabled = window.Session.Settings.Correction.CommonPersianAdditions;
        // Passes only when the setting is on, the files hold at least one addition, and both
        // counts match. An expected count of zero fails even if the session also loaded zero.
        if (enabled && expected > 0 && loaded == expected)
        {
            results.Add($"PASS: the dictionary loaded {loaded} common Persian additions with the default setting on (ADR-062).");
            return;
        }

        Environment.ExitCode = 1;
        results.Add($"FAIL: the dictionary loaded {loaded} common Persian additions, expected {expected} with the setting {(enabled ? "on" : "off")} (ADR-062).");
    }

    /// <summary>
    /// Persian pass. First it checks that both text catalogs are complete. Then it switches to
    /// Persian on the Language card and checks the shell and rich values. It repeats the Persian
    /// pages at both widths, saves dark-theme shots, switches back to English, and checks the
    /// English shell again.
    /// </summary>
    private static async Task VerifyPersianInterfaceAsync(MainWindow window, string output, List<string> results)
    {
        // FindProblems compares the English and Persian interface tables. Any problems are joined
        // with spaces into a single exception message.
        var interfaceProblems = TextCatalog.FindProblems(UiText.Table(UiLanguage.English), UiText.Table(UiLanguage.Persian), null);
        if (interfaceProblems.Count > 0)
            throw new InvalidOperationException("Interface catalog: " + string.Join(" ", interfaceProblems));
        results.Add($"PASS: the interface catalog has English and Persian text for all {Enum.GetValues<UiKey>().Length} keys (ADR-057).");
        var messageProblems = TextCatalog.FindProblems(MessageText.Table(UiLanguage.English), MessageText.Table(UiLanguage.Persian), null);
        if (messageProblems.Count > 0)
            throw new InvalidOperationException("Message catalog: " + string.Join(" ", messageProblems));
        results.Add($"PASS: the message catalog has English and Persian text for all {Enum.GetValues<MessageKey>().Length} keys (ADR-057).");

        ((FrameworkElement)window.Root).RequestedTheme = ElementTheme.Light;
        // Switches the language through the ComboBox on the General tab, as a user would, rather
        // than by saving settings directly. This proves the card itself saves the setting and
        // rebuilds the shell.
        await SwitchOnLanguageCardAsync(window, output, UiLanguage.Persian, results);
        RequireShell(window, UiLanguage.Persian, FlowDirection.RightToLeft, results);
        // RequireRichValues needs no window state. It only builds inlines through Ui.Rich in the
        // current (Persian) interface language.
        RequireRichValues(results);

        foreach (var width in new[] { 1280, 960 })
        {
            var scale = window.Root.XamlRoot.RasterizationScale;
            window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(width * scale), (int)(820 * scale)));
            await Task.Delay(300);
            window.Navigate("settings");
            window.ShowSettings(0);
            await SaveAsync(window, output, $"fa-{width}-settings-general", results);
            // Checks that the General tab shows no English catalog text. Then it checks that the
            // help glyphs there mirror in right-to-left layout.
            RequireNoEnglishCatalogText(window, $"fa-{width}-settings-general", results);
            RequireHelpButtonGlyph(window, true, $"fa-{width}-settings-general", results);
            await SavePersianSettingsTabsAsync(window, output, width, results);
            await SavePersianDictionaryAsync(window, output, width, results);

            window.Navigate("settings");
            window.ShowSettings(0);
            // Shows the saved-report notice with the fixture path, so RequireNoticePath can check
            // that the path renders as an isolated Latin run.
            window.Notice(UiKey.ReportSaved, InfoBarSeverity.Success, FixtureReportPath);
            await SaveAsync(window, output, $"fa-{width}-notice-path", results);
            RequireNoticePath(window, UiLanguage.Persian, $"fa-{width}-notice-path", results);
            await SaveShortcutNoticeAsync(window, output, $"fa-{width}-notice-shortcuts", results);

            window.Navigate("help");
            await SaveAsync(window, output, $"fa-{width}-help", results);
            RequireHelpLanguage(window, UiLanguage.Persian, $"fa-{width}-help", results);
            await SavePersianHelpTopicsAsync(window, output, $"fa-{width}-help", results);
            // ShowHelp(false) shows the English help inside the Persian interface. This gives
            // RequireLatinProseCheckCanFail Latin prose that the Persian prose check must catch.
            window.ShowHelp(false);
            await SaveAsync(window, output, $"fa-{width}-help-english", results);
            RequireHelpLanguage(window, UiLanguage.English, $"fa-{width}-help-english", results);
            RequireLatinProseCheckCanFail(window, $"fa-{width}-help-english", results);

            window.Navigate("about");
            await SaveAsync(window, output, $"fa-{width}-about", results);

            // Persian content is tried first here. In both runs, the dialog must use the Persian
            // OpenFullHelp text and a right-to-left flow, because the interface is Persian
            // whatever the topic's language.
            foreach (var persian in new[] { true, false })
            {
                var help = window.ShowHelpTopicAsync(HelpTopic.CapsLock, persian);
                await Task.Delay(600);
                var helpDialog = window.ActiveDialog;
                if (helpDialog == null || helpDialog.PrimaryButtonText != UiText.Get(UiKey.OpenFullHelp, UiLanguage.Persian) || helpDialog.FlowDirection != FlowDirection.RightToLeft)
                    throw new InvalidOperationException("The contextual help dialog is not in the Persian interface.");
                await SaveElementAsync(helpDialog, output, $"fa-{width}-help-dialog-{(persian ? "persian" : "english")}", results);
                // Only the Persian topic's prose is checked for stray Latin text. The English
                // topic is expected to contain Latin prose.
                if (persian)
                    RequirePersianHelpProse(helpDialog, $"fa-{width}-help-dialog-persian", results);
                helpDialog.Hide();
                await help;
            }

            await SaveUpdateDialogAsync(window, output, $"fa-{width}-update-dialog", results);
        }

        // The width loop ended at 960 and nothing has resized the window since, so these update
        // screenshots are labelled "fa-960".
        await SaveUpdateStatesAsync(window, output, "fa-960", results);

        ((FrameworkElement)window.Root).RequestedTheme = ElementTheme.Dark;
        window.Navigate("settings");
        window.ShowSettings(0);
        await SaveAsync(window, output, "fa-dark-general", results);
        window.ShowSettings(1);
        await SaveAsync(window, output, "fa-dark-typing", results);
        window.ShowSettings(4);
        await SaveAsync(window, output, "fa-dark-shortcuts", results);
        ((FrameworkElement)window.Root).RequestedTheme = ElementTheme.Light;

        // Computes its file-name prefix from the current language, so here the names begin "fa-"
        // even though the target is English.
        await SwitchOnLanguageCardAsync(window, output, UiLanguage.English, results);
        RequireShell(window, UiLanguage.English, FlowDirection.LeftToRight, results);
        var englishScale = window.Root.XamlRoot.RasterizationScale;
        window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(1280 * englishScale), (int)(820 * englishScale)));
        await Task.Delay(300);
        window.Navigate("settings");
        window.ShowSettings(0);
        await SaveAsync(window, output, "en-after-switch-general", results);
        RequireHelpButtonGlyph(window, false, "en-after-switch-general", results);
        window.Notice(UiKey.ReportSaved, InfoBarSeverity.Success, FixtureReportPath);
        await SaveAsync(window, output, "en-after-switch-notice-path", results);
        RequireNoticePath(window, UiLanguage.English, "en-after-switch-notice-path", results);
        await SaveShortcutNoticeAsync(window, output, "en-after-switch-notice-shortcuts", results);
        window.Navigate("settings");
        window.ShowSettings(1);
        await SaveAsync(window, output, "en-after-switch-typing", results);
        window.ShowDictionary(false);
        await SaveAsync(window, output, "en-after-switch-dictionary", results);
        // Passing true requires a help command in the Dictionary command bar and drops the
        // requirement for section help buttons. All help glyphs must still be unmirrored in
        // English.
        RequireHelpButtonGlyph(window, false, "en-after-switch-dictionary", results, true);
        window.ShowReview(true);
        await SaveAsync(window, output, "en-after-switch-review", results);
        RequireReviewDates(window, UiLanguage.English, "en-after-switch-review", results);
        window.ShowReview(false);
        window.Navigate("help");
        await SaveAsync(window, output, "en-after-switch-help", results);
        RequireHelpLanguage(window, UiLanguage.English, "en-after-switch-help", results);
        await SaveUpdateDialogAsync(window, output, "en-after-switch-update-dialog", results);

        // Both the stored setting and the live catalog language must read English. Otherwise,
        // later runs or the session-end check would start in Persian.
        if (window.Session.Settings.General.UiLanguage != UiLanguage.English || TextCatalog.Language != UiLanguage.English)
            throw new InvalidOperationException("The switch back to English was not saved.");
        results.Add("PASS: the interface switched English → Persian → English live on the Language card, saved in the isolated profile (ADR-057).");
    }

    /// <summary>
    /// Uses the current language to name the screenshots. Going from English to Persian, it saves
    /// "en-language-card" and checks "en-to-fa-language-card". Index 1 selects Persian and index 0
    /// selects English. After 600 ms, both the stored setting and TextCatalog.Language must match
    /// the target. LanguageChoice must also be a different ComboBox instance, which shows that the
    /// shell was built again.
    /// </summary>
    private static async Task SwitchOnLanguageCardAsync(MainWindow window, string output, UiLanguage language, List<string> results)
    {
        var from = TextCatalog.Language;
        var prefix = from == UiLanguage.Persian ? "fa" : "en";
        var scale = window.Root.XamlRoot.RasterizationScale;
        window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(1280 * scale), (int)(820 * scale)));
        window.Navigate("settings");
        window.ShowSettings(0);
        await Task.Delay(300);
        ComboBox card = window.LanguageChoice ?? throw new InvalidOperationException("Settings › General has no Language card.");
        // Checks the card against the language currently shown, before the selection changes it.
        RequireLanguageCard(card, from, prefix + "-language-card", results);
        await SaveAsync(window, output, prefix + "-language-card", results);
        card.SelectedIndex = language == UiLanguage.Persian ? 1 : 0;
        await Task.Delay(600);
        if (window.Session.Settings.General.UiLanguage != language || TextCatalog.Language != language)
            throw new InvalidOperationException($"The Language card did not switch the interface to {language}.");
        var rebuilt = window.LanguageChoice;
        if (rebuilt == null || rebuilt == card)
            throw new InvalidOperationException($"The Language card switched to {language}, but the shell was not built again.");
        RequireLanguageCard(rebuilt, language, prefix + "-to-" + (language == UiLanguage.Persian ? "fa" : "en") + "-language-card", results);
    }

    /// <summary>
    /// The header and automation name must both equal the InterfaceLanguage text in the given
    /// language, and the tooltip must be its InterfaceLanguageTip text. There must be exactly two
    /// items, English first and Persian second. Each must be named by its own content, both must
    /// share the interface's flow direction, and the Persian item must use Ui.PersianFont. The
    /// selected index must match the language.
    /// </summary>
    private static void RequireLanguageCard(ComboBox choice, UiLanguage language, string name, List<string> results)
    {
        var label = UiText.Get(UiKey.InterfaceLanguage, language);
        if (choice.Header as string != label || AutomationProperties.GetName(choice) != label)
            throw new InvalidOperationException(name + ": the language choice is not labelled and named \"" + label + "\".");
        if (ToolTipService.GetToolTip(choice) is not ToolTip { Content: string tip } || tip != UiText.Get(UiKey.InterfaceLanguageTip, language))
            throw new InvalidOperationException($"{name}: the language choice has no tooltip in {language}.");

        var direction = language == UiLanguage.Persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (choice.Items.Count != 2
            || choice.Items[0] is not ComboBoxItem { Content: "English" } english
            || choice.Items[1] is not ComboBoxItem { Content: "فارسی" } persian
            || english.FlowDirection != persian.FlowDirection
            || english.FlowDirection != direction
            || AutomationProperties.GetName(english) != "English"
            || AutomationProperties.GetName(persian) != "فارسی"
            || persian.FontFamily?.Source != Ui.PersianFont.Source)
            throw new InvalidOperationException(name + ": the language choice does not offer English and فارسی, each in its own language.");

        if (choice.SelectedIndex != (language == UiLanguage.Persian ? 1 : 0))
            throw new InvalidOperationException($"{name}: the language choice does not show {language} selected.");
        results.Add($"PASS: {name}: the Language card offers English and فارسی, labelled, named and with a tooltip in {language} (ADR-057).");
    }

    /// <summary>
    /// Builds the notice and the diagnostics report from the two fixture failures. The report must
    /// equal the English Describe output, contain no Persian letter, and start with the English
    /// count sentence, whatever the interface language. The notice message is shown in the
    /// interface language and then checked.
    /// </summary>
    private static async Task SaveShortcutNoticeAsync(MainWindow window, string output, string name, List<string> results)
    {
        var language = TextCatalog.Language;
        var (message, report) = ShortcutHost.Report(FixtureShortcutFailures, 4);
        if (message.Length == 0)
            throw new InvalidOperationException(name + ": no message for two failed shortcuts.");
        if (report != ShortcutRegistrationPolicy.Describe(FixtureShortcutFailures, 4, UiLanguage.English)
            || report.Any(TextCatalog.IsPersianLetter)
            || !report.StartsWith("2 shortcuts could not be registered: ", StringComparison.Ordinal))
            throw new InvalidOperationException(name + ": the diagnostics report is not the English one: " + report);

        window.Navigate("settings");
        window.ShowSettings(0);
        window.Notice(message, InfoBarSeverity.Warning, null, null);
        await SaveAsync(window, output, name, results);

        // The shown message must equal the one built here and contain the
        // CommandUndoLastTranslation text in the interface language. In English, it must also
        // start and end with the fixed sentences. In Persian, it must contain Persian letters and
        // the chord wrapped in U+2068 and U+2069 (first-strong isolate and pop), and none of the
        // English sentence.
        var undo = UiText.Get(UiKey.CommandUndoLastTranslation, language);
        var shown = window.NoticeBar.Message == message
            && message.Contains(undo, StringComparison.Ordinal)
            && (language != UiLanguage.Persian
                ? message.StartsWith("2 shortcuts could not be registered: ", StringComparison.Ordinal)
                    && message.EndsWith("The other shortcuts are working. Choose different keys in Settings > Shortcuts.", StringComparison.Ordinal)
                : message.Any(TextCatalog.IsPersianLetter)
                    && message.Contains("\u2068Ctrl+Alt+Z\u2069", StringComparison.Ordinal)
                    && !message.Contains("could not be registered", StringComparison.Ordinal));
        if (!shown)
            throw new InvalidOperationException(name + ": the shortcut notice says \"" + window.NoticeBar.Message + "\".");
        results.Add($"PASS: {name}: the shortcut-registration notice is the Services message in {language}, each chord isolated, and the diagnostics report stays English (ADR-057).");
    }

    /// <summary>
    /// For each typing mode, saves matching settings and checks tab 1 in Persian.
    /// ShiftLanguageSwitchEnabled is true only for ShiftSwitch, and CapsLockBehavior is
    /// SwitchToEnglish only for CapsLockSwitch. After that it checks hold keys, tabs 2 to 4, the
    /// translation provider's help dialog and the shortcut recorder, all in Persian.
    /// </summary>
    private static async Task SavePersianSettingsTabsAsync(MainWindow window, string output, int width, List<string> results)
    {
        window.Navigate("settings");
        foreach (var (name, mode, correction) in new (string, TypingMode, CorrectionMode)[]
        {
            ("settings-typing", TypingMode.Automatic, CorrectionMode.Automatic),
            ("settings-typing-direct", TypingMode.Manual, CorrectionMode.Manual),
            ("settings-typing-capslock", TypingMode.CapsLockSwitch, CorrectionMode.Automatic),
            ("settings-typing-shift", TypingMode.ShiftSwitch, CorrectionMode.Automatic),
        })
        {
            window.Session.Save(s => s with
            {
                General = s.General with
                {
                    TypingMode = mode,
                    ShiftLanguageSwitchEnabled = mode == TypingMode.ShiftSwitch,
                    CapsLockBehavior = mode == TypingMode.CapsLockSwitch ? CapsLockBehavior.SwitchToEnglish : CapsLockBehavior.Toggle,
                },
                Correction = s.Correction with { Mode = correction },
            });
            window.ShowSettings(1);
            await SaveAsync(window, output, $"fa-{width}-{name}", results);
            RequireNoEngineChoice(window, $"fa-{width}-{name}", results);
            RequireNoEnglishCatalogText(window, $"fa-{width}-{name}", results);
        }

        // Keeps both hold keys so that only they are restored after the screenshot. The same save
        // also resets typing to Automatic and the provider to "local", and those are not restored.
        var holdKey = window.Session.Settings.Correction.EnglishHoldKey;
        var persianHoldKey = window.Session.Settings.Correction.PersianHoldKey;
        window.Session.Save(s => s with
        {
            General = s.General with { TypingMode = TypingMode.Automatic, ShiftLanguageSwitchEnabled = false, CapsLockBehavior = CapsLockBehavior.Toggle },
            Correction = s.Correction with { Mode = CorrectionMode.Automatic, EnglishHoldKey = EnglishHoldKey.LeftShift, PersianHoldKey = EnglishHoldKey.RightCtrl },
            Translation = s.Translation with { Provider = "local" },
        });
        window.ShowSettings(1);
        await SaveAsync(window, output, $"fa-{width}-settings-typing-holdkey", results);
        RequireNoEnglishCatalogText(window, $"fa-{width}-settings-typing-holdkey", results);
        // Requires the LeftShift key name to appear as a right-to-left isolate, with its keycap
        // run in the chrome font.
        RequirePersianPhrase(window, UiText.Get(UiKey.KeyLeftShift), $"fa-{width}-settings-typing-holdkey", results);
        window.Session.Save(s => s with { Correction = s.Correction with { EnglishHoldKey = holdKey, PersianHoldKey = persianHoldKey } });

        foreach (var tab in new[] { 2, 3, 4 })
        {
            window.ShowSettings(tab);
            await SaveAsync(window, output, $"fa-{width}-settings-{MainWindow.SettingsTabs[tab]}", results);
            RequireNoEnglishCatalogText(window, $"fa-{width}-settings-{MainWindow.SettingsTabs[tab]}", results);
        }

        window.Session.Save(s => s with { Translation = s.Translation with { Provider = "azure" } });
        window.ShowSettings(2);
        await SaveAsync(window, output, $"fa-{width}-azure", results);
        RequireNoEnglishCatalogText(window, $"fa-{width}-azure", results);
        // The provider's help dialog must have a Close button in the current language and a
        // right-to-left flow. As with the other dialogs, its task is awaited only after Hide.
        var azureHelp = window.ShowAzureHelpAsync();
        await Task.Delay(600);
        var azureDialog = window.ActiveDialog;
        if (azureDialog == null || azureDialog.CloseButtonText != UiText.Get(UiKey.Close) || azureDialog.FlowDirection != FlowDirection.RightToLeft)
            throw new InvalidOperationException("The Azure setup dialog is not in the Persian interface.");
        await SaveElementAsync(azureDialog, output, $"fa-{width}-azure-help", results);
        azureDialog.Hide();
        await azureHelp;
        window.Session.Save(s => s with { Translation = s.Translation with { Provider = "local" } });

        window.ShowSettings(4);
        // Cancelling the Persian recorder must leave the shortcuts as they were taken just before
        // recording started.
        var originalShortcuts = window.Session.Settings.Hotkeys;
        var recording = window.RecordShortcutAsync(0);
        await Task.Delay(600);
        var recorder = window.ActiveDialog;
        if (recorder == null
            || recorder.CloseButtonText != UiText.Get(UiKey.Cancel)
            || recorder.PrimaryButtonText != UiText.Get(UiKey.SaveShortcut)
            || recorder.FlowDirection != FlowDirection.RightToLeft)
            throw new InvalidOperationException("The shortcut recorder is not in the Persian interface.");
        await SaveElementAsync(recorder, output, $"fa-{width}-shortcut-recorder", results);
        recorder.Hide();
        await recording;
        if (window.Session.Settings.Hotkeys != originalShortcuts)
            throw new InvalidOperationException("Cancelling the Persian recorder changed shortcuts.");
    }

    /// <summary>
    /// Adds English and Persian terms and three Persian review candidates. Then it checks both
    /// dictionary lists, the review queue, a selection of two rows, every confirmation and edit
    /// dialog, the locked-file state, and the command bar overflow, all in Persian.
    /// </summary>
    private static async Task SavePersianDictionaryAsync(MainWindow window, string output, int width, List<string> results)
    {
        window.Session.Dictionary.AddTerms(["verification-a", "verification-b"], EntryLanguage.English);
        window.Session.Dictionary.AddTerms(["آزمونک"], EntryLanguage.Persian);
        window.Session.Review.Record("verification-one", "واژه\u200Cآزمایشی", EntryLanguage.Persian);
        window.Session.Review.Record("verification-two", "آزمایش\u200Cدوم", EntryLanguage.Persian);
        // A third candidate, with Latin letters and punctuation as its source text, so the review
        // queue has rows whose source text is not in Persian script.
        window.Session.Review.Record(";jhf", "کتاب", EntryLanguage.Persian);

        foreach (var (page, builtin) in new[] { ("dictionary", false), ("dictionary-builtin", true) })
        {
            window.ShowDictionary(builtin);
            await SaveAsync(window, output, $"fa-{width}-{page}", results);
            // Passing the Word column text as a must-see proves the tree walk reached the list
            // header, not just the page chrome.
            RequireNoEnglishCatalogText(window, $"fa-{width}-{page}", results, UiText.Get(UiKey.Word));
            if (!builtin)
                RequireHelpButtonGlyph(window, true, $"fa-{width}-{page}", results, true);
        }

        window.ShowReview(true);
        await SaveAsync(window, output, $"fa-{width}-review", results);
        RequireNoEnglishCatalogText(window, $"fa-{width}-review", results, UiText.Get(UiKey.ColumnProposedWord));
        RequireReviewDates(window, UiLanguage.Persian, $"fa-{width}-review", results);

        var list = window.DictionaryList;
        list.SelectedItems.Add(list.Items[0]);
        list.SelectedItems.Add(list.Items[1]);
        if (list.SelectedItems.Count != 2)
            throw new InvalidOperationException("Persian review multi-selection failed.");
        await SaveAsync(window, output, $"fa-{width}-review-selected", results);
        RequireNoEnglishCatalogText(window, $"fa-{width}-review-selected", results, UiText.Get(UiKey.ColumnProposedWord));
        list.SelectedItems.Clear();

        // Each confirmation starts its dialog without awaiting. RequirePersianDialogAsync then
        // waits, checks and saves the dialog, hides it, and awaits the task. The accept-all count
        // is the number of review candidates currently recorded.
        await RequirePersianDialogAsync(window, window.ConfirmAcceptAllAsync(window.Session.Review.GetAll(null).Count), UiKey.AcceptAll, output, $"fa-{width}-accept-all-confirm", results);
        await RequirePersianDialogAsync(window, window.ConfirmAllAsync(true), UiKey.RejectAll, output, $"fa-{width}-reject-all-confirm", results);
        await RequirePersianDialogAsync(window, window.ConfirmRemovalAsync(true, 2), UiKey.Reject, output, $"fa-{width}-reject-confirm", results);

        await SaveBlockedDictionaryAsync(window, output, $"fa-{width}", results);

        window.ShowDictionary(false);
        await SaveOverflowAsync(window, output, $"fa-{width}-dictionary-overflow", results);
        await RequirePersianDialogAsync(window, window.AddWordsAsync(), UiKey.AddWords, output, $"fa-{width}-add-words-dialog", results);

        // The term is added again before looking it up, because the locked-file step rewrote
        // dictionary.json with an empty entry list. Finding no entry throws with the step's name.
        window.Session.Dictionary.AddTerms(["آزمونک"], EntryLanguage.Persian);
        var editable = window.Session.Dictionary.GetAll().FirstOrDefault(entry => entry.Term == "آزمونک")
            ?? throw new InvalidOperationException($"fa-{width}-edit-word-dialog: the personal dictionary did not keep the added Persian word.");
        await RequirePersianDialogAsync(window, window.EditWordAsync(editable), UiKey.Save, output, $"fa-{width}-edit-word-dialog", results);
        await RequirePersianDialogAsync(window, window.ConfirmRemovalAsync(false, 2), UiKey.Delete, output, $"fa-{width}-delete-confirm", results);
        await RequirePersianDialogAsync(window, window.ConfirmAllAsync(false), UiKey.DeleteAll, output, $"fa-{width}-delete-all-confirm", results);
    }

    /// <summary>
    /// Opens the Dictionary command bar's overflow. The overflow presenter can be inside an open
    /// popup or inside the bar's own tree, so both are searched. The presenter must be right to
    /// left and show no English catalog text. The finally block closes the bar even if a check
    /// throws.
    /// </summary>
    private static async Task SaveOverflowAsync(MainWindow window, string output, string name, List<string> results)
    {
        await Task.Delay(300);
        CommandBar bar = window.DictionaryCommands ?? throw new InvalidOperationException(name + ": the Dictionary page has no command bar.");
        bar.IsOpen = true;
        try
        {
            await Task.Delay(450);
            var presenter = VisualTreeHelper.GetOpenPopupsForXamlRoot(window.Root.XamlRoot)
                .Where(popup => popup.Child != null)
                .SelectMany(popup => Descendants(popup.Child))
                .Concat(Descendants(bar))
                .OfType<CommandBarOverflowPresenter>()
                .FirstOrDefault() ?? throw new InvalidOperationException(name + ": the overflow menu did not open.");
            if (presenter.FlowDirection != FlowDirection.RightToLeft)
                throw new InvalidOperationException($"{name}: the overflow menu is {presenter.FlowDirection}, not right to left.");
            await SaveElementAsync(presenter, output, name, results);
            RequireNoEnglishCatalogText(presenter, name, results, UiText.Get(UiKey.SelectPage));
            results.Add("PASS: " + name + " is right to left.");
        }
        finally
        {
            bar.IsOpen = false;
        }
    }

    /// <summary>
    /// Lazy depth-first walk in document order using an explicit stack. Children are pushed
    /// last-first, so they come out first-to-last: for a root A with children B then C, it yields
    /// A, then B with all of B's descendants, then C. A Popup's Child is also pushed because the
    /// code does not rely on the visual children to reach it. It is pushed before the visual
    /// children, so it is visited after them. Each enumeration walks the tree again.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            yield return node;
            if (node is Popup { Child: { } child })
                pending.Push(child);
            for (var index = VisualTreeHelper.GetChildrenCount(node) - 1; index >= 0; index--)
                pending.Push(VisualTreeHelper.GetChild(node, index));
        }
    }

    /// <summary>
    /// The prefix decides the expected language, with "fa-" meaning Persian. The dictionary file is
    /// rewritten as an empty schema-1 list. Then both files are opened with FileShare.None, so no
    /// other open can read them while the using block lasts. review.json must already exist,
    /// because FileMode.Open does not create it.
    /// </summary>
    private static async Task SaveBlockedDictionaryAsync(MainWindow window, string output, string prefix, List<string> results)
    {
        var persian = prefix.StartsWith("fa-", StringComparison.Ordinal);
        var dictionaryPath = Path.Combine(output, "profile", "dictionary.json");
        File.WriteAllText(dictionaryPath, "{\"schemaVersion\":1,\"entries\":[]}");
        var reviewPath = Path.Combine(output, "profile", "review.json");
        using (new FileStream(dictionaryPath, FileMode.Open, FileAccess.Read, FileShare.None))
        using (new FileStream(reviewPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // Fixture self-check: while both files are held, UnreadableFileBackup.Keep must fail
            // to copy either one and return null. Otherwise the blocked state below would not be
            // exercised.
            if (UnreadableFileBackup.Keep(dictionaryPath, "IOException") != null || UnreadableFileBackup.Keep(reviewPath, "IOException") != null)
                throw new InvalidOperationException("Fixture failed: the locked file could be copied.");

            window.ShowDictionary(false);
            await SaveAsync(window, output, prefix + "-dictionary-blocked", results);
            if (persian)
                RequireNoEnglishCatalogText(window, prefix + "-dictionary-blocked", results, UiText.Get(UiKey.Word));
            window.ShowReview(true);
            await SaveAsync(window, output, prefix + "-review-blocked", results);
            if (persian)
                RequireNoEnglishCatalogText(window, prefix + "-review-blocked", results, UiText.Get(UiKey.ColumnProposedWord));

            // Both stores must report a reason for blocking writes after the pages were shown
            // while the files were locked.
            if (window.Session.Dictionary.WriteBlockedReason == null || window.Session.Review.WriteBlockedReason == null)
                throw new InvalidOperationException("Blocked state was not reported.");
            var reason = window.Session.Dictionary.WriteBlockedReason ?? string.Empty;
            // Takes the English message template up to its first "(", removes "{0}" and trims it.
            // For a template shaped like "X {0} Y (Z)", this gives "X  Y" with the double space
            // kept.
            var englishLead = MessageText.Get(MessageKey.UnreadableFileBlocked, UiLanguage.English).Split('(')[0].Replace("{0}", "", StringComparison.Ordinal).Trim();
            // In Persian, the reason must contain a Persian letter and must not contain the
            // English lead. In English, it must contain the lead and no Persian letter. Any other
            // combination throws.
            if (persian != reason.Any(TextCatalog.IsPersianLetter) || persian == reason.Contains(englishLead, StringComparison.Ordinal))
                throw new InvalidOperationException(prefix + ": the blocked notice is not in the interface language: " + reason);
            results.Add("PASS: " + prefix + "-dictionary-blocked: the unreadable-file notice from Services is in the interface language (ADR-057).");
        }

        // Runs after the using block has closed both streams. Retrying must now succeed for both
        // stores.
        if (!window.Session.Dictionary.TryRetryPreservation() || !window.Session.Review.TryRetryPreservation())
            throw new InvalidOperationException("Retry did not lift the block once the copy was possible.");
    }

    /// <summary>
    /// Expects the dialog opened by the caller's pending task. Its primary text must be
    /// UiText.Get(primary) in the current language, its close text Cancel, and its flow right to
    /// left. The English-text check must also reach its title and both button texts. The title is
    /// cast to string, so the dialog's Title must be a string.
    /// </summary>
    private static async Task RequirePersianDialogAsync(MainWindow window, Task pending, UiKey primary, string output, string name, List<string> results)
    {
        await Task.Delay(600);
        var dialog = window.ActiveDialog;
        if (dialog == null
            || dialog.PrimaryButtonText != UiText.Get(primary)
            || dialog.CloseButtonText != UiText.Get(UiKey.Cancel)
            || dialog.FlowDirection != FlowDirection.RightToLeft)
            throw new InvalidOperationException(name + ": the dialog is not in the Persian interface.");
        await SaveElementAsync(dialog, output, name, results);
        RequireNoEnglishCatalogText(dialog, name, results, (string)dialog.Title, dialog.PrimaryButtonText, dialog.CloseButtonText);
        dialog.Hide();
        await pending;
    }

    /// <summary>
    /// Negative control run in the English interface. The English-text check must find catalog text
    /// in the Add words dialog, or a later pass would mean nothing. The dialog is hidden and its
    /// task awaited before the result is judged, so a failure does not leave it open.
    /// </summary>
    private static async Task RequireEnglishCheckCanFailAsync(MainWindow window, string output, string name, List<string> results)
    {
        window.ShowDictionary(false);
        var pending = window.AddWordsAsync();
        await Task.Delay(600);
        var dialog = window.ActiveDialog ?? throw new InvalidOperationException("The English Add words dialog did not open.");
        await SaveElementAsync(dialog, output, name, results);
        var found = FirstEnglishCatalogText(dialog, out var read, new HashSet<string>(StringComparer.Ordinal));
        dialog.Hide();
        await pending;
        if (found == null)
            throw new InvalidOperationException($"The English-text check found no English catalog text in the English Add words dialog ({read} texts read): it cannot fail.");
        results.Add("PASS: the English-text check finds \"" + found + "\" in the English Add words dialog (negative control, ADR-019).");
    }

    /// <summary>
    /// UiText.Date must return an already isolated date, and Ui.Rich must keep it as one run with
    /// exactly that text. If the run's text differs, the date was wrapped again.
    /// </summary>
    private static void RequireRichValues(List<string> results)
    {
        var date = UiText.Date(new DateTimeOffset(2026, 10, 8, 11, 0, 0, TimeSpan.Zero));
        var runs = Ui.Rich(UiKey.ReviewUses, false, 3, date).Inlines.OfType<Run>().ToList();
        if (!TextCatalog.IsIsolated(date) || !runs.Any(run => run.Text == date))
            throw new InvalidOperationException("Ui.Rich wrapped the isolated date again: \"" + string.Concat(runs.Select(run => run.Text)) + "\".");

        // The count is formatted with UiText.Count. The run that holds it must be exactly U+2068 +
        // count + U+2069, and it must not use the chrome font.
        var count = UiText.Count(45123L);
        var countRun = Ui.Rich(UiKey.WordCount, false, count).Inlines.OfType<Run>().FirstOrDefault(run => run.Text.Contains(count, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Ui.Rich lost the grouped count.");
        if (countRun.Text != $"\u2068{count}\u2069" || countRun.FontFamily?.Source == Ui.ChromeFont.Source)
            throw new InvalidOperationException("Ui.Rich showed the grouped count \"" + count + "\" as a Latin value.");
        results.Add("PASS: Ui.Rich keeps an isolated Jalali date as it is and a grouped count in the interface font (ADR-057).");
    }

    /// <summary>
    /// Matches each row to its review candidate by Id. A row without an Id, or with an Id no
    /// candidate has, throws. In English, the status must equal the N0-formatted use count, "
    /// use(s) · " and LastSeenDisplay: 1200 uses gives "1,200 use(s) · …" in a culture that groups
    /// with commas. In Persian, it must contain the local-time date from InterfaceFormat, wrapped
    /// in U+2067 and U+2069 (right-to-left isolate and pop), and not the English display.
    /// </summary>
    private static void RequireReviewDates(MainWindow window, UiLanguage language, string name, List<string> results)
    {
        var rows = window.DictionaryList.Items.OfType<DictionaryRow>().ToList();
        var candidates = window.Session.Review.GetAll(null).ToDictionary(candidate => candidate.Id);
        if (rows.Count == 0)
            throw new InvalidOperationException(name + ": the word review queue shows no row.");
        foreach (var row in rows)
        {
            var candidate = candidates[row.Id!.Value];
            var lastSeen = candidate.LastSeenUtc.ToLocalTime().DateTime;
            var shown = language == UiLanguage.English
                ? row.Status == $"{candidate.UseCount:N0} use(s) · {candidate.LastSeenDisplay}"
                : row.Status.Contains($"\u2067{InterfaceFormat.Date(lastSeen, UiLanguage.Persian)}\u2069", StringComparison.Ordinal)
                    && !row.Status.Contains(candidate.LastSeenDisplay, StringComparison.Ordinal);
            if (!shown)
                throw new InvalidOperationException($"{name}: the row for \"{row.Word}\" says \"{row.Status}\".");
        }

        results.Add($"PASS: {name}: every word review row shows its date {(language == UiLanguage.Persian ? "in the Jalali calendar" : "as before")}.");
    }

    /// <summary>
    /// Same check started from the window root.
    /// </summary>
    private static void RequireNoEnglishCatalogText(MainWindow window, string name, List<string> results, params string[] mustSee)
        => RequireNoEnglishCatalogText((DependencyObject)window.Root, name, results, mustSee);

    /// <summary>
    /// Fails in three ways: English catalog text was found, no text was read at all, or one of the
    /// must-see texts was never reached. The last two keep the check from passing when the walk
    /// missed the content.
    /// </summary>
    private static void RequireNoEnglishCatalogText(DependencyObject root, string name, List<string> results, params string[] mustSee)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = FirstEnglishCatalogText(root, out var read, seen);
        if (found != null)
            throw new InvalidOperationException(name + " shows English catalog text in the Persian interface: \"" + found + "\"");
        if (read == 0)
            throw new InvalidOperationException(name + ": the English-text check read no text, so it checked nothing.");
        var missed = mustSee.FirstOrDefault(text => !seen.Contains(text));
        if (missed != null)
            throw new InvalidOperationException(name + ": the English-text check never reached \"" + missed + "\".");
        results.Add($"PASS: {name} shows no English text from the catalog ({read} texts read) (ADR-057).");
    }

    /// <summary>
    /// Builds the set of English texts that would be wrong in Persian. It takes interface texts
    /// that differ from their Persian counterparts, and message texts that contain a space and
    /// differ from theirs. Texts identical in both languages, and single-word messages, are left
    /// out. It returns the first shown text that exactly matches an entry. Text that only contains
    /// such an entry inside a longer string is not caught.
    /// </summary>
    private static string? FirstEnglishCatalogText(DependencyObject root, out int read, ISet<string> seen)
    {
        var english = UiText.Table(UiLanguage.English)
            .Where(entry => entry.Value != UiText.Get(entry.Key, UiLanguage.Persian))
            .Select(entry => entry.Value)
            .Concat(MessageText.Table(UiLanguage.English)
                .Where(entry => entry.Value.Contains(' ') && entry.Value != MessageText.Get(entry.Key, UiLanguage.Persian))
                .Select(entry => entry.Value))
            .ToHashSet(StringComparer.Ordinal);
        // read counts every non-empty text looked at, and seen collects them for the caller's
        // must-see check. Both grow until the first match or the end of the walk.
        read = 0;
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var element = stack.Pop();
            // A collapsed element is skipped together with its whole subtree, because its children
            // are never pushed.
            if (element is UIElement { Visibility: Visibility.Collapsed })
                continue;
            var texts = new List<string?>();
            // Reads TextBlock text, the string header and placeholder of a ComboBox, and the
            // string header and on and off contents of a ToggleSwitch. Non-string headers read as
            // null and are skipped below.
            if (element is TextBlock block)
                texts.Add(block.Text);
            if (element is ComboBox combo)
                texts.AddRange(new[] { combo.Header as string, combo.PlaceholderText });
            if (element is ToggleSwitch toggle)
                texts.AddRange(new[] { toggle.Header as string, toggle.OnContent as string, toggle.OffContent as string });
            foreach (var text in texts)
            {
                if (string.IsNullOrEmpty(text))
                    continue;
                read++;
                seen.Add(text);
                if (english.Contains(text))
                    return text;
            }

            // Does not descend into a ComboBox, so its item templates are not read. Only its
            // header and placeholder count.
            if (element is not ComboBox)
            {
                for (var index = VisualTreeHelper.GetChildrenCount(element) - 1; index >= 0; index--)
                    stack.Push(VisualTreeHelper.GetChild(element, index));
            }
        }

        return null;
    }

    /// <summary>
    /// Brings each help section to the top of the view without animation, saves it under a
    /// kebab-case topic name, and checks that section alone for stray Latin prose and English
    /// catalog text. A topic with no section throws.
    /// </summary>
    private static async Task SavePersianHelpTopicsAsync(MainWindow window, string output, string prefix, List<string> results)
    {
        foreach (var topic in Enum.GetValues<HelpTopic>())
        {
            if (!window.HelpSections.TryGetValue(topic, out var section))
                throw new InvalidOperationException($"{prefix}: the Help page has no {topic} section.");
            section.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false });
            var name = prefix + "-" + Kebab(topic.ToString());
            await SaveAsync(window, output, name, results);
            RequirePersianHelpProse(section, name, results);
            RequireNoEnglishCatalogText(section, name, results);
        }

        // The glossary must contain a run equal to the English NavSettings name passed through
        // Ui.LatinValueText, set in the chrome font.
        var glossary = window.HelpSections[HelpTopic.Glossary];
        var settings = Ui.LatinValueText(UiText.Get(UiKey.NavSettings, UiLanguage.English));
        if (!Descendants(glossary).OfType<TextBlock>().Any(block => block.Inlines.OfType<Run>().Any(run => run.Text == settings && run.FontFamily?.Source == Ui.ChromeFont.Source)))
            throw new InvalidOperationException(prefix + "-glossary: the English names are not isolated Latin values in the chrome font.");
        results.Add("PASS: " + prefix + "-glossary shows each English name as an isolated Latin value in the chrome font.");
    }

    private static void RequireHelpLanguage(MainWindow window, UiLanguage language, string name, List<string> results)
    {
        if (window.HelpLanguageShown != language)
            throw new InvalidOperationException($"{name}: the Help page is in {window.HelpLanguageShown}, not {language}.");
        results.Add($"PASS: {name}: the Help page is in {language}.");
    }

    private static void RequirePersianHelpProse(DependencyObject root, string name, List<string> results)
    {
        // Fails if Latin text appears outside isolates, and also if no prose paragraph was read,
        // since then nothing was checked.
        var found = FirstLatinHelpProse(root, out var read);
        if (found != null)
            throw new InvalidOperationException(name + ": Persian help prose shows Latin text outside an isolated run: \"" + found + "\"");
        if (read == 0)
            throw new InvalidOperationException(name + ": the Persian help prose check read no prose, so it checked nothing.");
        results.Add($"PASS: {name}: the Persian help prose has no Latin text outside its isolated runs ({read} paragraphs read) (ADR-057).");
    }

    /// <summary>
    /// Negative control: the prose check must find Latin text in the English Getting started
    /// section, or it could never fail on the Persian help.
    /// </summary>
    private static void RequireLatinProseCheckCanFail(MainWindow window, string name, List<string> results)
    {
        if (FirstLatinHelpProse(window.HelpSections[HelpTopic.GettingStarted], out _) == null)
            throw new InvalidOperationException(name + ": the Persian help prose check found no Latin text in the English Help, so it cannot fail.");
        results.Add("PASS: " + name + ": the Persian help prose check finds the English Help's Latin prose (negative control).");
    }

    /// <summary>
    /// Looks only at visible TextBlocks tagged "help-prose". It joins the runs, removes isolated
    /// spans and returns the paragraph if an ASCII letter remains. It also returns any run that
    /// starts with U+2066 (left-to-right isolate) but is not in the chrome font, with a note. read
    /// counts the paragraphs looked at.
    /// </summary>
    private static string? FirstLatinHelpProse(DependencyObject root, out int read)
    {
        read = 0;
        foreach (var node in Descendants(root))
        {
            if (node is not TextBlock { Tag: "help-prose", Visibility: Visibility.Visible } block)
                continue;
            read++;
            var runs = block.Inlines.OfType<Run>().ToList();
            var text = string.Concat(runs.Select(run => run.Text));
            if (OutsideIsolates(text).Any(char.IsAsciiLetter))
                return text;
            var latin = runs.FirstOrDefault(run => run.Text.StartsWith('\u2066') && run.FontFamily?.Source != Ui.ChromeFont.Source);
            if (latin != null)
                return latin.Text + " (not in the chrome font)";
        }

        return null;
    }

    private static string OutsideIsolates(string text)
    {
        var outside = new StringBuilder();
        var depth = 0;
        foreach (var character in text)
        {
            if (character is '\u2066' or '\u2067' or '\u2068')
                depth++;
            else if (character == '\u2069' && depth > 0)
                depth--;
            else if (depth == 0)
                outside.Append(character);
        }

        return outside.ToString();
    }

    /// <summary>
    /// Inserts a hyphen before every capital letter except the first, and lowercases all
    /// characters. "CapsLock" becomes "caps-lock", and "ABC" becomes "a-b-c".
    /// </summary>
    private static string Kebab(string name)
        => string.Concat(name.Select((character, index) => char.IsUpper(character) && index > 0
            ? "-" + char.ToLowerInvariant(character)
            : char.ToLowerInvariant(character).ToString()));

    private static void RequirePersianPhrase(MainWindow window, string phrase, string name, List<string> results)
    {
        // The phrase must appear wrapped in U+2067 and U+2069 within a visible TextBlock's joined
        // runs. At the first match, one of that block's runs must contain "Shift" and be in the
        // chrome font. The search returns after the first match, and throws if there is no match.
        var isolated = $"\u2067{phrase}\u2069";
        var stack = new Stack<DependencyObject>();
        stack.Push(window.Root);
        while (stack.Count > 0)
        {
            var element = stack.Pop();
            if (element is UIElement { Visibility: Visibility.Collapsed })
                continue;
            if (element is TextBlock block)
            {
                var runs = block.Inlines.OfType<Run>().ToList();
                if (string.Concat(runs.Select(run => run.Text)).Contains(isolated, StringComparison.Ordinal))
                {
                    if (!runs.Any(run => run.Text.Contains("Shift", StringComparison.Ordinal) && run.FontFamily?.Source == Ui.ChromeFont.Source))
                        throw new InvalidOperationException(name + ": the keycap in \"" + phrase + "\" is not in the chrome font.");
                    results.Add($"PASS: {name} shows \"{phrase}\" as a right-to-left isolate with its keycap in the chrome font.");
                    return;
                }
            }

            for (var index = VisualTreeHelper.GetChildrenCount(element) - 1; index >= 0; index--)
                stack.Push(VisualTreeHelper.GetChild(element, index));
        }

        throw new InvalidOperationException(name + ": no text shows \"" + phrase + "\" as a right-to-left isolate.");
    }

    /// <summary>
    /// In Persian, the bar must have no plain message, and its content must be a TextBlock with a
    /// run equal to Ui.LatinValueText of the path in the chrome font. In English, the bar must have
    /// no content, and its message must equal the ReportSaved sentence formatted with the path.
    /// </summary>
    private static void RequireNoticePath(MainWindow window, UiLanguage language, string name, List<string> results)
    {
        var bar = window.NoticeBar;
        if (language == UiLanguage.Persian)
        {
            var path = Ui.LatinValueText(FixtureReportPath);
            if (!string.IsNullOrEmpty(bar.Message)
                || bar.Content is not TextBlock text
                || !text.Inlines.OfType<Run>().Any(run => run.Text == path && run.FontFamily?.Source == Ui.ChromeFont.Source))
                throw new InvalidOperationException(name + ": the Persian notice does not show the path as a left-to-right run, alone.");
        }
        else if (bar.Content != null || bar.Message != UiText.Format(UiKey.ReportSaved, FixtureReportPath))
        {
            throw new InvalidOperationException(name + ": the English notice is not the plain sentence.");
        }

        results.Add($"PASS: {name}: the notice shows the path as {(language == UiLanguage.Persian ? "an isolated Latin run" : "plain text")}.");
    }

    /// <summary>
    /// The root's flow direction must match the interface. The power button's automation name must
    /// be Pause while typing is enabled and Resume while it is off, in the given language.
    /// </summary>
    private static void RequireShell(MainWindow window, UiLanguage language, FlowDirection direction, List<string> results)
    {
        if (window.Root.FlowDirection != direction)
            throw new InvalidOperationException($"{language} interface: the window is {window.Root.FlowDirection}.");
        var expected = UiText.Get(window.Session.Settings.General.Enabled ? UiKey.PauseTypingAssistant : UiKey.ResumeTypingAssistant, language);
        var actual = AutomationProperties.GetName(window.PowerButton);
        if (actual != expected)
            throw new InvalidOperationException($"{language} interface: the Pause button is named \"{actual}\", not \"{expected}\".");
        results.Add($"PASS: {language} interface: the window is {direction} and the Pause button is named \"{expected}\".");
    }

    private static void RequireHelpButtonGlyph(MainWindow window, bool mirrored, string name, List<string> results, bool dictionary = false)
    {
        // namePrefix is the HelpButtonName template up to "{0}". For a template shaped like "Help:
        // {0}", it is "Help: ". Section help buttons are found by automation names that start with
        // it.
        var helpGlyph = char.ConvertFromUtf32(0xE11B);
        var namePrefix = UiText.Get(UiKey.HelpButtonName).Split("{0}")[0];
        var sectionGlyphs = Descendants(window.Root).OfType<Button>()
            .Where(button => (AutomationProperties.GetName(button) ?? string.Empty).StartsWith(namePrefix, StringComparison.Ordinal))
            .Select(button => button.Content)
            .OfType<FontIcon>()
            .Where(icon => icon.Glyph == helpGlyph)
            .ToList();
        // Section help buttons are required except on the Dictionary page. There, a help command
        // in the command bar is required instead.
        if (!dictionary && sectionGlyphs.Count == 0)
            throw new InvalidOperationException(name + ": the page shows no help button.");

        // The Help navigation item is found by its "help" tag and must use the same help glyph.
        var navigationGlyph = Descendants(window.Root).OfType<NavigationViewItem>()
            .FirstOrDefault(item => Equals(item.Tag, "help"))?.Icon as FontIcon;
        if (navigationGlyph == null || navigationGlyph.Glyph != helpGlyph)
            throw new InvalidOperationException(name + ": the Help navigation item shows no help glyph that can mirror.");

        var commandGlyphs = Descendants(window.Root).OfType<CommandBar>()
            .SelectMany(bar => bar.PrimaryCommands.Concat(bar.SecondaryCommands))
            .OfType<AppBarButton>()
            .Select(button => button.Icon)
            .OfType<FontIcon>()
            .Where(icon => icon.Glyph == helpGlyph)
            .ToList();
        if (dictionary && commandGlyphs.Count == 0)
            throw new InvalidOperationException(name + ": the Dictionary command bar shows no Help command with a help glyph that can mirror.");

        // Combines the section, navigation, command and any other FontIcon with this glyph,
        // without duplicates. Every one of them must have MirroredWhenRightToLeft equal to the
        // expected value.
        var glyphs = sectionGlyphs
            .Append(navigationGlyph)
            .Concat(commandGlyphs)
            .Concat(Descendants(window.Root).OfType<FontIcon>().Where(icon => icon.Glyph == helpGlyph))
            .Distinct()
            .ToList();
        if (glyphs.Any(icon => icon.MirroredWhenRightToLeft != mirrored))
            throw new InvalidOperationException(name + ": a help glyph's question mark is " + (mirrored ? "not mirrored" : "mirrored") + ".");
        results.Add($"PASS: {name}: {glyphs.Count} help glyph(s) (section buttons, the Help navigation item{(dictionary ? ", the Dictionary Help command" : string.Empty)}) show the question mark {(mirrored ? "mirrored (؟)" : "unmirrored (?)")}.");
    }

    /// <summary>
    /// Opens the update-available dialog with a fixed version text and link, and with true as the
    /// third argument. It must show Close and DownloadAndInstall in the current language. Then it
    /// is saved, hidden, and its task awaited.
    /// </summary>
    private static async Task SaveUpdateDialogAsync(MainWindow window, string output, string name, List<string> results)
    {
        var update = window.ShowUpdateAvailableAsync(MessageText.Format(MessageKey.UpdateAvailable, "9.9.9-beta.12"), new Uri("https://www.product.example/"), true);
        await Task.Delay(600);
        var dialog = window.ActiveDialog;
        if (dialog == null || dialog.CloseButtonText != UiText.Get(UiKey.Close) || dialog.PrimaryButtonText != UiText.Get(UiKey.DownloadAndInstall))
            throw new InvalidOperationException(name + ": the update dialog did not open with Download and install.");
        await SaveElementAsync(dialog, output, name, results);
        dialog.Hide();
        await update;
    }

    /// <summary>
    /// In the store edition, there must be no update panel and no active command owned by the text
    /// service, and the method returns early. Otherwise it checks that the coordinator refuses to
    /// act, renders six update states, then the start-up outcomes.
    /// </summary>
    private static async Task SaveUpdateStatesAsync(MainWindow window, string output, string prefix, List<string> results)
    {
        if (Edition.IsStore)
        {
            if (window.UpdatePanelElement != null)
                throw new InvalidOperationException(prefix + ": the Store edition shows the in-app update panel.");
            if (ShortcutHost.ActiveCommands.Any(ShortcutCommandPolicy.IsOwnedByTextService))
                throw new InvalidOperationException(prefix + ": the Store edition lists a text-service command.");
            results.Add("PASS: " + prefix + ": Microsoft Store edition: no in-app update panel and no text-service commands (ADR-086).");
            return;
        }

        UpdateInstallCoordinator install = window.Session.UpdateInstall;
        // The target has version 9.9.9, two links, a 64-character string and a size of 71,234,567
        // bytes. The size drives the progress value in the downloading state.
        var target = new UpdateTarget("9.9.9", new Uri("https://updates.example/releases/9.9.9"), new Uri("https://updates.example/downloads/app-9.9.9-win-x64-setup.exe"), new string('a', 64), 71234567L);
        install.ShowForVerification(new UpdateRunStatus(UpdateRunState.Available, target, 0, UpdateRunFailure.None, null, null));
        await install.DownloadAsync();
        await install.InstallAsync();
        // After DownloadAsync and InstallAsync, the coordinator must still be disabled and still
        // in the Available state.
        if (install.Enabled || install.Status.State != UpdateRunState.Available)
            throw new InvalidOperationException(prefix + "-update: the update coordinator acted in a verification session.");
        results.Add("PASS: " + prefix + "-update: the update coordinator refuses to download or install in verification (ADR-082).");

        // The log path is placed inside the profile's Updates folder. The installing,
        // permission-refused and failed states carry it, and SaveUpdateOutcomesAsync creates the
        // file.
        var log = Path.Combine(output, "profile", "Updates", "setup-9.9.9.log");
        foreach (var (name, status) in new (string, UpdateRunStatus)[]
        {
            ("available", new UpdateRunStatus(UpdateRunState.Available, target, 0, UpdateRunFailure.None, null, null)),
            ("downloading", new UpdateRunStatus(UpdateRunState.Downloading, target, target.Size * 42 / 100, UpdateRunFailure.None, null, null)),
            ("ready", new UpdateRunStatus(UpdateRunState.Ready, target, target.Size, UpdateRunFailure.None, null, null)),
            ("installing", new UpdateRunStatus(UpdateRunState.Installing, target, 0, UpdateRunFailure.None, null, log)),
            ("permission-refused", new UpdateRunStatus(UpdateRunState.PermissionRefused, target, 0, UpdateRunFailure.None, 1223, log)),
            ("failed", new UpdateRunStatus(UpdateRunState.Failed, target, 0, UpdateRunFailure.SetupFailed, 1603, log)),
        })
        {
            install.ShowForVerification(status);
            window.Navigate("settings");
            window.ShowSettings(0);
            await Task.Delay(300);
            StackPanel panel = window.UpdatePanelElement
                ?? throw new InvalidOperationException(prefix + "-update-" + name + ": Settings › General has no Updates panel.");
            if (panel.Visibility != Visibility.Visible || panel.Children.Count == 0)
                throw new InvalidOperationException(prefix + "-update-" + name + ": the Updates panel is empty.");
            if (name == "downloading")
            {
                // The downloading panel must hold exactly one ProgressBar. It must be determinate,
                // near 42, and named with UpdateDownloadProgressName. SingleOrDefault throws if
                // there is more than one.
                var progress = panel.Children.OfType<ProgressBar>().SingleOrDefault();
                if (progress == null
                    || progress.IsIndeterminate
                    || Math.Abs(progress.Value - 42) > 0.5
                    || AutomationProperties.GetName(progress) != UiText.Get(UiKey.UpdateDownloadProgressName))
                    throw new InvalidOperationException(prefix + "-update-downloading: no named determinate progress bar at 42 %.");
                results.Add("PASS: " + prefix + "-update-downloading: the progress bar is named and at 42 %.");
            }

            panel.StartBringIntoView();
            await SaveAsync(window, output, prefix + "-update-" + name, results);
        }

        // Resets the coordinator to Idle so the outcome notices are not shown next to a state
        // panel.
        install.ShowForVerification(UpdateRunStatus.Idle);
        await SaveUpdateOutcomesAsync(window, output, prefix, log, results);
    }

    private static async Task SaveUpdateOutcomesAsync(MainWindow window, string output, string prefix, string log, List<string> results)
    {
        // Creates the log directory and file so the Open setup log action has a file to open. The
        // pending marker points to a setup file in the same folder and to this log.
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(log, "verification");
        var marker = new PendingUpdateMarker("9.9.9", App.Version, DateTimeOffset.UtcNow, Path.Combine(Path.GetDirectoryName(log)!, UpdateFileNames.SetupFileName("9.9.9")), log, true);
        foreach (var (name, outcome, text, logButton) in new (string, UpdateOutcome, UiKey, bool)[]
        {
            ("updated", new UpdateOutcome(UpdateOutcomeKind.Updated, marker, null), UiKey.UpdatedToText, false),
            ("did-not-finish", new UpdateOutcome(UpdateOutcomeKind.Failed, marker, new SetupResultFile(1603, "0x80070643", "9.9.9", false)), UiKey.UpdateDidNotFinishText, true),
        })
        {
            window.Navigate("settings");
            window.ShowSettings(0);
            await Task.Delay(200);
            // ShowUpdateOutcome returns the sentence it shows, which must equal the outcome's
            // UiText template formatted with "9.9.9".
            if (window.ShowUpdateOutcome(outcome) != UiText.Format(text, "9.9.9"))
                throw new InvalidOperationException(prefix + "-update-outcome-" + name + ": the outcome did not give its sentence.");
            await Task.Delay(300);
            var bar = window.NoticeBar;
            var action = bar.ActionButton as Button;
            // The notice must be open. For the failed outcome, it needs an action button named
            // OpenSetupLog. For the updated outcome, it must have no action button.
            if (!bar.IsOpen || (logButton
                    ? action == null || AutomationProperties.GetName(action) != UiText.Get(UiKey.OpenSetupLog)
                    : action != null))
                throw new InvalidOperationException(prefix + "-update-outcome-" + name + ": the notice is not open with its action.");
            results.Add($"PASS: {prefix}-update-outcome-{name}: the start notice after an update is shown{(logButton ? " with Open the setup log" : string.Empty)} (ADR-082).");
            await SaveAsync(window, output, prefix + "-update-outcome-" + name, results);
        }
    }

    /// <summary>
    /// Walks the whole tree, including collapsed elements, because there is no visibility check
    /// here. It fails if an automation name, a TextBlock's text or a ComboBox item's ToString
    /// contains "engine" or "Classic" in any case, or the Persian word in NamesEngine. These are
    /// substring matches, so any longer text that contains them also fails.
    /// </summary>
    private static void RequireNoEngineChoice(MainWindow window, string name, List<string> results)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(window.Root);
        while (stack.Count > 0)
        {
            var element = stack.Pop();
            var candidates = new List<string?> { AutomationProperties.GetName(element) };
            if (element is TextBlock text)
                candidates.Add(text.Text);
            if (element is ComboBox combo)
                candidates.AddRange(combo.Items.Select(item => item?.ToString()));
            var found = candidates.FirstOrDefault(NamesEngine);
            if (found != null)
                throw new InvalidOperationException(name + " names an engine (ADR-056): \"" + found + "\"");

            for (var index = VisualTreeHelper.GetChildrenCount(element) - 1; index >= 0; index--)
                stack.Push(VisualTreeHelper.GetChild(element, index));
        }

        results.Add("PASS: " + name + " offers no engine choice, with Classic stored (ADR-056).");

        static bool NamesEngine(string? text)
            => !string.IsNullOrEmpty(text)
                && (text.Contains("engine", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("Classic", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("موتور", StringComparison.Ordinal));
    }

    /// <summary>
    /// Screenshot of the whole window root.
    /// </summary>
    private static Task SaveAsync(MainWindow window, string output, string name, List<string> results)
        => SaveElementAsync(window.Root, output, name, results);

    /// <summary>
    /// Waits 450 ms before rendering. A render under 100 pixels in either dimension counts as a
    /// blank layout. The pixel buffer must hold at least 16 distinct byte values across all its
    /// BGRA bytes: a single-colour image has at most 4, so it fails. The bytes are written
    /// unchanged as a premultiplied BGRA8 PNG at 96 DPI.
    /// </summary>
    private static async Task SaveElementAsync(UIElement element, string output, string name, List<string> results)
    {
        await Task.Delay(450);
        var target = new RenderTargetBitmap();
        await target.RenderAsync(element);
        if (target.PixelWidth < 100 || target.PixelHeight < 100)
            throw new InvalidOperationException("Blank layout: " + name);
        var pixels = (await target.GetPixelsAsync()).ToArray();
        if (pixels.Distinct().Take(16).Count() < 16)
            throw new InvalidOperationException("Blank pixels: " + name);

        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)target.PixelWidth, (uint)target.PixelHeight, 96, 96, pixels);
        await encoder.FlushAsync();
        stream.Seek(0);
        using var file = File.Create(Path.Combine(output, name + ".png"));
        await stream.AsStreamForRead().CopyToAsync(file);
        results.Add($"PASS: {name} ({target.PixelWidth} x {target.PixelHeight})");
    }

    /// <summary>
    /// Saves guide screenshots in the given language, Persian by default. Names carry a two-digit
    /// order prefix, so tab 4 gives "05-settings-…". Unlike VerifyAsync, a dialog that does not
    /// open is skipped instead of failing. Settings changed here are restored from the snapshot
    /// taken before the typing variants. The finally block always calls ExitApp, after success and
    /// after failure.
    /// </summary>
    internal static async Task CaptureGuideAsync(MainWindow window, string output, UiLanguage language = UiLanguage.Persian)
    {
        var persian = language == UiLanguage.Persian;
        Directory.CreateDirectory(output);
        var results = new List<string>();
        try
        {
            await Task.Delay(1200);
            ((FrameworkElement)window.Root).RequestedTheme = ElementTheme.Light;
            if (persian)
                await SwitchOnLanguageCardAsync(window, output, UiLanguage.Persian, results);
            var scale = window.Root.XamlRoot.RasterizationScale;
            window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32((int)(1280 * scale), (int)(820 * scale)));
            await Task.Delay(300);
            window.Navigate("settings");
            for (var tab = 0; tab < MainWindow.SettingsTabs.Length; tab++)
            {
                window.ShowSettings(tab);
                await SaveGuidePageAsync(window, output, $"{tab + 1:00}-settings-{MainWindow.SettingsTabs[tab]}", results, true);
            }

            // Snapshot used to restore General, Correction and Translation after the variant
            // screenshots.
            var stored = window.Session.Settings;
            foreach (var (name, mode, correction) in new (string, TypingMode, CorrectionMode)[]
            {
                ("typing-direct", TypingMode.Manual, CorrectionMode.Manual),
                ("typing-capslock", TypingMode.CapsLockSwitch, CorrectionMode.Automatic),
                ("typing-shift", TypingMode.ShiftSwitch, CorrectionMode.Automatic),
            })
            {
                window.Session.Save(s => s with
                {
                    General = s.General with
                    {
                        TypingMode = mode,
                        ShiftLanguageSwitchEnabled = mode == TypingMode.ShiftSwitch,
                        CapsLockBehavior = mode == TypingMode.CapsLockSwitch ? CapsLockBehavior.SwitchToEnglish : CapsLockBehavior.Toggle,
                    },
                    Correction = s.Correction with { Mode = correction },
                });
                window.ShowSettings(1);
                await SaveGuidePageAsync(window, output, "02-settings-" + name, results, true);
            }

            // Restores General but sets LeftShift and RightCtrl as hold keys for one screenshot.
            // The next save restores Correction from the snapshot.
            window.Session.Save(s => s with
            {
                General = stored.General,
                Correction = stored.Correction with { EnglishHoldKey = EnglishHoldKey.LeftShift, PersianHoldKey = EnglishHoldKey.RightCtrl },
            });
            window.ShowSettings(1);
            await SaveGuidePageAsync(window, output, "02-settings-typing-holdkeys", results, true);
            window.Session.Save(s => s with { General = stored.General, Correction = stored.Correction });

            window.Session.Save(s => s with { Translation = s.Translation with { Provider = "azure" } });
            window.ShowSettings(2);
            await SaveGuidePageAsync(window, output, "03-settings-translation-azure", results, true);
            var azureHelp = window.ShowAzureHelpAsync();
            await Task.Delay(600);
            var azureDialog = window.ActiveDialog;
            if (azureDialog != null)
            {
                await SaveElementAsync(azureDialog, output, "03-dialog-azure-help", results);
                azureDialog.Hide();
            }
            await azureHelp;
            window.Session.Save(s => s with { Translation = stored.Translation });

            window.ShowSettings(4);
            var recording = window.RecordShortcutAsync(0);
            await Task.Delay(600);
            var recorder = window.ActiveDialog;
            if (recorder != null)
            {
                await SaveElementAsync(recorder, output, "05-dialog-shortcut-recorder", results);
                recorder.Hide();
            }
            await recording;

            await SaveUpdateDialogAsync(window, output, "01-dialog-update-available", results);

            // Adds terms and review candidates so the guide's dictionary and review pages have
            // rows to show.
            window.Session.Dictionary.AddTerms(["github", "winget"], EntryLanguage.English);
            window.Session.Dictionary.AddTerms(["آزمونک"], EntryLanguage.Persian);
            window.Session.Review.Record("ndhv", "دیار", EntryLanguage.Persian);
            window.Session.Review.Record(";jhf", "کتاب", EntryLanguage.Persian);
            window.ShowDictionary(false);
            await SaveGuidePageAsync(window, output, "06-dictionary-personal", results, false);
            window.ShowDictionary(true);
            await SaveGuidePageAsync(window, output, "06-dictionary-builtin", results, false);
            window.ShowReview(true);
            await SaveGuidePageAsync(window, output, "06-dictionary-review", results, false);

            window.Navigate("help");
            await SaveGuidePageAsync(window, output, "07-help", results, false);
            var help = window.ShowHelpTopicAsync(HelpTopic.CapsLock, persian);
            await Task.Delay(600);
            var helpDialog = window.ActiveDialog;
            if (helpDialog != null)
            {
                await SaveElementAsync(helpDialog, output, "07-dialog-help-topic", results);
                helpDialog.Hide();
            }
            await help;

            window.Navigate("about");
            await SaveGuidePageAsync(window, output, "08-about", results, false);
            await File.WriteAllLinesAsync(Path.Combine(output, "guide.txt"), results);
        }
        catch (Exception error)
        {
            Environment.ExitCode = 1;
            await File.WriteAllTextAsync(Path.Combine(output, "guide-error.txt"), error.ToString());
        }
        finally
        {
            window.ExitApp();
        }
    }

    /// <summary>
    /// Saves the visible window first. When expand is set, it opens every Expander in two passes,
    /// so expanders that only appear inside ones just opened are also opened. Then it picks the
    /// visible ScrollViewer with a viewport over 300, a width over 400 and the tallest extent. If
    /// that viewer scrolls at least 1 unit, a stitched "-full" image is saved.
    /// </summary>
    private static async Task SaveGuidePageAsync(MainWindow window, string output, string name, List<string> results, bool expand = true)
    {
        await SaveAsync(window, output, name, results);
        if (expand)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var expander in Descendants(window.Root).OfType<Expander>().ToList())
                    expander.IsExpanded = true;
                window.Root.UpdateLayout();
                await Task.Delay(400);
            }
        }

        var viewer = Descendants(window.Root).OfType<ScrollViewer>()
            .Where(candidate => candidate.Visibility == Visibility.Visible && candidate.ViewportHeight > 300 && candidate.ActualWidth > 400)
            .OrderByDescending(candidate => candidate.ExtentHeight)
            .FirstOrDefault();
        if (viewer == null || viewer.ScrollableHeight < 1)
        {
            results.Add("PASS: " + name + ": the whole page fits the window.");
            return;
        }

        await SaveFullScrollAsync(viewer, output, name + "-full", results);
    }

    /// <summary>
    /// Hides the vertical scroll bar so it does not appear in each frame. The finally block scrolls
    /// back to the top and restores its visibility. scale is rendered pixels per logical unit. For
    /// example, a 700-high viewport rendered at 1050 pixels gives 1.5, and with 1000 scrollable
    /// units the canvas is 1050 + 1500 = 2550 rows.
    /// </summary>
    private static async Task SaveFullScrollAsync(ScrollViewer viewer, string output, string name, List<string> results)
    {
        var visibility = viewer.VerticalScrollBarVisibility;
        viewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        try
        {
            viewer.ChangeView(null, 0, null, true);
            viewer.UpdateLayout();
            await Task.Delay(450);
            var (first, width, height) = await RenderPixelsAsync(viewer);
            var scale = height / viewer.ActualHeight;
            var total = height + (int)Math.Round(viewer.ScrollableHeight * scale);
            var canvas = new byte[width * total * 4];
            Paste(first, width, height, canvas, total, 0);

            var offset = 0d;
            // Scrolls by 80 percent of the viewport, clamped to the end, so frames overlap. With a
            // 700 viewport and 1000 scrollable, the offsets are 560 and then 1000, pasted at rows
            // 840 and 1500. Later frames overwrite the overlap.
            while (offset < viewer.ScrollableHeight - 0.5)
            {
                viewer.ChangeView(null, Math.Min(offset + viewer.ViewportHeight * 0.8, viewer.ScrollableHeight), null, true);
                await Task.Delay(450);
                // Stops if the view did not move past the last offset, so a scroll that gets no
                // further cannot loop forever.
                if (viewer.VerticalOffset <= offset + 0.5)
                    break;
                offset = viewer.VerticalOffset;
                var (frame, frameWidth, frameHeight) = await RenderPixelsAsync(viewer);
                // Every frame must have the first frame's size, because Paste copies whole rows of
                // that width into the canvas.
                if (frameWidth != width || frameHeight != height)
                    throw new InvalidOperationException(name + ": the page changed size while it was drawn.");
                Paste(frame, width, height, canvas, total, (int)Math.Round(offset * scale));
            }

            using var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)width, (uint)total, 96, 96, canvas);
            await encoder.FlushAsync();
            stream.Seek(0);
            using var file = File.Create(Path.Combine(output, name + ".png"));
            await stream.AsStreamForRead().CopyToAsync(file);
            results.Add($"PASS: {name} ({width} x {total})");
        }
        finally
        {
            viewer.ChangeView(null, 0, null, true);
            viewer.VerticalScrollBarVisibility = visibility;
        }
    }

    /// <summary>
    /// Renders the element and returns its pixel bytes with the rendered size, which can differ
    /// from the logical size by the rasterization scale.
    /// </summary>
    private static async Task<(byte[] Pixels, int Width, int Height)> RenderPixelsAsync(UIElement element)
    {
        var target = new RenderTargetBitmap();
        await target.RenderAsync(element);
        var pixels = await target.GetPixelsAsync();
        return (pixels.ToArray(), target.PixelWidth, target.PixelHeight);
    }

    /// <summary>
    /// Copies whole rows of 4-byte pixels from the frame into the canvas starting at row top. Rows
    /// past the canvas end are dropped: with top 1500, total 2550 and height 1050, all 1050 rows
    /// fit. When top is at or past total, nothing is copied. The frame and canvas must have the
    /// same width.
    /// </summary>
    private static void Paste(byte[] frame, int width, int height, byte[] canvas, int total, int top)
    {
        var rows = Math.Min(height, total - top);
        if (rows > 0)
            System.Buffer.BlockCopy(frame, 0, canvas, top * width * 4, rows * width * 4);
    }
}
