using System.Net.Http.Headers;
using System.Text.Json;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Core.Updates;

namespace SmartInput.App.Services.Updates;

/// <summary>Where updates are looked for, and the check itself.</summary>
public interface IUpdateService : IDisposable
{
    /// <summary>The feed in use.</summary>
    Uri FeedUri { get; }

    /// <summary>Uses the feed at <paramref name="feedUrl"/> (blank or retired: the default) and returns it;
    /// throws <see cref="ArgumentException"/> with the user's message when it is no update URL.</summary>
    Uri ConfigureFeed(string feedUrl);

    Task<UpdateCheckResult> CheckAsync(bool includePreview, CancellationToken cancellationToken);
}

/// <summary>
/// Checks the update feed: fetches the manifest, judges it with <see cref="SignedManifestCheck"/>
/// (signature against the trusted keys, then <see cref="ManifestPolicy"/>), and turns the verdict
/// into a release to offer or a reason for the user. An unsigned manifest, while signing is not
/// required, is read from its outer mirror and offers its release page only, never a setup to run.
/// </summary>
public sealed class ManifestUpdateService : IUpdateService
{
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _version;
    private readonly TimeProvider _time;
    private readonly UpdateCheckStateStore _state;
    private readonly bool _requireSignedManifest;
    private readonly IReadOnlyList<TrustedKey> _trustRoots;
    private Uri _feed;

    private ManifestUpdateService(
        HttpClient http, string version, Uri feed, TimeProvider time, UpdateCheckStateStore state,
        bool requireSignedManifest, IReadOnlyList<TrustedKey> trustRoots)
    {
        _http = http;
        _version = version;
        _feed = feed;
        _time = time;
        _state = state;
        _requireSignedManifest = requireSignedManifest;
        _trustRoots = trustRoots;
    }

    /// <param name="time">The clock manifests are judged by; null is the system clock.</param>
    /// <param name="trustRoots">The keys a manifest must be signed with; null is <see cref="UpdateTrustRoots.Keys"/>.</param>
    public static ManifestUpdateService CreateForApplication(
        string version, string feedUrl, TimeProvider? time, UpdateCheckStateStore state,
        bool requireSignedManifest, IReadOnlyList<TrustedKey>? trustRoots)
    {
        Uri feed;
        try
        {
            feed = ParseFeed(feedUrl);
        }
        catch (ArgumentException)
        {
            // A stored URL that was never a feed: the default is used until the user sets another.
            DiagnosticLog.Write("Updates", "Stored feed URL unusable; using the default feed");
            feed = new Uri(GeneralSettings.DefaultUpdateFeedUrl);
        }

        var http = new HttpClient { Timeout = CheckTimeout };
        http.DefaultRequestHeaders.UserAgent.Add(ProductHeader(version));
        return new ManifestUpdateService(http, version, feed, time ?? TimeProvider.System, state,
            requireSignedManifest, trustRoots ?? UpdateTrustRoots.Keys);
    }

    /// <summary>
    /// The client the setup is downloaded with: redirects are followed by the downloader itself (so a
    /// redirect off https is refused), and a silent connection is ended by its stall timeout, not a
    /// whole-download limit.
    /// </summary>
    public static HttpClient CreateDownloadClient(string? version)
    {
        var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.Add(ProductHeader(version));
        return http;
    }

    public Uri FeedUri => _feed;

    public Uri ConfigureFeed(string feedUrl) => _feed = ParseFeed(feedUrl);

