namespace SmartInput.App.Services.Translation;

/// <summary>What reading the clipboard's text found.</summary>
internal enum ClipboardTextRead
{
    Text,
    /// <summary>The clipboard is readable and holds no text.</summary>
    Empty,
    /// <summary>The clipboard could not be opened.</summary>
    Unavailable,
}

/// <summary>
/// The system clipboard as translation uses it: plain text in and out, and the sequence number
/// that tells whether anything else wrote to it since. <see cref="Win32TranslationClipboard"/>
/// is the Windows one.
/// </summary>
internal interface ITranslationClipboard
{
    /// <summary>Changes whenever anything writes to the clipboard.</summary>
    uint SequenceNumber { get; }

    /// <summary>Reads the text; <paramref name="text"/> is empty unless the result is <see cref="ClipboardTextRead.Text"/>.</summary>
    ClipboardTextRead ReadText(out string text);

    bool TryGetText(out string text);

    bool TrySetText(string text);

    bool TryClear();
}
