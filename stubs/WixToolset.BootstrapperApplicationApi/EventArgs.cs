// Stand-in for WixToolset.BootstrapperApplicationApi, the WiX Burn engine's managed bootstrapper
// application API (a host program); only the event-args members the setup (Fennovo.Setup) reads or sets.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Hands the application its engine and command when the engine creates it.</summary>
public sealed class CreateEventArgs : EventArgs
{
    public IEngine Engine { get; internal init; } = null!;
    public IBootstrapperCommand Command { get; internal init; } = null!;
}

public sealed class DetectRelatedBundleEventArgs : EventArgs
{
    public string ProductCode { get; internal init; } = string.Empty;
    public RelationType RelationType { get; internal init; }
    public string Version { get; internal init; } = string.Empty;
}

public sealed class PlanRelatedBundleTypeEventArgs : EventArgs
{
    public string BundleId { get; internal init; } = string.Empty;
    public RelatedBundlePlanType Type { get; set; }
}

public sealed class DetectRelatedMsiPackageEventArgs : EventArgs
{
    public RelatedOperation Operation { get; internal init; }
    public string Version { get; internal init; } = string.Empty;
}

public sealed class DetectPackageCompleteEventArgs : EventArgs
{
    public string PackageId { get; internal init; } = string.Empty;
    public PackageState State { get; internal init; }
}

/// <summary>Status is an HRESULT: negative is failure.</summary>
public sealed class DetectCompleteEventArgs : EventArgs
{
    public int Status { get; internal init; }
}

public sealed class PlanCompleteEventArgs : EventArgs
{
    public int Status { get; internal init; }
}

public sealed class ElevateCompleteEventArgs : EventArgs
{
    public int Status { get; internal init; }
}

public sealed class ExecuteBeginEventArgs : EventArgs
{
}

/// <summary>Cancel set by a handler stops the apply.</summary>
public sealed class ProgressEventArgs : EventArgs
{
    public int OverallPercentage { get; internal init; }
    public bool Cancel { get; set; }
}

public sealed class ExecuteProgressEventArgs : EventArgs
{
    public int OverallPercentage { get; internal init; }
    public bool Cancel { get; set; }
}

public sealed class ExecuteMsiMessageEventArgs : EventArgs
{
    public InstallMessage MessageType { get; internal init; }
    public string Message { get; internal init; } = string.Empty;
    public Result Result { get; set; }
}

public sealed class ErrorEventArgs : EventArgs
{
    public ErrorType ErrorType { get; internal init; }
    public string PackageId { get; internal init; } = string.Empty;
    public int ErrorCode { get; internal init; }
    public int UIHint { get; internal init; }
    public string ErrorMessage { get; internal init; } = string.Empty;
}

public sealed class ExecutePackageBeginEventArgs : EventArgs
{
    public string PackageId { get; internal init; } = string.Empty;
    public ActionState Action { get; internal init; }
    /// <summary>False while the package is rolled back.</summary>
    public bool ShouldExecute { get; internal init; }
}

public sealed class ExecuteFilesInUseEventArgs : EventArgs
{
    public FilesInUseType Source { get; internal init; }
    public IList<string> Files { get; internal init; } = [];
    public Result Result { get; set; }
}

public sealed class ExecutePackageCompleteEventArgs : EventArgs
{
    public string PackageId { get; internal init; } = string.Empty;
    public int Status { get; internal init; }
    public ApplyRestart Restart { get; internal init; }
}

public sealed class ApplyCompleteEventArgs : EventArgs
{
    public int Status { get; internal init; }
    public ApplyRestart Restart { get; internal init; }
}
