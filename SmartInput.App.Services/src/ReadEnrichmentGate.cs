/*
 * Counting gate that limits concurrent holders: TryEnter claims a slot or returns false once Limit
 * is reached, and each successful TryEnter needs one matching Exit.
 */
using System.Threading;

namespace SmartInput.App.Services;

internal sealed class ReadEnrichmentGate(int limit)
{
    private int pending;
    public int Limit { get; } = limit;
    public int Pending => Volatile.Read(ref pending);
    public static ReadEnrichmentGate Shared { get; } = new(2);
    public bool TryEnter()
    {
        while (true)
        {
            var current = Volatile.Read(ref pending);
            if (current >= Limit) return false;
            // If another thread changed the count between the read and the swap, the loop re-reads
            // and retries, so increments never push Pending past Limit.
            if (Interlocked.CompareExchange(ref pending, current + 1, current) == current) return true;
        }
    }
    public void Exit() => Interlocked.Decrement(ref pending);
}
