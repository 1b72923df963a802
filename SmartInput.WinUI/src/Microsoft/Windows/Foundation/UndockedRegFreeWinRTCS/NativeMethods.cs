/*
 * Declares a P/Invoke binding to the Windows App Runtime DLL's WindowsAppRuntime_EnsureIsLoaded
 * export, returning its int result.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    /// <summary>
    /// ExactSpelling binds this exact export name, with no A or W suffix probing.
    /// </summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
