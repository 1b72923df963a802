/*
 * Turns typed Latin keystrokes into injected Persian replacements and keeps the controller's
 * paragraph and language bookkeeping in step with what was sent. Manual conversion
 * (TryConvertToken) and queued automatic conversion (QueueReplacement) both go through the
 * injector's ReplacePreviousToken. On success the key buffer is marked converted, the committed
 * token is recorded so it can be reopened later, and _lastConversion is set. When a paragraph
 * prefix is in use, QueueParagraphMarkedReplacement first asks PlanParagraphDirection whether to
 * write a direction mark and rewrite the English start of the paragraph. TryReopenConvertedWord
 * reverses a committed word, and caret moves, deleted text and Enter clear the per-paragraph
 * counters and previous-word roles through shared reset helpers.
 */
using System.Windows;
using System.Windows.Forms;
using Keys = System.Windows.Forms.Keys;
using SmartInput.Core.Detection;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Text;
using SmartInput.Core.Settings;
using SmartInput.App.Services.Engines;
using SmartInput.Windows.Input;

namespace SmartInput.App.Services;

internal sealed partial class TypingAssistantController : IDisposable
{
    /// <summary>
    /// Returns true only when the injector reports that the replacement was sent. trailingText is
    /// appended to both sides, so a boundary already typed after the word is replaced along with
    /// it.
    /// </summary>
    private bool TryConvertToken(BufferedToken token, string trailingText = "", bool requireEditorConfirmation = false)
    {
        // Shifted strokes are lowered first, so a held Shift does not change which Persian letters
        // the Latin word maps to.
        token = LowercaseTokenStrokes(token);
        if (!TryPrepareConversion(token, forcePersian: true, out var source, out var target, out var displayText, out var amount))
        {
            Log($"TryConvertToken: TryPrepareConversion failed for token with {token.Count} stroke(s).");
            return false;
        }
        Log($"TryConvertToken: prepared source='{source}' target='{target}'.");
        // This runs before ExpandPersianAmountReplacement, so the noted edit holds the source and
        // target as they were before any amount expansion.
        NoteCommandEdit("force the visible or buffered word to Persian", source + trailingText, target + trailingText);
        // May widen source and target by ref; the widened strings are what ReplacePreviousToken
        // erases and writes.
        ExpandPersianAmountReplacement(token, amount, ref source, ref target, requireEditorConfirmation);

        // Both identities are read before sending, so the recorded result names the window and
        // element that were in place when the conversion started.
        var foregroundTargetIdentity = _inputInjector.GetForegroundTargetIdentity();
        var focusedTargetIdentity = _inputInjector.GetFocusedElementIdentity();
        var replaced = ReplacePreviousToken(source + trailingText, target + trailingText, setRightToLeft: true, releaseActiveModifiers: true, isManual: true, requireEditorConfirmation: requireEditorConfirmation);
        if (replaced)
        {
            // Stored only on success, with a UTC timestamp.
            _lastManualConversion = new ManualConversionResult(displayText, amount, DateTimeOffset.UtcNow, foregroundTargetIdentity, focusedTargetIdentity);
        }

        return replaced;
    }

    /// <summary>
    /// Returns the token itself when it is empty or no stroke has Shift down, so no copy is made in
    /// the common case.
    /// </summary>
    private BufferedToken LowercaseTokenStrokes(BufferedToken token)
    {
        if (token.Count == 0 || token.Strokes.All(stroke => !stroke.ShiftDown))
        {
            return token;
        }

        var layout = MappingLayout;
        var strokes = new List<BufferedKeyStroke>(token.Count);
        foreach (var stroke in token.Strokes)
        {
            // A stroke typed with Shift on a Latin key becomes its unshifted stroke. It is kept as
            // typed when the translator calls its key a shifted Persian letter in the current
            // layout, or when the renderer cannot build an unshifted stroke for it.
            strokes.Add(stroke.ShiftDown && !_translator.IsShiftedPersianLetterKey(stroke.VirtualKey, layout)
                && EnglishUsKeyRenderer.TryCreateStroke(stroke.VirtualKey, shiftDown: false, out var unshifted)
                ? unshifted
                : stroke);
        }

        // The with-expression copies the token and changes only Strokes.
        return token with { Strokes = strokes };
    }

