/*
 * Reports whether text contains any ASCII capital A–Z; other uppercase letters don't count.
 */
namespace SmartInput.Core.Detection;

public static class UppercaseLatinPolicy
{
    public static bool HasUppercaseLatin(string text) =>
        text.Any(character => character is >= 'A' and <= 'Z');
}
