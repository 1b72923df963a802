using System.Globalization;
using SmartInput.Core.Text.Localization;

namespace SmartInput.Core.Dictionaries;

/// <summary>
/// Thrown instead of writing a store whose unreadable file could not be copied aside: writing
/// would replace the only copy of what the user had.
/// </summary>
public sealed class StoreWriteBlockedException : IOException
{
    public StoreWriteBlockedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Keeps a copy of a store file that could not be read, beside it, before the app starts over
/// with an empty store that will later overwrite it. When no copy can be made the file is blocked:
/// nothing may write it until a retry keeps the copy.
/// </summary>
public static class UnreadableFileBackup
{
    private static readonly object Gate = new();

    /// <summary>Blocked paths and the reason their file could not be read.</summary>
    private static readonly Dictionary<string, string> Blocked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What happened at the last keep, for the user: the copy's name or the block; null before any.</summary>
    public static string? LastProblem { get; private set; }

    /// <summary>Keeps a copy of <paramref name="path"/>; the reason is a catalogue text.</summary>
    /// <returns>The copy's path, or null when no copy could be made and the file is now blocked.</returns>
    public static string? Keep(string path, MessageKey reason, params object[] args)
        => Keep(path, args.Length == 0 ? MessageText.Get(reason) : MessageText.Format(reason, args));

    /// <summary>Keeps a copy of <paramref name="path"/>, whose content could not be read for <paramref name="reason"/>.</summary>
    /// <returns>The copy's path, or null when no copy could be made and the file is now blocked.</returns>
    public static string? Keep(string path, string reason)
    {
        var full = Path.GetFullPath(path);
        lock (Gate)
        {
            var copy = TryCopy(full);
            if (copy is null)
            {
                Blocked[full] = reason;
                LastProblem = MessageText.Format(MessageKey.UnreadableFileBlocked, Path.GetFileName(full), reason);
                return null;
            }

            Blocked.Remove(full);
            if (copy == full)
            {
                return copy;
            }

            LastProblem = MessageText.Format(MessageKey.UnreadableFileCopyKept, Path.GetFileName(full), reason, Path.GetFileName(copy));
            return copy;
        }
    }

    /// <summary>Why writing <paramref name="path"/> is blocked; null when it is not.</summary>
    public static string? BlockedReason(string path)
    {
        var full = Path.GetFullPath(path);
        lock (Gate)
        {
            return Blocked.TryGetValue(full, out var reason)
                ? MessageText.Format(MessageKey.UnreadableFileBlocked, Path.GetFileName(full), reason)
                : null;
        }
    }

    /// <summary>Tries again to keep the copy of a blocked file; true when the file is no longer blocked.</summary>
    public static bool Retry(string path)
    {
        string? reason;
        lock (Gate)
        {
            if (!Blocked.TryGetValue(Path.GetFullPath(path), out reason))
            {
                return true;
            }
        }

        return Keep(path, reason) is not null;
    }

    public static void ThrowIfBlocked(string path)
    {
        if (BlockedReason(path) is { } reason)
        {
            throw new StoreWriteBlockedException(reason);
        }
    }

    /// <summary>
    /// Copies the file to "name.unreadable-yyyyMMdd-HHmmss.ext" beside it (with a counter when that
    /// exists), or answers null. A file that is gone needs no copy: its own path is answered.
    /// </summary>
    private static string? TryCopy(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return path;
            }

            var directory = Path.GetDirectoryName(path)!;
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var stem = $"{Path.GetFileNameWithoutExtension(path)}.unreadable-{stamp}";
            var copy = Path.Combine(directory, stem + Path.GetExtension(path));
            for (var attempt = 2; File.Exists(copy); attempt++)
            {
                copy = Path.Combine(directory, $"{stem}-{attempt}{Path.GetExtension(path)}");
            }

            File.Copy(path, copy);
            return copy;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
