using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SmartInput.App.Services.Modes;
using SmartInput.Core.Detection;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Models;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services;

internal sealed partial class TypingAssistantController : IDisposable
{
    /// <summary>
    /// Whether the first visible token should be recovered: a recovery is pending and the
    /// buffered token is empty or starts a sentence.
    /// </summary>
    internal static bool ShouldAttemptVisibleFirstTokenRecovery(bool recoveryPending, BufferedToken bufferedToken)
    {
        // Recovery is tried only before anything is buffered or at a sentence start, never in the
        // middle of a sentence.
        return recoveryPending && (bufferedToken.Count == 0 || bufferedToken.StartsSentence);
    }

    /// <summary>
    /// Whether the visible recovery may judge the word: always with the switch off, otherwise
    /// only once keys have been typed.
    /// </summary>
    internal static bool VisibleRecoveryMayJudge(bool switchOn, int typedKeys)
    {
        // With the switch on and no keys typed yet, there is nothing to judge the word by.
        return !switchOn || typedKeys > 0;
    }

    /// <summary>
    /// Whether the visible first token is preferred over the buffered one: nothing trails it,
    /// it starts a sentence, it is longer, and - when asked - it ends with the typed keys.
    /// </summary>
    internal static bool ShouldPreferVisibleFirstToken(BufferedToken bufferedToken, BufferedToken visibleToken, string trailingText, bool requireTypedKeysAsSuffix)
    {
        // All four conditions must hold. Any text after the visible token rules it out.
        return trailingText.Length == 0 &&
            visibleToken.StartsSentence &&
            visibleToken.Count > bufferedToken.Count &&
            (!requireTypedKeysAsSuffix || VisibleWordEndsWithTypedKeys(visibleToken, bufferedToken));
    }

    /// <summary>
    /// Whether the visible word ends with exactly the physically typed keys of the buffer.
    /// </summary>
    internal static bool VisibleWordEndsWithTypedKeys(BufferedToken visibleToken, BufferedToken bufferedToken)
    {
        // A visible word shorter than the buffer cannot end with all the typed keys.
        if (visibleToken.Count < bufferedToken.Count)
        {
            return false;
        }
        string visible = TokenText(visibleToken);
        string typed = TokenText(bufferedToken);
        // Only the tail as long as the typed text is compared. For example, visible "hello" with
        // typed "lo" compares "lo" with "lo".
        return PhysicalTextEquals(visible.Substring(visible.Length - typed.Length), typed);
    }

    /// <summary>
    /// A foreground change seen by the key-down path means the hook skipped that window's
    /// deactivation WinEvents inside the input timeout: drop every per-field fact - the fields
    /// differ, so none remains true - clear the language context, and treat an edit caret the
    /// buffer still believes in as a removed caret. The identity read never drives a layout
    /// request.
    /// </summary>
    private void SynchronizeForegroundTarget()
    {
        long target = _inputInjector.GetForegroundTargetIdentity();
        // Zero means no identity could be read. That case, like an unchanged window, keeps every
        // per-field fact.
        if (target == 0 || target == _foregroundTargetIdentity)
        {
            return;
        }
        Log($"Focus moved to another window (0x{target:X}); typing context reset; language context cleared (was {DescribeLanguageContext()}).");
        // The hold-key window belongs to the window it was pressed in: its key-up can travel
        // behind WinEvent deactivations past the 1 ms timeout - or years later for a key the
        // focus change swallowed whole - and ending a later window's hold would withhold its
        // next Space. Synchronized with the key transitions under the controller lock.
        if (_englishHoldDown && _holdWindow != _gate.GetForegroundWindowIdentity())
        {
            ClearHoldState("focus moved to another window");
        }
        RequestEditorFacts();
        // Storing the identity makes the next key-down in the same window return early above, so
        // the reset happens once per focus change.
        _foregroundTargetIdentity = target;
        SetEditorTextTrust(false, "focus moved to another window or field");
        ForgetVisibleReadHistory();
        _manualMode.Reset();
        ClearEnglishCapital();
        _bufferResetCause = "SynchronizeForegroundTarget: the foreground window changed, the buffer was reset with the start assumed known";
        _buffer.Reset(false);
        _englishWordLocked = false;
        _englishLockEndsAtNextWord = false;
        // Deliberately NOT a refusal: the other window has its own caret and its own first
        // word, which primes the buffer like a fresh editor.
        _visibleFirstTokenRecoveryPending = true;
        _lastConversion = null;
        // The new window's direction state is unknown, so no embedding or paragraph mark is
        // assumed open there.
        _rightToLeftParagraph = false;
        _rightToLeftEmbeddingOpen = false;
        _paragraphMarked = false;
        ForgetPreviousWords();
        ResetParagraphLanguageCounts();
        _persianHoldWordOpen = false;
        _leftToRightMarkedPunctuationBehindCaret = null;
        _continuePersianEditAfterBackspace = false;
    }

