using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Layouts;

/// <summary>
/// The members may hold null, though their types do not say so; check HasEnglish and HasPersian
/// first.
/// </summary>
public sealed record KeyboardLayoutPair(
    InstalledKeyboardLayout English,
    InstalledKeyboardLayout Persian)
{
    public bool HasEnglish => English is not null;
    public bool HasPersian => Persian is not null;
}

public sealed record InstallableKeyboardLayout(
    string LanguageId,
    string Klid,
    MessageKey Name)
{
    public string DisplayName => MessageText.Get(Name);
    /// <summary>
    /// Profile string in "language:KLID" form, e.g. "0429:00050429".
    /// </summary>
    public string InputProfile => LanguageId + ":" + Klid;
}

/// <summary>
/// One keyboard layout Windows lists as installed: its handle, KLID, language and the name
/// Windows shows for it.
/// </summary>
public sealed record InstalledKeyboardLayout(
    nint Handle,
    string Klid,
    ActiveLanguage Language,
    string DisplayName)
{
    /// <summary>
    /// Which Persian layout the KLID is: the standard one (00050429), the legacy one (00000429),
    /// or null for any other layout.
    /// </summary>
    public PersianKeyboardLayout? PersianVariant =>
        string.Equals(Klid, KeyboardLayoutInventory.PersianStandardKlid, StringComparison.OrdinalIgnoreCase) ? PersianKeyboardLayout.PersianStandard
        : string.Equals(Klid, KeyboardLayoutInventory.PersianLegacyKlid, StringComparison.OrdinalIgnoreCase) ? PersianKeyboardLayout.Legacy
        : null;
}
