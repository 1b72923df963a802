using System.Globalization;
using System.Threading;
using SmartInput.App.Services.Engines;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services;

internal sealed partial class TypingAssistantController
{
    /// <summary>Reads the editor's facts on the worker and keeps only the facts, tagged with the key
    /// and the target they were read for. A key that runs while the facts are being read is counted
    /// (<see cref="_keySequence"/>), and the read's answer is then thrown away rather than believed:
    /// the next key re-reads.</summary>
    private void RefreshEditorFacts(bool recheckProtection)
    {
        // Reads the clock before anything else, so the queue delay and the total elapsed time
        // share one starting point.
        var startedAt = _editorWork.NowMilliseconds;
        var journal = Journal;
        // The exchange takes the request time and zeroes it, so a request is measured once. A zero
        // means no request time was set, and then no queue delay is recorded.
        var requestedAt = Interlocked.Exchange(ref _workRequestedAt, 0);
        if (journal is not null && requestedAt != 0)
        {
            // A negative difference is clamped to zero before it is recorded.
            WorkerQueueDelay.Record(TimeSpan.FromMilliseconds(Math.Max(0, startedAt - requestedAt)));
        }

        // The epoch and foreground identity are sampled before the reads so they can be compared
        // after them. A change between the two samples means focus moved during the read.
        var target = Volatile.Read(ref _targetEpoch);
        var foreground = _gate.GetForegroundTargetIdentity();

        // The protection reading keeps its own tag (the target and the epoch) and is only read again
        // when asked to, when it is unknown, or when the target changed.
        var previousProtection = Volatile.Read(ref _protectionFact);
        var protectionOutcome = "kept";
        if (recheckProtection || previousProtection is null
            || previousProtection.Epoch != target || previousProtection.Target != foreground)
        {
            var isTechnical = _gate.Inner.IsProtectedTechnicalField(out var protectionBlockReason);
            // The protection query can take time. Its answer is stored only if both the epoch and
            // the foreground identity still match. Otherwise the previous fact is left in place.
            if (target == Volatile.Read(ref _targetEpoch)
                && foreground == _gate.GetForegroundTargetIdentity())
            {
                Volatile.Write(ref _protectionFact,
                    new ProtectionFact(target, foreground, isTechnical, protectionBlockReason));
                protectionOutcome = isTechnical ? "accepted:protected" : "accepted:not-protected";
            }
            else
            {
                protectionOutcome = "discarded:focus-moved-during-read";
            }
        }

        if (_settings.General.TypingMode == TypingMode.Automatic && UsesParagraphPrefix
                && _settings.Correction.RewriteParagraphStartForDirection)
        {
            _gate.Inner.RefreshHardwareKeyboardAutocorrect();
        }

        var paragraphOutcome = "not-read(mode)";
        ParagraphReadTrace? readTrace = null;
        var readStartedAt = 0L;
        var readEndedAt = 0L;
        var readKeyAtStart = -1L;
        var readTargetAtEnd = -1L;
        var readKeyAtEnd = -1L;
        var paragraphReadSucceeded = false;
        // Manual and ShiftSwitch never read the paragraph here. readKeyAtStart then stays -1, which
        // also skips the read tallies further down.
        var conversionManagesItsOwnContext = _settings.General.TypingMode is TypingMode.Manual or TypingMode.ShiftSwitch;
        if (!conversionManagesItsOwnContext)
        {
            // The key sequence is sampled on both sides of the read. Any key counted in between
            // means the prefix may no longer match the editor.
            readKeyAtStart = Volatile.Read(ref _keySequence);
            readStartedAt = _editorWork.NowMilliseconds;
            string? prefix = null;
            if (journal is not null && Volatile.Read(ref _workerWatch) > 0)
            {
                // Traced end to end only while the diagnostic watches the work.
                paragraphReadSucceeded = _gate.Inner.TryReadParagraphPrefixWithTrace(out prefix, out readTrace);
            }
            else
            {
                paragraphReadSucceeded = _gate.Inner.TryGetCurrentParagraphPrefixText(string.Empty, out prefix);
            }

            readEndedAt = _editorWork.NowMilliseconds;
            readKeyAtEnd = Volatile.Read(ref _keySequence);
            readTargetAtEnd = Volatile.Read(ref _targetEpoch);
            // Both must hold. For example, a read that starts at key 41 and ends at key 42 is
            // dropped even if the target is unchanged.
            if (readKeyAtStart == readKeyAtEnd && target == readTargetAtEnd)
            {
                // A null prefix is stored as empty. The success flag is what tells an unreadable
                // paragraph apart from an empty one.
                Volatile.Write(
                    ref _paragraphFact,
                    new ParagraphFact(readKeyAtStart, paragraphReadSucceeded, prefix ?? string.Empty, target, readTrace));
                paragraphOutcome = paragraphReadSucceeded
                    ? $"accepted:read@{readKeyAtStart} len {(prefix ?? string.Empty).Length}"
                    : $"accepted:unreadable@{readKeyAtStart}";
            }
            else
            {
                // The next key starts a fresh read; this one is dropped rather than believed.
                paragraphOutcome = paragraphReadSucceeded
                    ? $"discarded:key-or-focus-changed-during-read (read@{readKeyAtStart}, now {Volatile.Read(ref _keySequence)}, epoch {target}->{Volatile.Read(ref _targetEpoch)})"
                    : "discarded:unreadable-and-changed-during-read";
            }

            if (journal is not null)
            {
                // Unreadable reads in a row are counted; the first successful read after them
                // names how many there were.
                if (!paragraphReadSucceeded)
                {
                    // The run of unreadable reads is counted only while a journal exists.
                    _consecutiveUnreadableFacts++;
                    journal.Count("facts.unreadable");
                }
                else
                {
                    if (_consecutiveUnreadableFacts > 0)
                    {
                        journal.Event("facts.recovered", "afterUnreadable", _consecutiveUnreadableFacts);
                    }
                    _consecutiveUnreadableFacts = 0;
                }
            }
        }

        var elapsed = _editorWork.NowMilliseconds - startedAt;
        if (journal is not null)
        {
            EditorFactsTiming.Record(TimeSpan.FromMilliseconds(elapsed));
            // Anything not discarded counts as accepted. That includes an unreadable read that was
            // kept and the "not-read(mode)" outcome.
            journal.Count(paragraphOutcome.StartsWith("discarded", StringComparison.Ordinal)
                ? "facts.discarded"
                : "facts.accepted");
            // _workerWatch is a budget of traced passes, and each pass that sees it above zero
            // uses one. The tracing choice above tests the same value, so a traced read is
            // normally followed by a worker.result event.
            if (Volatile.Read(ref _workerWatch) > 0)
            {
                Interlocked.Decrement(ref _workerWatch);
                journal.Event("worker.result",
                    "readMs", elapsed,
                    "protection", protectionOutcome,
                    "paragraph", paragraphOutcome,
                    "epoch", target,
                    "readId", readTrace is null
                        ? "none (not traced)"
                        : readTrace.ReadId.ToString(CultureInfo.InvariantCulture),
                    "requestedAtSeq", readKeyAtStart,
                    "completedAtSeq", readKeyAtEnd,
                    "completedAtEpoch", readTargetAtEnd,
                    "paragraphReadMs", readEndedAt - readStartedAt,
                    "foreground", _gate.GetForegroundWindowIdentity().ToString("X", CultureInfo.InvariantCulture));
            }

            // The journal target is written after a fresh protection reading, or when the journal
            // differs from the one last written to.
            if (protectionOutcome.StartsWith("accepted", StringComparison.Ordinal)
                || Volatile.Read(ref _journalTarget)?.Journal != journal)
            {
                JournalTargetWhenItChanges(journal, foreground, target);
            }

            if (readKeyAtStart >= 0)
            {
                journal.TallyLatency("read.ms", readEndedAt - readStartedAt);
                journal.Tally(paragraphReadSucceeded ? "read.ok" : "read.unreadable");
            }

            if (readTrace is not null)
            {
                JournalReadAndEnrich(journal, readTrace, readKeyAtStart, target);
            }

            // Two thresholds apply: 250 ms raises a journal incident, and 50 ms or more is logged
            // whether or not a journal exists.
            if (elapsed >= 250)
            {
                journal.Incident("slow-facts", "the worker took a long time to read the editor's facts",
                    "readMs", elapsed, "paragraph", paragraphOutcome);
            }
        }

        if (elapsed >= 50)
        {
            Log($"Editor facts took {elapsed} ms to read.");
        }
    }

