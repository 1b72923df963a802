using Microsoft.UI.Dispatching;
using SmartInput.App.Services;
using SmartInput.App.Services.TextService;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Text.Localization;

namespace SmartInput.WinUI.Services;

/// <summary>
/// The session's side of the Fennovo text service: the broker the text-input processor connects
/// to, the coordinator that answers it, and the publication that tells the processor the pipe and
/// the three chords it owns (convert selected word, toggle last word, undo manual correction).
/// </summary>
internal sealed partial class TypingSession
{
    /// <summary>
    /// Starts the broker on the UI thread, whose dispatcher the coordinator's notices and learning
    /// run on. Without an installed text service only the missing-service notice is set.
    /// </summary>
    private void StartTextService()
    {
        if (_controller == null)
            return;
        if (!TextServiceInstalled)
        {
            TextServiceProblem = TextServiceMissingMessage;
            return;
        }
        DispatcherQueue queue = DispatcherQueue.GetForCurrentThread();
        try
        {
            _textServiceCoordinator = new ManualCorrectionCoordinator(
                () => _controller.ManualMapping,
                () => Settings.SavesSelectedWordCorrections,
                new CorrectionLearningService(Dictionary, () => DiagnosticLog.Journal, "textservice", _english),
                action => queue.TryEnqueue(() => action()),
                message => ShortcutNotice?.Invoke(message),
                TextServiceHosts,
                deferredOutcome: outcome => DiagnosticLog.Write("TextService", $"Deferred first word: {DeferredResult(outcome)} ({outcome})."),
                savesLastWordToPersonalDictionary: () => Settings.SavesLastWordCorrections,
                describeController: DescribeControllerForLog,
                captureMarker: _controller.CaptureTextServiceMarker,
                verifiedEdit: edit => _controller.NoteTextServiceWordReplaced(edit),
                tracksEdit: _controller.TextServiceEditWouldBeRecorded);
            _textServiceBroker = new TextServiceBroker(_textServiceCoordinator);
            // A first word the hook may not replace goes to the editor's own edit session.
            _controller.EditorOwnedCorrection = RequestDeferredFirstWord;
            _controller.CancelEditorOwnedCorrection = _textServiceCoordinator.CancelPending;
            PublishTextService();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TextServiceProblem = MessageText.Format(MessageKey.ManualCorrectionCouldNotStart, ex.Message);
            StopTextService();
        }
    }

    /// <summary>
    /// Publishes the pipe and chords again when they changed. Paused or suspended typing withdraws
    /// the publication, so the text service answers no chord; the last-word chord is published
    /// only while that command is on.
    /// </summary>
    private void PublishTextService()
    {
        if (_textServiceBroker == null)
            return;
        var hotkeys = Settings.Hotkeys;
        bool live = Settings.General.Enabled && !_typingSuspended;
        string signature = live
            ? string.Join("|", hotkeys.ToggleSelectedText, LastWordHotkeyActive ? hotkeys.ConvertPreviousWord : "-", hotkeys.UndoManualCorrection)
            : "withdrawn";
        if (signature == _publishedTextServiceSignature)
            return;
        _publishedTextServiceSignature = signature;
        _textServicePublication?.Dispose();
        _textServicePublication = live
            ? new TextServicePublication(_textServiceBroker.PipeName, ChordOf(hotkeys.ToggleSelectedText),
                LastWordHotkeyActive ? ChordOf(hotkeys.ConvertPreviousWord) : null, ChordOf(hotkeys.UndoManualCorrection))
            : null;
        _textServiceRevision++;
        DiagnosticLog.Write("TextService", $"Publication {_textServiceRevision}: {signature}.");
    }

    /// <summary>A word the user typed back into English teaches the English preference.</summary>
    private void OnEnglishRestored(RestoredEnglishWord word)
    {
        if (_english.Enabled)
            _english.Restored(word.Word, word.Persian, "hook", word.SourceLayoutId, word.TargetLayoutId);
        Changed?.Invoke();
    }
}
