/*
 * Decides whether a token typed on the English keyboard layout should be replaced by the Persian
 * text the same keys would give, and explains the decision in a DetectionResult. Evaluate
 * normalises the source, target and protection text, then runs a fixed chain of early exits:
 * Persian digits, empty or identical target, held key, uppercase, punctuation-key context,
 * language direction, technical and user protection. Tokens that survive get source and target
 * scores from the lexicon store and the policy constants. A margin test, an ambiguous-input
 * priority verdict and a keyboard-evidence fallback then combine into the conversion flag. The
 * lexicon store, pattern detector and policy are set once in the constructor and shared by every
 * helper. The English-typo helpers try every one-edit neighbour against the built-in English
 * dictionary.
 */
using System.Buffers;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Detection.Smart;

public sealed class SmartDetectionEngine : IDetectionEngine
{
    /// <summary>
    /// Allowed inside a plausible unknown Persian target alongside Persian letters, so a word
    /// joined with a non-joiner still passes the all-letters test.
    /// </summary>
    private const char ZeroWidthNonJoiner = '\u200C';
    /// <summary>
    /// With ArabicBlockEnd this range serves two purposes. Any character in it marks Persian script
    /// for language detection, while a Persian letter must also pass char.IsLetter, so digits and
    /// punctuation from this block count as script but not as letters.
    /// </summary>
    private const char ArabicBlockStart = '\u0600';
    private const char ArabicBlockEnd = '\u06FF';
    private readonly LexiconStore _lexiconStore;
    private readonly TechnicalPatternDetector _technicalPatternDetector;
    /// <summary>
    /// Supplies every score, threshold and length the engine compares against; none of them is
    /// hard-coded in this class.
    /// </summary>
    private readonly DecisionPolicy _policy;
    /// <summary>
    /// The final letter that marks the spoken object form in IsColloquialObjectForm.
    /// </summary>
    private const char Waw = 'و';

    public TypingEngine Engine => TypingEngine.Smart;

    public SmartDetectionEngine(
        LexiconStore lexiconStore,
        TechnicalPatternDetector technicalPatternDetector,
        DecisionPolicy? policy = null)
    {
        _lexiconStore = lexiconStore;
        _technicalPatternDetector = technicalPatternDetector;
        // A null policy falls back to DecisionPolicy.Default, so _policy is never null after
        // construction.
        _policy = policy ?? DecisionPolicy.Default;
    }

    /// <summary>
    /// The constants the engine decides with.
    /// </summary>
    public DecisionPolicy Policy => _policy;

