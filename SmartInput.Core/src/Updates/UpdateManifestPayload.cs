using System.Text.Json;

namespace SmartInput.Core.Updates;

/// <summary>
/// The signed payload of an update manifest, as its JSON text reads (camelCase names). Only the
/// shape is checked here; what the values may be is <see cref="ManifestPolicy"/>'s to judge.
/// </summary>
public sealed record UpdateManifestPayload
{
    public int SchemaVersion { get; init; }
    public string Product { get; init; } = string.Empty;
    public long Serial { get; init; }
    public DateTime? IssuedUtc { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public ManifestChannelEntry? Stable { get; init; }
    public ManifestChannelEntry? Preview { get; init; }

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        MaxDepth = 16,
    };

    /// <summary>
    /// Reads the payload bytes. A date with a "Z" reads as UTC; one with an offset reads as local
    /// time, which the policy then refuses.
    /// </summary>
    public static bool TryParse(byte[] signedPayload, out UpdateManifestPayload? payload, out string problem)
    {
        payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<UpdateManifestPayload>(signedPayload, Options);
        }
        catch (JsonException ex)
        {
            problem = "payload: " + ex.Message;
            return false;
        }

        if (payload is null)
        {
            problem = "payload is null";
            return false;
        }

        problem = string.Empty;
        return true;
    }
}

/// <summary>One channel's release: its version, its release page and, when installable, its setup.</summary>
public sealed record ManifestChannelEntry
{
    public required string Version { get; init; }
    public required string ReleasePageUrl { get; init; }
    public ManifestSetupEntry? Setup { get; init; }
}

public sealed record ManifestSetupEntry
{
    public required string Url { get; init; }
    public string? Sha256 { get; init; }
    public long? Size { get; init; }
}

/// <summary>
/// The verifier's finding: the status, the key that signed when valid, how many signatures were
/// checked against a trusted key, and the key ids no trusted key carries.
/// </summary>
public sealed record SignatureVerdict(
    SignatureStatus Status,
    string KeyId,
    int Checked,
    IReadOnlyList<string> UnknownKeyIds);