    /// <summary>Builds the engine stack now, off the hook thread, and runs one conversion on a
    /// fixed token. Nothing reads the token's result, and nothing is typed or learned from it.</summary>
    private void WarmUpConversionEngine()
    {
        var startedAt = _editorWork.NowMilliseconds;
        try
        {
            var engine = _engine;
            Log($"Engine warm-up (off the hook, a fixed token; the decision lines that follow are not a typed word): {engine.DisplayName}.");
            var warmup = AutoCorrectionEngineStack.Create(engine.Engine, _lexiconStore, engine.Injector);
            // The capacity matches the token's four characters. Fewer strokes are added if a
            // character has no English stroke.
            var strokes = new List<BufferedKeyStroke>(4);
            foreach (var character in "sghl")
            {
                if (EnglishUsKeyRenderer.TryCreateStroke(character, out var stroke))
                {
                    strokes.Add(stroke);
                }
            }

            // The conversion's result and output are discarded. Only building the stack and
            // running it once matter here.
            var converted = warmup.Conversion.TryConvert(
                new BufferedToken(strokes, StartsSentence: false, HasLeadingSpace: false),
                new global::SmartInput.Windows.Layouts.KeyboardLayoutSnapshot(
                    global::SmartInput.Windows.Layouts.ActiveLanguage.English, new IntPtr(0x04090409)),
                MappingLayout,
                _settings.Correction,
                PersianConversionTrigger.Automatic,
                persianContextScore: 0,
                allowSingleCharacterTarget: false,
                out _);
            // Counted only when the warm-up ran to the end without throwing.
            Interlocked.Increment(ref _engineWarmUps);
            var elapsed = _editorWork.NowMilliseconds - startedAt;
            Log($"Engine warmed up off the hook ({warmup.DisplayName}; a fixed token, {(converted ? "converted" : "declined")}; nothing was typed, read or learned) in {elapsed} ms.");
            Journal?.Event("worker.warmup", "engine", warmup.DisplayName, "ms", elapsed);
        }
        catch (Exception error)
        {
            // If it could not form, the first converted word pays for it instead.
            Log($"Engine warm-up failed ({error.GetType().FullName}).");
        }
    }

