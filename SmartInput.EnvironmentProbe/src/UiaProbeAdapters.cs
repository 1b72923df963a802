/*
 * Wraps UI Automation COM objects behind the probe interfaces. UiaProbeElement exposes element
 * properties and pattern presence, and opens a UiaProbeTextSource or UiaProbeCompositionSource
 * when the matching pattern exists. The text source hands out UiaProbeTextRange wrappers for caret
 * and selection ranges. Each wrapper carries the shared IUIAutomation instance, which is needed
 * for element comparison and for recognizing the reserved mixed and not-supported attribute
 * values. Null strings and runtime ids become empty values, and a missing parent or pattern
 * becomes null.
 */
using Interop.UIAutomationClient;
using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Adapts COM UIA elements to the probe-owned interfaces without reading values.</summary>
public sealed class UiaProbeElement : IProbeElement
{
    private readonly IUIAutomation _automation;
    public UiaProbeElement(IUIAutomationElement element, IUIAutomation automation)
    {
        // The automation instance is shared with every wrapper this element creates, so neither
        // argument may be null.
        Element = element ?? throw new ArgumentNullException(nameof(element));
        _automation = automation ?? throw new ArgumentNullException(nameof(automation));
    }
    internal IUIAutomationElement Element { get; }
    /// <summary>
    /// UIA boolean properties arrive as integers, where nonzero means true.
    /// </summary>
    public bool IsPassword() => Element.CurrentIsPassword != 0;
    public int[] RuntimeId() => Element.GetRuntimeId() ?? Array.Empty<int>();
    public int ProcessId() => Element.CurrentProcessId;
    public int NativeWindowHandle() => Element.CurrentNativeWindowHandle.ToInt32();
    public int ControlType() => Element.CurrentControlType;
    public string ClassName() => Element.CurrentClassName ?? string.Empty;
    public string AutomationId() => Element.CurrentAutomationId ?? string.Empty;
    public IProbeElement? Parent()
    {
        // Walking the control view skips ancestors that exist only in the raw view; a null parent
        // at the root yields null.
        var parent = _automation.ControlViewWalker.GetParentElement(Element);
        return parent is null ? null : new UiaProbeElement(parent, _automation);
    }
    public bool HasValuePattern() => Element.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId) is IUIAutomationValuePattern;
    /// <summary>
    /// Throws NotSupportedException rather than returning false when the pattern is missing, so an
    /// absent pattern is not mistaken for an editable value; check HasValuePattern first.
    /// </summary>
    public bool ValuePatternIsReadOnly() => Element.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId) is IUIAutomationValuePattern v ? v.CurrentIsReadOnly != 0 : throw new NotSupportedException();
    public bool HasTextPattern() => Element.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId) is IUIAutomationTextPattern;
    public bool HasTextEditPattern() => Element.GetCurrentPattern(UIA_PatternIds.UIA_TextEditPatternId) is IUIAutomationTextEditPattern;
    public IProbeTextSource? OpenTextSource()
    {
        var pattern = Element.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId);
        // TextPattern2 must be matched first because it also satisfies the TextPattern arm;
        // reversing the arms would lose caret-range support. The same object fills both
        // constructor slots.
        return pattern switch
        {
            IUIAutomationTextPattern2 p2 => new UiaProbeTextSource(p2, p2, _automation),
            IUIAutomationTextPattern p1 => new UiaProbeTextSource(p1, null, _automation),
            _ => null
        };
    }
    public IProbeCompositionSource? OpenCompositionSource()
    {
        return Element.GetCurrentPattern(UIA_PatternIds.UIA_TextEditPatternId) is IUIAutomationTextEditPattern p ? new UiaProbeCompositionSource(p) : null;
    }
}

