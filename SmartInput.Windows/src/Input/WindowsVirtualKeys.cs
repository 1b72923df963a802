namespace SmartInput.Windows.Input;

/// <summary>Win32 virtual-key codes, as constants so they can stand in patterns.</summary>
public static class WindowsVirtualKeys
{
    public const int VkBack = 0x08;
    public const int VkTab = 0x09;
    public const int VkReturn = 0x0D;
    public const int VkShift = 0x10;
    public const int VkControl = 0x11;
    public const int VkMenu = 0x12;
    public const int VkCapital = 0x14;
    public const int VkSpace = 0x20;
    public const int VkHome = 0x24;
    public const int VkDelete = 0x2E;
    /// <summary>
    /// VkA to VkZ bound the letter keys, whose codes equal the ASCII capitals 'A' (0x41) to 'Z'
    /// (0x5A).
    /// </summary>
    public const int VkA = 0x41;
    public const int VkZ = 0x5A;
    public const int VkLWin = 0x5B;
    public const int VkRWin = 0x5C;
    /// <summary>
    /// Low-level hooks report these left and right codes; VkShift, VkControl and VkMenu are the
    /// side-neutral ones.
    /// </summary>
    public const int VkLShift = 0xA0;
    public const int VkRShift = 0xA1;
    public const int VkLControl = 0xA2;
    public const int VkRControl = 0xA3;
    public const int VkLMenu = 0xA4;
    public const int VkRMenu = 0xA5;
}