    private void ApplyCapsLockLayoutTransition(bool capsLockEnabled)
    {
        // Outside CapsLockSwitch mode, or with the assistant disabled, Caps Lock never switches layouts
        // and never records a layout to return to.
        if (!_settings.General.Enabled || _settings.General.TypingMode != TypingMode.CapsLockSwitch)
        {
            return;
        }

        CapsLockBehavior behavior = _settings.General.CapsLockBehavior;
        CapsLockLayoutTarget target = CapsLockBehaviorPolicy.ResolveLayoutTarget(behavior, capsLockEnabled);
        // The layout is captured before the request below replaces it. Caps Lock on while disabled
        // or outside CapsLockSwitch returns earlier, so no capture happens then.
        if (capsLockEnabled)
        {
            // What was active BEFORE the uppercase layout replaces it, so Caps Lock off can bring
            // the user back where they were - kept separate from the application snapshot because
            // for Caps Lock the switch IS the behavior itself, not an IME repair.
            _layoutBeforeCapsLock = _layoutService.GetActiveLayout();
            _capsLockLayoutEngaged = true;
        }
        else if (target == CapsLockLayoutTarget.Previous)
        {
            RestoreLayoutBeforeCapsLock();
            return;
        }
        else
        {
            // Caps Lock off with a fixed target drops the engaged flag and falls through to
            // request that target.
            _capsLockLayoutEngaged = false;
        }

        ActiveLanguage? language = target switch
        {
            CapsLockLayoutTarget.Persian => ActiveLanguage.Persian,
            CapsLockLayoutTarget.English => ActiveLanguage.English,
            _ => null
        };
        // Targets other than Persian and English (US) make no layout request at all.
        if (language is null)
        {
            return;
        }

        Log(RequestForegroundLayout(language.Value, _settings.General.PersianKeyboardLayout, "ApplyCapsLockLayoutTransition")
            ? $"Caps Lock {(capsLockEnabled ? "on" : "off")} requested the installed {language} layout ({behavior})."
            : $"Caps Lock {(capsLockEnabled ? "on" : "off")} found no installed {language} layout ({behavior}).");
    }

    /// <summary>
    /// Brings back the keyboard layout the user had when they pressed Caps Lock. Every
    /// early-out (nothing captured, already active) still leaves the captured layout reset,
    /// so turning Caps Lock off can never switch layouts by itself later.
    /// </summary>
    private void RestoreLayoutBeforeCapsLock()
    {
        KeyboardLayoutSnapshot previous = _layoutBeforeCapsLock;
        // Both are cleared before the early-outs so that a second Caps Lock off cannot restore the
        // same layout again.
        _capsLockLayoutEngaged = false;
        _layoutBeforeCapsLock = default;
        // A zero handle means nothing was captured: Caps Lock went on while the assistant was off
        // or not in CapsLockSwitch mode, or an earlier restore already consumed the capture.
        if (previous.Handle == IntPtr.Zero || _layoutService.GetActiveLayout().Handle == previous.Handle)
        {
            return;
        }

        Log(RequestForegroundLayout(previous, "RestoreLayoutBeforeCapsLock")
            ? $"Caps Lock off restored the previous {previous.Language} layout."
            : $"Caps Lock off could not restore the previous {previous.Language} layout.");
    }

    /// <summary>
    /// Whether the next letter would open an English run after a Persian one, as tracked by
    /// the current typing mode.
    /// </summary>
    private bool EnglishCapitalIsPending()
    {
        // Every other mode never pends a capital.
        return _settings.General.TypingMode switch
        {
            TypingMode.Automatic => _englishCapitalPending,
            TypingMode.Manual => _manualMode.CapitalPending,
            _ => false
        };
    }

    /// <summary>
    /// The readable description of the English-only GUI application that owns the foreground
    /// editor while "english_places" is on in Automatic correction, or null. An English run
    /// physically typed there must never be lifted: a capital would reach it as a character the
    /// user never asked for.
    /// </summary>
    private string? EnglishOnlyApplicationHolding()
    {
        // All three conditions are required. Any other mode, or the setting off, never refuses the
        // capital here.
        if (!_settings.Correction.KeepEnglishInEnglishOnlyApps ||
            _settings.General.TypingMode != TypingMode.Automatic ||
            EffectiveCorrectionMode != CorrectionMode.Automatic)
        {
            return null;
        }
        EnglishOnlyApplicationMatch? match = _inputInjector.FocusedEnglishOnlyApplication();
        // A focused English-only application keeps the run untouched only if its place is also
        // kept English by the settings.
        if (match is null || !SmartInput.Core.Settings.EnglishOnlyPlaces.KeepsEnglish(_settings.Correction, match.PlaceId))
        {
            return null;
        }
        return match.Description;
    }

