using System.Security.Cryptography;
using System.Text;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// Keeps the Azure Translator key in the user's application data, encrypted with the Windows data
/// protection API for the current user, so no other account (and no copy of the file on another
/// machine) can read it.
/// </summary>
internal sealed class WindowsTranslationCredentialStore : ITranslationCredentialStore
{
    private readonly string _path;

    public WindowsTranslationCredentialStore(string? path = null)
        => _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SmartInput",
            "azure-translator.key");

    public string? Read()
    {
        if (!File.Exists(_path))
            return null;
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }

    public bool Exists() => File.Exists(_path);

    public bool Save(string credential)
    {
        if (string.IsNullOrWhiteSpace(credential))
            return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            byte[] sealedKey = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(credential.Trim()), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path, sealedKey);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    public void Delete() => File.Delete(_path);
}
