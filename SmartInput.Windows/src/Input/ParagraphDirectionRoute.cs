using System;
using System.Linq;
using System.Threading;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

/// <summary>
/// Classifies the window that keyboard input is aimed at as an owner of
/// paragraph direction, and so as holding the author's RichTextBox.SelectionAlignment
/// choice.
/// </summary>
/// <remarks>
/// Answered once per foreground window by comparing class and process names.
/// </remarks>
public static class ParagraphDirectionRoute
{
    /// <summary>
    /// Window classes that carry a RichTextBox.SelectionAlignment setter of
    /// their own, so that programmatic alignment assignments to it are
    /// answerable. RichEdit20A, RichEdit20W and RICHEDIT50W are the native
    /// rich edit classes, and Windows Forms registers children as
    /// WindowsForms10.RichEdit20W.
    /// Any setter observation found in a window that is not listed here is
    /// evidence against the list, not permission to widen it silently.
    /// </summary>
    private static readonly string[] NativeDirectionClasses =
    [
        "_WwG",
        "Edit",
        "RICHEDIT50W",
        "RichEditD2DPT",
    ];

    /// <summary>
    /// Console hosts and terminal emulators. They are classification
    /// evidence only for the ability to rewrite a prefix: a console never owns
    /// paragraph direction either way, so I do not report owning it.
    /// </summary>
    private static readonly string[] ConsoleClasses =
    [
        "ConsoleWindowClass",
        "CASCADIA_HOSTING_WINDOW_CLASS",
        "PseudoConsoleWindow",
        "mintty",
        "VirtualConsoleClass",
        "PuTTY",
    ];

    /// <summary>
    /// Compared case-insensitively against process names; a match only sets RefusesPrefixRewrite
    /// and never claims paragraph direction ownership.
    /// </summary>
    private static readonly string[] RefusingProcesses =
    [
        "WINWORD",
        "OUTLOOK",
        "POWERPNT",
        "EXCEL",
        "ONENOTE",
        "MSACCESS",
        "olk",
        "ms-teams",
        "Notepad",
        "wordpad",
        "WindowsTerminal",
        "OpenConsole",
        "conhost",
        "cmd",
        "powershell",
        "pwsh",
    ];

    /// <summary>
    /// Value-prefix, not equality: Windows Forms appends an application-specific
    /// suffix to the window classes it registers.
    /// WindowsForms10.EDIT.app.0... is the native Windows Forms TextBoxBase edit
    /// controller class, distinct from generic Win32 Edit.
    /// </summary>
    private static readonly string[] WindowsFormsNativeDirectionPrefixes =
    [
        "WindowsForms10.EDIT.",
        "WindowsForms10.RichEdit20",
        "WindowsForms10.RICHEDIT50W.",
    ];

    /// <summary>
    /// Last answer for one focused and foreground window pair; published with Volatile so another
    /// thread sees a whole record or none.
    /// </summary>
    private static Answer? _last;

    public static ParagraphDirectionHost Classify(string processName, string windowClass)
    {
        var host = ParagraphDirectionHost.None;

        // A native direction class both owns direction and refuses the prefix rewrite, so owning
        // always implies refusing.
        if (IsNativeDirectionClass(windowClass))
            host |= ParagraphDirectionHost.OwnsParagraphDirection | ParagraphDirectionHost.RefusesPrefixRewrite;

        // Console classes match case-sensitively, process names case-insensitively.
        if (ConsoleClasses.Contains(windowClass, StringComparer.Ordinal)
            || RefusingProcesses.Contains(processName, StringComparer.OrdinalIgnoreCase))
            host |= ParagraphDirectionHost.RefusesPrefixRewrite;

        return host;
    }

    public static ParagraphDirectionHost Classify(
        string processName,
        string windowClass,
        string? foregroundProcessName
    )
    {
        var host = Classify(processName, windowClass);

        // An unknown foreground process is treated as refusing, so the rewrite runs only when the
        // foreground is known and not listed.
        if (foregroundProcessName is null
            || RefusingProcesses.Contains(foregroundProcessName, StringComparer.OrdinalIgnoreCase))
            host |= ParagraphDirectionHost.RefusesPrefixRewrite;

        return host;
    }

    public static ParagraphDirectionHost Focused()
    {
        // Zero means no focused window; nothing is classified and nothing is cached.
        var window = UnicodeBatchLossRoute.FocusedWindow();
        if (window is 0) return ParagraphDirectionHost.None;

        var foreground = NativeMethods.GetForegroundWindow();
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        uint foregroundProcessId = 0;
        if (foreground is not 0)
            NativeMethods.GetWindowThreadProcessId(foreground, out foregroundProcessId);

        // The cache hits only when all four ids match, so a reused handle under a different
        // process misses.
        var cached = Volatile.Read(ref _last);
        if (cached is not null &&
            cached.Window == window &&
            cached.ProcessId == processId &&
            cached.Foreground == foreground &&
            cached.ForegroundProcessId == foregroundProcessId)
        {
            return cached.Host;
        }

        var processName = UnicodeBatchLossRoute.ProcessNameOf(window);
        // With no foreground window the answer is returned uncached, so the next call classifies
        // again.
        if (foreground is 0)
            return Classify(processName, UnicodeBatchLossRoute.ClassNameOf(window), null);

        // Same process as the focused window reuses its name and skips a second lookup.
        var foregroundProcess = foregroundProcessId == processId
            ? processName
            : UnicodeBatchLossRoute.ProcessNameOf(foreground);
        var host = Classify(processName, UnicodeBatchLossRoute.ClassNameOf(window), foregroundProcess);
        Volatile.Write(ref _last, new Answer(window, processId, foreground, foregroundProcessId, host));
        return host;
    }

    /// <summary>
    /// Class names match case-sensitively; "RichEdit20" as a prefix covers RichEdit20A and
    /// RichEdit20W.
    /// </summary>
    private static bool IsNativeDirectionClass(string windowClass) =>
        NativeDirectionClasses.Contains(windowClass, StringComparer.Ordinal)
        || windowClass.StartsWith("RichEdit20", StringComparison.Ordinal)
        || WindowsFormsNativeDirectionPrefixes.Any(prefix =>
            windowClass.StartsWith(prefix, StringComparison.Ordinal));

    private sealed record Answer(
        nint Window, uint ProcessId, nint Foreground, uint ForegroundProcessId,
        ParagraphDirectionHost Host);
}

/// <summary>
/// A control whose paragraph direction determines how RichTextBox.SelectionAlignment
/// and Bidi.Text resolve, and so whether text mirrors and reorders.
/// </summary>
[Flags]
public enum ParagraphDirectionHost
{
    None = 0,

    /// <summary>
    /// The authoritative tier — a RichTextBox.SelectionAlignment setter held
    /// where programmatic alignment assignments do resolve.
    /// </summary>
    OwnsParagraphDirection = 1 << 0,

    /// <summary>
    /// The prefix rewrite must not run.
    /// </summary>
    RefusesPrefixRewrite = 1 << 1,
}