    /// <summary>
    /// The control type of the NONTEXT ELEMENT that owns the focused field while
    /// Correction.KeepNonTextTargetsUntouched is on in Automatic correction, or null. A swatch,
    /// radio, combo row, menu item or link is not a text run: a capital or a letter changed
    /// there goes to an element that mostly does nothing with it, or reads its letters as a
    /// shortcut. The prepared identity is used first; the live read is skipped on the hook
    /// thread.
    /// </summary>
    private string? NonTextTargetHolding()
    {
        if (!_settings.Correction.KeepNonTextTargetsUntouched ||
            _settings.General.TypingMode != TypingMode.Automatic ||
            EffectiveCorrectionMode != CorrectionMode.Automatic)
        {
            return null;
        }
        // On the hook thread, a missing prepared identity gives null, which is not a non-text
        // control, so nothing is refused there.
        string? controlType = PreparedControlType() ?? (OnHookThread ? null : LiveControlType());
        if (!NonTextTargetPolicy.IsNonTextControl(controlType))
        {
            return null;
        }
        return controlType;
    }

    /// <summary>The live synchronous read of the focused field's control type, used where no
    /// prepared identity exists.</summary>
    private string? LiveControlType()
    {
        string? name;
        // The boolean result is not used. Only the control type written to the out name matters
        // here.
        _inputInjector.IsProtectedTechnicalField(out name);
        return name;
    }

    /// <summary>
    /// Forgets that an English capital is pending and whether the previous word had any:
    /// the two belong to the same run, so a Persian word arriving later must not inherit them.
    /// </summary>
    private void ClearEnglishCapital()
    {
        _englishCapitalPending = false;
        _englishCapitalWordEnded = false;
    }

    /// <summary>
    /// Types the held first letter of a standalone English run capitalized. True only when a
    /// capital was typed and the key must then be swallowed; every false leaves the key to its
    /// ordinary pass-through.
    /// </summary>
    private bool TryTypeEnglishCapital(int virtualKey, bool capsLockEnabled, bool capsLockIsHoldKey, out char capital)
    {
        // Every false path resets capital to '\0', so a caller never sees a character that was not
        // typed.
        capital = '\0';
        if (!_settings.Correction.CapitalizeEnglishAfterPersian || OnlyAPersianHoldKey || !EnglishCapitalIsPending())
        {
            return false;
        }
        string? holding = EnglishOnlyApplicationHolding();
        if (holding is not null)
        {
            Log($"English capital refused: an English-only application has focus ({holding})."); return false;
        }
        // A NonText element has no insertion point: the capital reaches the window as a
        // keyboard shortcut with no caret to receive it.
        string? nonTextHolding = NonTextTargetHolding();
        if (nonTextHolding is not null)
        {
            Log($"English capital refused: the focused element is a {nonTextHolding}, not a text field " +
                "(Correction.KeepNonTextTargetsUntouched).");
            return false;
        }
        if (!EnglishCapitalPolicy.WantsCapital(
                true,
                virtualKey, _shiftDown, _controlDown, _altDown, _windowsDown,
                capsLockEnabled, capsLockIsHoldKey) ||
            !EnglishCapitalPolicy.TryGetCapital(virtualKey, out capital))
        {
            capital = '\0';
            return false;
        }
        if (IsTargetRestricted())
        {
            Log($"English capital refused: the focused field is protected (vk=0x{virtualKey:X2}).");
            capital = '\0';
            return false;
        }
        if (!_inputInjector.SendUnicodeText(capital.ToString()))
        {
            Log($"English capital refused: the capital could not be typed (SendInput error {_inputInjector.LastSendInputError}); the key goes on as typed.");
            capital = '\0';
            return false;
        }
        // _englishCapitalPending is cleared only here, after the capital was sent. Every refusal
        // above leaves it as it was.
        _englishCapitalPending = false;
        Journal?.Count("capital.typed");
        Log($"English capital: first letter of an English run after a Persian word typed as a capital (vk=0x{virtualKey:X2}, mode={_settings.General.TypingMode}, holdDown={_englishHoldDown}, capsLockOn={capsLockEnabled}).");
        return true;
    }

