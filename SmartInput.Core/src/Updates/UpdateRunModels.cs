namespace SmartInput.Core.Updates;

/// <summary>What the installer executable turned out to be once hashed.</summary>
public enum InstallerVerdict
{
    /// <summary>
    /// Only Verified allows the installer to be used. Size and hash failures are kept apart so each
    /// can be reported on its own.
    /// </summary>
    Verified,
    SizeMismatch,
    HashMismatch,
}

/// <summary>Why the manifest itself is unusable, distinct from "no release to install".</summary>
public enum ManifestFailure
{
    /// <summary>
    /// None means the manifest is usable. NoValidRelease means the manifest was read but held no
    /// acceptable release.
    /// </summary>
    None,
    InvalidManifest,
    ManifestExpired,
    ManifestReplayed,
    NoValidRelease,
}

/// <summary>Whether the manifest's own bytes verified against the pinned key.</summary>
public enum SignatureStatus
{
    /// <summary>
    /// Unsigned differs from Invalid: there is no signature at all, versus a signature that fails
    /// against the key.
    /// </summary>
    Valid,
    Unsigned,
    Invalid,
}

public enum DownloadResponsePlan
{
    /// <summary>
    /// Each member names how to handle one download response: write from the start, append to a
    /// partial file, follow a redirect, discard the partial file, or stop on a size or HTTP error.
    /// </summary>
    WriteFromStart,
    Append,
    Redirect,
    DeletePartialAndRestart,
    SizeMismatch,
    HttpError,
}

public enum EntryRefusal
{
    /// <summary>
    /// Each member names the reason one release entry was refused. One refused entry does not make
    /// the manifest fail.
    /// </summary>
    TestLabel,
    InvalidVersion,
    InsecureReleasePage,
    InsecureSetupUrl,
    InvalidSetupSha256,
    SetupSizeOutOfBounds,
}

public enum ManifestVerdictKind
{
    UpToDate,
    Available,
    Refused,
}

public enum SchemaOneReason
{
    /// <summary>
    /// None means no reason applies to a schema-one read.
    /// </summary>
    None,
    NoTrustRoots,
    NotRequired,
}

public enum SignedManifestOutcome
{
    /// <summary>
    /// The first member is ReadSchemaOne, not a failure. The last two members repeat
    /// ManifestVerdictKind values.
    /// </summary>
    ReadSchemaOne,
    EnvelopeInvalid,
    Unsigned,
    SignatureInvalid,
    PayloadInvalid,
    Refused,
    UpToDate,
    Available,
}
