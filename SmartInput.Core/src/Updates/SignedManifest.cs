using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SmartInput.Core.Updates;

/// <summary>
/// The outer shape of a signed <c>.update.json</c>: a payload carried as text rather than structure, signatures attached
/// over that text, and mutable release pointers mirroured outside it.
/// </summary>
/// <remarks>
/// <para>
/// Signing raw payload bytes rather than a re-canonicalised object is the entire design. A signer and a verifier must
/// hash the same bytes, and two JSON libraries will not agree on whitespace, unicode escaping, or member order; hashing
/// the payload's own text removes that disagreement by construction.
/// </para>
/// <para>
/// This does not verify anything. It separates the two fields, decodes the base64, and carries the signatures as read,
/// because doing this in the updater rather than the verifier would let each consumer decide for itself what counts as
/// signed.
/// </para>
/// </remarks>
public sealed class SignedManifestEnvelope
{
    /// <summary>
    /// The only envelope version this build reads.
    /// </summary>
    /// <remarks>
    /// The payload carries its own <c>schemaVersion</c> and is versioned independently: a new field does not require an
    /// envelope change, and a reader must not assume the two move together.
    /// </remarks>
    public const int OuterSchemaVersion = 1;

    /// <summary>
    /// The largest document parsed, in bytes.
    /// </summary>
    /// <remarks>
    /// A manifest is a few kilobytes. The cap bounds the work done to a document that turns out to be hostile, before
    /// any of it is trusted.
    /// </remarks>
    public const int MaximumBytes = 1_048_576;

    /// <summary>
    /// The problem recorded when the body cannot be read as a document at all.
    /// </summary>
    public const string NotJsonProblem = "not JSON";

    private SignedManifestEnvelope(
        byte[]? signedPayload,
        IReadOnlyList<ManifestSignature> signatures,
        string? outerStableVersion,
        string? outerPreviewVersion)
    {
        // The array is kept as passed in. Since the array was built inside TryParse, no caller
        // holds another reference to it.
        this.SignedPayload = signedPayload;
        this.Signatures = signatures;
        this.OuterStableVersion = outerStableVersion;
        this.OuterPreviewVersion = outerPreviewVersion;
    }

    /// <summary>
    /// The UTF-8 bytes of the payload, exactly as the signer wrote them; <see langword="null"/> when the field is absent.
    /// </summary>
    /// <remarks>
    /// Kept as bytes and never re-encoded. The signature is over these bytes, so handing the updater a re-serialised
    /// copy would change the hash being checked.
    /// </remarks>
    public byte[]? SignedPayload
    {
        get;
    }

    /// <summary>
    /// The parties' signatures, in the order the file lists them.
    /// </summary>
    public IReadOnlyList<ManifestSignature> Signatures
    {
        get;
    }

    /// <summary>
    /// The stable version named in the outer mirror, or <see langword="null"/> when the file names none.
    /// </summary>
    public string? OuterStableVersion
    {
        get;
    }

    /// <summary>
    /// The preview version named in the outer mirror, or <see langword="null"/> when the file names none.
    /// </summary>
    public string? OuterPreviewVersion
    {
        get;
    }