    /// <summary>
    /// Tracks where the previous run of letters ended, as the state <see cref="TryTypeEnglishCapital"/>
    /// acts on: Space after a Persian word sets a pending capital, any other key clears it and
    /// only remembers whether a Persian word just ended.
    /// </summary>
    private void NoteKeyForEnglishCapital(KeyboardEvent keyEvent, int persianWordsBeforeKey)
    {
        // Modifiers and Caps Lock leave the state alone, so pressing Shift for the held letter
        // never clears a pending capital. Key-ups and modes other than Automatic are ignored too.
        if (!keyEvent.IsKeyDown || _settings.General.TypingMode != TypingMode.Automatic || OnlyAPersianHoldKey ||
            IsModifierKey(keyEvent.VirtualKey) || keyEvent.VirtualKey == (ushort)WindowsVirtualKeys.VkCapital)
        {
            return;
        }
        // A key passed through as English belongs to an English run already, so nothing from the
        // Persian side carries over.
        if (_keyWasEnglishPassThrough)
        {
            ClearEnglishCapital();
            return;
        }
        // A Persian word ended on this key only when the paragraph's Persian count grew during it
        // and the previous strong language is Persian. Tab and Return never count as ending one.
        bool persianEnded = _paragraphPersianWords > persianWordsBeforeKey &&
            _previousStrongLanguage == StrongTypingLanguage.Persian &&
            keyEvent.VirtualKey is not ((ushort)WindowsVirtualKeys.VkTab or (ushort)WindowsVirtualKeys.VkReturn);
        if (keyEvent.VirtualKey == (ushort)WindowsVirtualKeys.VkSpace)
        {
            // Space arms the capital when this key ended a Persian word, or when an earlier
            // non-Space key did. For example, a Persian word followed by ',' sets
            // _englishCapitalWordEnded, and the Space after it then makes the capital pending.
            _englishCapitalPending = persianEnded || _englishCapitalWordEnded;
            _englishCapitalWordEnded = false;
            if (_englishCapitalPending)
            {
                Log("English capital: the previous word is Persian; a capital is pending for the next held letter.");
            }
            return;
        }
        // Any key other than Space drops a pending capital and only records whether it closed a
        // Persian word.
        _englishCapitalPending = false;
        _englishCapitalWordEnded = persianEnded;
    }

    /// <summary>
    /// Types an ordinary letter in its normal case while the active layout is English (US):
    /// no Control, Alt or Windows key held, a letter the Caps Lock policy maps, and a field
    /// that is not protected. False when nothing was typed.
    /// </summary>
    private bool TryInjectNormalCaseLetter(int virtualKey)
    {
        char normalCase;
        // The layout read and the protected-field check run only for a plain, policy-mapped letter
        // with no Control, Alt or Windows key.
        if (!_controlDown && !_altDown && !_windowsDown &&
            CapsLockBehaviorPolicy.TryGetNormalCaseCharacter((ushort)virtualKey, _shiftDown, out normalCase) &&
            _layoutService.GetActiveLayout().Language == ActiveLanguage.English &&
            !IsTargetRestricted())
        {
            return _inputInjector.SendUnicodeText(normalCase.ToString());
        }
        return false;
    }

    /// <summary>
    /// Realizes one edge of the Shift hold: requests the secondary layout when Shift first goes
    /// down (switch enabled, a recognized secondary layout that is actually installed), and
    /// restores the default layout when Shift releases (only if the secondary one activated).
    /// Caller holds _sync. Runs on the processed-key paths, never the raw hook.
    /// </summary>
    private void ApplyShiftLanguageSwitchTransition(bool anyShiftDown)
    {
        if (anyShiftDown)
        {
            // An already active switch ignores repeated Shift downs, so auto-repeat never requests
            // the layout again.
            if (!_settings.General.Enabled || !EffectiveShiftLanguageSwitchEnabled || _shiftLanguageSwitchActive)
            {
                return;
            }
            ActiveLanguage target = ToActiveLanguage(_settings.General.ShiftLanguageSwitchSecondaryLanguage);
            // The switch counts as active only if a known target was requested and an installed
            // layout was found. An Unknown target makes no request.
            _shiftLanguageSwitchActive = target != ActiveLanguage.Unknown && RequestForegroundLayout(target, _settings.General.PersianKeyboardLayout, "ApplyShiftLanguageSwitchTransition");
            // The first-character flag exists only while the switch is active, so a failed request
            // never shifts a later letter.
            _shiftLanguageSwitchFirstCharPending = _shiftLanguageSwitchActive;
            if (_shiftLanguageSwitchActive && _settings.General.ShiftSwitchKeepsEmbeddingOpen)
            {
                // A stale embedding-open marker would make the first secondary-language character
                // claim an embedding that no longer exists and would never inject it. Whether an
                // embedding may be opened at all is decided later - see ShouldStartShiftSwitchEmbedding.
                ResetTypingContext(closeRightToLeftEmbedding: false, reason: "Shift language switch engaged");
            }
            Log(_shiftLanguageSwitchActive
                ? $"Shift hold requested the installed {target} layout for the foreground editor."
                : $"Shift hold found no installed {target} layout.");
            return;
        }

        // A release with no active switch has nothing to restore, and the default layout is not
        // requested.
        if (!_shiftLanguageSwitchActive)
        {
            return;
        }
        // Close the embedding opened by the secondary-language run BEFORE switching the layout
        // back. This is a no-op when no embedding was ever opened.
        if (_settings.General.ShiftSwitchKeepsEmbeddingOpen)
        {
            // A click since the last key may have moved the caret away from where the run
            // was closed; closing a direction here would mutate whatever text now sits
            // behind it, so the run keeps its mark.
            bool closeSafely = !_mouseClickPending;
            ResetTypingContext(closeSafely, "Shift language switch released");
            if (!closeSafely)
            {
                Log("Shift release: a click since the last key may have moved the caret; the run's direction mark is not closed here.");
            }
        }
        // The default layout is restored only after the embedding was closed above.
        Log(RequestForegroundLayout(ToActiveLanguage(_settings.General.ShiftLanguageSwitchDefaultLanguage), _settings.General.PersianKeyboardLayout, "ApplyShiftLanguageSwitchTransition")
            ? $"Shift release restored the installed default layout for the foreground editor."
            : $"Shift release could not restore the installed default layout.");
        // These are cleared even when the restore failed, so the next Shift press requests the
        // secondary layout afresh.
        _shiftLanguageSwitchActive = false;
        _shiftLanguageSwitchFirstCharPending = false;
    }

