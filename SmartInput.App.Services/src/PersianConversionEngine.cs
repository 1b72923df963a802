/*
 * Decides whether keys typed under an English layout, or text already on screen, should be
 * rewritten as the Persian text the same physical keys produce. Keyboard tokens enter through the
 * TryConvert and TryConvertWithProseCount overloads, which all funnel into the fullest overload.
 * That overload asks the translator for a digit candidate or for letter candidates and passes them
 * to TrySelectCandidate. Visible text is scanned into runs of mappable characters, and each run
 * goes through TryConvertVisibleRun and the same selector under the Forced trigger. The selector
 * typo-corrects, scores, gates, ranks and logs every candidate, using the lexicon store that it
 * shares with the typo corrector.
 */
using SmartInput.App.Services.Engines;
using SmartInput.Core.Detection;
using SmartInput.Core.Detection.Smart;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Models;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Layouts;
using System.Text;

namespace SmartInput.App.Services;

internal sealed class PersianConversionEngine : IPersianConversionEngine
{
    private readonly PhysicalKeyTranslator _translator;
    private readonly SmartDetectionEngine _detectionEngine;
    private readonly LexiconStore _lexiconStore;
    private readonly PersianTypoCorrector _typoCorrector;
    /// <summary>
    /// Used only by the visible-text scan, which checks each whitespace-delimited token against it
    /// before any character of that token can start a run.
    /// </summary>
    private readonly TechnicalPatternDetector _technicalPatterns = new();
    /// <summary>
    /// The Forced gate compares a candidate's detection target with this string, so a lone
    /// zero-width non-joiner converts even though it holds no letter.
    /// </summary>
    private static readonly string ZeroWidthNonJoinerText = "\u200c";

    public PersianConversionEngine(
        PhysicalKeyTranslator translator,
        SmartDetectionEngine detectionEngine,
        LexiconStore lexiconStore)
    {
        _translator = translator;
        _detectionEngine = detectionEngine;
        _lexiconStore = lexiconStore;
        // The typo corrector is built on the same lexicon store that the English and Persian
        // lookups below use, so both see the same user entries.
        _typoCorrector = new PersianTypoCorrector(lexiconStore);
    }