    /// <summary>Opens UI Automation in this process once, off the hook thread, by reading the
    /// focused element, so the first real editor read does not pay for the client's creation.
    /// The read itself may fail.</summary>
    private void WarmUpProcessAutomation()
    {
        var startedAt = _editorWork.NowMilliseconds;
        _gate.Inner.GetFocusedElementIdentity();
        Log($"UI Automation warmed up (this process) in {_editorWork.NowMilliseconds - startedAt} ms.");
    }

    /// <summary>
    /// Does the requested preparation and then handles every key the hook held, in the order the
    /// client pressed them.
    /// </summary>
    private void DrainHeldKeys()
    {
        // The flag covers the preparation as well as the keys. The finally block clears it even if
        // handling throws.
        _draining = true;
        try
        {
            DrainHeldKeysNow();
        }
        finally
        {
            _draining = false;
        }
    }

    private void DrainHeldKeysNow()
    {
        // A failed preparation is logged, and the held keys below are still handled.
        try
        {
            // All requested bits are taken at once. Bits set after this exchange wait for the next
            // drain. The bits are: 8 warms the engine, 1 warms UI Automation, 2 or 4 refreshes the
            // facts, and 4 also rechecks protection. They run in that order.
            var preparation = Interlocked.Exchange(ref _editorWorkRequested, 0);
            if ((preparation & 8) != 0)
            {
                WarmUpConversionEngine();
            }

            if ((preparation & 1) != 0)
            {
                WarmUpProcessAutomation();
            }

            if ((preparation & 6) != 0)
            {
                RefreshEditorFacts(
                    recheckProtection: (preparation & 4) != 0);
            }
        }
        catch (Exception error)
        {
            Log($"Preparing editor facts failed ({error.GetType().FullName}).");
        }

        var processStartedAt = _editorWork.NowMilliseconds;
        var keysHandled = 0;
        var maximumHeldTime = 0L;
        while (true)
        {
            HeldKey key;
            lock (_inputGate)
            {
                // The pending, released and interrupted flags are cleared only once the queue is
                // seen empty under the input gate.
                if (_heldKeys.Count == 0)
                {
                    _editorWorkPending = false;
                    _heldKeysReleased = false;
                    _commandInterrupted = false;
                    break;
                }

                // The key stays at the head of the queue while it is handled and is removed only
                // after. This lets ReleaseHeldKeysLocked see it and send it on meanwhile.
                key = _heldKeys[0];
                _keyInProgress = key;
            }

            var sendAsTyped = false;
            try
            {
                lock (_sync)
                {
                    // A delivered key has already reached the editor as typed. Handling it again
                    // would act on it twice, so it is only recorded.
                    if (key.Delivered)
                    {
                        // Already sent on as typed.
                        RecordKeySentOnAsTyped(key.Event);
                    }
                    else
                    {
                        // A false result means the handler did not consume the key, so it is sent
                        // on as typed.
                        sendAsTyped = !HandleKeyboardEventInOrder(key.Event);
                    }
                }
            }
            catch (Exception error)
            {
                Log($"Handling a held key failed ({error.GetType().FullName}); it is sent on as typed.");
                // A key whose handling threw is passed through, so the keystroke is not lost.
                sendAsTyped = true;
                lock (_sync)
                {
                    RecordKeySentOnAsTyped(key.Event);
                }
            }

            if (sendAsTyped)
            {
                // This runs outside _sync. SendHeldKeyOn checks Delivered again, so a key released
                // in the meantime is not sent twice.
                SendHeldKeyOn(key);
            }

            if (key.WasHeld && key.DeliveredAt > 0)
            {
                // Only keys that were held and actually sent count toward the longest hold.
                maximumHeldTime = Math.Max(maximumHeldTime, key.DeliveredAt - key.ArrivedAt);
            }

            lock (_inputGate)
            {
                _heldKeys.RemoveAt(0);
                _keyInProgress = null;
            }

            keysHandled++;
        }

        if (keysHandled > 0)
        {
            Log($"Editor work done: {keysHandled} key event(s) handled in order in {_editorWork.NowMilliseconds - processStartedAt} ms; the longest a key was held: {maximumHeldTime} ms.");
        }
    }

