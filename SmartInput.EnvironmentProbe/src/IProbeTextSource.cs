/*
 * Text access for an element: the caret range and selection ranges, which can be cloned, moved by
 * characters, read up to a length and queried for attributes, with RangeAttributeState naming the
 * outcomes.
 */
namespace SmartInput.EnvironmentProbe;

public interface IProbeTextSource
{
    bool SupportsCaretRange { get; }
    IProbeTextRange? GetCaretRange(out bool isActive);
    IReadOnlyList<IProbeTextRange> GetSelection();
}

public enum RangeAttributeKind
{
    IsReadOnly,
    HorizontalAlignment,
    FlowDirection,
}

public enum RangeAttributeState
{
    NotAttempted,
    Value,
    Mixed,
    Unsupported,
    Failed,
}

public interface IProbeTextRange
{
    IProbeTextRange Clone();
    int MoveStartByCharacters(int count);
    int MoveEndByCharacters(int count);
    string GetText(int maxLength);
    RangeAttributeReading GetAttribute(RangeAttributeKind kind);
    bool IsEnclosedBy(IProbeElement element);
}
