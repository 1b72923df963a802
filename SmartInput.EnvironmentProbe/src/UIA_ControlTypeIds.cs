/*
 * Numeric UI Automation control type identifiers for buttons, check boxes, edits, images, radio
 * buttons and documents.
 */
namespace SmartInput.EnvironmentProbe;

public static class UIA_ControlTypeIds
{
    public const int UIA_ButtonControlTypeId = 50000;
    public const int UIA_CheckBoxControlTypeId = 50002;
    public const int UIA_EditControlTypeId = 50004;
    public const int UIA_ImageControlTypeId = 50006;
    public const int UIA_RadioButtonControlTypeId = 50013;
    public const int UIA_DocumentControlTypeId = 50030;
}
