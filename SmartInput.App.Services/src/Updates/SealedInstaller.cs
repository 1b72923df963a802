using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

/// <summary>What checking a setup file against its release found.</summary>
internal enum SealOutcome
{
    Sealed,
    /// <summary>There is no file to check, or it could not be opened.</summary>
    Missing,
    /// <summary>The file's size is not the release's: an incomplete or other file, deleted.</summary>
    Mismatch,
    /// <summary>The size is right but the SHA-256 is not: not the published file, deleted.</summary>
    Rejected,
}

/// <summary>
/// A setup file verified against its release (size and SHA-256, through
/// <see cref="InstallerVerification"/>) and held open from the check until the setup has started:
/// the handle admits readers only, so nothing can replace or change the file between the check and
/// the launch. Disposing lets the file go.
/// </summary>
internal sealed class SealedInstaller : IDisposable
{
    private readonly FileStream _hold;

    private SealedInstaller(string path, UpdateTarget target, FileStream hold)
    {
        Path = path;
        Target = target;
        _hold = hold;
    }

    public string Path { get; }

    public UpdateTarget Target { get; }

    /// <summary>True while the file is held.</summary>
    public bool IsSealed { get; private set; } = true;

    /// <summary>Checks and holds the setup file already at <paramref name="setupPath"/>.</summary>
    public static (SealedInstaller? Installer, SealOutcome Outcome) Open(string setupPath, UpdateTarget target)
    {
        FileStream hold;
        try
        {
            hold = new FileStream(setupPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (null, SealOutcome.Missing);
        }

        var verdict = InstallerVerification.Verify(hold, target.Size, target.Sha256);
        if (verdict == InstallerVerdict.Verified)
            return (new SealedInstaller(setupPath, target, hold), SealOutcome.Sealed);

        // A file that is not the release's is never run, nor checked again.
        hold.Dispose();
        File.Delete(setupPath);
        return (null, verdict == InstallerVerdict.SizeMismatch ? SealOutcome.Mismatch : SealOutcome.Rejected);
    }

    /// <summary>Moves a finished download to the setup's name, then checks and holds it.</summary>
    public static (SealedInstaller? Installer, SealOutcome Outcome) Seal(string partialPath, string setupPath, UpdateTarget target)
    {
        if (!File.Exists(partialPath))
            return (null, SealOutcome.Missing);
        File.Move(partialPath, setupPath, overwrite: true);
        return Open(setupPath, target);
    }

    public void Dispose()
    {
        IsSealed = false;
        _hold.Dispose();
    }
}
