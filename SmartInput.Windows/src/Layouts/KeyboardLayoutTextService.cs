/*
 * Turns a sequence of virtual-key codes into the text those keys type on the English layout or a
 * Persian variant, using fixed unshifted tables rather than asking Windows. A
 * KeyboardLayoutSnapshot carries the language and handle. TryRender asks GetMap for a table and
 * succeeds only if every key is in it.
 */
using System.Diagnostics.CodeAnalysis;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Layouts;

public readonly record struct KeyboardLayoutSnapshot(ActiveLanguage Language, nint Handle)
{
    /// <summary>
    /// A known language with a zero handle still counts as unknown.
    /// </summary>
    public bool IsKnown => Language != ActiveLanguage.Unknown && Handle != 0;
}

public sealed class KeyboardLayoutTextService
{
    private const int PersianLangId = 0x0429;
    private const uint LegacyPersianLayout = 0x04290429;
    /// <summary>
    /// Keyed by virtual-key code: letters 0x41 to 0x5A plus punctuation OEM keys, lower-case only.
    /// Digits, space and any other key make TryRender fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, char> EnglishMap = new Dictionary<int, char>
    {
        [0x51] = 'q',
        [0x57] = 'w',
        [0x45] = 'e',
        [0x52] = 'r',
        [0x54] = 't',
        [0x59] = 'y',
        [0x55] = 'u',
        [0x49] = 'i',
        [0x4F] = 'o',
        [0x50] = 'p',
        [0x41] = 'a',
        [0x53] = 's',
        [0x44] = 'd',
        [0x46] = 'f',
        [0x47] = 'g',
        [0x48] = 'h',
        [0x4A] = 'j',
        [0x4B] = 'k',
        [0x4C] = 'l',
        [0x5A] = 'z',
        [0x58] = 'x',
        [0x43] = 'c',
        [0x56] = 'v',
        [0x42] = 'b',
        [0x4E] = 'n',
        [0x4D] = 'm',
        [0xDB] = '[',
        [0xDD] = ']',
        [0xBA] = ';',
        [0xDE] = '\'',
        [0xBC] = ',',
        [0xBE] = '.',
        [0xBF] = '/'
    };

    private static readonly IReadOnlyDictionary<int, char> PersianStandardMap = new Dictionary<int, char>
    {
        [0x51] = 'ض', [0x57] = 'ص', [0x45] = 'ث', [0x52] = 'ق', [0x54] = 'ف', [0x59] = 'غ',
        [0x55] = 'ع', [0x49] = 'ه', [0x4F] = 'خ', [0x50] = 'ح', [0x41] = 'ش', [0x53] = 'س',
        [0x44] = 'ی', [0x46] = 'ب', [0x47] = 'ل', [0x48] = 'ا', [0x4A] = 'ت', [0x4B] = 'ن',
        [0x4C] = 'م', [0x5A] = 'ظ', [0x58] = 'ط', [0x43] = 'ز', [0x56] = 'ر', [0x42] = 'ذ',
        [0x4E] = 'د', [0x4D] = 'پ', [0xDB] = 'ج', [0xDD] = 'چ', [0xBA] = 'ک', [0xDE] = 'گ',
        [0xBC] = 'و', [0xBE] = '.', [0xBF] = '/'
    };

    /// <summary>
    /// Copies the standard table, changes key 0x4D and adds key 0xDC; every other key types the
    /// same character.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, char> PersianLegacyMap = new Dictionary<int, char>(PersianStandardMap)
    {
        [0x4D] = 'ئ',
        [0xDC] = 'پ'
    };

    /// <summary>
    /// All or nothing: text stays empty and false is returned for an unknown layout, an empty key
    /// list, an unsupported layout, or the first unmapped key. For example 0x48, 0x49 under English
    /// gives "hi".
    /// </summary>
    public bool TryRender(IReadOnlyList<int> virtualKeys, KeyboardLayoutSnapshot layout, out string text)
    {
        text = string.Empty;
        if (!layout.IsKnown || virtualKeys.Count == 0)
        {
            return false;
        }

        var map = GetMap(layout);
        if (map is null)
        {
            return false;
        }

        var chars = new char[virtualKeys.Count];
        for (var index = 0; index < virtualKeys.Count; index++)
        {
            if (!map.TryGetValue(virtualKeys[index], out chars[index]))
            {
                return false;
            }
        }

        text = new string(chars);
        return true;
    }

    private static IReadOnlyDictionary<int, char>? GetMap(KeyboardLayoutSnapshot layout)
    {
        if (layout.Language == ActiveLanguage.English)
        {
            return EnglishMap;
        }

        if (layout.Language != ActiveLanguage.Persian)
        {
            return null;
        }

        // Only the low 32 bits matter. The low word must be exactly 0x0429, which is stricter than
        // LanguageOf's 0x3FF mask.
        var handle = unchecked((uint)layout.Handle.ToInt64());
        if ((handle & 0xffff) != PersianLangId)
        {
            return null;
        }

        // Only the full value 0x04290429 selects the legacy table. Any other handle with that low
        // word, such as one whose high word is a device id, gets the standard table.
        return handle == LegacyPersianLayout ? PersianLegacyMap : PersianStandardMap;
    }
}