    private bool QueueReplacement(
        string source,
        string target,
        ushort? trailingVirtualKey = null,
        string? trailingText = null,
        bool setRightToLeft = false,
        bool paragraphIsRightToLeft = false,
        bool endsSentence = false,
        AmountExpansion? amount = null)
    {
        // Cleared here so a plan from an earlier paragraph-marked replacement does not linger;
        // only the paragraph-marked path sets it again.
        _lastParagraphDirectionPlan = null;
        if (UsesParagraphPrefix)
        {
            return QueueParagraphMarkedReplacement(source, target, trailingVirtualKey, trailingText, setRightToLeft, paragraphIsRightToLeft, endsSentence, amount);
        }

        // Captured before the injector runs and before MarkConverted changes the buffer, so
        // RecordCommittedToken later sees the token as it was typed.
        var sourceToken = _buffer.GetCurrentToken();
        var replaced = _inputInjector.ReplacePreviousToken(
            source,
            target,
            trailingVirtualKey,
            setRightToLeft,
            trailingText,
            paragraphIsRightToLeft,
            startRightToLeftEmbedding: ShouldStartRightToLeftEmbedding(),
            paragraphHasRightToLeftEmbedding: _rightToLeftEmbeddingOpen,
            removeRightToLeftEmbedding: false,
            releaseActiveModifiers: false,
            requireExactSourceMatch: false,
            _buffer.GetCurrentToken().PrecedingText,
            _replaceUsingKeyBuffer);
        // A one-shot flag, cleared whether or not the replacement succeeded.
        _replaceUsingKeyBuffer = false;
        Log($"Queued ReplacePreviousToken returned {replaced}; LastSendInputError={_inputInjector.LastSendInputError}.");
        if (!replaced)
        {
            return false;
        }

        // The buffer and history record what the injector reports it replaced, not the requested
        // source and target.
        var usedSource = _inputInjector.LastReplacementSource;
        var usedTarget = _inputInjector.LastReplacementTarget;
        // trailingText wins when given. Otherwise the boundary key's text is used, and with
        // neither the boundary is empty.
        var boundaryText = trailingText
            ?? (trailingVirtualKey is { } boundaryKey ? KeyTokenBuffer.BoundaryText(boundaryKey) : string.Empty);
        // When the injector opened an RTL embedding, or the boundary was Enter, no committed token
        // is recorded and MarkConverted gets a null replacedLength.
        var shouldTrackSentence = !_inputInjector.LastReplacementStartedRightToLeftEmbedding && trailingVirtualKey != (int)Keys.Return;
        _buffer.MarkConverted(
            endsSentence: endsSentence,
            displayedText: usedTarget + boundaryText,
            replacedLength: shouldTrackSentence ? usedSource.Length : null);
        _visibleFirstTokenRecoveryPending = endsSentence;
        if (trailingVirtualKey is { } boundary)
        {
            _buffer.RememberInjectedBoundary(boundary);
        }

        var targetLayoutId = KeyboardLayoutRegistry.GetTargetIdentity(MappingLayout);
        if (shouldTrackSentence)
        {
            RecordCommittedToken(sourceToken, boundaryText, targetLayoutId, amount: amount);
        }
        _lastConversion = new LastConversion(usedSource + boundaryText, usedTarget + boundaryText, DateTime.UtcNow, _inputInjector.LastReplacementStartedRightToLeftEmbedding, false, targetLayoutId, false, null, 0);

        // Enter ends the paragraph, so the previous-word roles and the language counts are
        // cleared. Otherwise a conversion that IsPersianDigitConversion flags is not counted as a
        // Persian word.
        if (trailingVirtualKey == (int)Keys.Return)
        {
            ForgetPreviousWords();
            ResetParagraphLanguageCounts();
        }
        else if (!IsPersianDigitConversion(source, target))
        {
            NotePreviousWord(StrongTypingLanguage.Persian, usedTarget);
            _paragraphPersianWords++;
        }

        // Once open, the embedding stays open for later words; an Enter boundary closes it.
        _rightToLeftEmbeddingOpen = trailingVirtualKey != (int)Keys.Return
            && (_rightToLeftEmbeddingOpen || _inputInjector.LastReplacementStartedRightToLeftEmbedding);
        return true;
    }

