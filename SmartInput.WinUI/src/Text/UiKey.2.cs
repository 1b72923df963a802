namespace SmartInput.WinUI.Text;

/// <summary>Identifies a piece of text shown by the Windows interface.</summary>
internal enum UiKey
{
    /// <summary>Settings.</summary>
    NavSettings,

    /// <summary>Dictionary.</summary>
    NavDictionary,

    /// <summary>Help.</summary>
    NavHelp,

    /// <summary>About SmartInput.</summary>
    NavAbout,

    /// <summary>
    /// Each member gets an implicit value from its position, starting at zero. Inserting, removing
    /// or reordering a member above shifts the value of every member after it, so anything that
    /// stores these keys as numbers would read a different key.
    /// </summary>
    PowerActive,

    PowerPaused,

    /// <summary>Switch button.</summary>
    PauseTypingAssistant,

    /// <summary>Switch button.</summary>
    ResumeTypingAssistant,

    /// <summary>Tooltip.</summary>
    PowerActiveTip,

    /// <summary>Tooltip.</summary>
    PowerPausedTip,

    /// <summary>Dialog button.</summary>
    Cancel,

    /// <summary>Dialog button.</summary>
    Close,

    /// <summary>Dialog button.</summary>
    Save,

    /// <summary>State.</summary>
    On,

    /// <summary>State.</summary>
    Off,

    /// <summary>Button.</summary>
    CancelOperation,

    SettingsCategories,

    /// <summary>Header.</summary>
    TabGeneral,

    /// <summary>Header.</summary>
    TabTyping,

    /// <summary>Header.</summary>
    TabTranslation,

    /// <summary>Header.</summary>
    TabFonts,

    /// <summary>Header.</summary>
    TabShortcuts,

    /// <summary>Card title.</summary>
    TypingAssistant,

    /// <summary>The emergency switch.</summary>
    EnableCocoTyping,

    /// <summary>Startup settings.</summary>
    Startup,

    /// <summary>A setting.</summary>
    RunWhenWindowsStarts,

    /// <summary>Shown when running for verification.</summary>
    StartupIsolatedInVerification,

    /// <summary>Shown when running for verification.</summary>
    StartupSavedInVerification,

    /// <summary>Update settings.</summary>
    Updates,

    /// <summary>A setting.</summary>
    CheckForUpdatesAtStartup,

    /// <summary>A setting.</summary>
    ReleaseChannel,

    /// <summary>An update channel.</summary>
    StableReleases,

    /// <summary>An update channel.</summary>
    StableAndPreviewReleases,

    /// <summary>Diagnostic and verification setting.</summary>
    UpdateSource,

    /// <summary>Button while editing the diagnostic update source.</summary>
    EditUpdateUrl,

    /// <summary>Text box shown when editing the diagnostic update source.</summary>
    UpdateManifestUrl,

    /// <summary>Confirmation.</summary>
    UpdateSourceSaved,

    /// <summary>Button.</summary>
    CheckForUpdates,

    /// <summary>Version indicator.</summary>
    InstalledVersion,

    /// <summary>Shown when running for verification.</summary>
    UpdatesDisabledInVerification,

    /// <summary>Progress text.</summary>
    CheckingForUpdates,

    /// <summary>Update notice.</summary>
    UpdateAvailable,

    /// <summary>Update notice.</summary>
    ViewReleaseAndInstallers,

    /// <summary>Update notice.</summary>
    UpdateNoticeText,

    /// <summary>Update notice.</summary>
    ViewRelease,

    /// <summary>Update notice.</summary>
    PendingUpdateText,

    /// <summary>Diagnostics settings.</summary>
    Diagnostics,

    /// <summary>A setting.</summary>
    DebugMode,

    /// <summary>A setting.</summary>
    DebugModeExplanation,

    /// <summary>Status phrase.</summary>
    DebugStatusOn,

    /// <summary>Status phrase.</summary>
    DebugStatusOnForThisRun,

    /// <summary>Status phrase.</summary>
    DebugStatusOff,

    /// <summary>Dialog heading.</summary>
    ReportTypingProblem,

