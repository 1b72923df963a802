/*
 * Forwards every translation call to one of two providers, picked per call from settings.Provider,
 * so switching providers in settings takes effect on the next call without rebuilding anything.
 * Cloud credential and connection-test calls skip that choice and always go to the azure provider.
 * Each provider is built from its factory only on first use and then reused, and Dispose releases
 * only those that were built.
 */
using SmartInput.Core.Settings;

namespace SmartInput.App.Services.Translation;

internal sealed class TranslationProviderRouter : ITranslationProvider
{
	private readonly Lazy<ITranslationProvider> _local;
	private readonly Lazy<ITranslationProvider> _azure;

	public TranslationProviderRouter(
		Func<ITranslationProvider> localFactory,
		Func<ITranslationProvider> azureFactory)
	{
		// ExecutionAndPublication runs each factory at most once even when several threads ask for
		// the provider at the same moment.
		_local = new Lazy<ITranslationProvider>(localFactory, LazyThreadSafetyMode.ExecutionAndPublication);
		_azure = new Lazy<ITranslationProvider>(azureFactory, LazyThreadSafetyMode.ExecutionAndPublication);
	}

	public Task<TranslationModelStatus> CheckModelAsync(TranslationSettings settings, CancellationToken cancellationToken)
		=> Resolve(settings).CheckModelAsync(settings, cancellationToken);

	public Task<TranslationModelStatus> DownloadModelAsync(
		TranslationSettings settings,
		IProgress<float>? progress,
		CancellationToken cancellationToken)
		=> Resolve(settings).DownloadModelAsync(settings, progress, cancellationToken);

	public Task WarmUpAsync(TranslationSettings settings, CancellationToken cancellationToken)
		=> Resolve(settings).WarmUpAsync(settings, cancellationToken);

	public Task<string> TranslateAsync(
		string text,
		TranslationLanguage targetLanguage,
		TranslationSettings settings,
		CancellationToken cancellationToken)
		=> Resolve(settings).TranslateAsync(text, targetLanguage, settings, cancellationToken);

	/// <summary>
	/// Credential calls go straight to the azure provider, so they create it even while settings
	/// select the local one.
	/// </summary>
	public bool HasCloudCredential()
		=> _azure.Value.HasCloudCredential();

	public bool SaveCloudCredential(string credential)
		=> _azure.Value.SaveCloudCredential(credential);

	public void DeleteCloudCredential()
		=> _azure.Value.DeleteCloudCredential();

	public Task<TranslationModelStatus> TestCloudConnectionAsync(TranslationSettings settings, CancellationToken cancellationToken)
		=> _azure.Value.TestCloudConnectionAsync(settings, cancellationToken);

	public void Dispose()
	{
		// IsValueCreated is checked so that disposing never constructs a provider only to throw it
		// away.
		if (_azure.IsValueCreated)
		{
			_azure.Value.Dispose();
		}

		if (_local.IsValueCreated)
		{
			_local.Value.Dispose();
		}
	}

	/// <summary>
	/// Only "azure", in any letter case, selects the cloud provider; "local", an empty, null or
	/// unknown value all fall back to local.
	/// </summary>
	private ITranslationProvider Resolve(TranslationSettings settings)
		=> string.Equals(settings.Provider, "azure", StringComparison.OrdinalIgnoreCase)
			? _azure.Value
			: _local.Value;
}
