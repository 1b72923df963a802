/*
 * An immutable record of one applied translation, kept for undo; unless init sets them,
 * WrittenText defaults to TranslatedText, Route to TypeOver and SelectionStart to -1.
 */
namespace SmartInput.App.Services.Translation;

internal sealed record TranslationUndo(
	TranslationSelection Selection,
	string SourceText,
	string TranslatedText,
	bool SourceRightToLeft,
	bool UpdateParagraphDirection,
	DateTimeOffset CreatedAt)
{
	public string WrittenText { get; init; } = TranslatedText;
	public InputMarker MarkerAfter { get; init; }
	public TranslationWriteRoute Route { get; init; } = TranslationWriteRoute.TypeOver;
	public bool DirectionSent { get; init; }
	public int SelectionStart { get; init; } = -1;
}