    /// <summary>Dialog label.</summary>
    ExpectedTextPrompt,

    /// <summary>Shown when debug mode is off.</summary>
    TurnDebugOnFirst,

    /// <summary>Button.</summary>
    SaveReport,

    /// <summary>Result text.</summary>
    NothingSavedDebugOff,

    /// <summary>Result text.</summary>
    ReportSaved,

    /// <summary>Result text.</summary>
    ReportSavedWithoutExpected,

    /// <summary>Button.</summary>
    OpenLogFolder,

    /// <summary>Button.</summary>
    ClearLog,

    /// <summary>Confirmation.</summary>
    LogCleared,

    /// <summary>Diagnostics footer.</summary>
    CrashFolderNote,

    /// <summary>Link or button.</summary>
    OpenCrashFolder,

    /// <summary>Crash notice.</summary>
    LastSessionEndedNormally,

    /// <summary>Crash notice.</summary>
    LastSessionCrashed,

    /// <summary>Crash notice.</summary>
    LastSessionEndedWithoutRecord,

    /// <summary>Crash notice.</summary>
    HandledFaultsThisSession,

    /// <summary>Crash notice.</summary>
    ClosedUnexpectedly,

    /// <summary>Crash notice.</summary>
    ClosedWithoutRecord,

    /// <summary>Crash notice.</summary>
    WindowErrorTypingContinues,

    HelpLanguage,

    HelpButtonName,

    OpenFullHelp,

    HelpIntro,

    HelpContents,

    HelpYourShortcuts,

    HelpShortcutsNote,

    HelpSupport,

    HelpSupportText,

    CommandToggleLastWord,

    CommandUndoLastTranslation,

    CommandConvertSelectedWord,

    CommandAddSelectedWord,

    CommandTranslateSelectedText,

    CommandConvertNonDictionaryWords,

    CommandUndoManualCorrection,

    CommandTranslateClipboard,

    CommandPauseResume,

    TranslatingPressAgainToCancel,

    AboutTagline,

    AboutDedication,

    AboutSupportTitle,

    AboutSupportText,

    AboutSupportLink,

    AboutVersion,

    AboutReleaseDate,

    AboutPreview,

    AboutCopyright,

    License,

    LicenseSummary,

    ReadLicense,

    ThirdPartyNotices,

    /// <summary>Shown when a packaged document cannot be found.</summary>
    DocumentMissing,

    /// <summary>Header.</summary>
    TypingMode,

    ModeAutomaticCorrection,

    ModeAutomaticCorrectionDescription,

    ModePersianTypingDirect,

    ModePersianTypingDirectDescription,

    ModeCapsLockSwitch,

    ModeCapsLockSwitchDescription,

    ModeShiftSwitch,

    ModeShiftSwitchDescription,

    AnotherModeSelected,

    OtherMode,

    NotInUse,

    OnlyOneModeActive,

    OtherModes,

    OtherModesExplanation,

    /// <summary>Page title.</summary>
    Keyboard,

    /// <summary>Header.</summary>
    PersianKeyboardLayout,

    /// <summary>Link.</summary>
    DetectInstalledLayout,

    PersianStandardLayout,

    WindowsPersianLayout,

    /// <summary>Peek message.</summary>
    KeysTypeAsPersianStandard,

    /// <summary>Peek message.</summary>
    KeysTypeAsWindowsPersian,

    /// <summary>Peek message.</summary>
    KeysTypeAsEitherLayout,

    LayoutsInUse,

    /// <summary>Status text.</summary>
    NotInstalled,

    DefaultEnglishLayout,

    DefaultPersianLayout,

    Automatic,

    EnglishNotInstalled,

    PersianNotInstalled,

    /// <summary>Attention message.</summary>
    LayoutToInstall,

    Install,

    /// <summary>Header.</summary>
    LanguageEnglish,

    /// <summary>Card title.</summary>
    LanguagePersian,

    KeyLeftShift,

    KeyRightShift,

    KeyLeftCtrl,

    KeyRightCtrl,

    KeyLeftAlt,

    KeyRightAlt,