/// <summary>Adapts text patterns. This class never calls GetText.</summary>
internal sealed class UiaProbeTextSource : IProbeTextSource
{
    private readonly IUIAutomationTextPattern _pattern;
    private readonly IUIAutomationTextPattern2? _pattern2;
    private readonly IUIAutomation _automation;
    public UiaProbeTextSource(IUIAutomationTextPattern pattern, IUIAutomationTextPattern2? pattern2, IUIAutomation automation)
    {
        _pattern = pattern;
        _pattern2 = pattern2;
        _automation = automation;
    }
    public bool SupportsCaretRange => _pattern2 is not null;
    /// <summary>
    /// isActive is cleared first so the out value is defined on every return path.
    /// </summary>
    public IProbeTextRange? GetCaretRange(out bool isActive)
    {
        isActive = false;
        if (_pattern2 is null)
        {
            return null;
        }
        var range = _pattern2.GetCaretRange(out var active);
        isActive = active != 0;
        return range is null ? null : new UiaProbeTextRange(range, _automation);
    }
    /// <summary>
    /// A null selection array yields an empty list; each range in it gets its own wrapper.
    /// </summary>
    public IReadOnlyList<IProbeTextRange> GetSelection()
    {
        var selection = _pattern.GetSelection();
        var count = selection?.Length ?? 0;
        var result = new List<IProbeTextRange>(count);
        for (var i = 0; i < count; i++)
        {
            result.Add(new UiaProbeTextRange(selection!.GetElement(i), _automation));
        }
        return result;
    }
}

internal sealed class UiaProbeTextRange : IProbeTextRange
{
    private readonly IUIAutomationTextRange _range;
    private readonly IUIAutomation _automation;
    public UiaProbeTextRange(IUIAutomationTextRange range, IUIAutomation automation) { _range = range; _automation = automation; }
    /// <summary>
    /// Wraps a fresh COM clone, so moving endpoints on the copy leaves the original range as it
    /// was.
    /// </summary>
    public IProbeTextRange Clone() => new UiaProbeTextRange(_range.Clone(), _automation);
    /// <summary>
    /// Returns how far the endpoint actually moved, which can be less than count at the edges of
    /// the text.
    /// </summary>
    public int MoveStartByCharacters(int count) => _range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, TextUnit.TextUnit_Character, count);
    public int MoveEndByCharacters(int count) => _range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, TextUnit.TextUnit_Character, count);
    public string GetText(int maxLength)
    {
        // Rejecting zero and negative values keeps callers from asking UIA for unbounded text,
        // which it returns for -1.
        if (maxLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxLength));
        }
        return _range.GetText(maxLength);
    }
    public bool IsEnclosedBy(IProbeElement element)
    {
        // Only elements from this adapter carry a COM element to compare; any other implementation
        // yields false.
        if (element is not UiaProbeElement typed)
        {
            return false;
        }
        var enclosing = _range.GetEnclosingElement();
        return enclosing is not null && _automation.CompareElements(enclosing, typed.Element) != 0;
    }
    public RangeAttributeReading GetAttribute(RangeAttributeKind kind)
    {
        var id = kind switch
        {
            RangeAttributeKind.IsReadOnly => UIA_TextAttributeIds.UIA_IsReadOnlyAttributeId,
            RangeAttributeKind.HorizontalAlignment => UIA_TextAttributeIds.UIA_HorizontalTextAlignmentAttributeId,
            RangeAttributeKind.FlowDirection => UIA_TextAttributeIds.UIA_TextFlowDirectionsAttributeId,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        var value = _range.GetAttributeValue(id);
        // UIA returns these reserved values as shared objects, so they are recognized by reference
        // rather than by value.
        if (ReferenceEquals(value, _automation.ReservedMixedAttributeValue))
        {
            return new RangeAttributeReading(RangeAttributeState.Mixed, 0);
        }
        if (ReferenceEquals(value, _automation.ReservedNotSupportedValue))
        {
            return new RangeAttributeReading(RangeAttributeState.Unsupported, 0);
        }
        // Booleans such as the read-only attribute become 1 or 0, so callers can test Value != 0.
        // A value of any other type is reported as Failed.
        return value switch
        {
            int intValue => new RangeAttributeReading(RangeAttributeState.Value, intValue),
            bool boolValue => new RangeAttributeReading(RangeAttributeState.Value, boolValue ? 1 : 0),
            _ => new RangeAttributeReading(RangeAttributeState.Failed, 0)
        };
    }
}

internal sealed class UiaProbeCompositionSource : IProbeCompositionSource
{
    private readonly IUIAutomationTextEditPattern _pattern;
    public UiaProbeCompositionSource(IUIAutomationTextEditPattern pattern) => _pattern = pattern;
    public bool IsCompositionActive()
    {
        var range = _pattern.GetActiveComposition();
        // Composition counts as active only when a composition range exists and yields at least
        // one character; GetText(1) caps the read at that single character.
        return range is not null && !string.IsNullOrEmpty(range.GetText(1));
    }
}
