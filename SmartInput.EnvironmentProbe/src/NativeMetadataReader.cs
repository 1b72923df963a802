using System.Runtime.InteropServices;
using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Reads compatible native control selection metadata without sending text messages.</summary>
public static class NativeMetadataReader
{
    private const uint EM_GETSEL = 0x00B0;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const uint SMTO_ERRORONEXIT = 0x0020;

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        uint msg,
        IntPtr wParam,
        IntPtr lParam,
        uint fuFlags,
        uint uTimeout,
        out IntPtr lpdwResult);

    /// <summary>Reads an EM_GETSEL selection through a bounded cross-process timeout.</summary>
    public static NativeSelectionResult TryGetSelection(IntPtr windowHandle, EnvironmentObservationOptions options)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return new NativeSelectionResult(ObservationStatus.Invalid, 0, 0);
        }

        nint packed;
        nint result;
        try
        {
            result = SendMessageTimeout(
                windowHandle,
                EM_GETSEL,
                IntPtr.Zero,
                IntPtr.Zero,
                SMTO_ABORTIFHUNG | SMTO_ERRORONEXIT,
                (uint)options.NativeMessageTimeout.TotalMilliseconds,
                out packed);
        }
        catch (Exception)
        {
            return new NativeSelectionResult(ObservationStatus.Unavailable, 0, 0);
        }

        // The last error is read only when the call returned zero; a nonzero last error is
        // reported as Abstained, zero as Unavailable.
        var lastError = result == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
        return Decode(result != IntPtr.Zero, lastError, packed.ToInt64());
    }

    /// <summary>Decodes EM_GETSEL success, failure, timeout, and invalid range states.</summary>
    public static NativeSelectionResult Decode(bool callSucceeded, int lastError, long packedMessageResult)
    {
        if (!callSucceeded)
        {
            return new NativeSelectionResult(
                lastError == 0 ? ObservationStatus.Unavailable : ObservationStatus.Abstained,
                0,
                0);
        }

        // Only the low 32 bits carry the message result, so upper bits from a 64-bit pointer are
        // dropped before decoding.
        var packed = packedMessageResult & uint.MaxValue;
        // An all-ones result is treated as the control not answering the selection message.
        if (packed == uint.MaxValue)
        {
            return new NativeSelectionResult(ObservationStatus.Unsupported, 0, 0);
        }

        // Start sits in the low word and end in the high word, each read as 16 bits, so offsets
        // above 65535 are truncated. Example: 0x00080003 gives start 3, end 8.
        var start = (int)(packed & ushort.MaxValue);
        var end = (int)(packed >> 16 & ushort.MaxValue);
        // A start past the end is reported as Invalid rather than swapped.
        if (start > end)
        {
            return new NativeSelectionResult(ObservationStatus.Invalid, 0, 0);
        }

        return new NativeSelectionResult(ObservationStatus.Succeeded, start, end);
    }

    /// <summary>Compatible native selection metadata decoded from EM_GETSEL.</summary>
    public readonly record struct NativeSelectionResult(ObservationStatus Status, int Start, int End);
}
