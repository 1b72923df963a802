/*
 * Holds one translation's cancellation scope: its Token fires when the client cancels or the time
 * limit elapses, and CancelledByClient and TimedOut tell which happened. Dispose frees the gate's
 * slot and then releases all three token sources.
 */
namespace SmartInput.App.Services.Translation;

internal sealed class TranslationRun : IDisposable
{
	private readonly TranslationRunGate _gate;
	private readonly CancellationTokenSource _client = new();
	private readonly CancellationTokenSource _timeLimit;
	private readonly CancellationTokenSource _linked;
	private bool _disposed;

	internal TranslationRun(TranslationRunGate gate, int command, TimeSpan timeLimit)
	{
		_gate = gate;
		Command = command;
		_timeLimit = new CancellationTokenSource(timeLimit);
		// Linking the two sources lets a single token cover both the client cancel and the
		// timeout.
		_linked = CancellationTokenSource.CreateLinkedTokenSource(_timeLimit.Token, _client.Token);
	}

	public int Command { get; }

	public CancellationToken Token => _linked.Token;

	public bool CancelledByClient => _client.IsCancellationRequested;

	public bool TimedOut => _timeLimit.IsCancellationRequested;

	public void Cancel()
	{
		if (_disposed)
		{
			return;
		}

		// Cancel can race with Dispose on another thread, so an already-disposed source is
		// ignored.
		try
		{
			_client.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// A client cancel wins: if the client cancelled and the result is Cancelled or TimedOut, the
	/// client message is shown even when the time limit also passed.
	/// </summary>
	public string Describe(TranslationActionResult result)
		=> CancelledByClient &&
			result.State is TranslationActionState.Cancelled or TranslationActionState.TimedOut
			? TranslationFeature.CancelledByClientMessage
			: result.Message;

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		// End frees the gate's slot only when this run is the current one.
		_gate.End(this);
		_linked.Dispose();
		_client.Dispose();
		_timeLimit.Dispose();
	}
}
