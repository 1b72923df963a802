/*
 * Turns keystrokes typed under an English-US layout into Persian candidate words, and converts or
 * toggles visible text between Latin and Persian characters. Static tables map virtual-key codes
 * to Persian characters for a standard and a legacy layout, each with its own shifted table, and
 * character-to-character maps for visible text are derived from them once when the type
 * initializes. The key-list and visible-string entry points build a BufferedKeyStroke token and
 * pass it to the token overload of TryGetCandidates. That overload runs AddCandidate twice per
 * base map, with and without edge punctuation kept literal, and then removes duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services.Engines.Classic;

internal sealed class ClassicPhysicalKeyTranslator
    : IPhysicalKeyTranslator
{
    /// <summary>
    /// Unshifted standard-layout table keyed by the same virtual-key codes as
    /// BufferedKeyStroke.VirtualKey. It must stay declared above PersianLegacyMap, because static
    /// initializers run in textual order and BuildPersianLegacyMap copies this table.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, char> PersianStandardMap =
        new Dictionary<int, char>
        {
            [81] = 'ض',
            [87] = 'ص',
            [69] = 'ث',
            [82] = 'ق',
            [84] = 'ف',
            [89] = 'غ',
            [85] = 'ع',
            [73] = 'ه',
            [79] = 'خ',
            [80] = 'ح',
            [65] = 'ش',
            [83] = 'س',
            [68] = 'ی',
            [70] = 'ب',
            [71] = 'ل',
            [72] = 'ا',
            [74] = 'ت',
            [75] = 'ن',
            [76] = 'م',
            [90] = 'ظ',
            [88] = 'ط',
            [67] = 'ز',
            [86] = 'ر',
            [66] = 'ذ',
            [78] = 'د',
            [77] = 'پ',
            [219] = 'ج',
            [221] = 'چ',
            [186] = 'ک',
            [222] = 'گ',
            [188] = 'و',
        };

    /// <summary>
    /// Used only for strokes with Shift down under the standard table; a shifted key missing here
    /// is not treated as Persian. The entries mix letters with combining marks, so callers that
    /// need a real letter filter by Unicode category.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, char> PersianStandardShiftedWordMap =
        new Dictionary<int, char>
        {
            [81] = 'ْ',
            [87] = 'ٌ',
            [69] = 'ٍ',
            [82] = 'ً',
            [84] = 'ُ',
            [89] = 'ِ',
            [85] = 'َ',
            [73] = 'ّ',
            [65] = 'ؤ',
            [83] = 'ئ',
            [68] = 'ي',
            [70] = 'إ',
            [71] = 'أ',
            [72] = 'آ',
            [74] = 'ة',
            [90] = 'ك',
            [88] = 'ٓ',
            [67] = 'ژ',
            [86] = 'ٰ',
            [66] = '\u200C',
            [78] = 'ٔ',
            [77] = 'ء',
        };

    /// <summary>
    /// Legacy counterpart of the shifted table. GetShiftedWordMap picks it by reference when the
    /// active base map is PersianLegacyMap.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, char> PersianLegacyShiftedWordMap =
        new Dictionary<int, char>
        {
            [81] = 'ً',
            [87] = 'ٌ',
            [69] = 'ٍ',
            [65] = 'َ',
            [83] = 'ُ',
            [68] = 'ِ',
            [70] = 'ّ',
            [71] = 'ۀ',
            [72] = 'آ',
            [74] = 'ـ',
            [90] = 'ة',
            [88] = 'ي',
            [67] = 'ژ',
            [86] = 'ؤ',
            [66] = 'إ',
            [78] = 'أ',
            [77] = 'ء',
        };

    private static readonly IReadOnlyDictionary<int, char> PersianLegacyMap =
        BuildPersianLegacyMap();

    /// <summary>
    /// Copies the standard table, overrides the entry for key 77 and adds key 220, so the two
    /// layouts differ only in those keys. Callers that walk PersianLegacyMap and skip keys found in
    /// PersianStandardMap reach just key 220.
    /// </summary>
    private static IReadOnlyDictionary<int, char> BuildPersianLegacyMap()
    {
        var map = new Dictionary<int, char>(PersianStandardMap);
        map[77] = 'ئ';
        map[220] = 'پ';
        return map;
    }

    /// <summary>
    /// Under Automatic the standard map comes first, so its candidates come before the legacy ones
    /// and survive the first-wins deduplication in TryGetCandidates.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyDictionary<int, char>> PersianBaseMaps =
    [
        PersianStandardMap,
        PersianLegacyMap,
    ];

    /// <summary>
    /// The six character maps are built once per layout mode. They must stay below the key tables
    /// and shifted tables, which the builders read during static initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, char>
        AutomaticEnglishToPersianCharMap =
            BuildEnglishToPersianCharMap(PersianKeyboardLayout.Automatic);

    private static readonly IReadOnlyDictionary<char, char>
        StandardEnglishToPersianCharMap =
            BuildEnglishToPersianCharMap(
                PersianKeyboardLayout.StandardUnicode);

    private static readonly IReadOnlyDictionary<char, char>
        PersianEnglishToPersianCharMap =
            BuildEnglishToPersianCharMap(
                PersianKeyboardLayout.PersianInstalled);

    private static readonly IReadOnlyDictionary<char, char>
        AutomaticPersianToEnglishCharMap =
            BuildPersianToEnglishCharMap(PersianKeyboardLayout.Automatic);

    private static readonly IReadOnlyDictionary<char, char>
        StandardPersianToEnglishCharMap =
            BuildPersianToEnglishCharMap(
                PersianKeyboardLayout.StandardUnicode);

    private static readonly IReadOnlyDictionary<char, char>
        PersianPersianToEnglishCharMap =
            BuildPersianToEnglishCharMap(
                PersianKeyboardLayout.PersianInstalled);

    public ClassicPhysicalKeyTranslator()
    {
    }

    public bool TryGetCandidates(
        IReadOnlyList<int> physicalKeys,
        KeyboardLayoutSnapshot sourceLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        return TryGetCandidates(
            physicalKeys,
            sourceLayout,
            PersianKeyboardLayout.Automatic,
            out candidates);
    }

    /// <summary>
    /// Every key becomes an unshifted stroke, so this path never produces shifted-table
    /// translations. One key the renderer cannot represent rejects the whole list. The caller's
    /// sourceLayout is still checked by the token overload.
    /// </summary>
    public bool TryGetCandidates(
        IReadOnlyList<int> physicalKeys,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        var strokes = new List<BufferedKeyStroke>(physicalKeys.Count);
        foreach (var virtualKey in physicalKeys)
        {
            if (!EnglishUsKeyRenderer.TryCreateStroke(
                    virtualKey,
                    shiftDown: false,
                    out var stroke))
            {
                candidates = Array.Empty<PhysicalTranslationCandidate>();
                return false;
            }

            strokes.Add(stroke);
        }

        var token = new BufferedToken(
            strokes,
            SequenceOverflowed: false,
            ReplayStateUnknown: false,
            EventCountAtEnd: 0,
            SourceLayoutIsEnglishUs: true,
            "");
        return TryGetCandidates(
            token,
            sourceLayout,
            persianKeyboardLayout,
            out candidates);
    }

    public bool TryGetCandidates(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        return TryGetCandidates(
            token,
            sourceLayout,
            PersianKeyboardLayout.Automatic,
            out candidates);
    }

    /// <summary>
    /// Main candidate builder. Each base map yields up to two candidates, one with ambiguous edge
    /// punctuation kept literal and one with everything mapped, and later duplicates collapse into
    /// earlier ones.
    /// </summary>
    public bool TryGetCandidates(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        candidates = Array.Empty<PhysicalTranslationCandidate>();

        // Only English-US source layouts are translated; an empty token gives no candidates.
        if (sourceLayout.Language != ActiveLanguage.EnglishUs || token.Count == 0)
        {
            return false;
        }

        // Source holds the literal text the user saw, one character per stroke.
        var source = new string(
            token.Strokes.Select(stroke => stroke.SourceCharacter).ToArray());

        // Capacity 4 is the most AddCandidate can add: two base maps under Automatic times two
        // passes.
        var results = new List<PhysicalTranslationCandidate>(4);
        var availableBaseMaps = GetBaseMaps(persianKeyboardLayout);
        foreach (var baseMap in availableBaseMaps)
        {
            var shiftedWordMap = GetShiftedWordMap(baseMap);
            AddCandidate(
                token.Strokes,
                source,
                baseMap,
                shiftedWordMap,
                availableBaseMaps,
                preserveEdgePunctuation: true,
                results);
            AddCandidate(
                token.Strokes,
                source,
                baseMap,
                shiftedWordMap,
                availableBaseMaps,
                preserveEdgePunctuation: false,
                results);
        }

        // DistinctBy keeps the first candidate for each combination of these four fields. For
        // example, a word with no edge punctuation gives identical results from both passes, and
        // only the edge-preserving one survives.
        candidates = results
            .DistinctBy(candidate => (
                candidate.Target,
                candidate.DetectionSource,
                candidate.DetectionTarget,
                candidate.StartsWithShiftedPersianLetter))
            .ToArray();
        return candidates.Count > 0;
    }

    public bool TryConvertVisibleText(string input, out string output)
    {
        return TryConvertVisibleText(
            input,
            PersianKeyboardLayout.Automatic,
            out output);
    }

    /// <summary>
    /// Looks the character up in the derived English-to-Persian map, which holds both lowercase and
    /// uppercase forms of the base keys' characters.
    /// </summary>
    public bool CanMapEnglishCharacter(
        char character,
        PersianKeyboardLayout persianKeyboardLayout)
    {
        return GetEnglishToPersianCharMap(persianKeyboardLayout)
            .ContainsKey(character);
    }

    /// <summary>
    /// Uses the layout-based shifted table, so Automatic is judged against the standard shifted
    /// table. It is true only when the shifted output is a standalone letter, so combining marks
    /// yield false.
    /// </summary>
    public bool IsShiftedPersianLetterKey(
        int virtualKey,
        PersianKeyboardLayout persianKeyboardLayout)
    {
        return GetShiftedWordMap(persianKeyboardLayout)
            .TryGetValue(virtualKey, out var character)
            && IsStandalonePersianLetter(character);
    }

    /// <summary>
    /// A character counts as a standalone letter only when its Unicode category is OtherLetter;
    /// combining diacritics fall in a different category and fail.
    /// </summary>
    private static bool IsStandalonePersianLetter(char character)
    {
        return char.GetUnicodeCategory(character)
            == System.Globalization.UnicodeCategory.OtherLetter;
    }

    /// <summary>
    /// Passes the layout's base map list to PhysicalKeyTranslator.TryMapUnshiftedKey, so Automatic
    /// offers both the standard and the legacy tables.
    /// </summary>
    public bool TryMapUnshiftedKey(
        int virtualKey,
        PersianKeyboardLayout persianKeyboardLayout,
        out char persian)
    {
        return PhysicalKeyTranslator.TryMapUnshiftedKey(
            GetBaseMaps(persianKeyboardLayout),
            virtualKey,
            out persian);
    }

    /// <summary>
    /// Rebuilds strokes from visible characters, each with the shift state the renderer gives that
    /// character. Any character it cannot represent, such as Persian text, rejects the input. A
    /// synthetic English-US snapshot with a zero handle lets the layout check pass.
    /// </summary>
    public bool TryGetVisibleCandidates(
        string input,
        PersianKeyboardLayout persianKeyboardLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        candidates = Array.Empty<PhysicalTranslationCandidate>();

        if (string.IsNullOrEmpty(input))
        {
            return false;
        }

        var strokes = new List<BufferedKeyStroke>(input.Length);
        foreach (var character in input)
        {
            if (!EnglishUsKeyRenderer.TryCreateStroke(character, out var stroke))
            {
                return false;
            }

            strokes.Add(stroke);
        }

        var token = new BufferedToken(
            strokes,
            SequenceOverflowed: false,
            ReplayStateUnknown: false,
            EventCountAtEnd: 0,
            SourceLayoutIsEnglishUs: true,
            "");
        var sourceLayout = new KeyboardLayoutSnapshot(
            ActiveLanguage.EnglishUs,
            IntPtr.Zero);

        return TryGetCandidates(
            token,
            sourceLayout,
            persianKeyboardLayout,
            out candidates);
    }

    /// <summary>
    /// Converts Latin text to Persian one character at a time. Characters absent from the map, such
    /// as spaces, pass through unchanged, and punctuation is localized afterwards.
    /// </summary>
    public bool TryConvertVisibleText(
        string input,
        PersianKeyboardLayout persianKeyboardLayout,
        out string output)
    {
        output = string.Empty;

        var charMap = GetEnglishToPersianCharMap(persianKeyboardLayout);

        // Input is refused when it is blank, already contains any character in the U+0600–U+06FF
        // block, or has no character the map knows.
        if (string.IsNullOrWhiteSpace(input) ||
            input.Any(IsPersianCharacter) ||
            !input.Any(charMap.ContainsKey))
        {
            return false;
        }

        var buffer = new StringBuilder(input.Length);
        foreach (var character in input)
        {
            buffer.Append(
                charMap.TryGetValue(character, out var mapped)
                    ? mapped
                    : character);
        }

        output = PersianPunctuation.Localize(buffer.ToString());
        // Success means the text actually changed; input whose mapped and localized form equals
        // the original returns false even though output is set.
        return !string.Equals(output, input, StringComparison.Ordinal);
    }

    public bool TryToggleVisibleText(string input, out string output)
    {
        return TryToggleVisibleText(
            input,
            PersianKeyboardLayout.Automatic,
            out output);
    }

    /// <summary>
    /// Chooses the direction by majority. For example, "ab" followed by a four-letter Persian word
    /// counts 4 Persian against 2 Latin and maps toward English. A tie maps toward Persian.
    /// </summary>
    public bool TryToggleVisibleText(
        string input,
        PersianKeyboardLayout persianKeyboardLayout,
        out string output)
    {
        output = string.Empty;

        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var persianCount = input.Count(IsPersianCharacter);
        var latinCount = input.Count(IsLatinCharacter);
        var charMap = persianCount > latinCount
            ? GetPersianToEnglishCharMap(persianKeyboardLayout)
            : GetEnglishToPersianCharMap(persianKeyboardLayout);

        // Characters of the minority script are mapped only if the chosen map holds them;
        // otherwise they are copied as they are.
        if (!input.Any(charMap.ContainsKey))
        {
            return false;
        }

        var buffer = new StringBuilder(input.Length);
        foreach (var character in input)
        {
            buffer.Append(
                charMap.TryGetValue(character, out var mapped)
                    ? mapped
                    : character);
        }

        // The punctuation pass follows the chosen direction, so the result's punctuation matches
        // its new script.
        output = persianCount > latinCount
            ? PersianPunctuation.Delocalize(buffer.ToString())
            : PersianPunctuation.Localize(buffer.ToString());
        return !string.Equals(output, input, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds one candidate from one base map. With preserveEdgePunctuation it first shrinks the
    /// core range so that ambiguous punctuation at the edges stays literal. It adds nothing when no
    /// stroke maps to Persian.
    /// </summary>
    private static void AddCandidate(
        IReadOnlyList<BufferedKeyStroke> strokes,
        string source,
        IReadOnlyDictionary<int, char> baseMap,
        IReadOnlyDictionary<int, char> shiftedWordMap,
        IReadOnlyList<IReadOnlyDictionary<int, char>> availableBaseMaps,
        bool preserveEdgePunctuation,
        ICollection<PhysicalTranslationCandidate> results)
    {
        var firstCoreIndex = 0;
        var lastCoreIndex = strokes.Count - 1;
        if (preserveEdgePunctuation)
        {
            // At the start, trimming stops at the first ambiguous punctuation that is not an
            // opening wrapper, so only a run of wrappers before the word is preserved.
            while (
                firstCoreIndex <= lastCoreIndex &&
                IsAmbiguousEdgePunctuation(
                    strokes[firstCoreIndex],
                    baseMap,
                    shiftedWordMap))
            {
                if (!IsLikelyOpeningWrapper(strokes[firstCoreIndex].SourceCharacter))
                {
                    break;
                }

                firstCoreIndex++;
            }

            // At the end, any ambiguous punctuation is trimmed, so trailing characters the base
            // map would turn into letters stay literal.
            while (
                lastCoreIndex >= firstCoreIndex &&
                IsAmbiguousEdgePunctuation(
                    strokes[lastCoreIndex],
                    baseMap,
                    shiftedWordMap))
            {
                lastCoreIndex--;
            }
        }

        // Raw is the full display text; fromEnglish and persian hold only the strokes that count
        // as Persian, aligned by position; detection is the source with shifted Persian keys
        // lowercased.
        var rawBuffer = new StringBuilder(strokes.Count);
        var persianBuffer = new StringBuilder(strokes.Count);
        var fromEnglishBuffer = new StringBuilder(strokes.Count);
        var detectionBuffer = new StringBuilder(strokes.Count);
        for (var strokeIndex = 0; strokeIndex < strokes.Count; strokeIndex++)
        {
            var stroke = strokes[strokeIndex];
            detectionBuffer.Append(
                IsShiftedPersianWordCharacter(stroke, shiftedWordMap)
                    ? char.ToLowerInvariant(stroke.SourceCharacter)
                    : stroke.SourceCharacter);

            // Strokes outside the core reach the else branch. Their keys are in the active map, so
            // they fail the alternate-map test and land only in raw.
            if (
                !(preserveEdgePunctuation &&
                  (strokeIndex < firstCoreIndex || strokeIndex > lastCoreIndex)) &&
                TryMapPersianLetter(stroke, baseMap, shiftedWordMap, out var persian))
            {
                rawBuffer.Append(persian);
                fromEnglishBuffer.Append(stroke.SourceCharacter);
                persianBuffer.Append(persian);
            }
            else
            {
                rawBuffer.Append(stroke.SourceCharacter);
                // A key the active layout lacks but another available layout maps keeps its
                // literal character in both aligned buffers, so the word stays recognizable across
                // layouts.
                if (IsMappedByAlternativeBaseLayout(
                        stroke,
                        baseMap,
                        availableBaseMaps))
                {
                    fromEnglishBuffer.Append(stroke.SourceCharacter);
                    persianBuffer.Append(stroke.SourceCharacter);
                }
            }
        }

        // Tokens with no mappable stroke, for example only keys absent from every table, produce
        // no candidate.
        if (fromEnglishBuffer.Length == 0 || persianBuffer.Length == 0)
        {
            return;
        }

        results.Add(new PhysicalTranslationCandidate(
            source,
            PersianPunctuation.Localize(rawBuffer.ToString()),
            fromEnglishBuffer.ToString(),
            persianBuffer.ToString(),
            detectionBuffer.ToString(),
            StartsWithShiftedPersianLetter(strokes, shiftedWordMap)));
    }

    /// <summary>
    /// Shift state picks the table with no fallback: a shifted key missing from the shifted table
    /// fails even if the base table has it.
    /// </summary>
    private static bool TryMapPersianLetter(
        BufferedKeyStroke stroke,
        IReadOnlyDictionary<int, char> baseMap,
        IReadOnlyDictionary<int, char> shiftedWordMap,
        out char persian)
    {
        return stroke.ShiftDown
            ? shiftedWordMap.TryGetValue(stroke.VirtualKey, out persian)
            : baseMap.TryGetValue(stroke.VirtualKey, out persian);
    }

    /// <summary>
    /// Affects only the detection text, where such keys are lowercased so detection sees the letter
    /// without its case.
    /// </summary>
    private static bool IsShiftedPersianWordCharacter(
        BufferedKeyStroke stroke,
        IReadOnlyDictionary<int, char> shiftedWordMap)
    {
        return stroke.ShiftDown &&
            shiftedWordMap.ContainsKey(stroke.VirtualKey);
    }

    /// <summary>
    /// Only the first Latin letter counts; earlier non-Latin strokes such as digits or punctuation
    /// are skipped. No Latin letter means false.
    /// </summary>
    private static bool StartsWithShiftedPersianLetter(
        IReadOnlyList<BufferedKeyStroke> strokes,
        IReadOnlyDictionary<int, char> shiftedWordMap)
    {
        foreach (var stroke in strokes)
        {
            if (IsLatinCharacter(stroke.SourceCharacter))
            {
                return stroke.ShiftDown &&
                    shiftedWordMap.TryGetValue(
                        stroke.VirtualKey,
                        out var shifted) &&
                    IsPersianCharacter(shifted) &&
                    IsStandalonePersianLetter(shifted);
            }
        }

        return false;
    }

    /// <summary>
    /// With a single-map layout the list holds only the active map, so this is always false. It can
    /// hold only under Automatic, for instance key 220 while the standard map is active.
    /// </summary>
    private static bool IsMappedByAlternativeBaseLayout(
        BufferedKeyStroke stroke,
        IReadOnlyDictionary<int, char> activeBaseMap,
        IReadOnlyList<IReadOnlyDictionary<int, char>> availableBaseMaps)
    {
        return !stroke.ShiftDown &&
            !activeBaseMap.ContainsKey(stroke.VirtualKey) &&
            availableBaseMaps.Any(map => map.ContainsKey(stroke.VirtualKey));
    }

    /// <summary>
    /// Ambiguous means an unshifted punctuation key that the base map would turn into a letter and
    /// that has no shifted Persian meaning.
    /// </summary>
    private static bool IsAmbiguousEdgePunctuation(
        BufferedKeyStroke stroke,
        IReadOnlyDictionary<int, char> baseMap,
        IReadOnlyDictionary<int, char> shiftedWordMap)
    {
        return !stroke.ShiftDown &&
            char.IsPunctuation(stroke.SourceCharacter) &&
            baseMap.ContainsKey(stroke.VirtualKey) &&
            !shiftedWordMap.ContainsKey(stroke.VirtualKey);
    }

    /// <summary>
    /// Applied to the leading edge only; the trailing edge preserves any ambiguous punctuation.
    /// </summary>
    private static bool IsLikelyOpeningWrapper(char character)
    {
        return character is '"' or '\'' or '(' or '<' or '[' or '{';
    }

    private static IReadOnlyList<IReadOnlyDictionary<int, char>> GetBaseMaps(
        PersianKeyboardLayout persianKeyboardLayout)
    {
        // Automatic and any unlisted value offer both maps, standard first.
        return persianKeyboardLayout switch
        {
            PersianKeyboardLayout.StandardUnicode => [PersianStandardMap],
            PersianKeyboardLayout.PersianInstalled => [PersianLegacyMap],
            _ => PersianBaseMaps,
        };
    }

    private static IReadOnlyDictionary<int, char> GetShiftedWordMap(
        IReadOnlyDictionary<int, char> baseMap)
    {
        // Chosen by reference identity, so only the PersianLegacyMap instance gets the legacy
        // shifted table; any other map gets the standard one.
        return ReferenceEquals(baseMap, PersianLegacyMap)
            ? PersianLegacyShiftedWordMap
            : PersianStandardShiftedWordMap;
    }

    private static IReadOnlyDictionary<int, char> GetShiftedWordMap(
        PersianKeyboardLayout persianKeyboardLayout)
    {
        // Automatic shares the standard shifted table here, matching the standard-first order of
        // the base maps.
        return persianKeyboardLayout == PersianKeyboardLayout.PersianInstalled
            ? PersianLegacyShiftedWordMap
            : PersianStandardShiftedWordMap;
    }

    private static IReadOnlyDictionary<char, char>
        GetEnglishToPersianCharMap(
            PersianKeyboardLayout persianKeyboardLayout)
    {
        return persianKeyboardLayout switch
        {
            PersianKeyboardLayout.StandardUnicode =>
                StandardEnglishToPersianCharMap,
            PersianKeyboardLayout.PersianInstalled =>
                PersianEnglishToPersianCharMap,
            _ => AutomaticEnglishToPersianCharMap,
        };
    }

    private static IReadOnlyDictionary<char, char>
        GetPersianToEnglishCharMap(
            PersianKeyboardLayout persianKeyboardLayout)
    {
        return persianKeyboardLayout switch
        {
            PersianKeyboardLayout.StandardUnicode =>
                StandardPersianToEnglishCharMap,
            PersianKeyboardLayout.PersianInstalled =>
                PersianPersianToEnglishCharMap,
            _ => AutomaticPersianToEnglishCharMap,
        };
    }

    /// <summary>
    /// Maps each unshifted key's character and its uppercase form, then each shifted key's rendered
    /// character. The shifted loop runs second, so a shifted rendering that equals an uppercase
    /// entry replaces it with the shifted Persian character.
    /// </summary>
    private static IReadOnlyDictionary<char, char> BuildEnglishToPersianCharMap(
        PersianKeyboardLayout persianKeyboardLayout)
    {
        var map = new Dictionary<char, char>();
        var baseMap = persianKeyboardLayout == PersianKeyboardLayout.PersianInstalled
            ? PersianLegacyMap
            : PersianStandardMap;

        foreach (var pair in baseMap)
        {
            if (!EnglishUsKeyRenderer.TryCreateStroke(
                    pair.Key,
                    shiftDown: false,
                    out var stroke))
            {
                continue;
            }

            map[stroke.SourceCharacter] = pair.Value;
            map[char.ToUpperInvariant(stroke.SourceCharacter)] = pair.Value;
        }

        foreach (var pair in GetShiftedWordMap(persianKeyboardLayout))
        {
            if (EnglishUsKeyRenderer.TryCreateStroke(
                    pair.Key,
                    shiftDown: true,
                    out var stroke))
            {
                map[stroke.SourceCharacter] = pair.Value;
            }
        }

        // Only Automatic goes on to add the legacy-only keys. Key 77 is skipped because the
        // standard table has it, so the Automatic map keeps the standard meaning for that key.
        if (persianKeyboardLayout != PersianKeyboardLayout.Automatic)
        {
            return map;
        }

        foreach (var pair in PersianLegacyMap)
        {
            if (PersianStandardMap.ContainsKey(pair.Key))
            {
                continue;
            }

            if (EnglishUsKeyRenderer.TryCreateStroke(
                    pair.Key,
                    shiftDown: false,
                    out var stroke))
            {
                map[stroke.SourceCharacter] = pair.Value;
            }
        }

        return map;
    }

    /// <summary>
    /// Reverse map, filled from the shifted table first and then the base table, so a Persian
    /// character reached both ways maps back to its unshifted key. Automatic uses the standard
    /// tables and gets none of the legacy-only additions the forward map has.
    /// </summary>
    private static IReadOnlyDictionary<char, char> BuildPersianToEnglishCharMap(
        PersianKeyboardLayout persianKeyboardLayout)
    {
        var map = new Dictionary<char, char>();

        foreach (var pair in GetShiftedWordMap(persianKeyboardLayout))
        {
            if (EnglishUsKeyRenderer.TryCreateStroke(
                    pair.Key,
                    shiftDown: true,
                    out var stroke))
            {
                map[pair.Value] = stroke.SourceCharacter;
            }
        }

        var baseMap = persianKeyboardLayout == PersianKeyboardLayout.PersianInstalled
            ? PersianLegacyMap
            : PersianStandardMap;

        foreach (var pair in baseMap)
        {
            if (EnglishUsKeyRenderer.TryCreateStroke(
                    pair.Key,
                    shiftDown: false,
                    out var stroke))
            {
                map[pair.Value] = stroke.SourceCharacter;
            }
        }

        return map;
    }

    /// <summary>
    /// ASCII letters only; accented Latin letters do not count.
    /// </summary>
    private static bool IsLatinCharacter(char ch)
    {
        return (ch is >= 'a' and <= 'z') || (ch is >= 'A' and <= 'Z');
    }

    /// <summary>
    /// The Arabic Unicode block; characters outside U+0600–U+06FF, such as the zero-width
    /// non-joiner, are not counted as Persian.
    /// </summary>
    private static bool IsPersianCharacter(char ch)
    {
        return ch is >= '\u0600' and <= '\u06FF';
    }
}
