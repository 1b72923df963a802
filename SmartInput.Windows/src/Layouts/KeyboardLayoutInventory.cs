/*
 * Reads the keyboard layouts Windows currently has loaded and turns each handle into a KLID, a
 * language and a display name. The list is cached for five seconds behind a lock. ResolvePair
 * picks one English and one Persian layout from such a list, and ResolveMapping turns the Persian
 * mapping setting into a concrete variant. TryInstall asks Windows to add a layout, then forces a
 * fresh read. Registry lookups fall back to the bare KLID when access fails.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Layouts;

public static class KeyboardLayoutInventory
{
    public const string PersianStandardKlid = "00050429";
    public const string PersianLegacyKlid = "00000429";
    public const string EnglishUsKlid = "00000409";
    private const string LayoutsKey = "SYSTEM\\CurrentControlSet\\Control\\Keyboard Layouts";

    /// <summary>
    /// Each entry pairs a language id with a KLID, so InputProfile yields strings such as
    /// "0429:00050429" for TryInstall.
    /// </summary>
    public static IReadOnlyList<InstallableKeyboardLayout> InstallablePersian { get; } =
    [
        new InstallableKeyboardLayout("0429", PersianStandardKlid, MessageKey.LayoutPersianStandard),
        new InstallableKeyboardLayout("0429", PersianLegacyKlid, MessageKey.LayoutPersian)
    ];

    public static IReadOnlyList<InstallableKeyboardLayout> InstallableEnglish { get; } =
    [
        new InstallableKeyboardLayout("0409", EnglishUsKlid, MessageKey.LayoutEnglishUs),
        new InstallableKeyboardLayout("0409", "00020409", MessageKey.LayoutEnglishUsInternational)
    ];

    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(5);

    private static readonly object Gate = new();

    private static IReadOnlyList<InstalledKeyboardLayout> _cached = Array.Empty<InstalledKeyboardLayout>();

    /// <summary>
    /// Starting at MinValue makes the first GetInstalled call always read.
    /// </summary>
    private static DateTime _cachedAtUtc = DateTime.MinValue;

    /// <summary>
    /// Reading under Gate means concurrent callers never run two reads at once, and refresh skips
    /// the cache window. The timestamp is set only after ReadInstalled returns. A read that throws
    /// therefore keeps the old list and time, so the next call retries.
    /// </summary>
    public static IReadOnlyList<InstalledKeyboardLayout> GetInstalled(bool refresh = false)
    {
        lock (Gate)
        {
            if (!refresh && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
            {
                return _cached;
            }

            DiagnosticJournal? journal = DiagnosticLog.Journal;
            long start = journal?.Timestamp ?? 0L;
            _cached = ReadInstalled();
            journal?.RecordDuration("layout.inventory.refresh@" + (Thread.CurrentThread.Name ?? "unnamed"), start);
            _cachedAtUtc = DateTime.UtcNow;
            return _cached;
        }
    }

    /// <summary>
    /// Each language is chosen independently through Pick. Either side comes back null when no
    /// layout of that language is installed.
    /// </summary>
    public static KeyboardLayoutPair ResolvePair(IReadOnlyList<InstalledKeyboardLayout> installed, string? preferredEnglishKlid, string? preferredPersianKlid, PersianKeyboardLayout mappingSetting = PersianKeyboardLayout.Automatic)
    {
        InstalledKeyboardLayout? english = Pick(installed, ActiveLanguage.English, preferredEnglishKlid, (InstalledKeyboardLayout layout) => string.Equals(layout.Klid, EnglishUsKlid, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
        // Lower rank wins. A layout matching a non-Automatic setting ranks 0, then standard
        // Persian 1, legacy 2, other Persian-language layouts 3. With setting Legacy and both
        // installed, legacy (0) beats standard (1); with Automatic, standard (1) beats legacy (2).
        InstalledKeyboardLayout? persian = Pick(installed, ActiveLanguage.Persian, preferredPersianKlid, (InstalledKeyboardLayout layout) => layout.PersianVariant != mappingSetting || mappingSetting == PersianKeyboardLayout.Automatic 
            ? layout.PersianVariant != PersianKeyboardLayout.PersianStandard 
                ? layout.PersianVariant is null ? 3 : 2 
                : 1
            : 0);
        return new KeyboardLayoutPair(english, persian);
    }

    /// <summary>
    /// Falls to the enum's default value when there is no Persian layout or its KLID is neither
    /// variant.
    /// </summary>
    public static PersianKeyboardLayout ResolveMapping(PersianKeyboardLayout setting, InstalledKeyboardLayout? defaultPersian) => setting == PersianKeyboardLayout.Automatic 
        ? defaultPersian?.PersianVariant ?? default
        : setting;

    /// <summary>
    /// Returns false only when Windows rejects the profile or the install API cannot be loaded;
    /// other exceptions propagate.
    /// </summary>
    public static bool TryInstall(InstallableKeyboardLayout layout, out string message)
    {
        try
        {
            if (!NativeMethods.InstallLayoutOrTip(layout.InputProfile, 0u))
            {
                message = MessageText.Format(MessageKey.LayoutNotInstalledByWindows, layout.DisplayName);
                return false;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            message = MessageText.Format(MessageKey.LayoutInstallUnsupported, layout.DisplayName);
            return false;
        }

        // Refreshing bypasses the cache so a just-added layout is seen. If it is still absent, the
        // message says it applies after sign-in.
        var present = GetInstalled(refresh: true).Any((InstalledKeyboardLayout candidate) => string.Equals(candidate.Klid, layout.Klid, StringComparison.OrdinalIgnoreCase));
        message = present 
            ? MessageText.Format(MessageKey.LayoutInstalled, layout.DisplayName) 
            : MessageText.Format(MessageKey.LayoutAddedAfterSignIn, layout.DisplayName);
        return true;
    }

    /// <summary>
    /// Keeps the primary-language bits of the low word (mask 0x3FF), so 0x0409 and 0x0809 both give
    /// 9 (English) and 0x0429 gives 41 (Persian).
    /// </summary>
    public static ActiveLanguage LanguageOf(nint handle) => ((int)((long)handle & 65535L) & 1023) switch
    {
        9 => ActiveLanguage.English,
        41 => ActiveLanguage.Persian,
        _ => ActiveLanguage.Unknown
    };

    internal static string KlidOf(nint handle, Func<int, string?> layoutIdLookup)
    {
        long value = (long)handle;
        // X4 gives upper-case hex, matching the upper-cased KLIDs ReadLayoutIds stores. A device
        // id the lookup cannot resolve, or a zero high word, falls back to "0000" plus the
        // language word.
        int language = (int)(value & 65535);
        int halves = (int)((value >> 16) & 65535);
        // A handle's high word with top nibble 0xF is a device id, whose low 12 bits index a
        // registry "Layout Id"; an IME's handle (top nibble 0xE) is its KLID whole; any other high
        // word is the language of the layout itself, e.g. 0x04090409 gives "00000409" and
        // 0x08090409 (the United Kingdom layout under English (US)) gives "00000809".
        return (halves & 61440) == 61440 ? layoutIdLookup(halves & 4095) ?? $"0000{language:X4}" : (halves & 61440) == 57344 ? $"{halves:X4}{language:X4}" : halves != 0 ? $"0000{halves:X4}" : $"0000{language:X4}";
    }

    /// <summary>
    /// A preferred KLID present among that language's layouts wins (case-insensitive). Otherwise
    /// the lowest rank wins, with ties kept in installed order since OrderBy is stable. No
    /// candidates gives null.
    /// </summary>
    private static InstalledKeyboardLayout? Pick(IReadOnlyList<InstalledKeyboardLayout> installed, ActiveLanguage language, string? preferredKlid, Func<InstalledKeyboardLayout, int> rank)
    {
        var candidates = installed.Where((InstalledKeyboardLayout layout) => layout.Language == language).ToList();
        if (!string.IsNullOrWhiteSpace(preferredKlid))
        {
            InstalledKeyboardLayout? selected = candidates.FirstOrDefault((InstalledKeyboardLayout layout) => string.Equals(layout.Klid, preferredKlid, StringComparison.OrdinalIgnoreCase));
            if (selected is not null)
            {
                return selected;
            }
        }

        return candidates.OrderBy(rank).FirstOrDefault();
    }

    private static IReadOnlyList<InstalledKeyboardLayout> ReadInstalled()
    {
        // The first call, with an empty buffer, returns only the count. Take(copied) covers a
        // second call that fills fewer entries or returns zero.
        var count = NativeMethods.GetKeyboardLayoutList(0, []);
        if (count <= 0)
        {
            return Array.Empty<InstalledKeyboardLayout>();
        }

        var handles = new nint[count];
        var copied = NativeMethods.GetKeyboardLayoutList(handles.Length, handles);
        // Being lazy, the registry is scanned only if some handle carries a device id, and at most
        // once per read.
        Lazy<Dictionary<int, string>> layoutIds = new Lazy<Dictionary<int, string>>(ReadLayoutIds);
        return handles.Take(Math.Max(0, copied)).Select(delegate (nint handle)
            {
                var klid = KlidOf(handle, (int id) => layoutIds.Value.GetValueOrDefault(id));
                return new InstalledKeyboardLayout(handle, klid, LanguageOf(handle), DisplayNameOf(klid));
            }).ToList();
    }

    /// <summary>
    /// A later subkey with the same id overwrites an earlier one. Access errors end the scan
    /// quietly, keeping entries already collected.
    /// </summary>
    private static Dictionary<int, string> ReadLayoutIds()
    {
        Dictionary<int, string> ids = new Dictionary<int, string>();
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(LayoutsKey);
            foreach (string klid in key?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var layout = key!.OpenSubKey(klid);
                if (layout?.GetValue("Layout Id") is string s && int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out int result))
                {
                    ids[result] = klid.ToUpperInvariant();
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        return ids;
    }

    /// <summary>
    /// Tries an indirect "@" resource name first, then a non-empty "Layout Text", then the KLID.
    /// The KLID is also returned on any registry or COM error.
    /// </summary>
    private static string DisplayNameOf(string klid)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(LayoutsKey + "\\" + klid);
            if (key?.GetValue("Layout Display Name") is string displayName && displayName.StartsWith('@'))
            {
                StringBuilder builder = new StringBuilder(256);
                if (NativeMethods.SHLoadIndirectString(displayName, builder, builder.Capacity, IntPtr.Zero) == 0)
                {
                    return builder.ToString();
                }
            }

            return key?.GetValue("Layout Text") is string layoutText && layoutText.Length > 0
                ? layoutText
                : klid;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or COMException)
        {
        }
        return klid;
    }
}