    /// <summary>
    /// The order of checks carries meaning: each early return leaves the target score at zero, and
    /// a later check can rely on an earlier one. For example, after the identity check both strings
    /// are non-empty, so normalized[0] is safe.
    /// </summary>
    public DetectionResult Evaluate(DetectionRequest request)
    {
        var normalized = Normalize(request.Source);
        var normalizedTarget = Normalize(request.Target);
        // Protection checks (technical patterns, uppercase, shortcuts) read this text, while
        // lexicon lookups read the normalised source. When the request carries no protection text,
        // both are the same string.
        var protectionSource = Normalize(request.ProtectionSource ?? request.Source);

        // Persian digits convert before any scoring, but only on an automatic trigger with the
        // setting on and only when the protection text is no technical token. The result converts
        // with manual correction off and reason "PersianDigits".
        if (request.AllowPersianDigits
            && request.IsAutomaticTrigger
            && PersianDigitPolicy.IsDigitForm(normalized, normalizedTarget)
            && _technicalPatternDetector.Classify(protectionSource) == ProtectedTokenKind.None)
        {
            return new DetectionResult(0, 0, false, true, false, null, "PersianDigits");
        }

        // Rejects empty or whitespace input, a target equal to the source, a single-character
        // automatic target when those are not allowed, and a target of digits and punctuation
        // only.
        if (IsBlockedByIdentityOrInvalidTarget(normalized, normalizedTarget, request.IsAutomaticTrigger, request.AllowSingleCharacterTarget, out var blockReason))
        {
            return Blocked(0, blockReason);
        }

        // A token that is one letter repeated is a key held down, not a word.
        if (HeldKeyPolicy.LooksLikeAHeldKey(normalized))
        {
            // The held-key check runs before language detection, so a repeated letter is blocked
            // whatever its scores would be.
            return Blocked(0, HeldKeyPolicy.BlockingReason);
        }

        // A token is Persian only if it has Arabic-block characters and no ASCII letters, English
        // only if the reverse holds, and Unknown otherwise. For example, "sl" is English, while a
        // token mixing both scripts or holding only punctuation is Unknown.
        var sourceLanguage = DetectLanguage(normalized);
        var targetLanguage = DetectLanguage(normalizedTarget);

        // Only automatic triggers are stopped here; a manual request with capitals goes on to
        // scoring.
        if (request.IsAutomaticTrigger && HasUppercaseLatin(protectionSource))
        {
            return Blocked(_policy.ProtectedSourceScore, "Uppercase Latin input is protected from automatic conversion.");
        }

        // An isolated punctuation key is exempt from the English-source requirement in the
        // direction check below.
        var isIsolatedPunctuation = request.AllowSingleCharacterTarget && normalized.Length == 1 && char.IsPunctuation(normalized[0]);
        // A candidate source has neither ASCII letters nor Arabic-block characters, so its
        // language is Unknown. It goes forward only when the local context reads as Persian.
        var isPunctuationKeyWordCandidate = request.Settings.PunctuationKeyWordsConvert
            && request.IsAutomaticTrigger
            && sourceLanguage == DetectedLanguage.Unknown
            && PunctuationKeyWordPolicy.IsPunctuationOnlyWord(normalized, normalizedTarget);

        if (isPunctuationKeyWordCandidate
            && !PunctuationKeyWordPolicy.HasPersianContext(
                request.PreviousWordIsPersian,
                request.PersianWordsInParagraph,
                request.EnglishWordsInParagraph))
        {
            return Blocked(
                0,
                $"Punctuation-key word: the local context is not Persian (prev={request.PreviousWordIsPersian}, " +
                $"P={request.PersianWordsInParagraph}, E={request.EnglishWordsInParagraph}).");
        }

        // On an automatic trigger, three things must hold: the active language is English, the
        // source is English (unless it is an isolated punctuation key or a punctuation-key word),
        // and the target is Persian. A manual trigger skips this rule.
        if (request.IsAutomaticTrigger
            && (request.ActiveLanguage != DetectedLanguage.English
                || (sourceLanguage != DetectedLanguage.English && !isIsolatedPunctuation && !isPunctuationKeyWordCandidate)
                || targetLanguage != DetectedLanguage.Persian))
        {
            return Blocked(0, "Automatic correction only supports English-layout input to Persian.");
        }

        if (request.IsAutomaticTrigger)
        {
            // Classify runs here on every automatic trigger, even if the Persian-digit path
            // already ran it and found nothing.
            var protectedKind = _technicalPatternDetector.Classify(protectionSource);
            if (protectedKind != ProtectedTokenKind.None)
            {
                return Blocked(_policy.ProtectedSourceScore, $"Protected token: {protectedKind}.") with { ProtectedKind = protectedKind };
            }

            // A token the user reverted to English earlier in the session stays English on
            // automatic triggers.
            if (_lexiconStore.IsSessionEnglishPreference(normalized))
            {
                return Blocked(_policy.ProtectedSourceScore, "Restored to English earlier in this session.");
            }
        }

        // Protection is decided before a single boost fires: a token the user added to the
        // do-not-convert list, or one that is itself a technical expression, is blocked here.
        var sourceScore = 0;
        var targetScore = 0;
        // These four lookups are read under both readings of the target: isPersianTarget is
        // recomputed from them if a derived form is later dropped.
        var isInUserDictionary = _lexiconStore.IsUserExactMatch(normalizedTarget, targetLanguage);
        var isHighFrequencyWord = _lexiconStore.IsHighFrequency(normalizedTarget, targetLanguage);
        var isNormalFrequencyWord = _lexiconStore.IsBuiltinWord(normalizedTarget, targetLanguage);
        var isColloquialObjectForm = targetLanguage == DetectedLanguage.Persian && IsColloquialObjectForm(normalizedTarget);
        var isPersianTarget = isInUserDictionary || isHighFrequencyWord || isNormalFrequencyWord || isColloquialObjectForm;
        // The punctuation-key word resolves as English.
        var sourceSide = isPunctuationKeyWordCandidate ? DetectedLanguage.English : sourceLanguage;
        // The user's do-not-convert list is keyed by sourceSide, so a punctuation-key word is
        // looked up as English. The shortcut and source-pattern tests read the protection text.
        if (_lexiconStore.IsUserPrevented(normalized, sourceSide)
            || _lexiconStore.IsTechnicalMatch(normalized)
            || _lexiconStore.IsShortcutExpression(protectionSource)
            || _technicalPatternDetector.IsSourceProtectionPattern(protectionSource))
        {
            // sourceScore is still zero here, so the score reported is the protected-source
            // score alone.
            return Blocked(sourceScore + _policy.ProtectedSourceScore, "Source token is protected by prevent-conversion or technical pattern.");
        }

        // Derivation and the ambiguous-input priority act only on an automatic trigger in an
        // automatic correction mode.
        var isAutomaticMode = request.IsAutomaticTrigger
            && request.Settings.Mode == CorrectionMode.Automatic;

        var ambiguousInputPriority = request.Settings.AmbiguousInputPriority;
        // A strongly protected English source does not block at once. It blocks further down
        // unless the ambiguous-input priority verdict is true.
        var isPreventedSource = request.IsAutomaticTrigger
            && sourceLanguage == DetectedLanguage.English
            && _lexiconStore.IsStrongEnglishProtection(normalized);
        // Suffix analysis is gated by the word-form recognition setting.
        var wordFormRecognition = request.Settings.WordFormRecognition;
        var derivedForm = PersianFormKind.None;
        // Under English priority, the curated classification is tried first, and suffix analysis
        // only if that finds nothing and the setting allows it. Otherwise suffix analysis runs
        // only for a target no dictionary holds, in a Persian context, for a source that is
        // neither protected nor an English word. A name-like result is then dropped if the source
        // is one edit from English.
        if (isAutomaticMode
            && targetLanguage == DetectedLanguage.Persian)
        {
            if (ambiguousInputPriority == AmbiguousInputPriority.English)
            {
                derivedForm = PersianFormPolicy.Classify(_lexiconStore, normalizedTarget);
                if (derivedForm == PersianFormKind.None && WordFormRecognitionPolicy.AnalyzesSuffixes(wordFormRecognition))
                {
                    derivedForm = PersianFormPolicy.ClassifyWordForm(_lexiconStore, normalizedTarget, _policy);
                }
            }
            else if (WordFormRecognitionPolicy.AnalyzesSuffixes(wordFormRecognition)
                && !isPersianTarget
                && IsPlausibleUnknownPersian(normalized, normalizedTarget)
                && ShortPersianWordPolicy.IsPersianContext(
                    request.PreviousWordIsPersian,
                    request.PersianWordsInParagraph,
                    request.EnglishWordsInParagraph,
                    ShortWordEnglishProse(request))
                && !isPreventedSource
                && !IsEnglishWord(normalized))
            {
                derivedForm = PersianFormPolicy.ClassifyWordForm(_lexiconStore, normalizedTarget, _policy);
                var derivedNameForm = derivedForm == PersianFormKind.BasePlusSuffix || derivedForm == PersianFormKind.BasePlusSuffixChain;
                if (derivedNameForm && IsLikelyEnglishTypo(normalized))
                {
                    derivedForm = PersianFormKind.None;
                }
            }
        }

        if (derivedForm != PersianFormKind.None)
        {
            // A recognised derived form counts as a Persian word.
            isPersianTarget = true;
        }

        var derivedLooksLikeName = derivedForm == PersianFormKind.BasePlusSuffix || derivedForm == PersianFormKind.BasePlusSuffixChain;
        if (derivedLooksLikeName && (isPreventedSource || IsEnglishWord(normalized)))
        {
            // A source that is an English word keeps its English reading even when the target
            // parses as a base with suffixes.
            derivedForm = PersianFormKind.None;
            // Recomputes the flag from the lexicon results alone, undoing the derived-form
            // promotion made just above.
            isPersianTarget = isInUserDictionary || isHighFrequencyWord || isNormalFrequencyWord || isColloquialObjectForm;
        }

        // Under a priority that converts isolated letters, one ASCII letter mapping to one Persian
        // letter converts before any scoring, with reason "IsolatedLetter".
        if (isAutomaticMode
            && AmbiguousInputPriorityPolicy.ConvertsIsolatedLetter(ambiguousInputPriority)
            && request.AllowSingleCharacterTarget
            && normalized.Length == 1
            && char.IsAsciiLetter(normalized[0])
            && normalizedTarget.Length == 1
            && IsPersianLetter(normalizedTarget[0]))
        {
            return new DetectionResult(0, 0, false, true, true, null, "IsolatedLetter");
        }

        // Scoring starts here. The source and target each collect points, and the decision later
        // compares their difference against the required margin.
        if (_lexiconStore.IsUserExactMatch(normalized, sourceLanguage))
        {
            sourceScore += _policy.UserDictionaryScore;
        }

        if (isInUserDictionary)
        {
            targetScore += _policy.UserDictionaryScore;
        }

        // A technical or strong-pattern match adds target points but does not block here; the
        // technical tests that block read the source.
        if (_lexiconStore.IsTechnicalMatch(normalizedTarget))
        {
            targetScore += _policy.TechnicalTargetScore;
        }

        if (_technicalPatternDetector.IsStrongPattern(normalizedTarget))
        {
            targetScore += _policy.StrongPatternTargetScore;
        }

        // English tokens of two letters or fewer score nothing here unless strongly protected, so
        // short English words seldom outweigh their Persian reading.
        sourceScore += GetLexicalScore(normalized, sourceLanguage);
        targetScore += GetLexicalScore(normalizedTarget, targetLanguage);

        if (isColloquialObjectForm)
        {
            targetScore += _policy.ColloquialObjectFormScore;
        }

        if (derivedForm != PersianFormKind.None && !isNormalFrequencyWord)
        {
            targetScore += _policy.DerivedPersianFormScore;
        }

        // Context evidence is capped. For example, with a context score of 9 and a maximum of 5,
        // the target gains 5.
        if (targetLanguage == DetectedLanguage.Persian && request.PersianContextScore > 0)
        {
            targetScore += Math.Min(request.PersianContextScore, _policy.MaximumContextScore);
        }

        if (request.ActiveLanguage == sourceLanguage)
        {
            sourceScore += _policy.ActiveLanguageScore;
        }

        // On the automatic path the active language is English and the target Persian, so this
        // bonus is added every time there.
        if (request.ActiveLanguage != DetectedLanguage.Unknown && targetLanguage != DetectedLanguage.Unknown && request.ActiveLanguage != targetLanguage)
        {
            targetScore += _policy.CrossLanguageScore;
        }

        var wrongLayoutSource = LooksLikeWrongLayoutSource(normalized, sourceLanguage, targetLanguage);
        if (wrongLayoutSource)
        {
            targetScore += _policy.WrongLayoutShapeScore;
        }

        // Penalties are subtracted, so the target score can fall below zero.
        if (HasImplausibleMixedScripts(normalizedTarget))
        {
            targetScore -= _policy.MixedScriptPenalty;
        }

        if (ContainsControlCharacters(normalizedTarget))
        {
            targetScore -= _policy.ControlCharacterPenalty;
        }

        // Short targets use the stricter of the two margins. For example, with a setting of 4, a
        // short-word margin of 6 and a two-letter target within ShortWordLength, the required
        // margin is 6.
        var requiredMargin = normalizedTarget.Length <= _policy.ShortWordLength
            ? Math.Max(request.Settings.AutomaticMarginThreshold, _policy.ShortWordMarginThreshold)
            : request.Settings.AutomaticMarginThreshold;

        // A short target is allowed in three ways: the context-based rule passes, the derived form
        // is a curated short word, or a standalone enclitic is recognised with the setting on.
        var shortWordAllowed = ShortPersianWordPolicy.CanAutoConvert(
            normalizedTarget.Length,
            _policy.ShortWordLength,
            request.PreviousWordIsPersian,
            request.PersianWordsInParagraph,
            request.EnglishWordsInParagraph,
            ShortWordEnglishProse(request))
            || derivedForm == PersianFormKind.CuratedShortWord
            // A standalone enclitic joins only when the recognition setting keeps it on.
            || (isAutomaticMode
                && WordFormRecognitionPolicy.RecognizesStandaloneEnclitics(wordFormRecognition)
                && targetLanguage == DetectedLanguage.Persian
                && PersianEncliticTokenPolicy.StandsWithoutPersianContext(
                    _lexiconStore.IsPersianEnclitic(normalizedTarget),
                    isPreventedSource || IsEnglishWord(normalized),
                    _lexiconStore.IsBuiltinWord(normalized, DetectedLanguage.English)));
        var conversionShape = isAutomaticMode
            && shortWordAllowed
            && isPersianTarget;
        // Written as a negated comparison, this holds when targetScore is at or above the
        // automatic target threshold.
        var automaticEvidence = conversionShape
            && !(targetScore < request.Settings.AutomaticTargetThreshold);
        // The margin compares target evidence with source evidence; with target 12, source 5 and
        // a required margin of 6, the margin is met, while source 7 would fail it.
        var meetsMargin = automaticEvidence
            && !(targetScore - sourceScore < requiredMargin);

        // The bilingual description is only read under the contextual priority.
        var bilingual = !isAutomaticMode || ambiguousInputPriority != AmbiguousInputPriority.Contextual
            ? default(BilingualContext)
            : BilingualWordPolicy.Describe(_lexiconStore, request, normalized, normalizedTarget, _policy.CommonPersianWordRank);

        // Three values: the priority may decide, decline, or have nothing to decide.
        bool? bilingualVerdict = !isAutomaticMode
            ? null
            : AmbiguousInputPriorityPolicy.ConvertsWordRecognizedInBoth(
                ambiguousInputPriority,
                isPreventedSource || IsEnglishWord(normalized),
                automaticEvidence,
                bilingual);

        // A protected source blocks unless the priority verdict is true. The flag records the
        // contextual case where the target is a common Persian word, the source is not
        // high-frequency English, and the target evidence alone would have sufficed.
        if (isPreventedSource && bilingualVerdict != true)
        {
            return Blocked(_policy.ProtectedSourceScore, "Source token is protected by prevent-conversion or technical pattern.") with
            {
                KeptAsBilingualByContext = isAutomaticMode
                    && ambiguousInputPriority == AmbiguousInputPriority.Contextual
                    && automaticEvidence
                    && bilingual.TargetIsCommonPersian
                    && !bilingual.SourceIsHighFrequencyEnglish,
            };
        }

        // Keyboard evidence is a fallback. It is computed only when the priority verdict is
        // undecided, the margin is unmet and the target is plausible unknown Persian; otherwise
        // both evidence scores stay zero and no typo shape is reported.
        var keyboardEvidenceScore = 0;
        var englishTypoEvidenceScore = 0;
        string? englishTypoEvidenceShape = null;
        var keyboardEvidenceDecides = false;
        if (isAutomaticMode
            && bilingualVerdict == null
            && !meetsMargin
            && shortWordAllowed
            && request.AllowUnknownPersianTarget
            && !IsEnglishWord(normalized)
            && IsPlausibleUnknownPersian(normalized, normalizedTarget))
        {
            keyboardEvidenceScore = (HasInteriorPersianOnlyKey(normalized, normalizedTarget) ? _policy.PersianOnlyKeyScore : 0)
                + (wrongLayoutSource ? _policy.WrongLayoutShapeScore : 0);

            // The insertion slip is considered only when the substitution setting is also on, so
            // the insertion setting alone has no effect.
            englishTypoEvidenceShape = EnglishTypoShapeOf(
                normalized,
                request.Settings.PersianOnlyKeyMayBeEnglishTypo,
                request.Settings.PersianOnlyKeyMayBeEnglishTypo && request.Settings.PersianOnlyKeyInsertionMayBeEnglishTypo);
            var contraction = LooksLikeEnglishContraction(normalized);
            englishTypoEvidenceScore = (englishTypoEvidenceShape == null ? 0 : _policy.EnglishTypoScore)
                + (contraction ? _policy.EnglishContractionScore : 0);
            // When the source is both a typo shape and a contraction, both scores add up, but the
            // reported shape is the typo shape.
            englishTypoEvidenceShape ??= contraction ? "contraction" : null;
            // For example, a Persian-only key score of 4 with no wrong-layout shape and a typo
            // score of 3 leaves 1, which decides only if the unknown-word margin is 1 or less.
            keyboardEvidenceDecides = keyboardEvidenceScore - englishTypoEvidenceScore >= _policy.UnknownWordMarginThreshold;
        }

        // A decided priority verdict overrides both the margin and the keyboard evidence,
        // including a false verdict when the margin was met.
        var convert = bilingualVerdict ?? (meetsMargin || keyboardEvidenceDecides);
        // Manual correction stays available even when nothing converts automatically, unless the
        // target has control characters, equals the source, or is all digits and punctuation.
        var allowsManualCorrection = !(ContainsControlCharacters(normalizedTarget)
                || string.Equals(normalized, normalizedTarget, StringComparison.Ordinal)
                || IsAllDigitsOrPunctuation(normalizedTarget));

        // The reason follows the same precedence as convert, except that when both the margin and
        // a true verdict hold, the dictionary reason wins.
        var reason = bilingualVerdict == false
            ? null
            : meetsMargin
                ? "PersianDictionary"
                : bilingualVerdict == true
                    ? "LanguagePriority"
                    : keyboardEvidenceDecides
                        ? "KeyboardEvidence"
                        : null;

        // Beyond the scores, the diagnostic fields let a caller see why an unconverted token
        // failed, such as its margin, short-word gate or derived form.
        return new DetectionResult(
            sourceScore,
            targetScore,
            false,
            convert,
            allowsManualCorrection,
            null,
            reason)
        { KeyboardEvidence = keyboardEvidenceScore, EnglishTypoEvidence = englishTypoEvidenceScore, EnglishTypoShape = englishTypoEvidenceShape, RequiredMargin = requiredMargin, ShortWordAllowed = shortWordAllowed, DerivedForm = derivedForm };
    }

