/*
 * Converts between a WPF key press, a display string such as "Ctrl+Shift+K", and the modifier-flag
 * and virtual-key pair held in HotkeyGesture. TryFormat builds the string from a key press and
 * then validates it by parsing it back, so it only ever returns strings that TryParse accepts.
 * TryParse takes modifier words in any case and order plus exactly one key name. Every gesture it
 * produces carries ModNoRepeat in addition to the parsed modifiers.
 */
namespace SmartInput.App.Services;

using System.Collections.Generic;
using SmartInput.Core.Text.Localization;
using System.Windows.Input;

internal readonly record struct HotkeyGesture(uint Modifiers, uint VirtualKey)
{
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWindows = 0x0008;
    public const uint ModNoRepeat = 0x4000;

    public static bool TryFormat(Key key, ModifierKeys modifiers, out string value, out string error)
    {
        value = string.Empty;
        error = string.Empty;
        // A key press that is only a modifier, no key, or Key.System is rejected before the
        // modifiers are looked at.
        if (IsModifierKey(key) || key == Key.None || key == Key.System)
        {
            error = MessageText.Get(MessageKey.GesturePressModifierAndKey);
            return false;
        }

        // Drops any modifier flags other than these four.
        var relevant = modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows);
        if (relevant == ModifierKeys.None)
        {
            error = MessageText.Get(MessageKey.GestureIncludeModifier);
            return false;
        }

        // Capacity covers up to four modifiers plus the key.
        var parts = new List<string>(5);
        if (relevant.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (relevant.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (relevant.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (relevant.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        parts.Add(GetDisplayName(key));
        // For example, Control|Shift with Key.D5 gives "Ctrl+Shift+5", with modifiers always in
        // this fixed order.
        value = string.Join('+', parts);
        // If the round trip fails, the error comes from TryParse and ClearValue empties value
        // while keeping the result false.
        return TryParse(value, out _, out error) || ClearValue(out value);
    }

    private static bool ClearValue(out string value)
    {
        value = string.Empty;
        return false;
    }

    public static bool IsModifierKey(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>
    /// For example, " shift + CTRL + k " splits into "shift", "CTRL" and "k", giving
    /// Shift|Control|NoRepeat with K. Repeated modifiers are harmless, and empty pieces from "++"
    /// are discarded.
    /// </summary>
    public static bool TryParse(string value, out HotkeyGesture gesture, out string error)
    {
        gesture = default;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = MessageText.Get(MessageKey.GestureRequired);
            return false;
        }

        uint modifiers = 0;
        Key? key = null;
        foreach (var part in value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control": modifiers |= ModControl; break;
                case "alt": modifiers |= ModAlt; break;
                case "shift": modifiers |= ModShift; break;
                case "win": case "windows": modifiers |= ModWindows; break;
                default:
                    // A second non-modifier word fails here, just as an unrecognised name does.
                    if (key is not null || !TryParseKey(part, out var parsedKey))
                    {
                        error = MessageText.Format(MessageKey.GestureInvalid, value);
                        return false;
                    }

                    key = parsedKey;
                    break;
            }
        }

        if (modifiers == 0 || key is null)
        {
            error = MessageText.Get(MessageKey.GestureNeedsModifierAndKey);
            return false;
        }

        // The WPF key is mapped to its virtual-key code through KeyInterop.
        gesture = new HotkeyGesture(modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key.Value));
        return true;
    }

    private static bool TryParseKey(string value, out Key key)
    {
        // Aliases are looked up without regard to case before falling back to KeyConverter.
        if (new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
            {
                ["Enter"] = Key.Enter,
                ["Return"] = Key.Return,
                ["Space"] = Key.Space,
                ["Backspace"] = Key.Back,
                ["Delete"] = Key.Delete,
                ["Tab"] = Key.Tab,
                ["Escape"] = Key.Escape,
            }.TryGetValue(value, out key))
        {
            return true;
        }

        try
        {
            // KeyConverter throws NotSupportedException or ArgumentException for unknown names,
            // which is treated as "not a key". Key.None is also refused.
            if (new KeyConverter().ConvertFromInvariantString(value) is Key parsed && parsed != Key.None)
            {
                key = parsed;
                return true;
            }
        }
        catch (NotSupportedException) { }
        catch (ArgumentException) { }

        key = Key.None;
        return false;
    }

    private static string GetDisplayName(Key key)
    {
        if (key is >= Key.D0 and <= Key.D9)
        {
            // Key.D7 minus Key.D0 is 7, so digit keys display as a bare "7".
            return ((int)key - (int)Key.D0).ToString();
        }

        // These names are all in TryParseKey's alias table, so they parse back.
        return key switch
        {
            Key.Return => "Enter",
            Key.Back => "Backspace",
            Key.Space => "Space",
            Key.Delete => "Delete",
            Key.Tab => "Tab",
            _ => new KeyConverter().ConvertToInvariantString(key) ?? key.ToString(),
        };
    }
}
