using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;

namespace SmartInput.WinUI;

/// <summary>
/// The process's start: find the Windows App SDK runtime this unpackaged app runs on (offering to
/// install it when missing, as the package's own initializer would), then, as the WinUI XAML
/// compiler would have generated it for App.xaml, check that the process can host XAML and run
/// the application on this thread with a dispatcher synchronization context.
/// </summary>
internal static class Program
{
    [DllImport("Microsoft.ui.xaml.dll")]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    private static void Main()
    {
        if (!Bootstrap.TryInitialize(Microsoft.WindowsAppSDK.Release.MajorMinor, Microsoft.WindowsAppSDK.Release.VersionTag,
                new PackageVersion(Microsoft.WindowsAppSDK.Runtime.Version.UInt64), Bootstrap.InitializeOptions.OnNoMatch_ShowUI, out var hresult))
            Environment.Exit(hresult);
        XamlCheckProcessRequirements();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
