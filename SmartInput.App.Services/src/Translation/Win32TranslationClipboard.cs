using System.Runtime.InteropServices;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// The Windows clipboard through the documented Win32 clipboard functions, as Unicode text
/// (CF_UNICODETEXT). Works from any thread, the translation worker's MTA thread included,
/// which the WPF and WinForms clipboard classes refuse.
/// </summary>
internal sealed class Win32TranslationClipboard : ITranslationClipboard
{
    /// <summary>
    /// CF_UNICODETEXT holds UTF-16 text ending in a null character.
    /// </summary>
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    /// <summary>
    /// HWND_MESSAGE as the parent makes CreateWindowEx build a message-only window, which is never
    /// shown.
    /// </summary>
    private static readonly nint HwndMessage = -3;

    /// <summary>
    /// The system raises this number on every clipboard change, so two readings that differ mean
    /// something was written in between.
    /// </summary>
    public uint SequenceNumber => GetClipboardSequenceNumber();

    public ClipboardTextRead ReadText(out string text)
    {
        text = string.Empty;
        // Reading needs no owner window, so the clipboard is opened with none.
        if (!Open(0))
            return ClipboardTextRead.Unavailable;
        try
        {
            if (!IsClipboardFormatAvailable(CfUnicodeText))
                return ClipboardTextRead.Empty;
            nint handle = GetClipboardData(CfUnicodeText);
            // The format is listed but no handle came back. This is reported as unavailable, not
            // as empty.
            if (handle == 0)
                return ClipboardTextRead.Unavailable;
            nint data = GlobalLock(handle);
            if (data == 0)
                return ClipboardTextRead.Unavailable;
            try
            {
                // The text is read up to its first null character.
                text = Marshal.PtrToStringUni(data) ?? string.Empty;
            }
            finally
            {
                // The lock is released before CloseClipboard in the outer finally. The handle
                // stays with the system and is never freed here.
                GlobalUnlock(handle);
            }
            return text.Length == 0 ? ClipboardTextRead.Empty : ClipboardTextRead.Text;
        }
        finally
        {
            CloseClipboard();
        }
    }

    public bool TryGetText(out string text) => ReadText(out text) == ClipboardTextRead.Text;

    public bool TrySetText(string text)
    {
        // EmptyClipboard with no owner window makes SetClipboardData fail, so a message-only
        // window owns the clipboard for the write; the data stays after the window is gone.
        nint owner = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, HwndMessage, 0, 0, 0);
        if (owner == 0)
            return false;
        try
        {
            if (!Open(owner))
                return false;
            try
            {
                // A failed empty leaves the clipboard's old content in place, and nothing is
                // written.
                if (!EmptyClipboard())
                    return false;
                // Room for the text plus a two-byte null. For example, five characters take 12
                // bytes.
                nint memory = GlobalAlloc(GmemMoveable, (nuint)((text.Length + 1) * sizeof(char)));
                if (memory == 0)
                    return false;
                nint data = GlobalLock(memory);
                if (data == 0)
                {
                    GlobalFree(memory);
                    return false;
                }
                Marshal.Copy(text.ToCharArray(), 0, data, text.Length);
                // The terminating null goes right after the last character, at byte offset length
                // × 2.
                Marshal.WriteInt16(data, text.Length * sizeof(char), 0);
                // The memory must be unlocked before it is handed to SetClipboardData.
                GlobalUnlock(memory);
                // Once placed, the system owns the memory; only a refused handle is freed here.
                if (SetClipboardData(CfUnicodeText, memory) == 0)
                {
                    GlobalFree(memory);
                    return false;
                }
                return true;
            }
            finally
            {
                CloseClipboard();
            }
        }
        finally
        {
            // The finally blocks close the clipboard first, then destroy the owner window.
            DestroyWindow(owner);
        }
    }

    public bool TryClear()
    {
        // Clearing opens with no owner window, unlike a write.
        if (!Open(0))
            return false;
        try
        {
            return EmptyClipboard();
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>Another program may hold the clipboard open for a moment: a few short tries.</summary>
    private static bool Open(nint owner)
    {
        // Five tries with a 10 ms sleep after each failure, so about 50 ms pass before giving up.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            if (OpenClipboard(owner))
                return true;
            Thread.Sleep(10);
        }
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(
        uint dwExStyle, string lpClassName, string? lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);
}