    /// <summary>A setting.</summary>
    HoldKey,

    /// <summary>Header.</summary>
    HoldKeyForEnglish,

    /// <summary>Card title.</summary>
    HoldKeyForPersian,

    HoldKeysConflict,

    /// <summary>Card title.</summary>
    TargetLanguage,

    /// <summary>Card title.</summary>
    CapsLockAndHoldKey,

    /// <summary>Note.</summary>
    AutomaticCapsLockRule,

    DirectCapsLockRule,

    /// <summary>Hold-key note.</summary>
    CapitalizeEnglishAfterPersian,

    /// <summary>Hold-key behavior.</summary>
    HoldKeyYieldsToShortcuts,

    /// <summary>Hold-key behavior.</summary>
    HoldKeyYieldsToShortcutsTip,

    /// <summary>Hold-key behavior.</summary>
    HeldBoundaryEndsEnglishLock,

    /// <summary>Hold-key note.</summary>
    HeldBoundaryEndsEnglishLockTip,

    /// <summary>Hold-key behavior.</summary>
    CapitalizeEnglishTip,

    /// <summary>A warning.</summary>
    HoldKeyWarning,

    /// <summary>A coordinated action.</summary>
    UseItForEnglish,

    /// <summary>Action description.</summary>
    UseItForEnglishTip,

    /// <summary>A warning.</summary>
    NoHoldKeyWarning,

    /// <summary>A warning (the hold key also types Persian mid-word).</summary>
    HoldKeyTypesPersianWarning,

    /// <summary>A coordinated action.</summary>
    HoldKeyForTypingEnglish,

    /// <summary>Caption.</summary>
    HoldNoteOff,

    /// <summary>Caption.</summary>
    HoldNoteCapsLockPersian,

    /// <summary>Caption.</summary>
    HoldNoteKeyPersian,

    /// <summary>Caption.</summary>
    HoldNoteCapsLockEnglish,

    /// <summary>Caption.</summary>
    HoldNoteKeyEnglish,

    /// <summary>Caption.</summary>
    DirectHoldNoteNone,

    /// <summary>Caption.</summary>
    DirectHoldNoteCapsLock,

    /// <summary>Caption.</summary>
    DirectHoldNoteKey,

    /// <summary>Caption.</summary>
    ModifierKeyNote,

    /// <summary>Header.</summary>
    PriorityForAmbiguousInput,

    /// <summary>Appears in the interface.</summary>
    PriorityNormal,

    /// <summary>Description.</summary>
    PriorityNormalDescription,

    /// <summary>Description.</summary>
    PriorityPersianDescription,

    /// <summary>Description.</summary>
    PriorityEnglishDescription,

    /// <summary>Option value.</summary>
    PriorityContextual,

    /// <summary>Option value.</summary>
    PriorityContextualDescription,

    /// <summary>Tooltip.</summary>
    PriorityScope,

    /// <summary>Header.</summary>
    WordForms,

    /// <summary>Footer.</summary>
    WordFormsChoice,

    /// <summary>Option value.</summary>
    WordFormsTip,

    /// <summary>Option value.</summary>
    WordFormsFull,

    /// <summary>Tooltip.</summary>
    WordFormsFullDescription,

    /// <summary>Option value.</summary>
    WordFormsEnclitics,

    /// <summary>Option value.</summary>
    WordFormsEncliticsDescription,

    WordFormsOffDescription,

    KeyboardLayoutGroup,

    /// <summary>A setting.</summary>
    StartNewWordAfterLayoutSwitch,

    /// <summary>Setting description.</summary>
    StartNewWordAfterLayoutSwitchTip,

    LayoutSwitchNote,

    /// <summary>Page title.</summary>
    CorrectionBehavior,

    /// <summary>Shown while direct mode selected.</summary>
    DirectTypingCardText,

    /// <summary>Shown while that mode selected.</summary>
    AutomaticCorrectionCardText,

    /// <summary>Header.</summary>
    Spelling,

    /// <summary>Card title.</summary>
    CorrectPersianTypos,

    /// <summary>Header.</summary>
    KeysThatFinishAWord,

