using System.IO;

namespace SmartInput.Core.Updates;

/// <summary>
/// One entry found under an update cache folder, as the validator sees it.
/// </summary>
/// <remarks>
/// Deliberately not <c>FileSystemInfo</c>: the validation is a pure function over ordered names so the marker-file
/// rule can be tested without a filesystem, and the caller does the enumeration it already owns.
/// </remarks>
/// <param name="Name">The entry name, relative to the folder rather than a full path.</param>
/// <param name="LastWriteUtc">Last write time in UTC, used only to pick between two unmarked folders.</param>
public sealed record UpdateFolderEntry(string Name, DateTimeOffset LastWriteUtc);
