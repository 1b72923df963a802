/*
 * Turns keystrokes or already visible text typed on the wrong keyboard layout into Persian. It
 * picks among candidate spellings using a detection engine and optional typo correction. Live
 * tokens go from TryConvert to the physical-key translator, which yields candidates.
 * TrySelectCandidate then scores each candidate and keeps the best one that its trigger permits.
 * Visible text is cut into runs by ConvertEnglishVisibleTextWithDetails, and TryConvertVisibleRun
 * either typo-corrects each run or sends it through the same selection under the Forced trigger.
 * The lexicon store is shared by the typo corrector and the English and Persian word checks.
 */
using System.Text;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Detection;
using SmartInput.Core.Detection.Classic;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Models;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;

namespace SmartInput.App.Services.Engines.Classic;

internal sealed class ClassicPersianConversionEngine : IPersianConversionEngine
{
    private readonly ClassicPhysicalKeyTranslator _translator;
    private readonly ClassicDetectionEngine _detectionEngine;
    private readonly LexiconStore _lexiconStore;
    private readonly PersianTypoCorrector _typoCorrector;
    /// <summary>
    /// Recognises tokens that must be copied unchanged. It is checked once at the start of every
    /// whitespace-delimited token in visible text.
    /// </summary>
    private readonly TechnicalPatternDetector _technicalPatterns = new();

    public ClassicPersianConversionEngine(
        ClassicPhysicalKeyTranslator translator,
        ClassicDetectionEngine detectionEngine,
        LexiconStore lexiconStore)
    {
        _translator = translator;
        _detectionEngine = detectionEngine;
        _lexiconStore = lexiconStore;
        // The typo corrector is built over the same lexicon store that the word checks in this
        // class query.
        _typoCorrector = new PersianTypoCorrector(lexiconStore);
    }

    public bool TryConvert(
        BufferedToken token,
        SmartInput.Windows.Layouts.KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion? conversion,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0,
        bool wordBeforePreviousIsPersian = false,
        string? previousWordText = null,
        bool allowPersianDigits = false)
    {
        conversion = null;
        // If the translator finds no Persian mapping for the token's keys, the token is left as
        // typed and nothing is scored.
        if (!_translator.TryGetCandidates(token, sourceLayout, persianKeyboardLayout, out var candidates))
        {
            DiagnosticLog.Write(
                "Engine",
                $"Decision: keep as typed (no Persian mapping for {token.Count} key(s)).");
            return false;
        }

        // Candidate selection decides the result, and conversion stays null whenever false is
        // returned.
        return TrySelectCandidate(candidates, settings, trigger, persianContextScore,
            allowSingleCharacterTarget, out conversion, allowUnknownPersianTarget,
            previousWordIsPersian, persianWordsInParagraph, englishWordsInParagraph);
    }

