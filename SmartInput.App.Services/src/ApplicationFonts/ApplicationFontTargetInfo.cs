namespace SmartInput.App.Services.ApplicationFonts;

/// <summary>
/// One application's standing with a font, as its adapter reports it.
/// </summary>
/// <param name="Id">Stable SmartInput target identifier.</param>
/// <param name="DisplayName">User-facing target name.</param>
/// <param name="Scope">What the font applies to in that application (new documents, pages without their own font, ...).</param>
/// <param name="IsInstalled">True when the application is on this machine.</param>
/// <param name="CanApply">True when the font can be applied or put back from here.</param>
/// <param name="State">Where the target stands.</param>
/// <param name="Status">User-facing detail.</param>
public sealed record ApplicationFontTargetInfo(
    string Id,
    string DisplayName,
    string Scope,
    bool IsInstalled,
    bool CanApply,
    ApplicationFontTargetState State,
    string Status);

/// <summary>Where a target stands with the chosen font, as its adapter found it.</summary>
public enum ApplicationFontTargetState
{
    /// <summary>The application is not on this machine.</summary>
    NotInstalled,
    /// <summary>The font can be applied now.</summary>
    Ready,
    /// <summary>The application uses the font.</summary>
    Applied,
    /// <summary>The font is in the application's settings files; the application confirms it when it next starts.</summary>
    Written,
    /// <summary>The change is made and takes effect once the application restarts.</summary>
    RestartRequired,
    /// <summary>The application must be closed before its settings can change.</summary>
    CloseApplication,
    /// <summary>The font was applied, and the application's setting has since been changed back.</summary>
    Reverted,
    /// <summary>The font has to be set in the application by hand (or the application opened once first).</summary>
    ManualSetup,
    /// <summary>The font itself is not installed in Windows.</summary>
    FontNotInstalled,
    Failed,
}
