using System;
using System.Diagnostics;
using System.Linq;

namespace SmartInput.App.Services;

/// <summary>
/// Callback time is the one measurement the hook's contract is about: Windows
/// removes a low-level hook that does not return within
/// <c>LowLevelHooksTimeout</c>. A handful of counters and a bucket array of
/// longs are enough to see the distribution without a profiler attached.
/// </summary>
internal sealed class HookTimingStats
{
    private readonly object _gate = new();
    /// <summary>
    /// There is one bucket per limit, plus a final bucket for anything above the last limit.
    /// </summary>
    private readonly long[] _buckets = new long[BucketLimits.Length + 1];
    private long _count;
    private double _totalMilliseconds;
    private double _maxMilliseconds;

    private static readonly double[] BucketLimits = { 0.1, 0.5, 1.0, 2.0, 5.0, 10.0, 50.0, 100.0, 300.0 };

    public void Record(TimeSpan duration)
    {
        var milliseconds = duration.TotalMilliseconds;
        lock (_gate)
        {
            _count++;
            _totalMilliseconds += milliseconds;
            if (milliseconds > _maxMilliseconds)
            {
                _maxMilliseconds = milliseconds;
            }

            var index = 0;
            // Each limit is inclusive. For example, 0.5 ms goes to "<=0.5", 0.7 ms goes to index 2
            // ("<=1"), and 400 ms goes to the overflow bucket.
            while (index < BucketLimits.Length && milliseconds > BucketLimits[index])
            {
                index++;
            }

            _buckets[index]++;
        }
    }

    public long Count
    {
        get
        {
            lock (_gate)
            {
                return _count;
            }
        }
    }

    public double MeanMilliseconds
    {
        get
        {
            lock (_gate)
            {
                // With no calls the mean is 0 rather than NaN.
                return _count == 0 ? 0 : _totalMilliseconds / _count;
            }
        }
    }

    public double MaxMilliseconds
    {
        get
        {
            lock (_gate)
            {
                return _maxMilliseconds;
            }
        }
    }

    /// <summary>The smallest bucket bound below which at least
    /// <paramref name="fraction"/> of calls fell; an upper bound on the true
    /// percentile, which is the conservative direction for a deadline.</summary>
    public double PercentileUpperBoundMilliseconds(double fraction)
    {
        lock (_gate)
        {
            return PercentileUnlocked(fraction);
        }
    }

    public string Describe()
    {
        lock (_gate)
        {
            var mean = _count == 0 ? 0 : _totalMilliseconds / _count;
            var buckets = string.Join(" ", _buckets.Select((count, index) =>
                index < BucketLimits.Length
                    ? FormattableString.Invariant($"<={BucketLimits[index]}ms:{count}")
                    : FormattableString.Invariant($">{BucketLimits[^1]}ms:{count}")));
            // Invariant formatting keeps a dot as the decimal separator under any culture.
            return FormattableString.Invariant(
                $"calls={_count} mean={mean:0.000}ms p99<={PercentileUnlocked(0.99):0.###}ms max={_maxMilliseconds:0.000}ms [{buckets}]");
        }
    }

    private double PercentileUnlocked(double fraction)
    {
        if (_count == 0)
        {
            return 0;
        }

        long seen = 0;
        for (var index = 0; index < _buckets.Length; index++)
        {
            seen += _buckets[index];
            // Example: 100 calls in buckets 60, 30, 9, 1. The running total reaches 99 at index 2,
            // so p99 is reported as 1.0 ms.
            if (seen >= fraction * _count)
            {
                // The overflow bucket has no upper limit, so the observed maximum stands in for
                // it.
                return index < BucketLimits.Length ? BucketLimits[index] : _maxMilliseconds;
            }
        }

        // This is reachable only when fraction exceeds 1, because the buckets sum to the count.
        return _maxMilliseconds;
    }

    /// <summary>
    /// This returns raw Stopwatch ticks, not milliseconds.
    /// </summary>
    public static long Timestamp() => Stopwatch.GetTimestamp();
}
