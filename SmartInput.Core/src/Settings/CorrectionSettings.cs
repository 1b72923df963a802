namespace SmartInput.Core.Settings;

/// <summary>
/// Settings consumed by the correction core. The language is accepted only as an
/// existing TypingLanguagePair; languages are never added or changed here.
/// </summary>
public sealed record CorrectionSettings
{
    /// <summary>
    /// Unset properties keep these defaults because the record is built with init-only setters.
    /// </summary>
    public CorrectionMode Mode { get; init; } = CorrectionMode.Automatic;
    /// <summary>
    /// No initializer, so this takes the enum's zero value, like HoldLanguage below.
    /// </summary>
    public TypingEngine Engine { get; init; }
    public AmbiguousInputPriority AmbiguousInputPriority { get; init; } = AmbiguousInputPriority.Normal;
    public WordFormRecognition WordFormRecognition { get; init; } = WordFormRecognition.Full;
    /// <summary>
    /// The three boundary keys can be turned off independently.
    /// </summary>
    public bool CorrectOnSpace { get; init; } = true;
    public bool CorrectOnEnter { get; init; } = true;
    public bool CorrectOnTab { get; init; } = true;
    public bool StabilizeMixedDirectionText { get; init; } = true;
    public bool ParagraphDirectionPrefix { get; init; } = true;
    public bool RewriteParagraphStartForDirection { get; init; } = true;
    public bool FormatPersianAmounts { get; init; } = true;
    public bool GuardAmountExpansion { get; init; } = true;
    /// <summary>
    /// Off by default, unlike most switches here; Persian typo fixing must be turned on explicitly.
    /// </summary>
    public bool CorrectPersianTypos { get; init; }
    public bool UndoConversionOnBackspace { get; init; } = true;
    public bool ReopenConvertedWordOnBackspace { get; init; } = true;
    public bool CapsLockManualTypesDirectly { get; init; } = true;
    public bool DirectTypingTypesAllLayoutCharacters { get; init; } = true;
    public bool WawAtOnceOnlyInPersianWords { get; init; } = true;
    public bool ProtectPaymentFields { get; init; } = true;
    public bool GuardVisibleFirstTokenRecovery { get; init; } = true;
    public bool VisibleRecoveryNeedsTypedKeys { get; init; } = true;
    public bool PersianHoldIsPersianContext { get; init; } = true;
    public bool PersianOnlyKeyMayBeEnglishTypo { get; init; } = true;
    public bool PersianOnlyKeyInsertionMayBeEnglishTypo { get; init; } = true;
    public bool ProtectEnglishInWholeTextConversion { get; init; } = true;
    public bool CommonPersianAdditions { get; init; } = true;
    public bool PunctuationKeyWordsConvert { get; init; } = true;
    public bool ContextualIgnoresCapitalizedTerms { get; init; } = true;
    public bool RestoreContextAfterRetype { get; init; } = true;
    public bool ForgetContextWhenTypedTextIsDeleted { get; init; } = true;
    /// <summary>
    /// Reopening a converted word on Backspace is limited further by this switch.
    /// </summary>
    public bool ReopenNeedsTrustedEditor { get; init; } = true;
    public bool ShortWordsIgnoreCapitalizedTerms { get; init; } = true;
    public bool BilingualKeptWordIsNeutralContext { get; init; } = true;
    public bool DirectionMarksAreWordBoundary { get; init; } = true;
    public bool PunctuationFollowsWordBeforeCaret { get; init; } = true;
    /// <summary>
    /// A word whose keys read as one Persian word is not split into a converted word and a
    /// trailing '[' or ']' left as a bracket with nothing opening it.
    /// </summary>
    public bool UnmatchedTrailingBracketNeverSplitsAWord { get; init; } = true;
    /// <summary>
    /// Also off by default.
    /// </summary>
    public bool PeriodMarkWaitsForBoundary { get; init; }
    public bool PersianDigitsInPersianText { get; init; } = true;
    public bool KeepEnglishInEnglishOnlyApps { get; init; } = true;
    // A text-service session whose focused object is a slider, menu, toolbar,
    // desktop item or similar cannot accept inserted text. Keep it untouched
    // even if it was classified as a learnable text editor: latching there
    // turns ordinary slider keystrokes into phantom composition.
    public bool KeepNonTextTargetsUntouched { get; init; } = true;
    // Fail safe: until settings have loaded there are no exclusions, and after
    // a corrupt file the settings reader keeps the previous value - an
    // incompletely validated local path is never persisted anyway, so this can
    // only ever name places the user deliberately chose.
    public PlaceIdList EnglishOnlyPlacesTurnedOff { get; init; } = PlaceIdList.Empty;
    public bool TrackEditorOwnedCorrections { get; init; } = true;
    public bool TrackTextServiceCorrections { get; init; } = true;
    public bool LearnEnglishFromManualCorrections { get; init; } = true;
    /// <summary>
    /// Switching layout mid-word starts the word over instead of keeping it.
    /// </summary>
    public bool ResetWordOnLayoutChange { get; init; } = true;
    // The per-key default is English/English: each key stands for one layout and
    // "protecting English on that key" is an English/English record, the same fact
    // as the matching English-only switch. A Persian key only means something once
    // the user flips HoldLanguage to lock the other language to it, which is how a
    // Persian login keeps its keyboard Persian while Ctrl lets Latin words through.
    public EnglishHoldKey EnglishHoldKey { get; init; } = EnglishHoldKey.None;
    /// <summary>
    /// Which language the held key's other layout stands for: English/Persian locks it to Persian,
    /// Persian/English locks it to English. The default keeps the historic behaviour (held key is
    /// always English over Persian), so existing users see no change.
    /// </summary>
    public HoldLanguage HoldLanguage { get; init; }
    /// <summary>
    /// Off by default, so unless the user assigns one, no key forces Persian.
    /// </summary>
    public EnglishHoldKey PersianHoldKey { get; init; } = EnglishHoldKey.None;
    public bool HoldKeyYieldsToShortcuts { get; init; } = true;
    public bool HeldBoundaryEndsEnglishLock { get; init; } = true;
    public bool CapitalizeEnglishAfterPersian { get; init; } = true;
    /// <summary>
    /// Thresholds for automatic mode; how the correction core compares scores against them is not
    /// set here, only the defaults of 60 and 25.
    /// </summary>
    public int AutomaticTargetThreshold { get; init; } = 60;
    public int AutomaticMarginThreshold { get; init; } = 25;
    /// <summary>
    /// Time after a conversion during which Backspace undoes it; past 1200 ms it is an ordinary
    /// delete.
    /// </summary>
    public int UndoBackspaceWindowMs { get; init; } = 1200;
    /// <summary>
    /// Ctrl+Z gets a much longer window, 10 seconds, than Backspace.
    /// </summary>
    public int UndoCtrlZWindowMs { get; init; } = 10_000;
}
