namespace SmartInput.Windows.Input;

/// <summary>Immutable, non-retaining result of one focused-field provenance query.</summary>
public sealed record TechnicalTextFieldSnapshot(
    string ProcessName,
    string ControlType,
    string Name,
    string AutomationId,
    string ClassName,
    string Value,
    bool IsPassword);
