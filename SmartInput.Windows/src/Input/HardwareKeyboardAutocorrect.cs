using Microsoft.Win32;

namespace SmartInput.Windows.Input;

/// <summary>
/// The Windows setting "Autocorrect misspelled words as I type" for hardware keyboards
/// (Settings › Time &amp; language › Typing), read from the current user's registry and kept for
/// half a minute between reads.
/// </summary>
public static class HardwareKeyboardAutocorrect
{
    private const string SettingsKey = @"Software\Microsoft\Input\Settings";
    private const string ValueName = "EnableHwkbAutocorrection";
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    private static readonly object Gate = new();
    private static bool _isOn;
    private static string _description = "not read yet";
    private static DateTime _readAtUtc = DateTime.MinValue;

    /// <summary>Whether the setting was on at the last read.</summary>
    public static bool IsOn()
    {
        lock (Gate) return _isOn;
    }

    /// <summary>Reads the setting again when the last read is more than half a minute old.</summary>
    public static void RefreshIfStale()
    {
        lock (Gate)
        {
            if (DateTime.UtcNow - _readAtUtc < StaleAfter) return;
            _readAtUtc = DateTime.UtcNow;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(SettingsKey);
                // Absent, the setting is at its Windows default, which is off.
                var value = key?.GetValue(ValueName);
                _isOn = value is int number && number != 0;
                _description = value is null ? "off (not set)" : $"{(_isOn ? "on" : "off")} ({ValueName}={value})";
            }
            catch (Exception x) when (x is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                _isOn = false;
                _description = $"unknown ({x.GetType().Name})";
            }
        }
    }

    /// <summary>The state at the last read and where it came from, for the log.</summary>
    public static string Describe()
    {
        lock (Gate) return _description;
    }
}
