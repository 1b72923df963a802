using System.Runtime.InteropServices;
using Microsoft.Win32;
using static SmartInput.Windows.Environments.Interop.EnvironmentNativeMethods;

namespace SmartInput.Windows.Environments;

/// <summary>
/// The current session's availability from Remote Desktop Services (WTSSessionInfoEx), read
/// again on every session switch (lock, unlock, connect, disconnect) and on each Refresh.
/// </summary>
internal sealed class WindowsSessionStateSource : ISessionStateSource, IDisposable
{
    private readonly object _gate = new();
    private SessionAvailability _current = SessionAvailability.Available;

    public event EventHandler<SessionAvailability>? SessionStateChanged;

    public WindowsSessionStateSource()
    {
        Refresh();
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    public SessionAvailability Current { get { lock (_gate) return _current; } }

    public void Refresh()
    {
        // A failed query keeps the last known state.
        if (!WTSQuerySessionInformation(0, WtsCurrentSession, WtsSessionInfoEx, out var buffer, out _))
            return;
        SessionAvailability availability;
        try
        {
            // WTSINFOEX: Level, then (8-byte aligned) WTSINFOEX_LEVEL1 { SessionId, SessionState, SessionFlags }.
            availability = From(Marshal.ReadInt32(buffer, 12), Marshal.ReadInt32(buffer, 16));
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
        lock (_gate)
        {
            if (availability == _current)
                return;
            _current = availability;
        }
        SessionStateChanged?.Invoke(this, availability);
    }

    /// <summary>Available only for an active (connected) session that is not locked.</summary>
    internal static SessionAvailability From(int connectState, int sessionFlags) =>
        connectState == WtsActive && sessionFlags != WtsSessionStateLock
            ? SessionAvailability.Available
            : SessionAvailability.Unavailable;

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e) => Refresh();

    public void Dispose() => SystemEvents.SessionSwitch -= OnSessionSwitch;
}
