using SmartInput.Core.Diagnostics;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Input;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// The plugin's view of the editor, end to end: read the explicit selection, hand it to
/// the shared <see cref="ExplicitSelectionWorker"/> so the many-second UI Automation work
/// never runs on the Win32 input thread and can never pile up, then write the answer back
/// down route A, route B or route C.
///
/// <para>
/// This class is the only place a translation is allowed to touch the user's document, and
/// it keeps three refusals unconditional: it writes only a selection it captured itself,
/// only one whose target, window and bounds still match, and only when the input has not
/// been taken over since. Restoring requires the same and goes one step further -- it
/// checks that the text being removed still holds what SmartInput wrote there.
/// </para>
/// </summary>
internal sealed class TranslationSelectionEditor : ITranslationSelectionEditor
{
    /// <summary>
    /// These are the virtual-key codes for C and V, sent as the key of a Ctrl chord.
    /// </summary>
    private const ushort VkC = 0x43;
    private const ushort VkV = 0x56;

    private readonly IInputInjector _injector;
    private readonly ExplicitSelectionWorker _worker;
    private readonly Func<InputMarker> _captureMarker;
    private readonly Func<InputMarker, bool> _isInputCurrent;
    private readonly Func<bool> _targetRestricted;
    /// <summary>
    /// Called on every use, so each step works with whatever editor and clipboard the factories
    /// return at that moment.
    /// </summary>
    private readonly Func<IFocusedControlEditor> _controlEditor;
    private readonly Func<ITranslationClipboard> _clipboard;

    // --- messages (short; the diagnostic lines carry the detail) ------------------------------

    internal static string NoSelectionMessage => MessageText.Get(MessageKey.TranslationSelectText);
    internal static string ProtectedMessage => MessageText.Get(MessageKey.TranslationProtectedField);
    internal static string CancelledMessage => MessageText.Get(MessageKey.TranslationCancelledNothingChanged);
    internal static string SelectionChangedMessage => MessageText.Get(MessageKey.TranslationSelectionChanged);
    internal static string UnreadableSelectionMessage => MessageText.Get(MessageKey.TranslationSelectionUnreadable);
    internal static string UnsupportedEditorMessage => MessageText.Get(MessageKey.TranslationEditorUnsupported);
    internal static string MultiLineMessage => MessageText.Get(MessageKey.TranslationMultiLineUnsupported);
    internal static string BusyMessage => MessageText.Get(MessageKey.TranslationBusy);
    internal static string ReadTimedOutMessage => MessageText.Get(MessageKey.TranslationReadTimedOut);
    internal static string ReadFailedMessage => MessageText.Get(MessageKey.TranslationReadFailed);
    internal static string WriteTimedOutMessage => MessageText.Get(MessageKey.TranslationWriteTimedOut);
    internal static string WriteFailedMessage => MessageText.Get(MessageKey.TranslationWriteFailed);
    internal static string UnconfirmedMessage => MessageText.Get(MessageKey.TranslationUnconfirmed);
    internal static string UnconfirmedRestoreMessage => MessageText.Get(MessageKey.TranslationRestoreUnconfirmed);
    internal static string ClipboardUnavailableMessage => MessageText.Get(MessageKey.TranslationClipboardUnavailable);
    internal static string UndoMovedMessage => MessageText.Get(MessageKey.TranslationUndoMoved);
    internal static string UndoContradictedMessage => MessageText.Get(MessageKey.TranslationUndoContradicted);
    internal static string UndoClipboardOffMessage => MessageText.Get(MessageKey.TranslationUndoClipboardOff);

    /// <summary>
    /// These bound one worker run each: capture at 3 s, and write and restore at 5 s.
    /// </summary>
    internal TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(3);
    internal TimeSpan WriteTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How many times the edit is read back after it lands, and how far apart the
    /// reads are.</summary>
    internal int ReadBackAttempts { get; set; } = 6;

    internal int ReadBackDelayMilliseconds { get; set; } = 40;

    /// <summary>How long the clipboard is watched for the focused element's own copy after a
    /// route C write starts, and how often.</summary>
    internal int ClipboardWaitAttempts { get; set; } = 16;

    internal int ClipboardWaitStepMilliseconds { get; set; } = 25;

    /// <summary>
    /// How long a route C write lets the host program settle after the paste lands, before
    /// its clipboard is put back. Two words on non-Unicode hosts: through the bridge the
    /// unicode paste is physically typed, so the paste the host reads the clipboard for
    /// happens some time <i>after</i> the shortcut -- the same lag that lets it type "v".
    /// </summary>
    internal int PasteSettleMilliseconds { get; set; } = 150;

