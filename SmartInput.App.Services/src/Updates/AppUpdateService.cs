/*
 * Records describing an update check: the release found, with an optional setup file carrying its
 * hash and size, a manifest serial, and a result holding status, current version, message and
 * failure kind.
 */
using SmartInput.App.Services;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmartInput.App.Services.Updates;

public sealed record UpdateSetupFile(Uri Url, string Sha256, long Size);

public sealed record UpdateRelease(
    string Version,
    Uri ReleasePageUri,
    Uri DownloadUri,
    string Sha256)
{
    public UpdateSetupFile? Setup { get; init; }

    public long ManifestSerial { get; init; }
}

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string CurrentVersion,
    UpdateRelease? Release = null,
    string Message = "")
{
    public UpdateCheckFailure Failure { get; init; }
}
