namespace SmartInput.App.Services.Translation;

/// <summary>
/// Thrown by a provider asked to translate before it can: the local model is not downloaded, or
/// no cloud key is saved. The feature turns it into <see cref="TranslationActionState.ModelNotReady"/>.
/// </summary>
internal sealed class TranslationModelNotReadyException : InvalidOperationException
{
    public TranslationModelNotReadyException()
        : base("The translation model or key is not set up.")
    {
    }
}
