using SmartInput.Core.Diagnostics;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Settings;
using SmartInput.App.Services.Engines;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services.Modes;

/// <summary>
/// The hand-typed Persian path for active text boxes. English typing remains
/// ordinary Windows input; for eligible physical keys, only the newly typed
/// key is suppressed and replaced with its Persian token. No word reopening,
/// buffered replay, or full-backspace cycle occurs.
/// </summary>
internal sealed class ManualTypingMode
{
    private readonly Func<AppSettings> settings;
    private readonly Func<AutoCorrectionEngineStack> engine;
    private readonly ForegroundLayoutService layoutService;
    private readonly Func<PersianKeyboardLayout> mappingLayout;
    /// <summary>
    /// These hooks are optional. A null targetRestricted, environmentRestricts or
    /// editorLosesUnicodeBatches counts as false, and a null injector falls back to the engine's
    /// own.
    /// </summary>
    private readonly Func<bool?>? targetRestricted;
    private readonly Func<bool>? environmentRestricts;
    private readonly Func<IInputInjector>? injector;
    private readonly Func<bool>? editorLosesUnicodeBatches;
    /// <summary>
    /// Null means the target has not been read yet for the current word. Word boundaries and Reset
    /// clear it.
    /// </summary>
    private bool? _wordRestricted;
    private bool _wordIsEnglish;
    private bool _rightToLeftOpen;

    // A Persian word was just finished by a space. A capital (shift) pressed
    // while that is still known refers to the word just finished. The capital
    // is counted once, and an ordinary word ends the state.
    private bool _currentWordIsPersian;
    private bool _capitalPending;

    // A zero-width non-joiner inside a Persian word keeps it one Persian word.
    private const char ZeroWidthNonJoiner = '\u200C';

    public ManualTypingMode(
        Func<AppSettings> settings,
        Func<AutoCorrectionEngineStack> engine,
        ForegroundLayoutService layoutService,
        Func<PersianKeyboardLayout> mappingLayout,
        Func<bool?>? targetRestricted = null,
        Func<bool>? environmentRestricts = null,
        Func<IInputInjector>? injector = null,
        Func<bool>? editorLosesUnicodeBatches = null)
    {
        this.settings = settings;
        this.engine = engine;
        this.layoutService = layoutService;
        this.mappingLayout = mappingLayout;
        this.targetRestricted = targetRestricted;
        this.environmentRestricts = environmentRestricts;
        this.injector = injector;
        this.editorLosesUnicodeBatches = editorLosesUnicodeBatches;
    }

    /// <summary>
    /// Whether a right-to-left run was started earlier and may still be open.
    /// Tab, Enter, a shortcut or a reset closes it.
    /// </summary>
    internal bool RightToLeftRunOpen
    {
        get => _rightToLeftOpen;
        set => _rightToLeftOpen = value;
    }

    /// <summary>
    /// A capital (shift) may follow a Persian word that was just finished by
    /// a space. It is read once.
    /// </summary>
    internal bool CapitalPending => _capitalPending;

    /// <summary>
    /// Records an English key the coordinator diverted to Windows while this
    /// mode is active, so the state that keeps capitals and Persian runs
    /// correct stays true.
    /// </summary>
    internal void NoteEnglishKeyUnderHold(int virtualKey)
    {
        // Nothing after an English key is a capital of the previous word.
        _capitalPending = false;

        // English never continues a Persian word; a deletion leaves it open.
        if (virtualKey != WindowsVirtualKeys.VkBack)
        {
            _currentWordIsPersian = false;
        }
    }

    public void Reset()
    {
        _wordIsEnglish = false;
        _rightToLeftOpen = false;
        _wordRestricted = null;
        _currentWordIsPersian = false;
        _capitalPending = false;
    }

