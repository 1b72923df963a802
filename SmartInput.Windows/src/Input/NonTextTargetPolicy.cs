using System;
using System.Collections.Generic;

namespace SmartInput.Windows.Input;

/// <summary>
/// A focused UI Automation control type that is not a writable text target.
///
/// A text substitution must never be posted into one. A menu item, a button,
/// or a menu bar does not accept typed characters; the substitution lands in
/// whatever is focused behind them, inside the host process.
/// </summary>
public static class NonTextTargetPolicy
{
    /// <summary>
    /// Null or empty control type is not treated as non-text, so an unknown type never blocks a
    /// substitution by itself.
    /// </summary>
    public static bool IsNonTextControl(string? controlType) =>
        !string.IsNullOrEmpty(controlType) && NonTextControlTypes.Contains(controlType);

    /// <summary>
    /// Case-insensitive, so "menuitem" and "MenuItem" match the same entry.
    /// </summary>
    private static readonly HashSet<string> NonTextControlTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Menu",
        "MenuBar",
        "MenuItem",
        "Button",
        "SplitButton",
    };
}
