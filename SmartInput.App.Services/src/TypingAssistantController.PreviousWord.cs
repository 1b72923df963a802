/*
 * Handles the convert-previous-word shortcut on the keyboard hook thread and keeps the tracked
 * text before the caret in step with edits made through the editor or by a text service. A
 * matching key press runs RunPreviousWordCommand, which picks one of three routes and hands the
 * texts to EditWord. The routes are: switch back a word this command just edited, restore the
 * English of the last automatic conversion, or convert the most recent typed word to Persian.
 * EditWord replaces the text through ControlEditor and then updates the buffer, the language state
 * and the toggle record. Notices and learning callbacks are queued through Publish, so they run in
 * submission order off the hook thread. Editor trust is restored only by TryRecoverEditorTrust
 * from a fresh read of the current key and epoch, and every candidate it refuses is journaled
 * through RejectRecovery.
 */
using SmartInput.App.Services.Engines;
using SmartInput.Core.Detection;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services;

internal sealed partial class TypingAssistantController : IDisposable
{
    /// <summary>
    /// Direction marks are trimmed from the end of a read prefix, so invisible marks just before
    /// the caret neither hide the word there nor make two reads of the same visible text compare as
    /// different.
    /// </summary>
    private static readonly char[] DirectionControls = ParagraphDirectionPolicy.DirectionMarks;

    /// <summary>
    /// bufferVersion stays -1 when the lock could not be taken, so a caller can tell that no
    /// snapshot was made; otherwise the version and the description are read under the same lock
    /// and describe the same state.
    /// </summary>
    internal string DescribeCommandStateForLog(out int bufferVersion)
    {
        bufferVersion = -1;
        // Short wait: taking this lock on the hook thread while the command thread is
        // blocked dispatching on that same thread would be a deadlock, and a missed
        // diagnostic is an acceptable trade.
        if (!Monitor.TryEnter(_sync, TimeSpan.FromMilliseconds(25)))
        {
            return "unavailable (the typing pipeline was busy)";
        }
        try
        {
            bufferVersion = _buffer.Version;
            return DescribeCommandState();
        }
        finally { Monitor.Exit(_sync); }
    }

    /// <summary>
    /// Returns early when the flag already holds the requested value, so the counter and the event
    /// record only real transitions; the from/to fields are derived from the new value because the
    /// old value is always its opposite here.
    /// </summary>
    private void SetEditorTextTrust(bool untrusted, string reason)
    {
        if (_editorTextUntrusted == untrusted)
        {
            return;
        }

        _editorTextUntrusted = untrusted;
        Journal?.Count(untrusted ? "editor.distrust.set" : "editor.distrust.cleared");
        Journal?.Event(
            "editor.trust",
            "from", untrusted ? "trusted" : "distrusted",
            "to", untrusted ? "distrusted" : "trusted",
            "reason", reason,
            "fact", DescribeParagraphFact(
                Volatile.Read(in _paragraphFact), Volatile.Read(in _keySequence)),
            "epoch", Volatile.Read(in _targetEpoch),
            "keySeq", Volatile.Read(in _keySequence));
    }

