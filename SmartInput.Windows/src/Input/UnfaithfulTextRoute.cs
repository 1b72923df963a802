namespace SmartInput.Windows.Input;

/// <summary>
/// Decides whether a pending send of Arabic text must be refused because it is
/// headed for an Edge editor whose text cannot be read back and verified.
/// </summary>
public static class UnfaithfulTextRoute
{
    /// <summary>True when the text holds at least one Arabic-script character or
    /// the zero-width non-joiner.</summary>
    public static bool ContainsArabicScript(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Walks UTF-16 code units; all listed ranges lie in the BMP, so no surrogate pairs are
        // needed.
        foreach (var character in text)
        {
            // Arabic (U+0600-06FF), Arabic Supplement (U+0750-077F), Presentation
            // Forms-A (U+FB50-FDFF), Presentation Forms-B (U+FE70-FEFC; U+FEFF after it is
            // the byte-order mark), and U+200C, the zero-width non-joiner used inside Arabic text.
            if (character is >= '\u0600' and <= '\u06FF'
                || character is >= '\u0750' and <= '\u077F'
                || character is >= '\uFB50' and <= '\uFDFF'
                || character is >= '\uFE70' and <= '\uFEFC'
                || character is '\u200C')
            {
                // One matching character is enough to refuse the whole batch.
                return true;
            }
        }

        return false;
    }

    /// <summary>True for the single, measured route: an Edge process without a
    /// native window handle.</summary>
    public static bool IsDemonstratedRoute(string processName, int nativeWindowHandle)
        => nativeWindowHandle == 0 && string.Equals(processName, "msedge", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when this pending edit must be refused instead of being typed:
    /// Arabic-bearing, and headed for the one unfaithful window kind we could not
    /// verify the text for.</summary>
    public static bool Refuses(string processName, int nativeWindowHandle, string? text)
        => IsDemonstratedRoute(processName, nativeWindowHandle) && ContainsArabicScript(text);
}
