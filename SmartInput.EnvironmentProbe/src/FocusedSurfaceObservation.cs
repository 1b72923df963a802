using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Raw provider observation captured from the current shell focus point.</summary>
public sealed record FocusedSurfaceObservation(
    IdentityStrength IdentityStrength,
    int[]? RuntimeId,
    int ProcessId,
    int NativeWindowHandle,
    int ControlTypeId,
    string ClassName,
    string AutomationId,
    ProtectionState Protection,
    Editability Editability,
    bool HasValuePattern,
    bool HasTextPattern,
    bool HasTextEditPattern,
    List<string> AncestorClassNames,
    List<int> AncestorControlTypes,
    IReadOnlyList<int>? AncestorWindowHandles = null);