    /// <summary>Footer.</summary>
    KeysThatFinishAWordNote,

    /// <summary>Setting.</summary>
    SpaceKey,

    /// <summary>Validation message.</summary>
    AtLeastOneFinishingKey,

    /// <summary>A setting.</summary>
    WhenCapsLockIsOn,

    /// <summary>A setting option.</summary>
    CapsLockSwitchLanguage,

    /// <summary>A setting option.</summary>
    CapsLockDirectWhileOn,

    /// <summary>A setting option.</summary>
    CapsLockManualWhileOn,

    CapsLockAutomaticWhileOnLegacy,

    /// <summary>A setting option's explanation.</summary>
    CapsLockAutomaticDescription,

    /// <summary>A setting option's explanation.</summary>
    CapsLockDirectDescription,

    /// <summary>A setting option's explanation.</summary>
    CapsLockManualDescription,

    /// <summary>A setting option's explanation.</summary>
    CapsLockSwitchDescription,

    /// <summary>Explanation.</summary>
    WindowsLanguageWhileCapsLockOn,

    /// <summary>Header.</summary>
    EnglishLetterCase,

    /// <summary>Option value.</summary>
    NormalLetterCase,

    /// <summary>Option value.</summary>
    CapitalLetters,

    /// <summary>A setting.</summary>
    LanguageGroup,

    /// <summary>Description.</summary>
    CapsLockSwitchNoDirection,

    /// <summary>A setting option.</summary>
    SwitchKey,

    /// <summary>Option value.</summary>
    SwitchKeyLeftShift,

    /// <summary>Option value.</summary>
    SwitchKeyRightShift,

    /// <summary>Header.</summary>
    ShiftSwitchTarget,

    /// <summary>Footer.</summary>
    ShiftSwitchExplanation,

    /// <summary>Peek message.</summary>
    ShiftSwitchShiftedCharacters,

    /// <summary>Setting.</summary>
    TextDirection,

    TextDirectionAndAmounts,

    /// <summary>Header.</summary>
    StabilizeMixedText,

    FormatCurrencyAmounts,

    /// <summary>Time-and-numbers setting caption.</summary>
    NoAmountsNote,

    /// <summary>Time-and-numbers setting caption.</summary>
    DirectTypingAmountNote,

    Numbers,

    /// <summary>Header.</summary>
    PersianDigitsInPersianText,

    /// <summary>Option value.</summary>
    PersianDigitsTip,

    /// <summary>Time-and-numbers setting caption.</summary>
    PersianDigitsNote,

    /// <summary>Page title.</summary>
    TranslationService,

    /// <summary>Appears in the interface.</summary>
    OnDeviceModel,

    /// <summary>Appears in the interface.</summary>
    EnableTranslationShortcut,

    /// <summary>Appears in the interface.</summary>
    TranslatedText,

    /// <summary>Checkbox option.</summary>
    MatchParagraphDirection,

    /// <summary>Option value.</summary>
    AllowUndoTranslation,

    /// <summary>Option value.</summary>
    TranslationTargetTip,

    /// <summary>Option value.</summary>
    TranslationShortcutsNote,

    /// <summary>Checkbox option.</summary>
    AllowClipboardFallback,

    /// <summary>Tooltip.</summary>
    AllowClipboardFallbackTip,

    /// <summary>Button.</summary>
    CancelDownload,

    CancelDownloadTip,

    /// <summary>Button.</summary>
    WarmUpLocalModel,

    WarmUpLocalModelTip,

    WarmUpLocalModelNote,

    ModelDownloadCancelled,

    /// <summary>Option value.</summary>
    ApiKey,

    /// <summary>Page title.</summary>
    AzureApiKey,

    /// <summary>Setting.</summary>
    ResourceRegion,

    /// <summary>Active-service status.</summary>
    KeyStoredSecurely,

    /// <summary>Appears in the interface.</summary>
    NoApiKeySaved,

    /// <summary>Button.</summary>
    SaveConnection,

    /// <summary>Appears in the interface.</summary>
    KeyCouldNotBeStored,

