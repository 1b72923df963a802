using System.Runtime.InteropServices;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

/// <summary>
/// The one way this program sends input: every batch goes through SendInput under one lock, so
/// batches from the hook, worker and UI threads arrive in the order they were sent, and the
/// events not yet seen by the keyboard hook are counted.
/// </summary>
internal static class InjectedInputOrder
{
    /// <summary>
    /// Windows stops waiting for a low-level hook after at most a second, so events sent longer
    /// ago than this have gone by whether or not the hook saw them.
    /// </summary>
    private const long HookTimeoutMilliseconds = 1000;

    private static readonly object Gate = new();
    private static int _ahead;
    private static long _lastSentAt;

    /// <summary>Whether events this program sent have not yet passed the keyboard hook.</summary>
    public static bool InputAhead
    {
        get
        {
            lock (Gate)
            {
                return _ahead > 0 && Environment.TickCount64 - _lastSentAt < HookTimeoutMilliseconds;
            }
        }
    }

    /// <summary>
    /// Sends the batch on the calling thread; the Win32 error of a short batch is left for
    /// <see cref="Marshal.GetLastWin32Error"/>.
    /// </summary>
    /// <returns>How many events Windows accepted.</returns>
    public static uint Send(NativeMethods.INPUT[] inputs)
    {
        lock (Gate)
        {
            uint sent = NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
            // Counted afresh once the earlier events have timed out of the hook's sight.
            if (Environment.TickCount64 - _lastSentAt >= HookTimeoutMilliseconds) _ahead = 0;
            _ahead += (int)sent;
            _lastSentAt = Environment.TickCount64;
            return sent;
        }
    }

    /// <summary>
    /// Called by the keyboard hook for each event it sees.
    /// </summary>
    /// <returns>Whether the event is this program's own input, which is then no longer ahead.</returns>
    public static bool NoteSeenByHook(nint extraInfo)
    {
        if (extraInfo != NativeMethods.SmartInputInjectedInputMarker) return false;
        lock (Gate)
        {
            if (_ahead > 0) _ahead--;
        }
        return true;
    }
}