    /// <summary>
    /// This is the shortest entry point. It forwards everything to the prose-count overload, which
    /// leaves the English prose count null, discards the bilingual-context flag and assumes no
    /// opening bracket before the word.
    /// </summary>
    public bool TryConvert(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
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
        => TryConvertWithProseCount(
            token,
            sourceLayout,
            persianKeyboardLayout,
            settings,
            trigger,
            persianContextScore,
            allowSingleCharacterTarget,
            out conversion,
            allowUnknownPersianTarget,
            previousWordIsPersian,
            persianWordsInParagraph,
            englishWordsInParagraph,
            wordBeforePreviousIsPersian,
            previousWordText,
            allowPersianDigits);

    /// <summary>
    /// It forwards with the bilingual flag discarded and openingBracketBeforeWord set to false, so
    /// the trailing-bracket rule in selection always sees no bracket before the word.
    /// </summary>
    public bool TryConvertWithProseCount(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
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
        bool allowPersianDigits = false,
        int? englishProseWordsInParagraph = null)
        => TryConvertWithProseCount(
            token,
            sourceLayout,
            persianKeyboardLayout,
            settings,
            trigger,
            persianContextScore,
            allowSingleCharacterTarget,
            out conversion,
            out _,
            allowUnknownPersianTarget,
            previousWordIsPersian,
            persianWordsInParagraph,
            englishWordsInParagraph,
            wordBeforePreviousIsPersian,
            previousWordText,
            allowPersianDigits,
            englishProseWordsInParagraph,
            false);

    /// <summary>
    /// The interface's form with the bilingual-context flag: it implements that member, so a call
    /// through <see cref="IPersianConversionEngine"/> reports the flag. No opening bracket before
    /// the word is known here.
    /// </summary>
    public bool TryConvertWithProseCount(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion? conversion,
        out bool keptAsBilingualByContext,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0,
        bool wordBeforePreviousIsPersian = false,
        string? previousWordText = null,
        bool allowPersianDigits = false,
        int? englishProseWordsInParagraph = null)
        => TryConvertWithProseCount(
            token,
            sourceLayout,
            persianKeyboardLayout,
            settings,
            trigger,
            persianContextScore,
            allowSingleCharacterTarget,
            out conversion,
            out keptAsBilingualByContext,
            allowUnknownPersianTarget,
            previousWordIsPersian,
            persianWordsInParagraph,
            englishWordsInParagraph,
            wordBeforePreviousIsPersian,
            previousWordText,
            allowPersianDigits,
            englishProseWordsInParagraph,
            openingBracketBeforeWord: false);

    /// <summary>
    /// This full overload does the work for every other keyboard overload. It returns true only
    /// with a non-null conversion. A digit reading, when one is found, is decided alone, and the
    /// letter candidates are never examined in that call.
    /// </summary>
    public bool TryConvertWithProseCount(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion? conversion,
        out bool keptAsBilingualByContext,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0,
        bool wordBeforePreviousIsPersian = false,
        string? previousWordText = null,
        bool allowPersianDigits = false,
        int? englishProseWordsInParagraph = null,
        bool openingBracketBeforeWord = false)
    {
        // Both outputs are reset first because every early return below relies on them meaning
        // "nothing converted, not kept by context".
        conversion = null;
        keptAsBilingualByContext = false;

        // The digit path runs only when the caller allows Persian digits and the trigger is not
        // Manual. The translator is told whether the trigger is Automatic, so the candidate it
        // offers can differ by trigger.
        if (allowPersianDigits &&
            trigger != PersianConversionTrigger.Manual &&
            _translator.TryGetDigitCandidate(
                token,
                sourceLayout,
                persianKeyboardLayout,
                trigger == PersianConversionTrigger.Automatic,
                out var digitCandidate))
        {
            // Forced skips detection entirely and labels the result with the route
            // "PersianDigits".
            if (trigger == PersianConversionTrigger.Forced)
            {
                // Ctrl+Shift+E toggles the word the caret is closest to,
                // even the digits at its start (`۱۴۰۵میز` -> `1405میز`,
                // the follow-up press then returns it).
                conversion = new PersianConversion(
                    digitCandidate.Source,
                    digitCandidate.Target,
                    digitCandidate.DetectionSource,
                    digitCandidate.DetectionTarget,
                    "PersianDigits");
                return true;
            }

            // Any other trigger scores the single digit candidate. Passing allowPersianDigits as
            // true here also turns off typo correction inside the selector.
            return TrySelectCandidate(
                [digitCandidate],
                settings,
                trigger,
                persianContextScore,
                allowSingleCharacterTarget,
                out conversion,
                out keptAsBilingualByContext,
                allowUnknownPersianTarget,
                previousWordIsPersian,
                persianWordsInParagraph,
                englishWordsInParagraph,
                wordBeforePreviousIsPersian,
                previousWordText,
                true,
                englishProseWordsInParagraph,
                false);
        }

        // A token with no Persian mapping returns false with conversion null and the bilingual
        // flag false.
        if (!_translator.TryGetCandidates(token, sourceLayout, persianKeyboardLayout, out var candidates))
        {
            DiagnosticLog.Write("Engine", $"Decision: keep as typed (no Persian mapping for {token.Count} key(s)).");
            return false;
        }

        // Letter candidates always pass allowPersianDigits as false, whatever the caller asked, so
        // typo correction can apply to them.
        return TrySelectCandidate(
            candidates,
            settings,
            trigger,
            persianContextScore,
            allowSingleCharacterTarget,
            out conversion,
            out keptAsBilingualByContext,
            allowUnknownPersianTarget,
            previousWordIsPersian,
            persianWordsInParagraph,
            englishWordsInParagraph,
            wordBeforePreviousIsPersian,
            previousWordText,
            false,
            englishProseWordsInParagraph,
            openingBracketBeforeWord);
    }

    /// <summary>
    /// This form returns only the rewritten string. It is null whenever the detailed form finds
    /// nothing to convert.
    /// </summary>
    public string? ConvertEnglishVisibleText(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
        => ConvertEnglishVisibleTextWithDetails(
            text,
            persianKeyboardLayout,
            settings,
            protectKnownEnglish)?.Text;

    /// <summary>
    /// The method returns the whole text with each converted run replaced, plus one
    /// PersianConversion per converted run in text order. It returns null for null or blank text,
    /// or when no run converts, so a non-null result always means at least one change.
    /// </summary>
    public VisibleTextConversionResult? ConvertEnglishVisibleTextWithDetails(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The builder is created only at the first converted run, together with a copy of all text
        // before that run. Until then nothing is appended, so text that converts nowhere costs no
        // copy and yields null.
        StringBuilder? builder = null;
        List<PersianConversion>? runs = null;
        // A runStart of -1 means no run is open. Otherwise it holds the index of the run's first
        // character.
        var runStart = -1;
        // Characters that follow a converted run in the same token have their punctuation
        // localized. Whitespace resets this.
        var previousTokenWasConverted = false;
        var localizedPunctuation = default(char);

        // The loop goes one step past the last character so that a run reaching the end of the
        // text is still flushed before the break.
        for (var index = 0; index <= text.Length; index++)
        {
            // Only at the start of a whitespace-delimited token, and only when no run is open, is
            // the whole token checked for a protected technical pattern.
            if (index < text.Length && runStart < 0)
            {
                var startsToken = index == 0 || char.IsWhiteSpace(text[index - 1]);
                if (startsToken)
                {
                    var tokenEnd = index;
                    while (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd]))
                        tokenEnd++;

                    var token = text[index..tokenEnd];
                    if (_technicalPatterns.IsSourceProtectionPattern(token))
                    {
                        builder?.Append(token);
                        // A protected token is copied verbatim, or later covered by the prefix
                        // copy when the builder does not exist yet. Index jumps to the token's
                        // last character so that the loop's increment lands on the whitespace
                        // after it.
                        index = tokenEnd - 1;
                        previousTokenWasConverted = false;
                        continue;
                    }
                }
            }

            // A character extends a run when it is an ASCII letter, when the translator can map it
            // for this layout, or, with typo correction on, when it is a Persian letter. A single
            // run can therefore mix Latin and Persian characters.
            var startsEnglishRun = index < text.Length &&
                (IsEnglishPhysicalKeyWordCharacter(text[index], persianKeyboardLayout) ||
                    (settings.CorrectPersianTypos &&
                     PersianTypoCorrector.IsPersianLetter(text[index])));

            if (startsEnglishRun)
            {
                // An open run keeps its original start; only the first qualifying character sets
                // it.
                runStart = runStart < 0 ? index : runStart;
                continue;
            }

            // Any character that cannot extend the run, or reaching the end, closes the open run
            // and tries to convert it.
            if (runStart >= 0)
            {
                var run = text[runStart..index];
                var converted = TryConvertVisibleRun(
                    run,
                    persianKeyboardLayout,
                    settings,
                    protectKnownEnglish);
                if (converted is not null)
                {
                    // The extra 8 characters of capacity leave room for converted text that comes
                    // out slightly longer than the source.
                    builder ??= new StringBuilder(text.Length + 8).Append(text, 0, runStart);
                    builder.Append(converted.Text);
                    runs ??= [];
                    runs.Add(converted.Conversion);
                    previousTokenWasConverted = true;
                }
                else
                {
                    // When the builder does not exist yet, a run that fails to convert is not
                    // lost. The prefix copy made at the first later conversion includes it.
                    builder?.Append(run);
                    previousTokenWasConverted = false;
                }

                runStart = -1;
            }

            if (index >= text.Length)
                break;

            var character = text[index];
            if (builder is not null)
            {
                // Only characters that did not join a run reach this point. Right after a
                // converted run they are passed through PersianPunctuation, so both marks in a
                // trailing pair such as "?!" are localized because no whitespace sits between
                // them.
                if (previousTokenWasConverted &&
                    PersianPunctuation.TryLocalize(character, out localizedPunctuation))
                {
                    builder.Append(localizedPunctuation);
                }
                else
                {
                    builder.Append(character);
                }
            }

            // Whitespace ends the token, so punctuation after a space keeps its original form.
            if (char.IsWhiteSpace(character))
                previousTokenWasConverted = false;
        }

        // The builder and the run list are always created together, on the first successful
        // conversion. Checking both yields a result only when something changed.
        return builder is not null && runs is not null
            ? new VisibleTextConversionResult(builder.ToString(), runs)
            : null;
    }

