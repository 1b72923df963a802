/*
 * Turns text typed on English key positions into Persian. It handles two kinds of input: a
 * buffered keystroke token, and text that is already visible. For a token, the translator first
 * offers a Persian-digit candidate when allowed, and otherwise letter candidates.
 * TrySelectCandidate then puts each candidate through optional typo correction, the
 * SmartDetectionEngine score, a gate that depends on the trigger and a ranking that also depends
 * on the trigger, and returns the winner as a PersianConversion. For visible text,
 * ConvertEnglishVisibleTextWithDetails splits the string into runs of mappable characters and
 * sends each run through TryConvertVisibleRun with the Forced trigger. It also localizes
 * punctuation that directly follows converted text.
 */
using System.Text;
using SmartInput.Core.Detection;
using SmartInput.Core.Detection.Smart;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Models;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Layouts;
using SmartInput.App.Services.Engines;

namespace SmartInput.App.Services;

internal sealed class PersianConversionEngine : IPersianConversionEngine
{
    private readonly PhysicalKeyTranslator _translator;
    private readonly SmartDetectionEngine _detectionEngine;
    private readonly LexiconStore _lexiconStore;
    private readonly PersianTypoCorrector _typoCorrector;
    /// <summary>
    /// Used only by the visible-text scan, to leave whole words that match a protection pattern
    /// untouched.
    /// </summary>
    private readonly TechnicalPatternDetector _technicalPatterns = new();

    public PersianConversionEngine(PhysicalKeyTranslator translator, SmartDetectionEngine detectionEngine, LexiconStore lexiconStore)
    {
        _translator = translator;
        _detectionEngine = detectionEngine;
        _lexiconStore = lexiconStore;
        // The corrector is built on the same lexicon store the engine queries, so user and catalog
        // words affect both detection logging and typo repair.
        _typoCorrector = new PersianTypoCorrector(lexiconStore);
    }

    /// <summary>
    /// Forwards with englishProseWordsInParagraph left null, which the candidate log prints as "-".
    /// </summary>
    public bool TryConvert(BufferedToken token,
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
                           bool allowPersianDigits = false) =>
        TryConvertWithProseCount(token, sourceLayout, persianKeyboardLayout, settings, trigger,
            persianContextScore, allowSingleCharacterTarget, out conversion,
            allowUnknownPersianTarget, previousWordIsPersian, persianWordsInParagraph,
            englishWordsInParagraph, wordBeforePreviousIsPersian, previousWordText,
            allowPersianDigits);

    /// <summary>
    /// Discards the keptAsBilingualByContext result for callers that only need the conversion.
    /// </summary>
    public bool TryConvertWithProseCount(BufferedToken token,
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
                                         int? englishProseWordsInParagraph = null) =>
        TryConvertWithProseCount(token, sourceLayout, persianKeyboardLayout, settings, trigger,
            persianContextScore, allowSingleCharacterTarget, out conversion, out _,
            allowUnknownPersianTarget, previousWordIsPersian, persianWordsInParagraph,
            englishWordsInParagraph, wordBeforePreviousIsPersian, previousWordText,
            allowPersianDigits, englishProseWordsInParagraph);

