/*
 * Holds the user-facing message text as two static tables, English and Persian, keyed by
 * MessageKey, and resolves a key to text through TextCatalog. Get without a language passes
 * TextCatalog.Language to the two-argument Get, which hands the key, the language and both tables
 * to TextCatalog.Lookup. Format and FormatIn first fetch the template with that same Get and then
 * pass it, the caller's values and a flag that is true only for UiLanguage.Persian to
 * TextCatalog.Format. Table returns the Persian dictionary for UiLanguage.Persian and the English
 * one for any other value. Both tables are built once at type initialization, and no code here
 * changes them afterwards.
 */
namespace SmartInput.Core.Text.Localization;

using SmartInput.Core.Settings;

/// <summary>The application's plain messages, in both shipped languages, behind one lookup.</summary>
public static class MessageText
{
    /// <summary>
    /// Built with indexer assignments, so a key written twice keeps its last value and raises no
    /// error. Templates use composite-format slots such as {0} and {1}. FormatIn passes the same
    /// values array to whichever language's template it picks, so a key's slots should mean the
    /// same values in both tables. For example, ShortcutsSomeNotRegistered takes the count as {0}
    /// and the list as {1} in English and in Persian. Table exposes this dictionary directly, typed
    /// only as read-only, and shows it for every language that is not Persian.
    /// </summary>
    private static readonly Dictionary<MessageKey, string> English = new()
    {
        [MessageKey.StartupStartsHidden] = "Starts hidden in the notification area when you sign in.",
        [MessageKey.StartupThroughInstaller] = "Starts with Windows through the installer startup option.",
        [MessageKey.StartupOff] = "Does not start with Windows.",
        [MessageKey.StartupOlderInstallation] = "The startup entry points to an older installation. Turn startup on to repair it.",
        [MessageKey.StartupStatusUnreadable] = "Windows startup status could not be read for this user.",
        [MessageKey.StartupEnableFailed] = "Fennovo could not enable Windows startup for this user.",
        [MessageKey.StartupDisableNeedsPermission] = "Windows startup is managed by the installer and could not be disabled without permission.",
        [MessageKey.StartupNotAccepted] = "Windows did not accept the startup registration.",
        [MessageKey.StartupEntryStillActive] = "A Windows or installer startup entry is still active.",
        [MessageKey.ShortcutsNoneRegistered] = "No keyboard shortcut could be registered: {0}.",
        [MessageKey.ShortcutsOneNotRegistered] = "One shortcut could not be registered: {0}.",
        [MessageKey.ShortcutsSomeNotRegistered] = "{0} shortcuts could not be registered: {1}.",
        [MessageKey.ShortcutsOthersWork] = "The other shortcuts are working.",
        [MessageKey.ShortcutsChooseDifferentKeys] = "Choose different keys in Settings > Shortcuts.",
        [MessageKey.ShortcutsCauseMixed] = "They are either already in use or not a valid combination.",
        [MessageKey.ShortcutCauseTaken] = "It is used by another application.",
        [MessageKey.ShortcutsCauseTaken] = "They are used by other applications.",
        [MessageKey.ShortcutCauseDuplicate] = "It repeats another Fennovo shortcut.",
        [MessageKey.ShortcutsCauseDuplicate] = "They repeat other Fennovo shortcuts.",
        [MessageKey.ShortcutCauseInvalid] = "It is not a valid key combination.",
        [MessageKey.ShortcutsCauseInvalid] = "They are not valid key combinations.",
        [MessageKey.UpdateUrlInvalid] = "Enter a complete HTTPS update URL.",
        [MessageKey.UpdateInstalledVersionInvalid] = "The installed application version is invalid.",
        [MessageKey.UpdateHttpStatus] = "The update service returned HTTP {0}.",
        [MessageKey.UpdateFormatUnsupported] = "The update information format is not supported.",
        [MessageKey.UpdateNoValidRelease] = "No valid release is listed in the update service.",
        [MessageKey.UpdateUpToDate] = "Fennovo {0} is up to date.",
        [MessageKey.UpdateAvailable] = "Fennovo {0} is available.",
        [MessageKey.UpdateTimedOut] = "The update check timed out.",
        [MessageKey.UpdateCheckFailed] = "Updates could not be checked right now.",
        [MessageKey.UpdateManifestUnsigned] = "The update information is not signed and cannot be trusted.",
        [MessageKey.UpdateManifestSignatureInvalid] = "The update information could not be verified.",
        [MessageKey.UpdateManifestExpired] = "The update information is out of date. Try again later.",
        [MessageKey.UpdateManifestReplayed] = "The update information is older than what Fennovo has already seen.",
        [MessageKey.TranslationBusy] = "Translation is busy",
        [MessageKey.TranslationAlreadyRunning] = "Translation is already running",
        [MessageKey.TranslationOff] = "Translation is off",
        [MessageKey.TranslationProtectedField] = "Translation is unavailable in protected fields",
        [MessageKey.TranslationSelectText] = "Select text to translate",
        [MessageKey.TranslationSelectionTooLong] = "Selection is longer than {0} characters",
        [MessageKey.TranslationAddAzureKey] = "Add your Azure Translator API key in Settings",
        [MessageKey.TranslationSetUpLocalModel] = "Set up the local model in Settings",
        [MessageKey.TranslationUnsafeFormat] = "The model returned an unsafe translation format",
        [MessageKey.TranslationSelectionChanged] = "Selection changed; original text was kept",
        [MessageKey.TranslationDone] = "Translated to {0}",
        [MessageKey.TranslationFailed] = "Translation failed",
        [MessageKey.TranslationUndoOff] = "Translation undo is disabled",
        [MessageKey.TranslationNothingRecentToUndo] = "No recent translation to undo",
        [MessageKey.TranslationRestored] = "Translation restored to the original text",
        [MessageKey.CloudTranslationUnavailable] = "Cloud translation is unavailable",
        [MessageKey.LocalTranslationUnavailable] = "Local translation is unavailable",
        [MessageKey.NoTranslationToUndo] = "No translation to undo",
        [MessageKey.AzureConfigured] = "Azure Translator is configured",
        [MessageKey.AzureAddKey] = "Add your Azure Translator API key",
        [MessageKey.AzureRejectedKey] = "Azure Translator rejected the API key or region",
        [MessageKey.AzureQuotaReached] = "Azure Translator quota or rate limit reached",
        [MessageKey.AzureHttpStatus] = "Azure Translator returned HTTP {0}",
        [MessageKey.AzureSaveKeyFirst] = "Save an Azure Translator API key first",
        [MessageKey.AzureConnectionVerified] = "Connection verified. The API key and region are valid.",
        [MessageKey.AzureUnreachable] = "Azure could not be reached. Check the internet connection.",
        [MessageKey.AzureNotVerified] = "The Azure connection could not be verified.",
        [MessageKey.AzureRegionInvalid] = "Enter {0} or the Azure location code, for example {1}.",
        [MessageKey.LocalModelReady] = "Ready for offline translation",
        [MessageKey.LocalModelSetupRequired] = "Model setup required",
        [MessageKey.LocalRuntimeAccessDenied] = "Local AI runtime access was denied",
        [MessageKey.LocalModelCatalogUnavailable] = "Local model catalog is unavailable",
        [MessageKey.LocalModelUnavailable] = "Local AI model is unavailable",
        [MessageKey.LanguageEnglish] = "English",
        [MessageKey.LanguagePersian] = "Persian / Farsi",
        [MessageKey.LanguageArabic] = "Arabic",
        [MessageKey.LanguageUrdu] = "Urdu",
        [MessageKey.LanguageFrench] = "French",
        [MessageKey.LanguageGerman] = "German",
        [MessageKey.LanguageSpanish] = "Spanish",
        [MessageKey.LanguageTurkish] = "Turkish",
        [MessageKey.LanguageRussian] = "Russian",
        [MessageKey.LanguageChineseSimplified] = "Chinese (Simplified)",
        [MessageKey.LanguageJapanese] = "Japanese",
        [MessageKey.LanguageKorean] = "Korean",
        [MessageKey.LanguageHindi] = "Hindi",
        [MessageKey.ModelBalanced] = "Balanced",
        [MessageKey.ModelBalancedSize] = "about 1.8 GB",
        [MessageKey.ModelBalancedSummary] = "Recommended quality and speed",
        [MessageKey.ModelCompact] = "Compact",
        [MessageKey.ModelCompactSize] = "about 0.8 GB",
        [MessageKey.ModelCompactSummary] = "Faster with lower translation quality",
        [MessageKey.ModelQuality] = "Quality",
        [MessageKey.ModelQualitySize] = "about 6.2 GB",
        [MessageKey.ModelQualitySummary] = "Higher quality with greater hardware demand",
        [MessageKey.LayoutPersianStandard] = "Persian (Standard)",
        [MessageKey.LayoutPersian] = "Persian",
        [MessageKey.LayoutEnglishUs] = "English (United States) - US",
        [MessageKey.LayoutEnglishUsInternational] = "English (United States) - United States-International",
        [MessageKey.LayoutNotInstalledByWindows] = "Windows did not install {0}. Add it in Settings > Time & language > Language & region.",
        [MessageKey.LayoutInstallUnsupported] = "This version of Windows cannot install layouts from Fennovo. Add {0} in Settings > Time & language > Language & region.",
        [MessageKey.LayoutInstalled] = "{0} is installed.",
        [MessageKey.LayoutAddedAfterSignIn] = "{0} was added. It appears after you sign out and back in.",
        [MessageKey.FontScopeWebFallback] = "Pages without their own font",
        [MessageKey.FontScopeEditor] = "Editor font",
        [MessageKey.FontScopeMessages] = "Message fonts",
        [MessageKey.FontScopeAllProfiles] = "All profiles",
        [MessageKey.FontScopeNewEmail] = "New email messages",
        [MessageKey.FontScopeNewDocuments] = "New documents",
        [MessageKey.FontStatusNotInstalled] = "Not installed",
        [MessageKey.FontStatusOpenAppOnce] = "Open app once",
        [MessageKey.FontStatusManualSetup] = "Manual setup",
        [MessageKey.FontStatusFailed] = "Failed",
        [MessageKey.FontStatusReady] = "Ready",
        [MessageKey.FontStatusApplied] = "Applied",
        [MessageKey.FontStatusRestored] = "Restored",
        [MessageKey.FontStatusNoBackup] = "No backup available",
        [MessageKey.FontStatusInvalidJson] = "Settings file is not valid JSON",
        [MessageKey.FontStatusAppliedToProfiles] = "Applied to {0} profile(s)",
        [MessageKey.FontStatusReadyProfiles] = "Ready - {0} profile(s)",
        [MessageKey.FontStatusReadyStopBackground] = "Ready - {0} profile(s); background {1} will be stopped",
        [MessageKey.FontStatusCloseAllWindows] = "Close all {0} windows",
        [MessageKey.FontStatusClose] = "Close {0}",
        [MessageKey.FontStatusAppliedRestart] = "Applied to {0} profile(s) - restart {1}",
        [MessageKey.FontStatusRestoredRestart] = "Restored - restart {0}",
        [MessageKey.FontStatusAppliedNewDocuments] = "Applied to new documents",
        [MessageKey.FontStatusCloseWord] = "Close Word",
        [MessageKey.UnreadableFileCopyKept] =
            "{0} could not be read ({1}). A copy was kept as {2}.",
        [MessageKey.UnreadableFileBlocked] =
            "{0} could not be read ({1}) and a copy could not be kept, so it will not be changed: adding, editing or deleting "
            + "words is blocked until a copy can be kept. Free disk space or fix the folder's permissions, then retry; the file "
            + "itself has not been touched.",
        [MessageKey.UnreadableEmptyFile] = "empty file",
        [MessageKey.UnreadableNoEntriesList] = "no entries list",
        [MessageKey.UnreadableNoCandidatesList] = "no candidates list",
        [MessageKey.UnreadableNewerFormat] = "format version {0} is newer than this app understands",

        // Converting a word and what that did to the dictionary.
        [MessageKey.ConvertedAndAdded] = "Converted; '{0}' was added to your personal dictionary.",
        [MessageKey.ConvertedAlreadyPersonal] = "Converted; the word is already in your personal dictionary.",
        [MessageKey.ConvertedAlreadyBuiltIn] = "Converted; the word is already available in the built-in dictionary.",
        [MessageKey.ConvertedKeptEnglishForSession] = "Converted; '{0}' stays English until Fennovo restarts.",
        [MessageKey.ConvertedAndForgotEnglish] = "Converted; '{0}' is no longer kept English, so it converts again.",
        [MessageKey.ConvertedNotAdded] = "Converted; the word could not be added to the dictionary.",
        [MessageKey.ConvertedNotSaved] = "Converted, but not saved.",
        [MessageKey.ConvertedBack] = "Converted back.",
        [MessageKey.Converted] = "Converted.",

        // Adding words to the dictionary.
        [MessageKey.WordLanguageUnknownNotAdded] = "Can't tell this word's language from its letters, so it was not added.",
        [MessageKey.WordNotAddedNotSaved] =
            "Not added: the dictionary could not be saved ({0}). Your dictionary and your text are unchanged.",
        [MessageKey.WordAddedToPersonal] = "'{0}' was added to your personal dictionary.",
        [MessageKey.WordAlreadyPersonal] = "Already in your personal dictionary.",
        [MessageKey.WordAlreadyBuiltIn] = "Already available in the built-in dictionary.",
        [MessageKey.WordNotAddedBecause] = "Not added: {0}",
        [MessageKey.WordRejectedNotAdded] = "Not added: the word was rejected.",
        [MessageKey.DictionaryAdded] = "{0} added",
        [MessageKey.DictionaryAlreadyPersonal] = "{0} already in your personal dictionary",
        [MessageKey.DictionaryAlreadyBuiltIn] = "{0} already available in the built-in dictionary",
        [MessageKey.DictionaryRejected] = "{0} rejected",
        [MessageKey.TermLanguageUnknown] = "{0}: unknown language",
        [MessageKey.TermLanguageUnclear] = "{0}: the language could not be told from its letters; choose Persian or English",
        [MessageKey.TermEmpty] = "the word is empty",
        [MessageKey.TermTooLong] = "longer than {0} characters",
        [MessageKey.TermHasControlCharacter] = "contains a control character",
        [MessageKey.TermHasSpace] = "one word at a time (it contains a space)",
        [MessageKey.TermIsLink] = "a link is not a word",
        [MessageKey.ReviewKeptInQueue] = "kept in the queue: {0}",
        [MessageKey.ReviewQueueNotUpdated] =
            "saved to your personal dictionary, but {0} proposal(s) could not be removed from the word review queue ({1}). They are still "
            + "listed; accepting them again is safe and only clears them.",
        [MessageKey.ReviewLanguageNotSupported] = "{0}: its language ({1}) is not Persian or English",

        // The reasons for refusing to import dictionary files.
        [MessageKey.ImportUnsupportedFile] = "Only UTF-8 JSON, CSV, and TXT dictionary files are supported.",
        [MessageKey.ImportJsonNoEntries] = "The JSON file has no entries array.",
        [MessageKey.ImportJsonError] = "JSON: {0}",
        [MessageKey.ImportHeaderError] = "Header: {0}",
        [MessageKey.ImportCsvNoHeader] = "The CSV file has no header row.",
        [MessageKey.ImportCsvNoTermColumn] = "The CSV header must contain a '{0}' or '{1}' column.",
        [MessageKey.ImportLineError] = "Line {0}: {1}",
        [MessageKey.ImportLineMetadataInvalid] = "Line {0}: one or more metadata values are invalid.",
        [MessageKey.ImportLineLanguageUnclear] = "Line {0}: the language could not be told from the letters; state Persian or English.",
        [MessageKey.ImportLineLanguageUnclearText] = "Line {0}: the language could not be told from the letters; use JSON or CSV with a language.",
        [MessageKey.ImportLineRejected] = "Line {0}: {1}.",

        [MessageKey.ExportUnsupportedFile] = "Only JSON, CSV, and TXT dictionary files are supported.",
        [MessageKey.ReviewQueueNotSaved] =
            "The word review queue could not be saved ({0}). Nothing was changed. Check that {1} is not open in another program and the "
            + "disk has room, then try again.",

        // Setting a shortcut.
        [MessageKey.GesturePressModifierAndKey] = "Press a modifier and one other key.",
        [MessageKey.GestureIncludeModifier] = "Include Ctrl, Alt, Shift, or the Windows key.",
        [MessageKey.GestureRequired] = "Shortcut is required.",
        [MessageKey.GestureInvalid] = "Invalid shortcut: {0}.",
        [MessageKey.GestureNeedsModifierAndKey] = "Use at least one modifier and one key.",

        // Manual word correction.
        [MessageKey.NothingWasChanged] = "Nothing was changed.",
        [MessageKey.SelectWordFirst] = "Select a word first.",
        [MessageKey.SelectOneWord] = "Select one word.",
        [MessageKey.WordHasDigits] = "A word with digits is left as it is.",
        [MessageKey.WordIsTechnical] = "A link, address, email, path or code-like word is left as it is.",
        [MessageKey.WordMixesScripts] = "The word mixes Persian and Latin letters, so its mapping is not clear.",
        [MessageKey.WordWouldNotChange] = "The word would not change.",
        [MessageKey.NoWordToConvert] = "There is no word to convert.",
        [MessageKey.LastWordHasSpace] = "The last word contains a space or a control character.",
        [MessageKey.WordHasNoLetters] = "The word has no letters to convert.",
        [MessageKey.NoPersianMapping] = "No Persian mapping is available.",
        [MessageKey.NoEnglishMapping] = "The English keyboard mapping is not available.",
        [MessageKey.NoLatinMapping] = "No Latin mapping is available.",
        [MessageKey.KeyHasNoPersianLetter] = "'{0}' has no Persian letter on its key.",
        [MessageKey.LetterNotOnPersianKeys] = "'{0}' is not typed by any key of the Persian mapping.",
        [MessageKey.LetterAmbiguousBack] = "'{0}' is typed by keys that give different Latin letters, so it cannot be mapped back.",
        [MessageKey.SelectedWordUnavailable] = "Convert selected word is not available here yet. Nothing was changed.",
        [MessageKey.CancelledAfterShortcut] = "Cancelled: you typed or moved after the shortcut. Nothing was changed.",
        [MessageKey.SelectedWordBusy] = "Still converting the previous selection. Nothing was changed.",
        [MessageKey.ConversionNotConfirmed] = "The conversion was sent, but the editor has not confirmed it. Nothing was saved.",
        [MessageKey.EditorRefusedChange] = "The editor did not accept the change. Nothing was changed.",
        [MessageKey.TextMayHaveChanged] = "The text may have changed; check it. Nothing was saved.",
        [MessageKey.NoWordBeforeCaret] = "There is no word right before the caret. Nothing was changed.",
        [MessageKey.TextIsSelected] =
            "Text is selected: Toggle last typed word works at the caret; use Convert selected word for a selection. "
            + "Nothing was changed.",
        [MessageKey.ProtectedFieldNothingRead] = "This is a protected field. Nothing was read or changed.",
        [MessageKey.FieldReadOnly] = "This field is read-only. Nothing was changed.",
        [MessageKey.FinishComposing] = "Finish the text being composed first. Nothing was changed.",
        [MessageKey.FieldUnsupported] = "This field does not support manual correction yet. Nothing was changed.",
        [MessageKey.HostUnsupported] = "Manual correction is not supported in this application yet. Nothing was changed.",
        [MessageKey.BrokerNoAnswer] = "Fennovo did not answer in time. Nothing was changed.",
        [MessageKey.NothingToUndoHere] = "There is no manual correction to undo here.",
        [MessageKey.EditedSinceCorrection] = "The text changed after the correction, so it was not undone. Nothing was changed.",
        [MessageKey.OtherFieldCorrection] = "The last correction was made in another field. Nothing was changed.",
        [MessageKey.OriginalSentUnconfirmed] = "The original was sent back, but the editor has not confirmed it. The dictionary was not changed.",
        [MessageKey.RestoredAndWithdrawn] = "Restored the original word; what this correction added to your personal dictionary was withdrawn.",
        [MessageKey.RestoredDictionaryNotUpdated] = "Restored the original word, but the dictionary could not be updated.",
        [MessageKey.RestoredOriginal] = "Restored the original word.",
        [MessageKey.ConversionResultUnconfirmed] = "The conversion was sent, but this editor's result cannot be confirmed. Nothing was saved.",
        [MessageKey.HotkeyEditCommandsOff] =
            "This shortcut is turned off in this test build: keys typed while it edits could reach another field. "
            + "Typing and conversion as you type are unaffected.",
        [MessageKey.PreviousWordTypeFirst] =
            "Convert previous word acts on the word you just typed; type a word, then press the shortcut.",
        [MessageKey.PreviousWordNeedsAutomatic] = "Convert previous word works while Fennovo is on in Automatic correction.",
        [MessageKey.FieldProtected] = "This field is protected or restricted.",
        [MessageKey.SelectionNotReadable] =
            "Select a word first. If one is selected, this editor does not let Fennovo read it.",
        [MessageKey.NonDictionaryWordsUnavailable] = "Convert non-dictionary words is not available in this build. Nothing was changed.",
        [MessageKey.SelectionReadBusy] = "Still reading the previous selection. Nothing was added.",
        [MessageKey.EditorNoAnswer] = "The editor did not answer in time. Nothing was added.",
        [MessageKey.SelectionReadFailed] = "The selection could not be read. Nothing was added.",
        [MessageKey.TextServiceMissing] =
            "The Fennovo text service is not installed, so Convert selected word ({0}), Toggle last typed word ({1}) and Undo last "
            + "manual correction ({2}) do nothing. Install Fennovo with its setup program to add it.",
        [MessageKey.ManualCorrectionCouldNotStart] = "Manual correction could not start: {0}",
        [MessageKey.ManualChordsMustDiffer] =
            "The Convert selected word and Undo last manual correction shortcuts must be two different Ctrl or Alt combinations.",
        [MessageKey.ManualSettingsNotPublished] = "Manual correction settings could not be published: {0}",
        [MessageKey.TypingPaused] = "Fennovo paused. Keys work as plain Windows until you resume.",
        [MessageKey.TypingResumed] = "Fennovo resumed.",

        [MessageKey.TrayPause] = "Pause typing",
        [MessageKey.TrayResume] = "Resume typing",
        [MessageKey.TrayPausedTooltip] = "Fennovo · Paused",
        [MessageKey.TrayOpen] = "Open Fennovo",
        [MessageKey.TrayCheckForUpdates] = "Check for updates",
        [MessageKey.TrayExit] = "Exit",
        [MessageKey.TrayUpdateTitle] = "Fennovo update available",
        [MessageKey.TrayUpdateText] = "Version {0} is ready. Open Settings to review and download it.",
        [MessageKey.EntryLanguageNeutral] = "Neutral",
        [MessageKey.EntryLanguageUnknown] = "unknown",
        [MessageKey.TranslationTookTooLong] = "Translation took too long and was stopped. Nothing was changed.",
        [MessageKey.TranslationCancelledNothingChanged] = "Translation cancelled. Nothing was changed.",
        [MessageKey.TranslationNoConfirmedToUndo] = "No confirmed translation to undo",

        // Text translation.
        [MessageKey.TranslationClipboardEmpty] = "The clipboard holds no text. Copy text first; nothing was changed.",
        [MessageKey.TranslationClipboardWriteFailed] = "The translation could not be placed on the clipboard. Nothing was changed.",
        [MessageKey.TranslationServiceNoAnswer] = "The translation service did not answer in time. Nothing was changed.",
        [MessageKey.TranslationServiceUnreachable] = "The translation service could not be reached. Check the internet connection.",
        [MessageKey.TranslationClipboardTooLong] = "The clipboard text is longer than {0} characters",
        [MessageKey.TranslationCopiedToClipboard] = "Translated to {0} and copied to the clipboard. Paste it where you need it.",
        [MessageKey.TranslationSelectionUnreadable] =
            "This editor does not let Fennovo read the selection. Nothing was changed.",
        [MessageKey.TranslationEditorUnsupported] = "Translation is not supported in this editor. Nothing was changed.",
        [MessageKey.TranslationMultiLineUnsupported] =
            "Multi-line selections can be translated only in plain text fields in this version. Nothing was changed.",
        [MessageKey.TranslationPreviousCommandBusy] = "Still working on the previous command. Nothing was changed.",
        [MessageKey.TranslationReadTimedOut] = "The editor did not answer in time. Nothing was changed.",
        [MessageKey.TranslationReadFailed] = "The selection could not be read. Nothing was changed.",
        [MessageKey.TranslationWriteTimedOut] = "The editor did not answer in time. Check the text.",
        [MessageKey.TranslationWriteFailed] = "The editor stopped answering while the text was being written. Check the text.",
        [MessageKey.TranslationUnconfirmed] =
            "The translation was sent, but this editor has not confirmed it. Check the text; the application's own Undo restores it.",
        [MessageKey.TranslationRestoreUnconfirmed] =
            "The original text was sent back, but this editor has not confirmed it. Check the text.",
        [MessageKey.TranslationClipboardUnavailable] = "The clipboard could not be used. Nothing was changed.",
        [MessageKey.TranslationUndoMoved] = "You typed or moved since the translation; use the application's Undo.",
        [MessageKey.TranslationUndoContradicted] = "The translated text is no longer where it was written; use the application's Undo.",
        [MessageKey.TranslationUndoClipboardOff] =
            "This translation went through the clipboard, which is now turned off; use the application's Undo.",
        [MessageKey.TranslationFocusChanged] = "The field in focus changed. Nothing was changed.",
        [MessageKey.TranslationControlRefused] = "The field did not accept the translation. Nothing was changed.",
        [MessageKey.AzureTemporarilyUnavailable] = "Azure Translator is temporarily unavailable",
        [MessageKey.AzureTryAgainIn] = "{0}. Try again in {1} seconds.",
        [MessageKey.LanguageAutomatic] = "Automatic (Persian ↔ English)",
        [MessageKey.LocalModelAnswerCutOff] = "The local model's answer was cut off; select less text.",
        [MessageKey.TrayUpdateClickText] = "Version {0} is available. Click to see it in Fennovo's update settings.",

        [MessageKey.SettingsFileHoldsNoSettings] = "The settings file holds no settings object.",
        [MessageKey.SettingsFileUnreadable] = "The settings file could not be read ({0}).",
        [MessageKey.SettingsFileKeptAs] =
            "{0} It was kept as {1} in {2}; default settings are in use until you change one.",
        [MessageKey.SettingsFileNotSetAside] =
            "{0} It could not be set aside; default settings are in use until you change one, which replaces it.",
        [MessageKey.FontStatusWrittenToProfiles] = "Set in {0} profile(s); pages that choose their own font are unchanged",
        [MessageKey.FontStatusWrittenRestart] = "Set in {0} profile(s) - restart {1} to confirm",
        [MessageKey.FontStatusReverted] = "{0} changed this setting back - apply the font again",
        [MessageKey.FontStatusFontNotInstalled] = "{0} is not installed in Windows",
        [MessageKey.FontStatusFontNotInstalledUse] = "{0} is not installed in Windows - choose {1}",
        [MessageKey.FontCheckTitle] = "Font check",
        [MessageKey.FontCheckIntro] =
            "This page sets no font of its own, so {0} shows it in its default font. "
            + "If the two lines below appear in {1}, {0} uses {1} for pages without their own font. "
            + "Websites that choose their own font keep it.",
        [MessageKey.TranslationUnavailable] = "Translation is not available",
    };

