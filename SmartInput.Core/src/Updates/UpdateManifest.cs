using System.Text.RegularExpressions;

namespace SmartInput.Core.Updates;

/// <summary>One release as the manifest describes it; without a setup it is page-only.</summary>
public sealed record UpdateCandidate(
    string Version,
    string Channel,
    Uri ReleasePageUri,
    Uri? SetupUri,
    string? SetupSha256,
    long? SetupSize,
    long Serial)
{
    /// <summary>
    /// Page-only releases are still Available, so callers must check this before downloading.
    /// </summary>
    public bool IsInstallable => SetupUri is not null;
}

/// <summary>One channel's entry the policy refused, kept so a diagnosed outcome can carry it.</summary>
public sealed record RefusedEntry(string Channel, string Version, EntryRefusal Reason);

public sealed record ManifestVerdict(
    ManifestVerdictKind Kind,
    UpdateCandidate? Newest,
    ManifestFailure Failure,
    string Detail,
    IReadOnlyList<RefusedEntry> RefusedEntries)
{
    /// <summary>Null unless <see cref="ManifestVerdictKind.Available"/>.</summary>
    public UpdateCandidate? Candidate => Kind is ManifestVerdictKind.Available ? Newest : null;
}

/// <summary>
/// The manifest's meaning, in one place. Pure: no I/O, no clock, no files; now, the installed
/// version, the preview opt-in and the highest serial ever seen all arrive as values, so every decision
/// below has a test and no caller re-derives a rule.
/// </summary>
public static class ManifestPolicy
{
    /// <summary>The accepted installer size range: 1 MiB to 400 MiB.</summary>
    public const long MinimumSetupBytes = 1 << 20;
    /// <summary>
    /// 400L keeps the shift in long; both bounds are inclusive, so exactly 1 MiB or 400 MiB passes.
    /// </summary>
    public const long MaximumSetupBytes = 400L << 20;

    /// <summary>At most 400 days between issue and expiry.</summary>
    public static readonly TimeSpan MaximumValidity = TimeSpan.FromDays(400);

    /// <summary>Seven days, no more: forgives an ordinary clock, refuses a client that lives a year in the future.</summary>
    public static readonly TimeSpan MaximumClockSkew = TimeSpan.FromDays(7);

    public const string StableChannel = "stable";
    public const string PreviewChannel = "preview";