    /// <summary>
    /// The English word count the short-word rule reads. With
    /// `ShortWordsIgnoreCapitalizedTerms` on, the prose count is used when the request carries one.
    /// </summary>
    private static int ShortWordEnglishProse(DetectionRequest request)
        => request.Settings.ShortWordsIgnoreCapitalizedTerms
            ? request.EnglishProseWordsInParagraph ?? request.EnglishWordsInParagraph
            : request.EnglishWordsInParagraph;

    /// <summary>
    /// A blocked result never converts, offers no manual correction, reports no target score, and
    /// carries its reason in the block-reason slot.
    /// </summary>
    private static DetectionResult Blocked(int sourceScore, string reason)
        => new(sourceScore, 0, true, false, false, reason, null);

    /// <summary>
    /// Relies on GetLexicalScore, so a two-letter token counts as English only through the user
    /// dictionary or strong protection.
    /// </summary>
    public bool IsEnglishWord(string source)
        => _lexiconStore.IsUserExactMatch(source, DetectedLanguage.English) || GetLexicalScore(source, DetectedLanguage.English) > 0;

    /// <summary>
    /// Persian-only keys are never treated as slips in this form, so any non-letter character
    /// returns false.
    /// </summary>
    public bool IsLikelyEnglishTypo(string source)
        => IsLikelyEnglishTypo(source, persianOnlyKeyMayBeATypo: false);

