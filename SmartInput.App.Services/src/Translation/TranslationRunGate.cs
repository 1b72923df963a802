/*
 * Allows at most one TranslationRun at a time. Begin installs a run atomically or returns null,
 * and the run's Dispose clears it through End. RunningChanged fires with the run on start and with
 * null on end.
 */
using System.Threading;

namespace SmartInput.App.Services.Translation;

internal sealed class TranslationRunGate
{
	private TranslationRun? _current;

	public event Action<TranslationRun?>? RunningChanged;

	public TranslationRun? Current => Volatile.Read(ref _current);

	public bool IsRunning => Current is not null;

	public TranslationRun? Begin(int command, TimeSpan timeLimit)
	{
		var run = new TranslationRun(this, command, timeLimit);
		// When the slot is taken, the new run is disposed; its End does nothing because it never
		// became current.
		if (Interlocked.CompareExchange(ref _current, run, null) is not null)
		{
			run.Dispose();
			return null;
		}

		RunningChanged?.Invoke(run);
		return run;
	}

	public bool CancelCurrent()
	{
		var run = Current;
		if (run is null)
		{
			return false;
		}

		run.Cancel();
		return true;
	}

	internal void End(TranslationRun run)
	{
		// The compare-and-clear keeps a stale run from clearing a newer one and raising a second
		// event.
		if (Interlocked.CompareExchange(ref _current, null, run) == run)
		{
			RunningChanged?.Invoke(null);
		}
	}
}
