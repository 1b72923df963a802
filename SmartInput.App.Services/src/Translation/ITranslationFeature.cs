using SmartInput.Core.Settings;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// Translation as the app offers it: its settings, the cloud key, the local model, translating
/// the selection or the clipboard, and undoing the last translation.
/// <see cref="TranslationFeature"/> is the working one, <see cref="UnavailableTranslationFeature"/>
/// the one used when translation cannot run.
/// </summary>
public interface ITranslationFeature : IDisposable
{
    TranslationSettings GetSettings();

    void UpdateSettings(TranslationSettings settings);

    bool HasCloudCredential();

    bool SaveCloudCredential(string credential);

    void DeleteCloudCredential();

    Task<TranslationModelStatus> TestCloudConnectionAsync(CancellationToken cancellationToken = default);

    Task<TranslationModelStatus> CheckModelAsync(CancellationToken cancellationToken = default);

    Task<TranslationModelStatus> SetupModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default);

    Task<TranslationActionResult> TranslateSelectedTextAsync(CancellationToken cancellationToken = default);

    Task<TranslationActionResult> TranslateSelectedTextAsync(InputMarker marker, CancellationToken cancellationToken = default);

    Task<TranslationActionResult> TranslateClipboardAsync(CancellationToken cancellationToken = default);

    Task<TranslationActionResult> UndoLastTranslationAsync(CancellationToken cancellationToken = default);

    TranslationActionResult UndoLastTranslation();
}
