/*
 * Watches one UI Automation element for text-changed and text-selection-changed events and
 * forwards each one to a caller's callback as a ContextChangeKind. Two long-lived Handler objects,
 * one for each event, are registered with the automation client. Subscribe first tears down any
 * earlier registration, then registers both handlers and reports each outcome separately.
 * Unsubscribe clears the callbacks before it removes the handlers.
 */
using Interop.UIAutomationClient;
using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.EnvironmentProbe;

public sealed class UiaChangeSubscriber : IProbeChangeSubscriber
{
    private readonly IUIAutomation _automation;
    private readonly Handler _textHandler;
    private readonly Handler _selectionHandler;
    /// <summary>
    /// Element the handlers are registered on; null when nothing is subscribed, which makes
    /// Unsubscribe return early.
    /// </summary>
    private IUIAutomationElement? _subscribed;

    public UiaChangeSubscriber(IUIAutomation automation)
    {
        _automation = automation ?? throw new ArgumentNullException(nameof(automation));
        _textHandler = new Handler(ContextChangeKind.TextOrCaretChanged);
        _selectionHandler = new Handler(ContextChangeKind.SelectionChanged);
    }

    public ChangeSubscriptionResult Subscribe(IProbeElement element, Action<ContextChangeKind> onChange)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(onChange);
        Unsubscribe();

        // Only UiaProbeElement carries an automation element, so any other implementation gets
        // Unavailable for both events and nothing is registered.
        if (element is not UiaProbeElement uia)
        {
            return new ChangeSubscriptionResult(ObservationStatus.Unavailable, ObservationStatus.Unavailable);
        }

        _textHandler.Callback = onChange;
        _selectionHandler.Callback = onChange;
        var text = TryAdd(UIA_TextAttributeIds.UIA_Text_TextChangedEventId, uia.Element, _textHandler);
        var selection = TryAdd(UIA_TextAttributeIds.UIA_Text_TextSelectionChangedEventId, uia.Element, _selectionHandler);
        // Stored even if both registrations failed, so a later Unsubscribe still attempts removal
        // and swallows any errors.
        _subscribed = uia.Element;
        return new ChangeSubscriptionResult(text, selection);
    }

    public void Unsubscribe()
    {
        var element = _subscribed;
        // Clearing state before the removal calls means an event arriving during teardown finds no
        // callback, and a second call returns early.
        _subscribed = null;
        _textHandler.Callback = null;
        _selectionHandler.Callback = null;
        if (element is null)
        {
            return;
        }

        TryRemove(UIA_TextAttributeIds.UIA_Text_TextChangedEventId, element, _textHandler);
        TryRemove(UIA_TextAttributeIds.UIA_Text_TextSelectionChangedEventId, element, _selectionHandler);
    }

    public void Dispose() => Unsubscribe();

    private ObservationStatus TryAdd(int eventId, IUIAutomationElement element, Handler handler)
    {
        try
        {
            // TreeScope_Element limits the event to this element alone; on failure,
            // ProbeFailureMapper turns the exception into a status instead of letting it
            // propagate.
            _automation.AddAutomationEventHandler(eventId, element, TreeScope.TreeScope_Element, null, handler);
            return ObservationStatus.Succeeded;
        }
        catch (Exception exception)
        {
            return ProbeFailureMapper.Map(exception);
        }
    }

    private void TryRemove(int eventId, IUIAutomationElement element, Handler handler)
    {
        try
        {
            _automation.RemoveAutomationEventHandler(eventId, element, handler);
        }
        catch (Exception)
        {
            // COM callback teardown is best-effort.
        }
    }

    /// <summary>
    /// Reused across subscriptions; the fixed kind lets one shared callback tell text changes from
    /// selection changes.
    /// </summary>
    private sealed class Handler : IUIAutomationEventHandler
    {
        private readonly ContextChangeKind _kind;

        public Handler(ContextChangeKind kind) => _kind = kind;

        public Action<ContextChangeKind>? Callback { get; set; }

        public void HandleAutomationEvent(IUIAutomationElement sender, int eventId)
        {
            Callback?.Invoke(_kind);
        }
    }
}
