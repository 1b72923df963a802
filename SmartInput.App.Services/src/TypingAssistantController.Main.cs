using System.Globalization;
using SmartInput.App.Services.Engines;
using SmartInput.App.Services.Modes;
using SmartInput.App.Services.Translation;
using SmartInput.App.Windows;
using SmartInput.Core.Detection;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Environments;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Environments;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;
using static SmartInput.Windows.Input.WindowsVirtualKeys;

namespace SmartInput.App.Services;

/// <summary>
/// The typing assistant: watches every key through the low-level keyboard hook, keeps the word
/// being typed, converts a word typed on the wrong layout when a boundary key ends it, types
/// Persian directly under a hold key or Caps Lock, undoes a conversion, runs the previous-word
/// command, and serves the selection commands and the translation feature. This piece holds its
/// state, its construction and start, and the helpers the other pieces share.
/// </summary>
internal sealed partial class TypingAssistantController
{
    /// <summary>Evidence the engine is given for a word that follows a Persian word; the
    /// detection policy caps context evidence at its own maximum.</summary>
    private const int PersianContextScore = 20;

    /// <summary>The longest a mouse press waits for a command's edit; the mouse hook must answer
    /// Windows well inside its low-level hook timeout.</summary>
    private const int MouseHoldLimitMilliseconds = 250;

    /// <summary>How many worker passes a newly registered diagnostic journal traces end to end.</summary>
    private const int TracedWorkerPasses = 32;

    // The pipeline lock (every typing decision), the hook's input gate (held keys), the editor
    // change lock (one change to the editor at a time) and the event publication lock.
    private readonly object _sync = new();
    private readonly object _inputGate = new();
    private readonly object _editorChangeLock = new();
    private readonly object _publishLock = new();

    private readonly LexiconStore _lexiconStore;
    private readonly IInputInjector? _injectorForTests;
    private readonly ITypingEnvironmentSource? _environment;
    private readonly IEditorWorkScheduler _editorWork;
    private readonly ForegroundLayoutService _layoutService;
    private readonly ManualTypingMode _manualMode;
    private readonly SelectedTextConversionService _selectedTextConversionService;
    private readonly NonDictionaryWordConverterService _nonDictionaryWordConverterService;
    private readonly KeyTokenBuffer _buffer = new();
    private readonly HookTimingStats _hookTiming = new();
    private readonly ManualResetEventSlim _commandIdle = new(true);
    private readonly List<HeldKey> _heldKeys = [];
    private readonly HashSet<int> _modifiersDownInWindows = [];
    private readonly HashSet<int> _ignoredHoldKeys = [];

    private AppSettings _settings;
    private AutoCorrectionEngineStack _engine;
    private GatedInputInjector _gate;
    private KeyboardHook? _keyboardHook;
    private MouseHook? _mouseHook;
    private WindowsForegroundSignalSource? _focusMonitor;
    private Task _published = Task.CompletedTask;

    // Counters, read and written across the hook, worker and UI threads.
    private long _settingsVersion;
    private long _keySequence;
    private long _targetEpoch;
    private long _commandTakenAt;
    private long _workRequestedAt;
    private long _lastEditorChangeAt = -1;
    private long _foregroundTargetIdentity;
    private long _holdWindow;
    private long _trackedControl;
    private long _trackedEpoch;
    private int _editorWorkRequested;
    private int _editorWorkOnHookThread;
    private int _engineWarmUps;
    private int _passedBesideCommand;
    private int _workerWatch;
    private int _consecutiveUnreadableFacts;
    private int _hookThreadId;
    private int _commandKeyDown;
    private int _englishHoldVirtualKey;
    private int _paragraphPersianWords;
    private int _paragraphEnglishWords;
    private int _paragraphEnglishProseWords;
    private int _backspacesSinceLastWordOperation;

    // Facts the worker prepares for the hook, each tagged with what it was read for.
    private ParagraphFact? _paragraphFact;
    private ProtectionFact? _protectionFact;
    private LayoutWatch? _layoutWatch;
    private JournalTarget? _journalTarget;
    private HeldKey? _keyInProgress;

    private bool _foreignInputSeen;
    private volatile bool _enrichmentStopped;
    private volatile bool _draining;
    private volatile bool _commandInterrupted;
    private volatile bool _mouseClickPending;
    private bool _handlingOnHookThread;
    private bool _editorWorkPending;
    private bool _heldKeysReleased;
    private bool _shiftDown;
    private bool _controlDown;
    private bool _altDown;
    private bool _windowsDown;
    private bool _leftControlDown;
    private bool _rightControlDown;
    private bool _leftShiftPhysicallyDown;
    private bool _rightShiftPhysicallyDown;
    private bool _englishHoldDown;
    private bool _holdTypedUnder;
    private bool _capsLockLayoutEngaged;
    private bool _shiftLanguageSwitchActive;
    private bool _shiftLanguageSwitchFirstCharPending;
    private bool _previousWordIsNeutralLatin;
    private bool _rightToLeftParagraph;
    private bool _rightToLeftEmbeddingOpen;
    private bool _paragraphMarked;
    private bool _selectAllPending;
    private bool _continuePersianEditAfterBackspace;
    private bool _visibleFirstTokenRecoveryPending = true;
    private bool _persianHoldWordOpen;
    private bool _englishWordLocked;
    private bool _englishLockEndsAtNextWord;
    private bool _keyWasEnglishPassThrough;
    private bool _englishCapitalPending;
    private bool _englishCapitalWordEnded;
    private bool _replaceUsingKeyBuffer;
    private bool _editorTextUntrusted;
    private bool _boundaryConversionRefusedByGuard;
    private bool _editorCorrectionPending;

    private HoldLanguage _heldLanguage;
    private KeyboardEvent _holdDownEvent;
    private KeyboardLayoutSnapshot _layoutBeforeCapsLock;
    private (long Target, nint Handle) _layoutAtLastKeyDown;
    private (long Target, nint Handle, ActiveLanguage Language) _ownLayoutRequest;
    private StrongTypingLanguage _previousStrongLanguage;
    private StrongTypingLanguage _wordBeforePreviousStrongLanguage;
    private LastConversion? _lastConversion;
    private ManualConversionResult? _lastManualConversion;
    private KeptWordContext? _keptWordContext;
    private ParagraphDirectionPlan? _lastParagraphDirectionPlan;
    private HotkeyGesture? _convertPreviousWordGesture;
    private WordToggle? _wordToggle;
    private (string Source, string Target)? _refusedCandidate;
    private (string Source, string Target)? _editorCorrectionRequest;
    private string _decisionReason = string.Empty;
    private string _bufferResetCause = string.Empty;
    private string? _previousPersianWordText;
    private string? _wordKeptAsBilingualByContext;
    private string? _leftToRightMarkedPunctuationBehindCaret;
    private string? _lastPreparedRoute;
    private string? _previousVisiblePrefix;
    private string? _prefixAtLastInvalidation;