    private bool QueueParagraphMarkedReplacement(
        string source,
        string target,
        ushort? trailingVirtualKey,
        string? trailingText,
        bool setRightToLeft,
        bool paragraphIsRightToLeft,
        bool endsSentence,
        AmountExpansion? amount)
    {
        // Captured before the injector runs, for the same reason as in QueueReplacement.
        var sourceToken = _buffer.GetCurrentToken();
        var host = _inputInjector.FocusedParagraphDirectionHost();
        // Only when the editor owns paragraph direction is the setRightToLeft request passed to
        // the injector and the direction reset after Enter.
        var hostDecidesDirection = host.HasFlag(ParagraphDirectionHost.OwnsParagraphDirection);
        var plan = PlanParagraphDirection(source, host);
        _lastParagraphDirectionPlan = plan;
        // Example: known paragraph text "see salam" with source "salam" and a plan that rewrites
        // "see ". sourcePreview is "see salam", 9 Backspaces when blind, and targetPreview is
        // Mark("see " + target).
        var sourcePreview = plan.RewrittenStart + source;
        var targetPreview = plan.WritesMark ? ParagraphDirectionPolicy.Mark(plan.RewrittenStart + target) : target;
        if (plan.RewrittenStart.Length > 0)
        {
            Log($"Paragraph start rewritten for direction: {plan.RewrittenStart.Length} character(s) of English start and the word '{source}' ({sourcePreview.Length} Backspaces when blind) -> RLM RLE + start + '{target}'; host={host}.");
        }
        else if (plan.WritesMark)
        {
            Log($"Paragraph mark before '{target}': {plan.Reason}.");
        }

        // PrecedingText is passed empty when the start is rewritten, because that start is already
        // part of sourcePreview.
        var replaced = _inputInjector.ReplacePreviousToken(
            sourcePreview,
            targetPreview,
            trailingVirtualKey,
            setRightToLeft && hostDecidesDirection,
            trailingText,
            paragraphIsRightToLeft,
            startRightToLeftEmbedding: false,
            paragraphHasRightToLeftEmbedding: false,
            removeRightToLeftEmbedding: false,
            releaseActiveModifiers: false,
            requireExactSourceMatch: false,
            plan.RewrittenStart.Length > 0 ? string.Empty : sourceToken.PrecedingText,
            _replaceUsingKeyBuffer);
        _replaceUsingKeyBuffer = false;
        Log($"Queued ReplacePreviousToken returned {replaced}; LastSendInputError={_inputInjector.LastSendInputError}.");
        if (!replaced)
        {
            return false;
        }

        var boundaryText = trailingText
            ?? (trailingVirtualKey is { } boundaryKey ? KeyTokenBuffer.BoundaryText(boundaryKey) : string.Empty);
        // Unlike QueueReplacement, only an Enter boundary stops tracking here.
        var shouldTrackSentence = trailingVirtualKey != (int)Keys.Return;
        // MarkConverted is given the preview lengths, which include any rewritten start and the
        // mark, because that is what changed on screen.
        _buffer.MarkConverted(
            endsSentence: endsSentence,
            displayedText: targetPreview + boundaryText,
            replacedLength: shouldTrackSentence ? sourcePreview.Length : null);
        _visibleFirstTokenRecoveryPending = endsSentence;
        if (trailingVirtualKey is { } boundary)
        {
            _buffer.RememberInjectedBoundary(boundary);
        }

        var targetLayoutId = KeyboardLayoutRegistry.GetTargetIdentity(MappingLayout);
        if (shouldTrackSentence)
        {
            // The bare source and target are passed so the committed token covers the word alone,
            // without the rewritten start or the mark.
            RecordCommittedToken(sourceToken, boundaryText, targetLayoutId, source, target, amount);
        }
        // Stores the previews together with WritesMark, the bare source and the rewritten start's
        // length.
        _lastConversion = new LastConversion(sourcePreview + boundaryText, targetPreview + boundaryText, DateTime.UtcNow, false, false, targetLayoutId, plan.WritesMark, source, plan.RewrittenStart.Length);

        if (trailingVirtualKey == (int)Keys.Return)
        {
            ForgetPreviousWords();
            ResetParagraphLanguageCounts();
            // The mark belongs to one paragraph, so Enter clears it.
            _paragraphMarked = false;
            // The paragraph direction is reset after Enter only when the editor owns direction,
            // RTL was asked for the word or the paragraph, and Shift is not held.
            if (hostDecidesDirection && (setRightToLeft || paragraphIsRightToLeft) && !_shiftDown)
            {
                _inputInjector.SendKeyAndResetParagraphDirection(null);
            }
        }
        else
        {
            if (!IsPersianDigitConversion(source, target))
            {
                NotePreviousWord(StrongTypingLanguage.Persian, target);
                _paragraphPersianWords++;
            }
            // The marked flag accumulates across the words of a paragraph; a Tab boundary clears
            // it, so the next word can be marked again.
            _paragraphMarked = trailingVirtualKey != (int)Keys.Tab && (_paragraphMarked || plan.WritesMark);
        }

        return true;
    }

