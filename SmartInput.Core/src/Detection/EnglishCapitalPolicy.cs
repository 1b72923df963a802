namespace SmartInput.Core.Detection;

/// <summary>
/// An English letter the engine typed in place of Persian is capitalized when it follows a
/// Persian word. The letter engine emits letters lowercase.
/// </summary>
public static class EnglishCapitalPolicy
{
    // Windows virtual keys are 'A'..'Z' exactly, on every layout, so the converted character
    // follows from the key alone and no keyboard-layout call is needed to decide.
    private const int FirstLetterKey = 0x41;
    /// <summary>
    /// WantsCapital and TryGetCapital share this range, so a key that wants a capital always has
    /// one.
    /// </summary>
    private const int LastLetterKey = 0x5A;

    /// <summary>
    /// Whether an English-switched key meant a capital. A held shift, control, alt or Windows key
    /// already decides the key's meaning, and so does Caps Lock unless it acts as a hold key.
    /// </summary>
    public static bool WantsCapital(
        bool previousWordPersian, int virtualKey,
        bool shiftDown, bool controlDown, bool altDown, bool windowsDown,
        bool capsLockOn, bool capsLockIsHoldKey)
        => previousWordPersian && virtualKey is >= FirstLetterKey and <= LastLetterKey
           && !shiftDown && !controlDown && !altDown && !windowsDown && (!capsLockOn || capsLockIsHoldKey);

    /// <summary>Upper-cases a letter key; false outside the letters, whose conversions it never touches.</summary>
    public static bool TryGetCapital(int virtualKey, out char capital)
    {
        if (virtualKey is >= FirstLetterKey and <= LastLetterKey)
        {
            // Key 0x44 gives 'A' + 3 = 'D'; the letter keys run 0x41..0x5A in alphabet order.
            capital = (char)('A' + (virtualKey - FirstLetterKey));
            return true;
        }
        // The out parameter must be set on every path; '\0' only marks that no capital was
        // produced.
        capital = '\0';
        return false;
    }
}