    public bool HandleKeyDown(int virtualKey, bool shiftDown, bool controlDown, bool altDown, bool windowsDown, bool persianTypingDirect = false)
    {
        // Any Ctrl, Alt or Windows chord clears all state and leaves the key to Windows.
        if (controlDown || altDown || windowsDown)
        {
            // The English word is gone once the user leaves it with a shortcut.
            Reset();
            return false;
        }

        // WordIsEnglish is not reset on a word boundary, and the right-to-left
        // run only closes on Tab or Enter. EnglishWordRestricted is per word
        // and re-reads the target on the next keystroke.
        if (EndsWord(virtualKey))
        {
            // Space keeps the right-to-left run open, so the next Persian word needs no new
            // controls.
            if (virtualKey is WindowsVirtualKeys.VkTab or WindowsVirtualKeys.VkReturn)
            {
                _rightToLeftOpen = false;
            }

            // A space ends a word; a capital right after it refers to the word
            // just finished, which the caller then checks for Persian-ness.
            _capitalPending = virtualKey == WindowsVirtualKeys.VkSpace && _currentWordIsPersian;
            if (_capitalPending)
            {
                // Without this line the state above is trace-silent and a
                // lost capital between two Persian words is unattributable.
                DiagnosticLog.Write(
                    "Manual",
                    "Previous word Persian: capital pending for the next held letter.");
            }

            _currentWordIsPersian = false;
            _wordRestricted = null;
            return false;
        }

        // Backspace keeps the word's Persian state, so a corrected word still counts as Persian at
        // the next space.
        if (virtualKey == WindowsVirtualKeys.VkBack)
        {
            _capitalPending = false;

            return false;
        }

        // When a Persian layout is already active, Windows produces the right text itself.
        if (_wordIsEnglish || !IsEnglishLayoutActive())
        {
            _capitalPending = false;
            _currentWordIsPersian = false;
            return false;
        }

        if (!EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown, out var stroke))
        {
            // A key with no English stroke ends the word.
            Reset();
            return false;
        }

        // The target is read once per word. A null answer from the hook means unknown and, like
        // true, leaves the key as typed.
        _wordRestricted ??= targetRestricted is null ? false : targetRestricted();

        if ((environmentRestricts?.Invoke() ?? false) || _wordRestricted != false)
        {
            DiagnosticLog.Write("Manual", "A key was left as typed: this field is protected or English-only.");
            _capitalPending = false;
            _currentWordIsPersian = false;
            return false;
        }

        // The shifted layout character is only a fallback, used when the caller asks for direct
        // Persian typing.
        if (!TryConvertOneKey(stroke, out var persian))
        {
            if (!persianTypingDirect || !TryGetShiftedLayoutCharacter(stroke, out persian))
            {
                // A key with no Persian output stays English in this field.
                _capitalPending = false;
                _currentWordIsPersian = false;
                return false;
            }
        }

        // Any direction controls go in the same injected text as the first Persian character.
        var text = OpenRightToLeftRunIfNeeded(persian);

        // If injection fails, returning false lets the original key through and leaves word state
        // unchanged.
        if (!(injector?.Invoke() ?? engine().Injector).SendUnicodeText(text))
        {
            return false;
        }

        // Returning true tells the caller the key was replaced.
        _currentWordIsPersian = true;
        _capitalPending = false;
        DiagnosticLog.Write(
            "Manual",
            $"Typed '{stroke.SourceCharacter}' as '{persian}' directly; nothing was read or deleted.");

