using System.Security.Cryptography;

namespace SmartInput.Core.Updates;

/// <summary>
/// Checks the envelope's signatures over the payload bytes with the trusted keys: ECDSA P-256 with
/// SHA-256 ("ES256"), the signature as r‖s (64 bytes) or DER, in base64. One valid signature from a
/// trusted key is enough; a payload with no signature is Unsigned, and signatures that all fail or
/// name no trusted key are Invalid.
/// </summary>
public static class ManifestSignatureVerifier
{
    public const string Algorithm = "ES256";

    public static SignatureVerdict Verify(SignedManifestEnvelope envelope, IReadOnlyList<TrustedKey> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(trustedKeys);

        if (envelope.SignedPayload is null || envelope.Signatures.Count == 0)
        {
            return new SignatureVerdict(SignatureStatus.Unsigned, string.Empty, 0, []);
        }

        var unknown = new List<string>();
        var checkedCount = 0;
        foreach (var signature in envelope.Signatures)
        {
            var key = trustedKeys.FirstOrDefault(candidate => string.Equals(candidate.KeyId, signature.KeyId, StringComparison.Ordinal));
            if (key is null)
            {
                unknown.Add(signature.KeyId);
                continue;
            }

            checkedCount++;
            if (string.Equals(signature.Alg, Algorithm, StringComparison.Ordinal)
                && IsValid(key, envelope.SignedPayload, signature.Sig))
            {
                return new SignatureVerdict(SignatureStatus.Valid, key.KeyId, checkedCount, unknown);
            }
        }

        return new SignatureVerdict(SignatureStatus.Invalid, string.Empty, checkedCount, unknown);
    }

    private static bool IsValid(TrustedKey key, byte[] payload, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.SubjectPublicKeyInfoBase64), out _);
            if (ecdsa.KeySize != 256)
            {
                return false;
            }

            var bytes = Convert.FromBase64String(signature);
            var format = bytes.Length == 64
                ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                : DSASignatureFormat.Rfc3279DerSequence;
            return ecdsa.VerifyData(payload, bytes, HashAlgorithmName.SHA256, format);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
