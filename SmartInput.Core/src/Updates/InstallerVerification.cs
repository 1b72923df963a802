using System.Security.Cryptography;

namespace SmartInput.Core.Updates;

/// <summary>
/// The manifest promises these bytes; the installer is what runs elevated, so its bytes are
/// verified before anyone may trust the file.
/// </summary>
public static class InstallerVerification
{
    /// <summary>
    /// Measures the stream before trusting it: the size is the cheap door and runs before the hash.
    /// Normalised to an absolute position first, so the caller may stand anywhere and the hash covers
    /// every byte rather than whatever happens to be left; SHA256.HashData consumes the stream.
    /// </summary>
    public static InstallerVerdict Verify(Stream stream, long expectedSize, string expectedSha256)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Stream.Length must be supported; a non-seekable stream throws here rather than returning
        // a verdict.
        if (stream.Length != expectedSize)
        {
            return InstallerVerdict.SizeMismatch;
        }

        byte[] expected;
        try
        {
            // A deliberately strict byte parser: "+3A" and "3A\n" may be digit counts to one parser and a
            // valid lower-case hash to another, and the two must never see different bytes.
            expected = Convert.FromHexString(expectedSha256 ?? string.Empty);
        }
        catch (FormatException)
        {
            return InstallerVerdict.HashMismatch;
        }

        // SHA-256 is 32 bytes, so anything other than 64 hex digits, including an empty or null
        // hash, is a mismatch.
        if (expected.Length != 32)
        {
            return InstallerVerdict.HashMismatch;
        }

        // Needs a seekable stream; a caller left at the end would otherwise hash zero bytes.
        stream.Position = 0;
        byte[] actual = SHA256.HashData(stream);

        // The stream must have been read in full and no further, or what was hashed is not what was measured.
        if (stream.Position != expectedSize)
        {
            return InstallerVerdict.SizeMismatch;
        }

        // Both arrays are 32 bytes by now, so the comparison is over equal lengths and its time
        // does not depend on where they differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected)
            ? InstallerVerdict.Verified
            : InstallerVerdict.HashMismatch;
    }
}
