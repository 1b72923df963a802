using SmartInput.Core.Environments;

namespace SmartInput.Windows.Environments;

/// <summary>
/// The latest typing-environment snapshot and its changes, as the typing controller reads them.
/// </summary>
public interface ITypingEnvironmentSource
{
    TypingEnvironmentSnapshot Current { get; }
    event EventHandler<TypingEnvironmentSnapshot>? SnapshotChanged;
}

/// <summary>
/// Hints that the foreground window or the focused element may have changed.
/// </summary>
public interface IForegroundSignalSource
{
    event EventHandler? FocusHintChanged;
}

/// <summary>
/// Whether the user's desktop session can be observed (not locked or disconnected).
/// </summary>
public interface ISessionStateSource
{
    SessionAvailability Current { get; }
    event EventHandler<SessionAvailability>? SessionStateChanged;

    /// <summary>Reads the state again and raises SessionStateChanged if it changed.</summary>
    void Refresh();
}

/// <summary>
/// Available while the session is connected to its console or remote client and unlocked.
/// </summary>
public enum SessionAvailability
{
    Available,
    Unavailable
}