    public async Task<UpdateCheckResult> CheckAsync(bool includePreview, CancellationToken cancellationToken)
    {
        if (!SemanticVersion.TryParse(_version, out var installed))
            return Failed(UpdateCheckFailure.InstalledVersionInvalid, MessageText.Get(MessageKey.UpdateInstalledVersionInvalid));

        byte[] body;
        try
        {
            using var response = await _http.GetAsync(_feed, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return Failed(UpdateCheckFailure.HttpStatus, MessageText.Format(MessageKey.UpdateHttpStatus, (int)response.StatusCode));
            body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed(UpdateCheckFailure.TimedOut, MessageText.Get(MessageKey.UpdateTimedOut));
        }
        catch (HttpRequestException exception)
        {
            DiagnosticLog.Write("Updates", $"Check failed: {exception.HttpRequestError}");
            return Failed(UpdateCheckFailure.Network, MessageText.Get(MessageKey.UpdateCheckFailed));
        }

        var check = SignedManifestCheck.Evaluate(body, new SignedManifestCheckOptions(
            _trustRoots, _requireSignedManifest, installed!, includePreview, _time.GetUtcNow(), _state.Read().HighestSerial));
        DiagnosticLog.Write("Updates", $"Check outcome={check.Outcome} {check.LogFields} detail={check.Detail}");

        if (check.AcceptedSerial is { } serial)
            _state.Update(state => state with { HighestSerial = Math.Max(state.HighestSerial, serial) });

        return check.Outcome switch
        {
            SignedManifestOutcome.Available => Available(ToRelease(check.Candidate!)),
            SignedManifestOutcome.UpToDate => UpToDate(),
            SignedManifestOutcome.ReadSchemaOne => ReadMirror(body, installed!, includePreview),
            SignedManifestOutcome.Unsigned => Failed(UpdateCheckFailure.Unsigned, MessageText.Get(MessageKey.UpdateManifestUnsigned)),
            SignedManifestOutcome.SignatureInvalid =>
                Failed(UpdateCheckFailure.SignatureInvalid, MessageText.Get(MessageKey.UpdateManifestSignatureInvalid)),
            SignedManifestOutcome.Refused => check.Verdict?.Failure switch
            {
                ManifestFailure.ManifestExpired => Failed(UpdateCheckFailure.Expired, MessageText.Get(MessageKey.UpdateManifestExpired)),
                ManifestFailure.ManifestReplayed => Failed(UpdateCheckFailure.Replayed, MessageText.Get(MessageKey.UpdateManifestReplayed)),
                ManifestFailure.NoValidRelease => Failed(UpdateCheckFailure.NoValidRelease, MessageText.Get(MessageKey.UpdateNoValidRelease)),
                _ => Failed(UpdateCheckFailure.InvalidManifest, MessageText.Get(MessageKey.UpdateFormatUnsupported)),
            },
            _ => Failed(UpdateCheckFailure.InvalidManifest, MessageText.Get(MessageKey.UpdateFormatUnsupported)),
        };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// An unsigned (schema one) manifest: the newest valid entry of its outer mirror, as a release
    /// page. Nothing authenticates its setup, so none is offered.
    /// </summary>
    private UpdateCheckResult ReadMirror(byte[] body, SemanticVersion installed, bool includePreview)
    {
        Mirror? mirror;
        try
        {
            mirror = JsonSerializer.Deserialize<Mirror>(body, Web);
        }
        catch (JsonException)
        {
            return Failed(UpdateCheckFailure.InvalidManifest, MessageText.Get(MessageKey.UpdateFormatUnsupported));
        }

        var valid = new[] { mirror?.Stable, includePreview ? mirror?.Preview : null }
            .OfType<ManifestChannelEntry>()
            .Select(entry => ManifestPolicy.CheckEntry(entry, out var version) is null ? (entry, version) : (entry, null))
            .Where(found => found.version is not null)
            .OrderByDescending(found => found.version, Comparer<SemanticVersion?>.Default)
            .ToList();
        if (valid.Count == 0)
            return Failed(UpdateCheckFailure.NoValidRelease, MessageText.Get(MessageKey.UpdateNoValidRelease));
        var (newest, newestVersion) = valid[0];
        if (newestVersion!.CompareTo(installed) <= 0)
            return UpToDate();
        var page = new Uri(newest.ReleasePageUrl);
        return Available(new UpdateRelease(newest.Version.Trim(), page, page, string.Empty));
    }

    private static UpdateRelease ToRelease(UpdateCandidate candidate)
        => new(candidate.Version, candidate.ReleasePageUri, candidate.SetupUri ?? candidate.ReleasePageUri,
            candidate.SetupSha256 ?? string.Empty)
        {
            Setup = candidate.SetupUri is { } setup
                ? new UpdateSetupFile(setup, candidate.SetupSha256!, candidate.SetupSize ?? 0)
                : null,
            ManifestSerial = candidate.Serial,
        };

    private UpdateCheckResult Available(UpdateRelease release)
        => new(UpdateCheckStatus.UpdateAvailable, _version, release, MessageText.Format(MessageKey.UpdateAvailable, release.Version));

    private UpdateCheckResult UpToDate()
        => new(UpdateCheckStatus.UpToDate, _version, null, MessageText.Format(MessageKey.UpdateUpToDate, _version));

    private UpdateCheckResult Failed(UpdateCheckFailure failure, string message)
        => new(UpdateCheckStatus.CheckFailed, _version, null, message) { Failure = failure };

    /// <summary>
    /// A complete https URL; plain http only to this machine itself (a feed served locally). Blank or a
    /// retired feed is the default one.
    /// </summary>
    private static Uri ParseFeed(string? feedUrl)
    {
        if (string.IsNullOrWhiteSpace(feedUrl) || GeneralSettings.RetiredUpdateFeedUrls.Contains(feedUrl.Trim()))
            return new Uri(GeneralSettings.DefaultUpdateFeedUrl);
        if (Uri.TryCreate(feedUrl.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return uri;
        throw new ArgumentException(MessageText.Get(MessageKey.UpdateUrlInvalid), nameof(feedUrl));
    }

    private static ProductInfoHeaderValue ProductHeader(string? version)
        => new("Fennovo", SemanticVersion.TryParse(version, out _) ? version!.Trim() : "0.0.0");

    /// <summary>The outer mirror of a manifest: its channels as a schema-one reader sees them.</summary>
    private sealed record Mirror(ManifestChannelEntry? Stable, ManifestChannelEntry? Preview);
}
