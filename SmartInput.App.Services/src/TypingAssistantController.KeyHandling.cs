/*
 * Decides, for each low-level keyboard event, whether the controller handles the key itself
 * (returns true) or lets it go on (returns false). All of the work runs under one lock, in a fixed
 * order. First come bookkeeping on key-down and the tracking of hold keys and modifiers. Then come
 * Caps Lock and hold-language routing (Persian typing, English pass-through, the Shift switch,
 * Manual mode). Last come Backspace and undo handling, caret-moving keys, punctuation typed at
 * once, and conversion of the finished word at a boundary key. Each branch updates shared fields
 * such as the key buffer, the paragraph direction flags and the English-lock flags, and later key
 * events read them.
 */
using System.Runtime.InteropServices;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using static SmartInput.Windows.Input.WindowsVirtualKeys;

namespace SmartInput.App.Services;

internal sealed partial class TypingAssistantController : IDisposable
{
  /// <summary>
  /// Holding _sync for the whole method keeps the buffer, the hold fields and the modifier flags
  /// consistent with each other across every early return; the result is true when the key was
  /// typed, replaced or swallowed here, and false when it goes on unchanged.
  /// </summary>
  private bool HandleKeyboardEventCore(KeyboardEvent keyEvent)
  {
    lock (_sync)
    {
      // This key-down bookkeeping runs before any filtering, so keys that are later swallowed or
      // passed through still count.
      if (keyEvent.IsKeyDown)
      {
        // Any new key press ends a pending editor-owned correction.
        WithdrawEditorOwnedCorrection("a key after the boundary");
        // Any recorded mouse click is settled before the key is interpreted, so the rest of the
        // method works from the state the click left behind.
        ApplyPendingMouseClick();

        if (keyEvent.VirtualKey == VkBack)
        {
          // Counts every Backspace press, including ones that the branches below swallow or pass
          // through.
          _backspacesSinceLastWordOperation++;
          if (_keptWordContext is not null)
          {
            _keptWordContext.Backspaces++;
          }
        }

        if (!IsModifierKey(keyEvent.VirtualKey))
        {
          // A non-modifier key gives stuck modifier flags the chance to be right again.
          ResyncModifierFlagsWithWindows();
        }
      }

      // A second hold key pressed while one is held is ignored in full, press and
      // release alike, so releasing it later cannot end the hold the first one started.
      if (_ignoredHoldKeys.Contains(keyEvent.VirtualKey))
      {
        // Only the release drops the key from the ignored set; auto-repeat presses stay ignored
        // until it comes up.
        if (!keyEvent.IsKeyDown)
        {
          _ignoredHoldKeys.Remove(keyEvent.VirtualKey);
        }

        // Presses and releases of an ignored hold key both return true, so none of them reaches
        // the hold logic below.
        return true;
      }

      // Starts as the current held language, so the release path, which does no binding lookup,
      // writes back the same language at the assignment below.
      HoldLanguage heldLanguage = _heldLanguage;
      // Hold detection is skipped only for a key already recorded as a modifier down in Windows
      // when IsNewPressOfAKeyDownInWindows says this event is not a new press.
      if (!_modifiersDownInWindows.Contains(keyEvent.VirtualKey) || IsNewPressOfAKeyDownInWindows(keyEvent))
      {
        // On a press the key must be bound to a language for the current typing mode while the
        // controller is enabled; on a release only the exact key that started the hold counts, so
        // releasing some other bound key does not end the hold.
        bool isHoldKey = keyEvent.IsKeyDown
            ? _settings.General.Enabled && HoldBindings.TryGetHeldKeyLanguage(_settings.General.TypingMode, keyEvent.VirtualKey, out heldLanguage)
            : _englishHoldDown && keyEvent.VirtualKey == _englishHoldVirtualKey;

        if (isHoldKey)
        {
          // A second hold key pressed while one is held: ignored outright. It starts
          // no hold of its own; the first key still holds.
          if (keyEvent.IsKeyDown && _englishHoldDown && keyEvent.VirtualKey != _englishHoldVirtualKey)
          {
            _ignoredHoldKeys.Add(keyEvent.VirtualKey);
            Log($"Second hold key ignored: vk=0x{keyEvent.VirtualKey:X2} ({heldLanguage}) while vk=0x{_englishHoldVirtualKey:X2} ({_heldLanguage}) is held.");
            return true;
          }

          // A hold key pressed along with a shortcut modifier is treated as that
          // shortcut: the key is passed through to Windows and no hold starts.
          if (keyEvent.IsKeyDown
              && !_englishHoldDown
              && _settings.Correction.HoldKeyYieldsToShortcuts
              && ShortcutModifierDown(OnHookThread))
          {
            // This case falls through to the normal key path, where the key is treated like any
            // other key.
            Log($"Hold key vk=0x{keyEvent.VirtualKey:X2} pressed with a shortcut modifier down (win={_windowsDown} ctrl={_leftControlDown || _rightControlDown} alt={_altDown}); passed to Windows, no hold.");
          }
          else
          {
            if (keyEvent.IsKeyDown && !_englishHoldDown)
            {
              // A hold that is already running must not be overwritten by a key held down over it.
              _holdDownEvent = keyEvent;
              _holdTypedUnder = false;
            }

            // A repeated press of the running hold key reaches here too, but the guard above keeps
            // the first press event and typed-under flag intact.
            _englishHoldDown = keyEvent.IsKeyDown;
            // The key's identity is kept with the language, so each hold key ends on its own release.
            _englishHoldVirtualKey = keyEvent.IsKeyDown ? keyEvent.VirtualKey : 0;
            _heldLanguage = heldLanguage;
            // What the hold types belongs to the window it began in.
            _holdWindow = keyEvent.IsKeyDown ? _gate.GetForegroundWindowIdentity() : 0;
            // Runs on both press and release of a hold key.
            EndPersianHoldWord(heldLanguage);
            // The hold key's own press and release are handled here and never reach the buffer or
            // the modifier tracking below.
            return true;
          }
        }
      }

      // The previous-word shortcut is tried before modifier tracking, so its keys can be consumed
      // before they are recorded as modifiers.
      if (TryHandlePreviousWordShortcut(keyEvent))
      {
        return true;
      }

      // Shift, Control and Alt are recorded as down in Windows and always return false, so the
      // application sees them.
      if (IsShiftKey(keyEvent.VirtualKey))
      {
        NoteModifierInWindows(keyEvent);
        NoteShiftKey(keyEvent.VirtualKey == VkRShift, keyEvent.IsKeyDown);
        return false;
      }

      if (IsControlKey(keyEvent.VirtualKey))
      {
        NoteModifierInWindows(keyEvent);
        NoteControlKey(keyEvent);
        return false;
      }

      if (IsAltKey(keyEvent.VirtualKey))
      {
        NoteModifierInWindows(keyEvent);
        _altDown = keyEvent.IsKeyDown;
        return false;
      }

      // The Windows key only sets the flag; it is not added to the modifiers-down-in-Windows
      // record.
      if (IsWindowsKey(keyEvent.VirtualKey))
      {
        _windowsDown = keyEvent.IsKeyDown;
        return false;
      }

      // The toggle is tracked from the release key; on release the machine's own
      // toggle report is the truth.
      if (keyEvent.VirtualKey == VkCapital)
      {
        // A Caps Lock press passes through untouched; all the work happens on release, once the
        // machine's toggle state has changed.
        if (!keyEvent.IsKeyDown)
        {
          Log($"Caps Lock released; toggle reads {(CapsLockIsOn() ? "on" : "off")}.");
          SynchronizeForegroundTarget();
          ApplyCapsLockLayoutTransition(CapsLockIsOn());
          ResetTypingContext(true, "Caps Lock released", CapsLockIsThePersianHoldKey(), true);
          if (CapsLockBehaviorPolicy.TypesPersianDirectly(_settings.General.TypingMode, _settings.General.CapsLockBehavior, true, _settings.Correction.CapsLockManualTypesDirectly))
          {
            _manualMode.Reset();
          }
        }

        return false;
      }

      // From here on only key-down events are processed; every other release has been handled or
      // passed by now.
      if (!keyEvent.IsKeyDown)
      {
        return false;
      }

      // Only the first non-hold key typed under a hold may hand the hold over to a shortcut,
      // because _holdTypedUnder is set right after that first try.
      if (_englishHoldDown && !_holdTypedUnder)
      {
        // A complete shortcut arriving after a bare hold press is that shortcut:
        // the hold is handed over to it.
        if (_settings.Correction.HoldKeyYieldsToShortcuts
            && ShortcutModifierDown(false)
            && TryHandFreshHoldToShortcut(keyEvent))
        {
          return true;
        }
        _holdTypedUnder = true;
      }

      // When disabled, keys pass unchanged, but the modifier and hold-release tracking above has
      // already run.
      if (!_settings.General.Enabled)
      {
        return false;
      }

      SynchronizeForegroundTarget();
      bool capsLockOn = CapsLockIsOn();
      HoldLanguage? capsLockLanguage = HoldBindings.CapsLockLanguage(_settings.General.TypingMode, capsLockOn);
      // A running hold outranks the Caps Lock language; null means neither chose a language for
      // this key.
      HoldLanguage? language = _englishHoldDown ? _heldLanguage : capsLockLanguage;

      // Persian typing clears the English lock, the last conversion and the key buffer, because
      // the manual component types the text and the buffer would otherwise describe keys that
      // never reached the editor as typed.
      if (language == HoldLanguage.Persian)
      {
        Log($"Persian hold: vk=0x{keyEvent.VirtualKey:X2}; holdDown={_englishHoldDown}; capsLockOn={capsLockOn}.");
        _englishWordLocked = false;
        _englishLockEndsAtNextWord = false;
        _continuePersianEditAfterBackspace = false;
        _lastConversion = null;
        _buffer.Reset();
        bool typedPersian = TypeThroughManualComponent(keyEvent);
        NotePersianHoldKey(keyEvent.VirtualKey, typedPersian);
        return typedPersian;
      }

      // Only reached after a boundary key was typed under an English hold with
      // HeldBoundaryEndsEnglishLock on; this key decides whether the locked word is over.
      if (_englishWordLocked && _englishLockEndsAtNextWord)
      {
        // A printable that itself starts a word may end the lock; a key with no
        // printable of its own keeps it.
        bool boundary = KeyTokenBuffer.IsBoundaryKey(keyEvent.VirtualKey);
        // A key starts a word only if no Control, Alt or Windows key is down, it is neither
        // Backspace nor a boundary, and it renders as a US English character.
        bool startsWord = !_controlDown && !_altDown && !_windowsDown &&
            keyEvent.VirtualKey != VkBack && !boundary &&
            EnglishUsKeyRenderer.TryCreateStroke(keyEvent.VirtualKey, _shiftDown, out _);
        if (EnglishWordLockEndsBeforeKey(_settings.Correction.HeldBoundaryEndsEnglishLock, true, language.HasValue, startsWord))
        {
          _englishWordLocked = false;
          _englishLockEndsAtNextWord = false;
          Log($"English lock ended: the hold key was released after a boundary typed under it; vk=0x{keyEvent.VirtualKey:X2} starts a word with no held key (Correction.HeldBoundaryEndsEnglishLock).");
        }
        else if (language is null && !boundary)
        {
          // A key with no printable of its own (Backspace, navigation, a shortcut)
          // cannot end the word.
          _englishLockEndsAtNextWord = false;
          Log($"English lock kept: vk=0x{keyEvent.VirtualKey:X2} after a boundary typed under the hold is not a new word (Backspace, navigation or a shortcut).");
        }
      }

      // Under an English hold or a locked English word, the key is still recorded in the buffer.
      // This keeps later boundary decisions aware of the English word.
      if (language == HoldLanguage.English || _englishWordLocked)
      {
        Log($"English pass-through: vk=0x{keyEvent.VirtualKey:X2}; holdDown={_englishHoldDown}; capsLockOn={capsLockOn}; wordLocked={_englishWordLocked}.");
        // ResolveEnglishWordLock decides from the English-hold state and whether this key is a
        // word boundary whether the lock survives the key.
        _englishWordLocked = ResolveEnglishWordLock(language == HoldLanguage.English, KeyTokenBuffer.IsBoundaryKey(keyEvent.VirtualKey));
        // Example: holding the English key and typing "cat" then Space sets this flag on the
        // Space, because Space is a boundary; after the hold is released, a following letter such
        // as "d" reaches the check above and may end the lock.
        _englishLockEndsAtNextWord = _settings.Correction.HeldBoundaryEndsEnglishLock &&
            _englishHoldDown && language == HoldLanguage.English &&
            KeyTokenBuffer.IsBoundaryKey(keyEvent.VirtualKey);
        _continuePersianEditAfterBackspace = false;
        _lastConversion = null;
        _keyWasEnglishPassThrough = true;
        // When the capital letter is typed here, the buffer records that exact letter with Shift
        // treated as up, so it holds what the editor shows.
        bool typedCapital = TryTypeEnglishCapital(keyEvent.VirtualKey, capsLockOn, capsLockLanguage.HasValue, out char letter);
        if (typedCapital)
        {
          _buffer.OnKeyDown(keyEvent.VirtualKey, false, letter);
        }
        else
        {
          _buffer.OnKeyDown(keyEvent.VirtualKey, _shiftDown);
        }
        if (_settings.General.TypingMode == TypingMode.Manual)
        {
          _manualMode.NoteEnglishKeyUnderHold(keyEvent.VirtualKey);
        }
        // Otherwise the key is either injected for a non-English active layout or, when Caps Lock
        // has a language, retyped in normal letter case; if neither applies it passes through.
        if (typedCapital) { return true; }
        return TryInjectEnglishKeyUnderOtherLayout(keyEvent.VirtualKey) ||
            (capsLockLanguage.HasValue && TryInjectNormalCaseLetter(keyEvent.VirtualKey));
      }

      // The Shift language switch outranks the typing-mode branches below, so even Manual and
      // ShiftSwitch modes let it type first.
      if (_shiftLanguageSwitchActive)
      {
        // By default keys the switch does not type end it; with the setting on it
        // stays open until a key it does not type (Backspace excepted).
        if (!_settings.General.ShiftSwitchKeepsEmbeddingOpen)
        {
          ResetTypingContext(closeRightToLeftEmbedding: true, reason: "Shift language switch");
          return TryInjectShiftLanguageSwitchCharacter(keyEvent.VirtualKey);
        }

        if (TryInjectShiftLanguageSwitchCharacter(keyEvent.VirtualKey))
        {
          return true;
        }

        // Backspace does not close the switch, so the user can correct a character without losing
        // it.
        if (keyEvent.VirtualKey != VkBack)
        {
          ResetTypingContext(
              closeRightToLeftEmbedding: _rightToLeftEmbeddingOpen && !IsTargetRestricted(),
              reason: "Shift language switch: a key it does not type");
        }

        return false;
      }

      // In ShiftSwitch mode keys pass through after the hold and Shift-switch handling above.
      if (_settings.General.TypingMode == TypingMode.ShiftSwitch)
      {
        // In this mode the keys go to the application as typed.
        return false;
      }

      // Manual mode owns all typing; the buffer is emptied on each key so correction never works
      // from keys the manual component consumed.
      if (_settings.General.TypingMode == TypingMode.Manual)
      {
        _buffer.Reset();
        return _manualMode.HandleKeyDown(
            keyEvent.VirtualKey,
            _shiftDown,
            _controlDown,
            _altDown,
            _windowsDown,
            true);
      }

      // Mirrors the Persian-hold path above without recording a hold key, for Caps Lock configured
      // to type Persian directly.
      if (CapsLockBehaviorPolicy.TypesPersianDirectly(_settings.General.TypingMode, _settings.General.CapsLockBehavior, capsLockOn, _settings.Correction.CapsLockManualTypesDirectly))
      {
        _englishWordLocked = false;
        _englishLockEndsAtNextWord = false;
        _continuePersianEditAfterBackspace = false;
        _lastConversion = null;
        _buffer.Reset();
        bool typedPersian = TypeThroughManualComponent(keyEvent);
        Log($"Caps Lock direct typing: handled={typedPersian}.");
        return typedPersian;
      }

      CapsLockDecision decision = CapsLockBehaviorPolicy.Resolve(
          _settings.General.TypingMode,
          _settings.Correction.Mode,
          _settings.General.CapsLockBehavior,
          _settings.General.CapsLockEnglishTypingStyle,
          capsLockOn);
      // When Caps Lock pauses correction, the context is reset and, if asked, only the letter case
      // is fixed; no word conversion happens.
      if (!decision.ProcessCorrection)
      {
        ResetTypingContext(true, "Caps Lock behavior pauses correction", false, IsPlainTypingKey(keyEvent.VirtualKey));
        return decision.NormalizeEnglishLetterCase && TryInjectNormalCaseLetter(keyEvent.VirtualKey);
      }

      // What application the user has told us is English.
      string? englishOnlyAppHolding = EnglishOnlyApplicationHolding();
      // The same withholding for a non-text element (a button, list item, tree entry or link).
      string? nonTextTargetHolding = englishOnlyAppHolding is null ? NonTextTargetHolding() : null;
      // Either reason withholds correction; the checks below treat both the same except in the
      // logging.
      string? fieldAppHolding = englishOnlyAppHolding ?? nonTextTargetHolding;

      // With Alt or Windows down the caret may go elsewhere, so a remembered paragraph start can
      // no longer be trusted.
      if (_altDown || _windowsDown)
      {
        _buffer.ForgetParagraphStart();
      }

      // A paragraph start is recorded only when nothing is buffered and the prepared paragraph
      // prefix comes back empty, which places the caret at the start of an empty paragraph.
      if (UsesParagraphPrefix && keyEvent.VirtualKey != VkBack && _buffer.KnownTextLength == 0 && !_buffer.HasCurrentToken && TryGetPreparedParagraphPrefix(out string paragraphText) && paragraphText.Length == 0)
      {
        _buffer.NoteParagraphStart();
      }

      // Backspace checks run in order: select-all, the marked punctuation behind the caret, undo
      // of a conversion, reopening a converted word, and the Persian-edit flag.
      if (keyEvent.VirtualKey == VkBack)
      {
        if (_selectAllPending)
        {
          ResetTypingContextAfterCaretMove(true, "select-all-then-backspace", true);
          return false;
        }

        // On the hook thread the marked punctuation is only forgotten, so the exact deletion below
        // runs only off that thread.
        if (_leftToRightMarkedPunctuationBehindCaret is not null && OnHookThread)
        {
          _leftToRightMarkedPunctuationBehindCaret = null;
        }

        if (_leftToRightMarkedPunctuationBehindCaret is not null)
        {
          long targetWindow = _inputInjector.GetForegroundWindowIdentity();
          // The punctuation and its left-to-right mark are deleted together, so one Backspace
          // never leaves a lone mark behind.
          QueueExactTextDeletion(_leftToRightMarkedPunctuationBehindCaret, targetWindow);
          _leftToRightMarkedPunctuationBehindCaret = null;
          _lastConversion = null;
          return true;
        }

        if (!_buffer.HasCurrentToken && fieldAppHolding is null)
        {
          // Undo is checked before reopening a converted word.
          if (_settings.Correction.UndoConversionOnBackspace && TryUndoLastConversion(false, false))
          {
            return true;
          }

          // Backspace into a converted word reopens it because the user is revising it.
          if (_settings.Correction.ReopenConvertedWordOnBackspace &&
              EffectiveCorrectionMode == CorrectionMode.Automatic && TryReopenConvertedWord())
          {
            return true;
          }

          string beforeBackspace = _buffer.KnownTextBeforeCaret;
          // The character at [^2] is the one that will sit before the caret once this Backspace
          // deletes the last one; example: with "کتاب" before the caret, [^2] is 'ا', a letter in
          // 0x0600–0x06FF, so Persian editing continues. With at most one character, the flag
          // keeps its value or CanBeginPersianEditAfterBackspace decides.
          _continuePersianEditAfterBackspace = beforeBackspace.Length > 1
              ? beforeBackspace[^2] is >= (char)0x0600 and <= (char)0x06FF && (char.IsLetter(beforeBackspace[^2]) || IsPersianDigitKeptForEditing(beforeBackspace[^2]))
              : _continuePersianEditAfterBackspace || CanBeginPersianEditAfterBackspace();
        }

        // Every Backspace that gets this far drops the last conversion, so a later undo cannot
        // target a word the user has already edited.
        _lastConversion = null;
      }
      else
      {
        // Any other key makes the marked punctuation no longer the thing a Backspace would delete.
        _leftToRightMarkedPunctuationBehindCaret = null;
        if (fieldAppHolding is not null)
        {
          _continuePersianEditAfterBackspace = false;
        }

        if (_continuePersianEditAfterBackspace)
        {
          // While editing a Persian word, the key is injected as its Persian character; if that
          // fails, the flag is cleared and the key follows the normal path.
          if (TryInjectPersianEditCharacter(keyEvent.VirtualKey))
          {
            return true;
          }

          _continuePersianEditAfterBackspace = false;
        }
      }

      // Ctrl+Z first tries to undo the last conversion; only if nothing is undone does it reach
      // the editor.
      if (_controlDown && fieldAppHolding is null && keyEvent.VirtualKey == VkZ && TryUndoLastConversion(true, false))
      {
        return true;
      }

      // Control combinations always pass through; those that move the caret or change the
      // selection reset the context, and the others only drop the paragraph start.
      if (_controlDown)
      {
        if (InvalidatesBufferedTypingContext(keyEvent.VirtualKey))
        {
          ResetTypingContextAfterCaretMove(keyEvent.VirtualKey == VkHome, InvalidationReason(keyEvent.VirtualKey, controlWasDown: true), keyEvent.VirtualKey == VkHome);
          // Set only by Ctrl+A; any other invalidating Control key clears it.
          _selectAllPending = keyEvent.VirtualKey == VkA;
        }
        else
        {
          _buffer.ForgetParagraphStart();
        }
        return false;
      }

      if (InvalidatesBufferedTypingContextWithoutControl(keyEvent.VirtualKey))
      {
        // Home, or Delete straight after select-all, leaves the caret at a known start; other
        // navigation keys reset without knowing where the caret is.
        ResetTypingContextAfterCaretMove(keyEvent.VirtualKey == VkHome || (_selectAllPending && keyEvent.VirtualKey == VkDelete), InvalidationReason(keyEvent.VirtualKey, controlWasDown: false), _selectAllPending && keyEvent.VirtualKey == VkDelete);
        return false;
      }

      if (_selectAllPending)
      {
        _selectAllPending = false;
        if (keyEvent.VirtualKey != VkBack)
        {
          // Typing over a select-all replaces everything, so the context restarts from a known
          // empty start.
          ResetTypingContextAfterCaretMove(true, "select-all-then-typing", true);
        }
      }

      bool sourceIsEnglish = SourceLayoutIsEnglish();
      if (fieldAppHolding is null && TryTypeWawAtOnce(keyEvent.VirtualKey))
      {
        return true;
      }

      // Immediate punctuation applies only when the source layout is English and nothing withholds
      // correction.
      ImmediatePunctuation? immediatePunctuation = sourceIsEnglish && fieldAppHolding is null
          ? GetImmediatePunctuation(keyEvent.VirtualKey, _shiftDown)
          : null;
      if (immediatePunctuation is not null)
      {
        BufferedToken currentBeforeToken = _buffer.GetCurrentToken();
        // Digits keep waiting for their own boundary only when the current token has at most one
        // leading space and DigitsWaitForTheirBoundary agrees.
        bool digitsWaitForPunctuationBoundary = currentBeforeToken.LeadingSpaceCount <= 1 &&
            DigitsWaitForTheirBoundary(currentBeforeToken, immediatePunctuation);
        if (!digitsWaitForPunctuationBoundary)
        {
          RestoreContextOfDeletedKeptWord(currentBeforeToken);
        }

        // The word before the punctuation is converted together with it.
        if (currentBeforeToken.LeadingSpaceCount <= 1 && !digitsWaitForPunctuationBoundary &&
            TryPrepareBoundaryConversion(currentBeforeToken, false, out BufferedToken punctuationToken, out string punctuationSource, out string punctuationTarget, out _, out string punctuationAmountText))
        {
          AmountExpansion? punctuationAmount = ExpandPersianAmountReplacement(punctuationToken, punctuationAmountText, ref punctuationSource, ref punctuationTarget, false);
          // On success the replacement carries the Persian punctuation, and the paragraph is
          // marked right-to-left from then on.
          if (QueueReplacement(punctuationSource, punctuationTarget, null, immediatePunctuation.PersianText, true, _rightToLeftParagraph, immediatePunctuation.EndsSentence, punctuationAmount))
          {
            _rightToLeftParagraph = true;
            return true;
          }
        }

        // After a Persian word the punctuation itself is typed in its Persian form.
        if (_previousStrongLanguage == StrongTypingLanguage.Persian &&
            !ContainsLatinLetter(currentBeforeToken) &&
            !string.Equals(immediatePunctuation.SourceText, immediatePunctuation.PersianText, StringComparison.Ordinal) &&
            !PunctuationStaysAsTyped(currentBeforeToken, immediatePunctuation) &&
            PersianPunctuationFitsWordBeforeCaret(immediatePunctuation.SourceText, immediatePunctuation.PersianText, null, "key-down") &&
            _inputInjector.SendUnicodeText(immediatePunctuation.PersianText))
        {
          // The buffer records the Persian punctuation as already converted, so the next boundary
          // does not convert it again.
          _buffer.MarkConverted(immediatePunctuation.EndsSentence, immediatePunctuation.PersianText, 0);
          _visibleFirstTokenRecoveryPending = immediatePunctuation.EndsSentence;
          _lastConversion = null;
          return true;
        }

        // In a right-to-left paragraph, punctuation after a Latin word is anchored
        // to it with a left-to-right mark.
        if (_settings.Correction.StabilizeMixedDirectionText &&
            ParagraphReadsRightToLeft &&
            ContainsLatinLetter(currentBeforeToken) &&
            !PunctuationStaysAsTyped(currentBeforeToken, immediatePunctuation) &&
            !PeriodWaitsForItsWordEnd(currentBeforeToken, immediatePunctuation) &&
            _inputInjector.SendUnicodeText(BidiControlCharacters.AppendLeftToRightMark(immediatePunctuation.SourceText)))
        {
          _buffer.MarkConverted(immediatePunctuation.EndsSentence, BidiControlCharacters.AppendLeftToRightMark(immediatePunctuation.SourceText), 0);
          _visibleFirstTokenRecoveryPending = immediatePunctuation.EndsSentence;
          _lastConversion = null;
          NoteKeptEnglishWord(TokenText(currentBeforeToken));
          // Kept so that the next Backspace, handled above, deletes the punctuation and its mark
          // as one unit.
          _leftToRightMarkedPunctuationBehindCaret = BidiControlCharacters.AppendLeftToRightMark(immediatePunctuation.SourceText);
          return true;
        }
      }

      // When correction is withheld, this branch only logs and records the word; nothing is
      // converted, and the key continues to the buffer update below.
      if (fieldAppHolding is not null && ShouldAutoEvaluateOnBoundary(keyEvent.VirtualKey))
      {
        BufferedToken heldToken = _buffer.GetCurrentToken();
        if (heldToken.Count > 0 && nonTextTargetHolding is not null)
        {
          Log($"Typing: the focused element is a {nonTextTargetHolding}, not a text field; Automatic correction changes no text here (Correction.KeepNonTextTargetsUntouched).");
          int heldOperationId = BeginWordOperation(DescribeKey(keyEvent.VirtualKey, _shiftDown), heldToken);
          if (heldOperationId != 0)
          {
            EndWordOperation(heldOperationId, "kept", "reason", $"pass-through: the focused element is a {nonTextTargetHolding}, not a text field (Correction.KeepNonTextTargetsUntouched)");
          }
        }
        else if (heldToken.Count > 0)
        {
          Log($"English-only application: Automatic correction holds the word back (KeepEnglishInEnglishOnlyApps; {englishOnlyAppHolding}).");
        }
      }
      else if (ShouldAutoEvaluateOnBoundary(keyEvent.VirtualKey))
      {
        BufferedToken lastBeforeBoundary = _buffer.GetCurrentToken();
        RestoreContextOfDeletedKeptWord(lastBeforeBoundary);
        if (TryReplaceStandalonePersianPunctuation(lastBeforeBoundary, (ushort)keyEvent.VirtualKey))
        {
          return true;
        }

        // An empty token gets no word operation, and its id stays zero.
        int operationId = lastBeforeBoundary.Count > 0 ? BeginWordOperation(DescribeKey(keyEvent.VirtualKey, _shiftDown), lastBeforeBoundary) : 0;
        if (TryPrepareBoundaryConversion(lastBeforeBoundary, false, out BufferedToken token, out string source, out string target, out _, out string amountText))
        {
          AmountExpansion? amount = ExpandPersianAmountReplacement(token, amountText, ref source, ref target, false);
          WordStage(operationId, "proposed", $"'{source}' -> '{target}'");
          WordStage(operationId, "basis", _replaceUsingKeyBuffer ? "key-buffer (editor text not used)" : "editor text agreed or was catching up");
          if (_lastPreparedRoute == "PersianDigits")
          {
            WordStage(operationId, "route", _lastPreparedRoute);
          }

          WordStage(operationId, "requested", null);
          bool submitted = QueueReplacement(source, target, (ushort)keyEvent.VirtualKey, null, true, _rightToLeftParagraph, keyEvent.VirtualKey == VkReturn, amount);
          ParagraphDirectionPlan? directionPlan = _lastParagraphDirectionPlan;
          if (directionPlan is not null && directionPlan.RewriteConsidered)
          {
            WordStage(operationId, "direction", directionPlan.RewrittenStart.Length > 0
                ? $"paragraph start rewritten behind the mark ({directionPlan.RewrittenStart.Length} character(s))"
                : directionPlan.Reason);
          }

          if (submitted)
          {
            // A conversion triggered by Enter leaves the new paragraph not right-to-left; any
            // other boundary keeps it right-to-left.
            _rightToLeftParagraph = keyEvent.VirtualKey != VkReturn;
            WordStage(operationId, "submitted", "input sent; no read of the result follows, so the text is not verified");
            EndWordOperation(operationId, "converted-submitted-unverified", "mapped", $"'{DiagnosticLog.Tail(target, 64)}'");
            return true;
          }

          // A failed submission falls through, so the boundary key is still recorded and passed on
          // normally.
          EndWordOperation(operationId, "replacement-failed", "mapped", $"'{DiagnosticLog.Tail(target, 64)}'", "lastSendInputError", _inputInjector.LastSendInputError);
          Journal?.Incident("replacement-failed", "the injector did not submit the replacement", "sendInputError", _inputInjector.LastSendInputError);
        }
        else if (operationId != 0)
        {
          // A decision reason starting with "REFUSED" marks a guard refusal rather than an
          // ordinary decision to keep the word.
          EndWordOperation(operationId, _decisionReason.StartsWith("REFUSED", StringComparison.Ordinal) ? "refused-by-guard" : "kept", "reason", _decisionReason);
          if (_decisionReason.StartsWith("REFUSED", StringComparison.Ordinal))
          {
            Journal?.Incident("guard-refused-conversion", _decisionReason);
          }
        }

        // A conversion the guard refused is offered to the editor on Space.
        if (_boundaryConversionRefusedByGuard && _refusedCandidate is { } refusedCandidate &&
            keyEvent.VirtualKey == VkSpace && !lastBeforeBoundary.StartKnown)
        {
          RequestEditorOwnedCorrection(refusedCandidate.Source, refusedCandidate.Target);
        }

        // Cleared at every boundary, so a refused candidate is offered at most once.
        _refusedCandidate = null;
        if (TryStabilizeEnglishPunctuation(lastBeforeBoundary, (ushort)keyEvent.VirtualKey))
        {
          return true;
        }

        // After a refusal the previous word's language is unknown; otherwise a word with Latin
        // letters is recorded as kept English.
        if (_boundaryConversionRefusedByGuard)
        {
          NotePreviousWord(StrongTypingLanguage.Unknown, null);
        }
        else if (ContainsLatinLetter(lastBeforeBoundary))
        {
          NoteKeptEnglishWord(TokenText(lastBeforeBoundary));
        }
      }

      if (keyEvent.VirtualKey == VkReturn && fieldAppHolding is null)
      {
        // Enter closes an open right-to-left embedding, or resets the paragraph
        // direction where the host owns it.
        bool paragraphEnded = _rightToLeftEmbeddingOpen
            ? _inputInjector.CompleteRightToLeftEmbeddingAndSend((ushort)VkReturn)
            : UsesParagraphPrefix && _rightToLeftParagraph && !_shiftDown && HostOwnsParagraphDirection() &&
              _inputInjector.SendKeyAndResetParagraphDirection((ushort)VkReturn);
        // When the injector sends Enter itself, the key is consumed, but the buffer still records
        // it and all paragraph state restarts.
        if (paragraphEnded)
        {
          _buffer.OnKeyDown(keyEvent.VirtualKey, _shiftDown);
          _lastConversion = null;
          _rightToLeftParagraph = false;
          _rightToLeftEmbeddingOpen = false;
          _paragraphMarked = false;
          ForgetPreviousWords();
          ResetParagraphLanguageCounts();
          _leftToRightMarkedPunctuationBehindCaret = null;
          _visibleFirstTokenRecoveryPending = true;
          return true;
        }
      }

      // Measured before the buffer takes the Backspace, because the check afterwards must see
      // whether this key removed the last text typed since the context reset.
      bool deleting = keyEvent.VirtualKey == VkBack && ForgetsContextWhenTypedTextIsDeleted && _buffer.HoldsTextTypedSinceContextReset();
      _buffer.OnKeyDown(keyEvent.VirtualKey, _shiftDown);
      if (deleting && _buffer.KnownTextCoversContext && !_buffer.HoldsTextTypedSinceContextReset())
      {
        ForgetContextOfDeletedText();
      }

      // If the buffer no longer holds the paragraph mark, the flag is cleared so the mark is
      // written again.
      if (keyEvent.VirtualKey == VkBack && _paragraphMarked && !_buffer.KnownTextHoldsParagraphMark)
      {
        _paragraphMarked = false;
        Log("Paragraph mark: a Backspace may have deleted it; the next Persian word of this paragraph writes it again.");
      }

      // Runs after the buffer update so the buffer records the key before its letter case is
      // fixed.
      if (decision.NormalizeEnglishLetterCase && TryInjectNormalCaseLetter(keyEvent.VirtualKey))
      {
        return true;
      }

      if (keyEvent.VirtualKey is VkReturn || immediatePunctuation?.EndsSentence == true)
      {
        _visibleFirstTokenRecoveryPending = true;
      }

      // An Enter that passed through still starts a new paragraph, so the direction, the previous
      // words and the language counts restart here as in the consumed case.
      if (keyEvent.VirtualKey is VkReturn)
      {
        _rightToLeftParagraph = false;
        _rightToLeftEmbeddingOpen = false;
        ForgetPreviousWords();
        ResetParagraphLanguageCounts();
        _leftToRightMarkedPunctuationBehindCaret = null;
      }

      // Tab also clears the paragraph mark but keeps the paragraph direction and the previous
      // words.
      if (keyEvent.VirtualKey is VkTab or VkReturn)
      {
        _paragraphMarked = false;
      }
    }

    // Any key that reaches here goes on to the application as typed.
    return false;
  }
}
