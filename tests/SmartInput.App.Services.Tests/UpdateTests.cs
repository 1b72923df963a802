using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SmartInput.App.Services.Updates;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Random bytes keep the tests from depending on any fixed content. The hash is computed once
    /// and shared by every manifest, target and release below, so all of them agree on it.
    /// </summary>
    private static readonly byte[] Setup = RandomNumberGenerator.GetBytes(300_000);
    private static readonly string SetupSha256 = Convert.ToHexStringLower(SHA256.HashData(Setup));

    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it recursively. State, partial
    /// and setup files therefore never leak between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("smartinput-updates-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The assertions compare English message text, such as "Fennovo 2.0.0 is available.", so the
    /// catalog language must be set before any service builds a message.
    /// </summary>
    public UpdateTests() => TextCatalog.Language = UiLanguage.English;

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private string PathOf(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// The key id has to equal the keyId written into the manifest's signatures. Otherwise the
    /// signature would not be matched to this key.
    /// </summary>
    private TrustedKey TestKey => new("fennovo-test-1", Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()));

    /// <summary>A schema-two manifest offering 2.0.0 with a setup, signed by the test's key (or not at all).</summary>
    private string Manifest(bool sign = true, Func<string, string>? tamper = null)
    {
        // Issued one day ago and expiring in thirty days, so the manifest is inside its validity
        // window whenever the test runs.
        var now = DateTimeOffset.UtcNow;
        string payload = JsonSerializer.Serialize(new
        {
            schemaVersion = 2,
            product = "Fennovo",
            serial = 5,
            issuedUtc = now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            expiresUtc = now.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            stable = new
            {
                version = "2.0.0",
                releasePageUrl = "https://releases.example/2.0.0",
                setup = new { url = "https://releases.example/Fennovo-Setup-2.0.0.exe", sha256 = SetupSha256, size = 2_000_000 },
            },
        });
        // The signature always covers the untampered payload. The tamper function only changes the
        // bytes that are sent, so a tampered manifest carries a signature that no longer matches.
        byte[] signedBytes = Encoding.UTF8.GetBytes(payload);
        string signature = Convert.ToBase64String(_key.SignData(signedBytes, HashAlgorithmName.SHA256));
        byte[] sentBytes = Encoding.UTF8.GetBytes(tamper?.Invoke(payload) ?? payload);
        // The outer document repeats only the version and release page. The setup URL, hash and
        // size exist only inside the signed payload, so an unsigned read can never yield a setup.
        return JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            signed = sign ? Convert.ToBase64String(sentBytes) : null,
            signatures = sign ? new[] { new { keyId = "fennovo-test-1", alg = "ES256", sig = signature } } : (object)Array.Empty<object>(),
            stable = new { version = "2.0.0", releasePageUrl = "https://releases.example/2.0.0" },
        });
    }

    /// <summary>
    /// Both services built by one test share the same state file path in the test folder.
    /// </summary>
    private (ManifestUpdateService Service, UpdateCheckStateStore State) Feed(LoopbackService feed, bool requireSigned = true)
    {
        var state = new UpdateCheckStateStore(PathOf("update-state.json"));
        // The running version is 1.0.0, so the manifest's 2.0.0 counts as newer. "update.json"
        // resolves against the loopback address, which is why the request log shows "GET
        // /update.json".
        return (ManifestUpdateService.CreateForApplication("1.0.0", new Uri(feed.Address, "update.json").AbsoluteUri,
            null, state, requireSigned, [TestKey]), state);
    }

    [Fact]
    public async Task A_check_offers_the_release_of_a_manifest_signed_with_a_trusted_key()
    {
        using var feed = new LoopbackService((context, _) => LoopbackService.Write(context, Manifest()));
        var (service, state) = Feed(feed);
        using var owned = service;
        var checks = new UpdateCheckCoordinator(service, state, new UpdateCheckSchedule(TimeProvider.System), "1.0.0", null);
        var offered = new List<UpdateRelease?>();
        checks.PendingChanged += offered.Add;

        var result = await checks.CheckNowAsync(includePreview: false);

        Assert.Equal((UpdateCheckStatus.UpdateAvailable, "Fennovo 2.0.0 is available."), (result.Status, result.Message));
        var setup = Assert.Single(offered)!.Setup!;
        Assert.Equal((new Uri("https://releases.example/Fennovo-Setup-2.0.0.exe"), SetupSha256, 2_000_000L), (setup.Url, setup.Sha256, setup.Size));
        // The manifest's serial of 5 is recorded as the highest seen.
        Assert.Equal(5, state.Read().HighestSerial);
        Assert.NotNull(state.Read().LastCheckedUtc);
        Assert.Contains("GET /update.json", feed.Requests);
    }

    [Fact]
    public async Task A_manifest_that_fails_its_signature_or_is_unsigned_is_refused()
    {
        // "2.0.0" becomes "9.0.0" after signing, so the verifier must report SignatureInvalid
        // rather than offer 9.0.0.
        string tampered = Manifest(tamper: payload => payload.Replace("2.0.0", "9.0.0"));
        string unsigned = Manifest(sign: false);
        string? body = null;
        // The handler reads body at request time. Each check is awaited before body changes, so
        // every request sees the value set just before it.
        using var feed = new LoopbackService((context, _) => LoopbackService.Write(context, body!));
        var (service, _) = Feed(feed);
        var (lenient, _) = Feed(feed, requireSigned: false);
        using (service)
        using (lenient)
        {
            body = tampered;
            var forged = await service.CheckAsync(false, CancellationToken.None);
            body = unsigned;
            var refused = await service.CheckAsync(false, CancellationToken.None);
            // The lenient service accepts the unsigned document but reads only the outer stable
            // block.
            var pageOnly = await lenient.CheckAsync(false, CancellationToken.None);

            Assert.Equal((UpdateCheckStatus.CheckFailed, UpdateCheckFailure.SignatureInvalid), (forged.Status, forged.Failure));
            Assert.Equal((UpdateCheckStatus.CheckFailed, UpdateCheckFailure.Unsigned), (refused.Status, refused.Failure));
            // Read from the outer mirror while signing is not required: the page, never a setup to run.
            Assert.Equal((UpdateCheckStatus.UpdateAvailable, "2.0.0"), (pageOnly.Status, pageOnly.Release!.Version));
            Assert.Null(pageOnly.Release.Setup);
        }
    }

    [Fact]
    public void A_feed_must_be_https_or_on_this_machine()
    {
        // A plain-http feed on another host is not accepted, and the default feed is used instead.
        using var service = ManifestUpdateService.CreateForApplication("1.0.0", "http://updates.example/feed.json", null,
            new UpdateCheckStateStore(PathOf("state.json")), true, null);
        Assert.Equal(GeneralSettings.DefaultUpdateFeedUrl, service.FeedUri.AbsoluteUri);
        Assert.Equal("Enter a complete HTTPS update URL.",
            Assert.Throws<ArgumentException>(() => service.ConfigureFeed("ftp://updates.example/feed.json")).Message.Split(" (")[0]);
        // Plain http is accepted when the host is this machine.
        Assert.Equal("http://127.0.0.1:8080/feed.json", service.ConfigureFeed("http://127.0.0.1:8080/feed.json").AbsoluteUri);
        // A retired feed URL is mapped to the current default, not kept.
        Assert.Equal(GeneralSettings.DefaultUpdateFeedUrl, service.ConfigureFeed(GeneralSettings.RetiredUpdateFeedUrls[0]).AbsoluteUri);
    }

    /// <summary>The setup file served with byte ranges, as a release host does.</summary>
    private static LoopbackService SetupHost(List<string?> ranges, long? announcedSize = null)
        => new(async (context, _) =>
        {
            string? range = context.Request.Headers["Range"];
            lock (ranges)
                ranges.Add(range);
            // Only the open-ended "bytes=N-" form is parsed. "bytes=100000-" gives a start of
            // 100,000.
            int from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'), CultureInfo.InvariantCulture);
            if (range is not null)
            {
                // A ranged reply must be 206 with a Content-Range naming the full length, e.g.
                // "bytes 100000-299999/300000".
                context.Response.StatusCode = 206;
                context.Response.Headers["Content-Range"] = $"bytes {from}-{Setup.Length - 1}/{Setup.Length}";
            }

            // announcedSize overrides the real length. With 1000 and no range, the header says
            // 1000 and exactly 1000 bytes are written, so the reply is internally consistent but
            // shorter than the target's 300,000.
            context.Response.ContentLength64 = announcedSize ?? Setup.Length - from;
            await context.Response.OutputStream.WriteAsync(Setup.AsMemory(from, (int)Math.Min(Setup.Length - from, announcedSize ?? long.MaxValue)));
        });

    /// <summary>
    /// A size of 0 means the real setup length.
    /// </summary>
    private static UpdateTarget Target(Uri host, long size = 0)
        => new("2.0.0", new Uri("https://releases.example/2.0.0"), new Uri(host, "Fennovo-Setup-2.0.0.exe"), SetupSha256,
            size == 0 ? Setup.Length : size);

    private static UpdateDownloader Downloader()
        => new(ManifestUpdateService.CreateDownloadClient("1.0.0"), _ => null, (_, _) => Task.CompletedTask);

    [Fact]
    public async Task A_download_resumes_its_partial_file_and_a_wrong_size_is_refused()
    {
        var ranges = new List<string?>();
        using var host = SetupHost(ranges);
        string partial = PathOf("Fennovo-Setup-2.0.0.exe.partial");
        // The partial holds the first 100,000 of 300,000 bytes. A resume must request
        // "bytes=100000-" and append the remaining 200,000.
        File.WriteAllBytes(partial, Setup[..100_000]);
        var reported = new List<long>();
        using var downloader = Downloader();

        var result = await downloader.DownloadAsync(Target(host.Address), partial, reported.Add, CancellationToken.None);

        Assert.Equal(new DownloadResult(DownloadOutcome.Completed, DownloadFailure.None, Setup.Length), result);
        // Exactly one request, and it carries the resume range, so nothing was fetched from the
        // start.
        Assert.Equal(new string?[] { "bytes=100000-" }, ranges);
        Assert.Equal(Setup, File.ReadAllBytes(partial));
        // Progress starts at the bytes already on disk, not at zero, and ends at the full length.
        Assert.Equal((100_000L, (long)Setup.Length), (reported[0], reported[^1]));

        using var wrong = SetupHost([], announcedSize: 1000);
        // The partial now holds the whole file. Deleting it makes the second download start
        // without a range, so the 1000-byte reply is compared to the expected size.
        File.Delete(partial);
        var mismatch = await downloader.DownloadAsync(Target(wrong.Address), partial, _ => { }, CancellationToken.None);
        Assert.Equal((DownloadOutcome.Failed, DownloadFailure.SizeMismatch), (mismatch.Outcome, mismatch.Failure));
    }

    [Fact]
    public async Task A_downloaded_setup_is_sealed_launched_and_its_result_is_read_at_the_next_start()
    {
        using var host = SetupHost([]);
        var release = new UpdateRelease("2.0.0", new Uri("https://releases.example/2.0.0"), new Uri(host.Address, "s.exe"), SetupSha256)
        {
            Setup = new UpdateSetupFile(new Uri(host.Address, "Fennovo-Setup-2.0.0.exe"), SetupSha256, Setup.Length),
        };
        var folder = new UpdateFolder(PathOf("Updates"));
        // The played setup exits with RestartRequired. The assertions below show that value as
        // 3010.
        var launcher = new Launcher(exitCode: SetupExitCodes.RestartRequired);
        using (var install = new UpdateInstallCoordinator(folder, Downloader(), launcher, true, false, "1.0.0"))
        {
            install.Offer(release);
            await install.DownloadAsync();
            Assert.Equal(UpdateRunState.Ready, install.Status.State);

            await install.InstallAsync();

            var started = Assert.Single(launcher.Started);
            Assert.Equal(folder.SetupPath("2.0.0"), started.FileName);
            // PlayedSetup takes the log path from this command line to decide where to write its
            // result file.
            Assert.Equal(SetupCommandLine.Arguments(folder.LogPath("2.0.0")), started.Arguments);
            Assert.Equal((UpdateRunState.RestartWindows, 3010), (install.Status.State, install.Status.ExitCode));
            install.ReleaseInstaller();
        }

        // The next start, before Windows has restarted: still 1.0.0.
        using var next = new UpdateInstallCoordinator(folder, Downloader(), launcher, true, false, "1.0.0");
        // The result file written beside the log is read at start. Because the running version is
        // still 1.0.0, the outcome is a pending restart rather than Updated.
        var outcome = next.ReadStartOutcome();

        Assert.Equal((UpdateOutcomeKind.UpdatedRestartPending, "2.0.0", 3010), (outcome.Kind, outcome.Version, outcome.Result!.ExitCode));
        // The marker stays while the restart is pending.
        Assert.True(File.Exists(folder.MarkerPath));
        next.Offer(release);
        // Offering the same release again keeps the restart state instead of starting a new
        // download.
        Assert.Equal(UpdateRunState.RestartWindows, next.Status.State);
    }

    [Fact]
    public async Task A_setup_file_with_the_wrong_hash_is_rejected_and_deleted()
    {
        var folder = new UpdateFolder(PathOf("Updates"));
        folder.EnsureExists();
        var bad = (byte[])Setup.Clone();
        // Flipping one bit of the last byte keeps the size equal to the expected size, so only the
        // hash can reject the file.
        bad[^1] ^= 1;
        File.WriteAllBytes(folder.SetupPath("2.0.0"), bad);
        using var install = new UpdateInstallCoordinator(folder, Downloader(), new Launcher(0), true, false, "1.0.0");
        install.Offer(new UpdateRelease("2.0.0", new Uri("https://releases.example/2.0.0"), new Uri("https://releases.example/s.exe"), SetupSha256)
        {
            Setup = new UpdateSetupFile(new Uri("https://releases.example/s.exe"), SetupSha256, Setup.Length),
        });

        await install.DownloadAsync();

        Assert.Equal((UpdateRunState.Failed, UpdateRunFailure.FileRejected), (install.Status.State, install.Status.Failure));
        Assert.False(File.Exists(folder.SetupPath("2.0.0")));
    }

    [Fact]
    public void Download_responses_and_redirects_follow_the_rules()
    {
        // Resuming from 400 of 1000, a 200 reply with all 1000 bytes is rewritten from the start.
        // A 200 reply with 999 bytes is a size mismatch.
        Assert.Equal(DownloadResponsePlan.WriteFromStart, UpdateDownloadRules.Plan(200, 1000, null, 1000, 400));
        Assert.Equal(DownloadResponsePlan.SizeMismatch, UpdateDownloadRules.Plan(200, 999, null, 1000, 0));
        // A 206 starting at 400 with 600 bytes completes the 1000 and is appended. A 206 starting
        // at 300 does not line up with the 400 held, so the partial is discarded, as it is on 416.
        Assert.Equal(DownloadResponsePlan.Append, UpdateDownloadRules.Plan(206, 600, 400, 1000, 400));
        Assert.Equal(DownloadResponsePlan.DeletePartialAndRestart, UpdateDownloadRules.Plan(206, 700, 300, 1000, 400));
        Assert.Equal(DownloadResponsePlan.DeletePartialAndRestart, UpdateDownloadRules.Plan(416, null, null, 1000, 400));
        Assert.Equal(DownloadResponsePlan.HttpError, UpdateDownloadRules.Plan(404, null, null, 1000, 0));
        Assert.True(UpdateDownloadRules.TryFollowRedirect(new Uri("https://cdn.example/s.exe"), 1, out _, out _));
        // A redirect to http is refused and flagged as a downgrade, even on the first hop.
        Assert.False(UpdateDownloadRules.TryFollowRedirect(new Uri("http://cdn.example/s.exe"), 1, out _, out bool downgrade));
        Assert.True(downgrade);
        // The sixth hop is refused while the first is followed.
        Assert.False(UpdateDownloadRules.TryFollowRedirect(new Uri("https://cdn.example/s.exe"), 6, out _, out _));
        // The first argument 0 never resumes here. With 10, the second argument 2 resumes but 3
        // does not.
        Assert.False(UpdateDownloadRules.ShouldResume(0, 1));
        Assert.True(UpdateDownloadRules.ShouldResume(10, 2));
        Assert.False(UpdateDownloadRules.ShouldResume(10, 3));
    }

    [Fact]
    public void A_pending_setup_is_judged_by_its_result_the_running_version_and_its_age()
    {
        var now = DateTimeOffset.UtcNow;
        // The marker was started five minutes ago. That is recent enough that a missing result
        // still reads as in progress.
        var marker = new PendingUpdateMarker("2.0.0", "1.0.0", now.AddMinutes(-5), "setup.exe", "setup.log", true);
        UpdateOutcome Judge(SetupResultFile? result, string installed, PendingUpdateMarker? pending = null)
            => UpdateOutcomeRules.Classify(PendingUpdateMarker.ReadState.Read, pending ?? marker, result, installed, now);

        Assert.Equal(UpdateOutcomeKind.InProgress, Judge(null, "1.0.0").Kind);
        // Two hours with no result and no version change is too old to still be in progress.
        Assert.Equal(UpdateOutcomeKind.Unknown, Judge(null, "1.0.0", marker with { StartedUtc = now.AddHours(-2) }).Kind);
        // With no result file, the running version decides. Equal to the target means Updated, and
        // newer than the target means Superseded.
        Assert.Equal(UpdateOutcomeKind.Updated, Judge(null, "2.0.0").Kind);
        Assert.Equal(UpdateOutcomeKind.Superseded, Judge(null, "2.1.0").Kind);
        // Exit code 1603 is a settled failure. The carry keeps the exit code and the marker's log
        // path for display.
        var failed = Judge(new SetupResultFile(1603, "0x80070643", "2.0.0", false), "1.0.0");
        Assert.Equal((UpdateOutcomeKind.Failed, true), (failed.Kind, failed.IsSettled));
        Assert.Equal(new UpdateRunCarry("2.0.0", UpdateRunState.Failed, UpdateRunFailure.SetupFailed, 1603, "setup.log"), failed.Carry);
        // Exit code 1602 reads as cancelled, not failed.
        Assert.Equal(UpdateOutcomeKind.Cancelled, Judge(new SetupResultFile(1602, "", "2.0.0", false), "1.0.0").Kind);
        // An unreadable marker is classified as Damaged even with nothing else known.
        Assert.Equal(UpdateOutcomeKind.Damaged,
            UpdateOutcomeRules.Classify(PendingUpdateMarker.ReadState.Damaged, null, null, "1.0.0", now).Kind);
    }

    [Fact]
    public void Clean_up_keeps_only_what_a_newer_or_protected_version_still_needs()
    {
        var folder = new UpdateFolder(PathOf("Updates"));
        folder.EnsureExists();
        var now = DateTimeOffset.UtcNow;
        // Only files named after the update pattern are candidates. notes.txt must survive
        // whatever the versions are.
        foreach (var path in new[] { folder.SetupPath("1.0.0"), folder.LogPath("0.9.0"), folder.PartialPath("2.0.0"),
                     folder.SetupPath("3.0.0"), folder.ResultPath("2.5.0"), PathOf("Updates/notes.txt") })
            File.WriteAllText(path, "x");
        // Being forty days old removes the 3.0.0 setup although it is newer than 1.0.0. The same
        // age does not remove the 2.5.0 result, because that version is protected.
        File.SetLastWriteTimeUtc(folder.SetupPath("3.0.0"), now.AddDays(-40).UtcDateTime);
        File.SetLastWriteTimeUtc(folder.ResultPath("2.5.0"), now.AddDays(-40).UtcDateTime);

        folder.CleanUp("1.0.0", now, protectedVersion: "2.5.0");

        // The 1.0.0 setup and the 0.9.0 log go because they are not newer than the running 1.0.0.
        // The recent 2.0.0 partial stays.
        Assert.Equal(["Fennovo-Setup-2.0.0.exe.partial", "Fennovo-Setup-2.5.0.result", "notes.txt"],
            Directory.GetFiles(folder.Path).Select(Path.GetFileName).Order());
    }

    /// <summary>Starts nothing: records the start and plays the setup, which writes its result file beside its log.</summary>
    private sealed class Launcher(int exitCode) : ISetupLauncher
    {
        public List<ProcessStartInfo> Started { get; } = [];

        public ISetupProcess Start(ProcessStartInfo startInfo)
        {
            Started.Add(startInfo);
            return new PlayedSetup(startInfo, exitCode);
        }

        private sealed class PlayedSetup(ProcessStartInfo startInfo, int exitCode) : ISetupProcess
        {
            /// <summary>
            /// The constant process id is never inspected by these tests.
            /// </summary>
            public int Id => 4242;
            public string? ImagePath() => startInfo.FileName;
            public Task<int> WaitForExitAsync(CancellationToken cancellationToken)
            {
                // This relies on the log path being the first quoted part of the setup arguments.
                string log = startInfo.Arguments.Split('"')[1];
                // The result is written where ResultPathForLog points, which is where the next
                // start looks for it.
                File.WriteAllText(UpdateFileNames.ResultPathForLog(log),
                    new SetupResultFile(exitCode, "0x0", "2.0.0", exitCode == SetupExitCodes.RestartRequired).ToText());
                return Task.FromResult(exitCode);
            }
            public void Dispose() { }
        }
    }
}