    /// <summary>
    /// Checks run in order and the first that fails decides the plan. Failures before a non-empty
    /// English start is found pass no rewriteConsidered flag; later ones pass rewriteConsidered:
    /// true.
    /// </summary>
    private ParagraphDirectionPlan PlanParagraphDirection(string source, ParagraphDirectionHost host)
    {
        if (_paragraphMarked)
        {
            return ParagraphDirectionPlan.AlreadyMarked;
        }

        if (!_buffer.TryGetKnownParagraphText(out var paragraphText))
        {
            return Blocked("paragraph start not known (a click, a focus change, a navigation key or text the keys did not type since it)");
        }

        if (!paragraphText.EndsWith(source, StringComparison.Ordinal))
        {
            return Blocked("the word is not the end of the known paragraph text");
        }

        // Example: paragraph text "hi salam" and source "salam" give the prefix "hi ".
        var prefix = paragraphText[..^source.Length];
        if (prefix.Length == 0)
        {
            // A word that starts the paragraph gets a mark without a rewrite. The checks below
            // apply only to rewriting a non-empty start.
            return new ParagraphDirectionPlan(true, string.Empty, "the word starts the paragraph", false);
        }

        if (Volatile.Read(ref _foreignInputSeen))
        {
            return Blocked("another program sent input since the last key (a text expander or macro tool may have changed the start)", rewriteConsidered: true);
        }

        var fact = Volatile.Read(ref _paragraphFact);
        // The editor fact counts only when it was taken at the current key sequence; an older read
        // cannot confirm the start.
        if (fact is null || fact.Sequence != Volatile.Read(ref _keySequence))
        {
            return Blocked("the editor was not read since the last key, so the start is not confirmed", rewriteConsidered: true);
        }
        // When the editor was not actually read, the comparison below is skipped and the later
        // checks still run.
        if (fact.Read)
        {
            // The editor's current line must end with the text the keys typed; a line that is only a start of that text, at least as long as the English
            // start, is still accepted.
            var seenLine = BidiControlCharacters.Remove(fact.Prefix);
            // Only the text after the last newline in the read prefix is compared; with no
            // newline, LastIndexOf returns -1 and the whole prefix is used.
            var seenStart = seenLine[(seenLine.LastIndexOf('\n') + 1)..];
            var knownStart = BidiControlCharacters.Remove(paragraphText);
            // Example with knownStart "hi salam" and prefix "hi ": a seen line "x hi salam" passes
            // because it ends with the known text. "hi sal" passes as a start at least 3
            // characters long, while "hi" is blocked as shorter than the prefix.
            if (!seenStart.EndsWith(knownStart, StringComparison.Ordinal))
            {
                if (seenStart.Length < prefix.Length || !knownStart.StartsWith(seenStart, StringComparison.Ordinal))
                {
                    return Blocked("the editor shows a different paragraph start (its own autocorrect, or text the keys did not type)", rewriteConsidered: true);
                }
            }
        }
        if (!_settings.Correction.RewriteParagraphStartForDirection)
        {
            return Blocked("rewriteParagraphStartForDirection is off", rewriteConsidered: true);
        }
        if (EffectiveCorrectionMode != CorrectionMode.Automatic)
        {
            return Blocked("not Automatic correction", rewriteConsidered: true);
        }
        if (IsTargetRestricted())
        {
            return Blocked("protected or English-only field, or its protection is not known yet", rewriteConsidered: true);
        }
        if (_gate.Inner.FocusedEditorLosesUnicodeBatches())
        {
            return Blocked("this editor loses characters sent together (KL-048)", rewriteConsidered: true);
        }
        if (host.HasFlag(ParagraphDirectionHost.OwnsParagraphDirection))
        {
            return Blocked("this editor keeps a direction per paragraph; Ctrl+Right Shift sets it", rewriteConsidered: true);
        }
        if (host.HasFlag(ParagraphDirectionHost.RefusesPrefixRewrite))
        {
            return Blocked("Office, Notepad or a console: typed text may be changed by the editor", rewriteConsidered: true);
        }
        if (CapsLockIsOn())
        {
            return Blocked("Caps Lock is on, so the editor's letters may not be the keys' case", rewriteConsidered: true);
        }
        if (_inputInjector.HardwareKeyboardAutocorrectIsOn())
        {
            return Blocked("Windows hardware-keyboard autocorrect is on", rewriteConsidered: true);
        }

        // The last gate judges the English start's own content; only an allowed result yields a
        // plan that rewrites the prefix.
        var evaluation = ParagraphDirectionPolicy.EvaluateRewrite(prefix);
        return evaluation.Allowed
            ? new ParagraphDirectionPlan(true, prefix, "short plain English start typed since a known paragraph start", true)
            : Blocked($"the English start is not plain short text ({evaluation.Reason}, {prefix.Length} character(s))", rewriteConsidered: true);
    }