    /// <summary>Sends one held key on as typed, unless it was already delivered. The send is
    /// serialized against editor changes.</summary>
    private void SendHeldKeyOn(HeldKey key)
    {
        // The editor-change lock is taken before the input gate, the same order the editor thread
        // uses.
        lock (_editorChangeLock)
        {
            lock (_inputGate)
            {
                if (key.Delivered)
                {
                    return;
                }

                // Delivered is set under the input gate before the replay, so a concurrent release
                // skips this key. It stays set even if the replay fails.
                key.Delivered = true;
                key.DeliveredAt = _editorWork.NowMilliseconds;
            }

            if (!_gate.Inner.ReplayKeyEvents([key.Event]))
            {
                Log($"A held key could not be sent on: SendInput error {_gate.Inner.LastSendInputError}.");
            }
        }
    }

    /// <summary>The wait's dead man's switch: once the earliest undelivered key has waited 300 ms,
    /// every undelivered held key is sent on as typed.</summary>
    private void ReleaseOverdueHeldKeys()
    {
        lock (_inputGate)
        {
            // The switch fires at most once per drain. _heldKeysReleased is cleared only when the
            // drain finds the queue empty.
            if (!_editorWorkPending || _heldKeysReleased)
            {
                return;
            }

            var earliest = _heldKeys.FirstOrDefault(key => !key.Delivered);
            var age = earliest is null ? 0 : _editorWork.NowMilliseconds - earliest.ArrivedAt;
            // Age is measured from the earliest undelivered key, not the head of the queue. For
            // example, a key that arrived at 1000 ms is released at 1300 ms or later.
            if (earliest is not null && age >= 300)
            {
                ReleaseHeldKeysLocked($"a key waited {age} ms");
            }
        }
    }