    EnterAzureKeyFirst,

    /// <summary>Caption under connection settings.</summary>
    ConnectionSaved,

    /// <summary>Button.</summary>
    TestConnection,

    /// <summary>Caption under connection settings.</summary>
    SaveBeforeTesting,

    /// <summary>Button.</summary>
    TestingConnection,

    /// <summary>Button.</summary>
    RemoveSavedKey,

    RemoveSavedKeyQuestion,

    RemoveSavedKeyBody,

    /// <summary>Dialog button.</summary>
    Remove,

    /// <summary>Caption under connection settings.</summary>
    SavedKeyRemoved,

    /// <summary>Appears in the interface.</summary>
    AzureConnection,

    /// <summary>Button.</summary>
    SetupHelp,

    /// <summary>Secondary attention message.</summary>
    AzureSendsOnlySelected,

    /// <summary>Appears in the interface.</summary>
    AzureSetupTitle,

    /// <summary>Label.</summary>
    AzureSetupStep1,

    AzureSetupStep2,

    AzureSetupStep3,

    AzureSetupStep4,

    /// <summary>Card text format.</summary>
    AzureSetupCosts,

    /// <summary>Shown in extra help content.</summary>
    TranslatorSetupDocs,

    /// <summary>Dialog prompt.</summary>
    OpenAzurePortal,

    /// <summary>Card title.</summary>
    OnDeviceTranslation,

    /// <summary>Secondary attention message.</summary>
    FirstDownloadNeedsInternet,

    /// <summary>Button.</summary>
    CheckModel,

    /// <summary>Header.</summary>
    DownloadModel,

    /// <summary>Page title.</summary>
    TypingFont,

    /// <summary>Attention message.</summary>
    NoSupportedAppDetected,

    /// <summary>Card text format.</summary>
    FontAppsSummary,

    /// <summary>Option value.</summary>
    SelectAtLeastOneApp,

    RestorePreviousFontsQuestion,

    ApplyFontQuestion,

    Restore,

    Apply,

    /// <summary>Card text format.</summary>
    NoApplicationChanged,

    /// <summary>Card text format.</summary>
    SomeApplicationsChanged,

    /// <summary>Page title.</summary>
    ApplicationDefaults,

    /// <summary>Button.</summary>
    RefreshApplications,

    /// <summary>Button.</summary>
    SelectSupported,

    /// <summary>Button.</summary>
    ApplyFont,

    /// <summary>Button.</summary>
    RestorePrevious,

    /// <summary>Page title.</summary>
    KeyboardShortcuts,

    /// <summary>Dialog field label.</summary>
    ChangeShortcutName,

    /// <summary>Page footer.</summary>
    ShortcutsHandledInApps,

    ConvertSelectedWordExplanation,

    TextServiceNotInstalled,

    TextServiceWorks,

    /// <summary>Card descriptive text format.</summary>
    SaveSelectedWordCorrections,

    WhenOffNoWordAdded,

    /// <summary>A setting.</summary>
    EnableToggleLastWord,

    /// <summary>Card descriptive text format.</summary>
    SaveLastWordCorrections,

    /// <summary>Command explanation.</summary>
    ToggleLastWordExplanation,

    NonDictionaryWordsUnavailable,

    /// <summary>Dialog field label.</summary>
    NewShortcut,

    PressKeyCombination,

    /// <summary>Dialog action.</summary>
    SaveShortcut,

    /// <summary>Dialog instructions.</summary>
    RecorderInstructions,

    /// <summary>Page footer.</summary>
    CurrentShortcut,

    /// <summary>Appears in the interface.</summary>
    NoWindowsKey,

    /// <summary>Shortcut dialog status.</summary>
    ShortcutInUse,

    ShortcutSaved,

    /// <summary>Page title.</summary>
    DictionaryViews,

    PersonalDictionary,

    BuiltInDictionary,

    /// <summary>Header.</summary>
    WordReviewQueue,

    /// <summary>Option value.</summary>
    SearchWordReviewQueue,

    SearchBuiltInDictionary,

    /// <summary>Header.</summary>
    SearchPersonalDictionary,

