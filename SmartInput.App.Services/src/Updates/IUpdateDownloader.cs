using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

/// <summary>
/// Fetches a release's setup into its partial file, resuming what is already there.
/// <see cref="UpdateDownloader"/> is the HTTP one.
/// </summary>
internal interface IUpdateDownloader : IDisposable
{
    /// <summary>Downloads to <paramref name="partialPath"/>; <paramref name="progress"/> receives the bytes on disk.</summary>
    Task<DownloadResult> DownloadAsync(
        UpdateTarget target, string partialPath, Action<long> progress, CancellationToken cancellationToken);
}

/// <summary>How a download ended. <see cref="Completed"/> means the partial file holds exactly the target's size, unverified.</summary>
internal enum DownloadOutcome
{
    Completed,
    Cancelled,
    Failed,
}

/// <summary>Why a download failed.</summary>
internal enum DownloadFailure
{
    None,
    Network,
    Stalled,
    HttpStatus,
    SizeMismatch,
    RedirectLimit,
    SchemeDowngrade,
    NotEnoughSpace,
    Disk,
}

/// <summary>A download's end and the bytes it left in the partial file.</summary>
internal sealed record DownloadResult(DownloadOutcome Outcome, DownloadFailure Failure, long BytesOnDisk);
