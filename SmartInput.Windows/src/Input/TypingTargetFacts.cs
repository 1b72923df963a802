using System.Text;
using System.Threading;
using SmartInput.Core.Diagnostics;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

/// <summary>
/// A fixed-shape diagnostic answer to: "Why did an apparently Unicode-capable
/// window lose a batch of Arabic text?"
///
/// <para>No typed text, clipboard contents or window handle is stored in this type.
/// The window title and the element texts are stored only length-bounded.</para></summary>
public sealed record TypingTargetFacts(
    string Process,
    string WindowClass,
    string TopLevelClass,
    string Title,
    string ElementControlType,
    string ElementClass,
    string ElementAutomationId,
    string ElementName,
    string EditorKey,
    string Capabilities,
    bool LosesUnicodeBatches,
    string ProtectionReason = "")
{
    // The last focused field that was checked, remembered only while diagnostics are on.
    private static TechnicalTextFieldSnapshot? lastCheckedElement;
    /// <summary>
    /// Written before the snapshot and read after it in Describe, so a reader that sees a snapshot
    /// sees a reason at least as new.
    /// </summary>
    private static string lastProtectionReason = string.Empty;

    /// <summary>The window title is length-bounded before it reaches <see cref="ToString"/>;
    /// a title can be arbitrary secret data once copied into normal diagnostics.</summary>
    public const int TitleLength = 100;
    /// <summary>
    /// Element texts are cut to 40 characters plus "…", tighter than the 100-character title.
    /// </summary>
    private const int ElementTextLength = 40;

    /// <summary>Which application the outcome describes: the process joined with the
    /// editor kind — the first, space-delimited token of the element class, so
    /// Monaco's dynamic <c>monaco-editor no-user-select …</c> files under one app.
    /// Without an element class the window class is used.</summary>
    public string Application
    {
        get
        {
            // E.g. "monaco-editor no-user-select vs" gives kind "monaco-editor"; a blank class
            // falls back to WindowClass.
            var element = ElementClass.Trim();
            var separator = element.IndexOf(' ', StringComparison.Ordinal);
            var kind = separator < 0 ? element : element[..separator];
            return $"{Process}|{(kind.Length > 0 ? kind : WindowClass)}";
        }
    }


    /// <summary>One stable token suitable for a warning key: process, window classes,
    /// bounded title and element type, class and automation id; no HWND.</summary>
    public string Signature =>
        string.Join(
            '|',
            Process,
            WindowClass,
            TopLevelClass,
            Title,
            ElementControlType,
            ElementClass,
            ElementAutomationId);



    internal static void RememberCheckedElement(
        TechnicalTextFieldSnapshot snapshot, string protectionReason = "")
    {
        // With diagnostics off nothing is kept, so no field value outlives its check.
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        Volatile.Write(ref lastProtectionReason, protectionReason);
        Volatile.Write(ref lastCheckedElement, snapshot);
    }

    /// <summary>Describes the target and top-level windows by process, class and
    /// bounded title; the handles themselves are never recorded.
    /// ``editorKey`` crosses into diagnostics verbatim.</summary>
    internal static TypingTargetFacts Describe(
        nint targetWindow, nint topLevelWindow, string editorKey, string capabilities,
        bool losesUnicodeBatches, bool includeElement)
    {
        var process = "?";
        // The target window is preferred for the pid; the top-level window is used only when the
        // target is zero.
        if (targetWindow != nint.Zero || topLevelWindow != nint.Zero)
        {
            NativeMethods.GetWindowThreadProcessId(
                targetWindow != nint.Zero ? targetWindow : topLevelWindow, out var pid);
            try
            {
                // A pid of 0 or a process that has exited throws ArgumentException, caught below.
                using var owner = System.Diagnostics.Process.GetProcessById((int)pid);
                process = owner.ProcessName;
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException)
            {
                // No longer running (or never had a pid): the name stays "?". A
                // diagnostic that itself throws would erase the reading it was
                // recording — the rest of the facts are the whole point.
            }
        }

        // Without includeElement the element fields and protection reason stay empty.
        var element = includeElement ? Volatile.Read(ref lastCheckedElement) : null;
        return new TypingTargetFacts(
            process,
            ClassOf(targetWindow),
            ClassOf(topLevelWindow),
            TitleOf(topLevelWindow),
            element?.ControlType ?? string.Empty,
            Cut(element?.ClassName),
            Cut(element?.AutomationId),
            Cut(element?.Name),
            editorKey,
            capabilities,
            losesUnicodeBatches,
            element is null ? string.Empty : Volatile.Read(ref lastProtectionReason));
    }

    private static string ClassOf(nint window)
    {
        if (window == nint.Zero)
        {
            return string.Empty;
        }

        // Class names are limited to 256 characters by Win32, so this buffer holds any of them.
        var name = new StringBuilder(256);
        return NativeMethods.GetClassName(window, name, name.Capacity) == 0 ? string.Empty : name.ToString();
    }

    private static string TitleOf(nint window)
    {
        if (window == nint.Zero)
        {
            return string.Empty;
        }

        // Reads about twice the kept length so the "…" marker can show that the title was longer.
        var title = new StringBuilder(TitleLength * 2 + 1);
        if (NativeMethods.GetWindowText(window, title, title.Capacity) <= 0)
        {
            return string.Empty;
        }

        var value = title.ToString();
        // At most 100 characters plus "…"; e.g. a 150-character title keeps its first 100.
        return value.Length <= TitleLength ? value : value[..TitleLength] + "…";
    }

    private static string Cut(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length <= ElementTextLength ? value : value[..ElementTextLength] + "…";
    }
}
