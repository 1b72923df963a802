namespace SmartInput.App.Services;

using Microsoft.Win32;
using SmartInput.Core.Settings;

/// <summary>
/// Translation choice carried from the installer UI to the first Fennovo launch.
///
/// A missing or unrecognized value is not an error: the normal persisted language, or the
/// operating-system fallback on first run, remains in charge.
/// </summary>
internal static class InstallerLanguage
{
    private const string KeyPath = @"Software\ExampleVendor\Fennovo";
    private const string ValueName = "InstallerLanguage";

    /// <summary>
    /// Case and surrounding whitespace are ignored, so " FA " → Persian. Null or any other text →
    /// null.
    /// </summary>
    public static UiLanguage? Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "fa" => UiLanguage.Persian,
        "en" => UiLanguage.English,
        _ => null,
    };

    /// <summary>
    /// Reads the translation choice copied into HKLM by the installer. Users can still change
    /// the language afterwards from Fennovo's tray menu or Settings.
    /// </summary>
    public static string? ReadRegistryValue()
    {
        try
        {
            // The 64-bit view is forced, so the same key is read whatever the process bitness.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(KeyPath, writable: false);
            // A missing key, missing value or non-string value all give null.
            return key?.GetValue(ValueName) as string;
        }
        catch
        {
            // The language preference must never block input from starting.
            return null;
        }
    }
}
