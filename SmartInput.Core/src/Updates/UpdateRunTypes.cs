namespace SmartInput.Core.Updates;

public enum UpdateFileKind
{
    /// <summary>
    /// The kinds of file an update run handles. Partial is the incomplete download.
    /// </summary>
    Setup,
    Partial,
    Log,
    Result,
    PackageLog,
}

/// <summary>What one setup run concluded.</summary>
public enum SetupOutcome
{
    /// <summary>
    /// The conclusion of one setup run. UpdateOutcomeKind describes what a run left behind.
    /// </summary>
    Succeeded,
    RestartRequired,
    Cancelled,
    PermissionRefused,
    NewerInstalled,
    Failed,
}

/// <summary>The page's main sentence.</summary>
public enum UpdateRunState
{
    /// <summary>
    /// A restart of Windows and a restart of Fennovo are separate states, because they are separate
    /// user actions.
    /// </summary>
    Idle,
    Available,
    Downloading,
    Verifying,
    Ready,
    Installing,
    PermissionRefused,
    Cancelled,
    RestartWindows,
    RestartFennovo,
    Failed,
}

public enum UpdateRunAction
{
    None,
    Download,
    Install,
    RestartFennovo,
}

public enum UpdateRunFailure
{
    None,
    DownloadFailed,
    FileRejected,
    NotEnoughSpace,
    BlockedBySecurity,
    NewerInstalled,
    SetupFailed,
    LaunchFailed,
    HashFailed,
    SignatureFailed,
}

/// <summary>What an earlier run left behind.</summary>
public enum UpdateOutcomeKind
{
    /// <summary>
    /// Damaged, InProgress and Unknown have no matching SetupOutcome member.
    /// </summary>
    None,
    Damaged,
    InProgress,
    Updated,
    UpdatedRestartPending,
    Superseded,
    PermissionRefused,
    Cancelled,
    NewerInstalled,
    Failed,
    Unknown,
}