    SearchDictionary,

    /// <summary>Option value.</summary>
    AllLanguages,

    /// <summary>Header.</summary>
    FilterDictionaryLanguage,

    /// <summary>Card title.</summary>
    AutoAddConfirmedCorrections,

    /// <summary>Interface element.</summary>
    PersonalDictionaryWords,

    /// <summary>Interface element.</summary>
    BuiltInDictionaryWords,

    /// <summary>Highlighted display label.</summary>
    ColumnProposedWord,

    /// <summary>Header.</summary>
    ColumnTypedAs,

    /// <summary>Header.</summary>
    ColumnAwaitingReview,

    /// <summary>Header.</summary>
    ColumnDictionary,

    /// <summary>Header.</summary>
    ColumnStatus,

    /// <summary>Status phrase.</summary>
    ColumnStatusConversion,

    /// <summary>Option value.</summary>
    Word,

    /// <summary>Header.</summary>
    WordLanguage,

    NoWordsAwaitingReview,

    NoMatchingWords,

    /// <summary>Header.</summary>
    PreviousPage,

    /// <summary>Header.</summary>
    NextPage,

    /// <summary>Button.</summary>
    AddWords,

    /// <summary>Button.</summary>
    Import,

    /// <summary>Button.</summary>
    Export,

    NoPersonalWordsToExport,

    /// <summary>SmartInput personal dictionary contents.</summary>
    PersonalDictionaryFileType,

    /// <summary>Button.</summary>
    ExportedPersonalWords,

    /// <summary>Button.</summary>
    AcceptSelected,

    /// <summary>Button.</summary>
    AcceptAll,

    AcceptAllQuestion,

    AcceptAllBody,

    /// <summary>Acceptance summary.</summary>
    RetryKeepingCopy,

    /// <summary>Acceptance summary.</summary>
    CopyKept,

    /// <summary>Button.</summary>
    SelectPage,

    /// <summary>Button.</summary>
    ClearSelection,

    DictionaryHelp,

    /// <summary>Button.</summary>
    Edit,

    /// <summary>Dialog heading.</summary>
    EditPersonalWord,

    NeutralOlderEntry,

    /// <summary>Header.</summary>
    Category,

    CategoryGeneral,

    CategoryTechnical,

    CategoryName,

    /// <summary>Option value.</summary>
    CategoryAcronym,

    /// <summary>Option value.</summary>
    CategoryCommand,

    CategoryCurrency,

    /// <summary>Option value.</summary>
    ProtectFromAutomaticConversion,

    /// <summary>Checkbox option.</summary>
    EntryEnabled,

    WordSaved,

    /// <summary>Dialog message format.</summary>
    WordNotSaved,

    /// <summary>Button.</summary>
    Reject,

    /// <summary>Button.</summary>
    Delete,

    RejectProposedWordsQuestion,

    DeletePersonalWordsQuestion,

    RejectProposedWordsBody,

    DeletePersonalWordsBody,

    /// <summary>Button.</summary>
    RejectAll,

    /// <summary>Button.</summary>
    DeleteAll,

    DeleteAllPersonalWords,

    RejectAllQuestion,

    DeleteAllPersonalWordsQuestion,

    RejectAllBody,

    DeleteAllBody,

    /// <summary>Card badge format.</summary>
    WordCount,

    /// <summary>Caption format.</summary>
    SelectedOnPage,

    /// <summary>Header.</summary>
    SourceBuiltIn,

    /// <summary>Header.</summary>
    SourcePersonal,

    /// <summary>Header.</summary>
    LanguageNeutral,

    /// <summary>Header.</summary>
    StatusReadOnly,

    StatusAddedAutomatically,

    StatusAccepted,

    /// <summary>Status text.</summary>
    StatusDisabled,

    StatusProtected,

    StatusAllowed,

    ReviewUses,

    /// <summary>Card title format.</summary>
    UnsavedProposals,

    /// <summary>Card title format.</summary>
    NothingWasOverwritten,

    /// <summary>Band text format.</summary>
    Words,

