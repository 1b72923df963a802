/*
 * Names the nine shortcut commands as integer constants and sorts them. IsRegistered never
 * registers the three owned by the text service, makes translation commands depend on
 * translationEnabled, and Listed fixes the display order.
 */
namespace SmartInput.Core.Settings;

/// <summary>
/// Which shortcut commands exist and which of them the text service itself handles.
/// </summary>
public static class ShortcutCommandPolicy
{
    public const int ToggleLastWord = 0, UndoLastTranslation = 1, ConvertSelectedWord = 2;
    public const int AddSelectedWord = 3, TranslateSelectedText = 4, ConvertNonDictionaryWords = 5;
    public const int UndoManualCorrection = 6, TranslateClipboard = 7, PauseResume = 8;
    public static bool IsOwnedByTextService(int command) =>
        command is ToggleLastWord or ConvertSelectedWord or UndoManualCorrection;
    public static bool IsTranslation(int command) =>
        command is TranslateSelectedText or TranslateClipboard;
    /// <summary>
    /// Only translationEnabled changes the answer; ConvertNonDictionaryWords and any unknown number
    /// fall to the default arm and are not registered.
    /// </summary>
    public static bool IsRegistered(int command, bool lastWordActive,
        bool translationEnabled, bool selectedWordRouteAvailable) => command switch
    {
        UndoLastTranslation or TranslateSelectedText or TranslateClipboard => translationEnabled,
        ToggleLastWord or ConvertSelectedWord or UndoManualCorrection => false,
        AddSelectedWord => true,
        PauseResume => true,
        _ => false,
    };
    /// <summary>The order in which the commands are listed.</summary>
    public static IReadOnlyList<int> Listed { get; } =
        [PauseResume, ConvertSelectedWord, ToggleLastWord, UndoManualCorrection,
         AddSelectedWord, TranslateSelectedText, TranslateClipboard, UndoLastTranslation];
}
