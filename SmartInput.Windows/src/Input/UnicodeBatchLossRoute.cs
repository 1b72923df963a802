using System.Diagnostics;
using System.Text;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

/// <summary>
/// The window keyboard input goes to, and whether it is an editor that loses characters sent
/// together: a host console takes Unicode input one batch at a time and drops what
/// follows the first non-ASCII character.
/// </summary>
public static class UnicodeBatchLossRoute
{
    /// <summary>Window classes of the console hosts.</summary>
    private static readonly string[] ConsoleHostClasses =
        ["ConsoleWindowClass", "CASCADIA_HOSTING_WINDOW_CLASS", "PseudoConsoleWindow"];

    /// <summary>Console host processes, matched case-insensitively without ".exe".</summary>
    private static readonly string[] ConsoleHostProcesses = ["conhost", "OpenConsole", "WindowsTerminal"];

    /// <summary>Whether the focused window is a console host.</summary>
    public static bool IsFocused()
    {
        var window = FocusedWindow();
        return window != nint.Zero
            && (ConsoleHostClasses.Contains(ClassNameOf(window), StringComparer.Ordinal)
                || ConsoleHostProcesses.Contains(ProcessNameOf(window), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The focused window of the foreground thread, or the foreground window itself when that
    /// thread reports no focus; zero when there is no foreground window.
    /// </summary>
    public static nint FocusedWindow() => InputInjector.CaptureForegroundLayout().TargetWindow;

    /// <summary>The name of the process owning the window, without ".exe"; empty when it cannot be read.</summary>
    public static string ProcessNameOf(nint window)
    {
        NativeMethods.GetWindowThreadProcessId(window, out uint processId);
        if (processId == 0) return string.Empty;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception x) when (x is ArgumentException or InvalidOperationException)
        {
            return string.Empty;
        }
    }

    /// <summary>The window's class name; empty when it cannot be read.</summary>
    public static string ClassNameOf(nint window)
    {
        var className = new StringBuilder(256);
        return NativeMethods.GetClassName(window, className, className.Capacity) == 0 ? string.Empty : className.ToString();
    }
}