    /// <summary>
    /// The direction is chosen by majority. When U+0600–U+06FF characters outnumber ASCII letters,
    /// the translator toggles the text back. Otherwise, including a tie or a text with neither, the
    /// text is converted English-to-Persian with known English words unprotected. For example, four
    /// Persian letters and "ok" (4 against 2) goes back.
    /// </summary>
    public bool TryToggleVisibleText(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        out string converted)
    {
        converted = string.Empty;
        var persianCount = text.Count(IsPersianCharacter);
        var latinCount = text.Count(IsLatinCharacter);

        if (persianCount > latinCount)
            return _translator.TryToggleVisibleText(text, persianKeyboardLayout, out converted);

        converted = ConvertEnglishVisibleText(
            text,
            persianKeyboardLayout,
            settings,
            protectKnownEnglish: false) ?? string.Empty;
        // A null from the English-to-Persian path becomes an empty string, so success means some
        // run actually converted.
        return converted.Length > 0;
    }

    /// <summary>
    /// Pairs the run's rewritten text, wrappers included, with the conversion of its core alone,
    /// whose Source and Target exclude the wrappers.
    /// </summary>
    private sealed record VisibleRunConversion(string Text, PersianConversion Conversion);

    /// <summary>
    /// Converts one visible run by stripping a single bracket or quote pair, converting the core
    /// and putting the pair back. Known English words are left alone only when the caller asks for
    /// protection. Other cores are chosen under the Forced trigger with no context score and single
    /// characters allowed, so only a Persian letter or ZWNJ in the target is needed to pass.
    /// </summary>
    private VisibleRunConversion? TryConvertVisibleRun(
        string source,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
    {
        var (leading, core, trailing) = SplitPairedWrappers(source);
        // The all-Persian check comes before the English protection, so typo correction of Persian
        // runs happens even when protectKnownEnglish is true.
        if (settings.CorrectPersianTypos && core.Length > 0 &&
            core.All(PersianTypoCorrector.IsPersianLetter))
        {
            // A run made only of Persian letters is typo-corrected,
            // never re-mapped through the keyboard layout.
            return _typoCorrector.TryCorrect(core, out var corrected)
                ? new VisibleRunConversion(
                    leading + corrected + trailing,
                    new PersianConversion(
                        core,
                        corrected,
                        core,
                        corrected,
                        Route: null))
                : null;
        }

        if (protectKnownEnglish && IsKnownEnglishToken(core))
            return null;

        if (!_translator.TryGetVisibleCandidates(core, persianKeyboardLayout, out var candidates) ||
            !TrySelectCandidate(
                candidates,
                settings,
                PersianConversionTrigger.Forced,
                persianContextScore: 0,
                allowSingleCharacterTarget: true,
                out var conversion,
                out _))
        {
            // A core with no visible mapping, or none of whose candidates passes the Forced gate,
            // leaves the run unchanged.
            return null;
        }

        // The conversion is non-null here because TrySelectCandidate returned true.
        return new VisibleRunConversion(leading + conversion!.Target + trailing, conversion);
    }

    /// <summary>
    /// Strips only [..] or '..' pairs, and only when at least one character lies inside. For
    /// example, "[abc]" gives ("[", "abc", "]"), while "[]" or "[abc" is returned whole as the
    /// core.
    /// </summary>
    private static (string Leading, string Core, string Trailing) SplitPairedWrappers(
        string token)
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
    /// Picks the best allowed candidate. Each candidate is first typo-corrected, then scored by the
    /// detection engine, gated by the trigger and by the trailing-bracket rule, and finally ranked.
    /// Every candidate and the final decision are logged. When none is allowed, the bilingual flag
    /// reports whether any candidate was kept by context.
    /// </summary>
    private bool TrySelectCandidate(
        IReadOnlyList<PhysicalTranslationCandidate> candidates,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion? conversion,
        out bool keptAsBilingualByContext,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0,
        bool wordBeforePreviousIsPersian = false,
        string? previousWordText = null,
        bool allowPersianDigits = false,
        int? englishProseWordsInParagraph = null,
        bool openingBracketBeforeWord = false)
    {
        conversion = null;
        keptAsBilingualByContext = false;
        // These flags are combined with OR across all candidates but reported only when no
        // candidate wins.
        var contextSuppressed = false;
        PhysicalTranslationCandidate? best = null;
        // The extreme starting values let the first allowed candidate beat the empty incumbent
        // under either ranking order.
        var bestMargin = int.MinValue;
        var bestTargetScore = int.MinValue;
        var bestDetectionTargetLength = int.MinValue;
        var bestPunctuationKeyCount = int.MinValue;
        var bestPreservedWrapper = false;
        // We prefer a conversion that keeps a wrapper around it intact
        // (`('عرضه')` over `'عرض'` rendered as punctuation).
        var bestLetterKeysKeptAsPunctuation = int.MaxValue;
        string? bestRoute = null;

        foreach (var candidate in candidates)
        {
            var candidateForDetection = candidate;
            // Typo correction is skipped for digit candidates and when the detection source is
            // itself dictionary English.
            if (settings.CorrectPersianTypos &&
                !allowPersianDigits &&
                !IsKnownEnglishToken(candidate.DetectionSource) &&
                _typoCorrector.TryCorrect(candidate.DetectionTarget, out var typoCorrected))
            {
                // The corrected word replaces the first ordinal occurrence of the detection target
                // inside Target, keeping any characters around it. For example, Target "(xyz)"
                // with detection target "xyz" corrected to "xwz" becomes "(xwz)". If the detection
                // target is not found, the candidate is left as it was.
                var typoIndex = candidate.Target.IndexOf(candidate.DetectionTarget, StringComparison.Ordinal);
                if (typoIndex >= 0)
                {
                    // The corrected copy is what gets scored and, if it wins, returned, so the
                    // correction becomes part of the output.
                    candidateForDetection = candidate with
                    {
                        Target = candidate.Target[..typoIndex] +
                                 typoCorrected +
                                 candidate.Target[(typoIndex + candidate.DetectionTarget.Length)..],
                        DetectionTarget = typoCorrected
                    };
                }
            }

            // The source is always declared English, and the Automatic flag tells detection to
            // apply its automatic thresholds.
            var detection = _detectionEngine.Evaluate(new DetectionRequest(
                candidateForDetection.DetectionSource,
                candidateForDetection.DetectionTarget,
                trigger == PersianConversionTrigger.Automatic,
                DetectedLanguage.English,
                settings,
                candidateForDetection.ProtectionSource,
                persianContextScore,
                allowSingleCharacterTarget,
                allowUnknownPersianTarget,
                previousWordIsPersian,
                persianWordsInParagraph,
                englishWordsInParagraph,
                wordBeforePreviousIsPersian,
                previousWordText,
                allowPersianDigits,
                englishProseWordsInParagraph));

            // Keyboard triggers are stricter than the detection engine: "Automatic" corrects only
            // singles at the configured threshold, and blocking rules that merely WARN a user
            // who asked for a manual correction (long ASCII, underscore, technical words) must
            // not veto an EXPLICIT Ctrl+Shift+E/T, which already skips every prose/mixed gate.
            var triggerAllowed = trigger switch
            {
                PersianConversionTrigger.Automatic =>
                    // On the keyboard-evidence route only a target whose letters
                    // within its wrappers are all Persian converts, so a
                    // key-derived punctuation variant stays as typed.
                    detection.ShouldAutoCorrect &&
                    (detection.Route != "KeyboardEvidence" ||
                     IsPersianWordWithinWrappers(candidateForDetection.Target)),
                PersianConversionTrigger.Manual =>
                    // Manual follows the detection engine's manual verdict; a
                    // source that starts uppercase must also pass the manual policy.
                    detection.ShouldAllowManualCorrection &&
                    ContainsPersianLetter(candidateForDetection.DetectionTarget) &&
                    IsAllowedByManualPolicy(candidateForDetection),
                // A deliberate convert-it-back request converts whenever the
                // target holds a Persian letter or is a lone ZWNJ.
                PersianConversionTrigger.Forced =>
                    ContainsPersianLetter(candidateForDetection.DetectionTarget) ||
                    candidateForDetection.DetectionTarget == ZeroWidthNonJoinerText,
                _ => false
            };

            // This later veto applies only to Automatic conversions with the setting on. A
            // candidate is refused only when it would leave a trailing key as an unmatched bracket
            // and some other candidate reads the whole source as one Persian word. Other
            // candidates can still win.
            if (triggerAllowed &&
                trigger == PersianConversionTrigger.Automatic &&
                settings.UnmatchedTrailingBracketNeverSplitsAWord &&
                // Detection pass over the whole candidate (dev 324); never
                // cached: its verdict depends on the preceding bracket.
                TrailingBracketPolicy.IsUnmatchedTrailingBracketSplit(
                    candidateForDetection.Source, candidateForDetection.Target,
                    candidateForDetection.DetectionSource,
                    openingBracketBeforeWord) &&
                HasWholePersianReading(candidates, candidateForDetection.Source))
            {
                triggerAllowed = false;
                DiagnosticLog.Write(
                    "Engine",
                    $"Candidate '{candidateForDetection.Target}' refused: its trailing " +
                    $"'{candidateForDetection.Source[^1]}' would stay a bracket with no " +
                    "'[' in the word or before it, while the keys read as " +
                    "one Persian word " +
                    "(Correction.UnmatchedTrailingBracketNeverSplitsAWord).");
            }

            // The bilingual flag is collected from every candidate, allowed or not.
            contextSuppressed |= detection.KeptAsBilingualByContext;
            // The margin is the target score minus the source score. For example, a target score
            // of 80 and a source score of 30 give 50.
            var margin = detection.TargetScore - detection.SourceScore;
            var detectionTargetLength = candidateForDetection.DetectionTarget.Length;
            // The result is 0, 1 or 2, depending on whether the first and last punctuation
            // characters survive unchanged.
            var punctuationKeyCount = CountPreservedEdgePunctuation(
                candidateForDetection.Source,
                candidateForDetection.Target);
            var preservedWrapper = PreservesPairedWrapper(candidateForDetection.Source, candidateForDetection.Target);
            // Refused candidates are logged too, with Allowed=False, so the log shows every
            // reading that was considered.
            DiagnosticLog.Write(
                "Engine",
                $"Conversion candidate Source='{candidateForDetection.Source}' " +
                $"DetectionSource='{candidateForDetection.DetectionSource}' Target='{candidateForDetection.Target}' " +
                $"Trigger={trigger} SourceScore={detection.SourceScore} " +
                $"TargetScore={detection.TargetScore} Blocked={detection.BlockingRuleMatched} " +
                $"Reason='{detection.BlockingReason}' Allowed={triggerAllowed} Route={detection.Route} " +
                $"Context={persianContextScore} " +
                $"KeyboardEvidence={detection.KeyboardEvidence} " +
                $"EnglishTypo={detection.EnglishTypoEvidence} " +
                $"EnglishTypoShape={detection.EnglishTypoShape ?? "none"} " +
                $"RequiredMargin={detection.RequiredMargin} " +
                $"ShortWordAllowed={detection.ShortWordAllowed} " +
                $"DerivedForm={detection.DerivedForm} " +
                $"WordForms={settings.WordFormRecognition} " +
                $"Lexical={DescribeLexicalSource(candidateForDetection.DetectionTarget)} " +
                $"PunctKeys={PunctuationKeyWordPolicy.Describe(candidateForDetection.DetectionSource, candidateForDetection.DetectionTarget)} " +
                $"PrevWordPersian={previousWordIsPersian} " +
                $"ParagraphPersian={persianWordsInParagraph} " +
                $"ParagraphEnglish={englishWordsInParagraph} " +
                $"ParagraphEnglishProse={(englishProseWordsInParagraph?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-")}.");

            var letterKeysKeptAsPunctuation =
                CountLetterKeysKeptAsPunctuation(candidateForDetection);

            // There are two ranking orders. Non-Automatic triggers prefer, in turn, a kept paired
            // wrapper, a higher target score, a longer detection target, a larger margin and more
            // kept edge punctuation. Automatic prefers fewer letter keys kept as punctuation, then
            // a larger margin, a higher target score and a longer detection target. Every test is
            // strict, so a full tie keeps the earlier candidate. For example, in Automatic mode a
            // candidate with 0 kept keys and margin 10 beats one with 1 kept key and margin 40.
            bool isBetter(PhysicalTranslationCandidate? incumbent, int incumbentMargin, int incumbentTargetScore,
                int incumbentDetectionTargetLength, int incumbentPunctuationKeyCount,
                bool incumbentPreservedWrapper, int incumbentLettersKeptAsPunctuation) =>
                trigger != PersianConversionTrigger.Automatic
                    ? (preservedWrapper && !incumbentPreservedWrapper) ||
                      (preservedWrapper == incumbentPreservedWrapper &&
                       (detection.TargetScore > incumbentTargetScore ||
                        (detection.TargetScore == incumbentTargetScore &&
                         (detectionTargetLength > incumbentDetectionTargetLength ||
                          (detectionTargetLength == incumbentDetectionTargetLength &&
                           (margin > incumbentMargin ||
                            (margin == incumbentMargin &&
                             punctuationKeyCount > incumbentPunctuationKeyCount)))))))
                    : letterKeysKeptAsPunctuation < incumbentLettersKeptAsPunctuation ||
                      (letterKeysKeptAsPunctuation == incumbentLettersKeptAsPunctuation &&
                       (margin > incumbentMargin ||
                        (margin == incumbentMargin &&
                         (detection.TargetScore > incumbentTargetScore ||
                          (detection.TargetScore == incumbentTargetScore &&
                           detectionTargetLength > incumbentDetectionTargetLength)))));

            // Only allowed candidates are compared. The incumbent parameter itself is not
            // consulted, only its stored scores.
            if (triggerAllowed && isBetter(best, bestMargin, bestTargetScore,
                    bestDetectionTargetLength, bestPunctuationKeyCount, bestPreservedWrapper,
                    bestLetterKeysKeptAsPunctuation))
            {
                best = candidateForDetection;
                bestMargin = margin;
                bestTargetScore = detection.TargetScore;
                bestDetectionTargetLength = detectionTargetLength;
                bestPunctuationKeyCount = punctuationKeyCount;
                bestLetterKeysKeptAsPunctuation = letterKeysKeptAsPunctuation;
                bestPreservedWrapper = preservedWrapper;
                bestRoute = detection.Route;
            }
        }

        if (best is null)
        {
            // The flag is set only on failure. A successful conversion always reports false.
            keptAsBilingualByContext = contextSuppressed;
            DiagnosticLog.Write(
                "Engine",
                $"Decision: keep as typed ({candidates.Count} candidate(s), none allowed" +
                $"{(contextSuppressed ? "; kept by Contextual priority for want of Persian context" : string.Empty)}).");
            return false;
        }

        DiagnosticLog.Write(
            "Engine",
            $"Decision: convert '{best.Source}' -> '{best.Target}' (route {bestRoute}, margin {bestMargin}, target score {bestTargetScore}).");

        // The route recorded is the one from the winning candidate's own detection result.
        conversion = new PersianConversion(
            best.Source,
            best.Target,
            best.DetectionSource,
            best.DetectionTarget,
            bestRoute);
        return true;
    }

