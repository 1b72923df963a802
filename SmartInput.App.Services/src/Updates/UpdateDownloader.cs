/*
 * Downloads an update's setup file into a partial file on disk, resuming with HTTP `Range`
 * requests and reporting completion only when the file holds exactly the target's size.
 * DownloadAsync checks the existing partial length and free space, then loops over attempts. In
 * each attempt, AttemptAsync sends a GET, follows redirects, asks UpdateDownloadRules for a plan
 * from the response and hands the body to WriteAsync. A per-call Run carries the target, current
 * offset, bytes received in this call and the throttled progress callback. Each attempt's verdict
 * decides whether DownloadAsync returns, waits and resumes, or deletes the partial file and starts
 * over once.
 */
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

internal sealed class UpdateDownloader : IUpdateDownloader, IDisposable
{
    // One answer per HTTP exchange. `Completed` never carries part of a file: it is only given
    // once the partial file holds exactly the target's size.
    private enum AttemptKind { Completed, Transient, RangeRefused, Failed }

    /// <summary>
    /// Host is the host of the last URI tried, so after a redirect it names the redirect target;
    /// HttpStatus stays null when no response arrived.
    /// </summary>
    private sealed record Attempt(
        AttemptKind Kind,
        DownloadFailure Failure,
        string Host,
        int? HttpStatus = null)
    {
        public static Attempt Transient(DownloadFailure failure, string host, int? status = null) =>
            new(AttemptKind.Transient, failure, host, status);

        public static Attempt Failed(DownloadFailure failure, string host, int? status = null) =>
            new(AttemptKind.Failed, failure, host, status);
    }

    /// <summary>
    /// Created fresh for each DownloadAsync call and shared by AttemptAsync and WriteAsync, so
    /// ReceivedThisClick and the throttle clock start at zero for every call.
    /// </summary>
    private sealed class Run(
        UpdateTarget target,
        string partialPath,
        Action<long> progress)
    {
        public UpdateTarget Target { get; } = target;
        public string PartialPath { get; } = partialPath;
        /// <summary>
        /// Starts from whatever is already on disk, so a file left by an earlier call is resumed
        /// rather than refetched.
        /// </summary>
        public long Offset { get; set; } = PartialLength(partialPath);
        public long ReceivedThisClick { get; set; }

        private Action<long> _progress = progress;
        /// <summary>
        /// MinValue makes the first unforced report always pass the throttle.
        /// </summary>
        private DateTimeOffset _lastReport = DateTimeOffset.MinValue;

        // Throttled to one tick per UpdateDownloadRules.ProgressInterval, but the tick that
        // reaches the file's own size is always delivered so the figure can end at 100.
        public void Report(long position, TimeProvider clock, bool force)
        {
            var now = clock.GetUtcNow();
            if (!force && now - _lastReport < UpdateDownloadRules.ProgressInterval) return;
            _lastReport = now;
            _progress(position);
        }
    }

    private readonly HttpClient _client;
    /// <summary>
    /// Takes the partial file's directory and returns free bytes, or null when unknown; null skips
    /// the space check entirely.
    /// </summary>
    private readonly Func<string, long?> _freeSpace;
    /// <summary>
    /// Injectable so retry waits can be replaced; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _stallTimeout;
    private readonly TimeProvider _clock;

