/*
 * Translates either the current text selection or the clipboard text through a translation
 * provider, then writes the result back and keeps a short-lived record for one-step Undo. Every
 * provider, translate and undo operation takes a single-slot semaphore with a zero wait, so a
 * second request returns Busy immediately instead of queuing. The selection path captures the
 * text, prepares and length-checks it, resolves the target language, calls the provider, validates
 * the output and only then hands it to the selection editor, whose outcome decides whether an Undo
 * record is kept. The clipboard path follows the same steps but reads from and writes to the
 * clipboard, and never creates an Undo record. Each translate call fills a TranslationAttempt as
 * it goes and writes one diagnostic line after the semaphore is released.
 */
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Input;
using System.Diagnostics;
using System.Net.Http;

namespace SmartInput.App.Services.Translation;

/// <summary>Coordinates capture, provider work, source verification, typing, and one-step Undo.</summary>
internal sealed class TranslationFeature(ITranslationProvider provider,
    ITranslationSelectionEditor selectionEditor,
    Func<TranslationSettings> getSettings,
    Action<TranslationSettings> saveSettings,
    ITranslationClipboard? clipboard = null) : ITranslationFeature
{
    /// <summary>
    /// These message properties are expression-bodied, so MessageText.Get runs on every read
    /// instead of caching one string.
    /// </summary>
    internal static string TookTooLongMessage => MessageText.Get(MessageKey.TranslationTookTooLong);
    internal static string CancelledByClientMessage => MessageText.Get(MessageKey.TranslationCancelledNothingChanged);
    internal static string NoConfirmedTranslationMessage => MessageText.Get(MessageKey.TranslationNoConfirmedToUndo);
    internal static string RestoredMessage => MessageText.Get(MessageKey.TranslationRestored);
    internal static string ClipboardEmptyMessage => MessageText.Get(MessageKey.TranslationClipboardEmpty);
    internal static string ClipboardWriteFailedMessage => MessageText.Get(MessageKey.TranslationClipboardWriteFailed);
    /// <summary>The confirmation stays valid for the same window used by other safe text correction actions.</summary>
    private static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(15);

    private readonly ITranslationProvider _provider = provider;
    private readonly ITranslationSelectionEditor _selectionEditor = selectionEditor;
    /// <summary>
    /// When no clipboard is injected, a Win32TranslationClipboard is created, so _clipboard is
    /// never null afterwards.
    /// </summary>
    private readonly ITranslationClipboard _clipboard = clipboard ?? new Win32TranslationClipboard();
    private readonly Func<TranslationSettings> _getSettings = getSettings;
    private readonly Action<TranslationSettings> _saveSettings = saveSettings;
    /// <summary>
    /// Count 1, maximum 1: at most one operation runs at a time; callers use WaitAsync(0, ...) so
    /// contention never blocks.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Makes Dispose idempotent so the provider and semaphore are disposed once.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Only a Confirmed selection write sets this; expiry, a confirmed restore and timed-out or
    /// unconfirmed writes and restores clear it, while a Refused outcome leaves the previous record
    /// in place.
    /// </summary>
    private TranslationUndo? _lastTranslation;

    /// <summary>
    /// Mutable diagnostic record filled step by step; when a path returns early, the remaining
    /// defaults ("unknown", "none", 0) appear in the log line as they are.
    /// </summary>
    private sealed class TranslationAttempt
    {
        public int SourceLength { get; set; }

        public string Provider { get; set; } = "unknown";
        public string TargetLanguage { get; set; } = "none";
        public string Route { get; set; } = "none";
        public string WriteOutcome { get; set; } = "none";
    }

    /// <summary>
    /// Settings are normalized both when read and before saving, so stored and in-use values always
    /// pass through the same catalog resolution.
    /// </summary>
    public TranslationSettings GetSettings() => Normalize(_getSettings());
    public void UpdateSettings(TranslationSettings settings) => _saveSettings(Normalize(settings));
    public bool HasCloudCredential() => _provider.HasCloudCredential();
    public bool SaveCloudCredential(string credential) => _provider.SaveCloudCredential(credential);
    public void DeleteCloudCredential() => _provider.DeleteCloudCredential();

    public async Task<TranslationModelStatus> TestCloudConnectionAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout makes WaitAsync return false at once when another operation holds the
        // gate; only a successful acquire reaches the try/finally that releases it.
        if (!await _operationGate.WaitAsync(0, cancellationToken))
            return new(TranslationModelState.Unknown, MessageText.Get(MessageKey.TranslationBusy));
        try { return await _provider.TestCloudConnectionAsync(GetSettings(), cancellationToken); }
        finally { _operationGate.Release(); }
    }

    public async Task<TranslationModelStatus> CheckModelAsync(CancellationToken cancellationToken = default)
    {
        if (!await _operationGate.WaitAsync(0, cancellationToken))
            return new(TranslationModelState.Unknown, MessageText.Get(MessageKey.TranslationBusy));
        try { return await _provider.CheckModelAsync(GetSettings(), cancellationToken); }
        finally { _operationGate.Release(); }
    }

    public async Task<TranslationModelStatus> SetupModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!await _operationGate.WaitAsync(0, cancellationToken))
            return new(TranslationModelState.Unknown, MessageText.Get(MessageKey.TranslationBusy));
        try { return await _provider.DownloadModelAsync(GetSettings(), progress, cancellationToken); }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Captures the input marker before any await, so it reflects the focus state at the moment of
    /// the request.
    /// </summary>
    public Task<TranslationActionResult> TranslateSelectedTextAsync(CancellationToken cancellationToken = default)
        => TranslateSelectedTextAsync(_selectionEditor.CaptureMarker(), cancellationToken);

    public async Task<TranslationActionResult> TranslateSelectedTextAsync(InputMarker marker,
        CancellationToken cancellationToken = default)
    {
        if (!await _operationGate.WaitAsync(0, cancellationToken))
            return new(TranslationActionState.Busy, MessageText.Get(MessageKey.TranslationBusy));

        // Timing starts only after the gate is taken, so Busy returns are neither timed nor
        // logged.
        var start = Stopwatch.GetTimestamp();
        var attempt = new TranslationAttempt();
        TranslationActionResult result;
        Exception? exception;
        // GuardAsync turns every exception into a result, so the finally releases the gate and the
        // log line below always has a result to report.
        try
        {
            // The complete operation is bounded whether the provider is local or cloud-hosted.
            (result, exception) = await GuardAsync(() => TranslateSelectionAsync(marker, attempt, cancellationToken), cancellationToken);
        }
        finally { _operationGate.Release(); }
        // The log carries only provider, target code, length, route and outcome names, never the
        // source or translated text.
        DiagnosticLog.Write("Translation",
            $"translate: provider {attempt.Provider}, target {attempt.TargetLanguage}, source {attempt.SourceLength} chars, route {attempt.Route}, write {attempt.WriteOutcome}, {result.State}, {Stopwatch.GetElapsedTime(start).TotalMilliseconds:F0} ms, exception {exception?.GetType().Name ?? "none"}");
        return result;
    }

    public async Task<TranslationActionResult> TranslateClipboardAsync(CancellationToken cancellationToken = default)
    {
        if (!await _operationGate.WaitAsync(0, cancellationToken))
            return new(TranslationActionState.Busy, MessageText.Get(MessageKey.TranslationBusy));

        var start = Stopwatch.GetTimestamp();
        // Route starts as "ClipboardOnly" and is replaced with "ClipboardOnly/<read outcome>" once
        // the clipboard has been read.
        var attempt = new TranslationAttempt { Route = "ClipboardOnly" };
        TranslationActionResult result;
        Exception? exception;
        try
        {
            (result, exception) = await GuardAsync(() => TranslateClipboardTextAsync(attempt, cancellationToken), cancellationToken);
        }
        finally { _operationGate.Release(); }
        DiagnosticLog.Write("Translation",
            $"translate-clipboard: provider {attempt.Provider}, target {attempt.TargetLanguage}, source {attempt.SourceLength} chars, read {attempt.Route}, write {attempt.WriteOutcome}, {result.State}, {Stopwatch.GetElapsedTime(start).TotalMilliseconds:F0} ms, exception {exception?.GetType().Name ?? "none"}");
        return result;
    }

    /// <summary>
    /// Catch order matters: the filtered clause catches cancellation of the caller's token, which
    /// the caller treats as the time bound, and reports "took too long"; any other
    /// OperationCanceledException falls to the next clause and reports that nothing changed.
    /// </summary>
    private static async Task<(TranslationActionResult Result, Exception? Exception)> GuardAsync(
        Func<Task<TranslationActionResult>> command, CancellationToken cancellationToken)
    {
        try { return (await command(), null); }
        catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
        {
            return (new(TranslationActionState.Failed, TookTooLongMessage), exception);
        }
        catch (OperationCanceledException exception)
        {
            return (new(TranslationActionState.Failed, MessageText.Get(MessageKey.TranslationCancelledNothingChanged)), exception);
        }
        catch (TranslationProviderException exception)
        {
            // Provider exceptions are expected to carry a user-facing message, which is passed
            // through unchanged.
            return (new(TranslationActionState.Failed, exception.Message), exception);
        }
        catch (HttpRequestException exception)
        {
            // A normalized cloud exception must never expose endpoint, credential, or language payload text.
            return (new(TranslationActionState.Failed, MessageText.Get(MessageKey.CloudTranslationUnavailable)), exception);
        }
        catch (Exception exception)
        {
            // Last-resort mapping; the exception object is still returned so its type name reaches
            // the diagnostic log.
            return (new(TranslationActionState.Failed, MessageText.Get(MessageKey.TranslationFailed)), exception);
        }
    }

    private async Task<TranslationActionResult> TranslateSelectionAsync(InputMarker marker, TranslationAttempt attempt, CancellationToken cancellationToken)
    {
        var settings = GetSettings();
        attempt.Provider = settings.Provider;
        if (!settings.Enabled)
            return new TranslationActionResult(TranslationActionState.Disabled, MessageText.Get(MessageKey.TranslationOff));

        // Whether capture may fall back to the clipboard comes from the settings read at the start
        // of this attempt.
        var capture = await _selectionEditor.CaptureAsync(marker, settings.AllowClipboardFallback, cancellationToken);
        if (!capture.IsCaptured)
            return new TranslationActionResult(capture.State, capture.Message);
        // The null-forgiving operator relies on IsCaptured implying a non-null Selection.
        var selection = capture.Selection!;
        attempt.Route = selection.Route.ToString();

        var source = TranslationTextContract.PrepareSource(selection.Text);
        attempt.SourceLength = source.Length;
        // The 4000 limit applies to the prepared text, not the raw selection;
        // InterfaceFormat.Count formats the number for the current interface language.
        if (source.Length > 4000)
        {
            return new TranslationActionResult(TranslationActionState.InvalidOutput,
                MessageText.Format(MessageKey.TranslationSelectionTooLong,
                    InterfaceFormat.Count(4000,
                        TextCatalog.Language)));
        }

        // Automatic web-page and one-way target rules both resolve before a cloud provider receives text.
        var targetLanguage = ResolveTarget(settings, source, attempt);

        // TranslateAsync returns exactly one of Text or Error, so a null Error means Text is set.
        var translation = await TranslateAsync(source, targetLanguage, settings, cancellationToken);
        if (translation.Error is not null)
            return translation.Error;

        // No provider output becomes visible until this guard has written it and the independent contract
        // has confirmed exactly that selected source was replaced inside the captured source span.
        cancellationToken.ThrowIfCancellationRequested();
        // The direction flag comes from the target language, and the original marker is passed so
        // the editor can refuse if focus or selection moved since capture.
        var write = await _selectionEditor.ReplaceAsync(selection, translation.Text!,
            targetLanguage.IsRightToLeft, settings.UpdateParagraphDirection, marker, cancellationToken);
        attempt.WriteOutcome = write.Outcome.ToString();
        switch (write.Outcome)
        {
            case TranslationWriteOutcome.Confirmed:
                // The Undo record keeps the source, the translation and the source's own direction
                // from IsRightToLeft, plus what the editor actually wrote and where, so a restore
                // can check that same text and location.
                _lastTranslation = new TranslationUndo(selection, source, translation.Text!,
                    IsRightToLeft(source), settings.UpdateParagraphDirection, DateTimeOffset.UtcNow)
                {
                    WrittenText = write.WrittenText,
                    MarkerAfter = write.MarkerAfter,
                    Route = write.Route,
                    DirectionSent = write.DirectionSent,
                    SelectionStart = write.SelectionStart
                };
                // The translated text can legitimately end with punctuation; never infer success from that suffix.
                return new(TranslationActionState.Succeeded, MessageText.Format(MessageKey.TranslationDone, targetLanguage.DisplayName));
            // The editor's Cancelled flag distinguishes a user cancel from a changed selection;
            // the Detail text is shown as is.
            case TranslationWriteOutcome.Refused:
                return new(write.Cancelled ? TranslationActionState.Cancelled : TranslationActionState.SelectionChanged, write.Detail!);
            // After a timeout or an unconfirmed write, the destination's state is uncertain, so
            // any earlier Undo record is dropped.
            case TranslationWriteOutcome.TimedOut:
                _lastTranslation = null;
                return new(TranslationActionState.Failed, write.Detail!);
            default:
                _lastTranslation = null;
                return new(TranslationActionState.Unconfirmed, write.Detail!);
        }
    }

    private async Task<TranslationActionResult> TranslateClipboardTextAsync(TranslationAttempt attempt, CancellationToken cancellationToken)
    {
        var settings = GetSettings();
        attempt.Provider = settings.Provider;
        if (!settings.Enabled)
            return new(TranslationActionState.Disabled, MessageText.Get(MessageKey.TranslationOff));

        // The clipboard read runs on the thread pool; the token only stops the read from starting
        // and does not interrupt one already running.
        var (clipboardRead, clipboardText) = await Task.Run(() =>
        {
            var read = _clipboard.ReadText(out var text);
            return (read, text);
        }, cancellationToken);
        attempt.Route = $"ClipboardOnly/{clipboardRead}";
        if (clipboardRead == ClipboardTextRead.Unavailable)
            return new(TranslationActionState.Failed, TranslationSelectionEditor.ClipboardUnavailableMessage);
        // Whitespace-only clipboard text counts as empty, just like a read that reported Empty.
        if (clipboardRead == ClipboardTextRead.Empty || string.IsNullOrWhiteSpace(clipboardText))
            return new(TranslationActionState.NoSelection, ClipboardEmptyMessage);

        var source = TranslationTextContract.PrepareSource(clipboardText!);
        attempt.SourceLength = source.Length;
        if (source.Length > 4000)
            return new(TranslationActionState.InvalidOutput, MessageText.Format(MessageKey.TranslationClipboardTooLong, InterfaceFormat.Count(4000, TextCatalog.Language)));
        var targetLanguage = ResolveTarget(settings, source, attempt);

        var translation = await TranslateAsync(source, targetLanguage, settings, cancellationToken);
        if (translation.Error is not null)
            return translation.Error;
        cancellationToken.ThrowIfCancellationRequested();

        // A system clipboard task can outlive its wait and cancellation by design. Do not add a second guard once
        // the provider succeeded, because the intentionally non-destructive write can finish after the bound expires.
        var wrote = await Task.Run(() => _clipboard.TrySetText(translation.Text!), CancellationToken.None);
        // These two strings are what the log shows in the write field for the clipboard path.
        attempt.WriteOutcome = wrote ? "Placed" : "Refused";
        return wrote
            ? new(TranslationActionState.Succeeded, MessageText.Format(MessageKey.TranslationCopiedToClipboard, targetLanguage.DisplayName))
            : new(TranslationActionState.Failed, ClipboardWriteFailedMessage);
    }

    /// <summary>
    /// Resolves the concrete target for this source; with an automatic setting, a resolved code
    /// such as "fr" is logged as "fr (automatic)" so the log shows it was chosen from the text.
    /// </summary>
    private static TranslationLanguage ResolveTarget(TranslationSettings settings, string source, TranslationAttempt attempt)
    {
        var targetLanguage = TranslationDirectionPolicy.ResolveTarget(settings.TargetLanguage, source);
        attempt.TargetLanguage = TranslationLanguageCatalog.IsAutomatic(settings.TargetLanguage)
            ? targetLanguage.Code + " (automatic)"
            : targetLanguage.Code;
        return targetLanguage;
    }

    private async Task<(string? Text, TranslationActionResult? Error)> TranslateAsync(string source,
        TranslationLanguage targetLanguage, TranslationSettings settings, CancellationToken cancellationToken)
    {
        string translated;
        try
        {
            // WaitAsync stops the await on cancellation even if the provider ignores the token;
            // the resulting OperationCanceledException is mapped by GuardAsync.
            translated = await _provider.TranslateAsync(source, targetLanguage, settings, cancellationToken)
                .WaitAsync(cancellationToken);
        }
        catch (TranslationModelNotReadyException)
        {
            // The guidance depends on the normalized provider id: "azure" asks for a key, any
            // other id asks for local model setup.
            return (null, new TranslationActionResult(TranslationActionState.ModelNotReady,
                settings.Provider == "azure"
                    ? MessageText.Get(MessageKey.TranslationAddAzureKey)
                    : MessageText.Get(MessageKey.TranslationSetUpLocalModel)));
        }

        // A null result from ValidateAndNormalize means the output was rejected; nothing is
        // written and InvalidOutput is returned.
        var validated = TranslationTextContract.ValidateAndNormalize(source, translated);
        return validated is null
            ? (null, new TranslationActionResult(TranslationActionState.InvalidOutput, MessageText.Get(MessageKey.TranslationUnsafeFormat)))
            : (validated, null);
    }

    /// <summary>
    /// Runs the async undo on the thread pool and blocks the caller until it finishes, so its
    /// continuations never need the calling thread's synchronization context.
    /// </summary>
    public TranslationActionResult UndoLastTranslation()
        // Ctrl+Z is a small text operation. The workflow awaits this seam outside window dispatch, and its
        // deterministic destination-restore path cannot wait for Application.Current.Dispatcher.
        => Task.Run(() => UndoLastTranslationAsync()).GetAwaiter().GetResult();

    public async Task<TranslationActionResult> UndoLastTranslationAsync(CancellationToken cancellationToken = default)
    {
        // The setting and expiry checks run before the gate, so a disabled or stale Undo answers
        // without waiting for a busy translation.
        var settings = GetSettings();
        if (!settings.UndoWithUndoShortcut)
            return new(TranslationActionState.NothingToUndo, MessageText.Get(MessageKey.TranslationUndoOff));
        var translation = _lastTranslation;
        // Expiry uses a strict comparison: a record exactly 15 seconds old can still be undone,
        // one 16 seconds old is cleared and reported as nothing recent.
        if (translation is null || DateTimeOffset.UtcNow - translation.CreatedAt > UndoWindow)
        {
            _lastTranslation = null;
            return new(TranslationActionState.NothingToUndo,
                translation is null ? NoConfirmedTranslationMessage : MessageText.Get(MessageKey.TranslationNothingRecentToUndo));
        }
        // The record was copied into a local before taking the gate, so the restore works on the
        // record that passed the expiry check.
        if (!await _operationGate.WaitAsync(0, cancellationToken))
            return new(TranslationActionState.Busy, MessageText.Get(MessageKey.TranslationBusy));
        try
        {
            var restore = await _selectionEditor.RestoreAsync(translation, settings.AllowClipboardFallback, cancellationToken);
            switch (restore.Outcome)
            {
                // Only an independently read source is a semantic success.
                case TranslationWriteOutcome.Confirmed:
                    _lastTranslation = null;
                    return new(TranslationActionState.Succeeded, RestoredMessage);
                // A Refused restore keeps the record, so Undo can be tried again while the window
                // is still open.
                case TranslationWriteOutcome.Refused:
                    return new(TranslationActionState.SelectionChanged, restore.Detail!);
                case TranslationWriteOutcome.TimedOut:
                    _lastTranslation = null;
                    return new(TranslationActionState.Failed, restore.Detail!);
                default:
                    _lastTranslation = null;
                    return new(TranslationActionState.Unconfirmed, restore.Detail!);
            }
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Decides by the first decisive character: an Arabic-block letter (U+0600 to U+06FF) returns
    /// true, an ASCII Latin letter returns false, and anything else is skipped. For example, "12 "
    /// followed by an Arabic letter gives true, a leading Latin letter gives false, and digits
    /// alone give false.
    /// </summary>
    private static bool IsRightToLeft(string text)
    {
        foreach (var character in text)
        {
            if (character is >= '\u0600' and <= '\u06FF' && char.IsLetter(character)) return true;
            if (character is >= 'A' and <= 'Z' or >= 'a' and <= 'z') return false;
        }
        return false;
    }

    /// <summary>
    /// Disposes the provider it was given and the gate; the selection editor and clipboard are not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _provider.Dispose();
        _operationGate.Dispose();
    }

    /// <summary>
    /// Uses with to build a normalized copy: ids, language code and model alias are resolved
    /// through their catalogs, and a blank Azure region becomes "global" while any other is
    /// trimmed.
    /// </summary>
    private static TranslationSettings Normalize(TranslationSettings settings)
        => settings with
        {
            Provider = TranslationProviderCatalog.Resolve(settings.Provider).Id,
            TargetLanguage = TranslationLanguageCatalog.Resolve(settings.TargetLanguage).Code,
            ModelAlias = TranslationModelCatalog.Resolve(settings.ModelAlias).Alias,
            AzureRegion = string.IsNullOrWhiteSpace(settings.AzureRegion) ? "global" : settings.AzureRegion.Trim(),
        };
}
