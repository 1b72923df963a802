/*
 * Reports whether a key, given by virtual-key code, is held down at the moment of the call.
 */
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

public static class PhysicalKeyState
{
	/// <summary>
	/// GetAsyncKeyState sets the high bit 0x8000 while the key is down.
	/// </summary>
	public static bool IsDown(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}