    public bool IsLikelyEnglishTypo(string source, bool persianOnlyKeyMayBeATypo)
        => EnglishTypoShapeOf(source, persianOnlyKeyMayBeATypo, persianOnlyKeyInsertionMayBeATypo: false) != null;

    /// <summary>
    /// The insertion flag matters only when persianOnlyKeyMayBeATypo is also true.
    /// </summary>
    public bool IsLikelyEnglishTypo(string source, bool persianOnlyKeyMayBeATypo, bool persianOnlyKeyInsertionMayBeATypo)
        => EnglishTypoShapeOf(source, persianOnlyKeyMayBeATypo, persianOnlyKeyInsertionMayBeATypo) != null;

    /// <summary>
    /// What shape of English slip a token is, or <c>null</c> when it is no typo at all.
    /// <c>letters</c> is a dictionary word or one edit (deletion, swap, substitution, insertion) away
    /// from one; <c>slip-substitution</c> is a single Persian-only key whose replacement by a letter
    /// gives a dictionary word; <c>slip-insertion</c> is a single Persian-only key whose removal
    /// gives a dictionary word.
    /// </summary>
    private string? EnglishTypoShapeOf(string source, bool persianOnlyKeyMayBeATypo, bool persianOnlyKeyInsertionMayBeATypo)
    {
        // Apostrophes and hyphens are dropped before matching, so "don't" is tested as "dont".
        var letters = new string(source.Where(ch => ch is not ('\'' or '-')).ToArray());
        if (letters.Length < _policy.EnglishTypoMinimumLength)
        {
            return null;
        }

        // A non-letter remains here, and only the single-key slip shapes can apply.
        if (!letters.All(static ch => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z'))
        {
            if (!persianOnlyKeyMayBeATypo)
            {
                return null;
            }

            // Any digit or a second non-letter gives -1 and no shape.
            var index = IndexOfSinglePersianOnlyKey(letters);
            if (index < 0)
            {
                return null;
            }

            var lettersLower = letters.ToLowerInvariant();
            // Every lowercase letter is tried at the key's position. For example, a Persian-only
            // key in the middle of "c?t" becomes "cat".
            if (IsOneLetterAwayAt(lettersLower, index))
            {
                return "slip-substitution";
            }

            // Removing the key must leave a dictionary word that still meets the minimum length.
            if (!persianOnlyKeyInsertionMayBeATypo || !IsTypoNeighbor(lettersLower.Remove(index, 1)))
            {
                return null;
            }

            return "slip-insertion";
        }

        var lower = letters.ToLowerInvariant();

        // A dictionary word answers before any edit is tried.
        if (_lexiconStore.IsBuiltinWord(lower, DetectedLanguage.English))
        {
            return "letters";
        }

        // Swap and substitution each copy the whole word back into this buffer before editing, so
        // an earlier edit never leaks into a later candidate.
        var buffer = new char[lower.Length + 1];

        // The loop runs to lower.Length inclusive so that insertion after the last character is
        // tried. Deletion, swap and substitution are guarded at that last index. For example,
        // "teh" matches at deleted = 1 by swapping to "the".
        for (var deleted = 0; deleted <= lower.Length; deleted++)
        {
            if (deleted < lower.Length && IsTypoNeighbor(string.Concat(lower.AsSpan(0, deleted), lower.AsSpan(deleted + 1))))
            {
                return "letters";
            }

            if (deleted + 1 < lower.Length)
            {
                lower.CopyTo(0, buffer, 0, lower.Length);
                (buffer[deleted], buffer[deleted + 1]) = (buffer[deleted + 1], buffer[deleted]);
                if (IsTypoNeighbor(new string(buffer, 0, lower.Length)))
                {
                    return "letters";
                }
            }

            for (var letter = 'a'; letter <= 'z'; letter++)
            {
                // Substituting the letter already present would recreate the token, which already
                // failed the dictionary lookup.
                if (deleted < lower.Length && letter != lower[deleted])
                {
                    lower.CopyTo(0, buffer, 0, lower.Length);
                    buffer[deleted] = letter;
                    if (IsTypoNeighbor(new string(buffer, 0, lower.Length)))
                    {
                        return "letters";
                    }
                }

                // Inserts the letter before position deleted; at deleted == lower.Length it
                // appends.
                if (IsTypoNeighbor(string.Concat(lower.AsSpan(0, deleted), [letter], lower.AsSpan(deleted))))
                {
                    return "letters";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Candidates below the minimum length never match, so deleting from a token of exactly minimum
    /// length cannot succeed.
    /// </summary>
    private bool IsTypoNeighbor(string candidate)
        => candidate.Length >= _policy.EnglishTypoMinimumLength
            && _lexiconStore.IsBuiltinWord(candidate, DetectedLanguage.English);

    /// <summary>
    /// The index of the single Persian-only key a whole-word English key holds, or -1 when the word
    /// holds none or more than one or is not all letters and that one key.
    /// </summary>
    internal static int IndexOfSinglePersianOnlyKey(string letters)
    {
        // For example, "sa;m" returns 2, while "s;a;" and "s1;m" return -1.
        var index = -1;
        for (var i = 0; i < letters.Length; i++)
        {
            if (char.IsAsciiLetter(letters[i]))
            {
                continue;
            }

            if (char.IsAsciiDigit(letters[i]) || index >= 0)
            {
                return -1;
            }

            index = i;
        }

        return index;
    }

    /// <summary>
    /// The character at index is not an ASCII letter, so every one of the 26 replacements differs
    /// from it.
    /// </summary>
    private bool IsOneLetterAwayAt(string word, int index)
    {
        var buffer = word.ToCharArray();
        for (var letter = 'a'; letter <= 'z'; letter++)
        {
            buffer[index] = letter;
            if (IsTypoNeighbor(new string(buffer)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when some non-edge source position holds a key other than a letter, digit, apostrophe
    /// or hyphen, and the target's character there is a Persian letter. For example, "a;b" with a
    /// Persian letter at target position 1 qualifies. First and last positions are skipped.
    /// </summary>
    internal static bool HasInteriorPersianOnlyKey(string source, string target)
    {
        if (source.Length != target.Length || source.Length < 3)
        {
            return false;
        }

        for (var i = 1; i < source.Length - 1; i++)
        {
            if (char.IsAsciiLetter(source[i]) || char.IsAsciiDigit(source[i]) || source[i] is '\'' or '-')
            {
                continue;
            }

            if (IsPersianLetter(target[i]))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool LooksLikeEnglishContraction(string source)
    {
        // One inner apostrophe with at most three letters after it, and letters everywhere else.
        var apostrophe = source.IndexOf('\'');
        // For example, "don't" has one character after the apostrophe and qualifies, while
        // "o'clock" has five and does not. A leading or trailing apostrophe is rejected.
        if (apostrophe > 0
            && apostrophe < source.Length - 1
            && source.LastIndexOf('\'') == apostrophe
            && source.Length - apostrophe - 1 <= 3)
        {
            return source.Where((_, index) => index != apostrophe).All(char.IsAsciiLetter);
        }

        return false;
    }

    /// <summary>
    /// For example, a known word of two or more letters with the final letter added qualifies. A
    /// stem ending in alef, heh, yeh, vav, hamza or alef-madda does not, nor does a target shorter
    /// than three characters.
    /// </summary>
    public bool IsColloquialObjectForm(string target)
    {
        // A known Persian word followed by a final vav, the spoken object form.
        if (target.Length < 3 || target[^1] != Waw)
        {
            return false;
        }

        var withoutVav = target[..^1];

        // After one of these letters the final vav is not read as the object form.
        return withoutVav[^1] is not ('ء' or 'آ' or 'ا' or 'ه' or 'و' or 'ی')
            && (GetLexicalScore(withoutVav, DetectedLanguage.Persian) > 0
                || _lexiconStore.IsUserExactMatch(withoutVav, DetectedLanguage.Persian));
    }

    /// <summary>
    /// A token that looks like written Persian even though neither dictionary holds it: a short
    /// Latin-letter source with no digits whose target is at least two characters, all Persian
    /// letters or zero-width non-joiners.
    /// </summary>
    internal static bool IsPlausibleUnknownPersian(string source, string target)
    {
        // The source may be at most 24 characters, must hold an ASCII letter and no digits;
        // punctuation keys are allowed.
        if (source.Length > 24 ||
            !source.Any(static ch => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z') ||
            source.Any(char.IsDigit) ||
            target.Length < 2)
        {
            return false;
        }

        return target.All(static ch => ch == ZeroWidthNonJoiner || IsPersianLetter(ch));
    }

    /// <summary>
    /// Restricting to letters keeps Arabic-block digits and punctuation out.
    /// </summary>
    private static bool IsPersianLetter(char character)
        => character is >= ArabicBlockStart and <= ArabicBlockEnd && char.IsLetter(character);

    /// <summary>
    /// High and normal frequency are exclusive, while the built-in bonus is added on top of either.
    /// For example, a high-frequency built-in word scores the high-frequency and built-in scores
    /// together.
    /// </summary>
    private int GetLexicalScore(string term, DetectedLanguage language)
    {
        // A two-letter English token scores nothing unless it is strongly protected as English.
        if (language == DetectedLanguage.English && term.Length <= 2 && !_lexiconStore.IsStrongEnglishProtection(term))
        {
            return 0;
        }

        var score = 0;

        if (_lexiconStore.IsHighFrequency(term, language))
        {
            score += _policy.HighFrequencyWordScore;
        }
        else if (_lexiconStore.IsNormalFrequency(term, language))
        {
            score += _policy.NormalFrequencyWordScore;
        }

        if (_lexiconStore.IsBuiltinWord(term, language))
        {
            score += _policy.BuiltinWordScore;
        }

        return score;
    }

    /// <summary>
    /// Trims whitespace and maps the Arabic yeh and kaf to their Persian forms, so lookups match
    /// whichever keyboard produced them.
    /// </summary>
    private static string Normalize(string input)
        => input.Trim()
            .Replace('ي', 'ی')
            .Replace('ك', 'ک');

    private static bool IsBlockedByIdentityOrInvalidTarget(
        string source,
        string target,
        bool isAutomaticTrigger,
        bool allowSingleCharacterTarget,
        out string reason)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target))
        {
            reason = "Source or target is empty.";
            return true;
        }

        // Ordinal comparison after normalisation, so a difference only in yeh or kaf form counts
        // as equal.
        if (string.Equals(source, target, StringComparison.Ordinal))
        {
            reason = "Target equals source after normalization.";
            return true;
        }

        if (isAutomaticTrigger && target.Length == 1 && !allowSingleCharacterTarget)
        {
            reason = "Single-character candidate is blocked for auto-correction.";
            return true;
        }

        // Whitespace also counts toward this test; the empty case was already rejected above.
        if (IsAllDigitsOrPunctuation(target))
        {
            reason = "Target is all digits/punctuation.";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Vacuously true for an empty string.
    /// </summary>
    private static bool IsAllDigitsOrPunctuation(string text)
        => text.All(ch => char.IsDigit(ch) || char.IsPunctuation(ch) || char.IsWhiteSpace(ch));

    private static bool ContainsControlCharacters(string text) => text.Any(char.IsControl);

    private static bool HasUppercaseLatin(string text)
        => UppercaseLatinPolicy.HasUppercaseLatin(text);

    /// <summary>
    /// Flags a low-vowel English source as keys typed on the wrong layout. Punctuation counts
    /// toward the letter total but never as a vowel, so it lowers the ratio. For example, "sdf" has
    /// 0 of 3 vowels and qualifies if the maximum ratio is at least 0.
    /// </summary>
    private bool LooksLikeWrongLayoutSource(
        string source,
        DetectedLanguage sourceLanguage,
        DetectedLanguage targetLanguage)
    {
        if (source.Length < 3)
        {
            return false;
        }

        if (sourceLanguage == DetectedLanguage.English && targetLanguage == DetectedLanguage.Persian)
        {
            var letters = 0;
            var vowels = 0;
            foreach (var ch in source)
            {
                if (char.IsWhiteSpace(ch))
                {
                    continue;
                }

                // Any character other than an ASCII letter, punctuation or whitespace rules the
                // shape out.
                if (ch is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z')) && !char.IsPunctuation(ch))
                {
                    return false;
                }

                letters++;
                if (ch is 'a' or 'e' or 'i' or 'o' or 'u' or 'A' or 'E' or 'I' or 'O' or 'U')
                {
                    vowels++;
                }
            }

            if (letters < 3)
            {
                return false;
            }

            return (double)vowels / letters <= _policy.WrongLayoutMaximumVowelRatio;
        }

        // The reverse direction is shape-tested only by the presence of Arabic-block characters.
        if (sourceLanguage == DetectedLanguage.Persian && targetLanguage == DetectedLanguage.English)
        {
            return source.Any(ch => ch is >= ArabicBlockStart and <= ArabicBlockEnd);
        }

        return false;
    }

    /// <summary>
    /// Uses the same script tests as DetectLanguage, so a target it would call Unknown for mixing
    /// scripts is penalised here.
    /// </summary>
    private static bool HasImplausibleMixedScripts(string text)
    {
        var hasLatin = text.Any(static ch => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z');
        var hasPersian = text.Any(static ch => ch is >= ArabicBlockStart and <= ArabicBlockEnd);
        return hasLatin && hasPersian;
    }

    private static DetectedLanguage DetectLanguage(string text)
    {
        var hasLatin = text.Any(static ch => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z');
        var hasPersian = text.Any(static ch => ch is >= ArabicBlockStart and <= ArabicBlockEnd);

        return hasPersian && !hasLatin
            ? DetectedLanguage.Persian
            : hasLatin && !hasPersian
                ? DetectedLanguage.English
                : DetectedLanguage.Unknown;
    }

    /// <summary>
    /// Leading punctuation and whitespace are skipped, so "(Hello" is true, while a string of
    /// punctuation only is false.
    /// </summary>
    public static bool StartsWithCapitalLetter(string text)
    {
        var index = 0;
        while (index < text.Length && (char.IsPunctuation(text[index]) || char.IsWhiteSpace(text[index])))
        {
            index++;
        }

        if (index >= text.Length)
        {
            return false;
        }

        return char.IsUpper(text[index]);
    }

    /// <summary>
    /// Maps ASCII 0–9 onto U+06F0–U+06F9, so '7' becomes U+06F7. Other characters, and null or
    /// empty input, come back unchanged.
    /// </summary>
    public static string ConvertDigitsToPersian(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] >= '0' && chars[i] <= '9')
            {
                chars[i] = (char)(0x06F0 + (chars[i] - '0'));
            }
        }

        return new string(chars);
    }

}