    private void RecordCommittedToken(
        BufferedToken typedToken,
        string boundaryText,
        string targetLayoutId,
        string? rawText = null,
        string? displayText = null,
        AmountExpansion? amount = null)
    {
        // When no explicit texts are given, the injector's last replacement is recorded.
        rawText ??= _inputInjector.LastReplacementSource;
        displayText ??= _inputInjector.LastReplacementTarget;

        // The amount part is stripped only when both strings are strictly longer than, and start
        // with, the reported amount source and target. Example: a Source of "12" and a rawText of
        // "12abc" leave "abc".
        if (amount is { } reported
            && rawText.Length > reported.Source.Length
            && displayText.Length > reported.Target.Length
            && rawText.StartsWith(reported.Source, StringComparison.Ordinal)
            && displayText.StartsWith(reported.Target, StringComparison.Ordinal))
        {
            rawText = rawText[reported.Source.Length..];
            displayText = displayText[reported.Target.Length..];
        }

        var strokes = new List<BufferedKeyStroke>(rawText.Length);
        foreach (var character in rawText)
        {
            // One character the renderer cannot turn into a stroke abandons the whole record, and
            // nothing is stored.
            if (!EnglishUsKeyRenderer.TryCreateStroke(character, out var stroke))
            {
                return;
            }
            strokes.Add(stroke);
        }

        // The strokes rebuilt from rawText replace the typed strokes, so the record matches the
        // text that was actually replaced.
        var committed = _buffer.RecordCommittedToken(
            typedToken with { Strokes = strokes },
            rawText,
            displayText,
            boundaryText,
            _lastPreparedRoute,
            targetLayoutId,
            _inputInjector.GetForegroundTargetIdentity(),
            Volatile.Read(ref _targetEpoch));
        if (committed is not null)
        {
            Log($"TokenCommitted id={committed.Id} raw='{committed.RawText}' display='{committed.DisplayText}' range=[{committed.StartOffset},{committed.EndOffset}) route={committed.Route} layout={committed.TargetLayoutId}.");
        }
    }