    /// <summary>
    /// Whether the next typed character must carry the held Shift. Only English letters
    /// differ from the raw held-modifier rule: without Caps Lock the first letter of a fresh
    /// secondary run is shifted too, and with Caps Lock the held modifier is inverted.
    /// </summary>
    internal static bool ResolveWantsShiftedForm(bool modifierKeyDown, bool isLetter,
        bool firstCharPending, DetectedLanguage secondaryLanguage, bool capsLockOn)
    {
        // Non-letters, and every key when the secondary language is not English, follow the held
        // modifier unchanged.
        if (secondaryLanguage != DetectedLanguage.English || !isLetter)
        {
            return modifierKeyDown;
        }
        // Without Caps Lock, the first letter of a fresh run is shifted even with the modifier up.
        // For example, modifierKeyDown=false with firstCharPending=true gives true.
        if (!capsLockOn)
        {
            return modifierKeyDown || firstCharPending;
        }
        // Caps Lock inverts the held modifier: Shift held gives the lower case, Shift up gives the
        // capital.
        return !modifierKeyDown;
    }

    /// <summary>
    /// Injects the Persian mapping of the Space key - shifted or not - from the first Persian
    /// target layout that maps it to a single character, or a plain space otherwise. The key
    /// is swallowed, so the editor never sees the original.
    /// </summary>
    private bool TryInjectShiftSwitchSpace(bool wantShifted)
    {
        // Layouts are tried in registry order. A null or multi-character mapping is skipped, and
        // the first single character wins.
        IReadOnlyList<KeyboardLayoutDefinition> layouts = KeyboardLayoutRegistry.GetPersianTargets(MappingLayout);
        KeyboardLayoutKey key = new((ushort)WindowsVirtualKeys.VkSpace, wantShifted ? KeyModifiers.Shift : KeyModifiers.None);
        foreach (KeyboardLayoutDefinition layout in layouts)
        {
            string? mapped = layout.MapKey(key);
            if (mapped is { Length: 1 })
            {
                return _inputInjector.SendUnicodeText(mapped[0].ToString());
            }
        }
        // When no Persian layout maps Space to one character, a plain space is injected so the
        // swallowed key is not lost.
        return _inputInjector.SendUnicodeText(" ");
    }