    /// <summary>Sends every undelivered held key on as typed, and the editor work they waited for
    /// is abandoned. Called with the input gate held.</summary>
    private void ReleaseHeldKeysLocked(string reason)
    {
        // Once the key in hand has changed the editor, nothing is released.
        if (_keyInProgress is { Handled: true })
        {
            return;
        }

        // Skip rather than wait: we hold the input gate, and the editor thread takes the same two
        // locks in the opposite order (editor-change lock, then input gate).
        if (!Monitor.TryEnter(_editorChangeLock))
        {
            // If the lock is busy, nothing is released and _heldKeysReleased stays false, so a
            // later call can try again.
            return;
        }

        try
        {
            var undelivered = _heldKeys.Where(key => !key.Delivered).ToList();
            if (undelivered.Count == 0)
            {
                return;
            }

            if (_gate.Inner.HasOpenSelection)
            {
                // The open selection is collapsed first, so the replayed keys do not replace
                // selected text.
                _gate.Inner.CollapseOpenSelection(true);
            }

            foreach (var key in undelivered)
            {
                // Every key is marked delivered before the replay, and stays marked if the replay
                // fails. The drain loop then only records these keys.
                key.Delivered = true;
                key.DeliveredAt = _editorWork.NowMilliseconds;
            }

            _heldKeysReleased = true;
            var replayed = _gate.Inner.ReplayKeyEvents(undelivered.Select(static key => key.Event).ToList());

            Log($"Held keys released ({reason}): {undelivered.Count} key event(s) sent on as typed{(replayed ? string.Empty : $", SendInput error {_gate.Inner.LastSendInputError}")}; the editor work they waited for is abandoned.");
        }
        finally
        {
            Monitor.Exit(_editorChangeLock);
        }
    }

    /// <summary>Whether the editor change in progress is stale: the key in hand was already sent
    /// on, or, with no key in hand and off the hook thread, a command was interrupted.</summary>
    private bool EditorChangeIsStale()
    {
        lock (_inputGate)
        {
            // A key in hand that was already sent on means its raw keystroke reached the editor,
            // so an edit made for it is stale.
            return _keyInProgress?.Delivered == true
                   || (_keyInProgress is null && _commandInterrupted && !OnHookThread);
        }
    }

    /// <summary>Whether the layout should be compared between keys: when the word is reset on a
    /// layout change, or while diagnostics are on.</summary>
    private bool ComparesLayoutBetweenKeys => _settings.Correction.ResetWordOnLayoutChange || DiagnosticLog.IsEnabled || DiagnosticJournalOverride is not null;

    /// <summary>Compares the foreground layout now with the one the last key saw in the same
    /// target, and resets the word in progress when the client changed it.</summary>
    private void NoteLayoutChangeBetweenKeys()
    {
        var target = _gate.GetForegroundTargetIdentity();
        var layout = _layoutService.GetActiveLayout();
        var (previousTarget, previousHandle) = _layoutAtLastKeyDown;
        _layoutAtLastKeyDown = (target, layout.Handle);
        // The first key in a target only seeds the record. A different target, an unchanged
        // handle, or no earlier handle ends here.
        if (previousTarget != target || previousHandle == layout.Handle || previousHandle == IntPtr.Zero)
        {
            return;
        }

        var (askedFor, askedHandle, askedLanguage) = _ownLayoutRequest;
        // An own request is consumed by the first change observed, so it explains at most one
        // change.
        _ownLayoutRequest = default;
        // A zero handle marks a request by language only, which matches on the layout's language.
        var requestedByUs = askedFor == target
            && (askedHandle == layout.Handle || (askedHandle == IntPtr.Zero && askedLanguage == layout.Language));

        // The editor's own change right after one of our edits: the watch armed by that edit
        // still holds the layout the key before saw.
        var watch = Volatile.Read(ref _layoutWatch);
        // A watch that still holds the previous handle means the change came after one of our
        // edits, not from the client.
        var changedByTheEditorAfterAnEdit = watch is not null
            && watch.Target == target
            && watch.Layout.Handle == previousHandle;

        var lastEditorChangeAt = Volatile.Read(ref _lastEditorChangeAt);
        JournalObservedLayoutChange(target, previousHandle, layout.Handle, layout.Language.ToString(),
            lastEditorChangeAt < 0 ? -1 : _editorWork.NowMilliseconds - lastEditorChangeAt);

        Log($"The keyboard layout changed between two keys in this target: 0x{previousHandle.ToInt64():X8} -> 0x{layout.Handle.ToInt64():X8} ({layout.Language}); Fennovo last changed the editor {(lastEditorChangeAt < 0 ? "never" : $"{_editorWork.NowMilliseconds - lastEditorChangeAt} ms ago")}; requested by Fennovo={requestedByUs}; the editor's own change after an edit={changedByTheEditorAfterAnEdit}.");
        // The change is still journaled and logged above when the reset is off, since comparison
        // also runs for diagnostics.
        if (!_settings.Correction.ResetWordOnLayoutChange || requestedByUs || changedByTheEditorAfterAnEdit
            || _settings.General.TypingMode == TypingMode.Manual)
        {
            return;
        }

        ResetTypingContextAfterCaretMove(false, "layout-change-between-keys", false);
        Log("The keys typed before the layout change are dropped from the word in progress; the next word starts after the switch.");
    }

