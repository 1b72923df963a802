/*
 * Remembers the last text sample and its identity key, and judges each new sample against it. A
 * differing sample is Unstable only when the prior one is still comparable. Change events counted
 * by NoteChangeEvent are checked against the count recorded at the prior sample to tell whether
 * any arrived in between. Every member takes the same lock.
 */
namespace SmartInput.EnvironmentProbe;

using SmartInput.Core.Environments;

public readonly record struct ContextObservationVerdict(
    ContextHealth Health,
    bool ChangeEventSincePriorRead,
    bool PriorSampleComparable);

public sealed class ContextChangeTracker
{
    private readonly TimeProvider _clock;
    private readonly TimeSpan _retention;
    private readonly object _gate = new();

    private string? _priorSample;
    private string? _priorIdentityKey;
    private long _priorSampleTimestamp;
    private long _changeEventCount;
    private long _changeEventCountAtPriorSample;

    public ContextChangeTracker(TimeSpan retention, TimeProvider? clock = null)
    {
        _retention = retention;
        _clock = clock ?? TimeProvider.System;
    }

    public void NoteChangeEvent()
    {
        lock (_gate)
        {
            _changeEventCount++;
        }
    }

    public long ChangeEventCount
    {
        get
        {
            lock (_gate)
            {
                return _changeEventCount;
            }
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            ClearSample();
        }
    }

    public bool HasRetainedSample
    {
        get
        {
            lock (_gate)
            {
                return _priorSample is not null;
            }
        }
    }

    /// <summary>
    /// The prior sample is comparable only when it exists, its key matches ordinally and its age is
    /// at most the retention. With retention 2 s: Observe("a","hi"), then a change event, then
    /// Observe("a","hi") 1 s later gives Stable with a change event, while "ho" gives Unstable. The
    /// new sample replaces the old one even when not comparable.
    /// </summary>
    public ContextObservationVerdict Observe(string identityKey, string sampleText)
    {
        ArgumentNullException.ThrowIfNull(identityKey);
        ArgumentNullException.ThrowIfNull(sampleText);

        lock (_gate)
        {
            long now = _clock.GetTimestamp();
            bool priorSampleComparable =
                _priorSample is not null &&
                string.Equals(_priorIdentityKey, identityKey, StringComparison.Ordinal) &&
                _clock.GetElapsedTime(_priorSampleTimestamp, now) <= _retention;

            bool changeEventSincePriorRead = _changeEventCount != _changeEventCountAtPriorSample;

            ContextHealth health = ContextHealth.Stable;
            if (priorSampleComparable && !string.Equals(_priorSample, sampleText, StringComparison.Ordinal))
            {
                health = ContextHealth.Unstable;
            }

            _priorSample = sampleText;
            _priorIdentityKey = identityKey;
            _priorSampleTimestamp = now;
            _changeEventCountAtPriorSample = _changeEventCount;

            return new ContextObservationVerdict(health, priorSampleComparable && changeEventSincePriorRead, priorSampleComparable);
        }
    }

    private void ClearSample()
    {
        _priorSample = null;
        _priorIdentityKey = null;
        _changeEventCountAtPriorSample = _changeEventCount;
    }
}
