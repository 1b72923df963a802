namespace SmartInput.Windows.Hooks;

/// <summary>
/// One key event as the low-level keyboard hook saw it: the virtual key, whether it went down or
/// up, and the scan code and hook flags (<c>LLKHF_*</c>) a replay needs to send the same key again.
/// </summary>
public readonly record struct KeyboardEvent(int VirtualKey, bool IsKeyDown, int ScanCode = 0, uint Flags = 0)
{
    /// <summary>LLKHF_EXTENDED: the key is one of the extended keys (right Ctrl, arrows, …).</summary>
    public bool IsExtended => (Flags & 0x01) != 0;
}
