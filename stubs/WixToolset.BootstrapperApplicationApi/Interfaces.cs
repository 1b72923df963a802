// Stand-in for WixToolset.BootstrapperApplicationApi, the WiX Burn engine's managed bootstrapper
// application API (a host program); only the members the setup (Fennovo.Setup) calls.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>A bootstrapper application the engine can run.</summary>
public interface IBootstrapperApplication
{
}

/// <summary>The command line the bundle was started with.</summary>
public interface IBootstrapperCommand
{
    Display Display { get; }
    LaunchAction Action { get; }
    RelationType Relation { get; }
}

/// <summary>
/// The engine as the bootstrapper application sees it. Detect, Plan and Apply return at once; their
/// callbacks follow on the engine's thread.
/// </summary>
public interface IEngine
{
    void Detect();
    void Plan(LaunchAction action);
    void Apply(IntPtr hwndParent);
    void Quit(int exitCode);
    bool ContainsVariable(string name);
    string GetVariableString(string name);
    void SetVariableString(string name, string value, bool formatted);
    string FormatString(string format);
    int CompareVersions(string version1, string version2);
    string GetRelatedBundleVariable(string bundleId, string name);
    void Log(LogLevel level, string message);
}
