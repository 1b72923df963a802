// Stands in for Windows UI Automation's COM interop (Interop.UIAutomationClient): the automation
// object that a Windows build creates from the CUIAutomation8 coclass. Every instance looks at the
// one in-memory desktop of StandInDesktop.cs.
namespace Interop.UIAutomationClient;

public class CUIAutomation8Class : IUIAutomation2
{
    private readonly StandInDesktop _desktop = StandInDesktop.Shared;

    public int AutoSetFocus { get; set; } = 1;

    public uint ConnectionTimeout { get; set; } = 2000;

    public uint TransactionTimeout { get; set; } = 20000;

    public IUIAutomationElement GetFocusedElement() => _desktop.Focused;

    public IUIAutomationTreeWalker ControlViewWalker => _desktop;

    /// <summary>Nonzero when both elements have the same runtime id, as in UI Automation.</summary>
    public int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2) =>
        el1.GetRuntimeId().AsSpan().SequenceEqual(el2.GetRuntimeId()) ? 1 : 0;

    public object ReservedMixedAttributeValue => StandInDesktop.Mixed;

    public object ReservedNotSupportedValue => StandInDesktop.NotSupported;

    public void AddAutomationEventHandler(int eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest? cacheRequest, IUIAutomationEventHandler handler) =>
        _desktop.AddHandler(eventId, handler);

    public void RemoveAutomationEventHandler(int eventId, IUIAutomationElement element, IUIAutomationEventHandler handler) =>
        _desktop.RemoveHandler(eventId, handler);
}
