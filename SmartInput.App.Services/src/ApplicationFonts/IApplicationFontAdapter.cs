namespace SmartInput.App.Services.ApplicationFonts;

/// <summary>One application whose font the service can inspect, apply and put back.</summary>
internal interface IApplicationFontAdapter
{
    /// <summary>The stable target id.</summary>
    string Id { get; }

    /// <summary>Where the target stands with <paramref name="fontFamily"/>; a thorough look reads the
    /// application's own settings back where a quick one trusts what was recorded.</summary>
    ApplicationFontTargetInfo Inspect(string fontFamily, bool thorough = false);

    ApplicationFontTargetInfo Apply(string fontFamily);

    /// <summary>Puts back the settings saved before the first apply.</summary>
    ApplicationFontTargetInfo Restore();
}