    /// <summary>
    /// Matches only 64 hex digits, either case, with nothing around them; Consider lowers the case,
    /// so accepted hashes are stored in one form.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(
        "^[a-fA-F0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static ManifestVerdict Evaluate(
        UpdateManifestPayload payload,
        SemanticVersion installed,
        bool includePreviews,
        DateTimeOffset now,
        long highestSerialSeen)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(installed);

        // Only schema 2 is understood: another schema may parse with every key "missing", and the wrong
        // refusal would arrive later and wearing other words.
        if (payload.SchemaVersion != 2)
        {
            return Refused(ManifestFailure.InvalidManifest, $"schemaVersion {payload.SchemaVersion}");
        }

        // A well-formed manifest may also describe another product.
        if (!string.Equals(payload.Product, "Fennovo", StringComparison.Ordinal))
        {
            return Refused(ManifestFailure.InvalidManifest, "product");
        }

        // Replay prevention compares serials, so a serial must be positive first.
        if (payload.Serial <= 0)
        {
            return Refused(ManifestFailure.InvalidManifest, "serial");
        }

        // Local or Unspecified kinds are refused rather than converted, so no time-zone guess
        // enters the comparisons below.
        if (payload.IssuedUtc is not { Kind: DateTimeKind.Utc } issued
            || payload.ExpiresUtc is not { Kind: DateTimeKind.Utc } expires)
        {
            return Refused(ManifestFailure.InvalidManifest, "dates are not UTC");
        }

        if (expires <= issued)
        {
            return Refused(ManifestFailure.InvalidManifest, "expires before issued");
        }

        // Example: issued on the 1st and expiring 401 days later is refused; exactly 400 days
        // passes.
        if (expires - issued > MaximumValidity)
        {
            return Refused(ManifestFailure.InvalidManifest, "valid too long");
        }

        // Issued up to seven days ahead of the client clock is still accepted.
        if (issued > now.UtcDateTime + MaximumClockSkew)
        {
            return Refused(ManifestFailure.InvalidManifest, "issued in the future");
        }

        // Expiry is inclusive: a check at exactly the expiry instant still passes.
        if (now.UtcDateTime > expires)
        {
            return Refused(ManifestFailure.ManifestExpired, $"expired {expires:yyyy-MM-dd}");
        }

        // An equal serial passes, so the same manifest may be fetched again; only a lower one is
        // treated as replayed.
        if (payload.Serial < highestSerialSeen)
        {
            return Refused(ManifestFailure.ManifestReplayed, $"serial {payload.Serial} below {highestSerialSeen}");
        }

        var refused = new List<RefusedEntry>();
        var candidates = new List<(SemanticVersion Version, UpdateCandidate Candidate)>();

        // The preview channel is considered only when the user opted in.
        Consider(StableChannel, payload.Stable, payload.Serial, candidates, refused);
        if (includePreviews)
        {
            Consider(PreviewChannel, payload.Preview, payload.Serial, candidates, refused);
        }

        if (candidates.Count == 0)
        {
            // Refused entries travel with the verdict here so the cause of "no valid release"
            // stays visible.
            return new ManifestVerdict(ManifestVerdictKind.Refused, null, ManifestFailure.NoValidRelease, "no valid release", refused);
        }

        // The semantic order, not the channel: a stable 1.4.0 outranks a preview 1.4.0-beta.1.
        var best = candidates
            .OrderByDescending(entry => entry.Version, Comparer<SemanticVersion>.Default)
            .First();

        // Equal versions give UpToDate, and Newest is still filled so a caller can show what the
        // manifest offers.
        return best.Version.CompareTo(installed) > 0
            ? new ManifestVerdict(ManifestVerdictKind.Available, best.Candidate, ManifestFailure.None, string.Empty, refused)
            : new ManifestVerdict(ManifestVerdictKind.UpToDate, best.Candidate, ManifestFailure.None, string.Empty, refused);
    }

    /// <summary>What one entry alone may not do, without the document-wide checks.</summary>
    public static EntryRefusal? CheckEntry(ManifestChannelEntry entry, out SemanticVersion? version)
    {
        ArgumentNullException.ThrowIfNull(entry);
        version = null;

        // Runs before parsing, so a test-labelled version is reported as TestLabel, not
        // InvalidVersion.
        if (SemanticVersion.HasTestLabel(entry.Version))
        {
            return EntryRefusal.TestLabel;
        }

        if (!SemanticVersion.TryParse(entry.Version, out version))
        {
            return EntryRefusal.InvalidVersion;
        }

        if (!IsHttps(entry.ReleasePageUrl))
        {
            return EntryRefusal.InsecureReleasePage;
        }

        if (entry.Setup is { } setup)
        {
            if (!IsHttps(setup.Url))
            {
                return EntryRefusal.InsecureSetupUrl;
            }

            if (setup.Sha256 is null || !Sha256Pattern.IsMatch(setup.Sha256))
            {
                return EntryRefusal.InvalidSetupSha256;
            }

            // A null size does not match the pattern, so a setup without a size passes this check.
            if (setup.Size is < MinimumSetupBytes or > MaximumSetupBytes)
            {
                return EntryRefusal.SetupSizeOutOfBounds;
            }
        }

        return null;
    }

    private static void Consider(
        string channel,
        ManifestChannelEntry? entry,
        long serial,
        List<(SemanticVersion Version, UpdateCandidate Candidate)> candidates,
        List<RefusedEntry> refused)
    {
        if (entry is null)
        {
            return;
        }

        // Refused entries are recorded and the other channel is still considered; one bad channel
        // does not refuse the whole manifest.
        if (CheckEntry(entry, out var version) is { } reason)
        {
            refused.Add(new RefusedEntry(channel, entry.Version, reason));
            return;
        }

        var setup = entry.Setup;
        // The version string is trimmed for display; CheckEntry already parsed the original
        // string, and version is non-null once it returned no refusal.
        candidates.Add((version!, new UpdateCandidate(
            Version: entry.Version.Trim(),
            Channel: channel,
            ReleasePageUri: new Uri(entry.ReleasePageUrl, UriKind.Absolute),
            SetupUri: setup is null ? null : new Uri(setup.Url, UriKind.Absolute),
            SetupSha256: setup?.Sha256.ToLowerInvariant(),
            SetupSize: setup?.Size,
            Serial: serial)));
    }

    /// <summary>
    /// Requires an absolute https URI with a non-empty host, so relative paths and other schemes
    /// are refused.
    /// </summary>
    private static bool IsHttps(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host);

    /// <summary>
    /// Document-wide refusals carry no entry list because no entry was examined.
    /// </summary>
    private static ManifestVerdict Refused(ManifestFailure failure, string detail) =>
        new(ManifestVerdictKind.Refused, null, failure, detail, []);
}
