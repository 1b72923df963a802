using SmartInput.Core.Environments;

namespace SmartInput.Windows.Environments;

/// <summary>
/// Holds the observer's current snapshot and tells subscribers of each one published. The
/// observer serializes its publishes, so the store itself does no ordering.
/// </summary>
internal sealed class EnvironmentSnapshotStore
{
    private volatile TypingEnvironmentSnapshot _current;

    public EnvironmentSnapshotStore(TypingEnvironmentSnapshot initial) => _current = initial;

    public TypingEnvironmentSnapshot Current => _current;

    public event EventHandler<TypingEnvironmentSnapshot>? Changed;

    public void Publish(TypingEnvironmentSnapshot snapshot)
    {
        _current = snapshot;
        Changed?.Invoke(this, snapshot);
    }
}
