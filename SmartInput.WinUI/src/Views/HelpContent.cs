/*
 * Holds the bilingual help text as two dictionaries keyed by HelpTopic, one per language, plus the
 * interface labels the glossary lists. All builds the combined list lazily, the first time it is
 * read: it walks the HelpTopic values in declared order and looks up each one in both
 * dictionaries. That means every topic needs an entry in English and in Persian, or the first read
 * of All throws KeyNotFoundException. Get then searches that list linearly, so it throws only for
 * a HelpTopic value that is not declared. Plain and Parts both work on the span marks in a text,
 * and they agree: joining the texts that Parts returns gives exactly what Plain returns.
 */
using SmartInput.WinUI.Text;

namespace SmartInput.WinUI.Views;

/// <summary>
/// The help text, one record per topic, in both languages.
/// </summary>
/// <remarks>
/// <para>
/// In the Persian text, Latin names, keys and shortcuts sit between two
/// <see cref="SpanMark"/> so that they render left to right.
/// </para>
/// </remarks>
internal static class HelpContent
{
    /// <summary>Marks a run that renders left to right.</summary>
    public const char SpanMark = '`';

    /// <summary>The class name of a prose block.</summary>
    public const string ProseTag = "help-prose";

    /// <summary>
    /// Stays null until All is first read, then holds the read-only list for every later call. The
    /// dictionaries it is built from are private and never written after initialization, so the
    /// cached list cannot fall out of step with them. The ??= is not locked. If two threads read
    /// All for the first time at once, each may build a list and one of them is stored; both lists
    /// hold the same entries.
    /// </summary>
    private static IReadOnlyList<HelpEntry>? _all;

    /// <summary>Every topic paired with its text, in the order of <see cref="HelpTopic"/>.</summary>
    public static IReadOnlyList<HelpEntry> All => _all ??= new List<HelpEntry>(
        Enum.GetValues<HelpTopic>()
            .Select(topic => new HelpEntry(topic, English[topic], Persian[topic])))
        .ToList().AsReadOnly();

    /// <summary>One topic's text.</summary>
    public static HelpEntry Get(HelpTopic topic) => All.First(entry => entry.Topic == topic);

