/*
 * Implements the translation feature without doing any work, and every call completes at once.
 * Credential queries report none, and saving one reports false. Status checks return Unavailable,
 * and each translate call returns Failed with the unavailable message. Undo always reports nothing
 * to undo. Settings are only held in memory, and GetSettings returns whatever UpdateSettings
 * stored last.
 */
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services.Translation;

internal sealed class UnavailableTranslationFeature : ITranslationFeature
{
	/// <summary>
	/// Starts from a default instance; the same object is handed back on each call, not a copy.
	/// </summary>
	private TranslationSettings _settings = new();

	public TranslationSettings GetSettings()
		=> _settings;

	public void UpdateSettings(TranslationSettings settings)
		=> _settings = settings;

	public bool HasCloudCredential()
		=> false;

	public bool SaveCloudCredential(string credential)
		=> false;

	public void DeleteCloudCredential()
	{
	}

	/// <summary>
	/// The cloud test reports the TranslationFailed message, while model checks report
	/// TranslationUnavailable.
	/// </summary>
	public Task<TranslationModelStatus> TestCloudConnectionAsync(CancellationToken cancellationToken = default)
		=> Task.FromResult(new TranslationModelStatus(TranslationModelState.Unavailable, MessageText.Get(MessageKey.TranslationFailed)));

	public Task<TranslationModelStatus> CheckModelAsync(CancellationToken cancellationToken = default)
		=> Task.FromResult(new TranslationModelStatus(TranslationModelState.Unavailable, MessageText.Get(MessageKey.TranslationUnavailable)));

	/// <summary>
	/// Setup downloads nothing and never reports progress; it only repeats the Unavailable check.
	/// </summary>
	public Task<TranslationModelStatus> SetupModelAsync(IProgress<float>? progress = null, CancellationToken cancellationToken = default)
		=> CheckModelAsync(cancellationToken);

	public Task<TranslationActionResult> TranslateSelectedTextAsync(CancellationToken cancellationToken = default)
		=> Task.FromResult(new TranslationActionResult(TranslationActionState.Failed, MessageText.Get(MessageKey.TranslationUnavailable)));

	/// <summary>
	/// The marker and clipboard variants ignore their extra input and return the same Failed
	/// result.
	/// </summary>
	public Task<TranslationActionResult> TranslateSelectedTextAsync(InputMarker marker, CancellationToken cancellationToken = default)
		=> TranslateSelectedTextAsync(cancellationToken);

	public Task<TranslationActionResult> TranslateClipboardAsync(CancellationToken cancellationToken = default)
		=> TranslateSelectedTextAsync(cancellationToken);

	public Task<TranslationActionResult> UndoLastTranslationAsync(CancellationToken cancellationToken = default)
		=> Task.FromResult(UndoLastTranslation());

	public TranslationActionResult UndoLastTranslation()
		=> new(TranslationActionState.NothingToUndo, MessageText.Get(MessageKey.NoTranslationToUndo));

	/// <summary>
	/// Nothing is held that needs releasing.
	/// </summary>
	public void Dispose()
	{
	}
}
