namespace SmartInput.App.Services;

/// <summary>
/// One physical key press captured during buffered English typing.
/// </summary>
internal readonly record struct BufferedKeyStroke(
    int VirtualKey,
    bool ShiftDown,
    char SourceCharacter,
    char EmittedCharacter = (char)0)
{
    /// <summary>The character shown on screen for this key press.</summary>
    public char ShownCharacter => EmittedCharacter != (char)0 ? EmittedCharacter : SourceCharacter;
}
