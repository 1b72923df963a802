/*
 * Abstractions over an accessibility element tree. A focus source yields the focused element and
 * window handles, each element reports its identity, control type and supported patterns and can
 * open text or composition sources, and a change subscriber reports changes on one element.
 */
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.EnvironmentProbe;

public interface IProbeElement
{
    bool IsPassword();
    int[] RuntimeId();
    int ProcessId();
    int NativeWindowHandle();
    int ControlType();
    string ClassName();
    string AutomationId();
    IProbeElement? Parent();
    bool HasValuePattern();
    bool ValuePatternIsReadOnly();
    bool HasTextPattern();
    bool HasTextEditPattern();
    IProbeTextSource? OpenTextSource();
    IProbeCompositionSource? OpenCompositionSource();
}

public interface IProbeCompositionSource
{
    bool IsCompositionActive();
}

public interface IProbeFocusSource
{
    IProbeElement? GetFocusedElement();
    int GetForegroundRootWindow();
    int GetRootWindow(int windowHandle);
    NativeMetadataReader.NativeSelectionResult ReadNativeSelection(int windowHandle);
}

public interface IProbeChangeSubscriber : IDisposable
{
    /// <summary>
    /// Returns a separate ObservationStatus for each watched event rather than throwing, and the UI
    /// Automation implementation drops any earlier subscription first.
    /// </summary>
    ChangeSubscriptionResult Subscribe(IProbeElement element, Action<ContextChangeKind> onChange);
    void Unsubscribe();
}
