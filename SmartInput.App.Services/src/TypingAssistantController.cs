/*
 * Handles the controller's user commands (converting or toggling selected text, undoing a
 * conversion, converting unknown words), applies settings changes, routes keyboard hook events and
 * shuts everything down. Two locks split the work: _sync is the pipeline lock that commands and
 * key handling hold while they drive input, and _inputGate guards the queue of held keys and the
 * editor-work-pending flag. A hook key is queued when editor work is pending, passed on beside a
 * command when _sync is busy, and otherwise handled in order under _sync. Work for the background
 * editor worker is requested by OR-ing bits into a shared mask, and prepared facts are trusted
 * only while their key sequence or target epoch still matches.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using SmartInput.App.Services.Engines;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services;

internal sealed partial class TypingAssistantController : IDisposable
{
    /// <summary>
    /// Returns the stored conversion only while it is still fresh and still points at the same
    /// place: no older than maximumAge, with the same foreground target and, when a focused element
    /// was recorded (non-zero), the same focused element. For example, a conversion made 3 seconds
    /// ago is dropped by a 2-second maximumAge even if the target is unchanged.
    /// </summary>
    public ManualConversionResult? GetLatestManualConversion(TimeSpan maximumAge)
    {
        lock (_sync)
        {
            if (_lastManualConversion is null
                || DateTimeOffset.UtcNow - _lastManualConversion.ConvertedAtUtc > maximumAge
                || _lastManualConversion.TargetIdentity != _inputInjector.GetForegroundTargetIdentity()
                || (_lastManualConversion.FocusedElementIdentity is not 0
                    && _lastManualConversion.FocusedElementIdentity != _inputInjector.GetFocusedElementIdentity()))
            {
                return null;
            }

            return _lastManualConversion;
        }
    }

    public void ClearLatestManualConversion()
    {
        lock (_sync)
        {
            _lastManualConversion = null;
        }
    }

    /// <summary>
    /// The enabled and restriction checks run under _sync, but the conversion itself runs after the
    /// lock is released, so key handling on the hook thread is not kept waiting while the selection
    /// is converted.
    /// </summary>
    public bool ConvertSelectedText()
    {
        lock (_sync)
        {
            if (!_settings.General.Enabled || IsTargetRestricted())
            {
                return false;
            }
        }

        return _selectedTextConversionService.ConvertSelectedText(MappingLayout, _settings.Correction);
    }

    public void UpdateCorrectionSettings(CorrectionSettings correction)
    {
        lock (_sync)
        {
            // The version is bumped first, while _sync is held, so any reader that compares
            // versions sees the change before the rest of this update lands.
            Interlocked.Increment(ref _settingsVersion);

            // Before the new choice is in, so the dying stack still owns its pending edit.
            WithdrawEditorOwnedCorrection("settings changed");

            // A hold key removed while down would otherwise leave its phantom alive on the hook
            // thread; dropping the hold state (and releasing the leader) keeps those paths in sync.
            if (HoldKeyBindings.From(correction) != HoldBindings)
            {
                ClearHoldState("a hold key changed");
            }

            // Both change flags are computed before _settings is replaced below; after the
            // replacement these comparisons would always find the values equal.
            var priorityChanged = _settings.Correction.AmbiguousInputPriority != correction.AmbiguousInputPriority;

            if (correction.ResetWordOnLayoutChange != _settings.Correction.ResetWordOnLayoutChange)
            {
                _layoutAtLastKeyDown = default; // a stale signature would answer the new option
            }

            // The payment fields are the surface ProtectPaymentFields removes; the one
            // English-only entry it carries also switches a converting surface off, so its toggle
            // owes the same drain the payment toggle does.
            var paymentFieldsChanged = correction.ProtectPaymentFields != _settings.Correction.ProtectPaymentFields
                || !Equals(correction.EnglishOnlyPlacesTurnedOff, _settings.Correction.EnglishOnlyPlacesTurnedOff);
            // The record's with expression swaps only the Correction part; the other settings
            // groups stay as they are.
            _settings = _settings with { Correction = correction };
            _buffer.DirectionMarksAreWordBoundary = correction.DirectionMarksAreWordBoundary;
            // Protection is applied to the current gate's injector here; if the rebuild below
            // replaces the engine, CreateGate applies the same settings again to the new injector.
            ApplyFieldProtection(_gate!.Inner, correction);
            if (paymentFieldsChanged)
            {
                // ORs the bit value 4 into the worker's request mask and wakes the worker.
                RequestEditorWork(4);
            }

            _paragraphMarked = false;
            // Runs after _settings holds the new correction settings, because EngineToRun decides
            // which engine is wanted from those settings.
            RebuildEngineIfItChanged();

            if (priorityChanged)
            {
                // A change of ambiguous-input priority drops the buffered word and the last
                // conversion, so no later correction works on a word read under the old priority.
                JournalInvalidation($"priority-change to {correction.AmbiguousInputPriority}: word in progress dropped from the buffer", false);
                _buffer.Reset();
                _lastConversion = null;
                Log($"Priority for ambiguous input changed to {correction.AmbiguousInputPriority}; the word in progress is left as typed.");
            }
        }
    }

    /// <summary>
    /// Nothing happens while the wanted engine is already running. Otherwise a new engine stack is
    /// built, a new gate wraps that stack's injector, and the buffer, last conversion and last
    /// manual conversion are cleared. Callers hold _sync.
    /// </summary>
    private void RebuildEngineIfItChanged()
    {
        // One choice, one implementation: the settings window's mode and engine selectors both
        // end here, in the same lock section as the settings save.
        var wanted = EngineToRun();
        if (wanted == _engine!.Engine)
        {
            return;
        }

        JournalInvalidation($"engine-rebuilt (mode={_settings.General.TypingMode}, chosen={_settings.Correction.Engine}, now {wanted}); new gate, buffer, last conversion and editor-capability state reset", false);
        var before = _engine.DisplayName;
        _engine = AutoCorrectionEngineStack.Create(wanted, _lexiconStore, _injectorForTests);
        _gate = CreateGate(_engine.Injector);
        // The abandon callback is set on _inputInjector again once the new gate exists.
        _inputInjector.ShouldAbandonReplacement = ShouldAbandonReplacement;
        // The buffer is reset with caretMoved set to false, since a settings change does not move
        // the caret.
        _buffer.Reset(caretMoved: false);
        _lastConversion = null;
        _lastManualConversion = null;
        Log($"Engine switched from {before} to {_engine.DisplayName} (mode={_settings.General.TypingMode}, chosen={_settings.Correction.Engine}); the typing context was reset.");
    }

    public void UpdateHotkeys(HotkeySettings hotkeys)
    {
        lock (_sync)
        {
            // The hotkey settings and the previous-word gesture are updated inside the same lock
            // section, so key handling never sees one of them changed without the other.
            _settings = _settings with { Hotkeys = hotkeys };
            UpdatePreviousWordGesture(hotkeys);
        }
    }

    public bool ToggleSelectedText()
    {
        lock (_sync)
        {
            if (!_settings.General.Enabled || IsTargetRestricted())
            {
                return false;
            }
        }

        return _selectedTextConversionService.ToggleSelectedText(MappingLayout, _settings.Correction);
    }

    /// <summary>
    /// The hotkey refusal check runs before _sync is taken; the undo then runs under the lock,
    /// restores the clipboard, and is marked as not coming from the keyboard.
    /// </summary>
    public bool UndoLastConversion()
    {
        if (RefuseHotkeyEditCommand(nameof(UndoLastConversion)))
        {
            return false;
        }

        lock (_sync)
        {
            if (!_settings.General.Enabled)
            {
                return false;
            }

            return TryUndoLastConversion(restoreClipboard: true, forKeyboard: false);
        }
    }

    /// <summary>
    /// Finds the text to convert in a fixed order: an explicit selection, then the whole editable
    /// text, then the current paragraph, and after a focus recovery the same three again; reading
    /// the selection through the clipboard comes last. Before replacing anything it checks that the
    /// target, window and focused element are unchanged and that the source text still matches.
    /// </summary>
    public bool ConvertNonDictionaryWordsInSelectedText()
    {
        if (RefuseHotkeyEditCommand(nameof(ConvertNonDictionaryWordsInSelectedText)))
        {
            return false;
        }

        lock (_sync)
        {
            if (!CanRunUnknownWordConversion(_settings) || IsTargetRestricted())
            {
                return false;
            }
        }

        var targetIdentity = _inputInjector.GetForegroundTargetIdentity();
        var focusedElementIdentity = _inputInjector.GetFocusedElementIdentity();
        var windowIdentity = _inputInjector.GetForegroundWindowIdentity();
        // Read before any selection is made, so this records whether the user's own selection
        // already spanned the paragraph.
        var coversWholeParagraph = _inputInjector.SelectionCoversCurrentParagraph();
        var gotExplicitSelection = _inputInjector.TryGetSelectedText(out var text);
        var wholeEditor = false;
        var wholeParagraph = false;
        if (!gotExplicitSelection)
        {
            wholeEditor = _inputInjector.TryGetCurrentEditableText(out text);
            if (!wholeEditor)
            {
                wholeParagraph = _inputInjector.TryGetCurrentParagraphText(out text);
            }
        }

        // A retry is made only when all three reads failed and focus could be put back on a text
        // element, for example after a menu took focus. The identities are read again because they
        // now describe the restored element.
        if (!gotExplicitSelection && !wholeEditor && !wholeParagraph
            && _inputInjector.TryRestoreTextFocusAfterMenuActivation())
        {
            targetIdentity = _inputInjector.GetForegroundTargetIdentity();
            focusedElementIdentity = _inputInjector.GetFocusedElementIdentity();
            windowIdentity = _inputInjector.GetForegroundWindowIdentity();
            gotExplicitSelection = _inputInjector.TryGetSelectedText(out text);
            if (!gotExplicitSelection)
            {
                wholeEditor = _inputInjector.TryGetCurrentEditableText(out text);
                if (!wholeEditor)
                {
                    wholeParagraph = _inputInjector.TryGetCurrentParagraphText(out text);
                }
            }
        }

        if (!gotExplicitSelection && !wholeEditor && !wholeParagraph)
        {
            var clipboardText = _selectedTextConversionService.GetSelectedTextPreservingWhitespace();
            if (string.IsNullOrWhiteSpace(clipboardText))
            {
                Log($"ConvertNonDictionaryWords: No selection or editable typing surface. {_inputInjector.LastParagraphCaptureDiagnostic}. Focus recovery: {_inputInjector.LastFocusRestoreDiagnostic}");
                return false;
            }

            // From here on, text holds whichever source was found; the flags above record which
            // one it was, and the later check that the source is unchanged depends on them.
            text = clipboardText;
        }

        var conversion = _nonDictionaryWordConverterService.ConvertNonDictionaryWordsWithDetails(
            text,
            MappingLayout,
            _settings.Correction);
        if (conversion is null)
        {
            Log("ConvertNonDictionaryWords: No words converted");
            return false;
        }

        // A zero target or window identity counts as unknown and refuses the replacement. The
        // focused element is only compared for equality, so a zero identity that stays zero passes
        // this check.
        if (targetIdentity is 0
            || windowIdentity is 0
            || targetIdentity != _inputInjector.GetForegroundTargetIdentity()
            || focusedElementIdentity != _inputInjector.GetFocusedElementIdentity()
            || windowIdentity != _inputInjector.GetForegroundWindowIdentity())
        {
            Log("ConvertNonDictionaryWords: Target changed before replacement");
            return false;
        }

        // For the editor and paragraph cases, the selection is made here, and that call also
        // confirms the text still matches. An explicit selection is compared through the injector,
        // and the clipboard case through the conversion service.
        var sourceMatches = wholeEditor ? _inputInjector.TrySelectCurrentEditableText(text)
                            : wholeParagraph ? _inputInjector.TrySelectCurrentParagraphText(text)
                            : gotExplicitSelection ? _inputInjector.IsSelectedTextUnchanged(text)
                            : _selectedTextConversionService.IsSelectedTextUnchanged(text);
        if (!sourceMatches)
        {
            Log("ConvertNonDictionaryWords: Source text changed before replacement");
            // A selection made above for the check is closed again, so a failed attempt does not
            // leave text selected.
            _inputInjector.CollapseOpenSelection(preferKeyboard: false);
            return false;
        }

        if (!_selectedTextConversionService.ReplaceCurrentSelection(conversion.Text))
        {
            Log("ConvertNonDictionaryWords: Failed to replace selected text");
            _inputInjector.CollapseOpenSelection(preferKeyboard: false);
            return false;
        }

        // Sets right-to-left direction only when the whole paragraph or editor was converted, the
        // original text is a single line (no CR or LF), and the result contains at least one
        // letter in the Unicode block U+0600 to U+06FF.
        if ((coversWholeParagraph || wholeParagraph || wholeEditor)
            && text.IndexOfAny(['\r', '\n']) < 0
            && conversion.Text.Any(character => character >= '\u0600' && character <= '\u06FF' && char.IsLetter(character)))
        {
            _inputInjector.ApplyParagraphDirection(rightToLeft: true);
        }

        var convertedAt = DateTimeOffset.UtcNow;
        // One result is built for each converted word; all of them share a single timestamp and
        // the identities captured before the replacement.
        var results = conversion.Conversions
            .Select(conversion => new ManualConversionResult(
                conversion.DetectionSource,
                conversion.DetectionTarget,
                convertedAt,
                targetIdentity,
                focusedElementIdentity))
            .ToArray();
        lock (_sync)
        {
            // Only the last word's result is kept as the latest manual conversion, and it is
            // stored under _sync because GetLatestManualConversion reads it under the same lock.
            _lastManualConversion = results[^1];
        }
        // The event is raised after _sync is released, so handlers run without holding the
        // pipeline lock.
        ManualConversionsCompleted?.Invoke(results);

        Log($"ConvertNonDictionaryWords: Successfully converted text. Original length: {text.Length}, Converted length: {conversion.Text.Length}, Converted words: {results.Length}, WholeEditorFallback={wholeEditor}, ParagraphFallback={wholeParagraph}");
        return true;
    }

    /// <summary>
    /// The only requirement is that the assistant is enabled; restriction of the target is checked
    /// separately by the caller.
    /// </summary>
    internal static bool CanRunUnknownWordConversion(AppSettings settings)
    {
        return settings.General.Enabled;
    }

    public string? GetSelectedText()
    {
        return _selectedTextConversionService.GetSelectedText();
    }

    public void Dispose()
    {
        // Takes the edit's lock: the hook callback is still subscribed - the feed releases it
        // later - so its destructive variant would reallocate the caret under a keystroke.
        lock (_sync)
        {
            // The withdrawal runs first, while the stack that owns the pending edit still exists.
            WithdrawEditorOwnedCorrection("Fennovo is closing");
        }

        // A Persian layout the hold key left here would otherwise stay for the keys after exit.
        if (_capsLockLayoutEngaged)
        {
            RestoreLayoutBeforeCapsLock();
        }

        if (_shiftLanguageSwitchActive)
        {
            // Asks for the foreground layout to go back to the configured default language, with
            // the request marked as cancelled, and then clears the switch flag.
            _layoutService.TryRequestForegroundLayout(ToActiveLanguage(_settings.General.ShiftLanguageSwitchDefaultLanguage), PersianKeyboardLayout.PersianStandard, cancellationRequested: true);
            _shiftLanguageSwitchActive = false;
        }

        // Hooks go before the held keys are released, so no new key can be queued after the
        // release. They exist once Start has run.
        _keyboardHook?.Dispose();
        _mouseHook?.Dispose();
        _focusMonitor?.Dispose();

        // Anything still held gets its life back - nothing else will deliver it: the editor work
        // ends with the window, and a key must never end a session still swallowed.
        lock (_inputGate)
        {
            if (_editorWorkPending && !_heldKeysReleased)
            {
                ReleaseHeldKeysLocked("Fennovo is closing");
            }
        }

        // Set before the worker is disposed, so background enrichment sees that it has stopped.
        _enrichmentStopped = true;
        _editorWork.Dispose();
        SelectionWorker.Dispose();
        Log($"Hook timing at exit: {_hookTiming.Describe()}; editor work attempted on the hook thread: {EditorWorkOnHookThread}.");
    }

    /// <summary>
    /// The payment-field flag is copied as it is; address-bar and web-address protection are on
    /// only while their English-only entries are kept.
    /// </summary>
    private static void ApplyFieldProtection(IInputInjector injector, CorrectionSettings correction)
    {
        injector.ProtectPaymentFields = correction.ProtectPaymentFields;

        // The catalogue's exact keys; a built-in switched off is absent from the
        // algorithm's view of the setting.
        injector.ProtectAddressBars = EnglishOnlyPlaces.KeepsEnglish(correction, "field:browser-address-bar");
        injector.ProtectWebAddressFields = EnglishOnlyPlaces.KeepsEnglish(correction, "field:web-address");
    }

    // The one construction point of the stack's input surface. The engine's own Inner is always
    // passed: EngineFor(Mode) would resolve the last keystroke's settings field instead.
    private GatedInputInjector CreateGate(IInputInjector engineInjector)
    {
        // Protection is applied to the injector before it is wrapped, so the gate never runs with
        // the settings the injector had before.
        ApplyFieldProtection(engineInjector, _settings.Correction);
        return new GatedInputInjector(engineInjector, NoteEditorWork, () => OnHookThread, TryGetPreparedParagraphPrefix, EditorChangeIsStale, _editorChangeLock, MarkKeyInProgressHandled, SendOnKeysHeldBesideCommand);
    }

    /// <summary>
    /// Worked out again on every read from the current settings, so it follows settings changes
    /// without needing to be cached.
    /// </summary>
    private CorrectionMode EffectiveCorrectionMode =>
        CapsLockBehaviorPolicy.ResolveCorrectionMode(
            _settings.General.TypingMode,
            _settings.General.CapsLockBehavior,
            _settings.Correction.Mode);

    private bool EffectiveShiftLanguageSwitchEnabled =>
        ResolveEffectiveShiftLanguageSwitchEnabled(_settings.General.TypingMode, _settings.General.ShiftLanguageSwitchEnabled);

    /// <summary>
    /// Stays locked for any non-boundary key, and for a boundary key only while the hold key is
    /// down. For example, Space with no hold key gives false.
    /// </summary>
    internal static bool ResolveEnglishWordLock(bool holdKeyDown, bool isBoundaryKey) =>
        !isBoundaryKey || holdKeyDown;

    /// <summary>
    /// True only when all four conditions hold: the switch is on, the lock began after a held
    /// boundary, no hold is engaged, and the key is plain text.
    /// </summary>
    internal static bool EnglishWordLockEndsBeforeKey(bool switchOn, bool lockedAfterHeldBoundary, bool anyHoldEngaged, bool isPlainTextKey) =>
        switchOn && lockedAfterHeldBoundary && !anyHoldEngaged && isPlainTextKey;

    /// <summary>
    /// Only the ShiftSwitch typing mode honours the configured switch.
    /// </summary>
    internal static bool ResolveEffectiveShiftLanguageSwitchEnabled(TypingMode typingMode, bool configuredEnabled) =>
        typingMode is TypingMode.ShiftSwitch && configuredEnabled;

    /// <summary>
    /// These test entry points call the same handlers that the hooks and focus monitor use, so
    /// tests go through the production paths.
    /// </summary>
    internal bool HandleKeyForTest(KeyboardEvent keyEvent) => HandleKeyboardEvent(keyEvent);

    internal void HandleMouseClickForTest() => HandleMouseButtonDown();

    internal void HandleFocusChangeForTest() => TargetMayHaveChanged();

    // The word-replacement primitive the hold-applied commands and the worker's
    // undo ride on.
    internal bool TryCommandEditForTest(string source, string replacement) =>
        _inputInjector.ReplacePreviousToken(source, replacement);

    // The whole-field operation, its prefix gate included: the one
    // whole-surface write that goes onto the committed record.
    internal bool TryCommandSelectFieldForTest(string expectedText) =>
        _inputInjector.TrySelectCurrentEditableText(expectedText);

    // Runs as a command: a command holds the pipeline lock while it drives input, and the tests
    // stand in for that.
    internal void RunAsCommandForTest(Action command) { lock (_sync) { command(); } }

    internal HookTimingStats HookTiming => _hookTiming;

    /// <summary>
    /// Read with Volatile because the counter is updated from other threads.
    /// </summary>
    internal int EditorWorkOnHookThread => Volatile.Read(ref _editorWorkOnHookThread);

    internal string LastEditorWorkOnHookThread { get; private set; } = string.Empty;

    /// <summary>
    /// Idle means no request bits are waiting, no drain is running and no keys are held for editor
    /// work.
    /// </summary>
    internal bool EditorWorkIdle =>
        Volatile.Read(ref _editorWorkRequested) == 0 && !_draining && !EditorWorkPending;

    internal bool EditorWorkPending
    {
        get
        {
            lock (_inputGate)
            {
                return _editorWorkPending;
            }
        }
    }

    /// <summary>
    /// Replaceable delegates; the defaults query the live Caps Lock state and the physical key
    /// state, and tests can swap them out.
    /// </summary>
    internal Func<bool> CapsLockIsOn { get; set; } =
        () => System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.CapsLock);

    internal Func<int, bool> KeyIsPhysicallyDown { get; set; } =
        virtualKey => PhysicalKeyState.IsDown(virtualKey);

    internal TypingEngine RunningEngine => _engine!.Engine;

    private void NoteForeignInjectedKeyDown()
    {
        Volatile.Write(ref _foreignInputSeen, true);
    }

    internal void NoteForeignInjectedKeyDownForTest() => NoteForeignInjectedKeyDown();

    /// <summary>
    /// Times every hook callback, including ones that throw. A callback over 5 ms is logged, one
    /// over 50 ms also becomes a journal incident, and a timing summary is logged whenever the
    /// recorded count is a multiple of 100.
    /// </summary>
    private bool HandleKeyboardEvent(KeyboardEvent keyEvent)
    {
        var started = HookTimingStats.Timestamp();
        try
        {
            return RouteKeyFromHook(keyEvent);
        }
        finally
        {
            var elapsed = Stopwatch.GetElapsedTime(started);
            _hookTiming.Record(elapsed);
            if (elapsed.TotalMilliseconds > 5)
            {
                Log($"Slow hook callback: {elapsed.TotalMilliseconds:0.0} ms.");
                if (elapsed.TotalMilliseconds > 50)
                {
                    Journal?.Incident(
                        "slow-hook",
                        "a keyboard hook callback took longer than 50 ms",
                        "durationMs", elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture),
                        "keyEvent", keyEvent.IsKeyDown ? "down" : "up");
                }
            }

            if (_hookTiming.Count % 100 == 0)
            {
                Log($"Hook timing: {_hookTiming.Describe()}.");
            }
        }
    }

    /// <summary>
    /// Returns true when the key is swallowed or re-sent by the app. Under _inputGate, keys either
    /// follow already-released keys as delivered or join the held queue while editor work is
    /// pending; more than 64 undelivered keys force a release. Otherwise a busy _sync sends the key
    /// beside the running command rather than blocking the hook.
    /// </summary>
    private bool RouteKeyFromHook(KeyboardEvent keyEvent)
    {
        lock (_inputGate)
        {
            if (_heldKeysReleased)
            {
                _heldKeys.Add(new HeldKey(keyEvent, _editorWork.NowMilliseconds, 0, true));
                return SendOnBehindOwnInput(keyEvent);
            }

            if (_editorWorkPending)
            {
                _heldKeys.Add(new HeldKey(keyEvent, _editorWork.NowMilliseconds, _gate!.GetForegroundTargetIdentity(), false));
                if (_heldKeys.Count(key => !key.Delivered) > 64)
                {
                    ReleaseHeldKeysLocked("more than 64 key events waiting");
                }

                return true;
            }
        }

        if (!Monitor.TryEnter(_sync))
        {
            return PassOnBesideCommand(keyEvent);
        }

        try
        {
            // Read before the key is handled, so the decision whether to replay the key reflects
            // the injected input that was ahead when it arrived.
            var injectedAhead = _gate!.InjectedInputAhead;
            _hookThreadId = Environment.CurrentManagedThreadId;
            _handlingOnHookThread = true;
            // Automation is turned off only for the length of this handling, and the finally block
            // turns it back on even if handling throws.
            _gate.Inner.WithoutAutomation = true;
            bool handled;
            try
            {
                handled = HandleKeyboardEventInOrder(keyEvent);
            }
            finally
            {
                _gate.Inner.WithoutAutomation = false;
                _handlingOnHookThread = false;
            }

            if (keyEvent.IsKeyDown)
            {
                // Only key-downs ask the worker to refresh editor facts.
                RequestEditorFacts();
            }

            // A key that was not handled is still replayed when the app's own injected input is
            // ahead of it, so it lands after that input rather than before it.
            return handled || (injectedAhead && _gate.Inner.ReplayKeyEvents([keyEvent]));
        }
        finally
        {
            Monitor.Exit(_sync);
        }
    }

    // A command on another thread holds the pipeline: the key never waits for it. When the
    // editor is free the key is released behind the app's own input; when a command is driving
    // the editor the key is held until the editor work has finished.
    private bool PassOnBesideCommand(KeyboardEvent keyEvent)
    {
        Interlocked.Increment(ref _passedBesideCommand);
        Journal?.Event("hook.key-beside-command", "note", "a command on another thread held the pipeline; the key goes on as typed");
        _commandInterrupted = true;
        // If _editorChangeLock is busy, a command is in the middle of an editor change, so the key
        // is held for the worker to deliver afterwards instead of being sent now.
        if (!Monitor.TryEnter(_editorChangeLock))
        {
            return HoldForEditorWork(keyEvent);
        }

        bool sent;
        try
        {
            if (_gate!.Inner.HasOpenSelection)
            {
                _gate.Inner.CollapseOpenSelection(preferKeyboard: true);
                Log("A key was typed while a command had text selected: the selection is closed with the editor's own key, and the key goes on behind it.");
            }

            lock (_inputGate)
            {
                // Marking the work as pending with keys already released makes later hook keys
                // follow this one through the released path, keeping their order.
                _editorWorkPending = true;
                _heldKeysReleased = true;
                _heldKeys.Add(new HeldKey(keyEvent, _editorWork.NowMilliseconds, 0, true));
            }

            _editorWork.Signal();
            sent = _gate.Inner.InjectedInputAhead && _gate.Inner.ReplayKeyEvents([keyEvent]);
        }
        finally
        {
            Monitor.Exit(_editorChangeLock);
        }

        return sent;
    }

    /// <summary>
    /// Does nothing on the hook thread or when no command was interrupted. Keys are released only
    /// when no key is being handled, editor work is pending, keys have not already been released,
    /// and at least one held key is undelivered.
    /// </summary>
    private void SendOnKeysHeldBesideCommand()
    {
        if (OnHookThread || !_commandInterrupted)
        {
            return;
        }

        lock (_inputGate)
        {
            if (_keyInProgress is not null
                || !_editorWorkPending
                || _heldKeysReleased
                || !_heldKeys.Any(key => !key.Delivered))
            {
                return;
            }

            ReleaseHeldKeysLocked("the command's editor call ended");
        }
    }

    /// <summary>
    /// The target identity is recorded with the key, and true is returned so the hook swallows the
    /// key until the worker delivers it.
    /// </summary>
    private bool HoldForEditorWork(KeyboardEvent keyEvent)
    {
        var target = _gate!.GetForegroundTargetIdentity();
        lock (_inputGate)
        {
            _editorWorkPending = true;
            _heldKeys.Add(new HeldKey(keyEvent, _editorWork.NowMilliseconds, target, false));
        }

        _editorWork.Signal();
        return true;
    }

    private bool SendOnBehindOwnInput(KeyboardEvent keyEvent) =>
        _gate!.Inner.InjectedInputAhead && _gate.Inner.ReplayKeyEvents([keyEvent]);

    internal int EngineWarmUps => Volatile.Read(ref _engineWarmUps);

    /// <summary>
    /// The compare-exchange loop ORs the bits in atomically, so two threads asking at the same time
    /// both keep their bits; for example, a waiting 2 plus a new 4 leaves 6.
    /// </summary>
    private void RequestEditorWork(int what)
    {
        int requested;
        do
        {
            requested = Volatile.Read(ref _editorWorkRequested);
        }
        while (Interlocked.CompareExchange(ref _editorWorkRequested, requested | what, requested) != requested);

        var journal = Journal;
        if (journal is not null)
        {
            // Stored only while the value is zero, so the time of the first outstanding request is
            // kept.
            Interlocked.CompareExchange(ref _workRequestedAt, _editorWork.NowMilliseconds, 0);
            journal.Count("worker.request");
            if (Volatile.Read(ref _workerWatch) > 0)
            {
                journal.Event("worker.request", "what", what, "keySeq", Volatile.Read(ref _keySequence), "epoch", Volatile.Read(ref _targetEpoch));
            }
        }

        _editorWork.Signal();
    }

    private void RequestEditorFacts() => RequestEditorWork(2);

    /// <summary>
    /// Withdraws any pending editor-owned correction, then bumps the target epoch, which turns
    /// every cached protection fact stale, and asks the worker to read the field again.
    /// </summary>
    private void TargetMayHaveChanged()
    {
        WithdrawEditorOwnedCorrection("the focus may have moved");
        var epoch = Interlocked.Increment(ref _targetEpoch);
        var journal = Journal;
        if (journal is not null)
        {
            journal.Count("target.epoch");
            journal.Event("target.epoch", "epoch", epoch, "note", "focus may have moved (click, focus hint, Tab/Enter/Escape/navigation/shortcut key); the field is unknown until the worker re-reads it");
        }

        RequestEditorWork(2);
    }

    /// <summary>
    /// The prepared prefix is used only if it was actually read and belongs to the current key
    /// sequence; a fact from sequence 7 is refused once the sequence is 8, and prefix comes back
    /// empty.
    /// </summary>
    private bool TryGetPreparedParagraphPrefix(out string prefix)
    {
        var fact = Volatile.Read(ref _paragraphFact);
        if (fact is not null && fact.Read && fact.Sequence == Volatile.Read(ref _keySequence))
        {
            prefix = fact.Prefix;
            return true;
        }

        prefix = string.Empty;
        return false;
    }

    /// <summary>
    /// Null means the protection is unknown: there is no fact yet, or it belongs to an older target
    /// epoch or a different foreground target.
    /// </summary>
    private bool? PreparedProtection()
    {
        var fact = Volatile.Read(ref _protectionFact);
        if (fact is null
            || fact.Epoch != Volatile.Read(ref _targetEpoch)
            || fact.Target != _gate!.GetForegroundTargetIdentity())
        {
            return null;
        }

        return fact.Protected;
    }

    /// <summary>
    /// Checked the same way as PreparedProtection, so a control type is returned only from a fact
    /// for the current epoch and the current foreground target.
    /// </summary>
    private string? PreparedControlType()
    {
        var fact = Volatile.Read(ref _protectionFact);
        if (fact is null
            || fact.Epoch != Volatile.Read(ref _targetEpoch)
            || fact.Target != _gate!.GetForegroundTargetIdentity())
        {
            return null;
        }

        return fact.ControlType;
    }
}
