/*
 * Holds the key ids and base64 SubjectPublicKeyInfo values listed as update trust roots, and tells
 * test keys apart by id prefix or by exact match against fixture keys.
 */
namespace SmartInput.Core.Updates;

public sealed record TrustedKey(string KeyId, string SubjectPublicKeyInfoBase64);

public static class UpdateTrustRoots
{
    public const string TestKeyIdPrefix = "fennovo-test";

    /// <summary>
    /// Either check alone marks a test key; the prefix test ignores case, a null part just fails
    /// its own check.
    /// </summary>
    public static bool IsTestKey(string? keyId, string? subjectPublicKeyInfoBase64) =>
        keyId?.StartsWith(TestKeyIdPrefix, StringComparison.OrdinalIgnoreCase) == true ||
        (subjectPublicKeyInfoBase64 is not null &&
            TestFixturePublicKeys.Contains(subjectPublicKeyInfoBase64, StringComparer.Ordinal));

    public static IReadOnlyList<TrustedKey> Keys { get; } =
    [
        new(
            "fennovo-2026-a",
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2REJIzNHGcCdDpy7E9zWjHLiytP+/" +
            "afOEc6xVplxcCrCG/X+oHHwg60YvqSPSs3f6tY0C2lJ3lejezt0gtUVPw=="),
    ];

    /// <summary>
    /// Matched ordinally, so any difference in the base64 text, even whitespace, is not recognised
    /// as a fixture key.
    /// </summary>
    public static IReadOnlyList<string> TestFixturePublicKeys { get; } =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhmEh7PucJ9gYPRL8YVT5xRAZEXAKduhhxTDkj5t+VGgePFuBDSpsWkxk6yxcy28byjhxZhGoEaVPrFpuzV4oyw==",
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWT+2lzDB6TyNDpPVNUiFc5GVH3wKSBKR97U19Z/UDgGKPvKLRm3dp+Dp/BSXRMHxjb4xEmPiHX9O8SoYPzPP2Q==",
    ];
}
