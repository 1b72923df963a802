namespace SmartInput.Core.Updates;

/// <summary>
/// The download's rules, apart from its I/O: how often progress is shown, when a silent
/// connection counts as stalled, how much room a download needs, when an interrupted download
/// is resumed and after how long, what one HTTP response means, and which redirects are followed.
/// </summary>
public static class UpdateDownloadRules
{
    /// <summary>Redirects followed for one request; the next one fails the attempt.</summary>
    public const int MaximumRedirects = 5;

    /// <summary>Room kept free beside the download, for the setup to unpack its payload.</summary>
    public const long FreeSpaceHeadroom = 64L << 20;

    public static TimeSpan ProgressInterval { get; } = TimeSpan.FromMilliseconds(250);

    /// <summary>How long one wait for headers or for the next bytes may stay silent.</summary>
    public static TimeSpan StallTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>The waits before the first, second and third resume of one download.</summary>
    public static IReadOnlyList<TimeSpan> RetryDelays { get; } =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

    /// <summary>The bytes still to come plus the headroom.</summary>
    public static long RequiredFreeSpace(long size, long offset) => Math.Max(0, size - offset) + FreeSpaceHeadroom;

    /// <summary>
    /// Whether an interrupted download is resumed: while the retry budget lasts, and past the first
    /// resume only when this download has received bytes at all, so a dead connection is not
    /// waited on three times.
    /// </summary>
    public static bool ShouldResume(long receivedThisClick, int attempts)
        => attempts < RetryDelays.Count && (attempts == 0 || receivedThisClick > 0);

    /// <summary>
    /// What to do with a response to a request for the file from <paramref name="offset"/> (a
    /// Range request when it is above zero) of a file of <paramref name="size"/> bytes.
    /// </summary>
    public static DownloadResponsePlan Plan(int status, long? contentLength, long? rangeFrom, long size, long offset)
    {
        if (status is 301 or 302 or 303 or 307 or 308)
            return DownloadResponsePlan.Redirect;
        // The server cannot serve the range: the partial file is not a prefix of its file.
        if (status == 416)
            return DownloadResponsePlan.DeletePartialAndRestart;
        if (status == 200)
            return contentLength is { } whole && whole != size
                ? DownloadResponsePlan.SizeMismatch
                : DownloadResponsePlan.WriteFromStart;
        if (status == 206)
        {
            // A range other than the one asked for cannot be appended.
            if (rangeFrom != offset)
                return DownloadResponsePlan.DeletePartialAndRestart;
            return contentLength is { } rest && offset + rest != size
                ? DownloadResponsePlan.SizeMismatch
                : DownloadResponsePlan.Append;
        }

        return DownloadResponsePlan.HttpError;
    }

    /// <summary>
    /// Whether the redirect to <paramref name="location"/>, the <paramref name="followed"/>th of
    /// this request, is followed: an absolute https location within the limit.
    /// <paramref name="downgrade"/> says a location was refused for leaving https.
    /// </summary>
    public static bool TryFollowRedirect(Uri? location, int followed, out Uri next, out bool downgrade)
    {
        next = location!;
        downgrade = location is { IsAbsoluteUri: true } && location.Scheme != Uri.UriSchemeHttps;
        return location is { IsAbsoluteUri: true } && !downgrade && followed <= MaximumRedirects;
    }

    /// <summary>Bytes as megabytes (MiB), for display.</summary>
    public static double Megabytes(long bytes) => bytes / 1048576.0;
}