    /// <summary>
    /// Translates a held Shift physical key through the secondary layout and injects it as
    /// literal text, bypassing the normal buffer. When the secondary language is English the
    /// character passes through unchanged and is injected as is. A right-to-left embedding or
    /// paragraph prefix is opened before the first translated Persian character of a run when
    /// <see cref="ShouldStartShiftSwitchEmbedding"/> allows it.
    /// </summary>
    private bool TryInjectShiftLanguageSwitchCharacter(int virtualKey)
    {
        // Modifier chords and protected fields are left to their ordinary pass-through.
        if (_controlDown || _altDown || _windowsDown || IsTargetRestricted())
        {
            return false;
        }
        DetectedLanguage secondary = _settings.General.ShiftLanguageSwitchSecondaryLanguage;
        bool isLetter = virtualKey is >= 'A' and <= 'Z';
        // The trigger Shift is always down while the switch is active: the other physical Shift
        // is the held modifier.
        bool wantShifted = ResolveWantsShiftedForm(_settings.General.ShiftLanguageSwitchTriggerKey == ShiftSwitchTriggerKey.LeftShift ? _rightShiftPhysicallyDown : _leftShiftPhysicallyDown, isLetter, _shiftLanguageSwitchFirstCharPending, secondary, CapsLockIsOn());
        // Space has its own Persian mapping path. With an English secondary it goes through the
        // stroke renderer.
        if (virtualKey == (ushort)WindowsVirtualKeys.VkSpace && secondary == DetectedLanguage.Persian)
        {
            return TryInjectShiftSwitchSpace(wantShifted);
        }
        string persianText;
        if (secondary == DetectedLanguage.English)
        {
            if (!EnglishUsKeyRenderer.TryCreateStroke(virtualKey, wantShifted, out BufferedKeyStroke shiftedStroke))
            {
                return false;
            }
            // For an English secondary the injected text is the US-layout character itself.
            persianText = shiftedStroke.SourceCharacter.ToString();
        }
        else if (secondary == DetectedLanguage.Persian)
        {
            // The unshifted stroke is uppercased for the shifted layer before conversion. For
            // example, 'a' becomes 'A', which the translator maps through the Persian layout.
            if (!EnglishUsKeyRenderer.TryCreateStroke(virtualKey, false, out BufferedKeyStroke stroke))
            {
                return false;
            }
            char english = wantShifted ? char.ToUpperInvariant(stroke.SourceCharacter) : stroke.SourceCharacter;
            if (!_translator.TryConvertVisibleText(english.ToString(), MappingLayout, out persianText!))
            {
                return false;
            }
        }
        else
        {
            // Any other secondary language injects nothing and leaves the key to pass through.
            return false;
        }
        if (ShouldStartShiftSwitchEmbedding(secondary))
        {
            if (ShiftSwitchUsesParagraphPrefix)
            {
                persianText = ParagraphDirectionPolicy.Mark(persianText);
                _paragraphMarked = true;
            }
            else
            {
                persianText = BidiControlCharacters.StartRightToLeftEmbedding(persianText);
                _rightToLeftEmbeddingOpen = true;
            }
            _rightToLeftParagraph = true;
        }
        if (!_inputInjector.SendUnicodeText(persianText))
        {
            return false;
        }
        // The first-character flag is cleared only after a successful send, so a failed send lets
        // the next key open the run again.
        _shiftLanguageSwitchFirstCharPending = false;
        return true;
    }

    /// <summary>
    /// Whether the Shift-switch secondary-Persian character must be opened with its own
    /// embedding or paragraph prefix: the run's first character comes through the hold, the
    /// mixed-direction setting is on, nothing is open yet, and the foreground editor is not
    /// known to lose Unicode batches.
    /// </summary>
    private bool ShouldStartShiftSwitchEmbedding(DetectedLanguage secondary)
    {
        return secondary == DetectedLanguage.Persian && _shiftLanguageSwitchFirstCharPending &&
            _settings.Correction.StabilizeMixedDirectionText &&
            !(ShiftSwitchUsesParagraphPrefix ? _paragraphMarked : _rightToLeftEmbeddingOpen) &&
            !_gate.Inner.FocusedEditorLosesUnicodeBatches();
    }

    internal static ActiveLanguage ToActiveLanguage(DetectedLanguage language)
    {
        return language switch
        {
            DetectedLanguage.Persian => ActiveLanguage.Persian,
            DetectedLanguage.English => ActiveLanguage.English,
            _ => ActiveLanguage.Unknown
        };
    }

    /// <summary>
    /// Replaces the translation part of the working settings.
    /// </summary>
    public void UpdateTranslationSettings(TranslationSettings translation)
    {
        lock (_sync)
        {
            // Only the Translation part is replaced. The lock makes a key path under _sync see
            // either the old settings or the new ones, never a mix.
            _settings = _settings with { Translation = translation };
        }
    }

    /// <summary>
    /// Replaces the Persian-dictionary part of the working settings the same way.
    /// </summary>
    public void UpdateDictionarySettings(DictionarySettings dictionary)
    {
        lock (_sync)
        {
            _settings = _settings with { Dictionary = dictionary };
        }
    }

