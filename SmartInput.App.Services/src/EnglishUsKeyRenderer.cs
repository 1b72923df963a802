namespace SmartInput.App.Services;

/// <summary>
/// Maps between English US virtual keys and the characters they type.
///
/// Letters come from the letter keys; digits and punctuation come from the symbol table,
/// with the shifted character taken when shift is down.
/// </summary>
internal static class EnglishUsKeyRenderer
{
    /// <summary>
    /// Numpad keys type the same character with or without shift, and several keys share a
    /// character (two backslash keys, digits on the top row and the numpad), so the inverse map
    /// cannot hold every key.
    /// </summary>
    private const int Comma = 0xBC;
    private const int Period = 0xBE;

    private static readonly IReadOnlyDictionary<int, (char Unshifted, char Shifted)> SymbolMap =
        new Dictionary<int, (char, char)>
        {
            [0x30] = ('0', ')'),
            [0x31] = ('1', '!'),
            [0x32] = ('2', '@'),
            [0x33] = ('3', '#'),
            [0x34] = ('4', '$'),
            [0x35] = ('5', '%'),
            [0x36] = ('6', '^'),
            [0x37] = ('7', '&'),
            [0x38] = ('8', '*'),
            [0x39] = ('9', '('),
            [0x60] = ('0', '0'),
            [0x61] = ('1', '1'),
            [0x62] = ('2', '2'),
            [0x63] = ('3', '3'),
            [0x64] = ('4', '4'),
            [0x65] = ('5', '5'),
            [0x66] = ('6', '6'),
            [0x67] = ('7', '7'),
            [0x68] = ('8', '8'),
            [0x69] = ('9', '9'),
            [0x6E] = ('.', '.'),
            [0x6B] = ('+', '+'),
            [0x6D] = ('-', '-'),
            [0xBA] = (';', ':'),
            [0xBB] = ('=', '+'),
            [Comma] = (',', '<'),
            [0xBD] = ('-', '_'),
            [Period] = ('.', '>'),
            [0xBF] = ('/', '?'),
            [0xC0] = ('`', '~'),
            [0xDB] = ('[', '{'),
            [0xDC] = ('\\', '|'),
            [0xDD] = (']', '}'),
            [0xDE] = ('\'', '"'),
            [0xE2] = ('\\', '|'),
        };

    /// <summary>
    /// Builds a stroke from an explicit English US virtual key, never from host keyboard input.
    /// </summary>
    public static bool TryCreateStroke(
        int virtualKey,
        bool shiftDown,
        out BufferedKeyStroke stroke)
    {
        if (virtualKey is >= 0x41 and <= 0x5A)
        {
            // Letter keys are contiguous: 0x43 with shift gives 'A' + 2 = 'C'.
            char letter = (char)((shiftDown ? 'A' : 'a') + (virtualKey - 0x41));
            stroke = new BufferedKeyStroke(virtualKey, shiftDown, letter);
            return true;
        }

        if (SymbolMap.TryGetValue(virtualKey, out (char Unshifted, char Shifted) pair))
        {
            stroke = new BufferedKeyStroke(virtualKey, shiftDown, shiftDown ? pair.Shifted : pair.Unshifted);
            return true;
        }

        // Do not fabricate a key whose virtual code is unknown.
        stroke = default;
        return false;
    }

    /// <summary>
    /// Builds a stroke from an English character by inverting the US mapping.
    /// </summary>
    public static bool TryCreateStroke(char sourceCharacter, out BufferedKeyStroke stroke)
    {
        if (sourceCharacter is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
        {
            bool shift = char.IsUpper(sourceCharacter);
            char upper = char.ToUpperInvariant(sourceCharacter);
            // Inverse of the letter rule: 'c' gives 'C' - 'A' + 0x41 = 0x43, with shift off
            // because it is lower case.
            return TryCreateStroke(upper - 'A' + 0x41, shift, out stroke);
        }

        if (StrokeMap.TryGetValue(sourceCharacter, out (int Code, bool Shift) inverse))
        {
            return TryCreateStroke(inverse.Code, inverse.Shift, out stroke);
        }

        stroke = default;
        return false;
    }

    /// <summary>
    /// Must stay below SymbolMap: static initializers run in textual order, and BuildStrokeMap
    /// would read a null SymbolMap if this came first.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, (int Code, bool Shift)> StrokeMap =
        BuildStrokeMap();

    private static IReadOnlyDictionary<char, (int Code, bool Shift)> BuildStrokeMap()
    {
        Dictionary<char, (int Code, bool Shift)> map = new();
        foreach ((int code, (char unshifted, char shifted)) in SymbolMap)
        {
            // TryAdd keeps the first key seen for a shared character instead of throwing on the
            // duplicate, so '1' resolves to one key only.
            map.TryAdd(unshifted, (code, false));
            map.TryAdd(shifted, (code, true));
        }

        return map;
    }
}