    /// <summary>
    /// Undoes a committed conversion by writing the token's raw text back over its displayed text.
    /// It returns false, leaving the Backspace to act as typed, whenever a check fails or the
    /// injector refuses.
    /// </summary>
    private bool TryReopenConvertedWord()
    {
        if (!_buffer.TryGetTokenEndingAtCaret(out var token))
        {
            return false;
        }

        // Skipped when the setting demands a trusted editor, because the reopen would otherwise
        // rely on blind Backspaces.
        if (_editorTextUntrusted && _settings.Correction.ReopenNeedsTrustedEditor)
        {
            Log($"TokenReopen skipped id={token.Id}: the editor text is distrusted; the Backspace goes on as typed (Correction.ReopenNeedsTrustedEditor).");
            JournalReopen(token, "skipped", "the editor text is distrusted, so the word would be reopened with blind Backspaces nothing verifies (Correction.ReopenNeedsTrustedEditor); the Backspace goes on as typed");
            return false;
        }

        // A token committed in another foreground window is not reopened.
        if (token.TargetIdentity != _inputInjector.GetForegroundTargetIdentity())
        {
            Log($"TokenReopen skipped id={token.Id}: the editor changed since it was committed.");
            JournalReopen(token, "skipped", "the foreground window changed since the word was committed");
            return false;
        }

        // The epoch must also match the one recorded at commit.
        if (token.TargetEpoch != Volatile.Read(ref _targetEpoch))
        {
            Log($"TokenReopen skipped id={token.Id}: the target may have changed since it was committed (epoch {token.TargetEpoch} -> {Volatile.Read(ref _targetEpoch)}).");
            JournalReopen(token, "skipped", $"the target may have changed since the word was committed (epoch {token.TargetEpoch} -> {Volatile.Read(ref _targetEpoch)})");
            return false;
        }

        // Reaching this line with a distrusted editor means the setting allowed it, and the
        // replacement then comes from the key record instead of the editor text.
        var useKeyBuffer = _editorTextUntrusted;
        // On the hook thread only the key-record path is attempted, since the other path needs the
        // editor to select the word.
        if (OnHookThread && !useKeyBuffer)
        {
            Log($"TokenReopen id={token.Id} not attempted: the editor must confirm the word by selecting it, which the keyboard hook cannot do.");
            JournalReopen(token, "blocked", "the editor must confirm the converted word by selecting it, which the keyboard hook may not do (ADR-024); the Backspace goes on as typed");
            return false;
        }

        // Source and target are reversed here: DisplayText is erased and RawText is written. An
        // exact source match is required only when the editor text is trusted.
        var reopened = _inputInjector.ReplacePreviousToken(
            token.DisplayText,
            token.RawText,
            null,
            false,
            null,
            _rightToLeftParagraph,
            startRightToLeftEmbedding: false,
            paragraphHasRightToLeftEmbedding: false,
            removeRightToLeftEmbedding: false,
            releaseActiveModifiers: false,
            requireExactSourceMatch: !useKeyBuffer,
            string.Empty,
            useKeyBuffer);
        Log($"TokenReopen id={token.Id} '{token.DisplayText}' -> '{token.RawText}': reopened={reopened} usedKeyBuffer={useKeyBuffer}.");
        JournalReopen(
            token,
            reopened ? "sent" : "refused",
            reopened
                ? "input sent" + (useKeyBuffer ? " from the key record because the editor text is distrusted" : string.Empty) + "; the text is not verified afterwards"
                : "the injector refused the replacement (nothing was changed)");
        if (!reopened)
        {
            return false;
        }

        // Buffer and conversion state change only after the injector accepted the reopen.
        _buffer.Reopen(token);
        _continuePersianEditAfterBackspace = false;
        _lastConversion = null;
        return true;
    }

