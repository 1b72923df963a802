/*
 * Reads the build's edition from a metadata stamp on its own assembly and derives two Store-only
 * behaviours from it: rewriting shell-facing paths into the package's LocalCache folder, and
 * telling whether the package's startup task launched the process. IsStore is fixed once when the
 * type initializes, so ShellPath and StartedByStartupTask return their input or false at once on
 * other builds. ShellPath gathers the real folders and leaves the matching to RedirectedPath and
 * PathBelow.
 */
using System.Reflection;
using global::Windows.Storage;
using Microsoft.Windows.AppLifecycle;

namespace SmartInput.WinUI.Services;

internal static class Edition
{
    internal const string StoreName = "Store";
    internal const string StartupTaskId = "FennovoStartup";

    /// <summary>
    /// A missing stamp yields null, which never equals StoreName, so such a build counts as Full.
    /// </summary>
    public static readonly bool IsStore =
        string.Equals(Stamped(), StoreName, StringComparison.Ordinal);

    public static string Name => IsStore ? StoreName : "Full";

    // The edition is stamped into the assembly's metadata at build time.
    private static string? Stamped() =>
        typeof(Edition).Assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "FennovoEdition")?.Value;

    // MSIX gives every package its own AppData: paths below LocalAppData or
    // RoamingAppData are redirected into the package's LocalCache folder.
    public static string ShellPath(string path)
    {
        if (!IsStore || string.IsNullOrEmpty(path)) return path;
        try
        {
            return RedirectedPath(path, ApplicationData.Current.LocalCacheFolder.Path,
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
        }
        // Without a usable package folder the path is left as given.
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException) { return path; }
    }

    internal static string RedirectedPath(string path, string localCache,
        string localAppData, string roamingAppData)
    {
        var local = PathBelow(path, localAppData);
        // The local root is tried before the roaming one; with localAppData C:\L and localCache
        // C:\C, the path C:\L\X\y becomes C:\C\Local\X\y.
        if (local != null) return Path.Combine(localCache, "Local", local);
        var roaming = PathBelow(path, roamingAppData);
        if (roaming != null) return Path.Combine(localCache, "Roaming", roaming);
        return path;
    }

    internal static string? PathBelow(string path, string root)
    {
        if (string.IsNullOrEmpty(root)) return null;
        // Trimming trailing separators makes C:\L\ and C:\L compare equal, and requiring a
        // separator after the parent keeps C:\Lx from counting as below C:\L.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(full, parent, StringComparison.OrdinalIgnoreCase)) return string.Empty;
        return full.StartsWith(parent + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)
            ? full.Substring(parent.Length + 1) : null;
    }

    // Whether the package's startup task launched this process.
    private const int ExtendedKindStartupTask = 1020;

    public static bool StartedByStartupTask()
    {
        if (!IsStore) return false;
        // The activation kind is compared as an integer; any listed failure while reading it
        // answers false.
        try { return (int)AppInstance.GetCurrent().GetActivatedEventArgs().Kind == ExtendedKindStartupTask; }
        catch (Exception ex) when (ex is InvalidOperationException or
            System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { return false; }
    }
}
