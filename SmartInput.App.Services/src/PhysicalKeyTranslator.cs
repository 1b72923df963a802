/*
 * Turns keystrokes typed under an English US layout into Persian text, and converts or toggles
 * visible text between Latin and Persian characters. It does this with per-key maps built once
 * from the registry's "fa-standard" and "fa-legacy" layouts, and character maps derived from them.
 * The key-list and visible-text entry points build strokes through EnglishUsKeyRenderer and pass a
 * neutral BufferedToken to the token-based TryGetCandidates. That method asks each selected base
 * layout for two candidates, one that keeps ambiguous edge punctuation and one that converts it,
 * and then removes duplicates. Digit conversion is a separate path, and it needs every Persian
 * target of the layout to agree.
 */
using System.Globalization;
using System.Text;
using SmartInput.App.Services.Engines;
using SmartInput.Core.Detection;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services;

/// <summary>
/// Static initializers run in textual order, so the character maps must stay declared after the
/// word maps they read; moved above them, they would be built from null fields.
/// </summary>
internal sealed class PhysicalKeyTranslator : IPhysicalKeyTranslator
{
    /// <summary>
    /// Doubles as the virtual key of the '0' key (digits run 0x30 to 0x39) and as the ASCII code of
    /// '0', so subtracting it from a digit character gives the index, e.g. '7' (0x37) minus 0x30 is
    /// 7.
    /// </summary>
    private const int DigitKeyBase = 0x30;
    /// <summary>
    /// The digit-3 key, read with Shift, is taken as the target layout's decimal separator.
    /// </summary>
    private const int DecimalSeparatorKey = 0x33;
    /// <summary>
    /// The digit-2 key, read with Shift, is taken as the target layout's thousands separator.
    /// </summary>
    private const int ThousandsSeparatorKey = 0x32;
    /// <summary>
    /// Appended to the registry's required keys, so the extra key beside left Shift on 102-key
    /// boards also gets a word mapping.
    /// </summary>
    private const int OemBackslash102 = 0xE2;
    /// <summary>
    /// Unshifted map from virtual key to Persian character. It holds only word-character keys whose
    /// output is ZWNJ or falls in U+0600 to U+06FF.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, char> PersianStandardMap =
        BuildWordMap("fa-standard", KeyModifiers.None);
    private static readonly IReadOnlyDictionary<int, char> PersianStandardShiftedWordMap =
        BuildWordMap("fa-standard", KeyModifiers.Shift);
    private static readonly IReadOnlyDictionary<int, char> PersianLegacyShiftedWordMap =
        BuildWordMap("fa-legacy", KeyModifiers.Shift);

    private static readonly IReadOnlyDictionary<int, char> PersianLegacyMap =
        BuildWordMap("fa-legacy", KeyModifiers.None);

    /// <summary>
    /// Standard comes first, so in Automatic mode its candidates are produced first and survive
    /// de-duplication.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyDictionary<int, char>> PersianBaseMaps =
    [
        PersianStandardMap,
        PersianLegacyMap
    ];

    /// <summary>
    /// Character maps keyed by the US character that the same physical key produces, used for
    /// visible-text conversion rather than keystrokes.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, char> AutomaticEnglishToPersianCharMap =
        BuildEnglishToPersianCharMap(PersianKeyboardLayout.Automatic);

    private static readonly IReadOnlyDictionary<char, char> StandardEnglishToPersianCharMap =
        BuildEnglishToPersianCharMap(PersianKeyboardLayout.PersianStandard);

    private static readonly IReadOnlyDictionary<char, char> PersianEnglishToPersianCharMap =
        BuildEnglishToPersianCharMap(PersianKeyboardLayout.Legacy);

    /// <summary>
    /// Automatic and PersianStandard build identical Persian-to-English content, because both
    /// builders pick the standard maps for any layout other than Legacy.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, char> AutomaticPersianToEnglishCharMap =
        BuildPersianToEnglishCharMap(PersianKeyboardLayout.Automatic);

    private static readonly IReadOnlyDictionary<char, char> StandardPersianToEnglishCharMap =
        BuildPersianToEnglishCharMap(PersianKeyboardLayout.PersianStandard);