    /// <summary>
    /// Try to restore a known tail from a fresh, separately accepted editor read.
    /// </summary>
    private bool TryRecoverEditorTrust(
        BufferedToken token,
        out BufferedToken completeToken,
        out VisibleTokenCheck check)
    {
        // Both outputs are set before any return, so every refusal leaves an empty token and an
        // Unreadable check; the success path changes only check.
        completeToken = BufferedToken.Empty;
        check = VisibleTokenCheck.Unreadable;

        // These cases return false without going through RejectRecovery, so they are not counted
        // as trust candidates in the journal.
        if (!OnHookThread || token.Count == 0 || HasEmittedCharacters(token))
        {
            return false;
        }

        // The current key's own read, and only that.
        var fact = Volatile.Read(in _paragraphFact);
        // The fact must be a successful read stamped with the current key sequence and target
        // epoch. A fact with Sequence 41 while _keySequence is 42 was taken before the latest key
        // and is rejected, even if its text looks right.
        var keySequence = Volatile.Read(in _keySequence);
        var epoch = Volatile.Read(in _targetEpoch);
        if (fact is null
            || !fact.Read
            || fact.Sequence != keySequence
            || fact.Epoch != epoch)
        {
            return RejectRecovery(
                "no read of the current key sequence and epoch (missing, unreadable, or taken " +
                    "before a later key or focus event)",
                fact, keySequence, epoch);
        }

        // The same trimmed prefix seen at the last decision is refused, because it cannot change
        // that decision; the comparison is ordinal.
        var visiblePrefix = fact.Prefix.TrimEnd(DirectionControls);
        if (_previousVisiblePrefix is not null
            && string.Equals(visiblePrefix, _previousVisiblePrefix, StringComparison.Ordinal))
        {
            return RejectRecovery(
                "unchanged since the last decision: not new evidence",
                fact, keySequence, epoch);
        }

        // This check compares the untrimmed prefix with the one stored at the last invalidation,
        // in ordinal terms.
        if (_prefixAtLastInvalidation is not null
            && string.Equals(
                fact.Prefix, _prefixAtLastInvalidation, StringComparison.Ordinal))
        {
            return RejectRecovery(
                "unchanged since the context was invalidated: it predates the change",
                fact, keySequence, epoch);
        }

        // The read counts only when a trailing token is found, nothing is left over in the
        // remainder, and the token has at least one character.
        if (!TryCreateTrailingVisibleToken(visiblePrefix, out var visibleToken, out var remainder)
            || remainder.Length > 0
            || visibleToken.Count == 0)
        {
            return RejectRecovery(
                "no standalone word directly before the caret in the read",
                fact, keySequence, epoch);
        }

        var typedText = TokenText(token);
        var readText = TokenText(visibleToken);
        // All three kinds of mismatch are rejected and differ only in the journal reason. With
        // typed 'cat': a read of 'bobcat' ends with it, a read of 'ca' is its first letters, and a
        // read of 'dog' contradicts it.
        if (!PhysicalTextEquals(readText, typedText))
        {
            string why;
            // The length test comes first, so the Substring start index is never negative.
            if (readText.Length > typedText.Length
                && PhysicalTextEquals(
                    readText.Substring(readText.Length - typedText.Length), typedText))
            {
                // The token may be the tail of a word only seen in part. Such a
                // recovery would accept the longer text and let the engine
                // replace the whole word from a tail starting mid-word.
                why = "the read shows a longer word ending with the typed one: not accepted, " +
                    "it would extend the replacement past the tracked token";
            }
            else if (readText.Length < typedText.Length
                && PhysicalTextEquals(
                    typedText.Substring(0, readText.Length), readText))
            {
                // The reason depends on whether the token's start is known, because without a
                // known start a prefix match cannot show where the word begins.
                why = token.StartKnown
                    ? "partial match (first letters only): not accepted as recovery"
                    : "partial match (first letters only): it does not establish a word " +
                        "boundary while the start is unknown";
            }
            else
            {
                why = "the read contradicts the typed word";
            }

            return RejectRecovery(why, fact, keySequence, epoch);
        }

        // Trust is restored only after every check above has passed. The reason keeps the last 24
        // characters of both texts, the read's sequence and its epoch.
        SetEditorTextTrust(
            untrusted: false,
            $"a fresh read shows the whole typed word as a standalone word " +
                $"(Confirmed: editor '{DiagnosticLog.Tail(readText, 24)}', " +
                $"keys '{DiagnosticLog.Tail(typedText, 24)}', " +
                $"startKnown={token.StartKnown}), " +
                $"different from the last decision's read and from the one at the last " +
                $"invalidation; read@{fact.Sequence} epoch {fact.Epoch}");
        // The read is recorded as Confirmed along with the trimmed prefix and the typed text.
        RecordVisibleRead(VisibleTokenCheck.Confirmed, visiblePrefix, typedText);
        check = VisibleTokenCheck.Confirmed;
        return true;
    }