    /// <summary>
    /// Reads a signed manifest.
    /// </summary>
    /// <param name="json">The document's UTF-8 bytes.</param>
    /// <param name="envelope">The parsed envelope on success; otherwise <see langword="null"/>.</param>
    /// <param name="problem">
    /// A short description of the first problem found, or <see cref="string.Empty"/> on success. The literal
    /// <c>schemaVersion</c> is reserved for the value being wrong or absent rather than the document being ill-formed,
    /// because the two call for opposite handling: a future envelope should be read as something else, not refused.
    /// </param>
    /// <returns><see langword="true"/> when the document has the expected outer shape.</returns>
    public static bool TryParse(ReadOnlySpan<byte> json, out SignedManifestEnvelope? envelope, out string problem)
    {
        envelope = null;
        // Checked before any parsing, so an oversized body costs only a length comparison. A body
        // of exactly MaximumBytes is still parsed.
        if (json.Length > MaximumBytes)
        {
            problem = "too large";
            return false;
        }

        try
        {
            // Copied to an array: the span handed in is the HTTP buffer, and retaining the parsed document behind it is
            // not something the caller should have to promise or the document to outlive.
            using (JsonDocument document = JsonDocument.Parse(json.ToArray(), DocumentOptions))
            {
                // Anything other than an object at the top level, such as an array or a bare
                // string, is refused before any member lookup.
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    problem = "not an object";
                    return false;
                }

                // A missing member, a string, a non-integer number, a number outside Int32 range,
                // and any version other than 1 all report "schemaVersion" here. Only a malformed
                // document reports something else.
                if (!root.TryGetProperty("schemaVersion", out JsonElement version)
                    || version.ValueKind != JsonValueKind.Number
                    || !version.TryGetInt32(out int schema)
                    || schema != OuterSchemaVersion)
                {
                    problem = "schemaVersion";
                    return false;
                }

                byte[]? payload = null;
                // An explicit null "signed" counts the same as an absent one. The payload stays
                // null and the envelope still parses, leaving the unsigned judgement to the
                // verifier.
                if (root.TryGetProperty("signed", out JsonElement signedElement) && signedElement.ValueKind != JsonValueKind.Null)
                {
                    if (signedElement.ValueKind != JsonValueKind.String)
                    {
                        problem = "signed is not a string";
                        return false;
                    }

                    try
                    {
                        // GetString cannot return null here, because the value kind was checked to
                        // be String just above.
                        payload = Convert.FromBase64String(signedElement.GetString()!);
                    }
                    catch (FormatException)
                    {
                        problem = "signed is not base64";
                        return false;
                    }

                    // A string that decodes to no bytes is refused, so a present but hollow
                    // "signed" member is not carried forward as a payload.
                    if (payload.Length == 0)
                    {
                        problem = "signed is empty";
                        return false;
                    }
                }

                // An absent or null "signatures" member leaves this list empty rather than null,
                // so Signatures is never null.
                List<ManifestSignature> signatures = new List<ManifestSignature>();
                if (root.TryGetProperty("signatures", out JsonElement signaturesElement)
                    && signaturesElement.ValueKind != JsonValueKind.Null)
                {
                    if (signaturesElement.ValueKind != JsonValueKind.Array)
                    {
                        problem = "signatures is not an array";
                        return false;
                    }

                    foreach (JsonElement entry in signaturesElement.EnumerateArray())
                    {
                        if (entry.ValueKind != JsonValueKind.Object)
                        {
                            // Carried rather than dropped, so the verifier sees a signature it cannot use instead of a
                            // missing one.
                            signatures.Add(new ManifestSignature(string.Empty, string.Empty, string.Empty));
                            // Each non-object entry still takes a slot, so the list keeps the
                            // file's count and order of entries.
                            continue;
                        }

                        // A member that is missing or not a string becomes empty (see
                        // StringMember), so one bad field never aborts the whole parse.
                        signatures.Add(new ManifestSignature(
                            StringMember(entry, "keyId"), StringMember(entry, "alg"), StringMember(entry, "sig")));
                    }
                }

                // The outer versions are read even when there is no payload, because the mirror is
                // what a schema-one reading uses.
                envelope = new SignedManifestEnvelope(
                    payload,
                    signatures,
                    OuterVersion(root, "stable"),
                    OuterVersion(root, "preview"));

                // An empty problem string is the success signal documented for the out parameter.
                problem = string.Empty;
                return true;
            }
        }
        catch (JsonException)
        {
            problem = NotJsonProblem;
            return false;
        }
    }

    private static string StringMember(JsonElement element, string name)
    {
        // A number or an object under these names yields empty, exactly as an absent member does.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : string.Empty;
    }

    private static string? OuterVersion(JsonElement root, string channel)
    {
        // The channel member must be an object holding a string "version". Anything else gives
        // null, and that null then takes part in the mismatch comparison.
        return root.TryGetProperty(channel, out JsonElement channelElement)
            && channelElement.ValueKind == JsonValueKind.Object
            && channelElement.TryGetProperty("version", out JsonElement version)
            && version.ValueKind == JsonValueKind.String
                ? version.GetString()
                : null;
    }

    /// <summary>
    /// Duplicate member names make the parse throw, so the envelope cannot carry two values for
    /// "signed" or "signatures" that different readers would resolve differently. The depth cap of
    /// 16 also throws, and both surface as "not JSON" through the JsonException handler.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new JsonDocumentOptions
    {
        AllowDuplicateProperties = false,
        MaxDepth = 16,
    };
}

