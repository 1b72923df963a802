namespace SmartInput.App.Services.Translation;

/// <summary>
/// The editor side of a translation: capture the user's selection, write the translation over
/// it and put the source back. <see cref="TranslationSelectionEditor"/> is the Windows one.
/// </summary>
internal interface ITranslationSelectionEditor
{
    InputMarker CaptureMarker();

    Task<TranslationCapture> CaptureAsync(
        InputMarker marker, bool allowClipboardFallback, CancellationToken cancellationToken);

    Task<TranslationWrite> ReplaceAsync(
        TranslationSelection selection, string replacement, bool rightToLeft,
        bool updateParagraphDirection, InputMarker marker, CancellationToken cancellationToken);

    Task<TranslationWrite> RestoreAsync(
        TranslationUndo translation, bool allowClipboardFallback, CancellationToken cancellationToken);
}