    /// <summary>
    /// Returns only the rewritten string; null means that no run in the text was converted.
    /// </summary>
    public string? ConvertEnglishVisibleText(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
        => ConvertEnglishVisibleTextWithDetails(text, persianKeyboardLayout, settings, protectKnownEnglish)?.Text;

    public VisibleTextConversionResult? ConvertEnglishVisibleTextWithDetails(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
    {
        // Null, empty or whitespace-only text has nothing to convert.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The builder is created only when the first run converts, so text with no converted run
        // is never copied and yields null.
        StringBuilder? builder = null;
        List<PersianConversion>? conversions = null;
        // runStart is -1 while no run is open. previousRunConverted lets separators right after a
        // converted run be localized, and localizedSeparator receives TryLocalize's output.
        var runStart = -1;
        var previousRunConverted = false;
        var localizedSeparator = default(char);
        // The loop goes one step past the end so that a run reaching the end of the text is still
        // flushed by the code below.
        for (var index = 0; index <= text.Length; index++)
        {
            // Only at the first character of a whitespace-delimited token, with no run open, is
            // the whole token checked against the protection patterns.
            if (index < text.Length && runStart < 0 && (index == 0 || char.IsWhiteSpace(text[index - 1])))
            {
                var tokenEnd = index;
                while (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd]))
                {
                    tokenEnd++;
                }

                var token = text[index..tokenEnd];
                // A protected token is copied whole. If the builder does not exist yet, a later
                // prefix copy from index 0 includes it. Setting index to tokenEnd - 1 makes the
                // loop resume on the whitespace or end after the token.
                if (_technicalPatterns.IsSourceProtectionPattern(token))
                {
                    builder?.Append(token);
                    index = tokenEnd - 1;
                    previousRunConverted = false;
                    continue;
                }
            }

            // A run character is a Latin letter, any character the translator can map from an
            // English key, or, with typo correction on, a Persian letter, so a single run may mix
            // these.
            var isVisibleSourceCharacter = index < text.Length &&
                (IsEnglishPhysicalKeyWordCharacter(text[index], persianKeyboardLayout) ||
                (settings.CorrectPersianTypos && PersianTypoCorrector.IsPersianLetter(text[index])));
            if (isVisibleSourceCharacter)
            {
                runStart = runStart < 0 ? index : runStart;
                continue;
            }

            // A non-run character or the end of the text closes the open run, which is converted
            // as a whole.
            if (runStart >= 0)
            {
                var run = text[runStart..index];
                var conversionResult = TryConvertVisibleRun(run, persianKeyboardLayout, settings, protectKnownEnglish);
                if (conversionResult != null)
                {
                    // On the first conversion, everything before the run is copied verbatim. For
                    // example, in "ab cd" where only "cd" converts, the builder starts with "ab ".
                    builder ??= new StringBuilder(text.Length + 8).Append(text, 0, runStart);
                    builder.Append(conversionResult.Text);
                    conversions ??= [];
                    conversions.Add(conversionResult.Conversion);
                    previousRunConverted = true;
                }
                else
                {
                    // A kept run is appended only when a builder exists; otherwise a later prefix
                    // copy covers it.
                    builder?.Append(run);
                    previousRunConverted = false;
                }

                runStart = -1;
            }

            if (index >= text.Length)
            {
                break;
            }

            var separator = text[index];
            if (builder != null)
            {
                // Only a separator directly after a converted run is offered to
                // PersianPunctuation.TryLocalize. In all other cases, or when it declines, the
                // original character is kept.
                if (previousRunConverted && PersianPunctuation.TryLocalize(separator, ref localizedSeparator))
                {
                    builder.Append(localizedSeparator);
                }
                else
                {
                    builder.Append(separator);
                }
            }

            // Only whitespace clears the flag, so a chain of separators after a converted run,
            // such as "?!", is localized character by character until the next whitespace.
            if (char.IsWhiteSpace(separator))
            {
                previousRunConverted = false;
            }
        }

        // The text and the conversion list exist only together, once at least one run has
        // converted; otherwise the result is null.
        return builder != null && conversions != null ? new VisibleTextConversionResult(builder.ToString(), conversions) : null;
    }

    public bool TryToggleVisibleText(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        out string converted)
    {
        converted = string.Empty;
        // Characters anywhere in U+0600–U+06FF, including that block's digits and punctuation, are
        // counted against ASCII letters. A tie, such as text with neither, takes the English path.
        var persianCharacters = text.Count(IsPersianCharacter);
        var latinCharacters = text.Count(IsLatinCharacter);
        if (persianCharacters > latinCharacters)
        {
            // Text that is mostly Persian is handed to the translator to be mapped back to the
            // other layout.
            return _translator.TryToggleVisibleText(text, persianKeyboardLayout, out converted);
        }

        // protectKnownEnglish is passed as false here, so English dictionary words are converted
        // too. A null or empty result counts as failure.
        converted = ConvertEnglishVisibleText(text, persianKeyboardLayout, settings, false) ?? string.Empty;
        return converted.Length > 0;
    }

