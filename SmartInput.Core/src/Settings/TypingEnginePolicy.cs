/*
 * Fixes the typing engine: Resolve returns Smart for any input, and no mode is selectable.
 */
namespace SmartInput.Core.Settings;

public static class TypingEnginePolicy
{
    public static TypingEngine Resolve(TypingMode typingMode, TypingEngine chosen)
    {
        return TypingEngine.Smart;
    }

    public static bool IsSelectable(TypingMode typingMode)
    {
        return false;
    }
}