    private void ResetTypingContextAfterCaretMove(bool startIsKnown, string reason = "caret-move", bool paragraphStart = false)
    {
        // The prefix from the last editor read is kept before the reset clears the context.
        _prefixAtLastInvalidation = Volatile.Read(ref _paragraphFact)?.Prefix;
        JournalInvalidation(reason, startIsKnown);
        // Old values are snapshotted only for the log line below.
        var oldLanguage = _previousStrongLanguage;
        var oldPersianCount = _paragraphPersianWords;
        var oldEnglishCount = _paragraphEnglishWords;
        var oldEnglishProseCount = _paragraphEnglishProseWords;
        // With a known start the buffer can keep tracking the paragraph from that point; otherwise
        // it is fully reset.
        if (startIsKnown)
        {
            _buffer.ResetToKnownStart(paragraphStart);
        }
        else
        {
            _buffer.Reset(true);
        }
        _selectAllPending = false;
        _lastConversion = null;
        _rightToLeftParagraph = false;
        _rightToLeftEmbeddingOpen = false;
        _paragraphMarked = false;
        ForgetPreviousWords();
        ResetParagraphLanguageCounts();
        _persianHoldWordOpen = false;
        ClearEnglishCapital();
        _leftToRightMarkedPunctuationBehindCaret = null;
        _continuePersianEditAfterBackspace = false;
        Log($"Caret moved; typing context reset with the next word start {(startIsKnown ? "known" : "unknown")}; language context cleared (was prevLang={oldLanguage} persianWords={oldPersianCount} englishWords={oldEnglishCount} englishProse={oldEnglishProseCount}).");
    }

    private string DescribeLanguageContext()
    {
        return $"prevLang={_previousStrongLanguage} persianWords={_paragraphPersianWords} englishWords={_paragraphEnglishWords} englishProse={_paragraphEnglishProseWords}";
    }

    // True when Caps Lock is bound as the Persian hold key in Automatic typing mode.
    private bool CapsLockIsThePersianHoldKey()
    {
        // All three conditions must hold, and the binding is looked up as though Caps Lock were
        // on.
        return _settings.General.TypingMode == TypingMode.Automatic
            && _settings.Correction.PersianHoldIsPersianContext
            && HoldBindings.CapsLockLanguage(_settings.General.TypingMode, capsLockOn: true) == HoldLanguage.Persian;
    }

    // While Persian-hold is the Persian context, a run of typed Persian keys counts as one Persian word; a boundary key closes the run, and Enter also
    // clears the paragraph's language context.
    private void NotePersianHoldKey(int virtualKey, bool typedPersian)
    {
        // Does nothing outside Automatic mode or when Persian-hold does not count as Persian
        // context.
        if (_settings.General.TypingMode != TypingMode.Automatic || !_settings.Correction.PersianHoldIsPersianContext)
        {
            return;
        }

        if (KeyTokenBuffer.IsBoundaryKey(virtualKey))
        {
            _persianHoldWordOpen = false;
            if (virtualKey == (int)Keys.Return)
            {
                ForgetPreviousWords();
                ResetParagraphLanguageCounts();
            }
            return;
        }

        // A non-boundary key that did not type Persian leaves the run as it was, open or closed.
        if (!typedPersian)
        {
            return;
        }

        // Only the first Persian key of a run counts. For example, three Persian keys followed by
        // Space add one word and close the run.
        if (!_persianHoldWordOpen)
        {
            _persianHoldWordOpen = true;
            _paragraphPersianWords++;
            NotePreviousWord(StrongTypingLanguage.Persian);
        }
    }

