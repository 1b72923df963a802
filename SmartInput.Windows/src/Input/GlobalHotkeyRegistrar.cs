using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

/// <summary>
/// Registers system-wide shortcuts for one window, which then receives WM_HOTKEY with the id.
/// Call it on the thread that owns the window; Windows drops the registrations with the window.
/// </summary>
public sealed class GlobalHotkeyRegistrar(nint windowHandle)
{
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLeftWindows = 0x5B;
    private const int VkRightWindows = 0x5C;

    /// <param name="modifiers">RegisterHotKey's MOD_* flags.</param>
    /// <returns>Whether Windows accepted the shortcut; false when another program holds it.</returns>
    public bool Register(int id, uint modifiers, uint virtualKey)
        => NativeMethods.RegisterHotKey(windowHandle, id, modifiers, virtualKey);

    public bool Unregister(int id) => NativeMethods.UnregisterHotKey(windowHandle, id);

    /// <summary>Whether Ctrl, Alt, Shift and both Windows keys are all up.</summary>
    public static bool AreShortcutModifiersReleased()
        => !PhysicalKeyState.IsDown(VkControl)
           && !PhysicalKeyState.IsDown(VkMenu)
           && !PhysicalKeyState.IsDown(VkShift)
           && !PhysicalKeyState.IsDown(VkLeftWindows)
           && !PhysicalKeyState.IsDown(VkRightWindows);
}
