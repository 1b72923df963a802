using System.Runtime.InteropServices;
using SmartInput.Windows.Input;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Hooks;

/// <summary>
/// The low-level keyboard hook: hands each key event the user typed to the typing pipeline,
/// which may swallow it. The program's own injected input goes on untouched, and input another
/// program injected is only reported.
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    private readonly Func<KeyboardEvent, bool> _keyEvent;
    private readonly Action _foreignInjectedKeyDown;
    private readonly HookThread _thread;

    /// <param name="keyEvent">Called for each typed key event; true swallows it.</param>
    /// <param name="foreignInjectedKeyDown">Called for each key-down another program injected.</param>
    public KeyboardHook(Func<KeyboardEvent, bool> keyEvent, Action foreignInjectedKeyDown)
    {
        _keyEvent = keyEvent;
        _foreignInjectedKeyDown = foreignInjectedKeyDown;
        _thread = new HookThread(NativeMethods.WhKeyboardLl, "Keyboard hook", Handle);
    }

    private bool Handle(nint message, nint data)
    {
        var key = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(data);
        // The program's own input carries its marker; seeing it also tells the injector that it
        // is no longer ahead of the user's keys.
        if (InjectedInputOrder.NoteSeenByHook(key.dwExtraInfo))
            return false;
        var down = (uint)message is NativeMethods.WmKeydown or NativeMethods.WmSyskeydown;
        if ((key.flags & NativeMethods.LlkhfInjected) != 0)
        {
            // Another program typed this (a text expander, a macro tool): the editor gets it as
            // sent, and the pipeline learns only that the text may no longer be what the keys typed.
            if (down)
                _foreignInjectedKeyDown();
            return false;
        }
        return _keyEvent(new KeyboardEvent((int)key.vkCode, down, (int)key.scanCode, key.flags));
    }

    public void Dispose() => _thread.Dispose();
}
