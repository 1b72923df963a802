// Stand-in for WixToolset.BootstrapperApplicationApi, the WiX Burn engine's managed bootstrapper
// application API. Burn is a host program that is not here; this assembly carries only the members
// the setup (Fennovo.Setup) calls, with the values it uses.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>How much UI the engine was asked to show (/quiet, /passive or none).</summary>
public enum Display { Unknown, None, Passive, Full }

/// <summary>What the command line asked the bundle to do.</summary>
public enum LaunchAction { Help, UnsafeUninstall, Uninstall, Install, Modify, Repair }

/// <summary>How this bundle was started: by the user, or by a related bundle.</summary>
public enum RelationType { None, Upgrade }

/// <summary>What an installed MSI of the same upgrade code is to the bundle's package.</summary>
public enum RelatedOperation { MajorUpgrade, Downgrade }

/// <summary>How a related bundle is planned.</summary>
public enum RelatedBundlePlanType { Downgrade, Upgrade }

/// <summary>A package's detected state.</summary>
public enum PackageState { Absent, Present }

/// <summary>What a package's execution does.</summary>
public enum ActionState { Install }

/// <summary>The kind of a Windows Installer message.</summary>
public enum InstallMessage { Error }

/// <summary>A callback's answer, with the Win32 dialog result values (IDCANCEL, IDIGNORE).</summary>
public enum Result { Cancel = 2, Ignore = 5 }

/// <summary>Whether a restart is needed after a package or the apply.</summary>
public enum ApplyRestart { None, RestartRequired }

/// <summary>The level of a line in the engine's log.</summary>
public enum LogLevel { Standard }

/// <summary>Where an error came from; the plain engine raises no errors.</summary>
public enum ErrorType { }

/// <summary>Who found files in use; the plain engine finds none.</summary>
public enum FilesInUseType { }
