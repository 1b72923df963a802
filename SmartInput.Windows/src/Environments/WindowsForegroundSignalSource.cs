using System.ComponentModel;
using System.Runtime.InteropServices;
using static SmartInput.Windows.Environments.Interop.EnvironmentNativeMethods;

namespace SmartInput.Windows.Environments;

/// <summary>
/// Raises a focus hint on every foreground-window and focus WinEvent of the desktop. The hooks
/// live on a thread of their own, which pumps their messages and removes them when disposed.
/// </summary>
public sealed class WindowsForegroundSignalSource : IForegroundSignalSource, IDisposable
{
    // Kept in a field so the collector does not free the delegate Windows calls back.
    private readonly WinEventProc _callback;
    private uint _threadId;

    public event EventHandler? FocusHintChanged;

    public WindowsForegroundSignalSource()
    {
        _callback = (_, _, _, _, _, _, _) => FocusHintChanged?.Invoke(this, EventArgs.Empty);
        var installed = new TaskCompletionSource<int>();
        var thread = new Thread(() => Run(installed)) { IsBackground = true, Name = "Focus hints" };
        thread.Start();
        // A hook that could not be installed fails the construction.
        var error = installed.Task.GetAwaiter().GetResult();
        if (error != 0)
            throw new Win32Exception(error);
    }

    private void Run(TaskCompletionSource<int> installed)
    {
        _threadId = GetCurrentThreadId();
        var foreground = SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, _callback, 0, 0, WinEventOutOfContext);
        var error = foreground == 0 ? Marshal.GetLastPInvokeError() : 0;
        var focus = SetWinEventHook(EventObjectFocus, EventObjectFocus, 0, _callback, 0, 0, WinEventOutOfContext);
        if (error == 0 && focus == 0)
            error = Marshal.GetLastPInvokeError();
        installed.SetResult(error);
        // Out-of-context WinEvents are delivered while this thread waits for messages; WM_QUIT
        // from Dispose ends the loop.
        while (error == 0 && GetMessage(out _, 0, 0, 0) > 0)
        {
        }
        if (foreground != 0)
            UnhookWinEvent(foreground);
        if (focus != 0)
            UnhookWinEvent(focus);
    }

    public void Dispose() => PostThreadMessage(_threadId, WmQuit, 0, 0);
}
