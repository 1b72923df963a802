using System.Runtime.CompilerServices;

namespace SmartInput.Core.Diagnostics;

/// <summary>A diagnostic record's value copy.</summary>
public readonly record struct FaultEntry(
    FaultSite Site, string TypeName, int HResult, long AtMs);

/// <summary>A copied aggregate over the most recent 64 records.</summary>
public sealed record FaultSummary(
    FaultSite Site, string TypeName, int HResult,
    int Count, long FirstMs, long LastMs);

/// <summary>
/// Keeps the newest compact fault evidence available for the diagnostic log
/// without using a durable logger on a thrashing input loop. A nested
/// low-level catch indexes by an atomic counter; another thread may publish a
/// compact entry at any time. A slot's stamp is cleared while it is rewritten,
/// so a racing copy of a half-written entry is rejected.
/// </summary>
public static class FaultRing
{
    private const int Capacity = 64;
    private static readonly FaultSite[] Sites = new FaultSite[Capacity];
    private static readonly Type?[] Types = new Type?[Capacity];
    private static readonly int[] HResults = new int[Capacity];
    private static readonly long[] Times = new long[Capacity];
    private static readonly long[] Stamps = new long[Capacity];
    /// <summary>
    /// Times are milliseconds since this class was first used, not wall-clock values.
    /// </summary>
    private static readonly long Origin = Environment.TickCount64;
    private static long _next;

    /// <summary>
    /// Number of faults noted since start or the last test reset, capped at
    /// <see cref="int.MaxValue"/>.
    /// </summary>
    public static int Count => (int)Math.Min(int.MaxValue, Interlocked.Read(ref _next));

    public static long Version => Interlocked.Read(ref _next);

    public static void Note(FaultSite site, Exception exception)
    {
        long number = Interlocked.Increment(ref _next);
        // Number 1 goes to slot 0 and 65 goes to slot 0 again, so the newest 64 overwrite the
        // oldest.
        int slot = (int)((number - 1) % Capacity);
        // Zeroing the stamp before the fields change makes a concurrent Snapshot skip this slot
        // until the final stamp is written.
        Volatile.Write(ref Stamps[slot], 0);
        Sites[slot] = site;
        Types[slot] = exception?.GetType();
        HResults[slot] = exception?.HResult ?? 0;
        Times[slot] = Environment.TickCount64 - Origin;
        Volatile.Write(ref Stamps[slot], number);
    }

    /// <summary>Copies complete-looking entries, then rejects any slot
    /// whose generation changed during the copy.</summary>
    public static IReadOnlyList<FaultEntry> Snapshot()
    {
        long latest = Interlocked.Read(ref _next);
        // Only the last 64 numbers can still be in the ring; with 10 faults this scans 1 to 10.
        long first = Math.Max(1, latest - Capacity + 1);
        var entries = new List<FaultEntry>((int)(latest - first + 1));
        for (long number = first; number <= latest; number++)
        {
            int slot = (int)((number - 1) % Capacity);
            if (Volatile.Read(ref Stamps[slot]) != number)
                continue;
            var entry = new FaultEntry(
                Sites[slot], Types[slot]?.FullName ?? "(none)",
                HResults[slot], Times[slot]);
            // A second stamp check drops the copy if a writer took the slot over while the fields
            // were being read.
            if (Volatile.Read(ref Stamps[slot]) == number)
                entries.Add(entry);
        }
        return entries;
    }

    /// <summary>
    /// Entries come in number order, so First and Last give the earliest and latest times in each
    /// group.
    /// </summary>
    public static IReadOnlyList<FaultSummary> Summarize() => Snapshot()
        .GroupBy(entry => (entry.Site, entry.TypeName))
        .Select(group => new FaultSummary(
            group.Key.Site, group.Key.TypeName, group.Last().HResult,
            group.Count(), group.First().AtMs, group.Last().AtMs))
        .ToList();

    internal static void ResetForTests()
    {
        Interlocked.Exchange(ref _next, 0);
        // The stamps are cleared so a Snapshot taken after the reset cannot match stale slots to
        // reused numbers.
        Array.Clear(Stamps);
    }
}
