using SmartInput.Core.Settings;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// One way of translating text: the on-device model (<see cref="FoundryLocalTranslationProvider"/>),
/// Azure Translator (<see cref="AzureTranslationProvider"/>), or the router that picks between them
/// per call (<see cref="TranslationProviderRouter"/>).
/// </summary>
internal interface ITranslationProvider : IDisposable
{
    Task<TranslationModelStatus> CheckModelAsync(TranslationSettings settings, CancellationToken cancellationToken);

    /// <summary>Makes the model ready, reporting progress from 0 to 100.</summary>
    Task<TranslationModelStatus> DownloadModelAsync(
        TranslationSettings settings, IProgress<float>? progress, CancellationToken cancellationToken);

    Task WarmUpAsync(TranslationSettings settings, CancellationToken cancellationToken);

    /// <summary>The translation, unchecked; throws <see cref="TranslationModelNotReadyException"/>
    /// when the model or key is missing and <see cref="TranslationProviderException"/> with a
    /// message for the user when the service refuses.</summary>
    Task<string> TranslateAsync(
        string text, TranslationLanguage targetLanguage, TranslationSettings settings, CancellationToken cancellationToken);

    Task<TranslationModelStatus> TestCloudConnectionAsync(TranslationSettings settings, CancellationToken cancellationToken);

    bool HasCloudCredential();

    bool SaveCloudCredential(string credential);

    void DeleteCloudCredential();
}