/// <summary>
/// One signature entry as listed in the envelope, unverified.
/// </summary>
/// <param name="KeyId">The id of the key the signer claims to have used; empty when absent.</param>
/// <param name="Alg">The algorithm the entry names; empty when absent.</param>
/// <param name="Sig">The encoded signature; empty when absent.</param>
public sealed record ManifestSignature(string KeyId, string Alg, string Sig);

/// <summary>
/// Everything a signed-manifest check needs besides the bytes themselves.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="TrustRoots"/> is required input rather than something the check fetches. The installed build
/// already carries the root-of-trust key and rotated keys reach it out of band, so there is no key document to read
/// before judging one — staying offline is the point of shipping the key.
/// </para>
/// <para>
/// <paramref name="RequireSignedManifest"/> is the accepted-rollout switch. Before enforcement an unsigned body is
/// read as schema 1 with its problems recorded, because the feed still serves those. Once signed manifests are the only
/// ones produced this becomes <see langword="true"/> and a missing signature becomes a refusal.
/// </para>
/// </remarks>
public sealed record SignedManifestCheckOptions(
    IReadOnlyList<TrustedKey> TrustRoots,
    bool RequireSignedManifest,
    SemanticVersion Installed,
    bool IncludePreviews,
    DateTimeOffset Now,
    long HighestSerialSeen);

/// <summary>
/// What a signed-manifest check decided and what its log line should say.
/// </summary>
/// <param name="Outcome">The decision.</param>
/// <param name="SchemaOneReason">Why <see cref="SignedManifestOutcome.ReadSchemaOne"/> applied; otherwise <see cref="SchemaOneReason.None"/>.</param>
/// <param name="Detail">A short description of what was found, suitable for the log.</param>
/// <param name="Signature">The signature verdict, or <see langword="null"/> when no verification ran.</param>
/// <param name="Payload">The payload that was parsed, or <see langword="null"/> when signing could not be established.</param>
/// <param name="Verdict">
/// The payload's own judgement, or <see langword="null"/> unless <paramref name="Outcome"/> is
/// <see cref="SignedManifestOutcome.Available"/>, <see cref="SignedManifestOutcome.UpToDate"/> or
/// <see cref="SignedManifestOutcome.Refused"/>. Carried for its reason; see <see cref="Candidate"/>.
/// </param>
/// <param name="OuterMismatch">Whether the payload disagrees with the outer mirror of stable or preview release data.</param>
/// <remarks>
/// The signature outcomes are distinct because they are not all "do not trust it". Unsigned is expected during
/// rollout against the current feed; an invalid signature means something signed was altered; the two are opposite
/// judgements even though both fail the check.
/// </remarks>
public sealed record SignedManifestCheckResult(
    SignedManifestOutcome Outcome,
    SchemaOneReason SchemaOneReason,
    string Detail,
    SignatureVerdict? Signature,
    UpdateManifestPayload? Payload,
    ManifestVerdict? Verdict,
    bool OuterMismatch)
{
    /// <summary>
    /// The signing fields of the log line for a check that never ran.
    /// </summary>
    public const string NotEvaluatedLogFields = "signed=- serial=- expires=- unknownKeys=0 outerMismatch=false";

    /// <summary>
    /// The candidate to install, when <see cref="SignedManifestOutcome.Available"/>; otherwise <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// Distinct from <see cref="Verdict"/> having one: the verdict is carried for its reason, so testing only for a
    /// non-null candidate here would let a policy that found an update but <em>rejected it</em> — a version or
    /// preview exclusion — report <see cref="SignedManifestOutcome.Available"/> with the rejected candidate inside.
    /// </remarks>
    public UpdateCandidate? Candidate => this.Outcome == SignedManifestOutcome.Available ? this.Verdict?.Candidate : null;

    /// <summary>
    /// The serial the payload declared, for feeding into <see cref="SignedManifestCheckOptions.HighestSerialSeen"/>
    /// after the update is actually done; otherwise <see langword="null"/>.
    /// </summary>
    public long? AcceptedSerial =>
        this.Outcome is SignedManifestOutcome.Available or SignedManifestOutcome.UpToDate
            ? this.Payload?.Serial
            : null;

    /// <summary>
    /// What the outcome records about signing, on its own.
    /// </summary>
    /// <remarks>
    /// During rollout an <c>Unsigned</c> that had to be tolerated is the current feed serving schema-one bodies, and
    /// saying so keeps that window visible.
    /// </remarks>
    public string SignedLogValue
    {
        get
        {
            // Tested before the signature, because with no trust roots no verification ran and
            // Signature is null. Without this test the value would read "-".
            if (this.SchemaOneReason is SchemaOneReason.NoTrustRoots)
            {
                return "nokeys";
            }

            // Arm order matters: the empty pattern matches any remaining non-null verdict, so
            // every status other than Valid or Unsigned logs as "invalid".
            return this.Signature switch
            {
                { Status: SignatureStatus.Valid } verdict => "valid:" + verdict.KeyId,
                { Status: SignatureStatus.Unsigned } => "none",
                { } => "invalid",
                null => "-",
            };
        }
    }

    /// <summary>
    /// The signing fields of the one-line verdict, without the shared class/url/version fields.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A security outcome that never appears in a log is unverifiable after the fact, and the field is chosen here
    /// rather than rebuilt by every surface. <c>signed</c> is single-valued, <c>unknownKeys</c> is a count rather than
    /// the ids, and nothing inside remote prose appears at all.
    /// </para>
    /// <para>
    /// The payload version fields (<c>stableVersion</c>, <c>previewVersion</c>) are omitted on purpose: they are the
    /// same values the accepted candidate logs, and the check does not know yet whether that candidate installed.
    /// </para>
    /// </remarks>
    public string LogFields =>
        $"signed={this.SignedLogValue} serial={this.Payload?.Serial.ToString(CultureInfo.InvariantCulture) ?? "-"} "
        + $"expires={this.Payload?.ExpiresUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-"} "
        + $"unknownKeys={this.Signature?.UnknownKeyIds.Count ?? 0} outerMismatch={(this.OuterMismatch ? "true" : "false")}";
}