    /// <param name="settings">The settings the controller starts with; the Update methods replace parts.</param>
    /// <param name="lexicon">The dictionaries the engine judges words by.</param>
    /// <param name="injector">The editor's input and reads; Windows' <see cref="InputInjector"/> when null.</param>
    /// <param name="editorWork">Where editor work runs off the hook; a <see cref="DedicatedEditorWorker"/> when null.</param>
    /// <param name="environment">The environment probe's view of the focused field, when the probe runs.</param>
    /// <param name="layoutHost">The foreground window's keyboard layouts; Windows' when null.</param>
    public TypingAssistantController(
        AppSettings settings,
        LexiconStore lexicon,
        IInputInjector? injector = null,
        IEditorWorkScheduler? editorWork = null,
        ITypingEnvironmentSource? environment = null,
        IKeyboardLayoutHost? layoutHost = null)
    {
        _settings = settings;
        _lexiconStore = lexicon;
        _injectorForTests = injector;
        _environment = environment;
        _editorWork = editorWork ?? new DedicatedEditorWorker();
        _layoutService = new ForegroundLayoutService(() => _settings.General, layoutHost);
        _engine = AutoCorrectionEngineStack.Create(EngineToRun(), _lexiconStore, _injectorForTests);
        _gate = CreateGate(_engine.Injector);
        _inputInjector.ShouldAbandonReplacement = ShouldAbandonReplacement;
        _buffer.DirectionMarksAreWordBoundary = settings.Correction.DirectionMarksAreWordBoundary;
        _manualMode = new ManualTypingMode(
            () => _settings,
            () => _engine,
            _layoutService,
            () => MappingLayout,
            PreparedProtection,
            EnvironmentRestricts,
            () => _inputInjector,
            () => _inputInjector.FocusedEditorLosesUnicodeBatches());
        _selectedTextConversionService = new SelectedTextConversionService(_inputInjector, _conversionEngine);
        _nonDictionaryWordConverterService = new NonDictionaryWordConverterService(_conversionEngine);
        TranslationSelectionEditor = new TranslationSelectionEditor(
            _inputInjector, SelectionWorker, CaptureInputMarker, IsInputCurrent, IsTargetRestricted,
            () => ControlEditor, () => TranslationClipboard);
        // The worker runs from here, idle until asked; the hooks wait for Start.
        _editorWork.Start(DrainHeldKeys, ReleaseOverdueHeldKeys, () => EditorWorkPending);
    }

    /// <summary>Converted words the user asked for (selection, previous-word command), to learn from.</summary>
    public event Action<IReadOnlyList<ManualConversionResult>>? ManualConversionsCompleted;

    /// <summary>A manual conversion the user switched back, so what was learned from it is withdrawn.</summary>
    public event EventHandler<ManualConversionResult>? ManualConversionUndone;

    /// <summary>An automatic conversion the user put back to the English they typed.</summary>
    public event Action<RestoredEnglishWord>? EnglishWordRestored;

    /// <summary>The translation feature's way to read and replace the selection.</summary>
    public ITranslationSelectionEditor TranslationSelectionEditor { get; }

    /// <summary>The clipboard the translation feature falls back on.</summary>
    public ITranslationClipboard TranslationClipboard { get; } = new Win32TranslationClipboard();

    /// <summary>Reads the explicit selection off the calling thread, within a time limit.</summary>
    internal ExplicitSelectionWorker SelectionWorker { get; } = new();

    /// <summary>
    /// Whether the shortcut commands that edit the text (undo, converting the selection's unknown
    /// words) may run: one switch with the previous-word command, whose keys typed during the edit
    /// could otherwise reach another field.
    /// </summary>
    internal bool HotkeyEditCommandsAvailable => PreviousWordOnHookAvailable;

    /// <summary>The convert-previous-word gesture as parsed; the parse needs Windows' key tables.</summary>
    internal HotkeyGesture? PreviousWordGestureForTest { set => _convertPreviousWordGesture = value; }

    /// <summary>Installs the keyboard and mouse hooks and the focus monitor, and asks the editor
    /// worker for the engine and UI Automation warm-ups and a first read of the field.</summary>
    public void Start()
    {
        lock (_sync)
        {
            UpdatePreviousWordGesture(_settings.Hotkeys);
        }

        _keyboardHook = new KeyboardHook(HandleKeyboardEvent, NoteForeignInjectedKeyDown);
        _mouseHook = new MouseHook(HandleMouseButtonDown);
        _focusMonitor = new WindowsForegroundSignalSource();
        _focusMonitor.FocusHintChanged += (_, _) => TargetMayHaveChanged();
        RequestEditorWork(8 | 1 | 2);
        Log($"Typing assistant started: mode={_settings.General.TypingMode}, engine={_engine.DisplayName}.");
    }

    /// <summary>Replaces the general settings; the same shape as <see cref="UpdateCorrectionSettings"/>.</summary>
    public void UpdateGeneralSettings(GeneralSettings general)
    {
        lock (_sync)
        {
            Interlocked.Increment(ref _settingsVersion);
            WithdrawEditorOwnedCorrection("settings changed");
            var modeChanged = general.TypingMode != _settings.General.TypingMode;
            // Which keys hold depends on the mode and on the assistant being on.
            if (modeChanged || general.Enabled != _settings.General.Enabled)
            {
                ClearHoldState("the typing mode or the on switch changed");
            }

            _settings = _settings with { General = general };
            if (modeChanged)
            {
                ResetTypingContext(true, $"typing mode changed to {general.TypingMode}");
                _manualMode.Reset();
            }

            RebuildEngineIfItChanged();
        }
    }

    /// <summary>Makes the session's journal the one the controller writes to, and traces the next
    /// worker passes end to end.</summary>
    public void RegisterDiagnostics(DiagnosticJournal journal)
    {
        DiagnosticJournalOverride = journal;
        Volatile.Write(ref _workerWatch, TracedWorkerPasses);
        journal.AddSummarySource(() =>
            $"hook timing: {_hookTiming.Describe()}; editor facts: {EditorFactsTiming.Describe()}; worker queue: {WorkerQueueDelay.Describe()}; editor work on the hook thread: {EditorWorkOnHookThread}; keys passed beside a command: {Volatile.Read(ref _passedBesideCommand)}");
    }

    // ---- Derived state ----

    private IInputInjector _inputInjector => _gate;

    private IPersianConversionEngine _conversionEngine => _engine.Conversion;

    private IPhysicalKeyTranslator _translator => _engine.Translator;

    private IDetectionEngine _detectionEngine => _engine.Detection;

    private DiagnosticJournal? DiagnosticJournalOverride { get; set; }

    private DiagnosticJournal? Journal => DiagnosticJournalOverride ?? DiagnosticLog.Journal;

    private HookTimingStats EditorFactsTiming { get; } = new();

    private HookTimingStats WorkerQueueDelay { get; } = new();

    private bool OnHookThread => _handlingOnHookThread && Environment.CurrentManagedThreadId == _hookThreadId;

    /// <summary>The Persian layout the keys are mapped through; Automatic tries each Persian layout.</summary>
    private PersianKeyboardLayout MappingLayout => _settings.General.PersianKeyboardLayout;

    private HoldKeyBindings HoldBindings => HoldKeyBindings.From(_settings.Correction);

    /// <summary>Persian words set their paragraph's direction with the mark before them.</summary>
    private bool UsesParagraphPrefix => _settings.Correction.ParagraphDirectionPrefix;

    /// <summary>The Shift switch marks the paragraph only where its run starts a known, empty paragraph;
    /// anywhere else it opens an embedding.</summary>
    private bool ShiftSwitchUsesParagraphPrefix =>
        UsesParagraphPrefix && _buffer.TryGetKnownParagraphText(out var paragraphText) && paragraphText.Length == 0;

    private bool ParagraphReadsRightToLeft => _rightToLeftParagraph || _paragraphMarked;

    /// <summary>A Persian hold key is bound and no English one: English runs are never typed under a hold.</summary>
    private bool OnlyAPersianHoldKey => HoldBindings is { English: EnglishHoldKey.None, Persian: not EnglishHoldKey.None };

