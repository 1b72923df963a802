/*
 * UI Automation pattern and text attribute identifiers, plus two event identifiers that
 * UiaChangeSubscriber registers to watch text and selection changes.
 */
namespace SmartInput.EnvironmentProbe;

public static class UIA_PatternIds
{
    public const int UIA_ValuePatternId = 10002;
    public const int UIA_TextPatternId = 10014;
    public const int UIA_TextPattern2Id = 10024;
    public const int UIA_TextEditPatternId = 10032;
}

public static class UIA_TextAttributeIds
{
    public const int UIA_IsReadOnlyAttributeId = 40015;
    public const int UIA_HorizontalTextAlignmentAttributeId = 40009;
    public const int UIA_TextFlowDirectionsAttributeId = 40028;
    public const int UIA_Text_TextChangedEventId = 20015;
    public const int UIA_Text_TextSelectionChangedEventId = 20014;
}
