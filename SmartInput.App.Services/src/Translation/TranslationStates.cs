namespace SmartInput.App.Services.Translation;

/// <summary>Where the translation model or service stands, as shown in settings.</summary>
public enum TranslationModelState
{
    Unknown,
    Ready,
    /// <summary>The local model is not downloaded yet.</summary>
    NotInstalled,
    /// <summary>Something the user must supply first: a model set-up or a cloud key.</summary>
    ConfigurationRequired,
    /// <summary>The provider cannot run here at all.</summary>
    Unavailable,
    Failed,
}

/// <summary>How one translate or undo command ended.</summary>
public enum TranslationActionState
{
    Succeeded,
    Busy,
    Cancelled,
    Disabled,
    Failed,
    /// <summary>The source was too long, or the provider's answer failed the text contract.</summary>
    InvalidOutput,
    ModelNotReady,
    NoSelection,
    NothingToUndo,
    ProtectedField,
    SelectionChanged,
    TimedOut,
    /// <summary>The write was sent but could not be read back.</summary>
    Unconfirmed,
    Unsupported,
}

/// <summary>How a translation is written over its selection: none chosen, typed over
/// the selection (route B), through the classic edit control (route A), or pasted (route C).</summary>
internal enum TranslationWriteRoute
{
    None,
    TypeOver,
    ClassicEdit,
    Clipboard,
}

/// <summary>What one write or restore amounted to.</summary>
internal enum TranslationWriteOutcome
{
    /// <summary>Read back from the document as expected.</summary>
    Confirmed,
    /// <summary>Nothing was written.</summary>
    Refused,
    /// <summary>The worker's budget ran out; the write may have partly acted.</summary>
    TimedOut,
    /// <summary>Written, but not confirmed by the read-back.</summary>
    Unconfirmed,
}