    /// <summary>
    /// This is true when some candidate maps the entire source, with no key excluded from
    /// detection, onto at least two characters that are all Arabic-block letters or ZWNJ. For
    /// example, a reading that keeps the last key as "]" does not count.
    /// </summary>
    private static bool HasWholePersianReading(
        IReadOnlyList<PhysicalTranslationCandidate> candidates,
        string source)
    {
        foreach (var candidate in candidates)
        {
            if (string.Equals(candidate.Source, source, StringComparison.Ordinal) &&
                string.Equals(candidate.DetectionSource, source, StringComparison.Ordinal) &&
                candidate.Target.Length >= 2 &&
                candidate.Target.All(ch => ch == '\u200c' || (ch >= '\u0600' && ch <= '\u06ff' && char.IsLetter(ch))))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool IsPersianWordWithinWrappers(string target)
    {
        // Non-letters at both ends are wrappers; what lies between them must
        // be at least two characters, all Persian letters or ZWNJ.
        var start = 0;
        var end = target.Length;
        while (start < end && !char.IsLetter(target[start])) start++;
        while (end > start && !char.IsLetter(target[end - 1])) end--;
        // For example, a single Persian letter inside parentheses fails here. Leading or trailing
        // non-letters, such as Arabic-block digits, are trimmed as wrappers before the count.
        if (end - start < 2)
            return false;
        for (var index = start; index < end; index++)
        {
            var ch = target[index];
            if (ch == '\u200c')
                continue;
            // A non-Persian letter inside the trimmed span, such as an ASCII letter, rejects the
            // whole target.
            if (ch is < '\u0600' or > '\u06FF' || !char.IsLetter(ch))
                return false;
        }

        return true;
    }

    private bool IsAllowedByManualPolicy(PhysicalTranslationCandidate candidate)
    {
        // Sources that do not start with a capital need no further manual check.
        if (!SmartDetectionEngine.StartsWithCapitalLetter(candidate.Source))
        {
            return true;
        }

        // The dictionary check uses the full source, trimmed of non-Latin edges, so a capitalized
        // English word such as "Hello" is never manually converted.
        if (IsKnownEnglishToken(candidate.Source))
        {
            return false;
        }

        // Only a key sequence that the physical layout says maps to a
        // non-ASCII (Persian) character counts as a deliberate shifted-key
        // request; modifiers such as Ctrl+Shift never produce one, so the
        // physical evidence also covers shortcut-style manual toggles of
        // uppercase acronyms (`SMS` -> `ص‌فص`). Without that evidence a
        // capitalised source is an uppercase word a prose writer typed on
        // purpose (`JK` -> `قک`, dev 218/229), and a known English word is
        // likewise never converted from uppercase.
        return candidate.StartsWithShiftedPersianLetter && IsKnownPersianToken(candidate.DetectionTarget);
    }

    /// <summary>
    /// A character belongs to a convertible run if it is an ASCII letter or any character the
    /// translator reports it can map under this Persian layout.
    /// </summary>
    private bool IsEnglishPhysicalKeyWordCharacter(char character, PersianKeyboardLayout persianKeyboardLayout)
        => IsLatinCharacter(character) ||
            _translator.CanMapEnglishCharacter(character, persianKeyboardLayout);

    /// <summary>
    /// This counts the positions where one of ' , ; [ ] in the source did not become a Persian
    /// letter in the target. Positions are compared only when source and target have the same
    /// length; otherwise the count is 0. For example, source "x]" with target "ی]" counts 1. Lower
    /// is better in Automatic ranking.
    /// </summary>
    private static int CountLetterKeysKeptAsPunctuation(PhysicalTranslationCandidate candidate)
    {
        if (candidate.Source.Length != candidate.Target.Length)
            return 0;

        var count = 0;
        for (var index = 0; index < candidate.Source.Length; index++)
        {
            switch (candidate.Source[index])
            {
                case '\'' or ',' or ';' or '[' or ']':
                    if (!IsPersianCharacter(candidate.Target[index]) ||
                        !char.IsLetter(candidate.Target[index]))
                    {
                        count++;
                    }

                    break;
            }
        }

        return count;
    }

    private static int CountPreservedEdgePunctuation(string source, string target)
    {
        var count = 0;
        // A one-character source is checked only at its start, because the end test needs length
        // above 1.
        if (source.Length > 0 && target.Length > 0 && char.IsPunctuation(source[0]) && source[0] == target[0])
            count++;
        if (source.Length > 1 && target.Length > 1 && char.IsPunctuation(source[^1]) && source[^1] == target[^1])
            count++;

        return count;
    }

    /// <summary>
    /// This is true when the same bracket or quote pair sits at both ends of source and target,
    /// with at least one character between. It covers more pairs than SplitPairedWrappers: (), {},
    /// &lt;&gt; and double quotes as well.
    /// </summary>
    private static bool PreservesPairedWrapper(string source, string target)
    {
        if (source.Length < 3 || target.Length < 3 || source[0] != target[0] || source[^1] != target[^1])
            return false;

        return (source[0], source[^1]) is ('[' , ']') or ('(' , ')') or ('{', '}') or ('<', '>') or ('\'', '\'') or ('"', '"');
    }

    /// <summary>
    /// Non-Latin characters are trimmed from both ends, and what remains must be only ASCII
    /// letters. It is looked up lowercased in the built-in, user and catalog English lists. For
    /// example, "(Hello)" looks up "hello", "don't" fails on its apostrophe, and a token with no
    /// ASCII letter returns false.
    /// </summary>
    private bool IsKnownEnglishToken(string token)
    {
        var start = 0;
        while (start < token.Length && !IsLatinCharacter(token[start])) start++;
        var end = token.Length - 1;
        while (end >= start && !IsLatinCharacter(token[end])) end--;
        if (start > end)
            return false;

        var core = token[start..(end + 1)];
        return core.All(IsLatinCharacter) && IsEnglishDictionaryWord(core.ToLowerInvariant());
    }

    private bool IsEnglishDictionaryWord(string word)
        => _lexiconStore.IsBuiltinWord(word, DetectedLanguage.English) ||
           _lexiconStore.IsUserExactMatch(word, DetectedLanguage.English) ||
           _lexiconStore.ContainsCatalogTerm(word, EntryLanguage.English);

    /// <summary>
    /// This feeds only the diagnostic log, with precedence user, then addition, then builtin.
    /// Catalog terms are not reported.
    /// </summary>
    private string DescribeLexicalSource(string target)
    {
        if (_lexiconStore.IsUserExactMatch(target, DetectedLanguage.Persian))
            return "user";

        if (_lexiconStore.IsCommonPersianAddition(target))
            return "addition";

        return _lexiconStore.IsBuiltinWord(target, DetectedLanguage.Persian) ? "builtin" : "none";
    }

    /// <summary>
    /// Used only by the manual policy for capitalized sources. Unlike the log description, it also
    /// consults catalog terms.
    /// </summary>
    private bool IsKnownPersianToken(string word)
        => _lexiconStore.IsBuiltinWord(word, DetectedLanguage.Persian) ||
           _lexiconStore.IsUserExactMatch(word, DetectedLanguage.Persian) ||
           _lexiconStore.ContainsCatalogTerm(word, EntryLanguage.Persian);

    /// <summary>
    /// Only letters count, so Arabic-block digits or punctuation alone do not make a target
    /// Persian.
    /// </summary>
    private static bool ContainsPersianLetter(string text)
        => text.Any(character => IsPersianCharacter(character) && char.IsLetter(character));

    /// <summary>
    /// This covers the whole U+0600–U+06FF block, including its digits and punctuation, but not
    /// ZWNJ (U+200C).
    /// </summary>
    private static bool IsPersianCharacter(char character)
        => character is >= '\u0600' and <= '\u06ff';

    /// <summary>
    /// Only ASCII letters count, so accented Latin letters neither start runs through this test nor
    /// tip the toggle direction.
    /// </summary>
    private static bool IsLatinCharacter(char character)
        => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
