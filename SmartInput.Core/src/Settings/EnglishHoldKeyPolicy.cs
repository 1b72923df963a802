namespace SmartInput.Core.Settings;

/// <summary>
/// Pure rules for the English hold key: which virtual key it is, when it is engaged, and
/// whether a given key press is that hold key.
/// </summary>
public static class EnglishHoldKeyPolicy
{
    /// <summary>
    /// The Windows virtual-key code of a hold key, or <c>0</c> for <see cref="EnglishHoldKey.None"/>
    /// and any value that is not a defined member.
    /// </summary>
    public static int VirtualKey(EnglishHoldKey key) => key switch
    {
        EnglishHoldKey.LeftShift => 0xA0,   // VK_LSHIFT
        EnglishHoldKey.RightShift => 0xA1,  // VK_RSHIFT
        EnglishHoldKey.LeftCtrl => 0xA2,    // VK_LCONTROL
        EnglishHoldKey.RightCtrl => 0xA3,   // VK_RCONTROL
        EnglishHoldKey.LeftAlt => 0xA4,     // VK_LMENU
        EnglishHoldKey.RightAlt => 0xA5,    // VK_RMENU
        EnglishHoldKey.CapsLock => 0x14,    // VK_CAPITAL
        _ => 0,
    };

    /// <summary>
    /// True in the two typing modes that support a hold key, with a real, defined hold key.
    /// </summary>
    public static bool IsEngaged(TypingMode typingMode, EnglishHoldKey key)
        => typingMode is TypingMode.Automatic or TypingMode.Manual && key != EnglishHoldKey.None && Enum.IsDefined(key);

    /// <summary>
    /// True when <paramref name="virtualKey"/> is the engaged non-CapsLock hold key. CapsLock is
    /// excluded because it is a toggle; its state is checked separately via <see cref="IsCapsLockEnglishOn"/>.
    /// </summary>
    public static bool IsHoldKey(TypingMode typingMode, EnglishHoldKey key, int virtualKey)
        => key != EnglishHoldKey.CapsLock && IsEngaged(typingMode, key) && VirtualKey(key) == virtualKey;

    /// <summary>
    /// True when <c>CapsLock</c> is the engaged hold key and the lock is on.
    /// </summary>
    public static bool IsCapsLockEnglishOn(TypingMode typingMode, EnglishHoldKey key, bool capsLockOn)
        => key == EnglishHoldKey.CapsLock && capsLockOn && IsEngaged(typingMode, key);
}