    private string HotkeyEditCommandsUnavailableMessage => MessageText.Get(MessageKey.HotkeyEditCommandsOff);

    private TypingEngine EngineToRun() =>
        TypingEnginePolicy.Resolve(_settings.General.TypingMode, _settings.Correction.Engine);

    /// <summary>Protected or English-only field, or its protection is not known yet.</summary>
    private bool IsTargetRestricted() => PreparedProtection() != false || EnvironmentRestricts();

    /// <summary>The environment probe reports a password, read-only or English-only field.</summary>
    private bool EnvironmentRestricts() =>
        _environment is not null
        && TypingTargetPolicy.Decide(_environment.Current, DateTimeOffset.UtcNow, TypingTargetPolicy.DefaultMaxEvidenceAge).Restricts;

    // ---- The key path ----

    /// <summary>
    /// One key in typed order: the layout checks before it, the decision, the notes after it. The
    /// key is counted once handled, so a read the worker takes after it belongs to the next key.
    /// </summary>
    private bool HandleKeyboardEventInOrder(KeyboardEvent keyEvent)
    {
        if (keyEvent.IsKeyDown)
        {
            if (ComparesLayoutBetweenKeys)
            {
                NoteLayoutChangeBetweenKeys();
            }

            RestoreLayoutTheEditorChangedAfterAnEdit(keyEvent.VirtualKey);
            _keyWasEnglishPassThrough = false;
        }

        var persianWordsBeforeKey = _paragraphPersianWords;
        var handled = HandleKeyboardEventCore(keyEvent);
        NoteKeyForEnglishCapital(keyEvent, persianWordsBeforeKey);
        if (keyEvent.IsKeyDown)
        {
            if (!IsModifierKey(keyEvent.VirtualKey))
            {
                NoteTrackedTextControl();
            }

            if (MayMoveFocus(keyEvent.VirtualKey))
            {
                TargetMayHaveChanged();
            }

            // Foreign input before this key has now been judged by it.
            Volatile.Write(ref _foreignInputSeen, false);
            Interlocked.Increment(ref _keySequence);
        }

        return handled;
    }

    /// <summary>A key that already reached the editor as typed: only recorded, never judged.</summary>
    private void RecordKeySentOnAsTyped(KeyboardEvent keyEvent)
    {
        var virtualKey = keyEvent.VirtualKey;
        if (IsShiftKey(virtualKey))
        {
            NoteModifierInWindows(keyEvent);
            if (virtualKey == VkRShift)
            {
                _rightShiftPhysicallyDown = keyEvent.IsKeyDown;
            }
            else
            {
                _leftShiftPhysicallyDown = keyEvent.IsKeyDown;
            }

            _shiftDown = _leftShiftPhysicallyDown || _rightShiftPhysicallyDown;
            return;
        }

        if (IsControlKey(virtualKey))
        {
            NoteModifierInWindows(keyEvent);
            NoteControlKey(keyEvent);
            return;
        }

        if (IsAltKey(virtualKey))
        {
            NoteModifierInWindows(keyEvent);
            _altDown = keyEvent.IsKeyDown;
            return;
        }

        if (IsWindowsKey(virtualKey))
        {
            _windowsDown = keyEvent.IsKeyDown;
            return;
        }

        if (!keyEvent.IsKeyDown)
        {
            return;
        }

        Interlocked.Increment(ref _keySequence);
        _lastConversion = null;
        if (_controlDown || _altDown || _windowsDown)
        {
            // A shortcut went on unjudged: what it did to the text is unknown.
            _bufferResetCause = "a shortcut reached the editor as typed while editor work was pending";
            _buffer.Reset();
            return;
        }

        _buffer.OnKeyDown(virtualKey, _shiftDown);
    }

    /// <summary>Tab, Enter, Escape, navigation and shortcut keys may move the focus.</summary>
    private bool MayMoveFocus(int virtualKey) =>
        virtualKey is VkTab or VkReturn or 0x1B or (>= 0x21 and <= 0x28)
        || (!IsModifierKey(virtualKey) && (_controlDown || _altDown || _windowsDown));

    private static bool IsShiftKey(int virtualKey) => virtualKey is VkShift or VkLShift or VkRShift;

    private static bool IsControlKey(int virtualKey) => virtualKey is VkControl or VkLControl or VkRControl;

    private static bool IsAltKey(int virtualKey) => virtualKey is VkMenu or VkLMenu or VkRMenu;

    private static bool IsWindowsKey(int virtualKey) => virtualKey is VkLWin or VkRWin;

    /// <summary>A key that types text or a space with no shortcut modifier down.</summary>
    private bool IsPlainTypingKey(int virtualKey) =>
        !_controlDown && !_altDown && !_windowsDown
        && (virtualKey is VkSpace or VkBack || EnglishUsKeyRenderer.TryCreateStroke(virtualKey, _shiftDown, out _));

    /// <summary>A key that puts or takes away text: printable keys, the boundaries and Backspace.</summary>
    private static bool ProducesText(int virtualKey) =>
        virtualKey == VkBack || KeyTokenBuffer.IsBoundaryKey(virtualKey) || EnglishUsKeyRenderer.TryCreateStroke(virtualKey, false, out _);

    /// <summary>A boundary key the settings let end and judge a word, in Automatic correction.</summary>
    private bool ShouldAutoEvaluateOnBoundary(int virtualKey) =>
        EffectiveCorrectionMode == CorrectionMode.Automatic
        && virtualKey switch
        {
            VkSpace => _settings.Correction.CorrectOnSpace,
            VkReturn => _settings.Correction.CorrectOnEnter,
            VkTab => _settings.Correction.CorrectOnTab,
            _ => false
        };

    /// <summary>With Control down: select-all, paste, cut, undo, redo, word deletion and caret moves.</summary>
    private static bool InvalidatesBufferedTypingContext(int virtualKey) =>
        virtualKey is VkA or 0x56 or 0x58 or VkZ or 0x59 or VkBack or VkDelete or (>= 0x21 and <= 0x28);

    /// <summary>Without Control: caret moves and Delete.</summary>
    private static bool InvalidatesBufferedTypingContextWithoutControl(int virtualKey) =>
        virtualKey is VkDelete or (>= 0x21 and <= 0x28);

    private static string InvalidationReason(int virtualKey, bool controlWasDown)
    {
        var key = virtualKey switch
        {
            0x21 => "page-up",
            0x22 => "page-down",
            0x23 => "end",
            VkHome => "home",
            0x25 => "left",
            0x26 => "up",
            0x27 => "right",
            0x28 => "down",
            VkDelete => "delete",
            VkBack => "backspace",
            VkA => "select-all",
            0x56 => "paste",
            0x58 => "cut",
            VkZ => "undo",
            0x59 => "redo",
            _ => $"vk-0x{virtualKey:X2}"
        };
        return controlWasDown ? $"ctrl+{key}" : key;
    }

