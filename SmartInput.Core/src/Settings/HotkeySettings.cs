/*
 * Holds the key-combination strings for each user-triggered action in an immutable record, where
 * every property keeps its default unless set through an initializer or a with-expression.
 */
namespace SmartInput.Core.Settings;

/// <summary>
/// User-configurable hotkey bindings.
/// </summary>
public sealed record HotkeySettings
{
    public string ConvertPreviousWord { get; init; } = "Ctrl+Alt+Space";
    public string UndoLastConversion { get; init; } = "Ctrl+Alt+Z";
    public string ToggleSelectedText { get; init; } = "Ctrl+Alt+Enter";
    public string AddSelectedToDictionary { get; init; } = "Ctrl+Alt+D";
    /// <summary>
    /// Differs from TranslateClipboard only by Shift, so the two bindings are told apart by their
    /// modifier sets.
    /// </summary>
    public string TranslateSelectedText { get; init; } = "Ctrl+Alt+T";
    public string ConvertNonDictionaryWords { get; init; } = "Ctrl+Alt+N";
    public string UndoManualCorrection { get; init; } = "Ctrl+Alt+U";
    /// <summary>
    /// Translates the current clipboard text.
    /// </summary>
    public string TranslateClipboard { get; init; } = "Ctrl+Alt+Shift+T";
    public string PauseResume { get; init; } = "Ctrl+Alt+P";
}
