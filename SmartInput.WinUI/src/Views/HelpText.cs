using SmartInput.Core.Settings;

namespace SmartInput.WinUI.Views;

/// <summary>
/// One help topic in one language: its title, the paragraph under it and its points.
/// <paramref name="Numbered"/> is true where the points are steps taken in order, shown
/// numbered; otherwise they are bullets.
/// </summary>
internal sealed record HelpText(string Title, string Body, IReadOnlyList<string> Bullets, bool Numbered);

/// <summary>A run of help text; <paramref name="Ltr"/> runs render left to right (see <see cref="HelpContent.Parts"/>).</summary>
internal sealed record HelpPart(string Text, bool Ltr);

/// <summary>A help topic with its English and Persian text.</summary>
internal sealed record HelpEntry(HelpTopic Topic, HelpText English, HelpText Persian)
{
    /// <summary>The Persian text for Persian, the English text otherwise.</summary>
    public HelpText In(UiLanguage language) => language == UiLanguage.Persian ? Persian : English;
}