    private static string DescribeKey(int virtualKey, bool shiftDown)
    {
        var key = virtualKey switch
        {
            VkSpace => "space",
            VkReturn => "enter",
            VkTab => "tab",
            _ => EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown, out var stroke)
                ? $"'{stroke.SourceCharacter}'"
                : $"vk-0x{virtualKey:X2}"
        };
        return shiftDown && virtualKey is VkSpace or VkReturn or VkTab ? "shift+" + key : key;
    }

    // ---- Modifiers, holds and the mouse ----

    /// <summary>A modifier whose release never reached the hook reads up in Windows: its flag is
    /// dropped, and a Shift goes through its release.</summary>
    private void ResyncModifierFlagsWithWindows()
    {
        var stuck = new List<string>();
        if (_leftShiftPhysicallyDown && !KeyIsPhysicallyDown(VkLShift))
        {
            stuck.Add("left shift");
            NoteShiftKey(false, false);
        }

        if (_rightShiftPhysicallyDown && !KeyIsPhysicallyDown(VkRShift))
        {
            stuck.Add("right shift");
            NoteShiftKey(true, false);
        }

        if (_leftControlDown && !KeyIsPhysicallyDown(VkLControl))
        {
            stuck.Add("left control");
            _leftControlDown = false;
        }

        if (_rightControlDown && !KeyIsPhysicallyDown(VkRControl))
        {
            stuck.Add("right control");
            _rightControlDown = false;
        }

        _controlDown = _leftControlDown || _rightControlDown;
        if (_altDown && !KeyIsPhysicallyDown(VkMenu))
        {
            stuck.Add("alt");
            _altDown = false;
        }

        if (_windowsDown && !KeyIsPhysicallyDown(VkLWin) && !KeyIsPhysicallyDown(VkRWin))
        {
            stuck.Add("windows");
            _windowsDown = false;
        }

        _modifiersDownInWindows.RemoveWhere(virtualKey => !KeyIsPhysicallyDown(virtualKey));
        if (stuck.Count > 0)
        {
            Log($"Modifier flags corrected: {string.Join(", ", stuck)} read up in Windows; its release was missed.");
        }
    }

    /// <summary>A key Windows holds down is pressed again: auto-repeat finds it already down before
    /// this event, while a key that reads up missed its release, and its record is dropped.</summary>
    private bool IsNewPressOfAKeyDownInWindows(KeyboardEvent keyEvent)
    {
        if (!keyEvent.IsKeyDown || KeyIsPhysicallyDown(keyEvent.VirtualKey))
        {
            return false;
        }

        _modifiersDownInWindows.Remove(keyEvent.VirtualKey);
        return true;
    }

    /// <summary>Records a modifier Windows has seen go down or up.</summary>
    private void NoteModifierInWindows(KeyboardEvent keyEvent)
    {
        if (keyEvent.IsKeyDown)
        {
            _modifiersDownInWindows.Add(keyEvent.VirtualKey);
        }
        else
        {
            _modifiersDownInWindows.Remove(keyEvent.VirtualKey);
        }
    }

    private void NoteControlKey(KeyboardEvent keyEvent)
    {
        if (keyEvent.VirtualKey == VkRControl)
        {
            _rightControlDown = keyEvent.IsKeyDown;
        }
        else
        {
            _leftControlDown = keyEvent.IsKeyDown;
        }

        _controlDown = _leftControlDown || _rightControlDown;
    }

    /// <summary>
    /// Whether Control, Alt or Windows is down as Windows sees it (a hold key, which Windows never
    /// saw, is not); on the hook thread the physical state is asked as well.
    /// </summary>
    private bool ShortcutModifierDown(bool onHookThread) =>
        _windowsDown || _leftControlDown || _rightControlDown || _altDown
        || (onHookThread && (KeyIsPhysicallyDown(VkControl) || KeyIsPhysicallyDown(VkMenu) || KeyIsPhysicallyDown(VkLWin) || KeyIsPhysicallyDown(VkRWin)));

    /// <summary>
    /// The first key under a bare hold press completes a shortcut: the swallowed hold press and
    /// this key go on in that order, behind the program's own input, and the hold ends.
    /// </summary>
    private bool TryHandFreshHoldToShortcut(KeyboardEvent keyEvent)
    {
        var holdPress = _holdDownEvent;
        if (!_gate.Inner.ReplayKeyEvents([holdPress, keyEvent]))
        {
            Log($"Hold key vk=0x{holdPress.VirtualKey:X2} could not be handed to the shortcut with vk=0x{keyEvent.VirtualKey:X2} (SendInput error {_gate.Inner.LastSendInputError}).");
            return false;
        }

        Log($"Hold key vk=0x{holdPress.VirtualKey:X2} handed to the shortcut with vk=0x{keyEvent.VirtualKey:X2}: both go on to Windows.");
        var language = _heldLanguage;
        _englishHoldDown = false;
        _englishHoldVirtualKey = 0;
        _holdWindow = 0;
        EndPersianHoldWord(language);
        // Windows now holds the hold key down as the modifier it is.
        NoteModifierInWindows(holdPress);
        if (IsControlKey(holdPress.VirtualKey))
        {
            NoteControlKey(holdPress);
        }
        else if (IsAltKey(holdPress.VirtualKey))
        {
            _altDown = true;
        }
        else if (IsWindowsKey(holdPress.VirtualKey))
        {
            _windowsDown = true;
        }

        return true;
    }

    /// <summary>Drops the hold: its key, its language and the keys ignored beside it.</summary>
    private void ClearHoldState(string reason)
    {
        if (_englishHoldDown)
        {
            Log($"Hold of vk=0x{_englishHoldVirtualKey:X2} ({_heldLanguage}) dropped: {reason}.");
        }

        var language = _heldLanguage;
        _englishHoldDown = false;
        _englishHoldVirtualKey = 0;
        _holdWindow = 0;
        _ignoredHoldKeys.Clear();
        EndPersianHoldWord(language);
    }

    /// <summary>Closes a Persian word typed under a hold: the manual component starts afresh.</summary>
    private void EndPersianHoldWord(HoldLanguage language)
    {
        if (_persianHoldWordOpen)
        {
            Log($"Persian hold word closed at a {language} hold change.");
        }

        _persianHoldWordOpen = false;
        _manualMode.Reset();
    }

    /// <summary>The manual component types the key's Persian character itself.</summary>
    private bool TypeThroughManualComponent(KeyboardEvent keyEvent) =>
        _manualMode.HandleKeyDown(keyEvent.VirtualKey, _shiftDown, _controlDown, _altDown, _windowsDown, persianTypingDirect: true);

    /// <summary>A button press may move the caret or the focus; it waits while a command edits.</summary>
    private void HandleMouseButtonDown()
    {
        _mouseClickPending = true;
        // Paired with the command's fence: either the command sees the click, or the click waits.
        Interlocked.MemoryBarrier();
        HoldMousePressWhileCommandEdits();
        TargetMayHaveChanged();
    }

    /// <summary>A click since the last key moved the caret somewhere unknown.</summary>
    private void ApplyPendingMouseClick()
    {
        if (!_mouseClickPending)
        {
            return;
        }

        _mouseClickPending = false;
        _wordToggle = null;
        ResetTypingContextAfterCaretMove(false, "mouse-click");
    }

    // ---- Words ----

    internal static string TokenText(BufferedToken token) =>
        new(token.Strokes.Select(static stroke => stroke.SourceCharacter).ToArray());

    /// <summary>The word as the editor shows it: characters typed in place of a key included.</summary>
    private static string ShownText(BufferedToken token) =>
        new(token.Strokes.Select(static stroke => stroke.ShownCharacter).ToArray());

    /// <summary>Equal texts, or equal but for the case of ASCII letters, which Caps Lock may flip.</summary>
    internal static bool PhysicalTextEquals(string actual, string expected) =>
        string.Equals(actual, expected, StringComparison.Ordinal)
        || (actual.Length == expected.Length
            && expected.All(static character => char.IsAsciiLetter(character))
            && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase));

    private static bool HasEmittedCharacters(BufferedToken token) =>
        token.Strokes.Any(static stroke => stroke.EmittedCharacter != (char)0);

    private static bool ContainsLatinLetter(BufferedToken token) =>
        token.Strokes.Any(static stroke => char.IsAsciiLetter(stroke.ShownCharacter));

    private bool SourceLayoutIsEnglish() => _layoutService.GetActiveLayout().Language == ActiveLanguage.English;

    /// <summary>A forced conversion may give one character; an automatic one only under the
    /// Persian priority or right after a Persian word.</summary>
    private bool CanAutoConvertSinglePersianCharacter(BufferedToken token, bool automatic) =>
        !automatic
        || (token.Count == 1
            && (AmbiguousInputPriorityPolicy.ConvertsIsolatedLetter(_settings.Correction.AmbiguousInputPriority)
                || _previousStrongLanguage == StrongTypingLanguage.Persian));

    /// <summary>A word no dictionary knows converts only inside a right-to-left paragraph and not
    /// right after an English or neutral word.</summary>
    private static bool AllowsUnknownPersianWords(bool rightToLeftParagraph, bool previousIsEnglishOrNeutral) =>
        rightToLeftParagraph && !previousIsEnglishOrNeutral;

    /// <summary>
    /// Judges the word a boundary ends: the first word after a reset may be taken from the editor's
    /// read, a word whose start the keys did not see converts only where the read shows it standing
    /// alone (otherwise the guard refuses it), and a read that contradicts the keys makes the
    /// replacement work from the key record.
    /// </summary>
    private bool TryPrepareBoundaryConversion(
        BufferedToken lastToken,
        bool forcePersian,
        out BufferedToken token,
        out string source,
        out string target,
        out string detectionSource,
        out string detectionTarget)
    {
        token = lastToken;
        source = target = detectionSource = detectionTarget = string.Empty;
        _boundaryConversionRefusedByGuard = false;
        _replaceUsingKeyBuffer = false;
        if (!forcePersian && EffectiveCorrectionMode != CorrectionMode.Automatic)
        {
            _decisionReason = "not Automatic correction";
            return false;
        }

        var fact = Volatile.Read(ref _paragraphFact);
        var visiblePrefix = fact is { Read: true }
                            && fact.Sequence == Volatile.Read(ref _keySequence)
                            && fact.Epoch == Volatile.Read(ref _targetEpoch)
            ? fact.Prefix.TrimEnd(DirectionControls)
            : null;

        if (ShouldAttemptVisibleFirstTokenRecovery(_visibleFirstTokenRecoveryPending, lastToken))
        {
            _visibleFirstTokenRecoveryPending = false;
            if (visiblePrefix is not null
                && VisibleRecoveryMayJudge(_settings.Correction.VisibleRecoveryNeedsTypedKeys, lastToken.Count)
                && TryCreateTrailingVisibleToken(visiblePrefix, out var visibleToken, out var remainder)
                && ShouldPreferVisibleFirstToken(lastToken, visibleToken, remainder, _settings.Correction.GuardVisibleFirstTokenRecovery))
            {
                Log($"First word taken from the editor: '{DiagnosticLog.Tail(TokenText(visibleToken), 24)}' (the keys saw '{DiagnosticLog.Tail(TokenText(lastToken), 24)}').");
                RecordVisibleRead(VisibleTokenCheck.Confirmed, visiblePrefix, TokenText(lastToken));
                token = visibleToken;
            }
        }

        if (token.Count == 0)
        {
            _decisionReason = "no word before the boundary";
            return false;
        }

        if (_editorTextUntrusted && !TryRecoverEditorTrust(token, out _, out _))
        {
            _replaceUsingKeyBuffer = true;
        }

        if (!token.StartKnown)
        {
            // Only a read that shows the whole typed word standing alone proves where it starts.
            if (visiblePrefix is not null
                && TryCreateTrailingVisibleToken(visiblePrefix, out var standing, out var after)
                && after.Length == 0
                && PhysicalTextEquals(TokenText(standing), TokenText(token)))
            {
                token = token with { StartKnown = true };
                RecordVisibleRead(VisibleTokenCheck.Confirmed, visiblePrefix, TokenText(token));
            }
            else
            {
                if (TryPrepareConversion(token, forcePersian, out var refusedSource, out var refusedTarget, out _, out _))
                {
                    _decisionReason = "REFUSED: the word's start was typed before a click, focus change or reset, and the editor does not show it standing alone";
                    _boundaryConversionRefusedByGuard = true;
                    _refusedCandidate = (refusedSource, refusedTarget);
                }
                else
                {
                    _decisionReason = "kept: the engine keeps the word (its start is not known either)";
                }

                if (visiblePrefix is null)
                {
                    RecordVisibleRead(VisibleTokenCheck.Unreadable, string.Empty, TokenText(token));
                }

                return false;
            }
        }
        else if (visiblePrefix is not null && !HasEmittedCharacters(token))
        {
            // The editor must show the typed word, or be one key behind it.
            var shown = ShownText(token);
            var seen = BidiControlCharacters.Remove(visiblePrefix);
            var agrees = seen.Length >= shown.Length && PhysicalTextEquals(seen[^shown.Length..], shown);
            var catchingUp = shown.Length > 1 && seen.Length >= shown.Length - 1
                             && PhysicalTextEquals(seen[^(shown.Length - 1)..], shown[..^1]);
            if (!agrees && !catchingUp)
            {
                SetEditorTextTrust(true, $"the editor shows '{DiagnosticLog.Tail(seen, 24)}' where the keys typed '{DiagnosticLog.Tail(shown, 24)}'");
                _replaceUsingKeyBuffer = true;
            }
        }

        if (!TryPrepareConversion(token, forcePersian, out source, out target, out detectionSource, out detectionTarget))
        {
            _decisionReason = "kept: the engine keeps the word, or the layout or the field does not allow a conversion";
            return false;
        }

        _decisionReason = "converted";
        return true;
    }

    /// <summary>
    /// The last word of an editor read as a token of English keys, with what follows it; false
    /// when the read ends with no word or the word has a character no English key types.
    /// </summary>
    private bool TryCreateTrailingVisibleToken(string visiblePrefix, out BufferedToken token, out string remainder)
    {
        token = BufferedToken.Empty;
        if (!TryExtractTrailingWord(visiblePrefix, out var word, out remainder))
        {
            return false;
        }

        var strokes = new List<BufferedKeyStroke>(word.Length);
        foreach (var character in word)
        {
            if (!EnglishUsKeyRenderer.TryCreateStroke(character, out var stroke))
            {
                return false;
            }

            strokes.Add(stroke);
        }

        var text = BidiControlCharacters.Remove(visiblePrefix);
        var before = text[..^(word.Length + remainder.Length)];
        var spaces = before.Length - before.TrimEnd(' ').Length;
        var sentenceBefore = before.TrimEnd();
        token = new BufferedToken(
            strokes,
            StartsSentence: sentenceBefore.Length == 0 || sentenceBefore[^1] is '.' or '!' or '?' or '؟',
            HasLeadingSpace: spaces > 0,
            LeadingSpaceCount: spaces,
            StartKnown: true,
            PrecedingText: TryExtractTrailingWord(before, out var preceding, out _) ? preceding : string.Empty);
        return true;
    }

    /// <summary>Remembers the read a decision used, so the same read is not new evidence later.</summary>
    private void RecordVisibleRead(VisibleTokenCheck check, string visiblePrefix, string typedText)
    {
        _previousVisiblePrefix = visiblePrefix;
        Journal?.Event("editor.read", "check", check.ToString(), "typed", DiagnosticLog.Tail(typedText, 24), "visible", DiagnosticLog.Tail(visiblePrefix, 24));
    }

    private void ForgetVisibleReadHistory()
    {
        _previousVisiblePrefix = null;
        _prefixAtLastInvalidation = null;
    }

    /// <summary>
    /// With the Persian priority, the key that types waw is typed as waw at once: the editor shows
    /// the Persian letter and the word goes on. A word the policy withholds it from keeps the key.
    /// </summary>
    private bool TryTypeWawAtOnce(int virtualKey)
    {
        if (!AmbiguousInputPriorityPolicy.TypesWawAtOnce(_settings.Correction.AmbiguousInputPriority)
            || _controlDown || _altDown || _windowsDown
            || !EnglishUsKeyRenderer.TryCreateStroke(virtualKey, _shiftDown, out var stroke)
            || !_translator.TryConvertVisibleText(stroke.SourceCharacter.ToString(), MappingLayout, out var mapped)
            || mapped != "و"
            || !SourceLayoutIsEnglish()
            || IsTargetRestricted())
        {
            return false;
        }

        var keys = _buffer.GetCurrentToken().Strokes.Append(stroke).Select(WawKey).ToList();
        var rule = WawAtOncePolicy.Withheld(
            _settings.Correction.WawAtOnceOnlyInPersianWords,
            keys,
            _previousStrongLanguage == StrongTypingLanguage.English,
            _detectionEngine.IsEnglishWord);
        if (rule != WawAtOnceRule.None)
        {
            Log($"Waw withheld ({rule}): the key stays part of the word as typed.");
            return false;
        }

        if (!_inputInjector.SendUnicodeText(mapped))
        {
            return false;
        }

        _buffer.OnKeyDown(virtualKey, _shiftDown, mapped[0]);
        return true;
    }

    private WawAtOnceKey WawKey(BufferedKeyStroke stroke)
    {
        var isPersianLetter = _translator.TryConvertVisibleText(stroke.SourceCharacter.ToString(), MappingLayout, out var persian)
                              && persian.Length == 1 && persian[0] is >= '\u0600' and <= '\u06FF' && char.IsLetter(persian[0]);
        return new WawAtOnceKey(
            stroke.SourceCharacter,
            isPersianLetter,
            stroke.ShiftDown && char.IsAsciiLetter(stroke.SourceCharacter)
                && !_translator.IsShiftedPersianLetterKey(stroke.VirtualKey, MappingLayout));
    }

    /// <summary>An English key under an English hold while a Persian layout is active: the English
    /// character is typed in its place.</summary>
    private bool TryInjectEnglishKeyUnderOtherLayout(int virtualKey)
    {
        if (_controlDown || _altDown || _windowsDown
            || _layoutService.GetActiveLayout().Language != ActiveLanguage.Persian
            || !EnglishUsKeyRenderer.TryCreateStroke(virtualKey, _shiftDown, out var stroke))
        {
            return false;
        }

        return _inputInjector.SendUnicodeText(stroke.SourceCharacter.ToString());
    }

    /// <summary>
    /// A sentence sign pressed on the English layout: judged as it is pressed, with its form in the
    /// Persian layout. A key that is a letter there (the waw and kaf keys) is no punctuation.
    /// </summary>
    private ImmediatePunctuation? GetImmediatePunctuation(int virtualKey, bool shiftDown)
    {
        if (_controlDown || _altDown || _windowsDown
            || !EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown, out var stroke)
            || stroke.SourceCharacter is not ('.' or ',' or ';' or ':' or '?' or '!')
            || KeyboardLayoutRegistry.GetPersianTargets(MappingLayout)
                .Select(layout => layout.MapKey(virtualKey, shiftDown ? KeyModifiers.Shift : KeyModifiers.None))
                .FirstOrDefault(mapped => mapped is { Length: 1 }) is not string persian
            || persian.Any(char.IsLetter))
        {
            return null;
        }

        return new ImmediatePunctuation(stroke.SourceCharacter.ToString(), persian, stroke.SourceCharacter is '.' or '!' or '?');
    }

    /// <summary>The sign belongs to a technical token (an address, a version, a file name).</summary>
    private static bool PunctuationStaysAsTyped(BufferedToken token, ImmediatePunctuation punctuation) =>
        token.Count > 0
        && (TechnicalPatterns.IsStrongPattern(TokenText(token))
            || TechnicalPatterns.IsStrongPattern(TokenText(token) + punctuation.SourceText));

    /// <summary>A period after a word may be inside it (an abbreviation, an address): with the
    /// setting on it waits for the word's own boundary.</summary>
    private bool PeriodWaitsForItsWordEnd(BufferedToken token, ImmediatePunctuation punctuation) =>
        _settings.Correction.PeriodMarkWaitsForBoundary && token.Count > 0 && punctuation.SourceText == ".";

    /// <summary>
    /// An English word kept at a Space in a right-to-left paragraph, ending with punctuation: a
    /// left-to-right mark keeps the punctuation beside the word.
    /// </summary>
    private bool TryStabilizeEnglishPunctuation(BufferedToken token, ushort boundaryVirtualKey)
    {
        if (boundaryVirtualKey != VkSpace
            || !_settings.Correction.StabilizeMixedDirectionText
            || !ParagraphReadsRightToLeft
            || !ContainsLatinLetter(token))
        {
            return false;
        }

        var shown = ShownText(token);
        var stabilized = BidiControlCharacters.StabilizeTerminalLeftToRightPunctuation(shown);
        if (stabilized.Length == shown.Length || IsTargetRestricted())
        {
            return false;
        }

        var mark = stabilized[shown.Length..];
        if (!_inputInjector.SendUnicodeText(mark + " "))
        {
            return false;
        }

        _buffer.RecordInjectedText(mark);
        _buffer.OnKeyDown(boundaryVirtualKey, false);
        NoteKeptEnglishWord(TokenText(token));
        Log($"English word '{DiagnosticLog.Tail(shown, 24)}' kept; its punctuation is anchored with a left-to-right mark.");
        return true;
    }

    /// <summary>Deletes exactly this text before the caret with Backspaces, if the window is still
    /// the one it was typed in.</summary>
    private void QueueExactTextDeletion(string text, long window)
    {
        if (window == 0 || window != _inputInjector.GetForegroundWindowIdentity())
        {
            Log("Exact deletion skipped: the window changed.");
            return;
        }

        var keys = new List<KeyboardEvent>(text.Length * 2);
        foreach (var _ in text)
        {
            keys.Add(new KeyboardEvent(VkBack, true));
            keys.Add(new KeyboardEvent(VkBack, false));
        }

        if (!_gate.Inner.ReplayKeyEvents(keys))
        {
            Log($"Exact deletion failed: SendInput error {_gate.Inner.LastSendInputError}.");
            return;
        }

        foreach (var _ in text)
        {
            _buffer.OnKeyDown(VkBack, false);
        }
    }

    /// <summary>
    /// Puts the last conversion back to the text as typed, while nothing was typed since: within
    /// the Backspace window, or the longer Ctrl+Z window for an explicit undo.
    /// </summary>
    /// <param name="restoreClipboard">An explicit undo (Ctrl+Z or the command) rather than a Backspace.</param>
    /// <param name="forKeyboard">Replace from the key record instead of the editor's text.</param>
    private bool TryUndoLastConversion(bool restoreClipboard, bool forKeyboard)
    {
        var last = _lastConversion;
        if (last is null || !_buffer.NothingTypedSinceConversion)
        {
            return false;
        }

        var window = restoreClipboard ? _settings.Correction.UndoCtrlZWindowMs : _settings.Correction.UndoBackspaceWindowMs;
        if (DateTime.UtcNow - last.ConvertedAtUtc > TimeSpan.FromMilliseconds(window))
        {
            Log($"Undo not done: the conversion is older than {window} ms.");
            _lastConversion = null;
            return false;
        }

        if (IsTargetRestricted())
        {
            return false;
        }

        var undone = _inputInjector.ReplacePreviousToken(
            last.Target,
            last.Source,
            null,
            false,
            null,
            false,
            false,
            last.StartedRightToLeftEmbedding,
            last.StartedRightToLeftEmbedding,
            true,
            false,
            string.Empty,
            forKeyboard);
        Log($"Undo '{DiagnosticLog.Tail(last.Target, 40)}' -> '{DiagnosticLog.Tail(last.Source, 40)}': {undone}.");
        Journal?.Event("conversion.undo", "undone", undone, "explicit", restoreClipboard, "manual", last.WasManual);
        if (!undone)
        {
            return false;
        }

        _lastConversion = null;
        _wordToggle = null;
        _buffer.MarkConverted(false, last.Source, last.Target.Length);
        _paragraphPersianWords = Math.Max(0, _paragraphPersianWords - 1);
        if (last.WroteParagraphMark)
        {
            _paragraphMarked = false;
        }

        var english = last.Source[last.SourceLeadLength..].Trim();
        NotePreviousWord(StrongTypingLanguage.English, null);
        RememberEnglishWord(english);
        if (!last.WasManual)
        {
            var persian = BidiControlCharacters.Remove(last.Target[last.TargetLeadLength..]).Trim();
            var layout = last.TargetLayoutId ?? KeyboardLayoutRegistry.GetTargetIdentity(MappingLayout);
            Publish(() => EnglishWordRestored?.Invoke(new RestoredEnglishWord(english, KeyboardLayoutRegistry.SourceIdentity, layout, persian)));
        }

        return true;
    }

    /// <summary>The hotkey command is refused while the hotkey edit commands are off.</summary>
    private bool RefuseHotkeyEditCommand(string command)
    {
        if (HotkeyEditCommandsAvailable)
        {
            return false;
        }

        Log($"{command} refused: {HotkeyEditCommandsUnavailableMessage}");
        return true;
    }

    // ---- Paragraph direction ----

    /// <summary>A plan that writes no mark; <paramref name="rewriteConsidered"/> says the start's rewrite
    /// was weighed and refused.</summary>
    private static ParagraphDirectionPlan Blocked(string reason, bool rewriteConsidered = false) =>
        new(false, string.Empty, reason, rewriteConsidered);

    /// <summary>A Persian word may open a right-to-left embedding: mixed text is stabilized, none is
    /// open, and the editor keeps what is sent together.</summary>
    private bool ShouldStartRightToLeftEmbedding() =>
        _settings.Correction.StabilizeMixedDirectionText
        && !_rightToLeftEmbeddingOpen
        && !_gate.Inner.FocusedEditorLosesUnicodeBatches();

    private bool HostOwnsParagraphDirection() =>
        _inputInjector.FocusedParagraphDirectionHost().HasFlag(ParagraphDirectionHost.OwnsParagraphDirection);

    /// <summary>The same replacement as <see cref="ReplacePreviousToken"/>, with the paragraph's
    /// mark and any rewritten English start, as <see cref="QueueParagraphMarkedReplacement"/> plans them.</summary>
    private bool ReplacePreviousTokenMarkingParagraph(
        string source,
        string target,
        bool setRightToLeft,
        bool releaseActiveModifiers,
        bool isManual,
        bool requireEditorConfirmation)
    {
        var host = _inputInjector.FocusedParagraphDirectionHost();
        var plan = PlanParagraphDirection(source, host);
        _lastParagraphDirectionPlan = plan;
        var sourceText = plan.RewrittenStart + source;
        var targetText = plan.WritesMark ? ParagraphDirectionPolicy.Mark(plan.RewrittenStart + target) : target;
        var replaced = _inputInjector.ReplacePreviousToken(
            sourceText,
            targetText,
            null,
            setRightToLeft && host.HasFlag(ParagraphDirectionHost.OwnsParagraphDirection),
            null,
            _rightToLeftParagraph,
            false,
            false,
            false,
            releaseActiveModifiers,
            requireEditorConfirmation,
            plan.RewrittenStart.Length > 0 ? string.Empty : _buffer.GetCurrentToken().PrecedingText,
            false);
        Log($"ReplacePreviousToken (paragraph marked: {plan.WritesMark}) returned {replaced}; LastSendInputError={_inputInjector.LastSendInputError}.");
        if (!replaced)
        {
            return false;
        }

        _buffer.MarkConverted(false, "", null);
        _rightToLeftParagraph = true;
        _paragraphMarked = _paragraphMarked || plan.WritesMark;
        _lastConversion = new LastConversion(
            sourceText,
            targetText,
            DateTime.UtcNow,
            false,
            isManual,
            KeyboardLayoutRegistry.GetTargetIdentity(MappingLayout),
            plan.WritesMark,
            source,
            plan.RewrittenStart.Length);
        NotePreviousWord(StrongTypingLanguage.Persian, target);
        return true;
    }

    // ---- Journal and notes ----

    private static void Log(string message) => DiagnosticLog.Write("Typing", message);

    /// <summary>Starts the journal's record of one word; 0 when there is no journal.</summary>
    private int BeginWordOperation(string key, BufferedToken token)
    {
        var backspaces = _backspacesSinceLastWordOperation;
        _backspacesSinceLastWordOperation = 0;
        return Journal?.BeginOperation(
            "word",
            "key", key,
            "strokes", token.Count,
            "startKnown", token.StartKnown,
            "typed", DiagnosticLog.Tail(TokenText(token), 40),
            "backspacesSinceLast", backspaces) ?? 0;
    }

    private void WordStage(int operation, string stage, string? detail)
    {
        if (operation != 0)
        {
            Journal?.Stage(operation, stage, detail);
        }
    }

    private void EndWordOperation(int operation, string outcome, params object[] pairs)
    {
        if (operation != 0)
        {
            Journal?.EndOperation(operation, outcome, pairs);
        }
    }

    private void JournalInvalidation(string reason, bool startIsKnown) =>
        Journal?.Invalidate(reason, "startKnown", startIsKnown, "keySeq", Volatile.Read(ref _keySequence), "epoch", Volatile.Read(ref _targetEpoch));

    private void JournalReopen(CommittedToken token, string outcome, string detail) =>
        Journal?.Event("token.reopen", "id", token.Id, "outcome", outcome, "detail", detail, "route", token.Route);

    /// <summary>Journals a layout request; returns whether it was made.</summary>
    private bool JournalLayoutRequest(bool requested, string reason, string asked, nint handle, bool offHook)
    {
        Journal?.Event(
            "layout.request",
            "reason", reason,
            "asked", asked,
            "handle", ((long)handle).ToString("X8", CultureInfo.InvariantCulture),
            "requested", requested,
            "offHook", offHook);
        return requested;
    }

    private void JournalObservedLayoutChange(long target, nint previous, nint current, string language, long msSinceEditorChange) =>
        Journal?.Event(
            "layout.changed-between-keys",
            "target", target.ToString("X", CultureInfo.InvariantCulture),
            "from", ((long)previous).ToString("X8", CultureInfo.InvariantCulture),
            "to", ((long)current).ToString("X8", CultureInfo.InvariantCulture),
            "language", language,
            "msSinceEditorChange", msSinceEditorChange);

    /// <summary>
    /// Journals a traced read and, off the worker, asks the element what it presents now; at most
    /// as many of these run at once as the shared enrichment gate allows.
    /// </summary>
    private void JournalReadAndEnrich(DiagnosticJournal journal, ParagraphReadTrace trace, long readKeyAtStart, long epoch)
    {
        if (!ReadEnrichmentGate.Shared.TryEnter())
        {
            trace.Skip("enough reads are already being enriched");
            journal.Event("read.trace", "readId", trace.ReadId, "read", trace.Reference, "keySeq", readKeyAtStart, "epoch", epoch, "original", Pairs(trace.Original), "later", Pairs(trace.Later));
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                trace.Enrich(() => !_enrichmentStopped && Volatile.Read(ref _targetEpoch) == epoch);
                journal.Event("read.trace", "readId", trace.ReadId, "read", trace.Reference, "keySeq", readKeyAtStart, "epoch", epoch, "original", Pairs(trace.Original), "later", Pairs(trace.Later));
            }
            finally
            {
                ReadEnrichmentGate.Shared.Exit();
            }
        });
    }

    private static string Pairs(IReadOnlyList<KeyValuePair<string, string>> pairs) =>
        string.Join(" ", pairs.Select(static pair => $"{pair.Key}={pair.Value}"));

    /// <summary>Writes the target record when the foreground, the epoch or the journal changed.</summary>
    private void JournalTargetWhenItChanges(DiagnosticJournal journal, long foreground, long epoch)
    {
        var written = Volatile.Read(ref _journalTarget);
        if (written is not null && written.Journal == journal && written.Foreground == foreground && written.Epoch == epoch)
        {
            return;
        }

        Volatile.Write(ref _journalTarget, new JournalTarget(journal, foreground, epoch));
        var protection = Volatile.Read(ref _protectionFact);
        journal.Target(
            foreground.ToString("X", CultureInfo.InvariantCulture),
            "epoch", epoch,
            "protected", protection?.Protected.ToString() ?? "unknown",
            "controlType", protection?.ControlType ?? string.Empty);
    }

    private string DescribeCommandState()
    {
        var last = _lastConversion;
        return $"enabled={_settings.General.Enabled} mode={_settings.General.TypingMode} correction={EffectiveCorrectionMode} " +
               $"buffer=v{_buffer.Version} token={_buffer.HasCurrentToken} known={_buffer.KnownTextLength} " +
               $"lastConversion={QuoteJoined(last?.Source, last?.Target, " -> ")} toggle={(_wordToggle is null ? "none" : Quote(DiagnosticLog.Tail(_wordToggle.Shown, 24)))} " +
               $"keySeq={Volatile.Read(ref _keySequence)} epoch={Volatile.Read(ref _targetEpoch)} " +
               $"fact={DescribeParagraphFact(Volatile.Read(ref _paragraphFact), Volatile.Read(ref _keySequence))} untrusted={_editorTextUntrusted}";
    }

    private static string DescribeParagraphFact(ParagraphFact? fact, long keySequence) =>
        fact is null
            ? "none"
            : $"read@{fact.Sequence} {(fact.Read ? $"len {fact.Prefix.Length}" : "unreadable")} epoch {fact.Epoch}" +
              (fact.Sequence == keySequence ? " (current)" : $" (stale, now {keySequence})");

    private void NoteCommandEdit(string command, string before, string after)
    {
        Log($"Command edit ({command}): '{DiagnosticLog.Tail(before, 40)}' -> '{DiagnosticLog.Tail(after, 40)}'.");
        Journal?.Event("command.edit", "command", command, "before", DiagnosticLog.Tail(before, 40), "after", DiagnosticLog.Tail(after, 40));
    }

    private void NotePreviousWordEdit(string shown, string other, EditReplacementResult result) =>
        Journal?.Event("previous-word.edit", "shown", DiagnosticLog.Tail(shown, 40), "other", DiagnosticLog.Tail(other, 40), "outcome", result.Outcome.ToString(), "detail", result.Detail);

    /// <summary>Which way the previous-word command went: 1 switched a word back, 2 restored the
    /// English of a conversion, 3 converted the word just typed.</summary>
    private void NotePreviousWordRoute(int route) =>
        Journal?.Event("previous-word.route", "route", route switch
        {
            1 => "toggle",
            2 => "restore-english",
            _ => "convert-typed-word"
        });

    /// <summary>A word the editor now shows in Persian counts as a Persian word of the paragraph.</summary>
    private void NoteWordShownAsPersian()
    {
        NotePreviousWord(StrongTypingLanguage.Persian);
        _paragraphPersianWords++;
    }

    private long BeginPreviousWordLog()
    {
        DiagnosticLog.Command(Journal, "cmd.previous-word", "stage", "start", "before", DescribeCommandState());
        return Environment.TickCount64;
    }

    private void EndPreviousWordLog(string? notice, long start) =>
        DiagnosticLog.Command(Journal, "cmd.previous-word", "stage", "result", "notice", notice ?? "none", "ms", Environment.TickCount64 - start);

    // ---- Nested records ----

    /// <summary>Whether the field is protected, read for one target in one epoch.</summary>
    private sealed record ProtectionFact(long Epoch, long Target, bool Protected, string? ControlType);

    /// <summary>The layout a target had when the program edited it, watched for the editor's own change.</summary>
    private sealed record LayoutWatch(long Target, KeyboardLayoutSnapshot Layout);

    /// <summary>The journal and the target its last target record was written for.</summary>
    private sealed record JournalTarget(DiagnosticJournal Journal, long Foreground, long Epoch);

    /// <summary>
    /// The last conversion, as sent: the text replaced and its replacement with the boundary, and
    /// what undoing it needs. <see cref="RewrittenStartLength"/> is the English paragraph start
    /// retyped behind the mark, part of both texts.
    /// </summary>
    private sealed record LastConversion(
        string Source,
        string Target,
        DateTime ConvertedAtUtc,
        bool StartedRightToLeftEmbedding,
        bool WasManual,
        string? TargetLayoutId,
        bool WroteParagraphMark,
        string? Word,
        int RewrittenStartLength)
    {
        /// <summary>The part of <see cref="Source"/> before the word.</summary>
        public int SourceLeadLength => RewrittenStartLength;

        /// <summary>The part of <see cref="Target"/> before the word: the mark and the rewritten start.</summary>
        public int TargetLeadLength => RewrittenStartLength + (WroteParagraphMark ? ParagraphDirectionPolicy.Prefix.Length : 0);
    }

    /// <summary>The typing context as it stood before a kept English word, to put back if the word
    /// is deleted and typed again; <see cref="Backspaces"/> counts the deletion.</summary>
    private sealed record KeptWordContext(
        string Word,
        string TextBefore,
        StrongTypingLanguage PreviousLanguage,
        StrongTypingLanguage WordBeforePreviousLanguage,
        string? PreviousPersianWordText,
        int EnglishWords,
        int EnglishProseWords,
        bool PreviousWordIsNeutralLatin)
    {
        public int Backspaces { get; set; }
    }

    /// <summary>A word the previous-word command edited, which the next press switches back while
    /// nothing changed; <see cref="Learned"/> says its Persian form was reported to learning.</summary>
    private sealed record WordToggle(
        string Shown,
        string Other,
        ManualConversionResult Conversion,
        bool ShownIsPersian,
        int BufferVersion,
        long Control,
        bool Learnable)
    {
        public bool Learned { get; set; }
    }
}