    /// <summary>
    /// The one place a trust candidate is refused, so the journal's counts are
    /// a true accounting of candidates against decisions rather than a sample.
    /// One candidate is one event.
    /// </summary>
    private bool RejectRecovery(
        string reason, ParagraphFact? fact, long keySequence, long epoch)
    {
        // The counter and the event are emitted together, one each per refused candidate.
        // factEpoch is "none" when no fact existed.
        Journal?.Count("editor.trust.rejected");
        Journal?.Event(
            "editor.trust.rejected",
            "reason", reason,
            "fact", DescribeParagraphFact(fact, keySequence),
            "factEpoch", fact?.Epoch.ToString() ?? "none",
            "epoch", epoch,
            "keySeq", keySequence);
        return false;
    }

    /// <summary>
    /// An edit may replace only a word convert-previous-word itself tracked, and only
    /// while the focused control is the one the word was typed into. Enabled only when
    /// the SMARTINPUT_PREVIOUS_WORD environment variable is set to win32edit.
    /// </summary>
    internal bool PreviousWordOnHookAvailable
    {
        get;
        set;
    } = string.Equals(
        Environment.GetEnvironmentVariable("SMARTINPUT_PREVIOUS_WORD"),
        "win32edit",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The default works on the focused Win32 control; the setter lets another
    /// IFocusedControlEditor be supplied.
    /// </summary>
    internal IFocusedControlEditor ControlEditor { get; set; } = new Win32FocusedControlEditor();

    /// <summary>
    /// Raised when a convert-previous-word shortcut could not edit the text (focus
    /// moved, the control could not be verified, or nothing could be converted).
    /// Failing silently would leave the user unable to tell whether the shortcut worked.
    /// </summary>
    public event Action<string>? PreviousWordCommandNotice;

    /// <summary>
    /// The chain tail is read under _publishLock. A caller awaiting it therefore waits for every
    /// action published before the read, but not for any action published after it.
    /// </summary>
    internal Task PublishedEvents
    {
        get
        {
            lock (_publishLock)
            {
                return _published;
            }
        }
    }

    /// <summary>
    /// A ConvertPreviousWord setting that does not parse leaves the gesture null, and
    /// MatchesPreviousWordGesture then refuses every key.
    /// </summary>
    private void UpdatePreviousWordGesture(HotkeySettings hotkeys)
    {
        _convertPreviousWordGesture = HotkeyGesture.TryParse(
            hotkeys.ConvertPreviousWord, out var gesture, out _)
            ? gesture
            : null;
    }

    /// <summary>
    /// Returns the message for the shortcut's state, or null when the shortcut itself was just
    /// taken and its notice already explains the outcome.
    /// </summary>
    public string? PreviousWordShortcutMessage()
    {
        if (!PreviousWordOnHookAvailable)
        {
            return HotkeyEditCommandsUnavailableMessage;
        }

        // The shortcut was just taken: its own notice explains the outcome.
        if (Environment.TickCount64 - Interlocked.Read(ref _commandTakenAt) < 2000)
        {
            return null;
        }

        MessageKey key;
        lock (_sync)
        {
            // The mode is read under _sync, so Enabled and TypingMode come from one settings
            // snapshot.
            key = _settings.General.Enabled && _settings.General.TypingMode == TypingMode.Automatic
                ? MessageKey.PreviousWordTypeFirst
                : MessageKey.PreviousWordNeedsAutomatic;
        }
        return MessageText.Get(key);
    }

    /// <summary>
    /// Records the control and focus epoch that the text being typed belongs to.
    /// RunPreviousWordCommand edits only while both still match.
    /// </summary>
    private void NoteTrackedTextControl()
    {
        if (PreviousWordOnHookAvailable && OnHookThread)
        {
            _trackedControl = ControlEditor.FocusedControl();
            _trackedEpoch = Volatile.Read(in _targetEpoch);
        }
    }

    // A mouse press waits, up to a limit, while a command is replacing text.
    private void HoldMousePressWhileCommandEdits()
    {
        // The wait is bounded by MouseHoldLimitMilliseconds and its result is ignored, so a press
        // is delayed at most that long and then goes on either way.
        if (!_commandIdle.IsSet)
        {
            _commandIdle.Wait(MouseHoldLimitMilliseconds);
        }
    }

    /// <summary>
    /// Compares the virtual key and then requires exactly the gesture's modifiers. Alt, Control,
    /// Shift and Windows map to bits 1, 2, 4 and 8. Ctrl+Shift gives 6 and matches a gesture whose
    /// low four modifier bits are 6, while holding Alt as well gives 7 and does not match.
    /// </summary>
    private bool MatchesPreviousWordGesture(int virtualKey)
    {
        if (_convertPreviousWordGesture is not { } gesture || (int)gesture.VirtualKey != virtualKey)
        {
            return false;
        }

        var held = (_altDown ? 1 : 0)
            | (_controlDown ? 2 : 0)
            | (_shiftDown ? 4 : 0)
            | (_windowsDown ? 8 : 0);
        return held == (int)(gesture.Modifiers & 15u);
    }

    /// <summary>
    /// Returns true when the event belongs to the command: the triggering press, its auto-repeats
    /// and its release.
    /// </summary>
    private bool TryHandlePreviousWordShortcut(KeyboardEvent keyEvent)
    {
        if (!keyEvent.IsKeyDown)
        {
            // The release of the shortcut's key belongs to the command as well.
            if (_commandKeyDown != 0 && keyEvent.VirtualKey == _commandKeyDown)
            {
                _commandKeyDown = 0;
                return true;
            }

            return false;
        }

        // While the shortcut key is still held, repeated key-down events for it are claimed and
        // ignored, so holding the key does not run the command again.
        if (_commandKeyDown != 0 && keyEvent.VirtualKey == _commandKeyDown)
        {
            Log("Convert previous word: auto-repeat of the shortcut ignored.");
            return true;
        }

        // These checks come after the repeat check, so a settings change while the key is held
        // does not release its repeats back to normal handling.
        if (!PreviousWordOnHookAvailable
            || !OnHookThread
            || !_settings.General.Enabled
            || !MatchesPreviousWordGesture(keyEvent.VirtualKey))
        {
            return false;
        }

        // The key is recorded before the command runs, so its release is claimed whatever the
        // command's outcome.
        _commandKeyDown = keyEvent.VirtualKey;
        // This timestamp lets PreviousWordShortcutMessage stay quiet for two seconds after the
        // shortcut was taken.
        Interlocked.Exchange(ref _commandTakenAt, Environment.TickCount64);
        var logStart = BeginPreviousWordLog();
        var notice = RunPreviousWordCommand();
        EndPreviousWordLog(notice, logStart);
        if (notice is not null)
        {
            Log($"Convert previous word: {notice}");
            // The notice is raised through Publish rather than directly, so listeners run in order
            // and off the hook thread.
            Publish(() => PreviousWordCommandNotice?.Invoke(notice));
        }

        return true;
    }

    /// <summary>
    /// Returns null after a successful edit, or a notice saying why nothing or not everything
    /// happened. Routes are numbered for NotePreviousWordRoute: 1 toggles back, 2 restores English,
    /// 3 converts to Persian.
    /// </summary>
    private string? RunPreviousWordCommand()
    {
        if (_settings.General.TypingMode != TypingMode.Automatic)
        {
            return "Convert previous word works in Automatic correction.";
        }

        SynchronizeForegroundTarget();
        if (IsTargetRestricted())
        {
            return "Fennovo does not edit this field.";
        }

        var control = ControlEditor.FocusedControl();
        // A control value of 0 is refused. Otherwise the focused control and the current epoch
        // must both equal those noted while the word was typed.
        if (control == 0
            || control != _trackedControl
            || _trackedEpoch != Volatile.Read(in _targetEpoch))
        {
            return "The word was not typed in the field that has focus now, or focus moved since; nothing was changed.";
        }

        // A word this command has just edited is switched back.
        var toggle = _wordToggle;
        // The toggle applies only while the buffer version still equals the one EditWord stored
        // and the control is the same, so any buffer change after the edit ends the toggle route.
        if (toggle is not null
            && toggle.BufferVersion == _buffer.Version
            && toggle.Control == control)
        {
            // Switching a Persian word back raises ManualConversionUndone only when the toggle was
            // marked Learned. Switching an English word to Persian raises
            // ManualConversionsCompleted only when it is learnable. Otherwise nothing is raised.
            Action? toggleConfirmed = toggle.ShownIsPersian
                ? () =>
                {
                    if (toggle.Learned)
                    {
                        ManualConversionUndone?.Invoke(this, toggle.Conversion);
                    }
                }
                : toggle.Learnable
                    ? () => ManualConversionsCompleted?.Invoke([toggle.Conversion])
                    : null;
            NotePreviousWordRoute(1);
            return EditWord(
                control, toggle.Shown, toggle.Other, toggle.Conversion,
                toggle.ShownIsPersian, toggle.Learnable, toggleConfirmed);
        }

        // The last automatic conversion, with nothing typed since: restore the English.
        if (_buffer.NothingTypedSinceConversion && _lastConversion is { } last)
        {
            // Restoring would have to remove the mark or line end exactly, so the command refuses
            // instead of editing.
            if (last.StartedRightToLeftEmbedding
                || last.Target.IndexOfAny(new[] { '\n', '\r', '\t' }) >= 0)
            {
                return "Fennovo put a direction mark or a line end with this word, so it cannot restore it exactly; nothing was changed.";
            }

            // The lead parts are cut off by their recorded lengths. The replacement keeps the
            // source's trailing spaces, while the recorded result and the restored-word event use
            // trimmed text.
            var convertedText = last.Target.Substring(last.TargetLeadLength);
            var sourceText = last.Source.Substring(last.SourceLeadLength);
            var english = sourceText.TrimEnd(' ');
            // When the conversion recorded no target layout, the registry identity of the current
            // MappingLayout is used.
            var layout = last.TargetLayoutId
                ?? KeyboardLayoutRegistry.GetTargetIdentity(MappingLayout);
            var restored = new ManualConversionResult(
                english,
                convertedText.TrimEnd(' '),
                DateTimeOffset.UtcNow,
                _inputInjector.GetForegroundTargetIdentity(),
                0);
            // EditWord is told the shown text is Persian and not learnable; EnglishWordRestored is
            // raised only when the conversion was automatic.
            NotePreviousWordRoute(2);
            return EditWord(
                control, convertedText, sourceText, restored, true, false,
                last.WasManual
                    ? null
                    : () => EnglishWordRestored?.Invoke(new RestoredEnglishWord(
                        english,
                        KeyboardLayoutRegistry.SourceIdentity,
                        layout,
                        convertedText.Trim())));
        }

        // Otherwise the word just typed is converted to Persian.
        var trailing = _buffer.HasCurrentToken
            ? string.Empty
            : _buffer.GetTrailingTextForMostRecentToken();
        // trailing is empty while a token is still being typed; otherwise it is the text after the
        // most recent token. More than one character of it refuses the command: 'word ' is
        // accepted with trailing ' ', while 'word  ' is not.
        var token = _buffer.GetMostRecentToken();
        if (token.Count == 0 || trailing.Length > 1)
        {
            return "No word typed here since the last click, focus change or edit.";
        }

        if (!token.StartKnown)
        {
            return "The start of this word was typed before a click or focus change, so the whole word is not known.";
        }

        // The conversion runs on the lowercased strokes, and a result equal to the shown text
        // counts as having no Persian form.
        var shown = ShownText(token);
        if (!TryPrepareConversion(
                LowercaseTokenStrokes(token), true,
                out _, out var converted, out var englishText, out var persianText)
            || string.Equals(converted, shown, StringComparison.Ordinal))
        {
            return "This word has no Persian form to convert to.";
        }

        var forced = new ManualConversionResult(
            englishText,
            persianText,
            DateTimeOffset.UtcNow,
            _inputInjector.GetForegroundTargetIdentity(),
            0);
        NotePreviousWordRoute(3);
        // The trailing character is appended to both texts, so a space that ended the word
        // survives the replacement.
        return EditWord(
            control, shown + trailing, converted + trailing, forced, false, true,
            () => ManualConversionsCompleted?.Invoke([forced]));
    }

    /// <summary>
    /// Returns null on success, or a notice when the control reports the text was not replaced or
    /// the result could not be confirmed.
    /// </summary>
    private string? EditWord(
        long control,
        string shown,
        string other,
        ManualConversionResult conversion,
        bool shownIsPersian,
        bool learnable,
        Action? confirmed)
    {
        EditReplacementResult result;
        // A mouse press is held against this signal while the text is replaced.
        _commandIdle.Reset();
        try
        {
            // The full fence stops the read of _mouseClickPending from being reordered before the
            // Reset above.
            Interlocked.MemoryBarrier();
            if (_mouseClickPending)
            {
                return "A mouse click arrived as the shortcut was pressed; nothing was changed.";
            }

            result = ControlEditor.ReplaceBeforeCaret(control, shown, other);
        }
        finally
        {
            // Setting the signal in finally covers the early return and any exception, so a held
            // mouse press is released as soon as this method leaves the edit.
            _commandIdle.Set();
        }

        Log($"Convert previous word: '{shown}' -> '{other}': {result.Outcome} ({result.Detail}).");
        NotePreviousWordEdit(shown, other, result);
        // NotReplaced leaves all state as it was. Unconfirmed clears the toggle, the last
        // conversion and the buffer, because the control's text is no longer known.
        switch (result.Outcome)
        {
            case EditReplacementOutcome.NotReplaced:
                return $"Nothing was changed: {result.Detail}.";
            case EditReplacementOutcome.Unconfirmed:
                _wordToggle = null;
                _lastConversion = null;
                _buffer.Reset(true);
                return $"Convert previous word may not have completed ({result.Detail}); check the word. Nothing was learned.";
            default:
                // On success the buffer marks the word as converted, and the language of the
                // previous word becomes the opposite of the language of the replaced text.
                _buffer.MarkConverted(false, other, shown.Length);
                _lastConversion = null;
                _keptWordContext = null;
                _previousStrongLanguage = shownIsPersian
                    ? StrongTypingLanguage.English
                    : StrongTypingLanguage.Persian;
                _previousWordIsNeutralLatin = false;
                if (!shownIsPersian)
                {
                    _lastManualConversion = conversion;
                }

                // The new toggle swaps shown and other, so the next press replaces the text just
                // written with the text it replaced.
                var toggle = new WordToggle(
                    other, shown, conversion, !shownIsPersian, _buffer.Version, control, learnable);
                _wordToggle = toggle;
                // Learned is set only on a toggle showing Persian, so a later switch back through
                // route 1 raises ManualConversionUndone.
                if (toggle.ShownIsPersian && learnable)
                {
                    toggle.Learned = true;
                }

                if (confirmed is not null)
                {
                    // The confirmed callback is published only on this success path.
                    Publish(confirmed);
                }

                return null;
        }
    }

    // Each published action runs after the previous one, so publication order is
    // submission order and nothing blocks the caller.
    private void Publish(Action action)
    {
        lock (_publishLock)
        {
            // ContinueWith without options runs even when the previous action threw, so one
            // failing action does not stop later ones.
            _published = _published.ContinueWith(_ => action(), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Snapshot the local state that decides whether a key would act.
    /// </summary>
    public InputMarker CaptureInputMarker()
    {
        // Five values are captured: key sequence, target epoch, settings version, active layout
        // handle and foreground window identity. IsInputCurrent compares a new capture with the
        // marker through ==.
        return new InputMarker(
            Volatile.Read(in _keySequence),
            Volatile.Read(in _targetEpoch),
            Volatile.Read(in _settingsVersion),
            _layoutService.GetActiveLayout().Handle.ToInt64(),
            _inputInjector.GetForegroundWindowIdentity());
    }

    /// <summary>
    /// True if nothing that a marker was captured against has since changed.
    /// </summary>
    public bool IsInputCurrent(InputMarker marker) => CaptureInputMarker() == marker;

    public PersianKeyboardLayout ManualMapping => MappingLayout;

    /// <summary>
    /// Returns the selected text with an empty message, or empty text with a message when the
    /// feature is off, the field is restricted, or the read fails.
    /// </summary>
    public ExplicitSelectionRead ReadExplicitSelection()
    {
        bool enabled;
        // Only Enabled is read under _sync; the restriction check and the selection read run
        // outside the lock.
        lock (_sync) { enabled = _settings.General.Enabled; }
        if (!enabled || IsTargetRestricted())
        {
            return new ExplicitSelectionRead(
                string.Empty, MessageText.Get(MessageKey.FieldProtected));
        }

        if (!_inputInjector.TryGetSelectedText(out var text))
        {
            return new ExplicitSelectionRead(
                string.Empty, MessageText.Get(MessageKey.SelectionReadFailed));
        }

        return new ExplicitSelectionRead(text, string.Empty);
    }

    /// <summary>
    /// All four conditions must hold: tracking is enabled, the assistant is enabled, typing is
    /// Automatic, and the effective correction mode is Manual.
    /// </summary>
    private bool TextServiceTrackingApplies
    {
        get
        {
            return _settings.Correction.TrackTextServiceCorrections
                && _settings.General.Enabled
                && _settings.General.TypingMode == TypingMode.Automatic
                && EffectiveCorrectionMode == CorrectionMode.Manual;
        }
    }

    /// <summary>
    /// Returns null when tracking does not apply, so no marker exists for a plan that cannot be
    /// recorded.
    /// </summary>
    public InputMarker? CaptureTextServiceMarker()
    {
        return TextServiceTrackingApplies ? CaptureInputMarker() : null;
    }

    /// <summary>
    /// Whether <see cref="NoteTextServiceWordReplaced"/> could ever act on a plan of
    /// this kind — a cheap prefilter the shell checks before acting.
    /// The authoritative gate is the locked re-check in that method.
    /// </summary>
    public bool TextServiceEditWouldBeRecorded(string command)
    {
        return (command == "lastword" || command == "undo") && TextServiceTrackingApplies;
    }

    /// <summary>
    /// Records the word a text service replaced before the caret, or forgets the
    /// known text when the replacement cannot be matched against it.
    /// </summary>
    public bool NoteTextServiceWordReplaced(TextServiceEdit edit)
    {
        // Only the two command kinds also accepted by TextServiceEditWouldBeRecorded are handled.
        // The unlocked check below lets a refusal skip the lock.
        if (edit.Command != "lastword" && edit.Command != "undo")
        {
            return false;
        }

        if (!TextServiceTrackingApplies)
        {
            return false;
        }

        lock (_sync)
        {
            // Decided again under the lock the key path also takes.
            if (!TextServiceTrackingApplies)
            {
                return false;
            }

            string? reason = null;
            // With a marker, the first mismatch wins in this order: focus epoch, key sequence,
            // pending click. Without a marker none of these is checked.
            if (edit.Marker is { } marker)
            {
                if (marker.TargetEpoch != Volatile.Read(in _targetEpoch))
                {
                    reason = "focus-changed-since-plan";
                }
                else if (marker.KeySequence != Volatile.Read(in _keySequence))
                {
                    reason = "keys-since-plan";
                }
                else if (_mouseClickPending)
                {
                    reason = "click-since-plan";
                }
            }

            // The exact tail is tried first, then the same texts each followed by a space. A known
            // tail of 'teh ' fails the first attempt for 'teh' to 'the' and matches the second.
            if (reason is null
                && (ApplyVerifiedExternalEdit(
                    edit.Before, edit.After, edit.ResultIsPersian, replacesPreviousWord: true)
                || ApplyVerifiedExternalEdit(
                    edit.Before + " ", edit.After + " ", edit.ResultIsPersian, replacesPreviousWord: true)))
            {
                // The replaced word may still be followed by the space that ended it.
                _lastConversion = null;
                // A verified replacement ends the toggle route, any later restoration of the last
                // conversion, and the Persian edit continuation after a backspace.
                _wordToggle = null;
                _continuePersianEditAfterBackspace = false;
                Log(
                    $"Text service {edit.Command} '{DiagnosticLog.Tail(edit.Before, 40)}' -> " +
                    $"'{DiagnosticLog.Tail(edit.After, 40)}' verified by the editor: recorded " +
                    $"as the word before the caret.");
                Journal?.Event(
                    "textservice.edit",
                    "command", edit.Command,
                    "recorded", true,
                    "persian", edit.ResultIsPersian,
                    "keySeq", Volatile.Read(in _keySequence));
                return true;
            }

            // The tracked text no longer matches the editor: it is not trusted for
            // any conversion.
            string forgetReason = reason ?? "known-text-does-not-end-with-the-word";
            // On a refusal, the buffer's known text is forgotten, yet the previous word's language
            // is still set to that of the result.
            _buffer.ForgetKnownText();
            ReplacePreviousWordLanguage(
                edit.ResultIsPersian
                    ? StrongTypingLanguage.Persian
                    : StrongTypingLanguage.English);
            Log(
                $"Text service {edit.Command} '{DiagnosticLog.Tail(edit.Before, 40)}' -> " +
                $"'{DiagnosticLog.Tail(edit.After, 40)}' verified by the editor, not " +
                $"recorded: {forgetReason}; the known text before the caret was forgotten.");
            Journal?.Event(
                "textservice.edit",
                "command", edit.Command,
                "recorded", false,
                "why", forgetReason,
                "forgotten", true,
                "planKeySeq", edit.Marker is { } planMarker ? planMarker.KeySequence : -1L,
                "keySeq", Volatile.Read(in _keySequence));
            return false;
        }
    }

    /// <summary>
    /// Clears every piece of context carried from the previous word and sets its language, so later
    /// decisions do not combine old context with a word that was replaced from outside.
    /// </summary>
    private void ReplacePreviousWordLanguage(StrongTypingLanguage language)
    {
        _keptWordContext = null;
        _previousStrongLanguage = language;
        _previousWordIsNeutralLatin = false;
        _previousPersianWordText = null;
    }

    private bool ApplyVerifiedExternalEdit(
        string before,
        string after,
        bool resultIsPersian,
        bool replacesPreviousWord = false)
    {
        // Returns false without changing anything when the buffer's known tail cannot be replaced.
        if (!_buffer.ReplaceKnownTail(before, after))
        {
            return false;
        }

        if (replacesPreviousWord)
        {
            ReplacePreviousWordLanguage(
                resultIsPersian
                    ? StrongTypingLanguage.Persian
                    : StrongTypingLanguage.English);
            if (resultIsPersian)
            {
                // The Persian word count goes up for a Persian result and down for an English one.
                // Math.Max keeps it from going below 0, so 0 stays 0.
                _paragraphPersianWords++;
                ForgetEnglishWord(before);
            }
            else
            {
                RememberEnglishWord(after);
                _paragraphPersianWords = Math.Max(0, _paragraphPersianWords - 1);
            }

            return true;
        }

        // Without replacesPreviousWord, the result is noted as a new word rather than as a
        // replacement of the previous word's language.
        if (resultIsPersian)
        {
            NoteWordShownAsPersian();
        }
        else
        {
            NotePreviousWord(StrongTypingLanguage.English, null);
            RememberEnglishWord(after);
        }
        return true;
    }

    /// <summary>
    /// One detector instance is shared by every controller, because the field is static.
    /// </summary>
    private static readonly TechnicalPatternDetector TechnicalPatterns = new();

    internal static string Quote(string value)
    {
        return "'" + DiagnosticLog.Escaped(value) + "'";
    }

    /// <summary>
    /// Returns "none" unless both sides are present. Each side is cut to its last 24 characters
    /// before joining, and the joined text is quoted once.
    /// </summary>
    internal static string QuoteJoined(string? left, string? right, string joint)
    {
        if (left is not null && right is not null)
        {
            return Quote(DiagnosticLog.Tail(left, 24) + joint + DiagnosticLog.Tail(right, 24));
        }

        return "none";
    }

    /// <summary>
    /// Holds a key event with the time it arrived, its target identity, and whether and when it was
    /// delivered and handled.
    /// </summary>
    private sealed class HeldKey
    {
        public HeldKey(KeyboardEvent keyEvent, long arrivedAt, long targetIdentity, bool delivered)
        {
            Event = keyEvent;
            ArrivedAt = arrivedAt;
            TargetIdentity = targetIdentity;
            Delivered = delivered;
            // WasHeld is fixed at construction as the opposite of the initial delivery state, so
            // it keeps that fact after Delivered is later set to true.
            WasHeld = !delivered;
        }

        public KeyboardEvent Event { get; }

        public long ArrivedAt { get; }

        public long TargetIdentity { get; }

        public bool Delivered { get; set; }

        /// <summary>
        /// True if this key was not delivered when it was taken in.
        /// </summary>
        public bool WasHeld { get; }

        public long DeliveredAt { get; set; }

        public bool Handled { get; set; }
    }

    private sealed partial record ParagraphFact(
        long Sequence,
        bool Read,
        string Prefix,
        long Epoch = -1,
        ParagraphReadTrace? Trace = null);
}