    /// <summary>The same messages in Persian.</summary>
    private static readonly Dictionary<MessageKey, string> Persian = new()
    {
        [MessageKey.StartupStartsHidden] = "هنگام ورود به ویندوز، به‌صورت پنهان در ناحیهٔ اعلان اجرا می‌شود.",
        [MessageKey.StartupThroughInstaller] = "از طریق گزینهٔ اجرای خودکار نصب‌کننده، همراه ویندوز اجرا می‌شود.",
        [MessageKey.StartupOff] = "همراه ویندوز اجرا نمی‌شود.",
        [MessageKey.StartupOlderInstallation] =
            "ثبت اجرای خودکار به نصب قدیمی‌تری اشاره می‌کند. برای اصلاح آن، «اجرا هنگام شروع ویندوز» را روشن کنید.",
        [MessageKey.StartupStatusUnreadable] = "وضعیت اجرا با ویندوز برای این کاربر خوانده نشد.",
        [MessageKey.StartupEnableFailed] = "Fennovo نتوانست اجرا با ویندوز را برای این کاربر روشن کند.",
        [MessageKey.StartupDisableNeedsPermission] = "اجرا با ویندوز را نصب‌کننده تنظیم کرده است و بدون دسترسی مدیر خاموش نمی‌شود.",
        [MessageKey.StartupNotAccepted] = "ویندوز ثبت اجرای خودکار را نپذیرفت.",
        [MessageKey.StartupEntryStillActive] = "هنوز یک ثبت اجرای خودکار از ویندوز یا نصب‌کننده فعال است.",
        [MessageKey.ShortcutsNoneRegistered] = "هیچ میان‌بر صفحه‌کلیدی ثبت نشد: {0}.",
        [MessageKey.ShortcutsOneNotRegistered] = "یک میان‌بر ثبت نشد: {0}.",
        [MessageKey.ShortcutsSomeNotRegistered] = "{0} میان‌بر ثبت نشد: {1}.",
        [MessageKey.ShortcutsOthersWork] = "میان‌برهای دیگر کار می‌کنند.",
        [MessageKey.ShortcutsChooseDifferentKeys] = "در «تنظیمات › میان‌برها» کلیدهای دیگری انتخاب کنید.",
        [MessageKey.ShortcutsCauseMixed] = "یا هم‌اکنون جای دیگری به کار می‌روند یا ترکیب کلید معتبری نیستند.",
        [MessageKey.ShortcutCauseTaken] = "برنامهٔ دیگری از آن استفاده می‌کند.",
        [MessageKey.ShortcutsCauseTaken] = "برنامه‌های دیگری از آن‌ها استفاده می‌کنند.",
        [MessageKey.ShortcutCauseDuplicate] = "با میان‌بر دیگری از Fennovo یکی است.",
        [MessageKey.ShortcutsCauseDuplicate] = "با میان‌برهای دیگری از Fennovo یکی هستند.",
        [MessageKey.ShortcutCauseInvalid] = "ترکیب کلید معتبری نیست.",
        [MessageKey.ShortcutsCauseInvalid] = "ترکیب کلید معتبری نیستند.",
        [MessageKey.UpdateUrlInvalid] = "نشانی کامل HTTPS را برای به‌روزرسانی وارد کنید.",
        [MessageKey.UpdateInstalledVersionInvalid] = "نسخهٔ برنامهٔ نصب‌شده معتبر نیست.",
        [MessageKey.UpdateHttpStatus] = "سرویس به‌روزرسانی پاسخ HTTP {0} داد.",
        [MessageKey.UpdateFormatUnsupported] = "قالب اطلاعات به‌روزرسانی پشتیبانی نمی‌شود.",
        [MessageKey.UpdateNoValidRelease] = "هیچ نسخهٔ معتبری در سرویس به‌روزرسانی فهرست نشده است.",
        [MessageKey.UpdateUpToDate] = "نسخهٔ {0} از Fennovo به‌روز است.",
        [MessageKey.UpdateAvailable] = "نسخهٔ {0} از Fennovo منتشر شده است.",
        [MessageKey.UpdateTimedOut] = "مهلت بررسی به‌روزرسانی تمام شد.",
        [MessageKey.UpdateCheckFailed] = "اکنون نمی‌توان به‌روزرسانی را بررسی کرد.",
        [MessageKey.UpdateManifestUnsigned] = "اطلاعات به‌روزرسانی امضا ندارد و قابل اعتماد نیست.",
        [MessageKey.UpdateManifestSignatureInvalid] = "اطلاعات به‌روزرسانی تأیید نشد.",
        [MessageKey.UpdateManifestExpired] = "اطلاعات به‌روزرسانی قدیمی است. بعداً دوباره تلاش کنید.",
        [MessageKey.UpdateManifestReplayed] = "اطلاعات به‌روزرسانی قدیمی‌تر از چیزی است که Fennovo قبلاً دیده است.",
        [MessageKey.TranslationBusy] = "ترجمه هنوز مشغول کار قبلی است",
        [MessageKey.TranslationAlreadyRunning] = "یک ترجمه در حال انجام است",
        [MessageKey.TranslationOff] = "ترجمه خاموش است",
        [MessageKey.TranslationProtectedField] = "ترجمه در کادرهای محافظت‌شده در دسترس نیست",
        [MessageKey.TranslationSelectText] = "متنی را برای ترجمه انتخاب کنید",
        [MessageKey.TranslationSelectionTooLong] = "متن انتخاب‌شده بیش از {0} نویسه است",
        [MessageKey.TranslationAddAzureKey] = "کلید API سرویس Azure Translator را در تنظیمات وارد کنید",
        [MessageKey.TranslationSetUpLocalModel] = "مدل روی دستگاه را در تنظیمات راه‌اندازی کنید",
        [MessageKey.TranslationUnsafeFormat] = "قالب ترجمه‌ای که مدل برگرداند امن نیست",
        [MessageKey.TranslationSelectionChanged] = "متن انتخاب‌شده تغییر کرد؛ متن اصلی دست‌نخورده ماند",
        [MessageKey.TranslationDone] = "به {0} ترجمه شد",
        [MessageKey.TranslationFailed] = "ترجمه انجام نشد",
        [MessageKey.TranslationUndoOff] = "بازگردانی ترجمه خاموش است",
        [MessageKey.TranslationNothingRecentToUndo] = "ترجمهٔ اخیری برای بازگردانی وجود ندارد",
        [MessageKey.TranslationRestored] = "متن اصلی به‌جای ترجمه بازگردانده شد",
        [MessageKey.CloudTranslationUnavailable] = "ترجمهٔ ابری در دسترس نیست",
        [MessageKey.LocalTranslationUnavailable] = "ترجمه روی دستگاه در دسترس نیست",
        [MessageKey.NoTranslationToUndo] = "ترجمه‌ای برای بازگردانی وجود ندارد",
        [MessageKey.AzureConfigured] = "Azure Translator تنظیم شده است",
        [MessageKey.AzureAddKey] = "کلید API سرویس Azure Translator را وارد کنید",
        [MessageKey.AzureRejectedKey] = "Azure Translator کلید API یا ناحیه را نپذیرفت",
        [MessageKey.AzureQuotaReached] = "به سقف سهمیه یا سرعت Azure Translator رسیده‌اید",
        [MessageKey.AzureHttpStatus] = "Azure Translator پاسخ HTTP {0} داد",
        [MessageKey.AzureSaveKeyFirst] = "اول یک کلید API سرویس Azure Translator ذخیره کنید",
        [MessageKey.AzureConnectionVerified] = "اتصال تأیید شد. کلید API و ناحیه درست هستند.",
        [MessageKey.AzureUnreachable] = "دسترسی به Azure ممکن نشد. اتصال اینترنت را بررسی کنید.",
        [MessageKey.AzureNotVerified] = "اتصال Azure تأیید نشد.",
        [MessageKey.AzureRegionInvalid] = "{0} یا کد موقعیت Azure را وارد کنید؛ مثلاً {1}.",
        [MessageKey.LocalModelReady] = "آمادهٔ ترجمه بدون اینترنت",
        [MessageKey.LocalModelSetupRequired] = "مدل باید راه‌اندازی شود",
        [MessageKey.LocalRuntimeAccessDenied] = "اجازهٔ دسترسی به محیط اجرای هوش مصنوعی روی دستگاه داده نشد",
        [MessageKey.LocalModelCatalogUnavailable] = "فهرست مدل‌های روی دستگاه در دسترس نیست",
        [MessageKey.LocalModelUnavailable] = "مدل هوش مصنوعی روی دستگاه در دسترس نیست",
        [MessageKey.LanguageEnglish] = "انگلیسی",
        [MessageKey.LanguagePersian] = "فارسی",
        [MessageKey.LanguageArabic] = "عربی",
        [MessageKey.LanguageUrdu] = "اردو",
        [MessageKey.LanguageFrench] = "فرانسوی",
        [MessageKey.LanguageGerman] = "آلمانی",
        [MessageKey.LanguageSpanish] = "اسپانیایی",
        [MessageKey.LanguageTurkish] = "ترکی",
        [MessageKey.LanguageRussian] = "روسی",
        [MessageKey.LanguageChineseSimplified] = "چینی (ساده‌شده)",
        [MessageKey.LanguageJapanese] = "ژاپنی",
        [MessageKey.LanguageKorean] = "کره‌ای",
        [MessageKey.LanguageHindi] = "هندی",
        [MessageKey.ModelBalanced] = "متعادل",
        [MessageKey.ModelBalancedSize] = "حدود 1٫8 گیگابایت",
        [MessageKey.ModelBalancedSummary] = "کیفیت و سرعت پیشنهادی",
        [MessageKey.ModelCompact] = "فشرده",
        [MessageKey.ModelCompactSize] = "حدود 0٫8 گیگابایت",
        [MessageKey.ModelCompactSummary] = "سریع‌تر، با کیفیت ترجمهٔ پایین‌تر",
        [MessageKey.ModelQuality] = "باکیفیت",
        [MessageKey.ModelQualitySize] = "حدود 6٫2 گیگابایت",
        [MessageKey.ModelQualitySummary] = "کیفیت بالاتر، با نیاز به سخت‌افزار قوی‌تر",
        [MessageKey.LayoutPersianStandard] = "فارسی (استاندارد)",
        [MessageKey.LayoutPersian] = "فارسی",
        [MessageKey.LayoutEnglishUs] = "انگلیسی (ایالات متحده) - US",
        [MessageKey.LayoutEnglishUsInternational] = "انگلیسی (ایالات متحده) - بین‌المللی ایالات متحده",
        [MessageKey.LayoutNotInstalledByWindows] =
            "ویندوز {0} را نصب نکرد. آن را از «تنظیمات ویندوز › زمان و زبان › زبان و منطقه» اضافه کنید.",
        [MessageKey.LayoutInstallUnsupported] =
            "این نسخهٔ ویندوز نمی‌تواند چیدمان را از طریق Fennovo نصب کند. "
            + "{0} را از «تنظیمات ویندوز › زمان و زبان › زبان و منطقه» اضافه کنید.",
        [MessageKey.LayoutInstalled] = "{0} نصب شد.",
        [MessageKey.LayoutAddedAfterSignIn] = "{0} اضافه شد و پس از خروج از حساب و ورود دوباره نمایش داده می‌شود.",
        [MessageKey.FontScopeWebFallback] = "صفحه‌های بدون قلم اختصاصی",
        [MessageKey.FontScopeEditor] = "قلم ویرایشگر",
        [MessageKey.FontScopeMessages] = "قلم‌های پیام",
        [MessageKey.FontScopeAllProfiles] = "همهٔ نمایه‌ها",
        [MessageKey.FontScopeNewEmail] = "پیام‌های ایمیل تازه",
        [MessageKey.FontScopeNewDocuments] = "سندهای تازه",
        [MessageKey.FontStatusNotInstalled] = "نصب نشده",
        [MessageKey.FontStatusOpenAppOnce] = "برنامه را یک بار باز کنید",
        [MessageKey.FontStatusManualSetup] = "تنظیم دستی",
        [MessageKey.FontStatusFailed] = "انجام نشد",
        [MessageKey.FontStatusReady] = "آماده",
        [MessageKey.FontStatusApplied] = "اعمال شد",
        [MessageKey.FontStatusRestored] = "بازگردانده شد",
        [MessageKey.FontStatusNoBackup] = "نسخهٔ پشتیبان موجود نیست",
        [MessageKey.FontStatusInvalidJson] = "فایل تنظیمات یک JSON معتبر نیست",
        [MessageKey.FontStatusAppliedToProfiles] = "روی {0} نمایه اعمال شد",
        [MessageKey.FontStatusReadyProfiles] = "آماده؛ {0} نمایه",
        [MessageKey.FontStatusReadyStopBackground] = "آماده؛ {0} نمایه. {1} که در پس‌زمینه اجرا می‌شود بسته خواهد شد",
        [MessageKey.FontStatusCloseAllWindows] = "همهٔ پنجره‌های {0} را ببندید",
        [MessageKey.FontStatusClose] = "{0} را ببندید",
        [MessageKey.FontStatusAppliedRestart] = "روی {0} نمایه اعمال شد؛ {1} را دوباره باز کنید",
        [MessageKey.FontStatusRestoredRestart] = "بازگردانده شد؛ {0} را دوباره باز کنید",
        [MessageKey.FontStatusAppliedNewDocuments] = "روی سندهای تازه اعمال شد",
        [MessageKey.FontStatusCloseWord] = "Word را ببندید",
        [MessageKey.UnreadableFileCopyKept] = "فایل {0} خوانده نشد ({1}). یک نسخهٔ پشتیبان از آن با نام {2} نگه داشته شد.",
        [MessageKey.UnreadableFileBlocked] =
            "فایل {0} خوانده نشد ({1}) و از آن نسخهٔ پشتیبان هم گرفته نشد، پس تغییری در آن داده نمی‌شود: تا وقتی نسخهٔ پشتیبان گرفته نشود، "
            + "افزودن، ویرایش و حذف واژه‌ها ممکن نیست. فضای دیسک را آزاد کنید یا دسترسی‌های پوشه را درست کنید و دوباره تلاش کنید؛ به خود "
            + "فایل دست زده نشده است.",
        [MessageKey.UnreadableEmptyFile] = "فایل خالی است",
        [MessageKey.UnreadableNoEntriesList] = "فهرست واژه‌ها را ندارد",
        [MessageKey.UnreadableNoCandidatesList] = "فهرست پیشنهادها را ندارد",
        [MessageKey.UnreadableNewerFormat] = "نسخهٔ قالب آن ({0}) از آنچه این برنامه می‌شناسد تازه‌تر است",

        [MessageKey.ConvertedAndAdded] = "تبدیل شد؛ «{0}» به واژه‌نامهٔ شخصی شما افزوده شد.",
        [MessageKey.ConvertedAlreadyPersonal] = "تبدیل شد؛ این واژه از پیش در واژه‌نامهٔ شخصی شما هست.",
        [MessageKey.ConvertedAlreadyBuiltIn] = "تبدیل شد؛ این واژه از پیش در واژه‌نامهٔ پایه هست.",
        [MessageKey.ConvertedKeptEnglishForSession] = "تبدیل شد؛ «{0}» تا اجرای دوبارهٔ Fennovo انگلیسی می‌ماند.",
        [MessageKey.ConvertedAndForgotEnglish] = "تبدیل شد؛ «{0}» دیگر انگلیسی نگه داشته نمی‌شود و دوباره تبدیل می‌شود.",
        [MessageKey.ConvertedNotAdded] = "تبدیل شد، ولی این واژه به واژه‌نامه افزوده نشد.",
        [MessageKey.ConvertedNotSaved] = "تبدیل شد، ولی ذخیره نشد.",
        [MessageKey.ConvertedBack] = "به حالت قبل برگشت.",
        [MessageKey.Converted] = "تبدیل شد.",

        [MessageKey.WordLanguageUnknownNotAdded] = "زبان این واژه از روی حروفش معلوم نیست، پس افزوده نشد.",
        [MessageKey.WordNotAddedNotSaved] =
            "افزوده نشد: واژه‌نامه ذخیره نشد ({0}). واژه‌نامه و متن شما تغییری نکرده‌اند.",
        [MessageKey.WordAddedToPersonal] = "«{0}» به واژه‌نامهٔ شخصی شما افزوده شد.",
        [MessageKey.WordAlreadyPersonal] = "از پیش در واژه‌نامهٔ شخصی شما هست.",
        [MessageKey.WordAlreadyBuiltIn] = "از پیش در واژه‌نامهٔ پایه هست.",
        [MessageKey.WordNotAddedBecause] = "افزوده نشد: {0}",
        [MessageKey.WordRejectedNotAdded] = "افزوده نشد: واژه پذیرفته نشد.",
        [MessageKey.DictionaryAdded] = "{0} واژه افزوده شد",
        [MessageKey.DictionaryAlreadyPersonal] = "{0} واژه از پیش در واژه‌نامهٔ شخصی شما هست",
        [MessageKey.DictionaryAlreadyBuiltIn] = "{0} واژه از پیش در واژه‌نامهٔ پایه هست",
        [MessageKey.DictionaryRejected] = "{0} واژه پذیرفته نشد",
        [MessageKey.TermLanguageUnknown] = "{0}: زبان نامعلوم",
        [MessageKey.TermLanguageUnclear] = "{0}: زبان از روی حروف معلوم نیست؛ فارسی یا انگلیسی را انتخاب کنید",
        [MessageKey.TermEmpty] = "واژه خالی است",
        [MessageKey.TermTooLong] = "بیش از {0} نویسه است",
        [MessageKey.TermHasControlCharacter] = "نویسهٔ کنترلی دارد",
        [MessageKey.TermHasSpace] = "هر بار فقط یک واژه (فاصله دارد)",
        [MessageKey.TermIsLink] = "پیوند واژه نیست",
        [MessageKey.ReviewKeptInQueue] = "در صف ماند: {0}",
        [MessageKey.ReviewQueueNotUpdated] =
            "در واژه‌نامهٔ شخصی شما ذخیره شد، ولی {0} پیشنهاد از صف بازبینی واژه‌ها برداشته نشد ({1}). این پیشنهادها هنوز در فهرست هستند؛ "
            + "پذیرفتن دوبارهٔ آن‌ها بی‌خطر است و فقط آن‌ها را از صف برمی‌دارد.",
        [MessageKey.ReviewLanguageNotSupported] = "{0}: زبان آن ({1}) فارسی یا انگلیسی نیست",

        [MessageKey.ImportUnsupportedFile] = "فقط فایل‌های واژه‌نامهٔ JSON، CSV و TXT با رمزگذاری UTF-8 پشتیبانی می‌شوند.",
        [MessageKey.ImportJsonNoEntries] = "فایل JSON آرایهٔ entries ندارد.",
        [MessageKey.ImportJsonError] = "خطای JSON: {0}",
        [MessageKey.ImportHeaderError] = "سطر عنوان: {0}",
        [MessageKey.ImportCsvNoHeader] = "فایل CSV سطر عنوان ندارد.",
        [MessageKey.ImportCsvNoTermColumn] = "سطر عنوان فایل CSV باید ستون {0} یا {1} داشته باشد.",
        [MessageKey.ImportLineError] = "سطر {0}: {1}",
        [MessageKey.ImportLineMetadataInvalid] = "سطر {0}: یک یا چند مقدار فراداده معتبر نیست.",
        [MessageKey.ImportLineLanguageUnclear] = "سطر {0}: زبان از روی حروف معلوم نیست؛ فارسی یا انگلیسی بودن آن را بنویسید.",
        [MessageKey.ImportLineLanguageUnclearText] = "سطر {0}: زبان از روی حروف معلوم نیست؛ از فایل JSON یا CSV همراه با زبان استفاده کنید.",
        [MessageKey.ImportLineRejected] = "سطر {0}: {1}.",

        [MessageKey.ExportUnsupportedFile] = "فقط فایل‌های واژه‌نامهٔ JSON، CSV و TXT پشتیبانی می‌شوند.",
        [MessageKey.ReviewQueueNotSaved] =
            "صف بازبینی واژه‌ها ذخیره نشد ({0}). هیچ تغییری داده نشد. "
            + "مطمئن شوید {1} در برنامهٔ دیگری باز نیست و دیسک جا دارد، سپس دوباره تلاش کنید.",

        [MessageKey.GesturePressModifierAndKey] = "یک کلید کمکی و یک کلید دیگر را با هم بزنید.",
        [MessageKey.GestureIncludeModifier] = "کلید Ctrl، Alt، Shift یا Windows را هم بزنید.",
        [MessageKey.GestureRequired] = "میان‌بر لازم است.",
        [MessageKey.GestureInvalid] = "میان‌بر نامعتبر است: {0}.",
        [MessageKey.GestureNeedsModifierAndKey] = "دست‌کم یک کلید کمکی و یک کلید دیگر به کار ببرید.",

        [MessageKey.NothingWasChanged] = "هیچ تغییری داده نشد.",
        [MessageKey.SelectWordFirst] = "اول یک واژه را انتخاب کنید.",
        [MessageKey.SelectOneWord] = "فقط یک واژه را انتخاب کنید.",
        [MessageKey.WordHasDigits] = "واژه‌ای که رقم دارد همان‌طور که هست می‌ماند.",
        [MessageKey.WordIsTechnical] = "پیوند، نشانی، ایمیل، مسیر یا واژه‌ای که شبیه کد است همان‌طور که هست می‌ماند.",
        [MessageKey.WordMixesScripts] = "این واژه حروف فارسی و لاتین را با هم دارد، پس معلوم نیست به چه تبدیل شود.",
        [MessageKey.WordWouldNotChange] = "این واژه با تبدیل تغییری نمی‌کند.",
        [MessageKey.NoWordToConvert] = "واژه‌ای برای تبدیل وجود ندارد.",
        [MessageKey.LastWordHasSpace] = "واژهٔ آخر فاصله یا نویسهٔ کنترلی دارد.",
        [MessageKey.WordHasNoLetters] = "این واژه حرفی برای تبدیل ندارد.",
        [MessageKey.NoPersianMapping] = "نگاشت فارسی در دسترس نیست.",
        [MessageKey.NoEnglishMapping] = "نگاشت صفحه‌کلید انگلیسی در دسترس نیست.",
        [MessageKey.NoLatinMapping] = "نگاشت لاتین در دسترس نیست.",
        [MessageKey.KeyHasNoPersianLetter] = "کلید «{0}» حرف فارسی ندارد.",
        [MessageKey.LetterNotOnPersianKeys] = "هیچ کلیدی در نگاشت فارسی «{0}» را تایپ نمی‌کند.",
        [MessageKey.LetterAmbiguousBack] = "«{0}» با کلیدهایی تایپ می‌شود که حروف لاتین متفاوتی می‌دهند، پس نمی‌توان آن را برگرداند.",
        [MessageKey.SelectedWordUnavailable] = "«تبدیل واژهٔ انتخاب‌شده» هنوز اینجا در دسترس نیست. هیچ تغییری داده نشد.",
        [MessageKey.CancelledAfterShortcut] =
            "لغو شد: پس از زدن میان‌بر، چیزی تایپ کردید یا نشانگر را جابه‌جا کردید. هیچ تغییری داده نشد.",
        [MessageKey.SelectedWordBusy] = "هنوز انتخاب قبلی در حال تبدیل است. هیچ تغییری داده نشد.",
        [MessageKey.ConversionNotConfirmed] = "تبدیل فرستاده شد، ولی ویرایشگر آن را تأیید نکرده است. چیزی ذخیره نشد.",
        [MessageKey.EditorRefusedChange] = "ویرایشگر این تغییر را نپذیرفت. هیچ تغییری داده نشد.",
        [MessageKey.TextMayHaveChanged] = "ممکن است متن تغییر کرده باشد؛ آن را بررسی کنید. چیزی ذخیره نشد.",
        [MessageKey.NoWordBeforeCaret] = "درست پیش از نشانگر واژه‌ای نیست. هیچ تغییری داده نشد.",
        [MessageKey.TextIsSelected] =
            "متنی انتخاب شده است: «تبدیل واژهٔ آخر» در جای نشانگر کار می‌کند؛ برای متن انتخاب‌شده "
            + "از «تبدیل واژهٔ انتخاب‌شده» استفاده کنید. هیچ تغییری داده نشد.",
        [MessageKey.ProtectedFieldNothingRead] = "این کادر محافظت‌شده است. چیزی خوانده یا تغییر داده نشد.",
        [MessageKey.FieldReadOnly] = "این کادر فقط‌خواندنی است. هیچ تغییری داده نشد.",
        [MessageKey.FinishComposing] = "اول نوشتن متنی را که در حال ترکیب است تمام کنید. هیچ تغییری داده نشد.",
        [MessageKey.FieldUnsupported] = "این کادر هنوز از اصلاح دستی پشتیبانی نمی‌کند. هیچ تغییری داده نشد.",
        [MessageKey.HostUnsupported] = "اصلاح دستی هنوز در این برنامه پشتیبانی نمی‌شود. هیچ تغییری داده نشد.",
        [MessageKey.BrokerNoAnswer] = "Fennovo به‌موقع پاسخ نداد. هیچ تغییری داده نشد.",
        [MessageKey.NothingToUndoHere] = "اینجا اصلاح دستی‌ای برای بازگردانی وجود ندارد.",
        [MessageKey.EditedSinceCorrection] = "متن پس از اصلاح تغییر کرده است، پس اصلاح بازگردانده نشد. هیچ تغییری داده نشد.",
        [MessageKey.OtherFieldCorrection] = "آخرین اصلاح در کادر دیگری انجام شده است. هیچ تغییری داده نشد.",
        [MessageKey.OriginalSentUnconfirmed] = "متن اصلی برای بازگرداندن فرستاده شد، ولی ویرایشگر آن را تأیید نکرده است. واژه‌نامه تغییری نکرد.",
        [MessageKey.RestoredAndWithdrawn] = "واژهٔ اصلی بازگردانده شد؛ آنچه این اصلاح به واژه‌نامهٔ شخصی شما افزوده بود برداشته شد.",
        [MessageKey.RestoredDictionaryNotUpdated] = "واژهٔ اصلی بازگردانده شد، ولی واژه‌نامه به‌روز نشد.",
        [MessageKey.RestoredOriginal] = "واژهٔ اصلی بازگردانده شد.",
        [MessageKey.ConversionResultUnconfirmed] = "تبدیل فرستاده شد، ولی نتیجهٔ آن در این ویرایشگر قابل تأیید نیست. چیزی ذخیره نشد.",
        [MessageKey.HotkeyEditCommandsOff] =
            "این میان‌بر در این نسخهٔ آزمایشی خاموش است: کلیدهایی که هنگام ویرایش آن تایپ شوند ممکن است به کادر دیگری برسند. "
            + "تایپ و تبدیل در حین تایپ مثل همیشه کار می‌کنند.",
        [MessageKey.PreviousWordTypeFirst] =
            "«تبدیل واژهٔ قبلی» روی واژه‌ای کار می‌کند که همین حالا تایپ کرده‌اید؛ "
            + "یک واژه تایپ کنید و سپس میان‌بر را بزنید.",
        [MessageKey.PreviousWordNeedsAutomatic] = "«تبدیل واژهٔ قبلی» فقط وقتی کار می‌کند که Fennovo روشن و در حالت «اصلاح خودکار» باشد.",
        [MessageKey.FieldProtected] = "این کادر محافظت‌شده یا محدود است.",
        [MessageKey.SelectionNotReadable] =
            "اول یک واژه را انتخاب کنید. اگر واژه‌ای انتخاب شده است، این ویرایشگر به Fennovo اجازهٔ خواندن آن را نمی‌دهد.",
        [MessageKey.NonDictionaryWordsUnavailable] = "«تبدیل واژه‌های خارج از واژه‌نامه» در این نسخه در دسترس نیست. هیچ تغییری داده نشد.",
        [MessageKey.SelectionReadBusy] = "هنوز متن انتخاب‌شدهٔ قبلی در حال خواندن است. چیزی افزوده نشد.",
        [MessageKey.EditorNoAnswer] = "ویرایشگر به‌موقع پاسخ نداد. چیزی افزوده نشد.",
        [MessageKey.SelectionReadFailed] = "متن انتخاب‌شده خوانده نشد. چیزی افزوده نشد.",
        [MessageKey.TextServiceMissing] =
            "سرویس متن Fennovo نصب نیست، پس «تبدیل واژهٔ انتخاب‌شده» ({0})، «تبدیل واژهٔ آخر» ({1}) و "
            + "«بازگردانی آخرین اصلاح دستی» ({2}) کاری انجام نمی‌دهند. برای افزودن آن، Fennovo را با نصب‌کننده‌اش نصب کنید.",
        [MessageKey.ManualCorrectionCouldNotStart] = "اصلاح دستی راه‌اندازی نشد: {0}",
        [MessageKey.ManualChordsMustDiffer] =
            "میان‌برهای «تبدیل واژهٔ انتخاب‌شده» و «بازگردانی آخرین اصلاح دستی» باید دو ترکیب متفاوت با Ctrl یا Alt باشند.",
        [MessageKey.ManualSettingsNotPublished] = "تنظیمات اصلاح دستی به سرویس متن فرستاده نشد: {0}",
        [MessageKey.TypingPaused] = "تایپ با Fennovo متوقف شد. تا وقتی ادامه ندهید، کلیدها مثل خود ویندوز کار می‌کنند.",
        [MessageKey.TypingResumed] = "تایپ با Fennovo ادامه یافت.",

        [MessageKey.TrayPause] = "توقف تایپ",
        [MessageKey.TrayResume] = "ادامهٔ تایپ",
        [MessageKey.TrayPausedTooltip] = "Fennovo · متوقف",
        [MessageKey.TrayOpen] = "باز کردن Fennovo",
        [MessageKey.TrayCheckForUpdates] = "بررسی به‌روزرسانی",
        [MessageKey.TrayExit] = "خروج",
        [MessageKey.TrayUpdateTitle] = "به‌روزرسانی Fennovo در دسترس است",
        [MessageKey.TrayUpdateText] = "نسخهٔ {0} در دسترس است. برای بررسی و دریافت آن، تنظیمات را باز کنید.",
        [MessageKey.EntryLanguageNeutral] = "خنثی",
        [MessageKey.EntryLanguageUnknown] = "نامشخص",
        [MessageKey.TranslationTookTooLong] = "ترجمه بیش از حد طول کشید و متوقف شد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationCancelledNothingChanged] = "ترجمه لغو شد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationNoConfirmedToUndo] = "ترجمهٔ تأییدشده‌ای برای بازگردانی وجود ندارد",

