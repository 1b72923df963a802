namespace SmartInput.Windows.Input;

/// <summary>
/// The focused element as the UI Automation thread observed it, reported
/// so the addressable decision can be written down rather than reconstituted
/// from the two samples it came from.
/// </summary>
/// <param name="NativeWindowHandle">
/// The element's hwnd UIA supplied, zero for a provider with no native
/// surface. Reported as UIA supplied it, never substituted from a second
/// read: the two answers differ when the focused window has not caught up
/// with the focused element, and neither is the truth on its own.
/// </param>
/// <param name="SameElementFocusedAgain">
/// Whether the element the second read resolved carries the same runtime
/// id as the first; null when that could not be determined.
/// </param>
public sealed record ElementObservation(
    int ProcessId,
    string ProcessName,
    string ControlType,
    string Framework,
    string ClassName,
    string AutomationId,
    int NativeWindowHandle,
    bool HasKeyboardFocus,
    string RuntimeId,
    bool? SameElementFocusedAgain,
    string? Name = null,
    string? HelpText = null,
    string? Value = null);

/// <summary>
/// The focused document's text and caret position as observed.
///
/// `null` means an observation failed or carries nothing about the property; the
/// caller supplies whatever it would have assumed otherwise.
/// </summary>
public sealed record DocumentObservation(
    string? DocumentText,
    bool? CaretAtStart,
    bool? CaretAtEnd);