    /// <summary>
    /// Context reset at a line or session boundary: closes an open right-to-left embedding when
    /// asked, resets the buffer and the direction state, and clears the language history unless
    /// it is to be kept. A continuing paragraph keeps its mark and its pending capital.
    /// </summary>
    private void ResetTypingContext(bool closeRightToLeftEmbedding, string reason, bool keepLanguageContext = false, bool paragraphContinues = false)
    {
        // The pop is sent only while an embedding is open, so no stray pop reaches the editor.
        if (closeRightToLeftEmbedding && _rightToLeftEmbeddingOpen)
        {
            _inputInjector.SendUnicodeText(BidiControlCharacters.PopDirectionalFormatting.ToString());
        }
        // The reset is logged only when there was language context to report or keep.
        if (keepLanguageContext || _previousStrongLanguage != StrongTypingLanguage.Unknown || _paragraphPersianWords != 0 || _paragraphEnglishWords != 0)
        {
            Log($"Typing context reset ({reason}); language context {(keepLanguageContext ? "kept" : "cleared")} ({DescribeLanguageContext()}).");
        }
        _bufferResetCause = "ResetTypingContext (Caps Lock or layout switch): the buffer was reset with the caret assumed unmoved";
        _buffer.Reset(false);
        _englishWordLocked = false;
        _englishLockEndsAtNextWord = false;
        _visibleFirstTokenRecoveryPending = true;
        _lastConversion = null;
        _rightToLeftParagraph = false;
        _rightToLeftEmbeddingOpen = false;
        // A continuing paragraph keeps its mark, and its pending capital is kept below.
        if (!paragraphContinues)
        {
            _paragraphMarked = false;
        }
        if (!keepLanguageContext)
        {
            ForgetPreviousWords();
            ResetParagraphLanguageCounts();
        }
        _persianHoldWordOpen = false;
        if (!paragraphContinues)
        {
            ClearEnglishCapital();
        }
        _leftToRightMarkedPunctuationBehindCaret = null;
        _continuePersianEditAfterBackspace = false;
    }

    /// <summary>
    /// Whether punctuation follows the word before the caret: the setting is on and the
    /// effective correction mode is Automatic.
    /// </summary>
    private bool PunctuationFollowsWordBeforeCaret
    {
        get
        {
            return _settings.Correction.PunctuationFollowsWordBeforeCaret && EffectiveCorrectionMode == CorrectionMode.Automatic;
        }
    }

    /// <summary>
    /// The "punctuation_follows_language" rule. Of a Latin punctuation sign arriving after a
    /// Persian previous word, keeps the Latin sign when the word before the caret is English
    /// letters; otherwise the Persian form is chosen. With the setting off the Persian form is
    /// always chosen and only the log line says why. Caller holds <see cref="_sync"/>.
    /// </summary>
    private bool PersianPunctuationFitsWordBeforeCaret(string typed, string persian, string? typedToken, string path)
    {
        string textBeforeCaret = _buffer.FaithfulKnownTextBeforeCaret(out bool faithful);
        if (typedToken is not null)
        {
            // The typed token sits between the caret and whatever the read found: look past it
            // so the rule sees the word before it.
            textBeforeCaret = textBeforeCaret.EndsWith(typedToken, StringComparison.Ordinal)
                ? textBeforeCaret.Substring(0, textBeforeCaret.Length - typedToken.Length)
                : string.Empty;
        }
        if (!PunctuationFollowsWordBeforeCaret)
        {
            Log($"Punctuation '{typed}' after prevLang=Persian ({path}): " +
                $"wordBeforeCaret='{DiagnosticLog.Tail(PunctuationContextPolicy.LastWord(textBeforeCaret), 24)}' " +
                $"({PunctuationContextPolicy.WordBeforeCaretLanguage(textBeforeCaret, faithful)}) rule=previousWord switch=off -> chooses '{persian}' (Correction.PunctuationFollowsWordBeforeCaret).");
            // With the switch off the Persian form is always chosen. True means the Persian form
            // fits.
            return true;
        }
        PunctuationContextLanguage language = PunctuationContextPolicy.WordBeforeCaretLanguage(textBeforeCaret, faithful);
        bool englishWord = language == PunctuationContextLanguage.English;
        Log($"Punctuation '{typed}' after prevLang=Persian ({path}): " +
            $"wordBeforeCaret='{DiagnosticLog.Tail(PunctuationContextPolicy.LastWord(textBeforeCaret), 24)}' " +
            $"({language}) rule={(language == PunctuationContextLanguage.Unknown ? "previousWord" : "wordBeforeCaret")} switch=on -> " +
            $"{(englishWord ? "keeps" : "chooses")} '{(englishWord ? typed : persian)}' (Correction.PunctuationFollowsWordBeforeCaret).");
        // Only a word of English letters keeps the Latin sign. An Unknown word falls back to the
        // Persian form.
        return !englishWord;
    }

