namespace SmartInput.Windows.Input;

/// <summary>Win32 virtual-key codes, as constants so they can stand in patterns.</summary>
public static class WindowsVirtualKeys
{
    public const int VkBack = 0x08;
    public const int VkTab = 0x09;
    public const int VkReturn = 0x0D;
    public const int VkCapital = 0x14;
    public const int VkSpace = 0x20;
    public const int VkHome = 0x24;
    public const int VkDelete = 0x2E;
    public const int VkA = 0x41;
    public const int VkZ = 0x5A;
    public const int VkLShift = 0xA0;
}
