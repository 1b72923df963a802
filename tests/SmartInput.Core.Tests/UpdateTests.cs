using System.Security.Cryptography;
using System.Text;
using SmartInput.Core.Updates;

namespace SmartInput.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// Fixed clock for policy checks. Payload is issued a month before it and expires two months
    /// after it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The hex is mixed-case on purpose. An accepted candidate reports it in lower case, so the
    /// manifest hash is normalised.
    /// </summary>
    private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    /// <summary>
    /// The default size of 5,000,000 bytes sits inside the bounds that the cases below probe. Those
    /// cases refuse 1 MiB minus one and 400 MiB plus one, and accept exactly 400 MiB.
    /// </summary>
    private static string Entry(string version, long size = 5_000_000) =>
        $$$"""{"version":"{{{version}}}","releasePageUrl":"https://fennovo.example/r/{{{version}}}","setup":{"url":"https://fennovo.example/d/{{{version}}}.exe","sha256":"{{{Sha}}}","size":{{{size}}}}}""";

    /// <summary>
    /// The default serial is 7. Options sets the serial floor, and a floor of 8 turns this payload
    /// into a replay.
    /// </summary>
    private static byte[] Payload(string stable = "1.4.0", long serial = 7, string expires = "2026-05-01T00:00:00Z") =>
        Encoding.UTF8.GetBytes($$"""{"schemaVersion":2,"product":"Fennovo","serial":{{serial}},"issuedUtc":"2026-02-01T00:00:00Z","expiresUtc":"{{expires}}","stable":{{Entry(stable)}}}""");

    /// <summary>
    /// Builds a schema-1 envelope with the payload base64-encoded in "signed". The unsigned outer
    /// "stable" mirror lets tests show it only annotates. A null payload leaves out "signed", which
    /// gives an unsigned manifest.
    /// </summary>
    private static byte[] Envelope(byte[]? payload, string outerStable, params (string KeyId, string Alg, byte[] Sig)[] signatures)
    {
        var signed = payload is null ? "" : $"\"signed\":\"{Convert.ToBase64String(payload)}\",";
        var sigs = string.Join(',', signatures.Select(s => $$"""{"keyId":"{{s.KeyId}}","alg":"{{s.Alg}}","sig":"{{Convert.ToBase64String(s.Sig)}}"}"""));
        return Encoding.UTF8.GetBytes($$$"""{"schemaVersion":1,{{{signed}}}"signatures":[{{{sigs}}}],"stable":{"version":"{{{outerStable}}}"}}""");
    }

    /// <summary>
    /// A trust root is a base64 SubjectPublicKeyInfo paired with the keyId that an envelope
    /// signature must name.
    /// </summary>
    private static TrustedKey Trust(string keyId, ECDsa key) => new(keyId, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// The running version is 1.3.0 and previews are off. highestSerial is the floor that the
    /// payload serial is judged against.
    /// </summary>
    private static SignedManifestCheckOptions Options(TrustedKey[] keys, bool requireSigned = true, long highestSerial = 0) =>
        new(keys, requireSigned, Version("1.3.0"), false, Now, highestSerial);

    private static SemanticVersion Version(string text) =>
        SemanticVersion.TryParse(text, out var version) ? version! : throw new ArgumentException(text);

    private static UpdateManifestPayload ParsedPayload(byte[]? bytes = null) =>
        UpdateManifestPayload.TryParse(bytes ?? Payload(), out var payload, out var problem) ? payload! : throw new InvalidOperationException(problem);

    /// <summary>
    /// Both ECDSA signature encodings must verify: fixed-width r||s and the DER sequence.
    /// </summary>
    [Theory]
    [InlineData(DSASignatureFormat.IeeeP1363FixedFieldConcatenation)]
    [InlineData(DSASignatureFormat.Rfc3279DerSequence)]
    public void A_signed_manifest_offering_a_newer_release_is_available(DSASignatureFormat format)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Payload();
        var body = Envelope(payload, "1.4.0", ("k1", "ES256", key.SignData(payload, HashAlgorithmName.SHA256, format)));

        // The floor equals the payload serial. An equal serial is not a replay and is reported as
        // accepted.
        var result = SignedManifestCheck.Evaluate(body, Options([Trust("k1", key)], highestSerial: 7));

        Assert.Equal(SignedManifestOutcome.Available, result.Outcome);
        Assert.Equal("1.4.0", result.Candidate!.Version);
        Assert.Equal(Sha.ToLowerInvariant(), result.Candidate.SetupSha256);
        Assert.Equal(7, result.AcceptedSerial);
        // The log fields give the expiry as a date only, and record whether the outer mirror
        // disagreed.
        Assert.Equal("signed=valid:k1 serial=7 expires=2026-05-01 unknownKeys=0 outerMismatch=false", result.LogFields);
    }

    [Fact]
    public void A_tampered_payload_or_a_foreign_algorithm_fails_the_signature_and_counts_unknown_keys()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Payload();
        var good = key.SignData(payload, HashAlgorithmName.SHA256);
        var options = Options([Trust("k1", key)]);

        // The stranger's keyId is counted as unknown and not checked. k1 signed the original
        // payload, not the 9.9.9 one carried here, so the one checked signature fails.
        var tampered = SignedManifestCheck.Evaluate(
            Envelope(Payload(stable: "9.9.9"), "9.9.9", ("other", "ES256", stranger.SignData(payload, HashAlgorithmName.SHA256)), ("k1", "ES256", good)),
            options);
        // Valid signature bytes still fail when the declared alg differs.
        var foreignAlg = SignedManifestCheck.Evaluate(Envelope(payload, "1.4.0", ("k1", "ES384", good)), options);

        Assert.Equal(SignedManifestOutcome.SignatureInvalid, tampered.Outcome);
        // A failed signature exposes no payload to the caller.
        Assert.Null(tampered.Payload);
        Assert.Equal(1, tampered.Signature!.Checked);
        Assert.Equal(["other"], tampered.Signature.UnknownKeyIds);
        Assert.Equal("signed=invalid serial=- expires=- unknownKeys=1 outerMismatch=false", tampered.LogFields);
        Assert.Equal(SignedManifestOutcome.SignatureInvalid, foreignAlg.Outcome);
    }

    [Theory]
    [InlineData(true, SignedManifestOutcome.Unsigned, SchemaOneReason.None)]
    [InlineData(false, SignedManifestOutcome.ReadSchemaOne, SchemaOneReason.NotRequired)]
    public void An_unsigned_manifest_is_refused_only_once_signing_is_required(bool require, SignedManifestOutcome outcome, SchemaOneReason reason)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // A null payload gives an envelope with no "signed" member and no signatures.
        var result = SignedManifestCheck.Evaluate(Envelope(null, "1.4.0"), Options([Trust("k1", key)], require));

        Assert.Equal((outcome, reason, "none"), (result.Outcome, result.SchemaOneReason, result.SignedLogValue));
    }

    [Fact]
    public void Without_trust_roots_the_manifest_is_read_as_schema_one()
    {
        // With no trust roots nothing can be verified, and the log records nokeys rather than an
        // outcome.
        var result = SignedManifestCheck.Evaluate(Envelope(Payload(), "1.4.0"), Options([]));

        Assert.Equal((SignedManifestOutcome.ReadSchemaOne, SchemaOneReason.NoTrustRoots, "nokeys"),
            (result.Outcome, result.SchemaOneReason, result.SignedLogValue));
    }

    /// <summary>
    /// Each body fails as an envelope before any key is consulted. The envelope itself must be
    /// schema 1, even though the payload inside is schema 2. A repeated "signed" property is
    /// rejected as not JSON rather than taking either value.
    /// </summary>
    [Theory]
    [InlineData("[]", "not an object")]
    [InlineData("{", "not JSON")]
    [InlineData("""{"schemaVersion":2}""", "schemaVersion")]
    [InlineData("""{"schemaVersion":1,"signed":"!!"}""", "signed is not base64")]
    [InlineData("""{"schemaVersion":1,"signed":"","signatures":[]}""", "signed is empty")]
    [InlineData("""{"schemaVersion":1,"signed":"QQ==","signed":"QQ=="}""", "not JSON")]
    public void A_malformed_envelope_is_refused_before_any_signature_check(string body, string problem)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var result = SignedManifestCheck.Evaluate(Encoding.UTF8.GetBytes(body), Options([Trust("k1", key)]));

        Assert.Equal((SignedManifestOutcome.EnvelopeInvalid, problem), (result.Outcome, result.Detail));
    }

    [Fact]
    public void A_validly_signed_payload_is_still_judged_by_policy_and_the_outer_mirror_only_annotates()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The floor of 8 sits above serial 7, so a validly signed payload is still refused by
        // policy.
        var options = Options([Trust("k1", key)], highestSerial: 8);
        SignedManifestCheckResult Check(byte[] payload, string outer = "1.4.0") =>
            SignedManifestCheck.Evaluate(Envelope(payload, outer, ("k1", "ES256", key.SignData(payload, HashAlgorithmName.SHA256))), options);

        var replayed = Check(Payload(serial: 7));
        // The outer mirror says 1.5.0, but the signed stable 1.4.0 wins. The disagreement is only
        // flagged.
        var mismatched = Check(Payload(serial: 9), outer: "1.5.0");
        // This payload lacks product, serial and dates, so its signature passes but the payload is
        // invalid.
        var broken = Check(Encoding.UTF8.GetBytes("""{"schemaVersion":2,"stable":{"version":"1.4.0"}}"""));

        Assert.Equal((SignedManifestOutcome.Refused, ManifestFailure.ManifestReplayed), (replayed.Outcome, replayed.Verdict!.Failure));
        // A refused manifest reports no accepted serial.
        Assert.Null(replayed.AcceptedSerial);
        Assert.Equal((SignedManifestOutcome.Available, true), (mismatched.Outcome, mismatched.OuterMismatch));
        Assert.Equal("1.4.0", mismatched.Candidate!.Version);
        Assert.Equal(SignedManifestOutcome.PayloadInvalid, broken.Outcome);
    }

    [Theory]
    [InlineData("1.4.0-beta.1", "1.4.0")]
    [InlineData("1.4.0-alpha", "1.4.0-alpha.1")]
    [InlineData("1.4.0-alpha.1", "1.4.0-alpha.beta")]
    [InlineData("1.4.0-beta.2", "1.4.0-beta.11")]
    [InlineData("1.4.0-Beta", "1.4.0-alpha")]
    [InlineData("1.9.9", "1.10.0")]
    [InlineData("1.4.9", "2.0.0-rc.1")]
    public void Semantic_versions_order_by_precedence(string lower, string higher)
    {
        // SemVer precedence rules apply here. A release outranks its pre-releases. Numeric
        // identifiers compare as numbers and sort below alphanumeric ones. Alphanumeric
        // identifiers compare by ASCII, so "Beta" sorts before "alpha".
        Assert.True(Version(lower).CompareTo(Version(higher)) < 0);
        Assert.True(Version(higher).CompareTo(Version(lower)) > 0);
    }

    [Fact]
    public void Build_metadata_is_ignored_in_precedence()
    {
        // Surrounding whitespace is trimmed. Build metadata is dropped from both comparison and
        // ToString.
        Assert.Equal(0, Version("1.4.0-rc.1+build.1").CompareTo(Version(" 1.4.0-rc.1+001 ")));
        Assert.Equal("1.4.0-rc.1", Version("1.4.0-rc.1+build.1").ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("1.4")]
    [InlineData("1.4.0.0")]
    [InlineData("v1.4.0")]
    [InlineData("01.4.0")]
    [InlineData("1.4.0-01")]
    [InlineData("1.4.0-")]
    [InlineData("1.4.0+")]
    [InlineData("1.4.0-beta..1")]
    [InlineData("1.4.0-beta_1")]
    [InlineData("1.4.0+build+2")]
    [InlineData("99999999999.0.0")]
    public void Text_outside_SemVer_does_not_parse(string text) =>
        Assert.False(SemanticVersion.TryParse(text, out _));

    [Theory]
    [InlineData("1.4.0-test.2", true)]
    [InlineData("1.4.0-beta.Testing", true)]
    [InlineData("1.4.0-latest", false)]
    [InlineData("1.4.0+build-test", false)]
    [InlineData(null, false)]
    public void A_test_label_is_found_only_among_pre_release_identifiers(string? text, bool expected) =>
        Assert.Equal(expected, SemanticVersion.HasTestLabel(text));

    [Fact]
    public void Expiry_is_inclusive_and_only_a_lower_serial_is_a_replay()
    {
        var payload = ParsedPayload();
        // This equals the payload's expiresUtc. Expiry is inclusive: at this instant the manifest
        // is still Available, and one tick later it is expired.
        var expires = new DateTimeOffset(2026, 5, 1, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal(ManifestVerdictKind.Available, ManifestPolicy.Evaluate(payload, Version("1.3.0"), false, expires, 7).Kind);
        Assert.Equal(ManifestFailure.ManifestExpired, ManifestPolicy.Evaluate(payload, Version("1.3.0"), false, expires.AddTicks(1), 0).Failure);
        // Serial 7 under a floor of 8 is a replay. Earlier checks showed that a floor equal to the
        // serial passes.
        Assert.Equal(ManifestFailure.ManifestReplayed, ManifestPolicy.Evaluate(payload, Version("1.3.0"), false, Now, 8).Failure);
    }

    [Theory]
    [InlineData("schema")]
    [InlineData("product")]
    [InlineData("serial")]
    [InlineData("offset")]
    [InlineData("reversed")]
    [InlineData("tooLong")]
    [InlineData("future")]
    public void Document_wide_faults_make_the_manifest_invalid(string fault)
    {
        var payload = ParsedPayload();
        var issued = payload.IssuedUtc!.Value;
        // Faults in turn: an unknown schema, the product name in another case, serial 0, and an
        // expiry written with a non-UTC offset. Then an expiry not after issue, a lifetime over
        // 400 days, and an issue time more than 7 days after now.
        payload = fault switch
        {
            "schema" => payload with { SchemaVersion = 3 },
            "product" => payload with { Product = "fennovo" },
            "serial" => payload with { Serial = 0 },
            "offset" => ParsedPayload(Payload(expires: "2026-05-01T00:00:00+02:00")),
            "reversed" => payload with { ExpiresUtc = issued },
            "tooLong" => payload with { ExpiresUtc = issued.AddDays(400).AddTicks(1) },
            _ => payload with { IssuedUtc = Now.UtcDateTime.AddDays(7).AddTicks(1), ExpiresUtc = Now.UtcDateTime.AddDays(30) },
        };

        Assert.Equal(ManifestFailure.InvalidManifest, ManifestPolicy.Evaluate(payload, Version("1.3.0"), false, Now, 0).Failure);
    }

    [Fact]
    public void Previews_count_only_when_opted_in_and_a_refused_channel_leaves_the_other()
    {
        // The stable entry is 1.4.0 and the machine already runs it. Only the preview could be
        // newer, and it counts only when opted in.
        var payload = ParsedPayload() with { Preview = new() { Version = "1.5.0-beta.1", ReleasePageUrl = "https://fennovo.example/p" } };
        var testBuild = payload with { Stable = payload.Stable! with { Version = "1.6.0-test.1" } };

        var stableOnly = ManifestPolicy.Evaluate(payload, Version("1.4.0"), false, Now, 0);
        var withPreviews = ManifestPolicy.Evaluate(payload, Version("1.4.0"), true, Now, 0);
        var refusedStable = ManifestPolicy.Evaluate(testBuild, Version("1.4.0"), true, Now, 0);

        Assert.Equal(ManifestVerdictKind.UpToDate, stableOnly.Kind);
        // A preview candidate is reported but never marked installable.
        Assert.Equal(("preview", false), (withPreviews.Candidate!.Channel, withPreviews.Candidate.IsInstallable));
        Assert.Equal("1.5.0-beta.1", refusedStable.Candidate!.Version);
        // Refusing the test-labelled stable entry does not hide the preview, and the refusal is
        // listed with its reason.
        Assert.Equal(new RefusedEntry("stable", "1.6.0-test.1", EntryRefusal.TestLabel), Assert.Single(refusedStable.RefusedEntries));
    }

    [Theory]
    [InlineData("1.4", "https://x.example/r", "https://x.example/s", Sha, 5_000_000L, EntryRefusal.InvalidVersion)]
    [InlineData("1.4.0-test", "https://x.example/r", "https://x.example/s", Sha, 5_000_000L, EntryRefusal.TestLabel)]
    [InlineData("1.4.0", "http://x.example/r", "https://x.example/s", Sha, 5_000_000L, EntryRefusal.InsecureReleasePage)]
    [InlineData("1.4.0", "https://x.example/r", "/d/setup.exe", Sha, 5_000_000L, EntryRefusal.InsecureSetupUrl)]
    [InlineData("1.4.0", "https://x.example/r", "https://x.example/s", "abc", 5_000_000L, EntryRefusal.InvalidSetupSha256)]
    [InlineData("1.4.0", "https://x.example/r", "https://x.example/s", null, 5_000_000L, EntryRefusal.InvalidSetupSha256)]
    [InlineData("1.4.0", "https://x.example/r", "https://x.example/s", Sha, (1L << 20) - 1, EntryRefusal.SetupSizeOutOfBounds)]
    [InlineData("1.4.0", "https://x.example/r", "https://x.example/s", Sha, (400L << 20) + 1, EntryRefusal.SetupSizeOutOfBounds)]
    [InlineData("1.4.0", "https://x.example/r", "https://x.example/s", Sha, 400L << 20, null)]
    public void An_entry_is_refused_for_its_first_fault(string version, string page, string setupUrl, string? sha, long size, EntryRefusal? expected)
    {
        // Checks run in a fixed order and report the first failure. Both URLs must be absolute
        // https. The hash must be present and well formed. The size must lie between the bounds
        // shown.
        var entry = new ManifestChannelEntry { Version = version, ReleasePageUrl = page, Setup = new() { Url = setupUrl, Sha256 = sha, Size = size } };

        Assert.Equal(expected, ManifestPolicy.CheckEntry(entry, out _));
    }

    [Fact]
    public void The_installer_is_verified_by_size_then_by_its_whole_hash()
    {
        var bytes = Encoding.UTF8.GetBytes("installer bytes");
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        using var stream = new MemoryStream(bytes);
        // The stream is left at its end, so Verify must rewind before hashing. Every later call
        // reuses the same stream.
        stream.Position = stream.Length;

        Assert.Equal(InstallerVerdict.Verified, InstallerVerification.Verify(stream, bytes.Length, hash));
        // The hash comparison ignores case.
        Assert.Equal(InstallerVerdict.Verified, InstallerVerification.Verify(stream, bytes.Length, hash.ToLowerInvariant()));
        // Size is checked first, so a wrong size reports SizeMismatch even though the hash is
        // right.
        Assert.Equal(InstallerVerdict.SizeMismatch, InstallerVerification.Verify(stream, bytes.Length + 1, hash));
        Assert.Equal(InstallerVerdict.HashMismatch, InstallerVerification.Verify(stream, bytes.Length, new string('0', 64)));
        // A truncated or non-hex hash is a mismatch, not an exception.
        Assert.Equal(InstallerVerdict.HashMismatch, InstallerVerification.Verify(stream, bytes.Length, hash[..62]));
        Assert.Equal(InstallerVerdict.HashMismatch, InstallerVerification.Verify(stream, bytes.Length, "+" + hash[1..]));
    }

    private static readonly UpdateTarget Target = new("1.4.0", new("https://fennovo.example/r"), new("https://fennovo.example/s.exe"), Sha, 5_000_000);

    /// <summary>
    /// Drives a machine from Offer through download and verification into installing. Each step
    /// returns false when it is not allowed from the current state.
    /// </summary>
    private static UpdateRunMachine Installing()
    {
        var machine = new UpdateRunMachine();
        Assert.True(machine.Offer(Target));
        Assert.True(machine.BeginDownload());
        Assert.True(machine.Progress(1_000));
        Assert.True(machine.BeginVerify());
        Assert.True(machine.Verified());
        // Verified reports the target's declared size as received, whatever progress had been
        // reported before.
        Assert.Equal((UpdateRunState.Ready, 5_000_000L), (machine.Status.State, machine.Status.BytesReceived));
        Assert.True(machine.BeginInstall("/tmp/setup.log"));
        return machine;
    }

    [Theory]
    [InlineData(0, UpdateRunState.RestartFennovo, UpdateRunFailure.None, UpdateRunAction.RestartFennovo)]
    [InlineData(3010, UpdateRunState.RestartWindows, UpdateRunFailure.None, UpdateRunAction.None)]
    [InlineData(1602, UpdateRunState.Cancelled, UpdateRunFailure.None, UpdateRunAction.Install)]
    [InlineData(1638, UpdateRunState.Failed, UpdateRunFailure.NewerInstalled, UpdateRunAction.None)]
    [InlineData(1603, UpdateRunState.Failed, UpdateRunFailure.SetupFailed, UpdateRunAction.None)]
    public void An_update_runs_from_offer_to_setup_exit(int exitCode, UpdateRunState state, UpdateRunFailure failure, UpdateRunAction action)
    {
        // Setup exit codes map to run states. A cancelled setup offers Install again, and plain
        // success offers a restart of Fennovo.
        var machine = Installing();

        Assert.True(machine.SetupExited(exitCode));
        Assert.Equal((state, failure, action, exitCode, "/tmp/setup.log"),
            (machine.Status.State, machine.Status.Failure, machine.Status.Action, machine.Status.ExitCode, machine.Status.LogPath));
    }

    [Theory]
    [InlineData(1223, UpdateRunState.PermissionRefused, UpdateRunFailure.None)]
    [InlineData(225, UpdateRunState.Failed, UpdateRunFailure.BlockedBySecurity)]
    [InlineData(2, UpdateRunState.Failed, UpdateRunFailure.LaunchFailed)]
    public void A_setup_that_cannot_start_leaves_the_install_to_retry(int error, UpdateRunState state, UpdateRunFailure failure)
    {
        var machine = Installing();

        // The setup never started, so the verified file is kept: Install is offered again and
        // verification can rerun.
        Assert.True(machine.StartFailed(error));
        Assert.Equal((state, failure, UpdateRunAction.Install), (machine.Status.State, machine.Status.Failure, machine.Status.Action));
        Assert.True(machine.BeginVerify());
        var other = Installing();
        other.StartFailed(error);
        // After a refused permission prompt, a new offer is not taken. After other launch failures
        // it is.
        Assert.Equal(state is not UpdateRunState.PermissionRefused, other.Offer(Target with { Version = "1.5.0" }));
    }

    [Fact]
    public void A_rejected_file_resets_progress_and_offers_the_download_again()
    {
        var machine = new UpdateRunMachine();
        machine.Offer(Target);
        machine.BeginDownload();
        machine.Progress(4_000);
        machine.BeginVerify();

        // A rejected file discards what was downloaded. Progress returns to 0, and only
        // downloading again is allowed, not a new offer or an install.
        Assert.True(machine.Rejected(UpdateRunFailure.HashFailed));
        Assert.Equal((0L, UpdateRunAction.Download), (machine.Status.BytesReceived, machine.Status.Action));
        Assert.False(machine.Offer(Target));
        Assert.False(machine.BeginInstall("/tmp/setup.log"));
        Assert.True(machine.BeginDownload());
        // A fault during download is recorded as DownloadFailed.
        Assert.True(machine.Fault());
        Assert.Equal(UpdateRunFailure.DownloadFailed, machine.Status.Failure);
        // A null offer always returns the machine to Idle.
        Assert.True(machine.Offer(null));
        Assert.Equal(UpdateRunStatus.Idle, machine.Status);
    }

    [Fact]
    public void A_carried_result_reaches_only_the_first_offer_of_its_version()
    {
        var failed = new UpdateRunCarry("1.4.0", UpdateRunState.Failed, UpdateRunFailure.SetupFailed, 1603, "/tmp/setup.log");
        var machine = new UpdateRunMachine();
        var other = new UpdateRunMachine();

        // Download failures and cancellations are not carried into the next run.
        Assert.False(machine.CarryOver(failed with { Failure = UpdateRunFailure.DownloadFailed }));
        Assert.False(machine.CarryOver(failed with { State = UpdateRunState.Cancelled, Failure = UpdateRunFailure.None }));
        Assert.True(machine.CarryOver(failed));
        // The carried failure, exit code and log path surface on the first offer of the same
        // version.
        Assert.True(machine.Offer(Target));
        Assert.Equal((UpdateRunState.Failed, UpdateRunFailure.SetupFailed, 1603, "/tmp/setup.log"),
            (machine.Status.State, machine.Status.Failure, machine.Status.ExitCode, machine.Status.LogPath));
        // A carry is refused once the earlier one has been shown.
        Assert.False(machine.CarryOver(failed));

        Assert.True(other.CarryOver(failed with { State = UpdateRunState.RestartWindows, Failure = UpdateRunFailure.None }));
        // An offer of another version in between uses up the carry, so the later 1.4.0 offer shows
        // plain Available.
        other.Offer(Target with { Version = "1.5.0" });
        other.Offer(null);
        other.Offer(Target);
        Assert.Equal(UpdateRunState.Available, other.Status.State);
    }

    [Theory]
    [InlineData(0, SetupOutcome.Succeeded)]
    [InlineData(3010, SetupOutcome.RestartRequired)]
    [InlineData(1641, SetupOutcome.RestartRequired)]
    [InlineData(1223, SetupOutcome.Cancelled)]
    [InlineData(1602, SetupOutcome.Cancelled)]
    [InlineData(5, SetupOutcome.PermissionRefused)]
    [InlineData(1638, SetupOutcome.NewerInstalled)]
    [InlineData(1603, SetupOutcome.Failed)]
    [InlineData(unchecked((int)0x80070642), SetupOutcome.Cancelled)]
    [InlineData(unchecked((int)0x80070005), SetupOutcome.PermissionRefused)]
    [InlineData(unchecked((int)0x80070BC2), SetupOutcome.RestartRequired)]
    [InlineData(unchecked((int)0x80040005), SetupOutcome.Failed)]
    [InlineData(0x00070005, SetupOutcome.Failed)]
    public void Setup_exit_codes_read_the_same_as_Win32_errors_or_HRESULTs(int code, SetupOutcome expected) =>
        Assert.Equal(expected, SetupExitCodes.Classify(code));

    [Fact]
    public void The_setup_command_line_quotes_a_full_log_path_and_refuses_others()
    {
        // The log path is quoted so that a space survives.
        Assert.Equal("/passive /norestart /log \"/tmp/Fennovo Logs/setup.log\"", SetupCommandLine.Arguments("/tmp/Fennovo Logs/setup.log"));
        // Empty, relative, quoted and newline paths throw instead of being escaped. So does a
        // trailing backslash, which would escape the closing quote.
        foreach (var bad in new[] { "", "logs/setup.log", "/tmp/a\"b.log", "/tmp/logs\\", "/tmp/a\nb.log" })
        {
            Assert.Throws<ArgumentException>(() => SetupCommandLine.Arguments(bad));
        }
    }
}
