using System;
using System.IO;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

/// <summary>
/// Host-side handle on the update folder: resolves its well-known file paths, creates the
/// folder on demand, reads free space, and deletes update files. Real I/O lives here.
/// </summary>
internal sealed class UpdateFolder
{
    /// <summary>The explicit update folder instead of the default under the per-user data folder.</summary>
    public UpdateFolder(string path) => Path = System.IO.Path.GetFullPath(path);

    /// <summary>The default update folder: %LocalAppData%\SmartInput\Updates.</summary>
    public static string DefaultPath =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SmartInput",
            "Updates");

    /// <summary>
    /// Always absolute, because the constructor resolves a relative path against the current
    /// directory once.
    /// </summary>
    public string Path { get; }

    public string SetupPath(string version) => System.IO.Path.Combine(Path, UpdateFileNames.SetupFileName(version));
    public string PartialPath(string version) => System.IO.Path.Combine(Path, UpdateFileNames.PartialFileName(version));
    public string LogPath(string version) => System.IO.Path.Combine(Path, UpdateFileNames.SetupLogFileName(version));
    public string ResultPath(string version) => System.IO.Path.Combine(Path, UpdateFileNames.SetupResultFileName(version));

    /// <summary>The marker file of a pending update.</summary>
    public string MarkerPath => System.IO.Path.Combine(Path, "pending-update.json");

    /// <summary>Creates the folder (and any missing parents) when absent; existing contents are untouched.</summary>
    public void EnsureExists() => Directory.CreateDirectory(Path);

    /// <summary>Free bytes on the folder's volume, or <c>null</c> if the volume cannot be read.</summary>
    public long? AvailableFreeSpace()
    {
        try
        {
            string? root = System.IO.Path.GetPathRoot(Path);
            // Path is already absolute, so a root is normally present; a network share root makes
            // DriveInfo throw ArgumentException, which is caught below and gives null.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            DiagnosticLog.Write("Updates", $"Free space unreadable: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>Deletes a version's setup download and partial file, if any.</summary>
    public void DeleteDownloads(string version)
    {
        // Each delete is tried on its own, since DeleteQuietly does not throw for I/O or access
        // failures.
        foreach (string file in new[] { PartialPath(version), SetupPath(version) })
            DeleteQuietly(file);
    }

    /// <summary>How long an update file of a version not yet installed is kept.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(30);

    /// <summary>The prefix and suffix around the version in each update file's name.</summary>
    private static readonly (string Prefix, string Suffix)[] FileNames =
        new Func<string, string>[]
        {
            UpdateFileNames.SetupFileName, UpdateFileNames.PartialFileName,
            UpdateFileNames.SetupLogFileName, UpdateFileNames.SetupResultFileName,
        }
        .Select(name => name("*").Split('*'))
        .Select(parts => (parts[0], parts[1]))
        .ToArray();

    /// <summary>
    /// Deletes the update files that are no longer of use: those of the installed version and older
    /// ones, and those left longer than <see cref="StaleAfter"/>. The files of
    /// <paramref name="protectedVersion"/> stay whatever their age; other files are not touched.
    /// </summary>
    public void CleanUp(string installedVersion, DateTimeOffset now, string? protectedVersion)
    {
        if (!Directory.Exists(Path))
            return;
        SemanticVersion.TryParse(installedVersion, out var installed);
        foreach (string file in Directory.EnumerateFiles(Path))
        {
            string name = System.IO.Path.GetFileName(file);
            string? version = FileNames
                .Where(pattern => name.Length > pattern.Prefix.Length + pattern.Suffix.Length
                    && name.StartsWith(pattern.Prefix, StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(pattern.Suffix, StringComparison.OrdinalIgnoreCase))
                .Select(pattern => name[pattern.Prefix.Length..^pattern.Suffix.Length])
                .FirstOrDefault();
            if (version is null || string.Equals(version, protectedVersion, StringComparison.OrdinalIgnoreCase))
                continue;
            bool installedOrOlder = installed is not null
                && SemanticVersion.TryParse(version, out var fileVersion) && fileVersion!.CompareTo(installed) <= 0;
            if (installedOrOlder || now - File.GetLastWriteTimeUtc(file) > StaleAfter)
                DeleteQuietly(file);
        }
    }

    /// <summary>Removes the marker file; a missing one is not an error.</summary>
    public void DeleteMarker() => DeleteQuietly(MarkerPath);

    /// <summary>
    /// Deletes a file, swallowing I/O failures so that a leftover file is logged rather than
    /// surfacing as a thrown error.
    /// </summary>
    public void DeleteQuietly(string file)
    {
        try
        {
            // File.Delete does not throw for a missing file, and a missing folder raises
            // DirectoryNotFoundException, an IOException, so both just log or pass.
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the file name and exception type are logged, not the full path.
            DiagnosticLog.Write("Updates", $"Delete {System.IO.Path.GetFileName(file)} failed: {ex.GetType().Name}");
        }
    }
}
