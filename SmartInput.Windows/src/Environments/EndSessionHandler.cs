using SmartInput.Windows.Environments.Interop;
using static SmartInput.Windows.Environments.Interop.EnvironmentNativeMethods;

namespace SmartInput.Windows.Environments;

/// <summary>
/// Lets Windows end the app cleanly: agrees to WM_QUERYENDSESSION on the main window and, when
/// WM_ENDSESSION confirms the end, calls back with who ends it — "installer" for a Restart
/// Manager close request (ENDSESSION_CLOSEAPP), "logoff" or "shutdown".
/// </summary>
public sealed class EndSessionHandler
{
    private readonly nint _window;
    private readonly Action<string> _onEnd;
    // Kept in a field so the collector does not free the delegate Windows calls back.
    private readonly SubclassProc _subclass;

    public EndSessionHandler(nint windowHandle, Action<string> onEnd)
    {
        _window = windowHandle;
        _onEnd = onEnd;
        _subclass = WindowProc;
        SetWindowSubclass(_window, _subclass, 1, 0);
    }

    /// <summary>
    /// Asks the window to close as the Restart Manager does; true when the app agreed.
    /// </summary>
    public bool RequestCloseApp()
    {
        var agreed = SendMessage(_window, WmQueryEndSession, 0, (nint)EndSessionCloseApp) != 0;
        if (agreed)
            SendMessage(_window, WmEndSession, 1, (nint)EndSessionCloseApp);
        return agreed;
    }

    /// <summary>
    /// Asks Windows to start the app again with these arguments when an update or a restart of
    /// Windows ends it (and after a crash or hang, as the default flags allow).
    /// </summary>
    public static bool RegisterApplicationRestart(string commandLine) =>
        EnvironmentNativeMethods.RegisterApplicationRestart(commandLine, 0) == 0;

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam, nuint subclassId, nuint refData)
    {
        switch (message)
        {
            case WmQueryEndSession:
                return 1;
            case WmEndSession when wParam != 0:
                var flags = (long)lParam;
                _onEnd((flags & EndSessionCloseApp) != 0 ? "installer"
                    : (flags & EndSessionLogoff) != 0 ? "logoff" : "shutdown");
                return 0;
            case WmNcDestroy:
                // A subclass must be removed before its window is gone.
                RemoveWindowSubclass(hwnd, _subclass, subclassId);
                break;
        }
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }
}
