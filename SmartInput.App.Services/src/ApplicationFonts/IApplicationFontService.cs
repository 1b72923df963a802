namespace SmartInput.App.Services.ApplicationFonts;

/// <summary>
/// The per-application font feature as the app uses it: every target's state for a font, applying
/// the font to chosen targets and putting them back, and the browser page that shows which font a
/// browser really uses.
/// </summary>
public interface IApplicationFontService
{
    Task<IReadOnlyList<ApplicationFontTargetInfo>> InspectAsync(string fontFamily, bool thorough = false);

    Task<IReadOnlyList<ApplicationFontTargetInfo>> ApplyAsync(IEnumerable<string> targetIds, string fontFamily);

    Task<IReadOnlyList<ApplicationFontTargetInfo>> RestoreAsync(IEnumerable<string> targetIds);

    bool CanOpenFontCheck(string targetId);

    bool OpenFontCheck(string targetId, string fontFamily);
}
