// Stand-in for WixToolset.BootstrapperApplicationApi, the WiX Burn engine's managed bootstrapper
// application API. Burn is a host program: it loads the bootstrapper application, raises its
// callbacks and installs the bundle's packages. This plain engine (Engine.cs) has the bundle's one
// package, raises detect, plan and apply callbacks in Burn's order on its own thread, and ends the
// process with the code passed to Quit.
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Runs a bootstrapper application under the engine.</summary>
public static class ManagedBootstrapperApplication
{
    /// <summary>
    /// Creates the application with a command read from the process's arguments, starts its Run on a
    /// thread of its own and raises the engine's callbacks on this thread until Quit; the process then
    /// exits with Quit's code, as the bundle does.
    /// </summary>
    public static void Run(IBootstrapperApplication application)
    {
        int exitCode = ((BootstrapperApplication)application).RunEngine(Environment.GetCommandLineArgs()[1..]);
        Environment.Exit(exitCode);
    }
}

/// <summary>The base of a managed bootstrapper application: the engine's callbacks as events.</summary>
public abstract partial class BootstrapperApplication : IBootstrapperApplication
{
    /// <summary>The engine, set by <see cref="OnCreate"/>.</summary>
    protected IEngine engine = null!;

    public event EventHandler<DetectRelatedBundleEventArgs>? DetectRelatedBundle;
    public event EventHandler<PlanRelatedBundleTypeEventArgs>? PlanRelatedBundleType;
    public event EventHandler<DetectRelatedMsiPackageEventArgs>? DetectRelatedMsiPackage;
    public event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete;
    public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
    public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
    public event EventHandler<ElevateCompleteEventArgs>? ElevateComplete;
    public event EventHandler<ExecuteBeginEventArgs>? ExecuteBegin;
    public event EventHandler<ProgressEventArgs>? Progress;
    public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;
    public event EventHandler<ExecuteMsiMessageEventArgs>? ExecuteMsiMessage;
    public event EventHandler<ErrorEventArgs>? Error;
    public event EventHandler<ExecutePackageBeginEventArgs>? ExecutePackageBegin;
    public event EventHandler<ExecuteFilesInUseEventArgs>? ExecuteFilesInUse;
    public event EventHandler<ExecutePackageCompleteEventArgs>? ExecutePackageComplete;
    public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

    protected virtual void OnCreate(CreateEventArgs args) => engine = args.Engine;

    /// <summary>The application's own run, on the engine's UI thread; it ends by calling Quit.</summary>
    protected abstract void Run();

    internal int RunEngine(string[] arguments)
    {
        var host = new Engine(this, arguments);
        OnCreate(new CreateEventArgs { Engine = host, Command = host.Command });
        new Thread(Run) { Name = "UIThread" }.Start();
        return host.Pump();
    }
}