    /// <summary>
    /// Replaces a buffered standalone token whose characters physically correspond to Persian
    /// punctuation. Caller holds <see cref="_sync"/>.
    /// </summary>
    private bool TryReplaceStandalonePersianPunctuation(BufferedToken token, ushort trailingVirtualKey)
    {
        // Only a token with no leading space, typed on an English source layout after a Persian
        // word, with nothing emitted yet, is a candidate.
        if (token.Count == 0 || token.HasLeadingSpace || !SourceLayoutIsEnglish() || _previousStrongLanguage != StrongTypingLanguage.Persian || HasEmittedCharacters(token))
        {
            return false;
        }
        string typed = new(token.Strokes.Select(stroke => stroke.SourceCharacter).ToArray());
        // Every character must be localizable. For example, "?!" qualifies, while a single letter
        // rejects the whole token.
        if (!typed.All(PersianPunctuation.IsAsciiLocalizable))
        {
            return false;
        }
        string persian = PersianPunctuation.Localize(typed);
        if (!PersianPunctuationFitsWordBeforeCaret(typed, persian, typed, "standalone token"))
        {
            return false;
        }
        bool useParagraphStyle = UsesParagraphPrefix && HostOwnsParagraphDirection();
        if (!_inputInjector.ReplacePreviousToken(typed, persian, trailingVirtualKey, !UsesParagraphPrefix || useParagraphStyle, null,
            _rightToLeftParagraph, false, _rightToLeftEmbeddingOpen, false, false, false, "", false))
        {
            return false;
        }
        // Only a plain Return resets the host's paragraph direction. Shift+Return does not.
        if (trailingVirtualKey == (ushort)WindowsVirtualKeys.VkReturn && useParagraphStyle && !_shiftDown)
        {
            _inputInjector.SendKeyAndResetParagraphDirection(null);
        }
        string boundary = KeyTokenBuffer.BoundaryText(trailingVirtualKey);
        // A trailing '?', '!' or '.' is what marks the token as exposed only by its boundary.
        bool exposedOnlyByBoundary = typed.EndsWith('?') || typed.EndsWith('!') || typed.EndsWith('.');
        _buffer.MarkConverted(
            exposedOnlyByBoundary,
            "",
            null);
        // After such a token or a Return, the next word may again be recovered from the visible
        // text.
        _visibleFirstTokenRecoveryPending = exposedOnlyByBoundary || trailingVirtualKey == (ushort)WindowsVirtualKeys.VkReturn;
        _buffer.RememberInjectedBoundary(trailingVirtualKey);
        _lastConversion = new LastConversion(typed + boundary, persian + boundary, DateTime.UtcNow, false, false, null, false, null, 0);
        // Return ends the paragraph, so its direction marks and language history are dropped, as
        // at a line boundary.
        if (trailingVirtualKey == (ushort)WindowsVirtualKeys.VkReturn)
        {
            _rightToLeftParagraph = false;
            _rightToLeftEmbeddingOpen = false;
            _paragraphMarked = false;
            ForgetPreviousWords();
            ResetParagraphLanguageCounts();
        }
        return true;
    }

    /// <summary>
    /// Hands a first-word correction to the editor-owned route. False when the host must not
    /// route it.
    /// </summary>
    public Func<string, string, bool>? EditorOwnedCorrection { get; set; }

    /// <summary>
    /// Cancels a correction previously handed to the editor-owned route.
    /// </summary>
    public Action? CancelEditorOwnedCorrection { get; set; }

    /// <summary>
    /// Records a replacement deferred to the editor's own edit session.
    /// <paramref name="source"/> is the buffered word, <paramref name="target"/> its
    /// conversion; the actual edit happens in the host. Caller holds <see cref="_sync"/>.
    /// </summary>
    private void RequestEditorOwnedCorrection(string source, string target)
    {
        bool routed = EditorOwnedCorrection?.Invoke(source, target) ?? false;
        // The request is remembered only when the host accepted it. A null route counts as not
        // routed.
        _editorCorrectionRequest = routed ? (source, target) : null;
        _editorCorrectionPending = routed;
        Log(routed
            ? $"First word '{source}' -> '{target}' handed to the editor-owned route: replaced only inside the editor's edit session, " +
              "if the editor then shows exactly the word and its boundary."
            : $"First word '{source}': no editor-owned route for this editor; left as typed (Ctrl+Alt+Enter converts it where the text service works).");
        Journal?.Event("deferred.requested", "routed", routed, "source", DiagnosticLog.Tail(source, 40), "target", DiagnosticLog.Tail(target, 40));
        Journal?.Tally(routed ? "deferred.requested.routed" : "deferred.requested.no-route");
    }

    /// <summary>
    /// Forgets the pending editor-owned request and cancels it at the host. Caller holds
    /// <see cref="_sync"/>.
    /// </summary>
    private void WithdrawEditorOwnedCorrection(string why)
    {
        // With nothing pending, the host's cancel is never called.
        if (!_editorCorrectionPending)
        {
            return;
        }
        _editorCorrectionPending = false;
        // A pass the host still has open must stand down too.
        CancelEditorOwnedCorrection?.Invoke();
        Log($"Deferred first-word request withdrawn: {why}.");
    }
}