    public UpdateDownloader(
        HttpClient client,
        Func<string, long?> freeSpace,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? stallTimeout = null,
        TimeProvider? clock = null)
    {
        _client = client;
        _freeSpace = freeSpace;
        _delay = delay ?? Task.Delay;
        _stallTimeout = stallTimeout ?? UpdateDownloadRules.StallTimeout;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<DownloadResult> DownloadAsync(
        UpdateTarget target,
        string partialPath,
        Action<long> progress,
        CancellationToken cancellationToken)
    {
        var run = new Run(target, partialPath, progress);

        // A partial file longer than the target cannot be a prefix of it; for example, 120 bytes
        // against a 100-byte target is deleted and the download restarts at 0.
        if (run.Offset > target.Size)
        {
            DeleteQuietly(partialPath);
            run.Offset = 0;
        }

        // An already complete file returns at once, before the free-space check and without any
        // request.
        if (run.Offset == target.Size)
            return new DownloadResult(DownloadOutcome.Completed, DownloadFailure.None, run.Offset);

        var required = UpdateDownloadRules.RequiredFreeSpace(target.Size, run.Offset);
        var free = _freeSpace(Path.GetDirectoryName(partialPath)!);
        if (free is { } bytes && bytes < required)
        {
            DiagnosticLog.Write("Updates", $"Download version={target.Version} refused: free={bytes} required={required}");
            return new DownloadResult(DownloadOutcome.Failed, DownloadFailure.NotEnoughSpace, run.Offset);
        }

        var attempts = 0;
        var rangeRefetched = false;

        while (true)
        {
            Attempt attempt;
            try
            {
                attempt = await AttemptAsync(run, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The partial file keeps whatever it holds, so a later download resumes from it.
                DiagnosticLog.Write("Updates", $"Download version={target.Version} cancelled at={PartialLength(partialPath)}");
                return new DownloadResult(DownloadOutcome.Cancelled, DownloadFailure.None, PartialLength(partialPath));
            }

            // The file on disk, not the attempt, is the source of truth for the next `Range`
            // start, since WriteAsync may have appended, recreated or deleted it.
            run.Offset = PartialLength(partialPath);

            switch (attempt.Kind)
            {
                case AttemptKind.Completed:
                    DiagnosticLog.Write("Updates", $"Download version={target.Version} completed size={run.Offset} host={attempt.Host}");
                    return new DownloadResult(DownloadOutcome.Completed, DownloadFailure.None, run.Offset);

                // A refused range is retried from scratch only once per call; a second refusal
                // falls through and is reported as SizeMismatch.
                case AttemptKind.RangeRefused when !rangeRefetched:
                    rangeRefetched = true;
                    DeleteQuietly(partialPath);
                    run.Offset = 0;
                    continue;

                // `attempts` is read before it is incremented: the first resume waits
                // RetryDelays[0] and logs "resume 1". ShouldResume also sees bytes gained this
                // call, so progress can affect whether retrying continues.
                case AttemptKind.Transient when UpdateDownloadRules.ShouldResume(run.ReceivedThisClick, attempts):
                    var wait = UpdateDownloadRules.RetryDelays[attempts++];
                    DiagnosticLog.Write("Updates", $"Download version={target.Version} {attempt.Failure} at={run.Offset} host={attempt.Host}; resume {attempts} in {wait.TotalSeconds:0} s");
                    try
                    {
                        await _delay(wait, cancellationToken);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Offset was just reread from disk, so the cancelled result reports the
                        // bytes actually kept.
                        return new DownloadResult(DownloadOutcome.Cancelled, DownloadFailure.None, run.Offset);
                    }
                    continue;
            }

            // `Failed`, an exhausted budget, or a second refused range all land here.
            var failure = attempt.Kind == AttemptKind.RangeRefused ? DownloadFailure.SizeMismatch : attempt.Failure;
            // The status prints as "-" for failures without a response, such as network errors
            // before headers.
            DiagnosticLog.Write("Updates", $"Download version={target.Version} failed={failure} http={attempt.HttpStatus?.ToString() ?? "-"} at={run.Offset} host={attempt.Host} resumes={attempts}");
            return new DownloadResult(DownloadOutcome.Failed, failure, run.Offset);
        }
    }

    /// <summary>
    /// The downloader owns the injected HttpClient and disposes it with itself.
    /// </summary>
    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Performs one HTTP exchange, including any redirect chain, and turns it into one Attempt;
    /// only a caller cancellation escapes as an exception.
    /// </summary>
    private async Task<Attempt> AttemptAsync(Run run, CancellationToken cancellationToken)
    {
        var uri = run.Target.SetupUri;
        var followed = 0;

        while (true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // An open-ended range from the current offset asks for the rest of the file; at offset
            // 0 no range is sent, so a full body is expected.
            if (run.Offset > 0)
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(run.Offset, null);

            // The stall source covers only the wait for the response headers, so a silent socket
            // surfaces within the stall timeout instead of waiting on the OS's own TCP timeouts.
            HttpResponseMessage response;
            using (var stall = Stall(cancellationToken))
            {
                // A caller cancellation is not caught here and propagates to DownloadAsync's
                // handler, which returns Cancelled.
                try { response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return Attempt.Transient(DownloadFailure.Stalled, uri.Host); }
                catch (HttpRequestException) { return Attempt.Transient(DownloadFailure.Network, uri.Host); }
            }

            // The body is written inside this block, so the response stays open until WriteAsync
            // has finished reading it.
            using (response)
            {
                var status = (int)response.StatusCode;
                // The plan depends on status, Content-Length, the Content-Range start, target size
                // and current offset.
                var plan = UpdateDownloadRules.Plan(
                    status,
                    response.Content.Headers.ContentLength,
                    response.Content.Headers.ContentRange?.From,
                    run.Target.Size,
                    run.Offset);

                switch (plan)
                {
                    case DownloadResponsePlan.Redirect:
                        // The redirect count restarts with each attempt, and every hop reuses the
                        // same `Range` header.
                        followed++;
                        if (!UpdateDownloadRules.TryFollowRedirect(response.Headers.Location, followed, out var next, out var downgrade))
                            return Attempt.Failed(downgrade ? DownloadFailure.SchemeDowngrade : DownloadFailure.RedirectLimit, uri.Host, status);
                        uri = next;
                        continue;

                    // Nothing is deleted here; DownloadAsync deletes the partial file and decides
                    // whether a restart is still allowed.
                    case DownloadResponsePlan.DeletePartialAndRestart:
                        return new Attempt(AttemptKind.RangeRefused, DownloadFailure.SizeMismatch, uri.Host, status);

                    case DownloadResponsePlan.SizeMismatch:
                        return Attempt.Failed(DownloadFailure.SizeMismatch, uri.Host, status);

                    case DownloadResponsePlan.HttpError:
                        return Attempt.Failed(DownloadFailure.HttpStatus, uri.Host, status);
                }

                // Any plan not handled above reaches here; only Append keeps the existing bytes.
                return await WriteAsync(run, response, append: plan == DownloadResponsePlan.Append, uri.Host, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Copies the body into the partial file and classifies the end: read faults are transient,
    /// disk faults and overruns are final, and a short body is transient.
    /// </summary>
    private async Task<Attempt> WriteAsync(
        Run run,
        HttpResponseMessage response,
        bool append,
        string host,
        CancellationToken cancellationToken)
    {
        var status = (int)response.StatusCode;
        Stream source;
        try { source = await response.Content.ReadAsStreamAsync(cancellationToken); }
        catch (Exception ex) when (ex is IOException or HttpRequestException) { return Attempt.Transient(DownloadFailure.Network, host, status); }

        await using (source)
        {
            // `Append` adds to the partial file; every other plan that gets here starts it over.
            FileStream file;
            try
            {
                // FileMode.Create truncates an existing partial file. FileShare.None keeps other
                // writers out, and an open failure is final, so it is not retried.
                file = new FileStream(
                    run.PartialPath,
                    append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    64 * 1024);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Attempt.Failed(DownloadFailure.Disk, host, status);
            }

            await using (file)
            {
                // Position tracks the file's absolute length, which lets the overrun and
                // completion checks compare directly against the target size.
                var position = append ? run.Offset : 0;
                var situation = false;
                var buffer = new byte[64 * 1024];

                // The forced first tick shows the starting point at once, for example 40 of 100 on
                // a resume.
                run.Report(position, _clock, force: true);

                while (true)
                {
                    Attempt? interrupted = null;
                    int read;
                    // Each read gets its own stall timer, so the timeout limits silence between
                    // chunks rather than the whole body.
                    using (var stall = Stall(cancellationToken))
                    {
                        try { read = await source.ReadAsync(buffer, stall.Token); }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { interrupted = Attempt.Transient(DownloadFailure.Stalled, host, status); read = 0; }
                        catch (Exception ex) when (ex is IOException or HttpRequestException) { interrupted = Attempt.Transient(DownloadFailure.Network, host, status); read = 0; }
                    }

                    // This check runs before the EOF test, because a failed read also sets `read`
                    // to 0 and must not be taken for a clean end of stream.
                    if (interrupted is not null) return interrupted;
                    if (read == 0) break;

                    // An overrunning chunk is not written at all; for example, position 90 plus a
                    // read of 20 against size 100 sets the flag and stops.
                    if (position + read > run.Target.Size)
                    {
                        situation = true;
                        break;
                    }

                    try { await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        return Attempt.Failed(DownloadFailure.Disk, host, status);
                    }

                    position += read;
                    // Counts only bytes written to disk, across every attempt of this call.
                    run.ReceivedThisClick += read;
                    run.Report(position, _clock, force: position == run.Target.Size);
                }

                // Closed here, not at the using: `File.Delete` below must not run with the handle
                // still open, or the delete fails and the file it flags as unusable stays behind.
                await file.DisposeAsync();

                // An overrun deletes the file and fails without retrying, so no mismatched bytes
                // are left to resume from.
                if (situation)
                {
                    DeleteQuietly(run.PartialPath);
                    return Attempt.Failed(DownloadFailure.SizeMismatch, host, status);
                }

                if (position == run.Target.Size) return new Attempt(AttemptKind.Completed, DownloadFailure.None, host, status);

                // EOF short of the target's size is transient: the next attempt resumes with `Range`.
                return Attempt.Transient(DownloadFailure.Network, host, status);
            }
        }
    }

    // Cancelling the linked source makes the operation report `OperationCanceledException` while
    // the caller's token has `IsCancellationRequested == false`, which every site using it turns
    // into a transient `Stalled`.
    private CancellationTokenSource Stall(CancellationToken cancellationToken)
    {
        // Linking lets the caller's token still cancel, and the timer starts at creation, so each
        // call covers only the operation that follows it.
        var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stall.CancelAfter(_stallTimeout);
        return stall;
    }

    /// <summary>
    /// A missing or unreadable file counts as length 0, which makes the download start from
    /// scratch.
    /// </summary>
    private static long PartialLength(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    // Never throws; a failed delete is only logged.
    private static void DeleteQuietly(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("Updates", $"Delete partial failed: {ex.GetType().Name}");
        }
    }
}
