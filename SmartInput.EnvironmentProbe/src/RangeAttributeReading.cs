using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Represents a classified UIA range-pattern attribute observation.</summary>
public readonly record struct RangeAttributeReading(RangeAttributeState State, int Value = 0);