/// <summary>
/// Assembles the pieces into one judgement about a manifest body.
/// </summary>
/// <remarks>
/// <para>
/// The individual stages are each tested on their own; what those tests cannot catch is the failure to call them in
/// the right order or at all somewhere, which would leave a forged payload volunteering what it drops.
/// </para>
/// <para>
/// Signature failure is decided here on the bytes alone, before <see cref="UpdateManifestPayload.TryParse"/> is ever
/// reached. That ordering is the security property: a forged payload must not get to a version comparison, an unknown
/// field, or a log line before anything shows it is authentic.
/// </para>
/// <para>
/// Pure: trust roots and all time and serial inputs are parameters, so the acceptance gate is deterministic and the
/// network, the cache and the updater are not part of it.
/// </para>
/// </remarks>
public static class SignedManifestCheck
{
    /// <summary>
    /// Decides what a fetched body means under the signed-manifest rules.
    /// </summary>
    /// <param name="body">The raw document, trusted only to the extent that the decision it produces says otherwise.</param>
    /// <param name="options">The policy inputs.</param>
    public static SignedManifestCheckResult Evaluate(ReadOnlySpan<byte> body, SignedManifestCheckOptions options)
    {
        // TrustRoots and Installed are checked as well, because a record can be constructed with
        // null members despite their non-nullable types.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.TrustRoots);
        ArgumentNullException.ThrowIfNull(options.Installed);

        // With no keys nothing can be established as signed, which is exactly the schema-one situation — so it is
        // handled as that rather than as a special failure, and says so.
        if (options.TrustRoots.Count == 0)
        {
            return new SignedManifestCheckResult(
                SignedManifestOutcome.ReadSchemaOne,
                SchemaOneReason.NoTrustRoots,
                "no trusted key",
                null,
                null,
                null,
                false);
        }

        // A body that fails the outer read never reaches the verifier, and the result carries only
        // the parser's problem text.
        if (!SignedManifestEnvelope.TryParse(body, out SignedManifestEnvelope? envelope, out string envelopeProblem))
        {
            return new SignedManifestCheckResult(
                SignedManifestOutcome.EnvelopeInvalid, SchemaOneReason.None, envelopeProblem, null, null, null, false);
        }

        // The verifier sees only the envelope and the keys. No payload field has been read at this
        // point.
        SignatureVerdict signature = ManifestSignatureVerifier.Verify(envelope!, options.TrustRoots);

        switch (signature.Status)
        {
            case SignatureStatus.Unsigned:
                // The same missing signature is a refusal or a schema-one reading, depending only
                // on the rollout switch.
                return options.RequireSignedManifest
                    ? new SignedManifestCheckResult(
                        SignedManifestOutcome.Unsigned, SchemaOneReason.None, "no signed payload", signature, null, null, false)
                    : new SignedManifestCheckResult(
                        SignedManifestOutcome.ReadSchemaOne, SchemaOneReason.NotRequired, "no signed payload", signature, null, null, false);

            case SignatureStatus.Invalid:
                // Reached on the bytes, deliberately: nothing from the payload has been read at this point, so a forged
                // one cannot reach the parser, a version comparison, or a log line.
                return new SignedManifestCheckResult(
                    SignedManifestOutcome.SignatureInvalid, SchemaOneReason.None, $"checked {signature.Checked}", signature, null, null, false);
        }

        // The null-forgiving operators rest on the switch above: a verdict that is neither
        // Unsigned nor Invalid is taken to mean the verifier found a signed payload, so the
        // payload bytes are not null by the time they reach the payload parser.
        if (!UpdateManifestPayload.TryParse(envelope!.SignedPayload!, out UpdateManifestPayload? payload, out string payloadProblem))
        {
            return new SignedManifestCheckResult(
                SignedManifestOutcome.PayloadInvalid, SchemaOneReason.None, payloadProblem, signature, null, null, false);
        }

        // Computed before the policy runs, but the mismatch only annotates the result and never
        // changes the outcome.
        bool outerMismatch = OuterMismatch(envelope, payload!, options.IncludePreviews);
        ManifestVerdict verdict = ManifestPolicy.Evaluate(
            payload!, options.Installed, options.IncludePreviews, options.Now, options.HighestSerialSeen);

        // Any verdict kind other than UpToDate or Available becomes Refused, so a kind added to
        // the policy later is refused by default rather than treated as installable.
        SignedManifestOutcome outcome = verdict.Kind switch
        {
            ManifestVerdictKind.UpToDate => SignedManifestOutcome.UpToDate,
            ManifestVerdictKind.Available => SignedManifestOutcome.Available,
            _ => SignedManifestOutcome.Refused,
        };

        // Payload and verdict are populated only on this path, which is why Candidate and
        // AcceptedSerial stay null for every earlier return.
        return new SignedManifestCheckResult(outcome, SchemaOneReason.None, verdict.Detail, signature, payload, verdict, outerMismatch);
    }