    private static readonly IReadOnlyDictionary<char, char> PersianPersianToEnglishCharMap =
        BuildPersianToEnglishCharMap(PersianKeyboardLayout.Legacy);

    /// <summary>
    /// Uses Automatic, which tries both Persian layouts.
    /// </summary>
    public bool TryGetCandidates(
        IReadOnlyList<int> physicalKeys,
        KeyboardLayoutSnapshot sourceLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
        => TryGetCandidates(physicalKeys, sourceLayout, PersianKeyboardLayout.Automatic, out candidates);

    public bool TryGetCandidates(
        IReadOnlyList<int> physicalKeys,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        // Each key is rendered unshifted. If the US renderer cannot produce any one key, the whole
        // call fails with no candidates, and the shifted word maps are never consulted on this
        // path.
        var strokes = new List<BufferedKeyStroke>(physicalKeys.Count);
        foreach (var key in physicalKeys)
        {
            if (!EnglishUsKeyRenderer.TryCreateStroke(key, shiftDown: false, out var stroke))
            {
                candidates = [];
                return false;
            }

            strokes.Add(stroke);
        }

        // The token carries neutral context (no sentence start, no leading space, no preceding
        // text), so only the keys decide the result.
        return TryGetCandidates(
            new BufferedToken(strokes, StartsSentence: false, HasLeadingSpace: false, LeadingSpaceCount: 0, StartKnown: true, PrecedingText: string.Empty),
            sourceLayout,
            persianKeyboardLayout,
            out candidates);
    }

    public bool TryGetCandidates(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
        => TryGetCandidates(token, sourceLayout, PersianKeyboardLayout.Automatic, out candidates);

    public bool TryGetCandidates(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        candidates = [];
        // Strokes only mean Persian keys when they were typed under English, and an empty token
        // yields nothing.
        if (sourceLayout.Language != ActiveLanguage.English || token.Count == 0)
        {
            return false;
        }

        // The characters exactly as the US layout showed them; every candidate keeps this as its
        // source.
        var source = new string(token.Strokes.Select(static stroke => stroke.SourceCharacter).ToArray());
        var results = new List<PhysicalTranslationCandidate>(4);
        var baseMaps = GetBaseMaps(persianKeyboardLayout);
        foreach (var baseMap in baseMaps)
        {
            // Picks the shifted map that matches the base map's layout by reference identity.
            var shiftedWordMap = GetShiftedWordMap(baseMap);
            AddCandidate(token.Strokes, source, baseMap, shiftedWordMap, baseMaps,
                preserveEdgePunctuation: true, results);
            AddCandidate(token.Strokes, source, baseMap, shiftedWordMap, baseMaps,
                preserveEdgePunctuation: false, results);
        }

        // DistinctBy keeps the first of any duplicates. Standard-layout results and the
        // edge-preserving variant therefore win over later identical ones.
        candidates = results
            .DistinctBy(static candidate => (candidate.Target, candidate.DetectionSource,
                candidate.DetectionTarget, candidate.StartsWithShiftedPersianLetter))
            .ToArray();
        return candidates.Count > 0;
    }

    /// <summary>
    /// Produces at most one candidate, converting ASCII digits to the Persian layout's digits.
    /// </summary>
    public bool TryGetDigitCandidate(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        bool requireTokenShape,
        out PhysicalTranslationCandidate? candidate)
    {
        candidate = null;
        if (sourceLayout.Language != ActiveLanguage.English || token.Count == 0)
        {
            return false;
        }

        var source = new string(token.Strokes.Select(static stroke => stroke.SourceCharacter).ToArray());
        // With the shape check the token may contain separators. Without it, only a single ASCII
        // digit qualifies.
        if (requireTokenShape
            ? !PersianDigitPolicy.IsEligibleShape(source)
            : source.Length != 1 || !char.IsAsciiDigit(source[0]))
        {
            return false;
        }

        // Fails when the layout's targets do not provide one consistent digit set.
        if (!TryGetDigitSet(persianKeyboardLayout, out var digits, out var decimalSeparator, out var thousandsSeparator))
        {
            return false;
        }

        var target = new StringBuilder(source.Length);
        // A non-digit in the last position is kept as typed, '.' elsewhere becomes the decimal
        // separator, and any other inner non-digit becomes the thousands separator. If the shape
        // check admits "1,234.", the result is Persian 1, the thousands separator, Persian 2, 3
        // and 4, then the trailing '.' unchanged.
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            if (char.IsAsciiDigit(character))
            {
                target.Append(digits[character - DigitKeyBase]);
            }
            else if (index == source.Length - 1)
            {
                target.Append(character);
            }
            else
            {
                target.Append(character == '.' ? decimalSeparator : thousandsSeparator);
            }
        }

        // The digits need no extra detection handling, so the source fills every source slot and
        // the converted text fills both target slots.
        candidate = new PhysicalTranslationCandidate(source, target.ToString(), source, target.ToString(), source,
            StartsWithShiftedPersianLetter: false);
        return true;
    }

    /// <summary>
    /// Succeeds only if every Persian target of the layout maps keys 0x30 to 0x39 to the matching
    /// non-ASCII decimal digits and Shift+3 and Shift+2 to single punctuation characters, and all
    /// targets agree. In Automatic mode, a difference between the two layouts means no digit
    /// candidate.
    /// </summary>
    private static bool TryGetDigitSet(
        PersianKeyboardLayout persianKeyboardLayout,
        out char[] digits,
        out char decimalSeparator,
        out char thousandsSeparator)
    {
        digits = new char[10];
        decimalSeparator = '\0';
        thousandsSeparator = '\0';
        var targets = KeyboardLayoutRegistry.GetPersianTargets(persianKeyboardLayout);
        // No targets means there is nothing to convert to.
        if (targets.Count == 0)
        {
            return false;
        }

        var isFirst = true;
        foreach (var target in targets)
        {
            var targetDigits = new char[10];
            for (var index = 0; index < targetDigits.Length; index++)
            {
                var mapped = target.MapKey(DigitKeyBase + index, KeyModifiers.None);
                // Rejects multi-character or empty output, targets that still type ASCII digits,
                // and characters out of order. GetNumericValue returns -1 for non-numeric
                // characters, so the index check also fails for them.
                if (mapped is not { Length: 1 } ||
                    char.IsAsciiDigit(mapped[0]) ||
                    char.GetUnicodeCategory(mapped[0]) != UnicodeCategory.DecimalDigitNumber ||
                    (int)char.GetNumericValue(mapped[0]) != index)
                {
                    return false;
                }

                targetDigits[index] = mapped[0];
            }

            var decimalMapped = target.MapKey(DecimalSeparatorKey, KeyModifiers.Shift);
            var thousandsMapped = target.MapKey(ThousandsSeparatorKey, KeyModifiers.Shift);
            if (decimalMapped is not { Length: 1 } ||
                thousandsMapped is not { Length: 1 } ||
                !char.IsPunctuation(decimalMapped[0]) ||
                !char.IsPunctuation(thousandsMapped[0]))
            {
                return false;
            }

            // The first target sets the reference values, and every later target must match them
            // exactly.
            if (isFirst)
            {
                digits = targetDigits;
                decimalSeparator = decimalMapped[0];
                thousandsSeparator = thousandsMapped[0];
                isFirst = false;
            }
            else if (!string.Equals(new string(targetDigits), new string(digits), StringComparison.Ordinal) ||
                     decimalMapped[0] != decimalSeparator ||
                     thousandsMapped[0] != thousandsSeparator)
            {
                return false;
            }
        }

        return true;
    }

    public bool TryConvertVisibleText(string input, out string output)
        => TryConvertVisibleText(input, PersianKeyboardLayout.Automatic, out output);

    public bool CanMapEnglishCharacter(char character, PersianKeyboardLayout persianKeyboardLayout)
        => GetEnglishToPersianCharMap(persianKeyboardLayout).ContainsKey(character);

    /// <summary>
    /// In Automatic mode this checks the standard shifted map. ZWNJ and non-letters from the Arabic
    /// block fail the OtherLetter test.
    /// </summary>
    public bool IsShiftedPersianLetterKey(int virtualKey, PersianKeyboardLayout persianKeyboardLayout)
        => GetShiftedWordMap(persianKeyboardLayout).TryGetValue(virtualKey, out var character) &&
           IsStandalonePersianLetter(character);

    private static bool IsStandalonePersianLetter(char character)
        => char.GetUnicodeCategory(character) == UnicodeCategory.OtherLetter;

    /// <summary>
    /// Answers for one key using only the base maps the chosen layout selects.
    /// </summary>
    public bool TryMapUnshiftedKey(
        int virtualKey,
        PersianKeyboardLayout persianKeyboardLayout,
        out char persian)
        => TryMapUnshiftedKey(GetBaseMaps(persianKeyboardLayout), virtualKey, out persian);

    /// <summary>
    /// Returns a character only when every base map has the key and all of them agree. A key that
    /// maps differently in standard and legacy fails in Automatic mode, and an empty list fails
    /// because the result stays '\0'.
    /// </summary>
    internal static bool TryMapUnshiftedKey(
        IReadOnlyList<IReadOnlyDictionary<int, char>> baseMaps,
        int virtualKey,
        out char persian)
    {
        persian = '\0';
        foreach (var baseMap in baseMaps)
        {
            if (!baseMap.TryGetValue(virtualKey, out var candidate) ||
                persian != '\0' && candidate != persian)
            {
                persian = '\0';
                return false;
            }

            persian = candidate;
        }

        return persian != '\0';
    }

    /// <summary>
    /// Builds strokes from visible characters instead of virtual keys and reuses the token
    /// pipeline.
    /// </summary>
    public bool TryGetVisibleCandidates(
        string input,
        PersianKeyboardLayout persianKeyboardLayout,
        out IReadOnlyList<PhysicalTranslationCandidate> candidates)
    {
        candidates = [];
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

        return TryGetCandidates(
            new BufferedToken(
                strokes,
                StartsSentence: false,
                HasLeadingSpace: false,
                LeadingSpaceCount: 0,
                StartKnown: true,
                PrecedingText: string.Empty),
            new KeyboardLayoutSnapshot(ActiveLanguage.English, IntPtr.Zero),
            persianKeyboardLayout,
            out candidates);
    }

    /// <summary>
    /// Converts text in one direction only, English to Persian, keeping unmapped characters and
    /// then localizing punctuation.
    /// </summary>
    public bool TryConvertVisibleText(
        string input,
        PersianKeyboardLayout persianKeyboardLayout,
        out string output)
    {
        output = string.Empty;
        var map = GetEnglishToPersianCharMap(persianKeyboardLayout);
        // Refuses whitespace-only text, text that already contains any Arabic-block character, and
        // text with nothing mappable.
        if (string.IsNullOrWhiteSpace(input) ||
            input.Any(IsPersianCharacter) ||
            !input.Any(map.ContainsKey))
        {
            return false;
        }

        var builder = new StringBuilder(input.Length);
        foreach (var character in input)
        {
            builder.Append(map.TryGetValue(character, out var persian) ? persian : character);
        }

        output = PersianPunctuation.Localize(builder.ToString());
        // Reports success only when the text actually changed.
        return !string.Equals(output, input, StringComparison.Ordinal);
    }

    public bool TryToggleVisibleText(string input, out string output)
        => TryToggleVisibleText(input, PersianKeyboardLayout.Automatic, out output);

    /// <summary>
    /// Picks its direction from the majority script: more Arabic-block characters means Persian to
    /// English, otherwise English to Persian. Ties, including text with neither script, go English
    /// to Persian. "سلام" counts 4 to 0, so it is mapped back to Latin and its punctuation is
    /// delocalized.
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
        var map = persianCount > latinCount
            ? GetPersianToEnglishCharMap(persianKeyboardLayout)
            : GetEnglishToPersianCharMap(persianKeyboardLayout);
        // Fails when no character is covered by the chosen map.
        if (!input.Any(map.ContainsKey))
        {
            return false;
        }

        var builder = new StringBuilder(input.Length);
        foreach (var character in input)
        {
            builder.Append(map.TryGetValue(character, out var replacement) ? replacement : character);
        }

        output = persianCount > latinCount
            ? PersianPunctuation.Delocalize(builder.ToString())
            : PersianPunctuation.Localize(builder.ToString());
        return !string.Equals(output, input, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds one candidate for one base layout. With preservation on, ambiguous punctuation at the
    /// edges is left as typed and only the inner span is converted.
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
        var firstConvertibleIndex = 0;
        var lastConvertibleIndex = strokes.Count - 1;
        // Leading trimming stops at the first ambiguous character that is not an opening wrapper,
        // so a leading ';' is still converted. Trailing trimming drops every ambiguous character
        // at the end.
        if (preserveEdgePunctuation)
        {
            while (firstConvertibleIndex <= lastConvertibleIndex &&
                   IsAmbiguousEdgePunctuation(strokes[firstConvertibleIndex], baseMap, shiftedWordMap))
            {
                if (!IsLikelyOpeningWrapper(strokes[firstConvertibleIndex].SourceCharacter))
                {
                    break;
                }

                firstConvertibleIndex++;
            }

            while (lastConvertibleIndex >= firstConvertibleIndex &&
                   IsAmbiguousEdgePunctuation(strokes[lastConvertibleIndex], baseMap, shiftedWordMap))
            {
                lastConvertibleIndex--;
            }
        }

        // normalizedText is the full output text. converted holds the source characters of strokes
        // that count as Persian. compatibleConverted holds their Persian form. bufferSource is the
        // source with shifted Persian-word letters lowercased.
        var normalizedText = new StringBuilder(strokes.Count);
        var converted = new StringBuilder(strokes.Count);
        var compatibleConverted = new StringBuilder(strokes.Count);
        var bufferSource = new StringBuilder(strokes.Count);
        for (var index = 0; index < strokes.Count; index++)
        {
            var stroke = strokes[index];
            bufferSource.Append(IsShiftedPersianWordCharacter(stroke, shiftedWordMap)
                ? char.ToLowerInvariant(stroke.SourceCharacter)
                : stroke.SourceCharacter);

            // Preserved edge strokes skip mapping. Their keys are in the active map, so the
            // alternative-layout test also leaves them out of converted and compatibleConverted.
            if (!(preserveEdgePunctuation &&
                  (index < firstConvertibleIndex || index > lastConvertibleIndex)) &&
                TryMapPersianLetter(stroke, baseMap, shiftedWordMap, out var persian))
            {
                normalizedText.Append(persian);
                converted.Append(stroke.SourceCharacter);
                compatibleConverted.Append(persian);
            }
            else
            {
                normalizedText.Append(stroke.SourceCharacter);
                // A key that only the other layout maps is counted as convertible text but kept in
                // its Latin form.
                if (IsMappedByAlternativeBaseLayout(stroke, baseMap, availableBaseMaps))
                {
                    converted.Append(stroke.SourceCharacter);
                    compatibleConverted.Append(stroke.SourceCharacter);
                }
            }
        }

        // A token in which no stroke counted as Persian produces no candidate.
        if (converted.Length == 0 || compatibleConverted.Length == 0)
        {
            return;
        }

        results.Add(new PhysicalTranslationCandidate(
            source,
            PersianPunctuation.Localize(normalizedText.ToString()),
            converted.ToString(),
            compatibleConverted.ToString(),
            bufferSource.ToString(),
            StartsWithShiftedPersianLetter(strokes, shiftedWordMap)));
    }

    /// <summary>
    /// Shift selects the shifted word map. A shifted key absent from it does not fall back to the
    /// base map.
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

    private static bool IsShiftedPersianWordCharacter(
        BufferedKeyStroke stroke,
        IReadOnlyDictionary<int, char> shiftedWordMap)
        => stroke.ShiftDown && shiftedWordMap.ContainsKey(stroke.VirtualKey);

    /// <summary>
    /// Looks only at the first Latin letter, skipping punctuation and digits. It is true when that
    /// letter was shifted and its shifted mapping is a standalone Persian letter, and false when
    /// the token has no Latin letter.
    /// </summary>
    private static bool StartsWithShiftedPersianLetter(
        IReadOnlyList<BufferedKeyStroke> strokes,
        IReadOnlyDictionary<int, char> shiftedWordMap)
    {
        foreach (var stroke in strokes)
        {
            if (!IsLatinCharacter(stroke.SourceCharacter))
            {
                continue;
            }

            return stroke.ShiftDown &&
                   shiftedWordMap.TryGetValue(stroke.VirtualKey, out var persian) &&
                   IsPersianCharacter(persian) &&
                   IsStandalonePersianLetter(persian);
        }

        return false;
    }

    /// <summary>
    /// With a single-layout list the active map is the only one, so this is always false outside
    /// Automatic mode.
    /// </summary>
    private static bool IsMappedByAlternativeBaseLayout(
        BufferedKeyStroke stroke,
        IReadOnlyDictionary<int, char> activeBaseMap,
        IReadOnlyList<IReadOnlyDictionary<int, char>> availableBaseMaps)
        => !stroke.ShiftDown &&
           !activeBaseMap.ContainsKey(stroke.VirtualKey) &&
           availableBaseMaps.Any(map => map.ContainsKey(stroke.VirtualKey));

    /// <summary>
    /// Unshifted punctuation that this layout would turn into a Persian character, but whose key
    /// has no shifted word meaning.
    /// </summary>
    private static bool IsAmbiguousEdgePunctuation(
        BufferedKeyStroke stroke,
        IReadOnlyDictionary<int, char> baseMap,
        IReadOnlyDictionary<int, char> shiftedWordMap)
        => !stroke.ShiftDown &&
           char.IsPunctuation(stroke.SourceCharacter) &&
           baseMap.ContainsKey(stroke.VirtualKey) &&
           !shiftedWordMap.ContainsKey(stroke.VirtualKey);

    private static bool IsLikelyOpeningWrapper(char character)
        => character is '"' or '\'' or '(' or '<' or '[' or '{';

    /// <summary>
    /// A missing layout yields an empty map, and every map derived from it is empty as well.
    /// </summary>
    private static IReadOnlyDictionary<int, char> BuildWordMap(
        string layoutId,
        KeyModifiers modifiers)
    {
        var result = new Dictionary<int, char>();
        if (!KeyboardLayoutRegistry.TryGetLayout(layoutId, out var layout))
        {
            return result;
        }

        foreach (var virtualKey in KeyboardLayoutRegistry.RequiredVirtualKeys.Append(OemBackslash102))
        {
            var key = new KeyboardLayoutKey(virtualKey, modifiers);
            // Keys the layout does not treat as word characters are skipped even if they produce a
            // Persian character.
            if (!layout.IsWordCharacterKey(key))
            {
                continue;
            }

            var mapped = layout.MapKey(key);
            if (mapped is { Length: 1 } && IsPersianWordCharacter(mapped[0]))
            {
                result[virtualKey] = mapped[0];
            }
        }

        return result;
    }

    private static bool IsPersianWordCharacter(char character)
        => character == '\u200C' || IsPersianCharacter(character);

    private static IReadOnlyList<IReadOnlyDictionary<int, char>> GetBaseMaps(
        PersianKeyboardLayout persianKeyboardLayout)
        => persianKeyboardLayout switch
        {
            PersianKeyboardLayout.PersianStandard => [PersianStandardMap],
            PersianKeyboardLayout.Legacy => [PersianLegacyMap],
            _ => PersianBaseMaps
        };

    private static IReadOnlyDictionary<int, char> GetShiftedWordMap(
        IReadOnlyDictionary<int, char> baseMap)
    {
        // Compared by reference, so only the static legacy instance selects the legacy shifted
        // map. Any other map, including a copy, selects standard.
        return ReferenceEquals(baseMap, PersianLegacyMap)
            ? PersianLegacyShiftedWordMap
            : PersianStandardShiftedWordMap;
    }

    private static IReadOnlyDictionary<int, char> GetShiftedWordMap(
        PersianKeyboardLayout persianKeyboardLayout)
    {
        // Automatic falls back to the standard shifted map.
        return persianKeyboardLayout == PersianKeyboardLayout.Legacy
            ? PersianLegacyShiftedWordMap
            : PersianStandardShiftedWordMap;
    }

    private static IReadOnlyDictionary<char, char> GetEnglishToPersianCharMap(
        PersianKeyboardLayout persianKeyboardLayout)
        => persianKeyboardLayout switch
        {
            PersianKeyboardLayout.PersianStandard => StandardEnglishToPersianCharMap,
            PersianKeyboardLayout.Legacy => PersianEnglishToPersianCharMap,
            _ => AutomaticEnglishToPersianCharMap
        };

    private static IReadOnlyDictionary<char, char> GetPersianToEnglishCharMap(
        PersianKeyboardLayout persianKeyboardLayout)
        => persianKeyboardLayout switch
        {
            PersianKeyboardLayout.PersianStandard => StandardPersianToEnglishCharMap,
            PersianKeyboardLayout.Legacy => PersianPersianToEnglishCharMap,
            _ => AutomaticPersianToEnglishCharMap
        };

    /// <summary>
    /// Keyed by the US character for each key. For the standard layout and Automatic, the standard
    /// base map fills these entries.
    /// </summary>
    private static IReadOnlyDictionary<char, char> BuildEnglishToPersianCharMap(
        PersianKeyboardLayout persianKeyboardLayout)
    {
        var result = new Dictionary<char, char>();
        var map = persianKeyboardLayout == PersianKeyboardLayout.Legacy
            ? PersianLegacyMap
            : PersianStandardMap;
        foreach (var virtualKey in map.Keys)
        {
            if (!EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown: false, out var stroke))
            {
                continue;
            }

            var persian = map[virtualKey];
            result[stroke.SourceCharacter] = persian;
            // Both cases map to the unshifted Persian character. The shifted pass below then
            // overwrites the uppercase entry for keys that have a shifted word mapping.
            result[char.ToUpperInvariant(stroke.SourceCharacter)] = persian;
        }

        foreach (var (virtualKey, persian) in GetShiftedWordMap(persianKeyboardLayout))
        {
            if (EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown: true, out var stroke))
            {
                result[stroke.SourceCharacter] = persian;
            }
        }

