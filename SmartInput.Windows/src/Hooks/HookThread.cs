using System.ComponentModel;
using System.Runtime.InteropServices;
using SmartInput.Windows.Interop;
using static SmartInput.Windows.Environments.Interop.EnvironmentNativeMethods;

namespace SmartInput.Windows.Hooks;

/// <summary>
/// A low-level hook on a thread of its own: Windows calls a low-level hook through the message
/// loop of the thread that installed it, so this thread installs it, pumps its messages and
/// removes it when disposed.
/// </summary>
internal sealed class HookThread : IDisposable
{
    // Kept in a field so the collector does not free the delegate Windows calls back.
    private readonly NativeMethods.LowLevelHookProc _callback;
    private readonly Func<nint, nint, bool> _handle;
    private uint _threadId;

    /// <param name="hookType">WH_KEYBOARD_LL or WH_MOUSE_LL.</param>
    /// <param name="handle">Called with the message and the event's data; true swallows the event.</param>
    public HookThread(int hookType, string name, Func<nint, nint, bool> handle)
    {
        _handle = handle;
        _callback = Callback;
        var installed = new TaskCompletionSource<int>();
        var thread = new Thread(() => Run(hookType, installed)) { IsBackground = true, Name = name, Priority = ThreadPriority.Highest };
        thread.Start();
        // A hook that could not be installed fails the construction.
        var error = installed.Task.GetAwaiter().GetResult();
        if (error != 0)
            throw new Win32Exception(error);
    }

    private void Run(int hookType, TaskCompletionSource<int> installed)
    {
        _threadId = GetCurrentThreadId();
        var hook = NativeMethods.SetWindowsHookEx(hookType, _callback, NativeMethods.GetModuleHandle(null), 0);
        installed.SetResult(hook == 0 ? Marshal.GetLastPInvokeError() : 0);
        // The hook's calls arrive while this thread waits for messages; WM_QUIT from Dispose ends
        // the loop.
        while (hook != 0 && GetMessage(out _, 0, 0, 0) > 0)
        {
        }
        if (hook != 0)
            NativeMethods.UnhookWindowsHookEx(hook);
    }

    // A negative code must go straight on, unlooked at.
    private nint Callback(int code, nint wParam, nint lParam)
        => code >= 0 && _handle(wParam, lParam) ? 1 : NativeMethods.CallNextHookEx(0, code, wParam, lParam);

    public void Dispose() => PostThreadMessage(_threadId, WmQuit, 0, 0);
}