        [MessageKey.TranslationClipboardEmpty] =
            "کلیپ‌بورد متنی ندارد. اول متنی را کپی کنید؛ هیچ تغییری داده نشد.",
        [MessageKey.TranslationClipboardWriteFailed] = "ترجمه در کلیپ‌بورد گذاشته نشد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationServiceNoAnswer] = "سرویس ترجمه به‌موقع پاسخ نداد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationServiceUnreachable] = "دسترسی به سرویس ترجمه ممکن نشد. اتصال اینترنت را بررسی کنید.",
        [MessageKey.TranslationClipboardTooLong] = "متن کلیپ‌بورد بیش از {0} نویسه است",
        [MessageKey.TranslationCopiedToClipboard] =
            "به {0} ترجمه و در کلیپ‌بورد کپی شد. آن را هر جا که لازم دارید بچسبانید.",
        [MessageKey.TranslationSelectionUnreadable] =
            "این ویرایشگر به Fennovo اجازهٔ خواندن متن انتخاب‌شده را نمی‌دهد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationEditorUnsupported] = "ترجمه در این ویرایشگر پشتیبانی نمی‌شود. هیچ تغییری داده نشد.",
        [MessageKey.TranslationMultiLineUnsupported] =
            "در این نسخه، متن چندخطی را فقط در کادرهای متن ساده می‌توان ترجمه کرد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationPreviousCommandBusy] = "هنوز فرمان قبلی در حال انجام است. هیچ تغییری داده نشد.",
        [MessageKey.TranslationReadTimedOut] = "ویرایشگر به‌موقع پاسخ نداد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationReadFailed] = "متن انتخاب‌شده خوانده نشد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationWriteTimedOut] = "ویرایشگر به‌موقع پاسخ نداد. متن را بررسی کنید.",
        [MessageKey.TranslationWriteFailed] = "ویرایشگر هنگام نوشتن متن از پاسخ دادن بازماند. متن را بررسی کنید.",
        [MessageKey.TranslationUnconfirmed] =
            "ترجمه فرستاده شد، ولی این ویرایشگر آن را تأیید نکرده است. متن را بررسی کنید؛ "
            + "«بازگردانی» خود برنامه متن قبلی را برمی‌گرداند.",
        [MessageKey.TranslationRestoreUnconfirmed] = "متن اصلی برای بازگرداندن فرستاده شد، ولی این ویرایشگر آن را تأیید نکرده است. متن را بررسی کنید.",
        [MessageKey.TranslationClipboardUnavailable] = "استفاده از کلیپ‌بورد ممکن نشد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationUndoMoved] = "پس از ترجمه چیزی تایپ کردید یا نشانگر را جابه‌جا کردید؛ از «بازگردانی» خود برنامه استفاده کنید.",
        [MessageKey.TranslationUndoContradicted] = "متن ترجمه‌شده دیگر در جایی که نوشته شد نیست؛ از «بازگردانی» خود برنامه استفاده کنید.",
        [MessageKey.TranslationUndoClipboardOff] = "این ترجمه از راه کلیپ‌بورد نوشته شد که اکنون خاموش است؛ از «بازگردانی» خود برنامه استفاده کنید.",
        [MessageKey.TranslationFocusChanged] = "کادر فعال تغییر کرد. هیچ تغییری داده نشد.",
        [MessageKey.TranslationControlRefused] = "کادر ترجمه را نپذیرفت. هیچ تغییری داده نشد.",
        [MessageKey.AzureTemporarilyUnavailable] = "Azure Translator موقتاً در دسترس نیست",
        [MessageKey.AzureTryAgainIn] = "{0}. پس از {1} ثانیه دوباره تلاش کنید.",
        [MessageKey.LanguageAutomatic] = "خودکار (فارسی ↔ انگلیسی)",
        [MessageKey.LocalModelAnswerCutOff] = "پاسخ مدل روی دستگاه نیمه‌کاره ماند؛ متن کوتاه‌تری انتخاب کنید.",
        [MessageKey.TrayUpdateClickText] = "نسخهٔ {0} در دسترس است. برای دیدن آن در تنظیمات به‌روزرسانی Fennovo کلیک کنید.",

        [MessageKey.SettingsFileHoldsNoSettings] = "فایل تنظیمات هیچ تنظیمی ندارد.",
        [MessageKey.SettingsFileUnreadable] = "فایل تنظیمات خوانده نشد ({0}).",
        [MessageKey.SettingsFileKeptAs] =
            "{0} این فایل با نام {1} در {2} نگه داشته شد؛ تا وقتی تنظیمی را تغییر ندهید، تنظیمات پیش‌فرض به کار می‌رود.",
        [MessageKey.SettingsFileNotSetAside] =
            "{0} کنار گذاشتن این فایل ممکن نشد؛ تا وقتی تنظیمی را تغییر ندهید، تنظیمات پیش‌فرض به کار می‌رود و نخستین تغییر جای این فایل را می‌گیرد.",
        [MessageKey.FontStatusWrittenToProfiles] = "در {0} نمایه تنظیم شد؛ صفحه‌هایی که قلم خودشان را دارند تغییر نمی‌کنند",
        [MessageKey.FontStatusWrittenRestart] = "در {0} نمایه تنظیم شد؛ برای تأیید، {1} را دوباره باز کنید",
        [MessageKey.FontStatusReverted] = "{0} این تنظیم را برگردانده است؛ قلم را دوباره اعمال کنید",
        [MessageKey.FontStatusFontNotInstalled] = "{0} در ویندوز نصب نیست",
        [MessageKey.FontStatusFontNotInstalledUse] = "{0} در ویندوز نصب نیست؛ {1} را انتخاب کنید",
        [MessageKey.FontCheckTitle] = "بررسی قلم",
        [MessageKey.FontCheckIntro] =
            "این صفحه قلم اختصاصی ندارد، پس {0} آن را با قلم پیش‌فرض خودش نشان می‌دهد. "
            + "اگر دو سطر زیر با قلم {1} دیده می‌شوند، {0} برای صفحه‌های بدون قلم اختصاصی از {1} استفاده می‌کند. "
            + "وب‌سایت‌هایی که قلم خودشان را تعیین می‌کنند همان قلم را نگه می‌دارند.",
        [MessageKey.TranslationUnavailable] = "ترجمه در دسترس نیست",
    };

    /// <summary>The shipped language's message for a key.</summary>
    public static string Get(MessageKey key) => Get(key, TextCatalog.Language);

    /// <summary>A message in the caller's language.</summary>
    public static string Get(MessageKey key, UiLanguage language) =>
        TextCatalog.Lookup(key, language, English, Persian);

    /// <summary>A message with its values filled into its {0}, {1} and {2} slots, each with the marks
    /// its own script writes, so a value in one script inserts cleanly into text printed in either.</summary>
    public static string Format(MessageKey key, params object[] values) => FormatIn(key, TextCatalog.Language, values);

    /// <summary>The selected-language version of <see cref="Format" />, for a caller that holds its
    /// own language rather than the process's shipped one.</summary>
    public static string FormatIn(MessageKey key, UiLanguage language, params object[] values)
    {
        // The template comes from the two-argument Get, so FormatIn uses the same lookup as an
        // unformatted message. The last argument is true only when the caller's language is
        // UiLanguage.Persian, and it tells TextCatalog.Format which script the surrounding text is
        // written in. For example, FormatIn(MessageKey.UpdateAvailable, UiLanguage.English, "2.0")
        // fetches "Fennovo {0} is available." and calls TextCatalog.Format with the values array
        // ["2.0"] and false. A call that gives no values passes an empty array.
        return TextCatalog.Format(Get(key, language), values, language == UiLanguage.Persian);
    }

    /// <summary>A language's whole message table.</summary>
    public static IReadOnlyDictionary<MessageKey, string> Table(UiLanguage language) =>
        language == UiLanguage.Persian ? Persian : English;

    /// <summary>The sample lines shown to check which font a page is displayed in.</summary>
    public const string FontCheckPersianSample = "سلام! این متن فارسی باید با قلم انتخاب‌شده دیده شود. ۱۲۳۴۵۶۷۸۹۰";

    /// <summary>
    /// This is the Latin counterpart of the Persian sample. It is a pangram, so every letter from a
    /// to z and every digit appears once the line is drawn. Both samples are const, so their text
    /// is copied into any caller at compile time, and a change here reaches other assemblies only
    /// after those assemblies are rebuilt.
    /// </summary>
    public const string FontCheckLatinSample = "The quick brown fox jumps over the lazy dog. 1234567890";
}