        // Only Automatic adds legacy keys, and only those the standard map lacks. These entries
        // are added in lowercase form only.
        if (persianKeyboardLayout != PersianKeyboardLayout.Automatic)
        {
            return result;
        }

        foreach (var (virtualKey, persian) in PersianLegacyMap)
        {
            if (PersianStandardMap.ContainsKey(virtualKey))
            {
                continue;
            }

            if (EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown: false, out var stroke))
            {
                result[stroke.SourceCharacter] = persian;
            }
        }

        return result;
    }

    private static IReadOnlyDictionary<char, char> BuildPersianToEnglishCharMap(
        PersianKeyboardLayout persianKeyboardLayout)
    {
        var result = new Dictionary<char, char>();

        // Shifted entries are written first so that the base-map pass overwrites them. A Persian
        // character reachable both ways maps back to its unshifted US character.
        foreach (var (virtualKey, persian) in GetShiftedWordMap(persianKeyboardLayout))
        {
            if (EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown: true, out var stroke))
            {
                result[persian] = stroke.SourceCharacter;
            }
        }

        var map = persianKeyboardLayout == PersianKeyboardLayout.Legacy
            ? PersianLegacyMap
            : PersianStandardMap;
        foreach (var (virtualKey, persian) in map)
        {
            if (EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown: false, out var stroke))
            {
                result[persian] = stroke.SourceCharacter;
            }
        }

        return result;
    }

    private static bool IsLatinCharacter(char ch)
        => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// Covers only the basic Arabic block, so ZWNJ and presentation forms are not counted.
    /// </summary>
    private static bool IsPersianCharacter(char ch)
        => ch is >= '\u0600' and <= '\u06FF';
}
