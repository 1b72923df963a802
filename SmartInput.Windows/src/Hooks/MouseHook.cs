using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Hooks;

/// <summary>
/// The low-level mouse hook: reports every button press, which may move the caret or the focus.
/// It never swallows a mouse event.
/// </summary>
public sealed class MouseHook : IDisposable
{
    private readonly Action _buttonDown;
    private readonly HookThread _thread;

    /// <param name="buttonDown">Called on the hook's thread for each button press, before the press goes on.</param>
    public MouseHook(Action buttonDown)
    {
        _buttonDown = buttonDown;
        _thread = new HookThread(NativeMethods.WhMouseLl, "Mouse hook", Handle);
    }

    private bool Handle(nint message, nint data)
    {
        if ((uint)message is NativeMethods.WmLbuttondown or NativeMethods.WmRbuttondown
            or NativeMethods.WmMbuttondown or NativeMethods.WmXbuttondown)
            _buttonDown();
        return false;
    }

    public void Dispose() => _thread.Dispose();
}
