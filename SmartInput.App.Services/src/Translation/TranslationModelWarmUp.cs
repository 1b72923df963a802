using System.Diagnostics;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;

namespace SmartInput.App.Services.Translation;

/// <summary>Loads the local model in the background when it's switched on.
/// Watches the settings rather than knowing about settings windows.</summary>
internal sealed class TranslationModelWarmUp : IDisposable
{
	private readonly ITranslationProvider _provider;
	private readonly Func<TranslationSettings> _getSettings;
	private readonly Func<Func<Task>, Task> _schedule;
	private readonly object _gate = new();

	private string? _warmedAlias;
	private CancellationTokenSource? _cancellation;
	private Task? _pending;
	private bool _disposed;

	public TranslationModelWarmUp(
		ITranslationProvider provider,
		Func<TranslationSettings> getSettings,
		Func<Func<Task>, Task>? schedule = null)
	{
		_provider = provider;
		_getSettings = getSettings;
		// A caller-supplied scheduler replaces the thread-pool default.
		_schedule = schedule ?? (work => Task.Run(work));
	}

	public static bool IsWanted(TranslationSettings settings)
		=> settings.Enabled && settings.WarmUpLocalModel &&
			string.Equals(settings.Provider, "local", StringComparison.OrdinalIgnoreCase);

	// Just the latest one: two loads shouldn't run anyway.
	internal Task? Pending
	{
		get
		{
			lock (_gate)
			{
				return _pending;
			}
		}
	}

	public bool Apply()
	{
		// Read before taking the lock, so the settings callback never runs while _gate is held.
		var settings = _getSettings();

		CancellationTokenSource cancellation;
		lock (_gate)
		{
			if (_disposed)
			{
				return false;
			}

			if (!IsWanted(settings))
			{
				// Don't evict: "turned off warm-up" shouldn't mean "unloaded the model mid-translation".
				_warmedAlias = null;
				_cancellation?.Cancel();
				_cancellation = null;
				return false;
			}

			if (string.Equals(_warmedAlias, settings.ModelAlias, StringComparison.OrdinalIgnoreCase))
			{
				// Already loaded or loading; settings changed in other ways (hotkey, tray, …).
				return false;
			}

			// Recorded before the load finishes, so repeated Apply calls for the same alias don't
			// start a second load.
			_warmedAlias = settings.ModelAlias;
			_cancellation?.Cancel();
			// Captured in a local, so the lambda keeps this load's token after _cancellation is
			// replaced by a later Apply.
			cancellation = _cancellation = new CancellationTokenSource();
			_pending = _schedule(() => LoadAsync(settings, cancellation.Token));
			return true;
		}
	}

	/// <summary>
	/// Catches every exception from the warm-up, so the scheduled task completes normally. The
	/// outcome and elapsed time go to the log.
	/// </summary>
	private async Task LoadAsync(TranslationSettings settings, CancellationToken cancellationToken)
	{
		var outcome = "loaded";
		Exception? failure = null;
		var timer = Stopwatch.GetTimestamp();
		try
		{
			await _provider.WarmUpAsync(settings, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			outcome = "cancelled";
		}
		catch (Exception exception)
		{
			failure = exception;
			outcome = "failed";
		}

		DiagnosticLog.Write(
			"Translation",
			$"warm-up: {outcome}, provider {settings.Provider}, {Stopwatch.GetElapsedTime(timer).TotalMilliseconds:F0} ms, exception {failure?.GetType().Name ?? "none"}");
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;
			// Cancel and dispose only; the model itself is left loaded.
			_cancellation?.Cancel();
			_cancellation?.Dispose();
			_cancellation = null;
		}
	}
}