    /// <summary>
    /// Also drops the kept word context and tells the buffer the language context was reset.
    /// </summary>
    private void ResetParagraphLanguageCounts()
    {
        _paragraphPersianWords = 0;
        _paragraphEnglishWords = 0;
        _paragraphEnglishProseWords = 0;
        _keptWordContext = null;
        _buffer.NoteLanguageContextReset();
    }

    /// <summary>
    /// Both the setting and Automatic correction mode are needed.
    /// </summary>
    private bool ForgetsContextWhenTypedTextIsDeleted =>
        _settings.Correction.ForgetContextWhenTypedTextIsDeleted && EffectiveCorrectionMode == CorrectionMode.Automatic;

    // Everything that aggregates the deleted words' contribution goes: the counts, the previous-word roles and the persisted conversation state (the buffer's).
    private void ForgetContextOfDeletedText()
    {
        // Snapshotted only for the log line below.
        var oldLanguage = _previousStrongLanguage;
        var oldPersianCount = _paragraphPersianWords;
        var oldEnglishCount = _paragraphEnglishWords;
        var oldEnglishProseCount = _paragraphEnglishProseWords;
        ForgetPreviousWords();
        ResetParagraphLanguageCounts();
        _persianHoldWordOpen = false;
        Log($"Language context forgotten: the typed text of this paragraph was deleted (was prevLang={oldLanguage} persianWords={oldPersianCount} englishWords={oldEnglishCount} englishProse={oldEnglishProseCount}; Correction.ForgetContextWhenTypedTextIsDeleted).");
    }

    private void NotePreviousWord(StrongTypingLanguage language, string? persianText = null)
    {
        // Noting a new word discards the kept word context and the neutral-Latin flag.
        _keptWordContext = null;
        _previousWordIsNeutralLatin = false;
        // The old previous language moves back one place before the new one is stored.
        _wordBeforePreviousStrongLanguage = _previousStrongLanguage;
        _previousStrongLanguage = language;
        // Text is kept, stripped of bidi controls, only for a Persian word given with text;
        // otherwise it is null.
        _previousPersianWordText = language == StrongTypingLanguage.Persian && persianText is not null
            ? BidiControlCharacters.Remove(persianText)
            : null;
    }

    private void ForgetPreviousWords()
    {
        _keptWordContext = null;
        _previousWordIsNeutralLatin = false;
        // Both language roles go back to Unknown, not to Persian or English.
        _wordBeforePreviousStrongLanguage = StrongTypingLanguage.Unknown;
        _previousStrongLanguage = StrongTypingLanguage.Unknown;
        _previousPersianWordText = null;
    }

    private void RememberEnglishWord(string word)
    {
        // Only English phrases count. Example: "hello" raises both counts, while "Hello" raises
        // only the English count because it has an uppercase Latin letter.
        if (IsEnglishPhrase(word))
        {
            _paragraphEnglishWords++;
            if (!UppercaseLatinPolicy.HasUppercaseLatin(word))
            {
                _paragraphEnglishProseWords++;
            }
        }
    }

    private void ForgetEnglishWord(string word)
    {
        if (IsEnglishPhrase(word))
        {
            // The counts are clamped at zero, so forgetting more words than were remembered cannot
            // make them negative.
            _paragraphEnglishWords = Math.Max(0, _paragraphEnglishWords - 1);
            if (!UppercaseLatinPolicy.HasUppercaseLatin(word))
            {
                _paragraphEnglishProseWords = Math.Max(0, _paragraphEnglishProseWords - 1);
            }
        }
    }
}
