// Stands in for Windows UI Automation's COM interop (Interop.UIAutomationClient): the interfaces
// and enums the probe (SmartInput.EnvironmentProbe) calls, with only the members it uses. The desktop behind them is in
// StandInDesktop.cs.
namespace Interop.UIAutomationClient;

public enum TreeScope
{
    TreeScope_Element = 1,
}

public enum TextPatternRangeEndpoint
{
    TextPatternRangeEndpoint_Start = 0,
    TextPatternRangeEndpoint_End = 1,
}

public enum TextUnit
{
    /// <summary>
    /// Only the character unit is declared in this stub; UI Automation's TextUnit also has format,
    /// word, line, paragraph, page and document.
    /// </summary>
    TextUnit_Character = 0,
}

public interface IUIAutomation
{
    IUIAutomationElement GetFocusedElement();
    IUIAutomationTreeWalker ControlViewWalker { get; }
    int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);
    object ReservedMixedAttributeValue { get; }
    object ReservedNotSupportedValue { get; }
    void AddAutomationEventHandler(int eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest? cacheRequest, IUIAutomationEventHandler handler);
    void RemoveAutomationEventHandler(int eventId, IUIAutomationElement element, IUIAutomationEventHandler handler);
}

public interface IUIAutomation2 : IUIAutomation
{
    int AutoSetFocus { get; set; }
    uint ConnectionTimeout { get; set; }
    uint TransactionTimeout { get; set; }
}

public interface IUIAutomationElement
{
    int CurrentIsPassword { get; }
    int[] GetRuntimeId();
    int CurrentProcessId { get; }
    IntPtr CurrentNativeWindowHandle { get; }
    int CurrentControlType { get; }
    string CurrentClassName { get; }
    string CurrentAutomationId { get; }
    object? GetCurrentPattern(int patternId);
}

public interface IUIAutomationTreeWalker
{
    IUIAutomationElement? GetParentElement(IUIAutomationElement element);
}

public interface IUIAutomationCacheRequest
{
}

public interface IUIAutomationEventHandler
{
    void HandleAutomationEvent(IUIAutomationElement sender, int eventId);
}

public interface IUIAutomationValuePattern
{
    int CurrentIsReadOnly { get; }
}

public interface IUIAutomationTextPattern
{
    IUIAutomationTextRangeArray GetSelection();
}

public interface IUIAutomationTextPattern2 : IUIAutomationTextPattern
{
    IUIAutomationTextRange? GetCaretRange(out int isActive);
}

public interface IUIAutomationTextEditPattern
{
    IUIAutomationTextRange? GetActiveComposition();
}

public interface IUIAutomationTextRangeArray
{
    int Length { get; }
    IUIAutomationTextRange GetElement(int index);
}

public interface IUIAutomationTextRange
{
    IUIAutomationTextRange Clone();
    int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);
    string GetText(int maxLength);
    IUIAutomationElement GetEnclosingElement();
    object GetAttributeValue(int attr);
}