    /// <summary>Records a layout request of our own, with the target it was made for.</summary>
    private void NoteOwnLayoutRequest(IntPtr handle, ActiveLanguage language)
    {
        _ownLayoutRequest = (_gate.GetForegroundTargetIdentity(), handle, language);
    }

    /// <summary>After an edit, watch whether the editor changes the keyboard layout on its own.</summary>
    private void WatchLayoutAfterEdit()
    {
        var layout = _layoutService.GetActiveLayout();
        Volatile.Write(ref _layoutWatch,
            _settings.General.TypingMode is TypingMode.Automatic or TypingMode.Manual && layout.IsKnown
                ? new LayoutWatch(_gate.GetForegroundTargetIdentity(), layout)
                : null);
    }

    private void StopWatchingLayout()
    {
        Volatile.Write(ref _layoutWatch, null);
    }

    /// <summary>Before the next key, puts back the layout the client had if the editor changed it
    /// after our edit. A Shift key keeps the watch; any other key that does not produce text, a
    /// backspace or a focus change clears it instead.</summary>
    /// <param name="virtualKey">The key the client is about to send.</param>
    private void RestoreLayoutTheEditorChangedAfterAnEdit(int virtualKey)
    {
        var watch = Volatile.Read(ref _layoutWatch);
        if (watch is null)
        {
            return;
        }

        var isShiftKey = IsShiftKey(virtualKey);
        // Backspace is named separately, so it clears the watch even where ProducesText accepts
        // it.
        if ((!isShiftKey && (!ProducesText(virtualKey) || virtualKey == WindowsVirtualKeys.VkBack))
            || watch.Target != _gate.GetForegroundTargetIdentity())
        {
            StopWatchingLayout();
            return;
        }

        var current = _layoutService.GetActiveLayout();
        if (!current.IsKnown || current.Handle == watch.Layout.Handle)
        {
            return;
        }

        // The watch is cleared before the request, so the layout is asked back at most once per
        // edit, whether or not the request succeeds.
        StopWatchingLayout();
        var requested = RequestForegroundLayout(watch.Layout);
        Log($"The editor changed the keyboard layout after Fennovo's edit (0x{watch.Layout.Handle.ToInt64():X8} -> 0x{current.Handle.ToInt64():X8}), with no layout key, click or focus change from the client; {(requested ? "the layout it had is requested back, once" : "the layout it had could not be requested")}.");
    }

    /// <summary>Notes an editor change, arms the layout watch, and records any key in progress as
    /// handled (under the input gate).</summary>
    private void MarkKeyInProgressHandled()
    {
        Volatile.Write(ref _lastEditorChangeAt, _editorWork.NowMilliseconds);
        WatchLayoutAfterEdit();
        lock (_inputGate)
        {
            if (_keyInProgress is not null)
            {
                _keyInProgress.Handled = true;
            }
        }
    }

