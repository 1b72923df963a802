namespace SmartInput.Core.Diagnostics;

/// <summary>How much the journal and log keep: everything, or incidents alone.</summary>
public enum DiagnosticDetail
{
    Full,
    Incidents
}

/// <summary>
/// Where a recorded fault was caught. The name is persisted (crash records, session markers) and
/// read back by name, so members are only ever added.
/// </summary>
public enum FaultSite
{
    ExitStep,
    UnobservedTask,
    WinFormsPump,
    WindowException,
    ShortcutChord,
    EnvironmentObserver,
    WorkerDrain,
    WatchdogDrain,
    ProbeHostExitHandler
}

/// <summary>How a past session ended; stored by name in its marker.</summary>
public enum SessionOutcome
{
    Unknown,
    CleanExit,
    CrashedWithRecord,
    EndedWithoutRecord
}

/// <summary>The facts about this process that every crash record and session marker carries.</summary>
public sealed record CrashContext(
    string Version,
    string Commit,
    string FileVersion,
    string InstallKind,
    string Os,
    string Runtime,
    DateTimeOffset ProcessStart,
    bool IsVerification,
    bool StartedHidden);
