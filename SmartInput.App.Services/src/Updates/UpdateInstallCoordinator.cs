using System.ComponentModel;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

/// <summary>
/// Runs the download, verification, and setup launch, and owns their current result.
/// Deletes the marker once the result is settled, so the same result is never handled twice.
/// </summary>
internal sealed partial class UpdateInstallCoordinator : IDisposable
{
    private readonly UpdateFolder _folder;
    private readonly IUpdateDownloader _downloader;
    private readonly ISetupLauncher _launcher;
    private readonly bool _installUpdatesInApp;
    private readonly bool _verification;
    private readonly string _installedVersion;
    private readonly TimeProvider _time;

    private readonly Lock _gate = new();
    /// <summary>All access is inside <see cref="_gate"/>.</summary>
    private readonly UpdateRunMachine _machine = new();
    private readonly CancellationTokenSource _session = new();

    private CancellationTokenSource? _download;
    /// <summary>The verified file that matches <see cref="UpdateRunRecord.Target"/>.</summary>
    private SealedInstaller? _sealed;

    /// <summary>Whether the update window is visible. Supplied by the owner of the window.</summary>
    public Func<bool> WindowVisible { get; set; } = static () => false;

    /// <param name="installedVersion">The running version; the baseline for deleting old files.</param>
    public UpdateInstallCoordinator(
        UpdateFolder folder, IUpdateDownloader downloader, ISetupLauncher launcher,
        bool installUpdatesInApp, bool isVerification,
        string installedVersion = "0.0.0", TimeProvider? time = null)
    {
        _folder = folder;
        _downloader = downloader;
        _launcher = launcher;
        _installUpdatesInApp = installUpdatesInApp;
        _verification = isVerification;
        _installedVersion = installedVersion;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Wires the coordinator to the application: folder, downloader, and launcher.</summary>
    /// <param name="verificationDirectory">
    /// <c>null</c> is the real application.
    /// Otherwise it runs the part under verification against a fake server and fake setup.
    /// </param>
    public static UpdateInstallCoordinator CreateForApplication(
        string? applicationVersion, bool installUpdatesInApp, string? verificationDirectory)
    {
        var folder = new UpdateFolder(verificationDirectory is null
            ? UpdateFolder.DefaultPath : Path.Combine(verificationDirectory, "Updates"));
        var downloader = new UpdateDownloader(ManifestUpdateService.CreateDownloadClient(applicationVersion), _ => folder.AvailableFreeSpace());
        return new UpdateInstallCoordinator(
            folder, downloader, new SetupLauncher(), installUpdatesInApp,
            verificationDirectory is not null, applicationVersion);
    }

    /// <summary>Whether the window may be opened and the execution path is enabled.</summary>
    public bool Enabled => _installUpdatesInApp && !_verification;

    /// <summary>The current status. A copy.</summary>
    public UpdateRunStatus Status
    {
        get { lock (_gate) return _machine.Status; }
    }

    /// <summary>A change in status.</summary>
    public event Action<UpdateRunStatus>? StatusChanged;

    /// <summary>Whether this exact release can be installed in the app now.</summary>
    public bool CanInstall(UpdateRelease? release)
        => Enabled && release?.Setup is not null;

    /// <summary>
    /// Adopts a new release. When the release changes, the run for the previous release
    /// is dropped, and its verified file and downloads are removed.
    /// </summary>
    public void Offer(UpdateRelease? release)
    {
        // With in-app install off or in verification mode, offers are ignored and nothing is
        // cleaned up.
        if (!Enabled)
        {
            return;
        }
        var incoming = ToTarget(release);
        UpdateTarget? obsolete = null;
        SealedInstaller? obsoleteSealed = null;

        lock (_gate)
        {
            var previous = _machine.Status.Target;
            // False means nothing changed. Nothing is then cleaned up or published.
            if (!_machine.Offer(incoming))
            {
                return;
            }

            // If the current run is discarded, the verified file associated with it is not adopted for the new run.
            if (previous is not null && previous != incoming)
            {
                obsolete = previous;
                obsoleteSealed = _sealed;
                _sealed = null;
            }
        }

        // Disposal and file work happen outside the gate, so slow disk access never blocks Status
        // readers.
        obsoleteSealed?.Dispose();
        if (obsolete is not null)
        {
            DiagnosticLog.Write("Updates", $"Run reset: {obsolete.Version} -> {incoming?.Version ?? "none"}");
            _folder.DeleteDownloads(obsolete.Version);
        }
        if (incoming is not null)
        {
            // Cleanup keeps the incoming version's files, so a download already made for it is not
            // deleted.
            _folder.CleanUp(_installedVersion, _time.GetUtcNow(), protectedVersion: incoming.Version);
        }
        Publish();
    }

    /// <summary>
    /// Downloads the setup file, verifies it, and seals it (token.json).
    /// If verification fails, the file will not be retried.
    /// </summary>
    public async Task DownloadAsync()
    {
        if (!Enabled)
        {
            DiagnosticLog.Write("Updates", $"Download refused: {(_verification ? "verification" : "in-app install off")}");
            return;
        }

        CancellationTokenSource download;
        UpdateTarget target;
        lock (_gate)
        {
            if (!_machine.BeginDownload())
            {
                DiagnosticLog.Write("Updates", $"Download ignored: state={_machine.Status.State}");
                return;
            }
            target = _machine.Status.Target!;
            _download = download = CancellationTokenSource.CreateLinkedTokenSource(_session.Token);
        }
        Publish();

        try
        {
            _folder.EnsureExists();
            var setupPath = _folder.SetupPath(target.Version);
            var partialPath = _folder.PartialPath(target.Version);

            // If the file is already downloaded, download is skipped and verification is repeated
            if (!File.Exists(setupPath))
            {
                var result = await _downloader.DownloadAsync(
                    target, partialPath, bytes => Report(bytes), download.Token).ConfigureAwait(false);
                if (result.Outcome != DownloadOutcome.Completed)
                {
                    lock (_gate)
                    {
                        // Bytes on disk are recorded before the failure, so the status shows how
                        // far the download got.
                        _machine.Progress(result.BytesOnDisk);
                        if (result.Outcome == DownloadOutcome.Cancelled) _machine.DownloadCancelled();
                        else _machine.DownloadFailed(
                            result.Failure == DownloadFailure.NotEnoughSpace
                                ? UpdateRunFailure.NotEnoughSpace : UpdateRunFailure.DownloadFailed);
                    }
                    Publish();
                    return;
                }
            }

            // The file is verified again here, also when it was downloaded in a previous session
            lock (_gate)
            {
                // If the machine refuses to start verification, the method returns without
                // publishing.
                if (!_machine.BeginVerify())
                {
                    return;
                }
            }
            Publish();

            // Checked again rather than reused from above. After a fresh download the setup path
            // is still absent, so Seal moves the partial file; an existing file is only opened.
            var reuse = File.Exists(setupPath);
            if (reuse) DiagnosticLog.Write("Updates",
                $"Download skipped version={target.Version}: the setup file is already in the folder; verifying it");
            // Verification runs on the thread pool, so the caller's thread is not blocked while
            // the file is checked.
            var (sealedInstaller, outcome) = await Task.Run(() => reuse
                ? SealedInstaller.Open(setupPath, target)
                : SealedInstaller.Seal(partialPath, setupPath, target)).ConfigureAwait(false);
            Sealed(sealedInstaller, outcome);
        }
        catch (Exception exception)
        {
            Fault("Download", exception);
        }
        finally
        {
            lock (_gate)
            {
                // Clears the field only if it still holds this call's source, so a source stored
                // by a later download is never dropped here.
                if (ReferenceEquals(_download, download))
                {
                    _download = null;
                }
            }
            // Disposed only after the field was cleared under the gate, so CancelDownload can
            // never cancel a disposed source.
            download.Dispose();
        }
    }

    /// <summary>Cancels only the active download. Verification once files are received is not interrupted.</summary>
    public void CancelDownload()
    {
        lock (_gate)
        {
            if (_download is null)
            {
                return;
            }
            // Cancelled under the gate, so the source cannot be cleared and disposed at the same
            // moment.
            _download.Cancel();
        }
    }

    /// <summary>
    /// Launches the verified file. The file that is actually executed is the sealed file
    /// from verification and not the path that can be changed.
    /// </summary>
    public async Task InstallAsync()
    {
        if (!Enabled)
        {
            DiagnosticLog.Write("Updates", $"Install refused: {(_verification ? "verification" : "in-app install off")}");
            return;
        }
        // Read before the first await. After ConfigureAwait(false) the method may continue on a
        // pool thread, where the window's state may not be readable.
        var windowVisible = ReadWindowVisible();

        try
        {
            SealedInstaller? sealedInstaller;
            UpdateTarget target;
            bool resealed;
            lock (_gate)
            {
                var status = _machine.Status;
                // Launching can be repeated if it failed
                if (status.State != UpdateRunState.Ready
                    && !(status is { IsBusy: false, Action: UpdateRunAction.Install }))
                {
                    DiagnosticLog.Write("Updates", $"Install ignored: state={status.State}");
                    return;
                }
                target = status.Target!;
                sealedInstaller = _sealed;

                // Verification is repeated only if there is no seal for the current target
                resealed =
                    sealedInstaller is null || !sealedInstaller.IsSealed || sealedInstaller.Target != target;
                if (resealed && !_machine.BeginVerify())
                {
                    return;
                }
            }
            if (resealed)
            {
                Publish();
                var (fresh, outcome) = await Task.Run(
                    () => SealedInstaller.Open(_folder.SetupPath(target.Version), target))
                            .ConfigureAwait(false);
                if (!Sealed(fresh, outcome))
                {
                    return;
                }
            }

            await LaunchAsync(target, windowVisible).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Fault("Install", exception);
        }
    }

    /// <summary>
    /// Reads a result left by an earlier run.
    /// </summary>
    public UpdateOutcome ReadStartOutcome()
    {
        // In verification mode the real marker and folder are never read or cleaned.
        if (_verification)
        {
            return UpdateOutcome.None;
        }
        var outcome = ReadOutcome();
        // A setup that was still alive when this app instance ended is left to finish.
        // When the files are present, continue with that version instead of waiting for it
        // to be published again.
        if (outcome.Carry is { } carry && Enabled
            && File.Exists(_folder.SetupPath(carry.Version)))
        {
            bool carried;
            lock (_gate)
            {
                carried = _machine.CarryOver(carry);
            }
            if (carried)
            {
                DiagnosticLog.Write("Updates", $"Run carried over version={carry.Version} state={carry.State}");
            }
        }
        // When the setup reported that this version is already installed, its files are kept
        // during cleanup.
        var keep = outcome.Kind == UpdateOutcomeKind.NewerInstalled ? outcome.Version : null;
        _folder.CleanUp(_installedVersion, _time.GetUtcNow(), keep);
        return outcome;
    }

    /// <summary>
    /// Waits only for the result of the current setup for a finite amount of time
    /// </summary>
    public async Task<UpdateOutcome> WaitForOutcomeAsync(
        TimeSpan interval, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_verification)
        {
            return UpdateOutcome.None;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _session.Token);
        var token = linked.Token;
        // Example: interval 1 s and timeout 10 s give about ten reads. The do-while always reads
        // at least once, even with a zero timeout, but only after the first delay.
        var deadline = _time.GetUtcNow() + timeout;
        var outcome = UpdateOutcome.None;
        try
        {
            do
            {
                await Task.Delay(interval, _time, token).ConfigureAwait(false);
                outcome = ReadOutcome();
                if (outcome.Kind != UpdateOutcomeKind.InProgress) return outcome;
            }
            while (_time.GetUtcNow() < deadline);
        }
        catch (OperationCanceledException) { }
        // On cancellation the last outcome read is returned, which is None if no read happened
        // yet.
        return outcome;
    }