    /// <summary>
    /// Whether the outer mirror names a different version than the payload.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The mirror is outside the signature, so nothing authenticates it and it must never override the payload — it
    /// exists only because a schema-one reader cannot see inside the envelope. A disagreement is recorded rather than
    /// refused because the payload already wins and the mirror has no other meaning; the log line exists so someone can
    /// still notice the two letting versions drift apart.
    /// </para>
    /// <para>
    /// Only the versions the installing build will act on are compared. A mismatch in a channel nobody installs from
    /// would otherwise be reported as a fault on every check.
    /// </para>
    /// </remarks>
    /// <param name="envelope">The parsed outer document.</param>
    /// <param name="payload">The signed payload.</param>
    /// <param name="includePreviews">Whether the preview channel is followed.</param>
    public static bool OuterMismatch(SignedManifestEnvelope envelope, UpdateManifestPayload payload, bool includePreviews)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(payload);

        // Stable is always compared, whether or not previews are followed, because every build
        // acts on the stable channel.
        if (!SameVersion(envelope.OuterStableVersion, payload.Stable?.Version))
        {
            return true;
        }

        // The preview channel is compared only when it is followed. A stable mismatch has already
        // returned true before this point.
        return includePreviews && !SameVersion(envelope.OuterPreviewVersion, payload.Preview?.Version);
    }

    private static bool SameVersion(string? outer, string? signed)
    {
        // Version strings only; nothing in the payload gets normalised toward the outer value, per the mirror's role.
        return string.Equals(outer?.Trim(), signed?.Trim(), StringComparison.Ordinal);
    }
}