    public TranslationSelectionEditor(
        IInputInjector injector,
        ExplicitSelectionWorker worker,
        Func<InputMarker> captureMarker,
        Func<InputMarker, bool> isInputCurrent,
        Func<bool> targetRestricted,
        Func<IFocusedControlEditor> controlEditor,
        Func<ITranslationClipboard> clipboard)
    {
        _injector = injector;
        _worker = worker;
        _captureMarker = captureMarker;
        _isInputCurrent = isInputCurrent;
        _targetRestricted = targetRestricted;
        _controlEditor = controlEditor;
        _clipboard = clipboard;
    }

    public InputMarker CaptureMarker() => _captureMarker();

    public async Task<TranslationCapture> CaptureAsync(
        InputMarker marker, bool allowClipboardFallback, CancellationToken cancellationToken)
    {
        // Checked before the worker is asked, so a marker that is already stale never queues a
        // run.
        if (!_isInputCurrent(marker))
            return TranslationCapture.Refused(TranslationActionState.Cancelled, CancelledMessage);

        // ConfigureAwait(true) resumes on the caller's context, so the result is logged and
        // returned there rather than on the worker.
        var attempt = await _worker
            .RunAsync(() => Capture(marker, allowClipboardFallback), ReadTimeout)
            .ConfigureAwait(true);

        // Busy, timed out and failed are each turned into a refusal here. Only a completed run
        // passes its own result through.
        TranslationCapture result = attempt.State switch
        {
            ExplicitSelectionAttemptState.Busy =>
                TranslationCapture.Refused(TranslationActionState.Busy, BusyMessage),
            ExplicitSelectionAttemptState.TimedOut =>
                TranslationCapture.Refused(TranslationActionState.Failed, ReadTimedOutMessage),
            ExplicitSelectionAttemptState.Failed =>
                TranslationCapture.Refused(TranslationActionState.Failed, ReadFailedMessage),
            _ => attempt.Result,
        };

        // Only the length of the text is logged, never the text itself.
        DiagnosticLog.Write("Translation",
            $"capture: worker {attempt.State}, {(result.IsCaptured
                ? $"route {result.Selection!.Route}, {result.Selection.RawText.Length} chars, coversParagraph {result.Selection.CoversParagraph}, viaClipboard {result.Selection.ReadThroughClipboard}"
                : $"refused {result.State}")}");