        return true;
    }

    /// <summary>
    /// Converts one logical key through the active layout snapshot using the
    /// same mapped-token path as buffered selection. Only Persian output is
    /// eligible, so English punctuation and unknown keys keep ordinary text.
    /// </summary>
    private bool TryConvertOneKey(BufferedKeyStroke stroke, out string persian)
    {
        persian = string.Empty;

        // This runs before conversion because '،', '؛' and '؟' are not letters, so the
        // Persian-letter check below would reject them.
        if (TryGetPersianProsePunctuation(stroke, mappingLayout(), out var prosePunctuation))
        {
            persian = prosePunctuation.ToString();
            return true;
        }

        var sourceLayout = layoutService.GetActiveLayout();

        // One key is converted as a whole token: forced, with a context score of zero and
        // single-character results allowed.
        if (!engine().Conversion.TryConvert(
            new BufferedToken([stroke], StartsSentence: false),
            sourceLayout,
            mappingLayout(),
            settings().Correction,
            PersianConversionTrigger.Forced,
            persianContextScore: 0,
            allowSingleCharacterTarget: true,
            out var conversion))
        {
            return false;
        }

        // The Arabic-block letter test excludes marks such as '،', so English punctuation keeps
        // its ordinary form.
        if (!conversion.Target.Any(character => IsPersianLetter(character) || character == ZeroWidthNonJoiner))
        {
            return false;
        }

        persian = conversion.Target;
        return true;
    }

    /// <summary>
    /// Types the character every selected Persian-role keyboard places on a
    /// shifted key, read from its own definition. A key whose shifted layer
    /// holds no character, or holds different characters in different
    /// layouts, types nothing.
    /// </summary>
    private bool TryGetShiftedLayoutCharacter(BufferedKeyStroke stroke, out string output)
    {
        output = string.Empty;
        var current = settings();

        // All three are required: a shifted key, the setting turned on, and Persian typing mode.
        if (!stroke.ShiftDown
            || !current.Correction.DirectTypingTypesAllLayoutCharacters
            || current.General.TypingMode != TypingMode.Manual)
        {
            return false;
        }

        string? shifted = null;

        // Every Persian target must map the key to the same non-empty text, and one empty or
        // different result rejects it. With no targets, shifted stays null and nothing is typed.
        foreach (var definition in KeyboardLayoutRegistry.GetPersianTargets(mappingLayout()))
        {
            var character = definition.MapKey(stroke.VirtualKey, Core.Keyboard.KeyModifiers.Shift);

            if (string.IsNullOrEmpty(character))
            {
                return false;
            }

            if (shifted is not null && !string.Equals(shifted, character, StringComparison.Ordinal))
            {
                return false;
            }

            shifted = character;
        }

        // A single Persian letter belongs to the conversion path; a formatting
        // control or the English character itself is never typed from here.
        if (shifted is null
            || (shifted.Length == 1 && (IsPersianLetter(shifted[0]) || shifted[0] == ZeroWidthNonJoiner))
            || shifted.Any(character => char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.Format)
            || shifted == stroke.SourceCharacter.ToString())
        {
            return false;
        }

        output = shifted;
        DiagnosticLog.Write("Manual", "Shift+key typed from the Persian layout definition (DirectTypingTypesAllLayoutCharacters).");
        return true;
    }

    /// <summary>
    /// One key that every selected Persian-role keyboard maps to the same
    /// Persian comma, semicolon or question mark is typed directly as that
    /// mark, never as an English Latin mark in Persian text.
    /// </summary>
    private static bool TryGetPersianProsePunctuation(BufferedKeyStroke stroke, PersianKeyboardLayout setting, out char mark)
    {
        mark = '\0';
        var modifiers = stroke.ShiftDown
            ? Core.Keyboard.KeyModifiers.Shift
            : Core.Keyboard.KeyModifiers.None;

        foreach (var definition in KeyboardLayoutRegistry.GetPersianTargets(setting))
        {
            var character = definition.MapKey(stroke.VirtualKey, modifiers);

            // The pattern needs exactly one character. Any other length, or any other character,
            // rejects the key.
            if (character is not [var candidate] || candidate is not ('،' or '؟' or '؛'))
            {
                mark = '\0';
                return false;
            }

            if (mark is not '\0' && mark != candidate)
            {
                mark = '\0';
                return false;
            }

            mark = candidate;
        }

        // With no Persian targets the mark stays '\0' and nothing is typed.
        return mark is not '\0';
    }

    /// <summary>A letter in the Arabic Unicode block.</summary>
    private static bool IsPersianLetter(char character) =>
        character is >= '\x0600' and <= '\x06FF' && char.IsLetter(character);

    /// <summary>Wraps the first Persian text of a run exactly once.</summary>
    private string OpenRightToLeftRunIfNeeded(string persian)
    {
        var correction = settings().Correction;

        // Once a run is open, no further controls are added until Tab, Enter, a shortcut or a
        // reset closes it.
        if (_rightToLeftOpen || !correction.StabilizeMixedDirectionText)
        {
            return persian;
        }

        // Editors that lose Unicode batches get the text without direction controls.
        if (editorLosesUnicodeBatches?.Invoke() ?? false)
        {
            return persian;
        }

        // The run is marked open only when controls are actually inserted.
        _rightToLeftOpen = true;
        return correction.ParagraphDirectionPrefix
            ? Core.Text.ParagraphDirectionPolicy.Mark(persian)
            : BidiControlCharacters.StartRightToLeftEmbedding(persian);
    }

    private bool IsEnglishLayoutActive()
    {
        return layoutService.GetActiveLayout().Language == ActiveLanguage.English;
    }

    /// <summary>
    /// Backspace and punctuation do not end a word here.
    /// </summary>
    internal static bool EndsWord(int virtualKey) =>
        virtualKey is WindowsVirtualKeys.VkSpace or WindowsVirtualKeys.VkReturn or WindowsVirtualKeys.VkTab;
}