    // For visual verification only.

    /// <summary>Sets the live machine, which is only available during verification.</summary>
    public void ShowForVerification(UpdateRunStatus status)
    {
        if (!_verification)
        {
            return;
        }
        lock (_gate)
        {
            _machine.ShowForVerification(status);
        }
        Publish();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancelling the session also cancels linked downloads, outcome waits and the wait for
        // setup exit.
        _session.Cancel();
        _downloader.Dispose();
    }

    /// <summary>
    /// Releases the hold on the verified file. Used before moving the update folder,
    /// which Windows refuses while a file inside it is still open.
    /// </summary>
    internal void ReleaseInstaller()
    {
        SealedInstaller? held;
        lock (_gate)
        {
            held = _sealed;
            _sealed = null;
        }
        held?.Dispose();
    }

    private async Task LaunchAsync(UpdateTarget target, bool windowVisible)
    {
        var log = _folder.LogPath(target.Version);
        SealedInstaller sealedInstaller;
        lock (_gate)
        {
            // Checked again under the gate because ReleaseInstaller or a new Offer may have
            // removed the seal since InstallAsync looked at it.
            if (_sealed is not { IsSealed: true } current || !_machine.BeginInstall(log))
            {
                return;
            }
            sealedInstaller = current;
        }
        Publish();

        // Record run in marker before the app is closed
        WriteMarker(target, sealedInstaller.Path, log, windowVisible);
        DiagnosticLog.Write("Updates", $"Install start version={target.Version} arguments=/passive /norestart /log");

        ISetupProcess process;
        try
        {
            process = _launcher.Start(SetupLauncher.CreateStartInfo(sealedInstaller.Path, log));
        }
        catch (Win32Exception exception)
        {
            // Only the failure part of the returned pair is used here; the machine derives its own
            // state from the error code.
            var failure = UpdateRunRules.AfterStartError(exception.NativeErrorCode).Item2;
            if (failure == UpdateRunFailure.BlockedBySecurity)
            {
                // Dispose before removing the marker: otherwise stale won't get cleaned up
                lock (_gate)
                {
                    if (ReferenceEquals(_sealed, sealedInstaller))
                        _sealed = null;
                }
                sealedInstaller.Dispose();
            }
            DiagnosticLog.Write("Updates", $"Install start failed version={target.Version} error={exception.NativeErrorCode} failure={failure}");
            // Any start failure deletes the marker, because no setup is running that could report
            // a result.
            _folder.DeleteMarker();
            lock (_gate)
            {
                _machine.StartFailed(exception.NativeErrorCode);
            }
            Publish();
            return;
        }
        using (process)
        {
            // The process object can be reused for another process after exit
            var path = process.ImagePath();
            // A null path means the image could not be read; the launch then goes ahead. Only a
            // readable, different path is refused.
            if (path is not null && !SamePath(path, sealedInstaller.Path))
            {
                DiagnosticLog.Write("Updates", $"Install pid={process.Id} launchPathMismatch=true");
                // The running process is not the sealed file, so it is not waited on and no
                // outcome is expected from it.
                _folder.DeleteMarker();
                lock (_gate)
                {
                    _machine.LaunchRefused();
                }
                Publish();
                return;
            }
            DiagnosticLog.Write("Updates", $"Install pid={process.Id} launchPath={(path is null ? "unreadable" : "sealed")}");

            int code;
            try
            {
                // Only the session token ends the wait, so the wait outlives the window and stops
                // only when the coordinator is disposed.
                code = await process.WaitForExitAsync(_session.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_session.IsCancellationRequested)
            {
                // The app is closing. The marker is left for the next run
                return;
            }
            DiagnosticLog.Write("Updates", $"Install exit code={code} alive=true outcome={SetupExitCodes.Classify(code)}");
            // When a reboot is needed, the marker is kept so the next start can read the result.
            if (SetupExitCodes.Classify(code) is not SetupOutcome.RestartRequired)
            {
                _folder.DeleteMarker();
            }
            lock (_gate)
            {
                _machine.SetupExited(code);
            }
            Publish();
        }
    }

    /// <summary>
    /// Receives the result of verification.
    /// </summary>
    private bool Sealed(SealedInstaller? installer, SealOutcome outcome)
    {
        SealedInstaller? discard = null;
        var ok = false;
        lock (_gate)
        {
            // The installer is adopted only if the machine still accepts a verified result.
            // Otherwise it is disposed, for example after a new Offer changed the target.
            if (installer is not null && _machine.Verified())
            {
                ok = true;
                discard = _sealed;
                _sealed = installer;
            }
            else
            {
                discard = installer;
                // A missing or incomplete file is downloaded again; one with the wrong hash is refused.
                _machine.Rejected(outcome is SealOutcome.Missing or SealOutcome.Mismatch
                    ? UpdateRunFailure.DownloadFailed : UpdateRunFailure.FileRejected);
            }
        }
        discard?.Dispose();
        Publish();
        return ok;
    }

    /// <summary>
    /// Reads the marker and the current result.
    /// </summary>
    private UpdateOutcome ReadOutcome()
    {
        try
        {
            var (state, marker) = PendingUpdateMarker.Read(_folder.MarkerPath);
            // Without a marker no setup is pending, so the result file is not read.
            if (state == PendingUpdateMarker.ReadState.NoMarker)
            {
                return UpdateOutcome.None;
            }
            // The result file is chosen by the version the marker expected, not the installed one.
            var result = marker is null ? null : SetupResultFile.Read(_folder.ResultPath(marker.ExpectedVersion));
            var outcome = UpdateOutcomeRules.Classify(
                state, marker, result, _installedVersion, _time.GetUtcNow());
            DiagnosticLog.Write("Updates",
                $"Outcome expected={marker?.ExpectedVersion ?? "-"} installed={_installedVersion} " +
                $"result={(result is null ? "none" : result.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture))} outcome={outcome.Kind}");
            if (outcome.IsSettled)
            {
                _folder.DeleteMarker();
            }
            return outcome;
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("Updates", $"Outcome unreadable: {exception.GetType().FullName} (0x{exception.HResult:X8})");
            return UpdateOutcome.None;
        }
    }

    private bool ReadWindowVisible()
    {
        try
        {
            return WindowVisible();
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("Updates", $"Window state unreadable: {exception.GetType().FullName}");
            return false;
        }
    }

    private void Report(long bytesOnDisk)
    {
        var changed = false;
        lock (_gate)
        {
            changed = _machine.Progress(bytesOnDisk);
        }
        if (changed)
        {
            Publish();
        }
    }

    private void Fault(string step, Exception exception)
    {
        DiagnosticLog.Write("Updates", $"{step} failed: {exception.GetType().FullName} (0x{exception.HResult:X8})");
        lock (_gate)
        {
            _machine.Fault();
        }
        Publish();
    }

    private void Publish()
    {
        UpdateRunStatus snapshot;
        lock (_gate)
        {
            // Only the snapshot is taken under the gate; handlers are invoked after it is
            // released, so a handler never runs while holding it.
            snapshot = _machine.Status;
        }
        try
        {
            StatusChanged?.Invoke(snapshot);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("Updates", $"Status handler failed: {exception.GetType().FullName}");
        }
    }

    private static UpdateTarget? ToTarget(UpdateRelease? release)
    {
        var setup = release?.Setup;
        // Setup can only be non-null when the release is non-null, so the null-forgiving operator
        // holds.
        return setup is null ? null
            : new UpdateTarget(release!.Version, release.ReleasePageUri, setup.Url, setup.Sha256, setup.Size);
    }

    private static bool SamePath(string left, string right)
        => string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
}