    /// <summary>Option value.</summary>
    DetectFromLetters,

    /// <summary>Option value.</summary>
    AddToPersonalDictionary,

    /// <summary>Band text format.</summary>
    ImportSummary,

    /// <summary>Page title.</summary>
    LanguageCardTitle,

    /// <summary>Header.</summary>
    InterfaceLanguage,

    /// <summary>A setting.</summary>
    InterfaceLanguageTip,

    /// <summary>Page footer.</summary>
    InterfaceLanguageNote,

    /// <summary>Appears in the interface.</summary>
    AlreadyRunning,

    /// <summary>Attention message.</summary>
    CouldNotStart,

    /// <summary>Help topic.</summary>
    EnglishOnlyPlacesTitle,

    /// <summary>Help topic.</summary>
    EnglishOnlyPlacesIntro,

    /// <summary>Option value.</summary>
    EnglishOnlyFields,

    /// <summary>Option value.</summary>
    PlaceBrowserAddressBar,

    /// <summary>Option value.</summary>
    PlaceBrowserAddressBarTip,

    /// <summary>Option value.</summary>
    PlaceWebAddressField,

    /// <summary>Option value.</summary>
    PlaceWebAddressFieldTip,

    /// <summary>Option value.</summary>
    PlacePaymentCardField,

    /// <summary>Option value.</summary>
    PlacePaymentCardFieldTip,

    /// <summary>Option value.</summary>
    PlacePasswordField,

    /// <summary>Option value.</summary>
    PlacePasswordFieldTip,

    /// <summary>Page footer.</summary>
    EnglishOnlyFieldsNote,

    /// <summary>Option value.</summary>
    EnglishOnlyApplications,

    EnglishOnlyApplicationsNote,

    /// <summary>Appears in the interface.</summary>
    EnglishOnlyTerminals,

    EnglishOnlyLaunchers,

    EnglishOnlyDatabaseTools,

    EnglishOnlyRemoteDesktops,

    EnglishOnlyPasswordManagers,

    FontBrowsersNote,

    /// <summary>Page footer.</summary>
    FontNotInstalledNote,

    /// <summary>Option value.</summary>
    FontsRevertedNotice,

    /// <summary>Page title.</summary>
    ShowFontInBrowser,

    /// <summary>Page title.</summary>
    FontCheckNotOpened,

    /// <summary>Button.</summary>
    UpdateNow,

    /// <summary>Button.</summary>
    DownloadAndInstall,

    /// <summary>Appears in the interface.</summary>
    UpdateAvailableCardText,

    /// <summary>Status text.</summary>
    UpdateDownloadingText,

    /// <summary>Interface text.</summary>
    UpdateDownloadProgressName,

    /// <summary>Status text.</summary>
    UpdateVerifyingText,

    /// <summary>Status text format.</summary>
    UpdateReadyText,

    /// <summary>Status action.</summary>
    InstallAndRestart,

    /// <summary>Status text.</summary>
    UpdateInstallingText,

    /// <summary>Status text.</summary>
    UpdatePermissionRefusedText,

    UpdateCancelledText,

    /// <summary>Success message.</summary>
    UpdateRestartWindowsText,

    /// <summary>Success message.</summary>
    UpdateRestartFennovoText,

    RestartFennovo,

    UpdateDownloadFailedText,

    UpdateFileRejectedText,

    /// <summary>Status text.</summary>
    UpdateNotEnoughSpaceText,

    UpdateBlockedBySecurityText,

    /// <summary>Update status format.</summary>
    UpdateNewerInstalledText,

    /// <summary>Status text.</summary>
    UpdateFailedText,

    /// <summary>Status text.</summary>
    UpdateLaunchFailedText,

    /// <summary>Button.</summary>
    TryAgain,

    /// <summary>Button.</summary>
    OpenSetupLog,

    /// <summary>Button.</summary>
    OpenUpdateFolder,

    /// <summary>Status text format.</summary>
    UpdatedToText,

    /// <summary>
    /// A key added after this last member leaves the value of every earlier member unchanged.
    /// </summary>
    UpdateDidNotFinishText,
}
