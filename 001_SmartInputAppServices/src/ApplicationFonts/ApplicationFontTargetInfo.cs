namespace SmartInput.App.Services.ApplicationFonts;

/// <summary>
/// Describes the verified GDI compatibility surface for a built-in app or an
/// installed Store package.
/// </summary>
/// <param name="Id">Stable SmartInput target identifier.</param>
/// <param name="DisplayName">User-facing target name.</param>
/// <param name="Scope">Whether the font support applies per user or machine.</param>
/// <param name="IsInstalled">True when the target can be applied on this machine.</param>
/// <param name="CanApply">True when all target-specific prerequisites are met.</param>
/// <param name="State">Current detection state.</param>
/// <param name="Status">User-facing detection detail.</param>
public sealed record ApplicationFontTargetInfo(
    string Id,
    string DisplayName,
    string Scope,
    bool IsInstalled,
    bool CanApply,
    ApplicationFontTargetState State,
    string Status);

/// <summary>Target detection outcome exposed to UI and diagnostics.</summary>
public enum ApplicationFontTargetState
{
    /// <summary>
    /// Detection outcome only; whether a target may be applied is carried separately by CanApply on
    /// ApplicationFontTargetInfo.
    /// </summary>
    Detected,
    NotInstalled,
    AccessDenied,
    VersionMismatch,
    Error,
}