    /// <summary>
    /// Tries the digit path first, then the letter candidates. When a digit candidate exists,
    /// letter candidates are never produced for this token.
    /// </summary>
    public bool TryConvertWithProseCount(BufferedToken token,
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
    {
        // Both outputs are cleared up front so every false return leaves them null and false,
        // unless TrySelectCandidate sets the context flag.
        conversion = null;
        keptAsBilingualByContext = false;

        // Manual corrections never take the digit path. The translator is told whether the trigger
        // is Automatic.
        if (allowPersianDigits &&
            trigger != PersianConversionTrigger.Manual &&
            _translator.TryGetDigitCandidate(
                token,
                sourceLayout,
                persianKeyboardLayout,
                trigger == PersianConversionTrigger.Automatic,
                out var digitCandidate))
        {
            // A Forced digit conversion skips detection entirely and is labelled with the route
            // "PersianDigits".
            if (trigger == PersianConversionTrigger.Forced)
            {
                conversion = new PersianConversion(
                    digitCandidate.Source, digitCandidate.Target,
                    digitCandidate.DetectionSource, digitCandidate.DetectionTarget,
                    "PersianDigits");
                return true;
            }

            // Non-Forced digit candidates still go through scoring. Passing allowPersianDigits:
            // true also turns off typo correction for this single candidate.
            return TrySelectCandidate(
                [digitCandidate], settings, trigger, persianContextScore,
                allowSingleCharacterTarget, out conversion, out keptAsBilingualByContext,
                allowUnknownPersianTarget, previousWordIsPersian,
                persianWordsInParagraph, englishWordsInParagraph,
                wordBeforePreviousIsPersian, previousWordText,
                allowPersianDigits: true,
                englishProseWordsInParagraph: englishProseWordsInParagraph);
        }

        // With no keyboard mapping at all there is nothing to score, so the token is kept as
        // typed.
        if (!_translator.TryGetCandidates(
            token,
            sourceLayout,
            persianKeyboardLayout,
            out var candidates))
        {
            DiagnosticLog.Write("Engine", $"Decision: keep as typed (no Persian mapping for {token.Count} key(s)).");
            return false;
        }

        // allowPersianDigits is left at its default of false here, so typo correction may rewrite
        // letter candidates.
        return TrySelectCandidate(candidates,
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
            englishProseWordsInParagraph: englishProseWordsInParagraph);
    }

    /// <summary>
    /// Thin wrapper that drops the list of individual conversions and returns only the rewritten
    /// string, or null when nothing changed.
    /// </summary>
    public string? ConvertEnglishVisibleText(string text,
                                             PersianKeyboardLayout persianKeyboardLayout,
                                             CorrectionSettings settings,
                                             bool protectKnownEnglish)
    {
        return ConvertEnglishVisibleTextWithDetails(
            text,
            persianKeyboardLayout,
            settings,
            protectKnownEnglish)?.Text;
    }

    public VisibleTextConversionResult? ConvertEnglishVisibleTextWithDetails(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
    {
        // Null, empty or whitespace-only text yields null, the same result as text in which no run
        // converted.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The builder is created lazily on the first converted run. Until then nothing is copied,
        // so text with no conversion costs no allocation and returns null.
        StringBuilder? builder = null;
        List<PersianConversion>? conversions = null;
        // runStart is -1 while no run is open; otherwise it is the index where the current run of
        // convertible characters began.
        var runStart = -1;
        // True from a converted run until the next whitespace, so that punctuation glued to the
        // converted word is localized as well.
        var convertingTypedContinuation = false;
        var localized = default(char);
        // The loop runs to index == text.Length inclusive so that a run reaching the end of the
        // text is still flushed at that sentinel index.
        for (var index = 0; index <= text.Length; index++)
        {
            // At the first character of each whitespace-delimited word, the whole word is tested
            // against the protection patterns.
            if (index < text.Length && runStart < 0 &&
                (index == 0 || char.IsWhiteSpace(text[index - 1])))
            {
                var wordEnd = index;
                while (wordEnd < text.Length && !char.IsWhiteSpace(text[wordEnd]))
                {
                    wordEnd++;
                }

                var word = text[index..wordEnd];
                // A protected word is appended verbatim and the index jumps to its last character,
                // so the loop increment lands on the following separator. If the builder does not
                // exist yet, the word is copied later as part of the prefix.
                if (_technicalPatterns.IsSourceProtectionPattern(word))
                {
                    builder?.Append(word);
                    index = wordEnd - 1;
                    convertingTypedContinuation = false;
                    continue;
                }
            }

            // Run characters are ASCII letters, any character the translator can map from an
            // English key, and Persian letters when typo correction is on. That last case lets
            // already-Persian words be typo-corrected in place.
            if (index < text.Length &&
                (IsEnglishPhysicalKeyWordCharacter(text[index], persianKeyboardLayout) ||
                 (settings.CorrectPersianTypos && PersianTypoCorrector.IsPersianLetter(text[index]))))
            {
                runStart = runStart < 0 ? index : runStart;
                continue;
            }

            // A non-run character or the end of the text closes the open run, which is then
            // converted or copied back unchanged.
            if (runStart >= 0)
            {
                var converted = TryConvertVisibleRun(
                    text[runStart..index],
                    persianKeyboardLayout,
                    settings,
                    protectKnownEnglish);
                if (converted == null)
                {
                    // A run that fails to convert is copied as typed. It also stops punctuation
                    // localization for the separators that follow.
                    builder?.Append(text[runStart..index]);
                    convertingTypedContinuation = false;
                }
                else
                {
                    // On the first conversion, everything before runStart is copied from the
                    // original text. That covers earlier unconverted runs, protected words and
                    // separators that were skipped while the builder was null. The capacity adds 8
                    // characters of slack.
                    builder ??= new StringBuilder(text.Length + 8).Append(text, 0, runStart);
                    builder.Append(converted.Text);
                    conversions ??= [];
                    conversions.Add(converted.Conversion);
                    convertingTypedContinuation = true;
                }

                runStart = -1;
            }

            if (index >= text.Length)
            {
                break;
            }

            var separator = text[index];
            // Separators are written only once the builder exists; earlier ones are already
            // included in the prefix copy.
            if (builder != null)
            {
                // Punctuation is localized only when it directly continues converted text. For
                // example, after a converted run, a comma is replaced when TryLocalize supplies a
                // Persian form, and is otherwise kept as is.
                builder.Append(
                    convertingTypedContinuation &&
                    PersianPunctuation.TryLocalize(separator, ref localized)
                        ? localized
                        : separator);
            }

            // Whitespace ends the word, so later punctuation is not localized until another run
            // converts.
            if (char.IsWhiteSpace(separator))
            {
                convertingTypedContinuation = false;
            }
        }

        // Both objects are created together on the first conversion, so null here means no run
        // converted.
        return builder != null && conversions != null
            ? new VisibleTextConversionResult(builder.ToString(), conversions)
            : null;
    }

    public bool TryToggleVisibleText(string text,
                                     PersianKeyboardLayout persianKeyboardLayout,
                                     CorrectionSettings settings,
                                     out string converted)
    {
        converted = string.Empty;
        // Counts characters in the U+0600–U+06FF block against ASCII letters. For example, "salam"
        // gives 0 against 5, so it goes to the English-to-Persian path, and so do ties.
        var persianLetters = text.Count(IsPersianCharacter);
        var latinLetters = text.Count(IsLatinCharacter);
        if (persianLetters > latinLetters)
        {
            // With a Persian majority, the translator maps the characters back to their English
            // key positions.
            return _translator.TryToggleVisibleText(text, persianKeyboardLayout, out converted);
        }

        // Known English words are not protected here, so an explicit toggle converts every
        // mappable run. An empty result is reported as failure.
        converted = ConvertEnglishVisibleText(text, persianKeyboardLayout, settings, false) ?? string.Empty;
        return converted.Length > 0;
    }

    private VisibleRunConversion? TryConvertVisibleRun(
        string source,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish)
    {
        // At most one surrounding [ ] or ' ' pair is set aside so that the core is judged without
        // it. The pair is reattached to whatever result is produced.
        var (leadingPunctuation, core, trailingPunctuation) = SplitPairedWrappers(source);
        // A core made entirely of Persian letters is only typo-corrected, never
        // keyboard-translated. If the corrector finds no repair, the run stays unchanged.
        if (settings.CorrectPersianTypos &&
            core.Length > 0 &&
            core.All(PersianTypoCorrector.IsPersianLetter))
        {
            return _typoCorrector.TryCorrect(core, out var typoRepair)
                ? new VisibleRunConversion(
                    leadingPunctuation + typoRepair + trailingPunctuation,
                    new PersianConversion(core, typoRepair, core, typoRepair))
                : null;
        }
        // When protection is requested, a core that is a known English word, after trimming
        // non-Latin edges, is left alone.
        if (protectKnownEnglish && IsKnownEnglishToken(core))
        {
            return null;
        }

        // Visible text is scored with the Forced trigger and a context score of 0, and
        // single-character targets are allowed. Under Forced, any candidate whose detection target
        // contains a Persian letter, or is exactly a zero-width non-joiner, passes the gate.
        if (!_translator.TryGetVisibleCandidates(
                core,
                persianKeyboardLayout,
                out var candidates) ||
            !TrySelectCandidate(candidates,
                                settings,
                                PersianConversionTrigger.Forced,
                                0,
                                allowSingleCharacterTarget: true,
                                out var conversion,
                                out _) ||
            conversion == null)
        {
            return null;
        }

        return new VisibleRunConversion(
            leadingPunctuation + conversion.Target + trailingPunctuation,
            conversion);
    }

    /// <summary>
    /// The length check of 3 keeps the core non-empty. For example, "[hi]" gives ("[", "hi", "]"),
    /// while "''" or "[]" comes back unchanged with empty wrappers.
    /// </summary>
    private static (string LeadingPunctuation, string Core, string TrailingPunctuation) SplitPairedWrappers(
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
    /// Scores every candidate, keeps only those the trigger allows, and returns the best of them by
    /// the trigger's ranking. The route of the winner is kept as the conversion's route.
    /// </summary>
    private bool TrySelectCandidate(IReadOnlyList<PhysicalTranslationCandidate> candidates,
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
    {
        conversion = null;
        keptAsBilingualByContext = false;
        // Collected from every candidate, allowed or not, and reported to the caller only when
        // nothing is selected.
        var anyKeptByContextualPriority = false;

        // The extreme starting values ensure that the first allowed candidate outranks the empty
        // best, in practice, under either ranking.
        PhysicalTranslationCandidate? bestCandidate = null;
        var bestMargin = int.MinValue;
        var bestTargetScore = int.MinValue;
        var bestTargetLength = int.MinValue;
        var bestPreservedEdgePunctuation = int.MinValue;
        var bestPreservedPairedWrapper = false;
        var bestPunctuationKeys = int.MaxValue;
        string? bestRoute = null;

        foreach (var sourceCandidate in candidates)
        {
            var candidate = sourceCandidate;
            // Typo repair is skipped for digit candidates and when the English side is already a
            // dictionary word, so that real English is not turned into a corrected Persian word.
            if (settings.CorrectPersianTypos &&
                !allowPersianDigits &&
                !IsKnownEnglishToken(candidate.DetectionSource) &&
                _typoCorrector.TryCorrect(candidate.DetectionTarget, out var corrected))
            {
                // The corrected detection target is spliced into the full target at its first
                // occurrence. For example, Target "(abc)" with DetectionTarget "abc" corrected to
                // "abd" becomes "(abd)". If it is not found, the candidate is left entirely
                // unchanged.
                var detectionIndex =
                    candidate.Target.IndexOf(candidate.DetectionTarget, StringComparison.Ordinal);
                if (detectionIndex >= 0)
                {
                    candidate = candidate with
                    {
                        Target = string.Concat(
                            candidate.Target.AsSpan(0, detectionIndex),
                            corrected,
                            candidate.Target.AsSpan(detectionIndex + candidate.DetectionTarget.Length)),
                        DetectionTarget = corrected
                    };
                }
            }

            // The source side is always evaluated as English. The Automatic flag lets the
            // detection engine apply its automatic thresholds.
            var detection = _detectionEngine.Evaluate(new DetectionRequest(
                candidate.DetectionSource,
                candidate.DetectionTarget,
                trigger == PersianConversionTrigger.Automatic,
                DetectedLanguage.English,
                settings,
                ProtectionSourceText: candidate.ProtectionSource,
                PersianContextScore: persianContextScore,
                AllowSingleCharacterTarget: allowSingleCharacterTarget,
                AllowUnknownPersianTarget: allowUnknownPersianTarget,
                PreviousWordIsPersian: previousWordIsPersian,
                PersianWordsInParagraph: persianWordsInParagraph,
                EnglishWordsInParagraph: englishWordsInParagraph,
                WordBeforePreviousIsPersian: wordBeforePreviousIsPersian,
                PreviousWordText: previousWordText,
                AllowPersianDigits: allowPersianDigits,
                EnglishProseWordsInParagraph: englishProseWordsInParagraph));
            // Automatic needs ShouldAutoCorrect, and a KeyboardEvidence route also needs a pure
            // Persian word inside its wrappers. Manual needs manual permission, a Persian letter
            // and the capitalization policy. Forced needs only a Persian letter or a lone
            // zero-width non-joiner. Any other trigger value is never allowed.
            var allowed = trigger switch
            {
                PersianConversionTrigger.Automatic =>
                    detection.ShouldAutoCorrect &&
                    (detection.Route != "KeyboardEvidence" || IsPersianWordWithinWrappers(candidate.Target)),
                PersianConversionTrigger.Manual =>
                    detection.ShouldAllowManualCorrection &&
                    ContainsPersianLetter(candidate.DetectionTarget) &&
                    IsAllowedByManualPolicy(candidate),
                PersianConversionTrigger.Forced =>
                    ContainsPersianLetter(candidate.DetectionTarget) ||
                    candidate.DetectionTarget == ZeroWidthNonJoinerText,
                _ => false
            };
            anyKeptByContextualPriority |= detection.KeptAsBilingualByContext;
            // A positive margin means the Persian reading outscored the English one.
            var margin = detection.TargetScore - detection.SourceScore;
            var targetLength = candidate.DetectionTarget.Length;
            var preservedEdgePunctuation = CountPreservedEdgePunctuation(candidate.Source, candidate.Target);
            var preservedPairedWrapper = PreservesPairedWrapper(candidate.Source, candidate.Target);
            DiagnosticLog.Write(
                "Engine",
                $"Conversion candidate Source='{candidate.Source}' " +
                $"DetectionSource='{candidate.DetectionSource}' Target='{candidate.Target}' " +
                $"Trigger={trigger} SourceScore={detection.SourceScore} " +
                $"TargetScore={detection.TargetScore} Blocked={detection.BlockingRuleMatched} " +
                $"Reason='{detection.BlockingReason}' Allowed={allowed} Route={detection.Route} Context={persianContextScore} " +
                $"KeyboardEvidence={detection.KeyboardEvidence} EnglishTypo={detection.EnglishTypoEvidence} " +
                $"EnglishTypoShape={detection.EnglishTypoShape ?? "none"} " +
                $"RequiredMargin={detection.RequiredMargin} ShortWordAllowed={detection.ShortWordAllowed} " +
                $"DerivedForm={detection.DerivedForm} WordForms={settings.WordFormRecognition} " +
                $"Lexical={DescribeLexicalSource(candidate.DetectionTarget)} " +
                $"PunctKeys={PunctuationKeyWordPolicy.Describe(candidate.DetectionSource, candidate.DetectionTarget)} " +
                $"PrevWordPersian={previousWordIsPersian} ParagraphPersian={persianWordsInParagraph} " +
                $"ParagraphEnglish={englishWordsInParagraph} " +
                $"ParagraphEnglishProse={englishProseWordsInParagraph?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}.");
            // Computed for every trigger but used only by the Manual ranking.
            var punctuationKeys = CountLetterKeysKeptAsPunctuation(candidate);
            // The non-Manual ranking prefers, in order, a kept paired wrapper, then a higher
            // target score, a longer detection target, a larger margin and more kept edge
            // punctuation. The Manual ranking prefers fewer punctuation keys read as punctuation,
            // then margin, target score and length. Comparisons are strict, so a full tie keeps
            // the earlier candidate.
            var candidateIsBetter = trigger switch
            {
                not PersianConversionTrigger.Manual =>
                    preservedPairedWrapper && !bestPreservedPairedWrapper ||
                    preservedPairedWrapper == bestPreservedPairedWrapper &&
                        detection.TargetScore > bestTargetScore ||
                    preservedPairedWrapper == bestPreservedPairedWrapper &&
                        detection.TargetScore == bestTargetScore && targetLength > bestTargetLength ||
                    preservedPairedWrapper == bestPreservedPairedWrapper &&
                        detection.TargetScore == bestTargetScore && targetLength == bestTargetLength &&
                        margin > bestMargin ||
                    preservedPairedWrapper == bestPreservedPairedWrapper &&
                        detection.TargetScore == bestTargetScore && targetLength == bestTargetLength &&
                        margin == bestMargin && preservedEdgePunctuation > bestPreservedEdgePunctuation,
                PersianConversionTrigger.Manual => punctuationKeys < bestPunctuationKeys ||
                                                   punctuationKeys == bestPunctuationKeys && margin > bestMargin ||
                                                   punctuationKeys == bestPunctuationKeys && margin == bestMargin &&
                                                   detection.TargetScore > bestTargetScore ||
                                                   punctuationKeys == bestPunctuationKeys && margin == bestMargin &&
                                                   detection.TargetScore == bestTargetScore &&
                                                   targetLength > bestTargetLength
            };
            // The best values are updated only by allowed candidates, so a disallowed candidate
            // never raises the bar for the ones after it.
            if (!allowed || !candidateIsBetter)
            {
                continue;
            }

            bestCandidate = candidate;
            bestMargin = margin;
            bestTargetScore = detection.TargetScore;
            bestTargetLength = targetLength;
            bestPreservedEdgePunctuation = preservedEdgePunctuation;
            bestPreservedPairedWrapper = preservedPairedWrapper;
            bestPunctuationKeys = punctuationKeys;
            bestRoute = detection.Route;
        }

        // When nothing was allowed, the caller learns whether context alone held a candidate back.
        if (bestCandidate == null)
        {
            keptAsBilingualByContext = anyKeptByContextualPriority;
            DiagnosticLog.Write("Engine", $"Decision: keep as typed ({candidates.Count} candidate(s), none allowed" +
                                          $"{(anyKeptByContextualPriority ? "; kept by Contextual priority for want of Persian context" : string.Empty)}).");
            return false;
        }
        DiagnosticLog.Write("Engine",
            $"Decision: convert '{bestCandidate.Source}' -> '{bestCandidate.Target}' (route {bestRoute}, margin {bestMargin}, target score {bestTargetScore}).");
        conversion = new PersianConversion(
            bestCandidate.Source,
            bestCandidate.Target,
            bestCandidate.DetectionSource,
            bestCandidate.DetectionTarget,
            bestRoute);
        return true;
    }

    /// <summary>
    /// Whether a candidate target, after trimming non-letter characters at both edges, is a Persian
    /// word of at least two letters (zero-width non-joiners allowed). Words that mix Persian letters
    /// with Latin or digits must not convert on keyboard evidence alone.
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

        // Fewer than two characters between the first and last letter fails, so a single Persian
        // letter inside brackets does not count.
        if (end - start < 2)
        {
            return false;
        }

        for (var index = start; index < end; index++)
        {
            var ch = target[index];
            if (ch is '\u200C')
            {
                continue;
            }

            // Trimming stops at any letter, Latin included. A Latin letter at the edge, or a digit
            // or Latin letter inside, therefore rejects the word; only ZWNJ is exempt.
            if (ch is < '\u0600' or > '\u06FF' || !char.IsLetter(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A source that does not start with a capital letter passes. A capitalized known English word
    /// is rejected. Any other capitalized source needs a shifted Persian first key and a known
    /// Persian target.
    /// </summary>
    private bool IsAllowedByManualPolicy(PhysicalTranslationCandidate candidate)
    {
        if (!SmartDetectionEngine.StartsWithCapitalLetter(candidate.Source))
        {
            return true;
        }

        if (IsKnownEnglishToken(candidate.Source))
        {
            return false;
        }

        return candidate.StartsWithShiftedPersianLetter &&
               IsKnownPersianToken(candidate.DetectionTarget);
    }

    /// <summary>
    /// A character belongs to a convertible run if it is an ASCII letter or the translator can map
    /// it as an English key for this layout.
    /// </summary>
    private bool IsEnglishPhysicalKeyWordCharacter(char character, PersianKeyboardLayout layout) =>
        IsLatinCharacter(character) || _translator.CanMapEnglishCharacter(character, layout);

    /// <summary>
    /// Counts positions where a key that can type a Persian letter (', ; [ ]) produced something
    /// other than a Persian letter. For example, Source ";a" with a target that keeps ";" counts 1.
    /// When the lengths differ, the count is 0.
    /// </summary>
    private static int CountLetterKeysKeptAsPunctuation(PhysicalTranslationCandidate candidate)
    {
        if (candidate.Source.Length != candidate.Target.Length)
        {
            return 0;
        }

        var count = 0;
        for (var index = 0; index < candidate.Source.Length; index++)
        {
            var sourcePunctuationKey = candidate.Source[index] is '\'' or ',' or ';' or '[' or ']';
            if (sourcePunctuationKey &&
                (!IsPersianCharacter(candidate.Target[index]) || !char.IsLetter(candidate.Target[index])))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Counts 0 to 2 matching punctuation characters at the edges. The length &gt; 1 check stops a
    /// one-character string from being counted twice.
    /// </summary>
    private static int CountPreservedEdgePunctuation(string source, string target)
    {
        var count = 0;
        if (source.Length > 0 && target.Length > 0 &&
            char.IsPunctuation(source[0]) && source[0] == target[0])
        {
            count++;
        }

        if (source.Length > 1 && target.Length > 1 &&
            char.IsPunctuation(source[^1]) && source[^1] == target[^1])
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// True only when source and target start and end with the same bracket or quote pair and are
    /// at least three characters long.
    /// </summary>
    private static bool PreservesPairedWrapper(string source, string target)
    {
        if (source.Length < 3 || target.Length < 3 ||
            source[0] != target[0] || source[^1] != target[^1])
        {
            return false;
        }

        return (source[0], source[^1]) is
            ('[', ']') or
            ('(', ')') or
            ('{', '}') or
            ('<', '>') or
            ('\'', '\'') or
            ('"', '"');
    }

    /// <summary>
    /// Trims non-Latin characters from both ends, then requires the rest to be all ASCII letters
    /// before a lowercase lookup. "(Hello)." checks "hello", while "don't" fails because of its
    /// inner apostrophe.
    /// </summary>
    private bool IsKnownEnglishToken(string token)
    {
        var start = 0;
        for (; start < token.Length && !IsLatinCharacter(token[start]); start++)
        {
        }

        var end = token.Length - 1;
        for (; end >= start && !IsLatinCharacter(token[end]); end--)
        {
        }

        if (start > end)
        {
            return false;
        }

        var core = token[start..(end + 1)];
        return core.All(IsLatinCharacter) && IsEnglishDictionaryWord(core.ToLowerInvariant());
    }

    /// <summary>
    /// A word counts as English if any one of the builtin list, the user's exact entries or the
    /// catalog contains it.
    /// </summary>
    private bool IsEnglishDictionaryWord(string word) =>
        _lexiconStore.IsBuiltinWord(word, DetectedLanguage.English) ||
        _lexiconStore.IsUserExactMatch(word, DetectedLanguage.English) ||
        _lexiconStore.ContainsCatalogTerm(word, EntryLanguage.English);

    /// <summary>
    /// Used only in the candidate log. It reports the first matching source in the order user,
    /// addition, builtin.
    /// </summary>
    private string DescribeLexicalSource(string target) =>
        _lexiconStore.IsUserExactMatch(target, DetectedLanguage.Persian)
            ? "user"
            : _lexiconStore.IsCommonPersianAddition(target)
                ? "addition"
                : _lexiconStore.IsBuiltinWord(target, DetectedLanguage.Persian)
                    ? "builtin"
                    : "none";

    /// <summary>
    /// Unlike DescribeLexicalSource, this checks catalog terms and ignores common additions.
    /// </summary>
    private bool IsKnownPersianToken(string word) =>
        _lexiconStore.IsBuiltinWord(word, DetectedLanguage.Persian) ||
        _lexiconStore.IsUserExactMatch(word, DetectedLanguage.Persian) ||
        _lexiconStore.ContainsCatalogTerm(word, EntryLanguage.Persian);

    /// <summary>
    /// Excludes digits and punctuation that sit in the same Unicode block.
    /// </summary>
    private static bool ContainsPersianLetter(string text) =>
        text.Any(character => IsPersianCharacter(character) && char.IsLetter(character));

    /// <summary>
    /// Covers the whole U+0600–U+06FF block, including digits and punctuation, not only letters.
    /// </summary>
    private static bool IsPersianCharacter(char character) =>
        character is >= '\u0600' and <= '\u06FF';

    /// <summary>
    /// ASCII letters only; accented Latin letters do not count.
    /// </summary>
    private static bool IsLatinCharacter(char character) =>
        character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// The Forced trigger accepts a detection target that is exactly this one character.
    /// </summary>
    private static readonly string ZeroWidthNonJoinerText = "\u200C";

    /// <summary>
    /// Pairs the rewritten run, with its wrappers restored, with the conversion that produced it.
    /// </summary>
    private sealed record VisibleRunConversion(string Text, PersianConversion Conversion);
}