    /// <summary>
    /// Requests a foreground keyboard layout by language, records a successful request as our own,
    /// and journals it.
    /// </summary>
    private bool RequestForegroundLayout(ActiveLanguage language, PersianKeyboardLayout preferredPersianLayout = PersianKeyboardLayout.PersianStandard,
        [System.Runtime.CompilerServices.CallerMemberName] string reason = "")
    {
        // The toggle debounce is respected only off the hook thread.
        var requested = _layoutService.TryRequestForegroundLayout(language, preferredPersianLayout, respectToggleDebounce: !OnHookThread);
        if (requested)
        {
            // A zero handle records this as a language-only request.
            NoteOwnLayoutRequest(IntPtr.Zero, language);
        }

        return JournalLayoutRequest(requested, reason, language.ToString(), IntPtr.Zero, !OnHookThread);
    }

    /// <summary>Requests an exact foreground keyboard layout, records a successful request as our
    /// own, and journals it.</summary>
    private bool RequestForegroundLayout(global::SmartInput.Windows.Layouts.KeyboardLayoutSnapshot layout, [System.Runtime.CompilerServices.CallerMemberName] string reason = "")
    {
        var requested = _layoutService.TryRequestForegroundLayout(layout, respectToggleDebounce: !OnHookThread);
        if (requested)
        {
            NoteOwnLayoutRequest(layout.Handle, layout.Language);
        }

        return JournalLayoutRequest(requested, reason, $"{layout.Language} 0x{layout.Handle.ToInt64():X8}", layout.Handle, !OnHookThread);
    }

    /// <summary>Counts and logs editor work attempted on the keyboard hook thread.</summary>
    private void NoteEditorWork(string operation)
    {
        // Counted only while the flag is set and the call is on the hook thread itself.
        if (_handlingOnHookThread && Environment.CurrentManagedThreadId == _hookThreadId)
        {
            Interlocked.Increment(ref _editorWorkOnHookThread);
            LastEditorWorkOnHookThread = operation;
            Log($"Editor work attempted on the keyboard hook thread: {operation}.");
        }
    }

    /// <summary>
    /// Whether the result of a replacement is no longer wanted, checked right before the send:
    /// with no key in hand, a command was interrupted; otherwise the client clicked the mouse or
    /// focus moved to another window.
    /// </summary>
    private bool ShouldAbandonReplacement()
    {
        HeldKey? key;
        lock (_inputGate)
        {
            key = _keyInProgress;
        }

        // With no key in hand, this is a command's replacement, and only an interruption abandons
        // it.
        if (key is null)
        {
            if (_commandInterrupted)
            {
                Log("Replacement abandoned: the client typed while the command was working on the editor.");
                return true;
            }

            return false;
        }

        if (_mouseClickPending)
        {
            Log("Replacement abandoned: the client clicked while the word was being checked.");
            return true;
        }

        // A zero TargetIdentity means the target was not known, and the focus check is skipped.
        if (key.TargetIdentity != 0 && _gate.GetForegroundTargetIdentity() != key.TargetIdentity)
        {
            Log("Replacement abandoned: focus left the window the word was typed in.");
            return true;
        }

        return false;
    }

    private static bool IsModifierKey(int virtualKey)
    {
        return IsShiftKey(virtualKey) || IsControlKey(virtualKey) || IsAltKey(virtualKey) || IsWindowsKey(virtualKey);
    }

    /// <summary>Tracks the physical state of both Shift keys, and applies the language switch
    /// transition when the configured trigger Shift goes down or up.</summary>
    private void NoteShiftKey(bool isRightShift, bool isDown)
    {
        if (isRightShift)
        {
            _rightShiftPhysicallyDown = isDown;
        }
        else
        {
            _leftShiftPhysicallyDown = isDown;
        }

        var switchesOnRight = _settings.General.ShiftLanguageSwitchTriggerKey == ShiftSwitchTriggerKey.RightShift;
        // Only the configured trigger Shift drives the switch transition. The other Shift only
        // updates its own state.
        if (isRightShift == switchesOnRight)
        {
            SynchronizeForegroundTarget();
            ApplyShiftLanguageSwitchTransition(switchesOnRight ? _rightShiftPhysicallyDown : _leftShiftPhysicallyDown);
        }

        // Computed after both physical states are updated, so it reflects either Shift being down.
        _shiftDown = _leftShiftPhysicallyDown || _rightShiftPhysicallyDown;
    }
}