        return result;
    }

    private TranslationCapture Capture(InputMarker marker, bool allowClipboardFallback)
    {
        if (!_isInputCurrent(marker))
            return TranslationCapture.Refused(TranslationActionState.Cancelled, CancelledMessage);
        if (_targetRestricted())
            return TranslationCapture.Refused(TranslationActionState.ProtectedField, ProtectedMessage);

        long target = _injector.GetForegroundTargetIdentity();
        long window = _injector.GetForegroundWindowIdentity();
        // A zero identity means nothing usable is focused, and this is reported as no selection.
        if (target == 0 || window == 0)
            return TranslationCapture.Refused(TranslationActionState.NoSelection, NoSelectionMessage);

        // Name the field now, while it is still focused: route A writes through the control,
        // and a control is the one thing a selection can outlive.
        long control = _controlEditor().FocusedControl();

        if (!_injector.TryGetSelectedText(out string raw))
        {
            // The host shows a selection no text pattern can name, and said so in its
            // diagnostic ring -- at which point nothing here may be written at all. A control
            // is read through WM_GETTEXT instead; everywhere else the copy has to come from
            // the environment.
            if (!allowClipboardFallback)
                return TranslationCapture.Refused(
                    TranslationActionState.NoSelection, UnreadableSelectionMessage);

            string? viaClipboard = ReadSelectionThroughClipboard();
            if (viaClipboard is null)
                return TranslationCapture.Refused(TranslationActionState.Failed, ClipboardUnavailableMessage);
            if (string.IsNullOrWhiteSpace(viaClipboard))
                return TranslationCapture.Refused(TranslationActionState.NoSelection, NoSelectionMessage);
            // The clipboard read sent keys and waited up to 400 ms, so the focus and the marker
            // are checked again before this capture is kept.
            if (!IdentitiesMatch(target, window) || !_isInputCurrent(marker))
                return TranslationCapture.Refused(
                    TranslationActionState.SelectionChanged, SelectionChangedMessage);

            // Even when the text came through the clipboard, a supported control still gets route
            // A. If route A refuses, the write falls back to route C, not typing.
            var viaRoute = control != 0 && _controlEditor().IsSupportedControl(control)
                ? TranslationWriteRoute.ClassicEdit
                : TranslationWriteRoute.Clipboard;
            // Built with coversParagraph false, so the read-back matches only the tail and no
            // direction command follows.
            return TranslationCapture.Of(new TranslationSelection(viaClipboard, target, window, false)
            {
                RawText = viaClipboard,
                FocusedControl = control,
                Route = viaRoute,
                ReadThroughClipboard = true,
                ClipboardFallbackAllowed = allowClipboardFallback,
            });
        }

        if (string.IsNullOrWhiteSpace(raw))
            return TranslationCapture.Refused(TranslationActionState.NoSelection, NoSelectionMessage);

        bool coversParagraph = _injector.SelectionCoversCurrentParagraph();
        // Checked after the text and paragraph reads, so those reads describe the target this
        // capture records.
        if (!IdentitiesMatch(target, window))
            return TranslationCapture.Refused(
                TranslationActionState.SelectionChanged, SelectionChangedMessage);

        TranslationWriteRoute route = ChooseRoute(
            control, raw, allowClipboardFallback, out TranslationCapture? refusal);
        if (route == TranslationWriteRoute.None)
            return refusal!;

        return TranslationCapture.Of(new TranslationSelection(raw, target, window, coversParagraph)
        {
            RawText = raw,
            FocusedControl = control,
            Route = route,
            ClipboardFallbackAllowed = allowClipboardFallback,
        });
    }

    /// <summary>Route A, then route B, then route C -- and a refusal that names why nothing
    /// was offered instead.</summary>
    private TranslationWriteRoute ChooseRoute(
        long control, string published, bool allowClipboardFallback, out TranslationCapture? refusal)
    {
        refusal = null;

        // The supported-control route wins even for multi-line text. The multi-line refusal below
        // applies only to the typing route.
        if (control != 0 && _controlEditor().IsSupportedControl(control))
            return TranslationWriteRoute.ClassicEdit;

        // A host console only accepts Unicode units one batch at a time. Typing the whole
        // unfitted translation re-canonicalises whatever precedes it and produces the same
        // interleaved tail an earlier version had -- it is never offered here. The one
        // thing still offered is clipboard: the console replays the clipboard itself, so
        // Get-History is never polluted.
        if (_injector.FocusedEditorLosesUnicodeBatches())
        {
            if (allowClipboardFallback)
                return TranslationWriteRoute.Clipboard;
            refusal = TranslationCapture.Refused(TranslationActionState.Unsupported, UnsupportedEditorMessage);
            return TranslationWriteRoute.None;
        }

        // Enter inside a line is LINE FEED everywhere, so a translation with one in it would
        // split the paragraph on the way in -- and the read-back check would
        // not even notice, because it only ever looks at the end of the paragraph.
        bool multiLine = IsMultiLine(TranslationTextContract.PrepareSource(published));

        if (multiLine)
        {
            if (allowClipboardFallback)
                return TranslationWriteRoute.Clipboard;
            refusal = TranslationCapture.Refused(TranslationActionState.Unsupported, MultiLineMessage);
            return TranslationWriteRoute.None;
        }

        return TranslationWriteRoute.TypeOver;
    }

    public async Task<TranslationWrite> ReplaceAsync(
        TranslationSelection selection, string replacement, bool rightToLeft,
        bool updateParagraphDirection, InputMarker marker, CancellationToken cancellationToken)
    {
        if (!_isInputCurrent(marker))
            return TranslationWrite.RefuseCancelled(CancelledMessage);

        var attempt = await _worker
            .RunAsync(() => Write(selection, replacement, rightToLeft, updateParagraphDirection, marker),
                WriteTimeout)
            .ConfigureAwait(true);

        // A timeout or worker failure keeps the selection's route, so the caller knows which route
        // may have partly acted. A failure is reported as Unconfirmed rather than Refused, because
        // the write may have started before it.
        TranslationWrite result = attempt.State switch
        {
            ExplicitSelectionAttemptState.Busy => TranslationWrite.Refuse(BusyMessage),
            ExplicitSelectionAttemptState.TimedOut =>
                new TranslationWrite(TranslationWriteOutcome.TimedOut, WriteTimedOutMessage)
                {
                    Route = selection.Route,
                },
            ExplicitSelectionAttemptState.Failed =>
                new TranslationWrite(TranslationWriteOutcome.Unconfirmed, WriteFailedMessage)
                {
                    Route = selection.Route,
                },
            _ => attempt.Result,
        };

        DiagnosticLog.Write("Translation",
            $"write: worker {attempt.State}, route {result.Route}, {result.Outcome}, " +
            $"{result.WrittenText.Length} chars, direction {result.DirectionSent}, {result.Detail}");

        return result;
    }

    private TranslationWrite Write(
        TranslationSelection selection, string replacement, bool rightToLeft,
        bool updateParagraphDirection, InputMarker marker)
    {
        // Any direction marks already in the translation are stripped before it is wrapped for
        // rightToLeft. This means the text carries only the marks this write added, and Comparable
        // strips exactly those back off for the read-back.
        string written = BidiControlCharacters.Isolate(BidiControlCharacters.Remove(replacement), rightToLeft);

        if (!_isInputCurrent(marker))
            return TranslationWrite.RefuseCancelled(CancelledMessage);
        // Checked once before any route is chosen. Each route repeats its own checks closer to the
        // keys.
        if (!IdentitiesMatch(selection))
            return TranslationWrite.Refuse(SelectionChangedMessage);

        TranslationWrite wrote;
        switch (selection.Route)
        {
            case TranslationWriteRoute.ClassicEdit:
                wrote = WriteThroughControl(selection, written);
                if (wrote.Outcome == TranslationWriteOutcome.Refused)
                {
                    // Route A was tried and it said no. Only now is B tried -- the whole
                    // point of one route run to completion -- and only where
                    // the environment offered the clipboard too.
                    DiagnosticLog.Write("Translation",
                        $"route A refused ({wrote.Detail}); trying route " +
                        $"{(selection.ReadThroughClipboard ? "C" : "B")}");
                    // A capture read through the clipboard goes to route C, never to typing,
                    // because its routes were chosen without the text pattern.
                    wrote = selection.ReadThroughClipboard
                        ? WriteThroughClipboard(selection, written, marker)
                        : WriteByTyping(selection, written, marker);
                }
                break;
            case TranslationWriteRoute.TypeOver:
                wrote = WriteByTyping(selection, written, marker);
                break;
            case TranslationWriteRoute.Clipboard:
                wrote = WriteThroughClipboard(selection, written, marker);
                break;
            default:
                // A capture that chose no route never reaches a write.
                return TranslationWrite.Refuse(UnsupportedEditorMessage);
        }

        // An unconfirmed write returns without MarkerAfter or DirectionSent being set here.
        if (!wrote.IsConfirmed)
            return wrote;

        // Direction last, so the new paragraph's own direction is what lands -- and only
        // after the text is provably in the document. An unproven edit followed by a
        // direction command is how the first live run peeled "a " off "asser". A paragraph
        // the translation does not split any other way.
        bool directionSent = updateParagraphDirection && selection.CoversParagraph
            && _injector.ApplyParagraphDirection(rightToLeft);

        return wrote with
        {
            DirectionSent = directionSent,
            // After everything this write sent: the whole write's own command batches are
            // not SmartInput's takeover. Undo checks this number and nothing else.
            MarkerAfter = _captureMarker(),
        };
    }

    /// <summary>Route A: replace through the editing interface of the control the capture
    /// named. Never the keyboard -- the about:blank run proved the shortcut runs on the
    /// browser UI thread and is ignored by the page.</summary>
    private TranslationWrite WriteThroughControl(TranslationSelection selection, string written)
    {
        IFocusedControlEditor editor = _controlEditor();
        // A capture that named no control, or a focus now on another control, comes back as
        // Refused, which lets Write fall through to route B or C.
        if (selection.FocusedControl == 0 || editor.FocusedControl() != selection.FocusedControl)
            return TranslationWrite.Refuse(MessageText.Get(MessageKey.TranslationFocusChanged));

        // The captured text goes along so the control can refuse a value that changed since the
        // read. The start offset returned here is what undo later restores from.
        EditReplacementResult result = editor.ReplaceSelection(
            selection.FocusedControl, selection.RawText, written, out int start);

        return result.Outcome switch
        {
            EditReplacementOutcome.Replaced =>
                new TranslationWrite(TranslationWriteOutcome.Confirmed, result.Detail)
                {
                    Route = TranslationWriteRoute.ClassicEdit,
                    WrittenText = written,
                    SelectionStart = start,
                },
            // The control said no -- read-only, or the value changed between read and write.
            // Route B and C are tried by the caller, after the refusal is decided.
            EditReplacementOutcome.Refused => RefuseByControl(result.Detail),
            // Applied but unreadable: one read-back, never two more write attempts.
            _ => new TranslationWrite(TranslationWriteOutcome.Unconfirmed, UnconfirmedMessage)
            {
                Route = TranslationWriteRoute.ClassicEdit,
                WrittenText = written,
                SelectionStart = start,
            },
        };
    }

    /// <summary>
    /// The detail goes only to the diagnostic log. The user sees the short message.
    /// </summary>
    private static TranslationWrite RefuseByControl(string? detail)
    {
        DiagnosticLog.Write("Translation", $"write: the control refused: {detail}");
        return TranslationWrite.Refuse(MessageText.Get(MessageKey.TranslationControlRefused));
    }

    private TranslationWrite WriteByTyping(TranslationSelection selection, string written, InputMarker marker)
    {
        // Checked again at the write itself, not only at the capture: typing over a host console
        // delivers nothing past its first non-ASCII character, and the earlier version's
        // blank-run bug came down a path that only checked up here.
        if (_injector.FocusedEditorLosesUnicodeBatches())
            return TranslationWrite.Refuse(UnsupportedEditorMessage);

        // Checked again at the write itself, not only at the capture: Enter inside a TSF edit
        // is LINE FEED, so a multi-line translation would split the user's paragraph.
        if (IsMultiLine(written))
            return TranslationWrite.Refuse(MultiLineMessage);

        // The strongest single check in the write: typed characters replace whatever is
        // selected, so this is what stands between the write and the user's entire project if
        // the host moved its selection in the second this worker owned it.
        if (!_injector.TryGetSelectedText(out string current)
            || !string.Equals(current, selection.RawText, StringComparison.Ordinal))
        {
            return TranslationWrite.Refuse(SelectionChangedMessage);
        }

        // This is the last check before keys are sent. Nothing after it re-reads the selection.
        if (!_isInputCurrent(marker))
            return TranslationWrite.RefuseCancelled(CancelledMessage);

        // Atomic, strictly 1:1: nothing here can interleave a keystroke, so the read-back
        // is too straight a comparison to time out.
        bool sent = _injector.SendUnicodeText(written);
        // The send is never repeated, whatever the outcome.
        if (!sent)
        {
            // The batch failed, so the host may hold a prefix of it: still one read-back,
            // and no keys -- a second attempt on a half-typed batch is the duplicate
            // that capping SendInput at one prevents.
            return new TranslationWrite(TranslationWriteOutcome.Unconfirmed, UnconfirmedMessage)
            {
                Route = TranslationWriteRoute.TypeOver,
                WrittenText = written,
            };
        }

        return ReadBack(written, selection.CoversParagraph,
            TranslationWriteRoute.TypeOver, UnconfirmedMessage);
    }

    /// <summary>Route C: paste. The unicode writer owns the whole Ctrl chord:
    /// hardware modifiers are removed, the clipboard is written through the documented API,
    /// and the escape -- a VK_SHIFT tap inside the chord neither layout translates -- is
    /// re-checked immediately before the chord is sent.</summary>
    private TranslationWrite WriteThroughClipboard(
        TranslationSelection selection, string written, InputMarker marker)
    {
        // The flag comes from the capture, so a write cannot use the clipboard the capture did not
        // allow.
        if (!selection.ClipboardFallbackAllowed)
            return TranslationWrite.Refuse(UnsupportedEditorMessage);

        // The selection a CAPTURED write is measured against, taken again here: a write is a
        // separate call and the user may have edited, clicked or typed since the capture.
        // Identity plus read-back are not enough for C, because an identical retype after an
        // edit still reproduces the same final text -- and then the paste replaces a
        // selection the user did not choose. A LIVE capture needs none, because
        // its only reader ran inside this call.
        if (!selection.ReadThroughClipboard)
        {
            if (!_injector.TryGetSelectedText(out string current)
                || !string.Equals(current, selection.RawText, StringComparison.Ordinal))
            {
                return TranslationWrite.Refuse(SelectionChangedMessage);
            }
        }

        ITranslationClipboard clipboard = _clipboard();
        // The old content is read before anything is placed, and an unreadable clipboard refuses
        // before any change.
        ClipboardTextRead before = clipboard.ReadText(out string previous);
        if (before == ClipboardTextRead.Unavailable)
            return TranslationWrite.Refuse(ClipboardUnavailableMessage);
        bool hadText = before == ClipboardTextRead.Text;

        if (!clipboard.TrySetText(written))
        {
            // Reading the sequence number now means the old content goes back unless the clipboard
            // changes in between.
            RestoreClipboard(clipboard, hadText, previous,
                placedSequence: clipboard.SequenceNumber);
            return TranslationWrite.Refuse(ClipboardUnavailableMessage);
        }

        // Taken right after this write's own text lands. RestoreClipboard compares against it to
        // tell this write's content from a later copy.
        uint placedSequence = clipboard.SequenceNumber;

        // Every return after the clipboard was set puts the old content back first.
        if (!_isInputCurrent(marker) || !IdentitiesMatch(selection))
        {
            RestoreClipboard(clipboard, hadText, previous, placedSequence);
            return TranslationWrite.RefuseCancelled(CancelledMessage);
        }

        bool pasted = _injector.SendControlShortcutWithoutActiveModifiers(VkV);

        TranslationWrite wrote;
        if (!pasted)
        {
            // The shortcut may already have landed on the host while reporting false (the
            // injector's contract): read back before anything else, and not at all if it did.
            wrote = new TranslationWrite(TranslationWriteOutcome.Unconfirmed, UnconfirmedMessage)
            {
                Route = TranslationWriteRoute.Clipboard,
                WrittenText = written,
            };
        }
        else
        {
            wrote = ReadBack(
                written, selection.CoversParagraph, TranslationWriteRoute.Clipboard, UnconfirmedMessage);
        }

        // The clipboard is put back once the paste has had time to land. On non-Unicode
        // hosts the unicode paste is physically typed through the bridge, so the paste the
        // host reads the clipboard for comes well after the shortcut returns (the same lag
        // that lets its type "v" land); this is a handful of words, never a second of work.
        if (!wrote.IsConfirmed)
            Thread.Sleep(PasteSettleMilliseconds);
        // Reached on both the pasted and not-pasted paths, so the clipboard is always handed back
        // once this write has set it.
        RestoreClipboard(clipboard, hadText, previous, placedSequence);
        return wrote;
    }

    public async Task<TranslationWrite> RestoreAsync(
        TranslationUndo translation, bool allowClipboardFallback, CancellationToken cancellationToken)
    {
        // No capture: undo carries exactly the baseline the one write was allowed,
        // refuses to become a contradicting write, and may want the clipboard even if the
        // selection never offered it -- so the detected environment decides
        // TranslationUndo.ClipboardFallbackAllowed, not a fresh look.
        if (!_isInputCurrent(translation.MarkerAfter))
            return TranslationWrite.Refuse(UndoMovedMessage);

        var attempt = await _worker
            .RunAsync(() => Restore(translation, allowClipboardFallback), WriteTimeout)
            .ConfigureAwait(true);

        TranslationWrite result = attempt.State switch
        {
            ExplicitSelectionAttemptState.Busy => TranslationWrite.Refuse(BusyMessage),
            ExplicitSelectionAttemptState.TimedOut =>
                new TranslationWrite(TranslationWriteOutcome.TimedOut, WriteTimedOutMessage)
                {
                    Route = translation.Route,
                },
            ExplicitSelectionAttemptState.Failed =>
                new TranslationWrite(TranslationWriteOutcome.Unconfirmed, WriteFailedMessage)
                {
                    Route = translation.Route,
                },
            _ => attempt.Result,
        };

        DiagnosticLog.Write("Translation",
            $"restore: worker {attempt.State}, route {result.Route}, {result.Outcome}, " +
            $"direction {result.DirectionSent}, {result.Detail}");

        return result;
    }

    private TranslationWrite Restore(TranslationUndo translation, bool allowClipboardFallback)
    {
        InputMarker after = translation.MarkerAfter;
        // The marker recorded after the write must still be current, so any input since the write,
        // including the user's, blocks the undo.
        if (!_isInputCurrent(after) || !IdentitiesMatch(translation.Selection))
            return TranslationWrite.Refuse(UndoMovedMessage);

        string sourceText = translation.SourceText;
        string writtenText = translation.WrittenText;
        // With an empty source or an empty written text there is nothing to match against, so the
        // undo is refused outright.
        if (sourceText.Length == 0 || writtenText.Length == 0)
            return TranslationWrite.Refuse(UndoContradictedMessage);

        TranslationWrite restored;
        switch (translation.Route)
        {
            case TranslationWriteRoute.ClassicEdit:
                // Route A's undo is the editing interface from the other side: the range
                // between the two recorded offsets is replaced back, and refused, with the
                // same checks, if the value changed under it since -- no keys, clipboard or
                // console cleanup to fall back to, because nothing was ever typed.
                EditReplacementResult editResult = _controlEditor().RestoreSelection(
                    translation.Selection.FocusedControl,
                    translation.SelectionStart, writtenText, sourceText);
                restored = editResult.Outcome switch
                {
                    EditReplacementOutcome.Replaced =>
                        new TranslationWrite(TranslationWriteOutcome.Confirmed, editResult.Detail),
                    EditReplacementOutcome.Refused => TranslationWrite.Refuse(UndoContradictedMessage),
                    // Applied but unreadable: said so, the translated text stays put.
                    _ => new TranslationWrite(TranslationWriteOutcome.Unconfirmed, UnconfirmedRestoreMessage),
                };
                break;
            case TranslationWriteRoute.TypeOver:
                // Typed characters replace the selection, so undoing one is making the source
                // the selection again, which voids the paragraph direction. A
                // voided write is never reverted.
                if (_injector.FocusedEditorLosesUnicodeBatches())
                    return TranslationWrite.Refuse(UnsupportedEditorMessage);
                // A false result from the exact-text check is reported as a contradiction, never
                // retried.
                if (!_injector.TryReplaceExactTextBeforeCaret(writtenText, sourceText))
                    return TranslationWrite.Refuse(UndoContradictedMessage);
                restored = ReadBack(
                    sourceText, translation.Selection.CoversParagraph,
                    TranslationWriteRoute.TypeOver, UnconfirmedRestoreMessage);
                break;
            case TranslationWriteRoute.Clipboard:
                // This flag comes from the caller at undo time, not from the capture.
                if (!allowClipboardFallback)
                    return TranslationWrite.Refuse(UndoClipboardOffMessage);

                ITranslationClipboard clipboard = _clipboard();
                ClipboardTextRead before = clipboard.ReadText(out string previous);
                if (before == ClipboardTextRead.Unavailable)
                    return TranslationWrite.Refuse(ClipboardUnavailableMessage);
                bool hadText = before == ClipboardTextRead.Text;

                if (!clipboard.TrySetText(sourceText))
                {
                    RestoreClipboard(clipboard, hadText, previous, clipboard.SequenceNumber);
                    return TranslationWrite.Refuse(ClipboardUnavailableMessage);
                }
                uint placedSequence = clipboard.SequenceNumber;

                // The removal rides the paste by colliding with it, so the removal is
                // proved by reading the paste back rather than taken on faith -- and a
                // refused removal actively puts the copy away.
                bool removed = _injector.TryReplaceExactTextBeforeCaret(
                    writtenText, sourceText,
                    () => _injector.SendControlShortcutWithoutActiveModifiers(VkV));
                if (!removed)
                {
                    RestoreClipboard(clipboard, hadText, previous, placedSequence);
                    return TranslationWrite.Refuse(UndoContradictedMessage);
                }

                restored = ReadBack(
                    sourceText, translation.Selection.CoversParagraph,
                    TranslationWriteRoute.Clipboard, UnconfirmedRestoreMessage);
                // The settle delay is spent only when the paste was not proved by the read-back.
                if (!restored.IsConfirmed)
                    Thread.Sleep(PasteSettleMilliseconds);
                RestoreClipboard(clipboard, hadText, previous, placedSequence);
                break;
            default:
                return TranslationWrite.Refuse(UndoContradictedMessage);
        }

        // The result describes what should now sit in the document, the source text, whichever
        // branch produced it.
        restored = restored with { Route = translation.Route, WrittenText = sourceText };

        // Direction is the written paragraph's setting, so undo puts back the source
        // paragraph's own -- and only once the text is provably back, for the same reason as
        // the write.
        if (restored.IsConfirmed && translation.DirectionSent)
        {
            // The source paragraph's own direction is applied, not the inverse of the written one.
            return restored with
            {
                DirectionSent = _injector.ApplyParagraphDirection(translation.SourceRightToLeft),
            };
        }

        return restored;
    }

    /// <summary>Up to N reads of the paragraph-end text against what must now be there;
    /// returns Unconfirmed (detail), never a verdict in anyone's favour.
    /// A route C write reads nothing unless the host <i>says</i> the paste is done:
    /// Chrome's clipboard plus would take it for the source. Windows Terminal's holds it
    /// still -- and then reports the paste as an ordinary empty
    /// char range, so the Text read-back makes the same answer where the pattern makes
    /// no claim at all.</summary>
    private TranslationWrite ReadBack(
        string expectedWritten, bool coversParagraph, TranslationWriteRoute route, string unconfirmedDetail)
    {
        string expected = Comparable(expectedWritten);
        int unreadableRuns = 0;
        // With the defaults this is at most 6 reads and 5 sleeps of 40 ms, so about 200 ms of
        // waiting. The first read has no delay in front of it.
        for (int attempt = 0; attempt < ReadBackAttempts; attempt++)
        {
            if (attempt > 0)
                Thread.Sleep(ReadBackDelayMilliseconds);

            bool read = coversParagraph
                ? _injector.TryGetCurrentParagraphText(out string paragraph)
                : _injector.TryGetCurrentParagraphPrefixText(string.Empty, out paragraph);
            if (!read)
            {
                // The counter is never reset, so any two failed reads end the loop, not only two
                // in a row. Failed reads are then reported as Unconfirmed like any other miss.
                if (++unreadableRuns >= 2)
                    break;
                continue;
            }

            string actual = Comparable(paragraph);
            bool confirmed = coversParagraph
                ? string.Equals(actual, expected, StringComparison.Ordinal)
                // Split mid segment, the untouched head is whatever sat before the word, so
                // only the tail is comparable -- and it still is the sentence's end.
                : actual.EndsWith(expected, StringComparison.Ordinal);

            if (confirmed)
            {
                return new TranslationWrite(TranslationWriteOutcome.Confirmed,
                    $"confirmed by read-back after {attempt + 1} read(s)")
                {
                    Route = route,
                    WrittenText = expectedWritten,
                };
            }
        }

        return new TranslationWrite(TranslationWriteOutcome.Unconfirmed, unconfirmedDetail)
        {
            Route = route,
            WrittenText = expectedWritten,
        };
    }

    /// <summary>The selection as the focused element itself places it on the clipboard:
    /// clear the clipboard so a placed copy is provably not the previous one, press the
    /// documented copy shortcut (the injector owns the chord and its released escapes --
    /// never a typed "c", which means soft stop on the flagship), wait for the copy to
    /// land, read it, and hand the old clipboard back (route B's discipline
    /// applied to reading). Null when the clipboard cannot even be cleared: reading then
    /// isn't offered at all.</summary>
    private string? ReadSelectionThroughClipboard()
    {
        ITranslationClipboard clipboard = _clipboard();
        ClipboardTextRead before = clipboard.ReadText(out string previous);
        // Nothing has been changed yet when this refuses: the old content is read before the
        // clipboard is cleared, and an unreadable clipboard returns null before any key is sent.
        if (before == ClipboardTextRead.Unavailable || !clipboard.TryClear())
            return null;
        bool hadText = before == ClipboardTextRead.Text;

        _injector.SendControlShortcutWithoutActiveModifiers(VkC);

        string copied = string.Empty;
        // The wait is at most ClipboardWaitAttempts × ClipboardWaitStepMilliseconds, 16 × 25 = 400
        // ms by default. It ends at the first non-empty text, and the earlier clear guarantees
        // that text is a new copy.
        for (int attempt = 0; attempt < ClipboardWaitAttempts; attempt++)
        {
            Thread.Sleep(ClipboardWaitStepMilliseconds);
            if (clipboard.TryGetText(out string onClipboard) && onClipboard.Length > 0)
            {
                copied = onClipboard;
                break;
            }
        }

        // Passing the current sequence number means the old content is put back unless the
        // clipboard changes between these two reads. The caller gets an empty string when no copy
        // landed within the wait, and treats that as no selection.
        RestoreClipboard(clipboard, hadText, previous, clipboard.SequenceNumber);
        return copied;
    }

    /// <summary>Puts the old content back unless the user's own copy replaced what this
    /// write placed.</summary>
    private static void RestoreClipboard(
        ITranslationClipboard clipboard, bool hadText, string previous, uint placedSequence)
    {
        // A changed sequence number means something else wrote to the clipboard after this write
        // placed its text, so that newer content is left alone. Only a clipboard still holding
        // this write's own text is put back.
        if (clipboard.SequenceNumber != placedSequence)
            return;
        // Text that was there before is put back. Anything else leaves the clipboard empty rather
        // than holding the translation.
        if (hadText)
            clipboard.TrySetText(previous);
        else
            clipboard.TryClear();
    }

    /// <summary>The selection still points where the capture saw it: the same focused
    /// target and the same window, rechecked immediately before the write.</summary>
    private bool IdentitiesMatch(TranslationSelection selection)
        => IdentitiesMatch(selection.TargetIdentity, selection.WindowIdentity);

    /// <summary>
    /// Both identities are read fresh from the injector on every call, and both must match.
    /// </summary>
    private bool IdentitiesMatch(long target, long window)
        => target == _injector.GetForegroundTargetIdentity()
           && window == _injector.GetForegroundWindowIdentity();

    /// <summary>A paragraph in a multi-line element is split by SmartInput's own read at the
    /// LINE FEED, which would leave the handling one line at a time: refused, never
    /// arbitrarily split. In a single-line edit there is no
    /// line break to speak of, and pressing Enter would submit the form rather than type a
    /// newline, so those routes never see one.</summary>
    private static bool IsMultiLine(string text)
        => text.Contains('\n') || text.Contains('\r');

    /// <summary>The shape the published text actually takes after the host's read, so what
    /// SmartInput typed can be compared with what the host now shows: zero-width characters
    /// are not part of the value, and trailing newlines are never reported. No-break
    /// spaces are folded BOTH ways: the host replaces a typed no-break space with a
    /// zero-width one and writes it back as a plain space (Chromium's documented
    /// normalization), and a target may do either on its own at any
    /// moment -- so a contract opinion must never judge an expectation made of one.</summary>
    private static string Comparable(string text)
        => BidiControlCharacters.Remove(text)
            .Replace('\u00A0', ' ')
            .TrimEnd('\r', '\n');
}
