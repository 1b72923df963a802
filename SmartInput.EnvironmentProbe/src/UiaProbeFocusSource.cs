/*
 * Supplies the probe with the desktop's focused UI Automation element and with window-root
 * handles, using one automation instance created in the constructor and released in Dispose. The
 * constructor tries to turn off automatic focus setting and to apply the connection and
 * transaction timeouts from the options, ignoring COM errors if they are rejected. Window handles
 * travel as ints, with 0 meaning none in both directions.
 */
using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Real desktop focus source. It never reads field text values.</summary>
public sealed class UiaProbeFocusSource : IProbeFocusSource, IDisposable
{
    private readonly IUIAutomation2 _automation;
    private readonly EnvironmentObservationOptions _options;
    private const uint GaRoot = 2;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    public UiaProbeFocusSource(EnvironmentObservationOptions options)
    {
        _options = options;
        _automation = new CUIAutomation8Class();
        try
        {
            _automation.AutoSetFocus = 0;
        }
        catch (COMException)
        {
            // Best-effort: disable automatic focus acquisition for the observed component.
        }
        try
        {
            // Both timeouts sit in one try, so a rejected connection timeout also skips the
            // transaction timeout. Milliseconds are truncated to uint.
            _automation.ConnectionTimeout = (uint)options.UiaConnectionTimeout.TotalMilliseconds;
            _automation.TransactionTimeout = (uint)options.UiaTransactionTimeout.TotalMilliseconds;
        }
        catch (COMException)
        {
        }
    }

    internal IUIAutomation Automation => _automation;

    public IProbeElement? GetFocusedElement()
    {
        var element = _automation.GetFocusedElement();
        return element is null ? null : new UiaProbeElement(element, _automation);
    }

    public int GetForegroundRootWindow()
    {
        var hwnd = GetForegroundWindow();
        return hwnd == nint.Zero ? 0 : hwnd.ToInt32();
    }

    public int GetRootWindow(int windowHandle)
    {
        if (windowHandle == 0)
        {
            return 0;
        }
        // GaRoot asks GetAncestor for the top-level root window of the given handle.
        var root = GetAncestor(new nint(windowHandle), GaRoot);
        return root == nint.Zero ? 0 : root.ToInt32();
    }

    public NativeMetadataReader.NativeSelectionResult ReadNativeSelection(int windowHandle) =>
        NativeMetadataReader.TryGetSelection(new nint(windowHandle), _options);

    public void Dispose()
    {
        try
        {
            // FinalReleaseComObject drops every reference the runtime wrapper holds, so this
            // instance and the Automation property are unusable afterwards.
            Marshal.FinalReleaseComObject(_automation);
        }
        catch (Exception)
        {
            // Best-effort only.
        }
    }
}