    /// <summary>The <paramref name="text"/> with its styling marks removed, for accessible text.</summary>
    public static string Plain(string text) => text.Replace(SpanMark.ToString(), string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// The <paramref name="text"/>'s runs, in order: an unmarked run follows
    /// the text's own direction (<see cref="HelpPart.Ltr"/> false), a marked
    /// one renders left to right (<see cref="HelpPart.Ltr"/> true).
    /// </summary>
    public static IReadOnlyList<HelpPart> Parts(string text)
    {
        // Collects only the non-empty runs. Their count is at most the number of pieces that Split
        // produces, which is one more than the number of marks in the text.
        var parts = new List<HelpPart>();
        // Splitting on the mark makes the pieces alternate between outside and inside a marked
        // pair, starting outside. For example, "`Fennovo` x" splits into "", "Fennovo" and " x". An
        // empty text gives one empty piece and therefore no runs.
        string[] pieces = text.Split(SpanMark);
        // The loop runs by index rather than with foreach because the index's parity alone decides
        // the direction. Example: "`Ctrl+Alt+T` و `Ctrl+Alt+Z`" splits into "", "Ctrl+Alt+T", " و
        // ", "Ctrl+Alt+Z" and "". Indexes 1 and 3 become left-to-right runs, index 2 follows the
        // text's direction, and the empty pieces at 0 and 4 are dropped.
        for (int index = 0; index < pieces.Length; index++)
        {
            // Empty pieces come from a mark at the start or end of the text, or from two adjacent
            // marks. Skipping them does not disturb the parity of later pieces, because the index
            // still counts them. Example: "a``b" splits into "a", "" and "b". The empty piece at
            // index 1 is dropped, and "b" at index 2 still follows the text's direction.
            if (pieces[index].Length > 0)
            {
                // Odd indexes lie between an opening and a closing mark, so only they render left
                // to right. In "`Fennovo` x", "Fennovo" is left to right and " x" follows the text's
                // direction. With an unpaired mark, everything after the last mark counts as
                // marked.
                parts.Add(new HelpPart(pieces[index], Ltr: index % 2 == 1));
            }
        }

        // Returned as a read-only wrapper, so callers cannot add or remove runs. The list is empty
        // for an empty text and for a text made only of marks. Since only the marks and empty
        // pieces are left out, joining the run texts in order gives the same string as Plain.
        return parts.AsReadOnly();
    }

    /// <summary>
    /// The interface labels the glossary lists in both languages.
    /// </summary>
    public static IReadOnlyList<UiKey> GlossaryKeys { get; } =
    [
        UiKey.NavSettings,
        UiKey.TabGeneral,
        UiKey.TabTyping,
        UiKey.TabTranslation,
        UiKey.TabFonts,
        UiKey.TabShortcuts,
        UiKey.NavDictionary,
        UiKey.NavHelp,
        UiKey.PowerActive,
        UiKey.TypingMode,
        UiKey.ModeAutomaticCorrection,
        UiKey.ModePersianTypingDirect,
        UiKey.OtherModes,
        UiKey.ModeCapsLockSwitch,
        UiKey.ModeShiftSwitch,
        UiKey.CapsLockAndHoldKey,
        UiKey.HoldKey,
        UiKey.HoldKeyForEnglish,
        UiKey.HoldKeyForPersian,
        UiKey.TargetLanguage,
        UiKey.LanguagePersian,
        UiKey.LanguageEnglish,
        UiKey.CapitalizeEnglishAfterPersian,
        UiKey.HoldKeyYieldsToShortcuts,
        UiKey.HeldBoundaryEndsEnglishLock,
        UiKey.PriorityForAmbiguousInput,
        UiKey.PriorityNormal,
        UiKey.PriorityContextual,
        UiKey.WordForms,
        UiKey.WordFormsEnclitics,
        UiKey.Off,
        UiKey.CorrectPersianTypos,
        UiKey.StartNewWordAfterLayoutSwitch,
        UiKey.KeysThatFinishAWord,
        UiKey.PersianDigitsInPersianText,
        UiKey.EnglishOnlyPlacesTitle,
        UiKey.Keyboard,
        UiKey.PersianKeyboardLayout,
        UiKey.PersianStandardLayout,
        UiKey.WindowsPersianLayout,
        UiKey.DetectInstalledLayout,
        UiKey.DefaultEnglishLayout,
        UiKey.DefaultPersianLayout,
        UiKey.LayoutToInstall,
        UiKey.Install,
        UiKey.WhenCapsLockIsOn,
        UiKey.CapsLockSwitchLanguage,
        UiKey.CapsLockDirectWhileOn,
        UiKey.CapsLockAutomaticWhileOnLegacy,
        UiKey.EnglishLetterCase,
        UiKey.NormalLetterCase,
        UiKey.CapitalLetters,
        UiKey.SwitchKey,
        UiKey.TextDirectionAndAmounts,
        UiKey.StabilizeMixedText,
        UiKey.FormatCurrencyAmounts,
        UiKey.CommandToggleLastWord,
        UiKey.CommandConvertSelectedWord,
        UiKey.CommandUndoManualCorrection,
        UiKey.CommandAddSelectedWord,
        UiKey.CommandTranslateSelectedText,
        UiKey.CommandTranslateClipboard,
        UiKey.CommandPauseResume,
        UiKey.CommandUndoLastTranslation,
        UiKey.CommandConvertNonDictionaryWords,
        UiKey.BuiltInDictionary,
        UiKey.PersonalDictionary,
        UiKey.WordReviewQueue,
        UiKey.AutoAddConfirmedCorrections,
        UiKey.AddWords,
        UiKey.Import,
        UiKey.Export,
        UiKey.EnableTranslationShortcut,
        UiKey.TranslationService,
        UiKey.OnDeviceTranslation,
        UiKey.AllowUndoTranslation,
        UiKey.AllowClipboardFallback,
        UiKey.CancelOperation,
        UiKey.WarmUpLocalModel,
        UiKey.CancelDownload,
        UiKey.TypingFont,
        UiKey.ApplyFont,
        UiKey.RestorePrevious,
        UiKey.RefreshApplications,
        UiKey.ShowFontInBrowser,
        UiKey.Updates,
        UiKey.RunWhenWindowsStarts,
        UiKey.CheckForUpdatesAtStartup,
        UiKey.CheckForUpdates,
        UiKey.UpdateNow,
        UiKey.InstallAndRestart,
        UiKey.ViewRelease,
        UiKey.OpenSetupLog,
        UiKey.TryAgain,
        UiKey.ReleaseChannel,
        UiKey.Diagnostics,
        UiKey.DebugMode,
        UiKey.OpenLogFolder,
        UiKey.ReportTypingProblem,
        UiKey.InterfaceLanguage,
    ];

    /// <summary>The English help.</summary>
    private static readonly Dictionary<HelpTopic, HelpText> English = new()
    {
        [HelpTopic.GettingStarted] = new(
            Title: "Getting started",
            Body: "Fennovo lets you type Persian while Windows stays on the English (US) keyboard. Press the keys where the Persian letters sit on a Persian keyboard, and Fennovo writes Persian in the app you are typing in.",
            Bullets:
            [
                "Check that the status at the bottom of the side bar reads Active · Pause (Fennovo is on).",
                "Keep the Windows keyboard on English (United States).",
                "Start with the Automatic correction typing mode in Settings › Typing.",
                "Type a Persian word and finish it with Space, Enter, Tab or punctuation.",
                "Correction runs on this PC, and what you type is never sent anywhere. Only text you select and translate with Azure Translator leaves this PC.",
                "If a word stays in English letters, type it with Caps Lock: under Settings › Typing › Caps Lock and hold key, choose Caps Lock as the Key for Persian. Then turn Caps Lock on, type the word (each key types its Persian letter), and turn Caps Lock off to continue.",
            ],
            Numbered: true),
        [HelpTopic.TypingModes] = new(
            Title: "Choosing a typing mode",
            Body: "Exactly one typing mode is active at a time. Selecting a mode turns the others off, and Settings › Typing shows only the options of the selected mode. There are two main modes; the two others are under Other modes.",
            Bullets:
            [
                "Automatic correction converts recognized Persian words when you finish them. Best for everyday writing that mixes Persian and English.",
                "Persian typing (direct) types each key's Persian letter the moment you press it, as on a Persian keyboard; nothing you typed is read or replaced. English is typed with the hold key, so choose one (Caps Lock is recommended).",
                "Other modes: Caps Lock switch lets Caps Lock change the Windows language, or type Persian directly only while it is on.",
                "Other modes: Shift key switch types in your second Windows language for as long as you hold the Shift key you chose as the switch key.",
            ],
            Numbered: false),
        [HelpTopic.AutomaticCorrection] = new(
            Title: "Automatic correction",
            Body: "A word becomes Persian when the evidence shows it was typed for the Persian layout: it is a known Persian word, or one of its keys is a Persian letter but only punctuation in English, such as , or ; inside the word. English words, words missing from both dictionaries, capitalized words, technical terms, web and email addresses, file paths, numbers and shortcuts stay as you typed them.",
            Bullets:
            [
                "Inside an English paragraph, only known Persian words convert, and a one- or two-letter Persian word such as و, من or در stays as typed: two-letter English fragments are written with the same keys. Names, acronyms and addresses such as LNG or name@example.com do not count as English, so Persian sentences containing them still convert short words.",
                "The , key is the letter و on the Persian keyboard, in every position of a word: کار, becomes کارو. Type the Persian comma ، with Shift+7, as on the Persian Standard keyboard. Words ending in ا, آ, ه, و, ی or ء keep the comma, because Persian writes خانه\u200cرو.",
                "After a Persian word the ? key types the Persian question mark ؟, also while the hold key types Persian and in Persian typing (direct). %, !, . and : stay as typed, punctuation after an address, path, version, time or number is never changed, and brackets are never swapped: the editor mirrors them in right-to-left text.",
                "Before replacing a word, Fennovo checks the text in your editor. If a key or mouse click moved the cursor, the word is left as typed so that no other text is touched.",
                "Toggle last typed word (Ctrl+Alt+Space) converts the word right before the cursor, with or without the space after it: Latin keyboard text becomes Persian and Persian becomes the Latin keys. Press it again before typing anything to get the exact original back. It needs the Fennovo text service, which the setup program installs.",
                "Backspace after a converted word deletes one letter, as in any editor. To turn the word back into the keys you typed, press Toggle last typed word (Ctrl+Alt+Space) right after it; press it again to convert it back.",
                "Caps Lock and hold key: choose a Key for English, a Key for Persian, or both. While you hold the Key for English you type plain English with nothing corrected, and while you hold the Key for Persian each key types its Persian letter, as on a Persian keyboard. Release the key to return to correction; what you already typed is not changed. Caps Lock is recommended for one of them: it works as an on/off switch (while it is on, its language is typed) and no other key loses its job. The two keys must differ and cannot be both sides of one Shift, Ctrl or Alt; if you hold both, the one pressed first counts. A chosen Shift, Ctrl or Alt key no longer does its usual job anywhere.",
                "While Caps Lock is on, unless Caps Lock is the hold key, correction pauses and Windows types capitals.",
                "With Capital first letter for English after Persian on (off by default, next to the hold key), the first letter of an English word typed with the hold key right after a Persian word is a capital; names written in lowercase (npm, git) get one too, so press Backspace and retype the letter, or type it with Shift to choose the case yourself.",
                "With Let Windows shortcuts use the hold key on (the default), a hold key pressed together with Win, Ctrl or Alt goes to Windows as part of the shortcut: Win+Shift+S and Ctrl+Shift+T work with Left Shift as a hold key. Pressed first, the hold key joins the shortcut only while nothing has been typed with it yet, so Ctrl+Z in the middle of a held word stays Undo.",
                "With End the English word at a Space typed with the hold key on (the default), a Space, Enter or Tab typed while you still hold the key for English ends the English word, so the next word you type after releasing the key is corrected as usual. A Backspace, an arrow key or a shortcut pressed after the release keeps the held word English until its next Space.",
                "Persian word forms: a known Persian word followed by up to two suffixes the dictionary does not list - ها, های, تر, ترین, ی, م, ت, ش, مان, تان, شان, ام, ای, رو and a few more - becomes Persian next to Persian text: درخت\u200cها, درختهاش, اطلاعاتی. A word typed without its half-space after می (میرسیم) counts too. Keys that spell an English word stay English, a word with suffixes also stays when its keys are an English typo, and inside English text nothing changes. Separate endings such as ها and رو also convert right after an English word: Button ها رو. Choose Separate endings only, or Off to decide these words exactly as before. Not recognized: stem changes such as خستگی, longer chains, and a Persian ending glued to a Latin word.",
                "Priority for ambiguous input decides a word that is both a known English word and a known Persian word, such as fun (بعد) or leg (مثل): Normal keeps a common English word English, Persian makes it Persian and English keeps it English. Contextual makes it Persian only when its Persian reading is a common Persian word and the words before it are Persian - two Persian words in a row, a Persian word such as به or برای, or a message with no English in it yet - and keeps it English after an English word, as the first word, and when it is one of the commonest English words such as and, how or do. Persian and English also decide a single letter typed on its own and the comma key.",
                "Correct confident Persian spelling mistakes fixes common typing errors in converted words.",
                "Start a new word after a keyboard-layout switch: when you switch the Windows layout with Alt+Shift, Win+Space or the language bar in the middle of a word, the letters typed before the switch are left as they are and only what you type after it is checked when the word is finished. Turn it off to have the keys typed under both layouts treated as one word, as in earlier versions.",
                "Under Keys that finish a word, choose which keys finish one: Space, Enter and Tab. They are a set, not alternatives - any key you turn on checks the word. Punctuation such as . ! ? always finishes a word.",
                "Persian digits in Persian text (off by default, under Settings › Typing › Automatic correction › Numbers): when it is on, a number of up to six digits that you finish with Space, Enter or Tab becomes the digits of your Persian layout if the word before it is Persian, so 3.5 becomes ۳٫۵. A comma counts as a separator only before exactly three digits (1,000). Numbers with a leading zero, times, dates, addresses, versions and anything in a spreadsheet, code editor or terminal stay as typed. Backspace reopens a converted number like a word, and a digit typed right after a Persian digit is a Persian digit; the Windows Persian layout types ASCII digits, so nothing changes there.",
                "English-only places, under Settings › Typing: Fennovo leaves your keys as typed in a browser's address bar, in a field that holds a web address, in payment card and password fields and, in Automatic correction, in terminals, launchers, database tools, remote desktop and password managers. Switch any of them off to type there with your typing mode, as everywhere else. Password fields are always protected. A shell inside Windows Terminal, such as PowerShell, follows Windows Terminal's switch.",
            ],
            Numbered: false),
        [HelpTopic.ManualTyping] = new(
            Title: "Persian typing (direct)",
            Body: "Each key types its Persian letter the moment you press it, as on a Persian keyboard. Fennovo never reads, replaces or deletes what you typed in this mode.",
            Bullets:
            [
                "Shift gives the shifted letter, as on a Persian keyboard: آ (Shift+H) and ژ (Shift+C); on Persian Standard, Shift+B is the half-space. No dictionary is used, so a capital letter does not keep a word English.",
                "English: choose a Key for English under Caps Lock and hold key. While you hold it, or while Caps Lock is on when Caps Lock is the key, the keys type plain English. Caps Lock is recommended: it works as an on/off switch, so no other key loses its job. With no key set there is no way to type English in this mode except switching the Windows keyboard language or pausing Fennovo.",
                "With Capital first letter for English after Persian on (off by default, next to the hold key), the first letter of an English word typed with the hold key right after a Persian word is a capital; names written in lowercase (npm, git) get one too, so press Backspace and retype the letter, or type it with Shift to choose the case yourself.",
                "With Let Windows shortcuts use the hold key on (the default), a hold key pressed together with Win, Ctrl or Alt goes to Windows as part of the shortcut: Win+Shift+S and Ctrl+Shift+T work with Left Shift as a hold key. Pressed first, the hold key joins the shortcut only while nothing has been typed with it yet, so Ctrl+Z in the middle of a held word stays Undo.",
                "With End the English word at a Space typed with the hold key on (the default), a Space, Enter or Tab typed while you still hold the key for English ends the English word, so the next word you type after releasing the key is typed in Persian again. A Backspace, an arrow key or a shortcut pressed after the release keeps the held word English until its next Space.",
                "Backspace deletes one letter. On a symbol key, Shift types the Persian keyboard's own symbol or mark, as the Windows Persian keyboard does: the diacritics, ٪, ×, ریال, the Persian comma ،, the guillemets and the brackets. Digits and other punctuation stay as typed.",
                "Caps Lock does not pause this mode unless it is the hold key: the keys still type Persian letters while it is on.",
                "Every letter key types Persian in every application except protected fields, including single-key shortcuts in games and editors; pause Fennovo there.",
            ],
            Numbered: false),
        [HelpTopic.CapsLock] = new(
            Title: "Caps Lock switch",
            Body: "Under When Caps Lock is on, choose what Caps Lock does.",
            Bullets:
            [
                "Switch Windows language: turning Caps Lock on switches Windows to the language you choose, English or Persian, and turning it off switches to the other one. Nothing is corrected. With English you can also set the English letter case: normal letter case or capital letters.",
                "Persian typing (direct) while on: while Caps Lock is on, each key types its Persian letter the moment you press it, exactly like Persian typing (direct). Nothing is read or replaced, and Backspace deletes one letter.",
                "With Persian typing while on, a Persian keyboard switches to English when Caps Lock turns on, and your previous language returns when it turns off.",
                "Auto correction while on is no longer offered. A profile that already uses it keeps it, shown as (legacy): it works like Automatic correction while Caps Lock is on, with letters in normal case.",
                "Both languages must already be installed in Windows: switching never installs one. Add a missing language under Keyboard with Install.",
            ],
            Numbered: false),
        [HelpTopic.ShiftSwitch] = new(
            Title: "Shift key switch",
            Body: "Hold the switch key to type in your second Windows language, and release it to return to the first. Nothing is corrected while this mode is selected.",
            Bullets:
            [
                "Choose which Shift key switches the language. The other Shift key keeps its usual role, so capitals, English punctuation such as < > ? : \" and Persian letters such as آ and ژ stay available while you hold the switch key.",
                "When the second language is English, the first letter is capitalized for you and Caps Lock works normally.",
                "Both languages must already be installed in Windows.",
            ],
            Numbered: false),
        [HelpTopic.KeyboardLayout] = new(
            Title: "Persian keyboard layout",
            Body: "Select the Persian layout you learned to type on, so each key produces the letter you expect.",
            Bullets:
            [
                "Persian Standard follows the national standard layout (ISIRI 9147). Windows Persian is the older Windows layout.",
                "Detect installed layout uses the Persian layout installed in Windows.",
                "If letters that need Shift, such as ژ or آ, come out wrong, choose your exact layout.",
                "When more than one English or Persian layout is installed, choose the one Fennovo switches to under Default English layout and Default Persian layout.",
                "If English or Persian is not installed in Windows, choose one under Layout to install and press Install; Fennovo adds it for your account without administrator rights.",
            ],
            Numbered: false),
        [HelpTopic.Correcting] = new(
            Title: "Correcting and undoing",
            Body: "Every conversion can be corrected or undone from the keyboard.",
            Bullets:
            [
                "In Automatic correction, press Toggle last typed word (Ctrl+Alt+Space) right after a converted word to turn it back into the keys you typed, and press it again to convert it back. Backspace deletes one letter.",
                "Undo last translation (Ctrl+Alt+Z) restores the latest translation; it is registered only while translation is on.",
                "Add selected word to personal dictionary (Ctrl+Alt+D) saves the one word you selected, in its language, without changing your text. With nothing selected it says so; it never uses an older word.",
                "Convert selected word (Ctrl+Alt+Enter) converts the one word you selected; pressing it again on the unchanged result puts back the exact original. Toggle last typed word (Ctrl+Alt+Space) does the same for the word right before the cursor. Undo last manual correction (Ctrl+Alt+U) restores the last of these corrections and withdraws what it added to your personal dictionary.",
                "These three work inside the application you type in through the Fennovo text service (installed by the setup program). Password, read-only and composing fields are refused, and nothing is changed when the text moved or changed in between.",
                "Convert non-dictionary words (Ctrl+Alt+N) is not available and is not registered in this build.",
            ],
            Numbered: false),
        [HelpTopic.Dictionary] = new(
            Title: "Dictionaries and learning",
            Body: "Fennovo reads three separate things: the built-in dictionary, your personal dictionary, and the word review queue.",
            Bullets:
            [
                "Built-in dictionary: the Persian and English vocabulary that ships with the app. It is read-only and is refreshed by app updates; nothing you do changes it.",
                "Personal dictionary: words you accepted, each marked Persian or English. It is kept in your profile and survives updates. During recognition it is used alongside the built-in dictionary under the same mode and priority rules; adding a word does not guarantee it converts in every editor. Deleting a personal word does not delete a built-in word.",
                "Word review queue: words proposed after a confirmed correction, waiting for you. A proposal does not affect recognition until you accept it. Accepting adds it to the personal dictionary; rejecting removes it. Turn on Add confirmed corrections to my personal dictionary automatically to skip the queue.",
                "Add your own words with Add words, or press Ctrl+Alt+D to add the selected text. Import merges a JSON, CSV or TXT file into the personal dictionary and reports how many words were added, already there, already built in or rejected. Export writes personal words only, with each word's language.",
            ],
            Numbered: false),
        [HelpTopic.TextDirection] = new(
            Title: "Mixed text, direction and amounts",
            Body: "Fennovo keeps Persian and English in the right order.",
            Bullets:
            [
                "Automatic correction switches a paragraph to right to left only after it converts a Persian word. Persian typing (direct) never changes a paragraph's direction.",
                "Stabilize mixed Persian and English text keeps word and punctuation order correct in editors that ignore the Windows direction shortcut. It marks a right-to-left paragraph once, with an invisible Unicode direction mark at its start, and never closes it; Enter adds nothing, and the next paragraph gets its own mark. In Persian typing (direct) and the Shift key switch the mark goes before the first Persian letter. Turn it off for source code or data files; then no direction marks are added.",
                "In Automatic correction, when a paragraph starts with short plain English text you just typed, such as github, that start is typed again behind the mark so the line reads right to left, unless the editor shows it differently from the keys you typed. It is never typed again in an editor that corrects text by itself, in Word, Notepad or a console, or while Windows autocorrect for hardware keyboards is on: the mark then goes before the Persian word, and the paragraph may stay left to right.",
                "Format Persian currency amounts works when Automatic correction converts تومان or ریال typed with English keys (j,lhk, vdhg) at Space, Enter, Tab or punctuation, and in the Caps Lock actions that convert finished words. The number typed just before it, separated only by spaces, is rewritten with Persian digits and thousands grouping, as in ۱٬۰۰۰ تومان. A number joined to other characters (a date, a time, code-1000) is left as it is, and so is a number that was already on screen before you clicked into the text. Units typed on the Persian keyboard and other words such as هزار تومان, میلیون or ت are never formatted, and nothing is formatted in Persian typing (direct) or by Toggle last typed word. Where Backspace reopens a converted word, after an amount it reopens only the unit; the number stays formatted.",
            ],
            Numbered: false),
        [HelpTopic.Translation] = new(
            Title: "Translation and privacy",
            Body: "Translate selected text without leaving the app you are working in.",
            Bullets:
            [
                "Turn on Enable translation shortcut, choose a translation service and a target language, select text, then press Translate selected text (Ctrl+Alt+T). The selection is replaced only if the same text is still selected in the same app.",
                "On-device translation keeps text on this PC after a one-time model download.",
                "Azure Translator uses your own Azure key and an internet connection, and sends only the selected text. The key is stored in Windows Credential Manager.",
                "The notice says what happened: the text is reported translated only after Fennovo has read the translation back from the editor; when it was sent but could not be read back, the notice says it is not confirmed, so check the editor; and when nothing was changed, the notice says why it was refused.",
                "Within 15 seconds of a confirmed translation, Undo last translation (Ctrl+Alt+Z) restores the original text, while Allow undo with the Undo last translation shortcut is on. It replaces only the translation the editor still shows at the caret.",
                "Use the clipboard where the editor cannot be read: some editors cannot be read directly. With this on, the selection is copied and the translation pasted; the copy stays out of clipboard history and cloud sync, and the previous clipboard text is put back. With it off, those selections are refused and the clipboard is never touched.",
                "Automatic (Persian ↔ English) as the target language translates a mostly Persian or Arabic selection to English and any other selection to Persian, so one shortcut serves both directions. A selection without letters, such as numbers only, goes to English. Choose a language instead to translate every selection into it.",
                "While a translation runs, a notice says so. Press the same translate shortcut again, or Cancel in the notice, to stop it; a cancelled translation changes nothing. A translation that takes longer than 120 seconds is stopped on its own.",
                "Translate clipboard text (Ctrl+Alt+Shift+T) translates the text on the clipboard and puts the translation back on the clipboard, without touching the text you are editing, so it works in every application and for several lines at once. The translation stays out of clipboard history and cloud sync; paste it where you need it. It cannot be undone: copy the original again if you need it.",
                "When Azure Translator answers that the quota or rate limit was reached, or that it is temporarily unavailable, Fennovo waits as long as Azure asks, up to a few seconds, and tries again, at most three times, before it tells you.",
                "Load the model when Fennovo starts (on-device translation only, off by default) loads the downloaded model in the background once after start-up or after you turn it on, so the first translation does not wait for it; the model then stays in memory while Fennovo runs. Cancel download stops the model download.",
            ],
            Numbered: false),
        [HelpTopic.Fonts] = new(
            Title: "Typing font and application fonts",
            Body: "Set your preferred Persian font as the default font of supported applications.",
            Bullets:
            [
                "Choose a typing font, select the applications to update, then click Apply font. Only supported applications installed on this PC are listed.",
                "Changed directly: Microsoft Word (new documents); Edge and Chrome (with their Beta, Dev and Canary editions), Brave, Vivaldi, Opera and Firefox (pages without their own font); Thunderbird (message fonts); Visual Studio Code (editor font); Windows Terminal (all profiles). Notepad, Outlook and LibreOffice Writer are listed as Manual setup: set the font in the application itself.",
                "Choose a font installed in Windows: another application cannot use a font it does not find, so Fennovo refuses one that is not installed and names the installed Shabnam FD in its place. The installer adds Shabnam and Shabnam FD.",
                "Close all windows of a browser before applying. A browser's row then reads Written: the browser uses the font only on pages that do not choose their own, and most websites do. Show in browser opens a page without a font of its own, to see the font the browser now uses. Firefox and Thunderbird need a restart.",
                "When an application changes the setting back (a browser saving its own settings, sync, or a change you made in the application), its row reads Reverted and a notice names it: apply the font again. Refresh applications also asks a closed Word for its Normal style.",
                "Restore previous puts back each application's earlier setting exactly.",
                "Messaging apps such as WhatsApp and Telegram have no font setting that another program can change.",
            ],
            Numbered: false),
        [HelpTopic.Shortcuts] = new(
            Title: "Keyboard shortcuts",
            Body: "Every shortcut can be changed under Settings › Shortcuts; where each one works is described in its topic.",
            Bullets:
            [
                "A shortcut combines Ctrl, Alt or Shift with one other key. The Windows key is not used, so system shortcuts stay intact.",
                "A shortcut assigned to two commands is reported and not saved, and so is one another program has already registered with Windows. Convert selected word, Toggle last typed word and Undo last manual correction belong to the Fennovo text service, so a clash with another program's shortcut for one of those three is not detected.",
                "Modifier-only combinations such as Alt+Shift are reserved by Windows for switching the keyboard.",
                "Pause or resume typing (Ctrl+Alt+P by default) works in every application, also while Fennovo is paused. It does the same as the Pause button in the main window and the Pause typing item in the notification-area menu. While Fennovo is paused it touches no key: the keyboard works as plain Windows, and the notification-area icon is dimmed and reads Fennovo · Paused. Paused stays paused until you resume, even after a restart.",
            ],
            Numbered: false),
        [HelpTopic.StartupAndUpdates] = new(
            Title: "Startup and updates",
            Body: "Fennovo runs quietly in the notification area.",
            Bullets:
            [
                "Run when Windows starts opens Fennovo in the notification area when you sign in.",
                "Closing the window keeps Fennovo running. Use its notification-area icon to open it again, pause or resume typing, or exit.",
                "Check for updates at startup reads the Fennovo release information over a secure connection about a minute and a half after Fennovo starts, at most once a day. If the network is not ready yet, it tries once more ten minutes later. Check for updates checks at once. Both are under Settings › General › Updates, with the Release channel.",
                "When a newer version is available, a Windows notification and a notice in the window say so; click the notification to open Settings › General › Updates. Nothing is downloaded or installed until you click. On the Updates card, Update now downloads the installer and checks it against the publisher's signed release information; a file that does not match is deleted and never run. Install and restart Fennovo then runs it: Fennovo closes, the update is installed and Fennovo opens again by itself. Windows asks for permission once and may name the publisher as unknown, because the installer is not signed with a code-signing certificate. View release opens the release page, where you can also download the installer and run it yourself.",
                "When Fennovo opens again after an update, it says Fennovo was updated to the new version, and shows its window if it was open when you clicked. If the update did not finish (the permission was refused, setup was cancelled or failed, or the computer restarted during it), Fennovo says so: Open the setup log shows what happened, and Try again installs the installer already downloaded, after checking it again. The installer, its log and an unfinished download are kept in %LOCALAPPDATA%\\SmartInput\\Updates: an installer is deleted once its version is installed, and an unfinished download and the setup logs after 14 days.",
                "Test builds are never offered as updates.",
                "Fennovo's publisher signs the release information. Once this copy of Fennovo holds the publisher's key, it checks that signature and the information's date before it shows any version: if the check fails, Settings › General › Updates says the update information could not be verified, is not signed, or is out of date, and offers nothing. An update source you enter must serve the publisher's own file, unchanged.",
            ],
            Numbered: false),
        [HelpTopic.Troubleshooting] = new(
            Title: "Troubleshooting",
            Body: "Most problems have a quick fix.",
            Bullets:
            [
                "Nothing converts: check that the status reads Active · Pause, Windows is on English (US), and the typing mode is Automatic correction or Persian typing (direct).",
                "A Persian word stays in English letters: add the word to your dictionary.",
                "An English word was converted: press Toggle last typed word (Ctrl+Alt+Space) right away to get the keys you typed back, and add the word to your dictionary as English.",
                "Password fields, browser address bars and apps running as administrator are protected or cannot be changed.",
                "Words appear in the wrong order: keep Stabilize mixed Persian and English text on, or use the editor's right-to-left command.",
                "Reporting a problem: turn on Debug mode in Settings › General › Diagnostics, repeat what went wrong, then send the log from Open log folder or a saved report. The log records the words you type with what was decided and done, samples of the text your editor showed before the cursor, the application, window title and field you typed into, the settings in force, keyboard-layout changes and the records around anything that went wrong (every word is written to the file, with a per-application summary every 10 minutes; up to a full day is kept, eight files of 8 MiB). Sending it shares that text, so do not type passwords or private text while it is on. Use Report recent typing problem right after it happens, before anything else: turning Debug mode off afterwards clears the temporary log and the recent history, and only saved reports are kept.",
            ],
            Numbered: false),
        [HelpTopic.InterfaceLanguage] = new(
            Title: "Interface language",
            Body: "Interface language under Settings › General switches Fennovo's window, tray menu and messages between English and فارسی at once; typing works the same in either. Help has its own English/فارسی switch.",
            Bullets:
            [
                "The change takes effect at once, without a restart, and is kept for the next start. Typing, conversion and your shortcuts work exactly the same in either language.",
                "In Persian, the names of products, applications and fonts, keys such as Caps Lock, and paths stay in Latin letters. Windows' own dialogs, such as the file pickers, follow the Windows display language.",
                "Help opens in the interface language. To read the English names, for example when you report a problem, switch Help to English or read the Glossary topic, which lists each setting in both languages.",
            ],
            Numbered: false),
        [HelpTopic.Glossary] = new(
            Title: "Glossary",
            Body: "The names of the settings and commands in English and in Persian, so you can follow help or an answer written in the other language.",
            Bullets: [],
            Numbered: false),
    };

    /// <summary>
    /// The Persian help, topic for topic the same as the English. Latin
    /// names, keys and shortcuts sit between two <see cref="SpanMark"/>.
    /// </summary>
    private static readonly Dictionary<HelpTopic, HelpText> Persian = new()
    {
        [HelpTopic.GettingStarted] = new(
            Title: "شروع کار",
            Body: "با `Fennovo` می\u200cتوانید فارسی تایپ کنید و صفحه\u200cکلید ویندوز را روی انگلیسی نگه دارید. هر حرف فارسی را با همان کلیدی بزنید که روی صفحه\u200cکلید فارسی دارد؛ `Fennovo` در همان برنامه\u200cای که در آن می\u200cنویسید فارسی تایپ می\u200cکند.",
            Bullets:
            [
                "پایین نوار کناری را نگاه کنید: باید «فعال · توقف» را ببینید، یعنی `Fennovo` روشن است.",
                "صفحه\u200cکلید ویندوز را روی `English (United States)` نگه دارید.",
                "برای شروع، در «تنظیمات › تایپ» حالت «اصلاح خودکار» را انتخاب کنید.",
                "یک واژهٔ فارسی تایپ کنید و آن را با فاصله، `Enter`، `Tab` یا یک نشانهٔ نگارشی تمام کنید.",
                "اصلاح روی همین رایانه انجام می\u200cشود و آنچه تایپ می\u200cکنید به هیچ جا فرستاده نمی\u200cشود. فقط متنی که خودتان انتخاب کنید و با `Azure Translator` ترجمه کنید از این رایانه بیرون می\u200cرود.",
                "اگر واژه\u200cای با حروف انگلیسی ماند، آن را با `Caps Lock` تایپ کنید. در «تنظیمات › تایپ › `Caps Lock` و کلید نگه\u200cداشتن»، `Caps Lock` را به\u200cعنوان «کلید برای فارسی» انتخاب کنید. سپس `Caps Lock` را روشن کنید و واژه را بنویسید؛ هر کلید حرف فارسی خودش را تایپ می\u200cکند. برای ادامه، `Caps Lock` را خاموش کنید.",
            ],
            Numbered: true),
        [HelpTopic.TypingModes] = new(
            Title: "انتخاب حالت تایپ",
            Body: "در هر لحظه فقط یک حالت تایپ فعال است. با انتخاب یک حالت، حالت\u200cهای دیگر خاموش می\u200cشوند و «تنظیمات › تایپ» فقط گزینه\u200cهای همان حالت را نشان می\u200cدهد. دو حالت اصلی هست و دو حالت دیگر زیر «حالت\u200cهای دیگر» آمده\u200cاند.",
            Bullets:
            [
                "«اصلاح خودکار» واژهٔ فارسی شناخته\u200cشده را همین که تمامش کنید فارسی می\u200cکند. برای نوشتن روزمره، که فارسی و انگلیسی را با هم دارد، بهترین انتخاب است.",
                "«تایپ مستقیم فارسی» با زدن هر کلید، همان لحظه حرف فارسی آن را می\u200cنویسد، درست مثل صفحه\u200cکلید فارسی. چیزی از آنچه نوشته\u200cاید خوانده یا جایگزین نمی\u200cشود. انگلیسی را با «کلید نگه\u200cداشتن» تایپ می\u200cکنید، پس یک کلید انتخاب کنید؛ `Caps Lock` پیشنهاد می\u200cشود.",
                "«حالت\u200cهای دیگر»: در «تعویض زبان با `Caps Lock`»، کلید `Caps Lock` زبان ویندوز را عوض می\u200cکند، یا فقط تا وقتی روشن است فارسی را مستقیم تایپ می\u200cکند.",
                "«حالت\u200cهای دیگر»: در «تعویض زبان با `Shift`»، تا وقتی `Shift`ی را که به\u200cعنوان «کلید تعویض» انتخاب کرده\u200cاید نگه داشته\u200cاید، با زبان دوم ویندوز تایپ می\u200cکنید.",
            ],
            Numbered: false),
        [HelpTopic.AutomaticCorrection] = new(
            Title: "اصلاح خودکار",
            Body: "واژه\u200cای فارسی می\u200cشود که شواهد نشان دهد برای چیدمان فارسی تایپ شده است: یا واژهٔ فارسی شناخته\u200cشده\u200cای است، یا یکی از کلیدهایش در فارسی حرف است و در انگلیسی فقط نشانهٔ نگارشی، مثل `,` یا `;` در میان واژه. واژه\u200cهای انگلیسی، واژه\u200cهایی که در هیچ\u200cکدام از دو واژه\u200cنامه نیستند، واژه\u200cهایی که با حرف بزرگ شروع می\u200cشوند، اصطلاحات فنی، نشانی وب و ایمیل، مسیر فایل، عدد و میان\u200cبر همان\u200cطور که تایپ کرده\u200cاید می\u200cمانند.",
            Bullets:
            [
                "در بندی که انگلیسی است، فقط واژه\u200cهای فارسی شناخته\u200cشده تبدیل می\u200cشوند و واژهٔ یک یا دوحرفی فارسی مثل «`و`»، «`من`» یا «`در`» همان\u200cطور که تایپ شده می\u200cماند، چون همان کلیدها در انگلیسی هم تکه\u200cهای دوحرفی رایجی می\u200cسازند. نام\u200cها، سرواژه\u200cها و نشانی\u200cهایی مثل `LNG` یا `name@example.com` انگلیسی به حساب نمی\u200cآیند؛ پس در جملهٔ فارسی\u200cای که آن\u200cها را دارد، واژه\u200cهای کوتاه هم تبدیل می\u200cشوند.",
                "کلید `,` روی صفحه\u200cکلید فارسی حرف «`و`» است، هر جای واژه که باشد: «`کار,`» می\u200cشود «`کارو`». ویرگول فارسی «`،`» را مثل صفحه\u200cکلید «استاندارد فارسی» با `Shift+7` بزنید. واژه\u200cای که به یکی از حرف\u200cهای `ا آ ه و ی ء` تمام شود ویرگول را نگه می\u200cدارد، چون در فارسی «`خانه\u200cرو`» می\u200cنویسیم، نه «`خانهو`».",
                "پس از واژهٔ فارسی، کلید `?` علامت پرسش فارسی «`؟`» را می\u200cنویسد؛ وقتی کلید نگه\u200cداشتن فارسی تایپ می\u200cکند و در «تایپ مستقیم فارسی» هم همین\u200cطور است. `% ! . :` همان\u200cطور که تایپ شده\u200cاند می\u200cمانند، نشانهٔ نگارشی پس از نشانی، مسیر، نسخه، ساعت یا عدد هرگز تغییر نمی\u200cکند و کمانک و قلاب هرگز جابه\u200cجا نمی\u200cشوند: ویرایشگر خودش آن\u200cها را در متن راست\u200cبه\u200cچپ قرینه نشان می\u200cدهد.",
                "`Fennovo` پیش از جایگزین کردن واژه، متن ویرایشگر را بررسی می\u200cکند. اگر کلیدی یا کلیک ماوس نشانگر را جابه\u200cجا کرده باشد، واژه همان\u200cطور که تایپ شده می\u200cماند تا به متن دیگری دست نخورد.",
                "«تبدیل واژهٔ آخر» (`Ctrl+Alt+Space`) واژهٔ درست پیش از نشانگر را تبدیل می\u200cکند، با یا بدون فاصلهٔ پس از آن: متنی که با حروف لاتین تایپ شده فارسی می\u200cشود و متن فارسی به کلیدهای لاتینش برمی\u200cگردد. اگر پیش از تایپ هر چیز دیگری دوباره آن را بزنید، دقیقاً متن اصلی برمی\u200cگردد. این فرمان به سرویس متن `Fennovo` نیاز دارد که نصب\u200cکنندهٔ برنامه آن را نصب می\u200cکند.",
                "`Backspace` پس از واژهٔ تبدیل\u200cشده، مثل هر ویرایشگری یک حرف را پاک می\u200cکند. برای برگرداندن واژه به کلیدهایی که زده بودید، درست پس از آن «تبدیل واژهٔ آخر» (`Ctrl+Alt+Space`) را بزنید؛ با زدن دوباره، واژه دوباره تبدیل می\u200cشود.",
                "«`Caps Lock` و کلید نگه\u200cداشتن»: «کلید برای انگلیسی»، «کلید برای فارسی» یا هر دو را انتخاب کنید. تا وقتی «کلید برای انگلیسی» را نگه داشته\u200cاید متن انگلیسی ساده و بدون اصلاح تایپ می\u200cشود، و تا وقتی «کلید برای فارسی» را نگه داشته\u200cاید هر کلید حرف فارسی خودش را می\u200cنویسد، مثل صفحه\u200cکلید فارسی. با رها کردن کلید، اصلاح دوباره کار می\u200cکند و آنچه نوشته\u200cاید تغییر نمی\u200cکند. برای یکی از آن\u200cها `Caps Lock` پیشنهاد می\u200cشود: مثل یک کلید روشن/خاموش کار می\u200cکند (تا وقتی روشن است، زبان همان کلید تایپ می\u200cشود) و هیچ کلید دیگری کارش را از دست نمی\u200cدهد. دو کلید باید فرق داشته باشند و نمی\u200cتوانند دو سمتِ یک `Shift`، `Ctrl` یا `Alt` باشند؛ اگر هر دو را نگه دارید، کلیدی که اول زده\u200cاید حساب می\u200cشود. اگر `Shift`، `Ctrl` یا `Alt` را انتخاب کنید، آن کلید دیگر در هیچ برنامه\u200cای کار همیشگی\u200cاش را نمی\u200cکند.",
                "اگر `Caps Lock` کلید نگه\u200cداشتن نباشد، تا وقتی روشن است اصلاح متوقف می\u200cشود و ویندوز حروف بزرگ تایپ می\u200cکند.",
                "وقتی «حرف اول انگلیسی بعد از فارسی بزرگ شود» روشن است (به\u200cطور پیش\u200cفرض خاموش و کنار کلید نگه\u200cداشتن)، حرف اول کلمهٔ انگلیسی که درست بعد از یک کلمهٔ فارسی با کلید نگه\u200cداشتن تایپ می\u200cشود، حرف بزرگ است؛ نام\u200cهایی که با حرف کوچک نوشته می\u200cشوند (`npm`، `git`) هم بزرگ می\u200cشوند، پس `Backspace` بزنید و حرف را دوباره تایپ کنید، یا با `Shift` خودتان حالت حرف را تعیین کنید.",
                "وقتی «میانبرهای ویندوز از کلید نگه\u200cداشتن استفاده کنند» روشن است (پیش\u200cفرض)، کلید نگه\u200cداشتنی که همراه `Win`، `Ctrl` یا `Alt` زده شود بخشی از میانبر است و به ویندوز می\u200cرسد: وقتی `Shift` سمت چپ کلید نگه\u200cداشتن است، `Win+Shift+S` و `Ctrl+Shift+T` کار می\u200cکنند. اگر اول کلید نگه\u200cداشتن را بزنید، فقط تا وقتی چیزی با آن تایپ نشده به میانبر می\u200cرسد؛ پس `Ctrl+Z` وسط کلمه\u200cای که با نگه\u200cداشتن تایپ می\u200cکنید همچنان واگرد است.",
                "وقتی «کلمهٔ انگلیسی با فاصله\u200cای که با کلید نگه\u200cداشتن زده شود تمام شود» روشن است (پیش\u200cفرض)، فاصله، `Enter` یا `Tab` که وقتی هنوز کلید انگلیسی را نگه داشته\u200cاید زده شود کلمهٔ انگلیسی را تمام می\u200cکند؛ پس کلمه\u200cای که پس از رها کردن کلید تایپ می\u200cکنید مثل همیشه اصلاح می\u200cشود. `Backspace`، کلیدهای جهت\u200cنما یا میانبری که پس از رها کردن زده شود، کلمهٔ نگه\u200cداشته را تا فاصلهٔ بعدی انگلیسی نگه می\u200cدارد.",
                "«شکل\u200cهای واژهٔ فارسی»: واژهٔ فارسی شناخته\u200cشده\u200cای که تا دو پسوند نیامده در واژه\u200cنامه به دنبال دارد، مثل `ها، های، تر، ترین، ی، م، ت، ش، مان، تان، شان، ام، ای، رو` و چند پسوند دیگر، در کنار متن فارسی فارسی می\u200cشود: «`درخت\u200cها`»، «`درختهاش`»، «`اطلاعاتی`». واژه\u200cای که پس از «`می`» بدون نیم\u200cفاصله تایپ شود («`میرسیم`») هم شناخته می\u200cشود. کلیدهایی که واژهٔ انگلیسی می\u200cسازند انگلیسی می\u200cمانند، واژهٔ پسونددار هم اگر کلیدهایش غلط تایپی یک واژهٔ انگلیسی باشد همان\u200cطور می\u200cماند، و در متن انگلیسی چیزی تغییر نمی\u200cکند. پسوندهای جدا مثل «`ها`» و «`رو`» درست پس از واژهٔ انگلیسی هم تبدیل می\u200cشوند: «`Button ها رو`». «فقط پسوندهای جدا» را برگزینید، یا «خاموش» را تا این واژه\u200cها دقیقاً مثل گذشته بررسی شوند. این\u200cها شناخته نمی\u200cشوند: تغییر ریشه مثل «`خستگی`»، زنجیرهٔ بلندتر پسوندها و پسوند فارسی چسبیده به واژهٔ لاتین.",
                "«اولویت واژه\u200cهای دوپهلو» دربارهٔ واژه\u200cای تصمیم می\u200cگیرد که هم واژهٔ انگلیسی شناخته\u200cشده است و هم واژهٔ فارسی شناخته\u200cشده، مثل `fun` («`بعد`») یا `leg` («`مثل`»). با «عادی»، واژهٔ رایج انگلیسی به همان شکل انگلیسی می\u200cماند؛ با «فارسی» چنین واژه\u200cای فارسی می\u200cشود و با «انگلیسی» انگلیسی می\u200cماند. «بر پایهٔ متن» آن را فقط وقتی فارسی می\u200cکند که خوانش فارسی\u200cاش واژهٔ رایجی باشد و واژه\u200cهای پیش از آن فارسی باشند: دو واژهٔ فارسی پشت سر هم، واژهٔ فارسی\u200cای مثل «`به`» یا «`برای`»، یا پیامی که هنوز هیچ واژهٔ انگلیسی ندارد. پس از واژهٔ انگلیسی، در جایگاه واژهٔ اول، و برای رایج\u200cترین واژه\u200cهای انگلیسی مثل `and`، `how` یا `do` آن را انگلیسی نگه می\u200cدارد. «فارسی» و «انگلیسی» تکلیف حرفی را که تنها تایپ شود و کلید ویرگول را هم روشن می\u200cکنند.",
                "«اصلاح غلط\u200cهای املایی فارسی در صورت اطمینان» غلط\u200cهای تایپی رایج را در واژه\u200cهای تبدیل\u200cشده درست می\u200cکند.",
                "«شروع واژهٔ تازه پس از تغییر چیدمان صفحه\u200cکلید»: اگر در میانهٔ یک واژه چیدمان ویندوز را با `Alt+Shift`، `Win+Space` یا نوار زبان عوض کنید، حرف\u200cهایی که پیش از تغییر تایپ کرده\u200cاید همان\u200cطور می\u200cمانند و فقط آنچه پس از آن تایپ می\u200cکنید هنگام پایان واژه بررسی می\u200cشود. اگر این گزینه را خاموش کنید، کلیدهایی که با هر دو چیدمان زده\u200cاید مثل نسخه\u200cهای پیشین یک واژه به حساب می\u200cآیند.",
                "در «کلیدهای پایان واژه» تعیین کنید کدام کلیدها واژه را تمام کنند: فاصله، `Enter` و `Tab`. می\u200cتوانید هر سه را با هم روشن کنید؛ با زدن هر کدام که روشن باشد، واژه بررسی می\u200cشود. نشانه\u200cهایی مثل `. ! ?` همیشه واژه را تمام می\u200cکنند.",
                "«رقم\u200cهای فارسی در متن فارسی» (به\u200cطور پیش\u200cفرض خاموش است): وقتی روشن باشد، عددی تا شش رقم که با فاصله، `Enter` یا `Tab` تمام می\u200cکنید و واژهٔ پیش از آن فارسی است، به رقم\u200cهای صفحه\u200cکلید فارسی شما تبدیل می\u200cشود، مثلاً `3.5` به ۳٫۵. ویرگول فقط پیش از سه رقم دقیقاً جداکننده به حساب می\u200cآید (`1,000`). عددی که با صفر شروع شود، ساعت، تاریخ، نشانی، نسخه و هر چه در صفحه\u200cگسترده، ویرایشگر کد و ترمینال تایپ شود همان\u200cطور که تایپ شده می\u200cماند. `Backspace` عدد تبدیل\u200cشده را مثل واژه باز می\u200cکند و رقمی که درست پس از رقم فارسی تایپ شود فارسی است؛ صفحه\u200cکلید فارسی ویندوز رقم لاتین تایپ می\u200cکند و در آن چیزی تغییر نمی\u200cکند.",
                "«جاهای فقط انگلیسی» در زبانهٔ تایپ: `Fennovo` در نوار نشانی مرورگر، کادری که یک نشانی وب در آن است، کادرهای کارت بانکی و رمز عبور و در اصلاح خودکار در ترمینال\u200cها، اجراکننده\u200cها، ابزارهای پایگاه داده، دسترسی از راه دور و برنامه\u200cهای مدیریت رمز عبور، کلیدها را همان\u200cطور که زده\u200cاید می\u200cگذارد. هر کدام را خاموش کنید تا آن\u200cجا هم مثل بقیهٔ جاها با حالت تایپ شما تایپ شود. کادر رمز عبور همیشه محافظت می\u200cشود. خط فرمانی که داخل `Windows Terminal` باز است، مثل `PowerShell`، از تنظیم `Windows Terminal` پیروی می\u200cکند.",
            ],
            Numbered: false),
        [HelpTopic.ManualTyping] = new(
            Title: "تایپ مستقیم فارسی",
            Body: "هر کلید همان لحظه\u200cای که آن را می\u200cزنید حرف فارسی\u200cاش را می\u200cنویسد، درست مثل صفحه\u200cکلید فارسی. در این حالت `Fennovo` آنچه را نوشته\u200cاید هرگز نمی\u200cخواند، جایگزین نمی\u200cکند و پاک نمی\u200cکند.",
            Bullets:
            [
                "`Shift` حرف دوم کلید را می\u200cدهد، مثل صفحه\u200cکلید فارسی: «`آ`» با `Shift+H` و «`ژ`» با `Shift+C`. در چیدمان «استاندارد فارسی»، `Shift+B` نیم\u200cفاصله است. هیچ واژه\u200cنامه\u200cای به کار نمی\u200cرود، پس حرف بزرگ واژه را انگلیسی نگه نمی\u200cدارد.",
                "انگلیسی: در «`Caps Lock` و کلید نگه\u200cداشتن» یک «کلید برای انگلیسی» انتخاب کنید. تا وقتی آن را نگه داشته\u200cاید، یا اگر `Caps Lock` را انتخاب کرده\u200cاید تا وقتی روشن است، کلیدها انگلیسی ساده تایپ می\u200cکنند. `Caps Lock` پیشنهاد می\u200cشود: مثل یک کلید روشن/خاموش کار می\u200cکند، پس هیچ کلید دیگری کارش را از دست نمی\u200cدهد. اگر هیچ کلیدی انتخاب نشده باشد، در این حالت فقط با عوض کردن زبان صفحه\u200cکلید ویندوز یا توقف موقت `Fennovo` می\u200cتوانید انگلیسی بنویسید.",
                "وقتی «حرف اول انگلیسی بعد از فارسی بزرگ شود» روشن است (به\u200cطور پیش\u200cفرض خاموش و کنار کلید نگه\u200cداشتن)، حرف اول کلمهٔ انگلیسی که درست بعد از یک کلمهٔ فارسی با کلید نگه\u200cداشتن تایپ می\u200cشود، حرف بزرگ است؛ نام\u200cهایی که با حرف کوچک نوشته می\u200cشوند (`npm`، `git`) هم بزرگ می\u200cشوند، پس `Backspace` بزنید و حرف را دوباره تایپ کنید، یا با `Shift` خودتان حالت حرف را تعیین کنید.",
                "وقتی «میانبرهای ویندوز از کلید نگه\u200cداشتن استفاده کنند» روشن است (پیش\u200cفرض)، کلید نگه\u200cداشتنی که همراه `Win`، `Ctrl` یا `Alt` زده شود بخشی از میانبر است و به ویندوز می\u200cرسد: وقتی `Shift` سمت چپ کلید نگه\u200cداشتن است، `Win+Shift+S` و `Ctrl+Shift+T` کار می\u200cکنند. اگر اول کلید نگه\u200cداشتن را بزنید، فقط تا وقتی چیزی با آن تایپ نشده به میانبر می\u200cرسد؛ پس `Ctrl+Z` وسط کلمه\u200cای که با نگه\u200cداشتن تایپ می\u200cکنید همچنان واگرد است.",
                "وقتی «کلمهٔ انگلیسی با فاصله\u200cای که با کلید نگه\u200cداشتن زده شود تمام شود» روشن است (پیش\u200cفرض)، فاصله، `Enter` یا `Tab` که وقتی هنوز کلید انگلیسی را نگه داشته\u200cاید زده شود کلمهٔ انگلیسی را تمام می\u200cکند؛ پس کلمه\u200cای که پس از رها کردن کلید تایپ می\u200cکنید دوباره فارسی تایپ می\u200cشود. `Backspace`، کلیدهای جهت\u200cنما یا میانبری که پس از رها کردن زده شود، کلمهٔ نگه\u200cداشته را تا فاصلهٔ بعدی انگلیسی نگه می\u200cدارد.",
                "`Backspace` یک حرف را پاک می\u200cکند. با `Shift`، کلیدهای نشانه همان نشانه\u200cای را تایپ می\u200cکنند که صفحه\u200cکلید فارسی ویندوز می\u200cدهد: حرکت\u200cها و تنوین، ٪، ×، ریال، ویرگول فارسی، گیومه و کروشه\u200cها. رقم\u200cها و دیگر نشانه\u200cها همان\u200cطور که تایپ شده\u200cاند می\u200cمانند.",
                "`Caps Lock` این حالت را متوقف نمی\u200cکند، مگر اینکه کلید نگه\u200cداشتن باشد؛ تا وقتی روشن است هم کلیدها حرف فارسی می\u200cنویسند.",
                "هر کلید حرفی در همهٔ برنامه\u200cها، جز کادرهای محافظت\u200cشده، فارسی می\u200cنویسد؛ میان\u200cبرهای تک\u200cکلیدی بازی\u200cها و ویرایشگرها هم از این قاعده بیرون نیستند. در چنین جاهایی `Fennovo` را موقتاً متوقف کنید.",
            ],
            Numbered: false),
        [HelpTopic.CapsLock] = new(
            Title: "تعویض زبان با `Caps Lock`",
            Body: "در «وقتی `Caps Lock` روشن است» تعیین کنید `Caps Lock` چه کاری بکند.",
            Bullets:
            [
                "«تعویض زبان ویندوز»: با روشن کردن `Caps Lock` زبان ویندوز به زبانی که انتخاب کرده\u200cاید (انگلیسی یا فارسی) عوض می\u200cشود و با خاموش کردنش به زبان دیگر. چیزی اصلاح نمی\u200cشود. اگر انگلیسی را انتخاب کنید، در «نوع حروف انگلیسی» می\u200cتوانید «حروف عادی» یا «حروف بزرگ» را هم برگزینید.",
                "«تایپ مستقیم فارسی تا وقتی روشن است»: تا وقتی `Caps Lock` روشن است، هر کلید همان لحظه حرف فارسی\u200cاش را می\u200cنویسد، درست مثل «تایپ مستقیم فارسی». چیزی خوانده یا جایگزین نمی\u200cشود و `Backspace` یک حرف را پاک می\u200cکند.",
                "در این گزینه، اگر زبان صفحه\u200cکلید ویندوز فارسی باشد، با روشن شدن `Caps Lock` به انگلیسی عوض می\u200cشود و با خاموش شدنش زبان قبلی برمی\u200cگردد.",
                "«اصلاح خودکار تا وقتی روشن است» دیگر در فهرست گزینه\u200cها نیست. نمایه\u200cای که از قبل آن را دارد، همان را با پسوند (قدیمی) نگه می\u200cدارد: تا وقتی `Caps Lock` روشن است، مثل «اصلاح خودکار» کار می\u200cکند و حروف عادی تایپ می\u200cشوند.",
                "هر دو زبان باید از پیش در ویندوز نصب باشند؛ تعویض زبان هیچ زبانی را نصب نمی\u200cکند. زبانی را که نصب نیست، در بخش «صفحه\u200cکلید» با «نصب» اضافه کنید.",
            ],
            Numbered: false),
        [HelpTopic.ShiftSwitch] = new(
            Title: "تعویض زبان با `Shift`",
            Body: "تا وقتی «کلید تعویض» را نگه داشته\u200cاید، با زبان دوم ویندوز تایپ می\u200cکنید و با رها کردنش به زبان اول برمی\u200cگردید. تا وقتی این حالت انتخاب شده است، چیزی اصلاح نمی\u200cشود.",
            Bullets:
            [
                "انتخاب کنید کدام `Shift` زبان را عوض کند. کلید `Shift` دیگری (همان که انتخاب نکرده\u200cاید) کار همیشگی\u200cاش را می\u200cکند؛ پس هنگام نگه\u200cداشتن کلید تعویض هم حروف بزرگ، نشانه\u200cهای انگلیسی مثل `< > ? : \"` و حروف فارسی مثل «`آ`» و «`ژ`» در دسترس\u200cاند.",
                "اگر زبان دوم انگلیسی باشد، نخستین حرف خودبه\u200cخود بزرگ نوشته می\u200cشود و `Caps Lock` مثل همیشه کار می\u200cکند.",
                "هر دو زبان باید از پیش در ویندوز نصب باشند.",
            ],
            Numbered: false),
        [HelpTopic.KeyboardLayout] = new(
            Title: "چیدمان صفحه\u200cکلید فارسی",
            Body: "چیدمانی را انتخاب کنید که تایپ فارسی را با آن یاد گرفته\u200cاید تا هر کلید همان حرفی را بنویسد که انتظار دارید.",
            Bullets:
            [
                "«استاندارد فارسی» همان چیدمان استاندارد ملی (`ISIRI 9147`) است و «فارسی ویندوز» چیدمان قدیمی\u200cتر ویندوز.",
                "«تشخیص چیدمان نصب\u200cشده» از چیدمان فارسی\u200cای استفاده می\u200cکند که در ویندوز نصب است.",
                "اگر حرف\u200cهایی که با `Shift` نوشته می\u200cشوند، مثل «`ژ`» یا «`آ`»، اشتباه درمی\u200cآیند، چیدمان دقیق خودتان را انتخاب کنید.",
                "اگر بیش از یک چیدمان انگلیسی یا فارسی نصب است، در «چیدمان پیش\u200cفرض انگلیسی» و «چیدمان پیش\u200cفرض فارسی» چیدمانی را انتخاب کنید که `Fennovo` به آن می\u200cرود.",
                "اگر زبان انگلیسی یا فارسی در ویندوز نصب نیست، در «چیدمان برای نصب» یکی را انتخاب کنید و «نصب» را بزنید. `Fennovo` آن را بدون نیاز به دسترسی مدیر، برای حساب شما اضافه می\u200cکند.",
            ],
            Numbered: false),
        [HelpTopic.Correcting] = new(
            Title: "اصلاح و بازگردانی",
            Body: "هر تبدیلی را می\u200cتوان با صفحه\u200cکلید اصلاح کرد یا برگرداند.",
            Bullets:
            [
                "در «اصلاح خودکار»، اگر درست پس از واژهٔ تبدیل\u200cشده «تبدیل واژهٔ آخر» (`Ctrl+Alt+Space`) را بزنید، واژه به کلیدهایی که زده بودید برمی\u200cگردد؛ با زدن دوباره، دوباره تبدیل می\u200cشود. `Backspace` یک حرف را پاک می\u200cکند.",
                "«بازگردانی آخرین ترجمه» (`Ctrl+Alt+Z`) آخرین ترجمه را برمی\u200cگرداند. این میان\u200cبر فقط وقتی ثبت می\u200cشود که ترجمه روشن باشد.",
                "«افزودن واژهٔ انتخاب\u200cشده به واژه\u200cنامهٔ شخصی» (`Ctrl+Alt+D`) همان یک واژه\u200cای را که انتخاب کرده\u200cاید، با زبان خودش، ذخیره می\u200cکند و به متن شما دست نمی\u200cزند. اگر چیزی انتخاب نشده باشد همین را می\u200cگوید و هرگز سراغ واژهٔ قبلی\u200cای نمی\u200cرود.",
                "«تبدیل واژهٔ انتخاب\u200cشده» (`Ctrl+Alt+Enter`) همان یک واژهٔ انتخاب\u200cشده را تبدیل می\u200cکند؛ اگر دوباره آن را روی نتیجهٔ دست\u200cنخورده بزنید، دقیقاً متن اصلی برمی\u200cگردد. «تبدیل واژهٔ آخر» (`Ctrl+Alt+Space`) همین کار را با واژهٔ درست پیش از نشانگر می\u200cکند. «بازگردانی آخرین اصلاح دستی» (`Ctrl+Alt+U`) آخرین اصلاح از این دو را برمی\u200cگرداند و آنچه را به واژه\u200cنامهٔ شخصی\u200cتان افزوده بود پس می\u200cگیرد.",
                "این سه فرمان از راه سرویس متن `Fennovo`، که نصب\u200cکننده آن را نصب می\u200cکند، درون همان برنامه\u200cای کار می\u200cکنند که در آن تایپ می\u200cکنید. در کادرهای رمز عبور و فقط\u200cخواندنی، و روی متنی که هنوز در حال ترکیب است، کاری انجام نمی\u200cشود؛ اگر متن در این فاصله جابه\u200cجا یا عوض شده باشد هم چیزی تغییر نمی\u200cکند.",
                "«تبدیل واژه\u200cهای خارج از واژه\u200cنامه» (`Ctrl+Alt+N`) در این نسخه در دسترس نیست و ثبت نمی\u200cشود.",
            ],
            Numbered: false),
        [HelpTopic.Dictionary] = new(
            Title: "واژه\u200cنامه\u200cها و یادگیری",
            Body: "`Fennovo` با سه چیز جدا کار می\u200cکند: «واژه\u200cنامهٔ پایه»، «واژه\u200cنامهٔ شخصی» و «صف بازبینی واژه\u200cها».",
            Bullets:
            [
                "«واژه\u200cنامهٔ پایه»: واژه\u200cهای فارسی و انگلیسی\u200cای که همراه برنامه می\u200cآیند. فقط\u200cخواندنی است و با به\u200cروزرسانی برنامه تازه می\u200cشود؛ هیچ کاری از شما آن را تغییر نمی\u200cدهد.",
                "«واژه\u200cنامهٔ شخصی»: واژه\u200cهایی که پذیرفته\u200cاید، هر کدام با زبان خودش، فارسی یا انگلیسی. در نمایهٔ شما نگه\u200cداری می\u200cشود و با به\u200cروزرسانی از بین نمی\u200cرود. هنگام تشخیص، کنار واژه\u200cنامهٔ پایه و با همان قاعده\u200cهای حالت و اولویت به کار می\u200cرود؛ افزودن یک واژه تضمین نمی\u200cکند که در هر ویرایشگری تبدیل شود. حذف واژه\u200cای از واژه\u200cنامهٔ شخصی، همان واژه را از واژه\u200cنامهٔ پایه حذف نمی\u200cکند.",
                "«صف بازبینی واژه\u200cها»: واژه\u200cهایی که پس از یک اصلاح تأییدشده پیشنهاد شده\u200cاند و منتظر تصمیم شما هستند. پیشنهاد تا وقتی آن را نپذیرید بر تشخیص اثری ندارد. با پذیرفتن، واژه به واژه\u200cنامهٔ شخصی افزوده می\u200cشود و با رد کردن، از صف بیرون می\u200cرود. برای دور زدن صف، «افزودن خودکار اصلاح\u200cهای تأییدشده به واژه\u200cنامهٔ شخصی» را روشن کنید.",
                "واژه\u200cهای خودتان را با «افزودن واژه\u200cها» اضافه کنید، یا متن انتخاب\u200cشده را با `Ctrl+Alt+D` بیفزایید. «وارد کردن» یک فایل `JSON`، `CSV` یا `TXT` را با واژه\u200cنامهٔ شخصی ادغام می\u200cکند و نشان می\u200cدهد چند واژه افزوده شد، چند واژه از پیش بود، چند واژه در واژه\u200cنامهٔ پایه بود و چند واژه نامعتبر بود. «صادر کردن» فقط واژه\u200cهای شخصی را همراه زبان هر واژه می\u200cنویسد.",
            ],
            Numbered: false),
        [HelpTopic.TextDirection] = new(
            Title: "متن ترکیبی، جهت و مبلغ",
            Body: "`Fennovo` فارسی و انگلیسی را به ترتیب درست نگه می\u200cدارد.",
            Bullets:
            [
                "«اصلاح خودکار» جهت بند را فقط پس از تبدیل یک واژهٔ فارسی راست\u200cبه\u200cچپ می\u200cکند. «تایپ مستقیم فارسی» هرگز جهت بند را عوض نمی\u200cکند.",
                "«پایدار نگه\u200cداشتن متن ترکیبی فارسی و انگلیسی» ترتیب واژه\u200cها و نشانه\u200cها را در ویرایشگرهایی که میان\u200cبر جهت ویندوز را نادیده می\u200cگیرند درست نگه می\u200cدارد. این گزینه بند راست\u200cبه\u200cچپ را فقط یک بار، با یک نشانهٔ نامرئی جهت یونیکد در آغاز آن، علامت می\u200cزند و هرگز آن را نمی\u200cبندد؛ `Enter` چیزی نمی\u200cافزاید و بند بعدی نشانهٔ خودش را می\u200cگیرد. در «تایپ مستقیم فارسی» و «تعویض زبان با `Shift`» این نشانه پیش از نخستین حرف فارسی می\u200cآید. برای کد برنامه\u200cنویسی یا فایل\u200cهای داده آن را خاموش کنید؛ در این صورت هیچ نشانهٔ جهتی افزوده نمی\u200cشود.",
                "در «اصلاح خودکار»، اگر بند با متن کوتاه و سادهٔ انگلیسی\u200cای شروع شود که همین حالا تایپ کرده\u200cاید، مثل `github`، همان آغاز پشت نشانه دوباره تایپ می\u200cشود تا سطر راست\u200cبه\u200cچپ خوانده شود، مگر اینکه ویرایشگر آن را متفاوت با کلیدهایی که زده\u200cاید نشان دهد. این آغاز هرگز دوباره تایپ نمی\u200cشود اگر ویرایشگر خودش متن را اصلاح کند، در `Word`، `Notepad` یا پنجرهٔ خط فرمان، یا وقتی تصحیح خودکار ویندوز برای صفحه\u200cکلید سخت\u200cافزاری روشن است: در این حالت نشانه پیش از واژهٔ فارسی می\u200cآید و ممکن است بند چپ\u200cبه\u200cراست بماند.",
                "«قالب\u200cبندی مبلغ\u200cهای تومان و ریال» وقتی کار می\u200cکند که «اصلاح خودکار» واژهٔ «`تومان`» یا «`ریال`» را که با کلیدهای انگلیسی (`j,lhk` یا `vdhg`) تایپ شده، هنگام زدن فاصله، `Enter`، `Tab` یا یک نشانهٔ نگارشی تبدیل کند؛ گزینه\u200cهای `Caps Lock` که واژهٔ تمام\u200cشده را تبدیل می\u200cکنند هم همین\u200cطورند. در این صورت عددی که درست پیش از واحد تایپ شده و فقط با فاصله از آن جداست، با رقم فارسی و جداکنندهٔ هزارگان نوشته می\u200cشود، مثل «`۱٬۰۰۰ تومان`». عددی که به نویسهٔ دیگری چسبیده باشد (تاریخ، ساعت یا `code-1000`) دست نمی\u200cخورد؛ عددی هم که پیش از آنکه در متن کلیک کنید در متن بوده همان\u200cطور می\u200cماند. واحدی که با صفحه\u200cکلید فارسی تایپ شود و واژه\u200cهایی مثل «`هزار تومان`»، «`میلیون`» یا «`ت`» هیچ\u200cوقت قالب\u200cبندی نمی\u200cشوند. در «تایپ مستقیم فارسی» و با «تبدیل واژهٔ آخر» هم هیچ مبلغی قالب\u200cبندی نمی\u200cشود. هر جا `Backspace` واژهٔ تبدیل\u200cشده را باز کند، پس از مبلغ فقط واحد را باز می\u200cکند و عدد قالب\u200cبندی\u200cشده می\u200cماند.",
            ],
            Numbered: false),
        [HelpTopic.Translation] = new(
            Title: "ترجمه و حریم خصوصی",
            Body: "متن انتخاب\u200cشده را بدون بیرون رفتن از برنامه\u200cای که در آن کار می\u200cکنید ترجمه کنید.",
            Bullets:
            [
                "«فعال بودن میان\u200cبر ترجمه» را روشن کنید، «سرویس ترجمه» و «زبان مقصد» را برگزینید، متن را انتخاب کنید و «ترجمهٔ متن انتخاب\u200cشده» (`Ctrl+Alt+T`) را بزنید. متن فقط وقتی جایگزین می\u200cشود که همان متن هنوز در همان برنامه انتخاب شده باشد.",
                "«ترجمه روی دستگاه» پس از یک بار دریافت مدل، متن را روی همین رایانه نگه می\u200cدارد.",
                "`Azure Translator` با کلید `Azure` خودتان و اتصال اینترنت کار می\u200cکند و فقط متن انتخاب\u200cشده را می\u200cفرستد. کلید در `Windows Credential Manager` نگه\u200cداری می\u200cشود.",
                "پیام نتیجه می\u200cگوید چه شد: ترجمه فقط وقتی انجام\u200cشده اعلام می\u200cشود که `Fennovo` آن را از ویرایشگر بازخوانده باشد؛ اگر ترجمه فرستاده شد ولی بازخوانی نشد، پیام می\u200cگوید تأیید نشده است، پس ویرایشگر را بررسی کنید؛ و اگر هیچ چیز تغییر نکرده باشد، پیام دلیل رد شدن را می\u200cگوید.",
                "تا 15 ثانیه پس از یک ترجمهٔ تأییدشده، «بازگردانی آخرین ترجمه» (`Ctrl+Alt+Z`) متن اصلی را برمی\u200cگرداند، به شرط آنکه «امکان بازگردانی با میان\u200cبر «بازگردانی آخرین ترجمه»» روشن باشد. فقط ترجمه\u200cای جایگزین می\u200cشود که ویرایشگر هنوز کنار نشانگر نشان می\u200cدهد.",
                "«استفاده از کلیپ\u200cبورد جایی که ویرایشگر خواندنی نیست»: برخی ویرایشگرها را نمی\u200cتوان مستقیم خواند. با روشن بودن این گزینه، متن انتخاب\u200cشده کپی و ترجمه جای\u200cگذاری می\u200cشود؛ این کپی به تاریخچهٔ کلیپ\u200cبورد و همگام\u200cسازی ابری نمی\u200cرود و متن قبلی کلیپ\u200cبورد برمی\u200cگردد. با خاموش بودن آن، چنین انتخاب\u200cهایی رد می\u200cشوند و به کلیپ\u200cبورد دست زده نمی\u200cشود.",
                "اگر «زبان مقصد» «خودکار (فارسی ↔ انگلیسی)» باشد، متنی که بیشترش فارسی یا عربی است به انگلیسی و هر متن دیگری به فارسی ترجمه می\u200cشود؛ پس یک میان\u200cبر برای هر دو جهت کافی است. متنی که هیچ حرفی ندارد، مثلاً فقط عدد، به انگلیسی می\u200cرود. برای ترجمهٔ همهٔ متن\u200cها به یک زبان، به جای آن همان زبان را برگزینید.",
                "تا وقتی ترجمه در جریان است، پیامی آن را نشان می\u200cدهد. برای توقف، همان میان\u200cبر ترجمه را دوباره بزنید یا در پیام «لغو» را بزنید؛ ترجمهٔ لغوشده هیچ چیز را تغییر نمی\u200cدهد. ترجمه\u200cای که بیش از 120 ثانیه طول بکشد خودبه\u200cخود متوقف می\u200cشود.",
                "«ترجمهٔ متن کلیپ\u200cبورد» (`Ctrl+Alt+Shift+T`) متن روی کلیپ\u200cبورد را ترجمه می\u200cکند و ترجمه را دوباره روی کلیپ\u200cبورد می\u200cگذارد، بی\u200cآنکه به متنی که ویرایش می\u200cکنید دست بزند؛ پس در هر برنامه\u200cای و برای چند خط با هم کار می\u200cکند. ترجمه به تاریخچهٔ کلیپ\u200cبورد و همگام\u200cسازی ابری نمی\u200cرود؛ آن را هر جا لازم دارید جای\u200cگذاری کنید. این ترجمه بازگرداندنی نیست: اگر متن اصلی را لازم دارید، دوباره آن را کپی کنید.",
                "اگر `Azure Translator` پاسخ دهد که سهمیه یا محدودیت نرخ پر شده یا موقتاً در دسترس نیست، `Fennovo` به اندازه\u200cای که `Azure` می\u200cخواهد، تا چند ثانیه، صبر می\u200cکند و دوباره تلاش می\u200cکند؛ حداکثر سه بار، و سپس به شما خبر می\u200cدهد.",
                "«بارگذاری مدل هنگام شروع `Fennovo`» (فقط برای ترجمهٔ روی دستگاه؛ به\u200cطور پیش\u200cفرض خاموش) مدل دریافت\u200cشده را یک بار پس از شروع برنامه یا پس از روشن کردن این گزینه در پس\u200cزمینه بارگذاری می\u200cکند تا نخستین ترجمه منتظر آن نماند؛ مدل سپس تا وقتی `Fennovo` اجرا می\u200cشود در حافظه می\u200cماند. «لغو دریافت» دریافت مدل را متوقف می\u200cکند.",
            ],
            Numbered: false),
        [HelpTopic.Fonts] = new(
            Title: "قلم تایپ و قلم برنامه\u200cها",
            Body: "قلم فارسی دلخواهتان را قلم پیش\u200cفرض برنامه\u200cهای پشتیبانی\u200cشده کنید.",
            Bullets:
            [
                "«قلم تایپ» را انتخاب کنید، برنامه\u200cها را برگزینید و «اعمال قلم» را بزنید. فقط برنامه\u200cهای پشتیبانی\u200cشده\u200cای در فهرست می\u200cآیند که روی این رایانه نصب\u200cاند.",
                "این برنامه\u200cها مستقیم تغییر می\u200cکنند: `Microsoft Word` (سندهای تازه)؛ `Edge` و `Chrome` (همراه نسخه\u200cهای `Beta`، `Dev` و `Canary`)، `Brave`، `Vivaldi`، `Opera` و `Firefox` (صفحه\u200cهای بدون قلم اختصاصی)؛ `Thunderbird` (قلم\u200cهای پیام)؛ `Visual Studio Code` (قلم ویرایشگر)؛ `Windows Terminal` (همهٔ نمایه\u200cها). `Notepad`، `Outlook` و `LibreOffice Writer` با وضعیت «تنظیم دستی» در فهرست می\u200cآیند: قلم را در خود آن برنامه تنظیم کنید.",
                "قلمی را انتخاب کنید که در ویندوز نصب است: برنامهٔ دیگر نمی\u200cتواند از قلمی که پیدا نمی\u200cکند استفاده کند، پس `Fennovo` قلم نصب\u200cنشده را اعمال نمی\u200cکند و `Shabnam FD` نصب\u200cشده را به جایش پیشنهاد می\u200cدهد. نصب\u200cکنندهٔ `Fennovo` قلم\u200cهای `Shabnam` و `Shabnam FD` را نصب می\u200cکند.",
                "پیش از اعمال، همهٔ پنجره\u200cهای مرورگر را ببندید. پس از آن، وضعیت مرورگر می\u200cگوید قلم تنظیم شده است، نه اعمال: مرورگر این قلم را فقط در صفحه\u200cهایی به کار می\u200cبرد که قلم خودشان را تعیین نکرده\u200cاند و بیشتر وب\u200cسایت\u200cها قلم خودشان را دارند. «نمایش در مرورگر» صفحه\u200cای بدون قلم اختصاصی باز می\u200cکند تا قلمی را که مرورگر اکنون به کار می\u200cبرد ببینید. `Firefox` و `Thunderbird` باید دوباره باز شوند.",
                "اگر برنامه\u200cای تنظیم را برگرداند (مرورگری که تنظیمات خودش را ذخیره می\u200cکند، همگام\u200cسازی، یا تغییری که خودتان در برنامه دادید)، وضعیت آن برنامه همین را می\u200cگوید و پیامی نامش را می\u200cآورد: قلم را دوباره اعمال کنید. «به\u200cروزرسانی فهرست برنامه\u200cها» سبک `Normal` را هم از `Word` بسته می\u200cپرسد.",
                "«بازگرداندن تنظیم قبلی» تنظیم پیشین هر برنامه را دقیقاً برمی\u200cگرداند.",
                "پیام\u200cرسان\u200cهایی مثل `WhatsApp` و `Telegram` تنظیم قلمی ندارند که برنامهٔ دیگری بتواند تغییرش دهد.",
            ],
            Numbered: false),
        [HelpTopic.Shortcuts] = new(
            Title: "میان\u200cبرهای صفحه\u200cکلید",
            Body: "هر میان\u200cبر را می\u200cتوان در «تنظیمات › میان\u200cبرها» تغییر داد؛ اینکه هر کدام کجا کار می\u200cکند در بخش خودش آمده است.",
            Bullets:
            [
                "هر میان\u200cبر ترکیبی از `Ctrl`، `Alt` یا `Shift` با یک کلید دیگر است. کلید `Windows` به کار نمی\u200cرود تا میان\u200cبرهای خود ویندوز دست\u200cنخورده بمانند.",
                "میان\u200cبری که برای دو فرمان تعریف شده باشد گزارش می\u200cشود و ذخیره نمی\u200cشود؛ میان\u200cبری هم که برنامهٔ دیگری پیش\u200cتر در ویندوز ثبت کرده است. «تبدیل واژهٔ انتخاب\u200cشده»، «تبدیل واژهٔ آخر» و «بازگردانی آخرین اصلاح دستی» از راه سرویس متن `Fennovo` کار می\u200cکنند، پس اگر برنامهٔ دیگری همان میان\u200cبر را برای خودش داشته باشد، این تداخل تشخیص داده نمی\u200cشود.",
                "ترکیبی که فقط از کلیدهای کمکی ساخته شده باشد، مثل `Alt+Shift`، در اختیار ویندوز است و زبان صفحه\u200cکلید را عوض می\u200cکند.",
                "«توقف یا ادامهٔ تایپ» (به\u200cطور پیش\u200cفرض `Ctrl+Alt+P`) در همهٔ برنامه\u200cها، حتی وقتی `Fennovo` متوقف است، کار می\u200cکند. همان کاری را می\u200cکند که دکمهٔ توقف در پنجرهٔ اصلی و گزینهٔ توقف تایپ در منوی ناحیهٔ اعلان می\u200cکنند. تا وقتی `Fennovo` متوقف است به هیچ کلیدی دست نمی\u200cزند: صفحه\u200cکلید مثل خود ویندوز کار می\u200cکند و نشان ناحیهٔ اعلان کم\u200cرنگ می\u200cشود و راهنمای آن نشان می\u200cدهد که `Fennovo` متوقف است. توقف تا ادامه می\u200cماند، حتی پس از راه\u200cاندازی دوباره.",
            ],
            Numbered: false),
        [HelpTopic.StartupAndUpdates] = new(
            Title: "اجرا با ویندوز و به\u200cروزرسانی",
            Body: "`Fennovo` بی\u200cسروصدا در ناحیهٔ اعلان ویندوز کار می\u200cکند.",
            Bullets:
            [
                "«اجرا هنگام شروع ویندوز» `Fennovo` را هنگام ورود به ویندوز در ناحیهٔ اعلان باز می\u200cکند.",
                "با بستن پنجره، `Fennovo` بسته نمی\u200cشود. برای باز کردن دوباره، توقف یا ادامهٔ تایپ، یا خروج، از نماد آن در ناحیهٔ اعلان استفاده کنید.",
                "«بررسی به\u200cروزرسانی هنگام شروع» حدود یک دقیقه و نیم پس از اجرای `Fennovo`، و حداکثر روزی یک بار، اطلاعات انتشار `Fennovo` را از راه اتصال امن می\u200cخواند. اگر شبکه هنوز آماده نباشد، ده دقیقه بعد یک بار دیگر تلاش می\u200cکند. «بررسی به\u200cروزرسانی» همان لحظه بررسی می\u200cکند. هر دو، همراه با «کانال انتشار»، در «تنظیمات › عمومی › به\u200cروزرسانی» هستند.",
                "وقتی نسخهٔ تازه\u200cتری منتشر شده باشد، یک اعلان ویندوز و یک پیام در پنجرهٔ برنامه خبر می\u200cدهند؛ با کلیک روی اعلان، «تنظیمات › عمومی › به\u200cروزرسانی» باز می\u200cشود. تا شما کلیک نکنید، چیزی دریافت یا نصب نمی\u200cشود. همان\u200cجا «به\u200cروزرسانی» نصب\u200cکننده را دریافت می\u200cکند و آن را با اطلاعات انتشار امضاشدهٔ ناشر می\u200cسنجد؛ فایلی که مطابقت نداشته باشد حذف می\u200cشود و هرگز اجرا نمی\u200cشود. سپس «نصب و بازکردن دوبارهٔ `Fennovo`» آن را اجرا می\u200cکند: `Fennovo` بسته می\u200cشود، به\u200cروزرسانی نصب می\u200cشود و `Fennovo` خودش دوباره باز می\u200cشود. ویندوز یک بار اجازه می\u200cپرسد و شاید ناشر را ناشناس بنامد، چون نصب\u200cکننده با گواهی امضای کد امضا نشده است. «دیدن صفحهٔ انتشار» صفحهٔ انتشار را باز می\u200cکند که می\u200cتوانید نصب\u200cکننده را از آن\u200cجا هم دریافت و خودتان اجرا کنید.",
                "وقتی `Fennovo` پس از به\u200cروزرسانی دوباره باز می\u200cشود، می\u200cگوید به نسخهٔ تازه به\u200cروز شد، و اگر هنگام کلیک پنجره\u200cاش باز بود، آن را نشان می\u200cدهد. اگر به\u200cروزرسانی کامل نشده باشد (اجازه داده نشد، نصب لغو شد یا ناموفق بود، یا رایانه در میانهٔ آن دوباره راه\u200cاندازی شد)، `Fennovo` همین را می\u200cگوید: «بازکردن گزارش نصب» نشان می\u200cدهد چه پیش آمد، و «تلاش دوباره» نصب\u200cکنندهٔ دریافت\u200cشده را پس از بررسی دوباره نصب می\u200cکند. نصب\u200cکننده، گزارش آن و دریافت نیمه\u200cکاره در `%LOCALAPPDATA%\\SmartInput\\Updates` نگه داشته می\u200cشوند: نصب\u200cکننده پس از نصب شدن نسخه\u200cاش حذف می\u200cشود، و دریافت نیمه\u200cکاره و گزارش\u200cهای نصب پس از 14 روز.",
                "نسخه\u200cهای آزمایشی هرگز به\u200cعنوان به\u200cروزرسانی پیشنهاد نمی\u200cشوند.",
                "ناشر `Fennovo` اطلاعات انتشار را امضا می\u200cکند. از زمانی که این نسخه از `Fennovo` کلید ناشر را داشته باشد، پیش از نشان دادن هر نسخه، آن امضا و تاریخ اطلاعات را بررسی می\u200cکند: اگر بررسی ناموفق باشد، «تنظیمات › عمومی › به\u200cروزرسانی» می\u200cگوید اطلاعات به\u200cروزرسانی تأیید نشد، امضا ندارد یا قدیمی است، و چیزی پیشنهاد نمی\u200cکند. نشانی به\u200cروزرسانی\u200cای که خودتان وارد می\u200cکنید باید همان فایل ناشر را بی\u200cتغییر ارائه کند.",
            ],
            Numbered: false),
        [HelpTopic.Troubleshooting] = new(
            Title: "رفع اشکال",
            Body: "بیشتر مشکل\u200cها راه\u200cحل ساده\u200cای دارند.",
            Bullets:
            [
                "هیچ واژه\u200cای تبدیل نمی\u200cشود: بررسی کنید پایین نوار کناری «فعال · توقف» نوشته شده باشد، زبان ویندوز `English (US)` باشد و «حالت تایپ» «اصلاح خودکار» یا «تایپ مستقیم فارسی» باشد.",
                "واژهٔ فارسی با حروف انگلیسی می\u200cماند: واژه را به واژه\u200cنامهٔ شخصی بیفزایید.",
                "واژه\u200cای انگلیسی تبدیل شد: بی\u200cدرنگ «تبدیل واژهٔ آخر» (`Ctrl+Alt+Space`) را بزنید تا کلیدهایی که زده بودید برگردند، و واژه را با زبان انگلیسی به واژه\u200cنامهٔ شخصی بیفزایید.",
                "کادرهای رمز عبور، نوار نشانی مرورگرها و برنامه\u200cهایی که با دسترسی مدیر اجرا می\u200cشوند محافظت\u200cشده\u200cاند یا نمی\u200cتوان متنشان را تغییر داد.",
                "ترتیب واژه\u200cها به هم می\u200cریزد: «پایدار نگه\u200cداشتن متن ترکیبی فارسی و انگلیسی» را روشن نگه دارید یا از فرمان راست\u200cبه\u200cچپ خود ویرایشگر استفاده کنید.",
                "گزارش مشکل: در «تنظیمات › عمومی › عیب\u200cیابی»، «حالت اشکال\u200cزدایی» را روشن کنید، کاری را که درست انجام نشد تکرار کنید و لاگ را از «باز کردن پوشهٔ لاگ» یا یک گزارش ذخیره\u200cشده را بفرستید. این لاگ واژه\u200cهایی را که تایپ می\u200cکنید همراه با تصمیم و کار برنامه ثبت می\u200cکند، و نیز نمونه\u200cهایی از متنی که ویرایشگر پیش از نشانگر نشان داده، نام برنامه، عنوان پنجره و کادری که در آن تایپ کرده\u200cاید، تنظیمات فعال، تغییرهای چیدمان صفحه\u200cکلید و رکوردهای پیرامون هر خطا (هر واژه در فایل نوشته می\u200cشود و هر 10 دقیقه خلاصه\u200cای برای هر برنامه؛ تا یک روز کامل، هشت فایل 8 مگابایتی، نگه داشته می\u200cشود). فرستادن آن این متن\u200cها را در اختیار گیرنده می\u200cگذارد، پس تا روشن است رمز عبور یا متن خصوصی تایپ نکنید. درست پس از رخ دادن مشکل و پیش از هر کار دیگری، «گزارش مشکل تایپ اخیر» را بزنید. با خاموش کردن حالت اشکال\u200cزدایی، لاگ موقت و سابقهٔ اخیر پاک می\u200cشوند و فقط گزارش\u200cهای ذخیره\u200cشده می\u200cمانند.",
            ],
            Numbered: false),
        [HelpTopic.InterfaceLanguage] = new(
            Title: "زبان برنامه",
            Body: "«زبان برنامه» در «تنظیمات › عمومی» زبان پنجره، منوی ناحیهٔ اعلان و پیام\u200cهای `Fennovo` را همان لحظه بین انگلیسی و فارسی عوض می\u200cکند؛ تایپ در هر دو زبان یکسان کار می\u200cکند. «راهنما» کلید انگلیسی/فارسی خودش را دارد.",
            Bullets:
            [
                "زبان همان لحظه و بدون اجرای دوبارهٔ برنامه عوض می\u200cشود و برای اجرای بعدی هم می\u200cماند. تایپ، تبدیل و میان\u200cبرهای شما در هر دو زبان دقیقاً همان\u200cطور کار می\u200cکنند.",
                "در فارسی هم نام محصول\u200cها، برنامه\u200cها و قلم\u200cها، کلیدهایی مثل `Caps Lock` و مسیرها با حروف لاتین می\u200cمانند. پنجره\u200cهای خود ویندوز، مثل پنجرهٔ انتخاب فایل، از زبان نمایش ویندوز پیروی می\u200cکنند.",
                "«راهنما» به زبان برنامه باز می\u200cشود. برای خواندن نام\u200cهای انگلیسی، مثلاً هنگام گزارش مشکل، «راهنما» را به انگلیسی ببرید یا بخش واژه\u200cنامهٔ اصطلاحات را بخوانید که نام هر تنظیم را به هر دو زبان آورده است.",
            ],
            Numbered: false),
        [HelpTopic.Glossary] = new(
            Title: "واژه\u200cنامهٔ اصطلاحات",
            Body: "نام تنظیم\u200cها و فرمان\u200cها به فارسی و انگلیسی. با این فهرست می\u200cتوانید راهنما یا پاسخی را که به زبان دیگر نوشته شده است دنبال کنید.",
            Bullets: [],
            Numbered: false),
    };
}
