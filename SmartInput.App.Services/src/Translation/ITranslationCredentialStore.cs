namespace SmartInput.App.Services.Translation;

/// <summary>Where the user's Azure Translator key is kept.</summary>
internal interface ITranslationCredentialStore
{
    /// <summary>The saved key, or null when none is saved.</summary>
    string? Read();

    bool Exists();

    bool Save(string credential);

    void Delete();
}