    private VisibleRunConversion? TryConvertVisibleRun(
        string source,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
    {
        // Square brackets or single quotes around the run are set aside and put back around the
        // converted core.
        var (leading, core, trailing) = SplitPairedWrappers(source);
        // A core made only of Persian letters is never mapped through the layout translator; it is
        // only typo-corrected, and if no correction is found the run stays unchanged.
        if (settings.CorrectPersianTypos &&
            core.Length > 0 &&
            core.All(PersianTypoCorrector.IsPersianLetter))
        {
            if (!_typoCorrector.TryCorrect(core, out var correctedCore))
            {
                return null;
            }

            // The conversion records the core without its wrappers as both the source and the
            // detection source.
            return new VisibleRunConversion($"{leading}{correctedCore}{trailing}", new PersianConversion(
                core, correctedCore, core, correctedCore, MappingFamilyName: null));
        }

        // With protection on, a core whose Latin letters form an English dictionary word is left
        // alone.
        if (protectKnownEnglish && IsKnownEnglishToken(core))
        {
            return null;
        }

        // Visible runs are always scored under the Forced trigger with no Persian context and
        // single-character targets allowed, so any candidate with a Persian letter may win.
        if (!_translator.TryGetVisibleCandidates(core, persianKeyboardLayout, out var candidates) ||
            !TrySelectCandidate(candidates, settings, PersianConversionTrigger.Forced,
                persianContextScore: 0, allowSingleCharacterTarget: true, out var conversion))
        {
            return null;
        }

        return new VisibleRunConversion($"{leading}{conversion!.Target}{trailing}", conversion);
    }

    /// <summary>
    /// "[abc]" splits into "[", "abc" and "]". Tokens shorter than three characters, such as "[]",
    /// or with any other edges are returned whole as the core.
    /// </summary>
    private static (string Leading, string Core, string Trailing) SplitPairedWrappers(string token)
    {
        if (token.Length >= 3 &&
            ((token[0] == '[' && token[^1] == ']') ||
             (token[0] == '\'' && token[^1] == '\'')))
        {
            return (token[..1], token[1..^1], token[^1..]);
        }

        return (string.Empty, token, string.Empty);
    }

    /// <summary>
    /// Scores every candidate, keeps the best one permitted by the trigger, and logs each
    /// evaluation and the final decision. Best values are updated only by allowed candidates and
    /// all comparisons are strict, so on a full tie the earlier candidate stays.
    /// </summary>
    private bool TrySelectCandidate(
        IReadOnlyList<PhysicalTranslationCandidate> candidates,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion? conversion,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0)
    {
        conversion = null;
        PhysicalTranslationCandidate? selectedCandidate = null;
        var bestMargin = int.MinValue;
        var bestTargetScore = int.MinValue;
        var bestSourceLength = int.MinValue;
        var bestPunctuationPreservation = int.MinValue;
        var bestPreservesWrapper = false;

        foreach (var candidate in candidates)
        {
            var currentCandidate = candidate;
            // Typo correction is tried only when the detection source is not an English dictionary
            // word, so a real English word is never steered toward a corrected Persian target.
            if (settings.CorrectPersianTypos &&
                !IsKnownEnglishToken(currentCandidate.DetectionSource) &&
                _typoCorrector.TryCorrect(currentCandidate.DetectionTarget, out var correctedDetectionTarget))
            {
                // Only the first occurrence of DetectionTarget in Target is replaced, so
                // surrounding characters survive; for example, a target of "(" plus the detection
                // target plus ")" keeps its parentheses. If the detection target is not found, the
                // candidate stays uncorrected.
                var targetIndex = currentCandidate.Target.IndexOf(currentCandidate.DetectionTarget, StringComparison.Ordinal);
                if (targetIndex >= 0)
                {
                    currentCandidate = currentCandidate with
                    {
                        Target = $"{currentCandidate.Target[..targetIndex]}{correctedDetectionTarget}{currentCandidate.Target[(targetIndex + currentCandidate.DetectionTarget.Length)..]}",
                        DetectionTarget = correctedDetectionTarget
                    };
                }
            }

            // AutoCorrection is set only for the Automatic trigger, yet the same evaluation still
            // feeds the ranking for the Manual and Forced triggers.
            var decision = _detectionEngine.Evaluate(new DetectionRequest(
                currentCandidate.DetectionSource,
                currentCandidate.DetectionTarget,
                AutoCorrection: trigger == PersianConversionTrigger.Automatic,
                AmbiguousLanguage: DetectedLanguage.English,
                Settings: settings,
                ProtectionTokenForLexiconEvidence: currentCandidate.ProtectionSource,
                PersianContextScore: persianContextScore,
                AllowSingleCharacterTarget: allowSingleCharacterTarget,
                AllowUnknownPersianTarget: allowUnknownPersianTarget,
                PreviousWordIsPersian: previousWordIsPersian,
                PersianWordsInParagraph: persianWordsInParagraph,
                EnglishWordsInParagraph: englishWordsInParagraph));

            // Automatic needs the auto-correct verdict and, on the NotEnglish route, a target that
            // is one Persian word within wrappers. Manual needs the manual verdict, a Persian
            // letter and the capital-letter policy. Forced needs only a Persian letter in the
            // detection target.
            var allowedByTrigger = trigger switch
            {
                PersianConversionTrigger.Automatic => decision.ShouldAutoCorrect &&
                    (decision.Route != "NotEnglish" || IsPersianWordWithinWrappers(currentCandidate.Target)),
                PersianConversionTrigger.Manual => decision.ShouldAllowManualCorrection &&
                    ContainsPersianLetter(currentCandidate.DetectionTarget) && IsAllowedByManualPolicy(currentCandidate),
                PersianConversionTrigger.Forced => ContainsPersianLetter(currentCandidate.DetectionTarget),
                _ => false
            };
            // Margin is the target score minus the source score; for example, scores of 7 and 3
            // give 4.
            var marginValue = decision.TargetScore - decision.SourceScore;
            var targetSensitiveLength = currentCandidate.DetectionTarget.Length;
            var punctuationPreservation = CountPreservedEdgePunctuation(
                currentCandidate.Source, currentCandidate.Target);
            var preservesWrapper = PreservesPairedWrapper(currentCandidate.Source, currentCandidate.Target);

            DiagnosticLog.Write(
                "Engine",
                $"Conversion candidate Source='{currentCandidate.Source}' " +
                $"DetectionSource='{currentCandidate.DetectionSource}' Target='{currentCandidate.Target}' " +
                $"Trigger={trigger} SourceScore={decision.SourceScore} " +
                $"TargetScore={decision.TargetScore} Blocked={decision.BlockingRuleMatched} " +
                $"Reason='{decision.BlockingReason}' Allowed={allowedByTrigger} " +
                $"Route={decision.Route} Context={persianContextScore}.");

            // Automatic ranking prefers, in order: keeping a paired wrapper, a higher target
            // score, a longer detection target, a larger margin, then more preserved edge
            // punctuation. Manual and Forced ranking prefers a larger margin, then a higher target
            // score, then a shorter detection target. bestSourceLength holds the detection target
            // length of the current best.
            var isBetterMargin = trigger == PersianConversionTrigger.Automatic
                ? preservesWrapper && !bestPreservesWrapper ||
                  preservesWrapper == bestPreservesWrapper && decision.TargetScore > bestTargetScore ||
                  preservesWrapper == bestPreservesWrapper && decision.TargetScore == bestTargetScore &&
                      targetSensitiveLength > bestSourceLength ||
                  preservesWrapper == bestPreservesWrapper && decision.TargetScore == bestTargetScore &&
                      targetSensitiveLength == bestSourceLength && marginValue > bestMargin ||
                  preservesWrapper == bestPreservesWrapper && decision.TargetScore == bestTargetScore &&
                      targetSensitiveLength == bestSourceLength && marginValue == bestMargin &&
                      punctuationPreservation > bestPunctuationPreservation
                : marginValue > bestMargin ||
                  marginValue == bestMargin && decision.TargetScore > bestTargetScore ||
                  marginValue == bestMargin && decision.TargetScore == bestTargetScore &&
                      targetSensitiveLength < bestSourceLength;

            if (allowedByTrigger && isBetterMargin)
            {
                selectedCandidate = currentCandidate;
                bestMargin = marginValue;
                bestTargetScore = decision.TargetScore;
                bestSourceLength = targetSensitiveLength;
                bestPunctuationPreservation = punctuationPreservation;
                bestPreservesWrapper = preservesWrapper;
            }
        }

        // When there are no candidates or none is permitted, the text is left as typed.
        if (selectedCandidate is null)
        {
            DiagnosticLog.Write(
                "Engine",
                $"Decision: keep as typed ({candidates.Count} candidate(s), none allowed).");
            return false;
        }

        DiagnosticLog.Write(
            "Engine",
            $"Decision: convert '{selectedCandidate.Source}' -> '{selectedCandidate.Target}' " +
            $"(margin {bestMargin}, target score {bestTargetScore}).");

        // Built from the possibly typo-corrected target and detection target.
        conversion = new PersianConversion(
            selectedCandidate.Source,
            selectedCandidate.Target,
            selectedCandidate.DetectionSource,
            selectedCandidate.DetectionTarget);
        return true;
    }

    /// <summary>
    /// Trims non-letters from both ends and requires at least two remaining characters. Each must
    /// be a letter in U+0600–U+06FF or a zero-width non-joiner (U+200C), so a target with a single
    /// letter, or with a digit or Latin letter inside, fails.
    /// </summary>
    internal static bool IsPersianWordWithinWrappers(string target)
    {
        var start = 0;
        var end = target.Length;
        while (start < end && !char.IsLetter(target[start]))
        {
            start++;
        }

        while (end > start && !char.IsLetter(target[end - 1]))
        {
            end--;
        }

        if (end - start < 2)
        {
            return false;
        }

        for (var index = start; index < end; index++)
        {
            var character = target[index];
            if (character != '\u200C' && (character < '\u0600' || character > '\u06FF' || !char.IsLetter(character)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A source that does not start with a capital letter, as judged by StartsWithCapitalLetter, is
    /// allowed. A capitalized English dictionary word is refused. Other capitalized sources pass
    /// only when the first key was a shifted Persian letter and the detection target is a known
    /// Persian word.
    /// </summary>
    private bool IsAllowedByManualPolicy(PhysicalTranslationCandidate candidate)
    {
        if (!ClassicDetectionEngine.StartsWithCapitalLetter(candidate.Source))
        {
            return true;
        }

        if (IsKnownEnglishToken(candidate.Source))
        {
            return false;
        }

        return candidate.StartsWithShiftedPersianLetter && IsKnownPersianToken(candidate.DetectionTarget);
    }

    /// <summary>
    /// Latin letters count as word characters, along with any character the translator can map from
    /// an English key for the given layout.
    /// </summary>
    private bool IsEnglishPhysicalKeyWordCharacter(char character, PersianKeyboardLayout persianKeyboardLayout)
        => IsLatinCharacter(character) || _translator.CanMapEnglishCharacter(character, persianKeyboardLayout);

    /// <summary>
    /// Counts 0 to 2 punctuation characters that stay identical at the first and last positions.
    /// For "abc." mapped to a target ending in ".", the count is 1. One-character strings are
    /// checked only at the start.
    /// </summary>
    private static int CountPreservedEdgePunctuation(string source, string target)
    {
        var preserved = 0;
        if (source.Length > 0 && target.Length > 0 && char.IsPunctuation(source[0]) && source[0] == target[0])
        {
            preserved++;
        }

        if (source.Length > 1 && target.Length > 1 &&
            char.IsPunctuation(source[^1]) && source[^1] == target[^1])
        {
            preserved++;
        }

        return preserved;
    }

    /// <summary>
    /// True when both strings have at least three characters and share the same outer pair:
    /// brackets, parentheses, braces, angle brackets, or single or double quotes.
    /// </summary>
    private static bool PreservesPairedWrapper(string source, string target)
        => source.Length >= 3 && target.Length >= 3 &&
           source[0] == target[0] && source[^1] == target[^1] &&
           ((source[0] == '[' && source[^1] == ']') ||
            (source[0] == '(' && source[^1] == ')') ||
            (source[0] == '{' && source[^1] == '}') ||
            (source[0] == '<' && source[^1] == '>') ||
            (source[0] == '\'' && source[^1] == '\'') ||
            (source[0] == '"' && source[^1] == '"'));

    /// <summary>
    /// Strips non-Latin characters from both ends, then requires the rest to be only ASCII letters
    /// and, once lowercased, a dictionary word. For example, "don't" fails on its apostrophe, and a
    /// token with no Latin letter returns false.
    /// </summary>
    private bool IsKnownEnglishToken(string token)
    {
        var start = 0;
        while (start < token.Length && !IsLatinCharacter(token[start]))
        {
            start++;
        }

        var end = token.Length - 1;
        while (end >= start && !IsLatinCharacter(token[end]))
        {
            end--;
        }

        if (start > end)
        {
            return false;
        }

        var core = token[start..(end + 1)];
        return core.All(IsLatinCharacter) &&
               IsEnglishDictionaryWord(core.ToLowerInvariant());
    }

    /// <summary>
    /// A word counts if the built-in list, an exact user entry or a catalog term matches it.
    /// </summary>
    private bool IsEnglishDictionaryWord(string word)
        => _lexiconStore.IsBuiltinWord(word, DetectedLanguage.English) ||
           _lexiconStore.IsUserExactMatch(word, DetectedLanguage.English) ||
           _lexiconStore.ContainsCatalogTerm(word, EntryLanguage.English);

    /// <summary>
    /// The Persian lookup uses the word as given, without case folding.
    /// </summary>
    private bool IsKnownPersianToken(string word)
        => _lexiconStore.IsBuiltinWord(word, DetectedLanguage.Persian) ||
           _lexiconStore.IsUserExactMatch(word, DetectedLanguage.Persian) ||
           _lexiconStore.ContainsCatalogTerm(word, EntryLanguage.Persian);

    /// <summary>
    /// Requires a letter from U+0600–U+06FF, so that block's digits and punctuation on their own do
    /// not count.
    /// </summary>
    private static bool ContainsPersianLetter(string text)
        => text.Any(static character => IsPersianCharacter(character) && char.IsLetter(character));

    private static bool IsPersianCharacter(char character)
        => character is >= '\u0600' and <= '\u06FF';

    /// <summary>
    /// Only ASCII letters qualify; accented Latin letters are not counted.
    /// </summary>
    private static bool IsLatinCharacter(char character)
        => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// Pairs the rewritten run, wrappers included, with the conversion of its core.
    /// </summary>
    private sealed record VisibleRunConversion(string Text, PersianConversion Conversion);
}
