using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using SmartInput.App.Services.Engines;
using SmartInput.Core.Settings;
using SmartInput.Windows.Input;

namespace SmartInput.App.Windows;

internal sealed class SelectedTextConversionService
{
    /// <summary>
    /// Virtual-key codes for C and V, sent together with Control.
    /// </summary>
    private const ushort VkC = 0x43;
    private const ushort VkV = 0x56;

    private readonly IInputInjector _inputInjector;
    private readonly IPersianConversionEngine _conversionEngine;

    /// <summary>Non-text clipboard contents captured by the latest snapshot, restored in place of text.</summary>
    private static System.Windows.DataObject? _nonTextSnapshot;

    public SelectedTextConversionService(IInputInjector inputInjector, IPersianConversionEngine conversionEngine)
    {
        _inputInjector = inputInjector;
        _conversionEngine = conversionEngine;
    }

    public bool ConvertSelectedText(PersianKeyboardLayout persianKeyboardLayout, CorrectionSettings settings) =>
        ToggleSelectedText(persianKeyboardLayout, settings);

    public bool ToggleSelectedText(PersianKeyboardLayout persianKeyboardLayout, CorrectionSettings settings)
    {
        // Copy, decide and paste in one pass. Any failure before the paste keeps the original.
        var (hadText, clipboardText) = SnapshotClipboardText();
        // Clearing first means the wait below only sees text from this copy. If the clear fails,
        // the old clipboard text can be read back as the selection.
        TryClearClipboard();
        _inputInjector.SendControlShortcutWithoutActiveModifiers(VkC);
        var selectedText = WaitForClipboardText();
        // Whitespace-only text counts as no selection.
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            RestoreClipboardText((hadText, clipboardText));
            return false;
        }

        if (!_conversionEngine.TryToggleVisibleText(selectedText, persianKeyboardLayout, settings, out var toggled))
        {
            RestoreClipboardText((hadText, clipboardText));
            return false;
        }
        // Direct replacement first; the paste below is only the fallback.
        if (_inputInjector.ReplaceSelectedText(toggled))
        {
            RestoreClipboardText((hadText, clipboardText));
            return true;
        }
        if (!TrySetClipboardText(toggled))
        {
            RestoreClipboardText((hadText, clipboardText));
            return false;
        }
        // The pause gives the target time to read the clipboard before the restore. Restoring too
        // soon could paste the previous contents instead.
        _inputInjector.SendControlShortcutWithoutActiveModifiers(VkV);
        PumpUi(80);
        RestoreClipboardText((hadText, clipboardText));
        return true;
    }

    /// <summary>Selected text trimmed of surrounding whitespace; empty when nothing is selected.</summary>
    public string GetSelectedText() => CopySelectedText().Trim();

    /// <summary>Selected text exactly as copied, separators included, for transformations that must keep them.</summary>
    public string GetSelectedTextPreservingWhitespace() => CopySelectedText();

    /// <summary>
    /// Replaces the selection directly, or else places text on the clipboard and sends Ctrl+V, restoring the previous
    /// clipboard afterwards.
    /// </summary>
    public bool ReplaceCurrentSelection(string replacement)
    {
        if (_inputInjector.ReplaceSelectedText(replacement)) return true;
        var snapshot = SnapshotClipboardText();
        if (!TrySetClipboardText(replacement))
        {
            RestoreClipboardText(snapshot);
            return false;
        }
        // This reports whether the shortcut was sent, not whether the paste landed.
        var sent = _inputInjector.SendControlShortcutWithoutActiveModifiers(VkV);
        PumpUi(80);
        RestoreClipboardText(snapshot);
        return sent;
    }

    /// <summary>Whether the current selection still matches the text a copy-convert was built from; a mismatch stops replacement.</summary>
    public bool IsSelectedTextUnchanged(string expectedText) =>
        string.Equals(CopySelectedText(), expectedText, StringComparison.Ordinal);

    private string CopySelectedText()
    {
        var (hadText, clipboardText) = SnapshotClipboardText();
        TryClearClipboard();
        _inputInjector.SendControlShortcutWithoutActiveModifiers(VkC);
        var selectedText = WaitForClipboardText();
        RestoreClipboardText((hadText, clipboardText));
        return selectedText;
    }

    private static (bool HadText, string Text) SnapshotClipboardText()
    {
        try
        {
            // A failed read counts as no text, so the later restore clears the clipboard.
            _nonTextSnapshot = null;
            if (System.Windows.Clipboard.ContainsText())
                return (true, System.Windows.Clipboard.GetText());
            _nonTextSnapshot = CopyClipboardData();
            return (false, string.Empty);
        }
        catch
        {
            return (false, string.Empty);
        }
    }

    private static System.Windows.DataObject? CopyClipboardData()
    {
        var source = System.Windows.Clipboard.GetDataObject();
        if (source == null) return null;
        var copy = new System.Windows.DataObject();
        foreach (var format in source.GetFormats(false))
        {
            try
            {
                var data = source.GetData(format, false);
                if (data != null) copy.SetData(format, data, false);
            }
            catch
            {
                // Formats that cannot be read are left out.
            }
        }
        return copy.GetFormats(false).Length > 0 ? copy : null;
    }

    private static void RestoreClipboardText((bool HadText, string Text) snapshot)
    {
        try
        {
            if (snapshot.HadText)
                System.Windows.Clipboard.SetText(snapshot.Text);
            else if (_nonTextSnapshot != null)
                System.Windows.Clipboard.SetDataObject(_nonTextSnapshot, true);
            else
                System.Windows.Clipboard.Clear();
        }
        catch
        {
            // The clipboard cannot always be opened from a synthesized-input path.
        }
    }

    private static void TryClearClipboard()
    {
        try
        {
            System.Windows.Clipboard.Clear();
        }
        catch
        {
            // Leave the existing contents in place if the clipboard is temporarily locked.
        }
    }

    private static string WaitForClipboardText()
    {
        // The wait is up to 16 × 25 ms, about 400 ms, before it gives up with an empty string.
        // Callers treat that empty string as nothing selected.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            PumpUi(25);
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                    return System.Windows.Clipboard.GetText();
            }
            catch
            {
                // The clipboard is sometimes locked while the application being copied from publishes it.
            }
        }

        return string.Empty;
    }

    private static bool TrySetClipboardText(string text)
    {
        // Up to five attempts, 15 ms apart, about 75 ms in total.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch
            {
                PumpUi(15);
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps the dispatcher running for the given time, so clipboard and input messages are processed
    /// while waiting for the copy or paste to complete.
    /// </summary>
    private static void PumpUi(int milliseconds)
    {
        var frame = new DispatcherFrame();
        // Background priority lets pending input and clipboard messages run before the tick ends
        // the nested frame.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }
}
