/*
 * Turns keys typed under the English layout into Persian replacements and keeps the typing context
 * that those decisions depend on. TryPrepareConversion asks the conversion engine for a
 * conversion. When the engine keeps a word because of its context, it leaves the token text in
 * _wordKeptAsBilingualByContext, and NoteKeptEnglishWord uses that to decide whether the word
 * counts as English or neutral. NoteKeptEnglishWord also saves a snapshot of the context, which
 * RestoreContextOfDeletedKeptWord puts back once if Backspaces delete that word. Other members
 * decide when digits become Persian, add a typed amount in front of a currency unit, and carry out
 * the replacement through the input injector.
 */
using System.Runtime.InteropServices;
using SmartInput.App.Services.Engines;
using SmartInput.Core.Detection;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services;

internal sealed partial class TypingAssistantController : IDisposable
{
    private void NoteKeptEnglishWord(string word)
    {
        // True only when the engine's last declined attempt marked this exact word, compared
        // ordinally, as kept for lack of Persian context.
        var consumesOutcome = _wordKeptAsBilingualByContext is { } kept
            && string.Equals(kept, word, StringComparison.Ordinal);
        // Cleared before anything else, so the engine's flag is used by one word at most.
        _wordKeptAsBilingualByContext = null;
        // The snapshot is taken before NotePreviousWord and RememberEnglishWord change the fields.
        // It therefore holds the context as it stood before this word. It exists only when the
        // word is still found in the known text with no letter or digit after it.
        var keptContext = RestoresContextAfterRetype
            && word.Length > 0
            && TryGetTextBeforeKeptWord(word, out var textBefore)
                ? new KeptWordContext(
                    word,
                    textBefore,
                    _previousStrongLanguage,
                    _wordBeforePreviousStrongLanguage,
                    _previousPersianWordText,
                    _paragraphEnglishWords,
                    _paragraphEnglishProseWords,
                    _previousWordIsNeutralLatin)
                : null;

        // Neutral path: the previous language becomes Unknown and the neutral-Latin flag is set.
        // The word is not remembered as English, so the next word is judged as if no strong word
        // came before it.
        if (consumesOutcome && KeptBilingualWordIsNeutral())
        {
            // Saved only for the log, because NotePreviousWord overwrites it.
            var previous = _previousStrongLanguage;
            NotePreviousWord(StrongTypingLanguage.Unknown, null);
            _previousWordIsNeutralLatin = true;
            _keptWordContext = keptContext;
            Log($"Kept word '{word}' is neutral context: a shared word kept by Contextual priority for want of Persian context after prevLang={previous} (Correction.BilingualKeptWordIsNeutralContext).");
            return;
        }

        // Any other kept word counts as a strong English word and goes into the paragraph's
        // English tally.
        NotePreviousWord(StrongTypingLanguage.English, null);
        RememberEnglishWord(word);
        _keptWordContext = keptContext;
    }

    // A kept bilingual word counts as neutral only in Automatic correction, under the
    // Contextual priority, and when the previous strong word was not English.
    private bool KeptBilingualWordIsNeutral() =>
        _settings.Correction.BilingualKeptWordIsNeutralContext
        && EffectiveCorrectionMode == CorrectionMode.Automatic
        && _settings.Correction.AmbiguousInputPriority == AmbiguousInputPriority.Contextual
        && _previousStrongLanguage != StrongTypingLanguage.English;

    // The known text before the kept word; false when the word is not found
    // there or a letter or digit follows it.
    private bool TryGetTextBeforeKeptWord(string word, out string prefix)
    {
        // Set first so the out value is defined on every false return.
        prefix = string.Empty;
        var knownText = _buffer.KnownTextBeforeCaret;
        // Uses the last occurrence. For known text "salam hello, " and the word "hello", wordStart
        // is 6, nothing after it is a letter, and prefix becomes "salam ". In "hello hellos" the
        // last "hello" is followed by "s", so the result is false.
        var wordStart = knownText.LastIndexOf(word, StringComparison.Ordinal);
        if (wordStart < 0 || knownText[(wordStart + word.Length)..].Any(char.IsLetterOrDigit))
        {
            return false;
        }
        prefix = knownText[..wordStart];
        return true;
    }

    /// <summary>
    /// Bidi controls and trailing whitespace are removed, so a different amount of spacing before
    /// the kept word does not stop a match.
    /// </summary>
    private static string ComparableTextBefore(string text) =>
        BidiControlCharacters.Remove(text).TrimEnd();

    private static bool IsTextTheKeptWordFollowed(string before, string prefix)
    {
        var textBefore = ComparableTextBefore(before);
        var textPrefix = ComparableTextBefore(prefix);
        // An exact match, or, for a current text of at least 64 characters, a prefix that ends
        // with that text. A 64-character remainder equal to the last 64 characters of the saved
        // prefix matches. A 63-character suffix does not.
        return string.Equals(textBefore, textPrefix, StringComparison.Ordinal)
               || (textBefore.Length >= 64
                   && textPrefix.EndsWith(textBefore, StringComparison.Ordinal));
    }

    /// <summary>
    /// Restoring depends on the setting and on Automatic correction being in effect. Both are
    /// checked when the snapshot is taken and again when it is restored.
    /// </summary>
    private bool RestoresContextAfterRetype =>
        _settings.Correction.RestoreContextAfterRetype
        && EffectiveCorrectionMode == CorrectionMode.Automatic;

    // When the backspaces reach the kept word itself and the text before it
    // still matches, the context observed at the word's first letter is
    // restored once.
    private void RestoreContextOfDeletedKeptWord(BufferedToken token)
    {
        // The record is consumed here either way; restoring it is gated on the
        // preconditions still being met now.
        var observation = _keptWordContext;
        // An empty token returns before the record is cleared, so the record stays for a later
        // call.
        if (observation is null || token.Count == 0)
        {
            return;
        }
        _keptWordContext = null;
        // The Backspaces must cover the whole word plus one more. For "hello", 5 are not enough
        // and 6 are.
        if (!RestoresContextAfterRetype
            || observation.Backspaces < observation.Word.Length + 1)
        {
            return;
        }
        var knownText = _buffer.KnownTextBeforeCaret;
        // The token being deleted must still sit at the end of the known text. What comes before
        // it is then compared with the text that came before the kept word.
        var beingDeleted = ShownText(token);
        if (!knownText.EndsWith(beingDeleted, StringComparison.Ordinal))
        {
            return;
        }
        var remaining = knownText[..^beingDeleted.Length];
        // An empty remainder is accepted only when the buffer reports its known text as anchored.
        if ((remaining.Length == 0 && !_buffer.KnownTextAnchored)
            || !IsTextTheKeptWordFollowed(remaining, observation.TextBefore))
        {
            return;
        }
        // Every context field is put back from the snapshot, so the token now being typed is
        // decided as if the kept word had never been there.
        _previousStrongLanguage = observation.PreviousLanguage;
        _previousWordIsNeutralLatin = observation.PreviousWordIsNeutralLatin;
        _wordBeforePreviousStrongLanguage = observation.WordBeforePreviousLanguage;
        _previousPersianWordText = observation.PreviousPersianWordText;
        _paragraphEnglishWords = observation.EnglishWords;
        _paragraphEnglishProseWords = observation.EnglishProseWords;
        Log($"Typing context restored: the kept word '{observation.Word}' was deleted ({observation.Backspaces} Backspaces), so '{beingDeleted}' is decided with prevLang={observation.PreviousLanguage} wordBeforePrevious={observation.WordBeforePreviousLanguage} englishWords={observation.EnglishWords} englishProse={observation.EnglishProseWords}.");
    }

    private bool IsEnglishPhrase(string word)
    {
        // Whitespace is trimmed, only ASCII letters are allowed, and the dictionary is given the
        // lower-case form. " Hello" is looked up as "hello", and "it's" or an empty string gives
        // false.
        var trimmed = word.Trim();
        return trimmed.Length > 0
               && trimmed.All(character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
               && _detectionEngine.IsEnglishWord(trimmed.ToLowerInvariant());
    }

    /// <summary>
    /// U+06F0 to U+06F9 are the extended Arabic-Indic digits ۰ to ۹ used in Persian.
    /// </summary>
    private bool IsPersianDigitKeptForEditing(char character) =>
        PersianDigitsMayBeTypedHere()
        && character >= '\u06F0' && character <= '\u06F9';

    /// <summary>
    /// Persian digits need the setting, Automatic correction, and a priority other than English.
    /// </summary>
    private bool PersianDigitsMayBeTypedHere() =>
        _settings.Correction.PersianDigitsInPersianText
        && EffectiveCorrectionMode == CorrectionMode.Automatic
        && _settings.Correction.AmbiguousInputPriority != AmbiguousInputPriority.English;

    private bool PersianDigitEditAllowed()
    {
        // Editing continues in Persian digits only when the character just before the caret is one
        // of them and the focused editor does not keep ASCII digits.
        var knownText = _buffer.KnownTextBeforeCaret;
        return knownText.Length > 0
               && IsPersianDigitKeptForEditing(knownText[^1])
               && !_inputInjector.FocusedEditorKeepsAsciiDigits();
    }

    private bool IsPersianDigitConversion(string source, string target)
    {
        return _settings.Correction.PersianDigitsInPersianText
               && PersianDigitPolicy.IsDigitForm(source, target);
    }

    private bool TryInjectPersianEditCharacter(int virtualKey)
    {
        // Types one key as Persian straight away. It is refused when Control, Alt or Windows is
        // held, when the layout is not English, when the target is restricted, or when the key has
        // no US-layout stroke.
        var layout = _layoutService.GetActiveLayout();
        if (_controlDown || _altDown || _windowsDown
            || layout.Language != ActiveLanguage.English
            || IsTargetRestricted()
            || !EnglishUsKeyRenderer.TryCreateStroke(virtualKey, _shiftDown, out var stroke))
        {
            return false;
        }
        // A one-stroke token. It is marked as not starting a sentence, and a single-character
        // target is allowed, so one key can produce one Persian character.
        var token = new BufferedToken([stroke], StartsSentence: false);
        if (!_conversionEngine.TryConvert(
                token,
                layout,
                MappingLayout,
                _settings.Correction,
                PersianConversionTrigger.Forced,
                PersianContextScore,
                allowSingleCharacterTarget: true,
                out var conversion,
                allowPersianDigits: PersianDigitEditAllowed())
            || !conversion.Target.Any(character =>
                character is >= '؀' and <= 'ۿ' && (char.IsLetter(character) || char.IsDigit(character))))
        {
            return false;
        }
        // Nothing is recorded if sending fails, so the buffer and context change only after the
        // text was sent.
        if (!_inputInjector.SendUnicodeText(conversion.Target))
        {
            return false;
        }
        // Recorded so that the buffer's known text includes the injected character.
        _buffer.RecordInjectedText(conversion.Target);
        Log($"Persian editing: typed '{conversion.Target}' for key '{stroke.SourceCharacter}'.");
        // When the previous word was already Persian, the language stays as it is and only the
        // saved word text is cleared. Otherwise Persian becomes the previous strong language.
        if (_previousStrongLanguage == StrongTypingLanguage.Persian)
        {
            _previousPersianWordText = null;
        }
        else
        {
            NotePreviousWord(StrongTypingLanguage.Persian, null);
        }
        return true;
    }

    private bool CanBeginPersianEditAfterBackspace()
    {
        // Persian editing after a Backspace starts only if a conversion exists and the editor's
        // paragraph text still ends with its target.
        return _lastConversion is not null
               && _inputInjector.TryGetCurrentParagraphPrefixText(string.Empty, out var currentPrefix)
               && EndsWithConvertedTarget(currentPrefix, _lastConversion.Target);
    }

    // The paragraph prefix ends with the last conversion's target, bidi control
    // characters ignored on both sides.
    internal static bool EndsWithConvertedTarget(string paragraphPrefix, string lastConversionTarget) =>
        !string.IsNullOrEmpty(lastConversionTarget)
        && BidiControlCharacters.Remove(paragraphPrefix).EndsWith(
            BidiControlCharacters.Remove(lastConversionTarget), StringComparison.Ordinal);

    // The final whitespace-separated visible word of the prefix, plus the
    // whitespace after it; false when the prefix holds no word.
    internal static bool TryExtractTrailingWord(
        string paragraphPrefix,
        out string word,
        out string trailingText)
    {
        // Both out values are set first. trailingText keeps the trailing whitespace even when the
        // result is false: for "   " it is "   " with no word.
        word = string.Empty;
        trailingText = string.Empty;
        var text = BidiControlCharacters.Remove(paragraphPrefix);
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        var end = text.Length;
        // For "ab cd  ", end stops at 5, trailingText is "  ", start goes back to 3, and the word
        // is "cd".
        while (end > 0 && char.IsWhiteSpace(text[end - 1]))
        {
            end--;
        }
        trailingText = text[end..];
        var start = end;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
        {
            start--;
        }
        if (start == end)
        {
            return false; // no word: empty text or trailing whitespace only
        }
        word = text[start..end];
        return true;
    }

    // A word worth tracking after an injection: it carries a character of the
    // Arabic-script block and no ASCII letter.
    internal static bool IsToggleableVisibleWord(string word)
    {
        // "سلام" gives true. "سلامa" gives false at the first ASCII letter. "123" gives false
        // because it has no character from the block.
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }
        var hasPersian = false;
        foreach (var character in word)
        {
            if (character is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
            {
                return false;
            }
            if (character is >= '؀' and <= 'ۿ')
            {
                hasPersian = true;
            }
        }
        return hasPersian;
    }

    private bool TryPrepareConversion(
        BufferedToken token,
        bool forcePersian,
        out string source,
        out string target,
        out string detectionSource,
        out string detectionTarget)
    {
        // Every out value and the saved route are reset first, so an attempt that is declined
        // leaves nothing from an earlier word.
        source = string.Empty;
        target = string.Empty;
        detectionSource = string.Empty;
        detectionTarget = string.Empty;
        _lastPreparedRoute = null;
        var layout = _layoutService.GetActiveLayout();
        // When the layout is not English, the buffer is reset without treating it as a caret move,
        // and the reason is saved in _bufferResetCause.
        if (layout.Language != ActiveLanguage.English)
        {
            Log($"TryPrepareConversion: active layout is {layout.Language}, not English; aborting.");
            _bufferResetCause = "TryPrepareConversion: the active layout was not English, the buffer was reset";
            _buffer.Reset(caretMoved: false);
            return false;
        }
        // A restricted target resets the buffer in the same way.
        if (IsTargetRestricted())
        {
            Log("TryPrepareConversion: protected technical field; aborting.");
            _bufferResetCause = "TryPrepareConversion: protected technical field, the buffer was reset";
            _buffer.Reset(caretMoved: false);
            return false;
        }
        if (!TryResolveConversionTrigger(EffectiveCorrectionMode, forcePersian, out var trigger))
        {
            return false;
        }
        // It must describe the word this attempt is about.
        _wordKeptAsBilingualByContext = null;
        // The Persian context score counts only after a Persian word. Unknown Persian words are
        // allowed only for the Automatic trigger, and so are Persian digits. English prose words
        // are passed only when the setting ignores capitalised terms.
        if (!_conversionEngine.TryConvertWithProseCount(
                token,
                layout,
                MappingLayout,
                _settings.Correction,
                trigger,
                _previousStrongLanguage == StrongTypingLanguage.Persian ? PersianContextScore : 0,
                CanAutoConvertSinglePersianCharacter(token, trigger == PersianConversionTrigger.Automatic),
                out var conversion,
                out var keptAsBilingualByContext,
                trigger == PersianConversionTrigger.Automatic
                && AllowsUnknownPersianWords(
                    _rightToLeftParagraph,
                    _previousStrongLanguage == StrongTypingLanguage.English
                    || _previousWordIsNeutralLatin),
                previousWordIsPersian: _previousStrongLanguage == StrongTypingLanguage.Persian,
                persianWordsInParagraph: _paragraphPersianWords,
                englishWordsInParagraph: _paragraphEnglishWords,
                wordBeforePreviousIsPersian: _wordBeforePreviousStrongLanguage == StrongTypingLanguage.Persian,
                previousWordText: _previousPersianWordText,
                allowPersianDigits: trigger == PersianConversionTrigger.Automatic
                                    && AllowsPersianDigits(token),
                englishProseWordsInParagraph: _settings.Correction.ContextualIgnoresCapitalizedTerms
                    ? _paragraphEnglishProseWords
                    : null))
        {
            // Only an Automatic decline that the engine puts down to context leaves the token text
            // behind. NoteKeptEnglishWord compares that text with the word it is told about.
            if (keptAsBilingualByContext && trigger == PersianConversionTrigger.Automatic)
            {
                _wordKeptAsBilingualByContext = TokenText(token);
            }
            Log($"TryPrepareConversion: engine declined (trigger={trigger}, strokes={token.Count}).");
            return false;
        }
        _lastPreparedRoute = conversion.Route;
        // When the engine's source is the typed token text, the token's shown text is used in its
        // place, so the replacement works on the form the editor displays.
        source = string.Equals(conversion.Source, TokenText(token), StringComparison.Ordinal)
            ? ShownText(token)
            : conversion.Source;
        target = conversion.Target;
        detectionSource = conversion.DetectionSource;
        detectionTarget = conversion.DetectionTarget;
        return true;
    }

    private bool AllowsPersianDigits(BufferedToken token)
    {
        // Each refusal below is logged with a digits tag. The log keeps only the last 40
        // characters of the typed text.
        if (!_settings.Correction.PersianDigitsInPersianText || token.Count == 0)
        {
            return false;
        }
        var typed = TokenText(token);
        // Only numerals qualify. "1,250.5" passes, "," fails because it has no digit, and "12a"
        // fails.
        if (!LooksLikeNumber(typed))
        {
            return false;
        }
        // The numeral's shape is checked first, then the previous-word policy, then the focused
        // editor. The first check that fails gives the logged reason.
        if (!PersianDigitPolicy.IsEligibleShape(typed))
        {
            Log($"Persian digits: '{DiagnosticLog.Tail(typed, 40)}' kept as typed (digits:shape).");
            return false;
        }
        if (!PersianDigitPolicy.Allows(
                _settings.Correction.AmbiguousInputPriority,
                previousWordIsPersian: _previousStrongLanguage == StrongTypingLanguage.Persian,
                previousWordIsEnglish: _previousStrongLanguage == StrongTypingLanguage.English))
        {
            Log($"Persian digits: '{DiagnosticLog.Tail(typed, 40)}' kept as typed (digits:previous-word-not-persian; priority={_settings.Correction.AmbiguousInputPriority} previous={_previousStrongLanguage}).");
            return false;
        }
        // In a spreadsheet, code editor or terminal a digit stroke stays ASCII.
        if (_inputInjector.FocusedEditorKeepsAsciiDigits())
        {
            Log($"Persian digits: '{DiagnosticLog.Tail(typed, 40)}' kept as typed (digits:process; a spreadsheet, code editor or terminal has focus).");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The text needs at least one ASCII digit, and every character must be an ASCII digit, a comma
    /// or a point.
    /// </summary>
    private static bool LooksLikeNumber(string typed) =>
        typed.Length > 0
        && typed.Any(char.IsAsciiDigit)
        && typed.All(character => char.IsAsciiDigit(character) || character is ',' or '.');

    // With Persian digits enabled, a numeral is not judged at the point key:
    // it waits for its own boundary.
    private bool DigitsWaitForTheirBoundary(BufferedToken token, ImmediatePunctuation punctuation)
    {
        // Applies only to a "." point key that follows a numeral, with Persian digits enabled.
        if (!_settings.Correction.PersianDigitsInPersianText
            || token.Count == 0
            || !string.Equals(punctuation.SourceText, ".", StringComparison.Ordinal))
        {
            return false;
        }
        var typed = TokenText(token);
        if (!LooksLikeNumber(typed))
        {
            return false;
        }
        // The result is true whether or not the policy allows Persian digits; the policy decides
        // only whether this is logged. "3" followed by "." is therefore never judged at the point,
        // so "3.14" is judged whole at its own boundary.
        if (PersianDigitPolicy.Allows(
                _settings.Correction.AmbiguousInputPriority,
                _previousStrongLanguage == StrongTypingLanguage.Persian,
                _previousStrongLanguage == StrongTypingLanguage.English))
        {
            Log($"Persian digits: '{DiagnosticLog.Tail(typed, 40)}' is not judged at the point key (digits:immediate-punctuation); it waits for the end of its word.");
        }
        return true;
    }

    internal static bool TryResolveConversionTrigger(
        CorrectionMode mode,
        bool forcePersian,
        out PersianConversionTrigger trigger)
    {
        // Every path returns true. The false result is never produced by the code shown.
        if (forcePersian)
        {
            trigger = PersianConversionTrigger.Forced;
            return true;
        }
        // forcePersian overrides the mode. Manual yields Forced and every other mode yields
        // Automatic.
        trigger = mode == CorrectionMode.Manual
            ? PersianConversionTrigger.Forced
            : PersianConversionTrigger.Automatic;
        return true;
    }

    // Extends a currency unit's replacement with the amount typed before it,
    // taken from the editor's text or from the typed keys.
    private AmountExpansion? ExpandPersianAmountReplacement(
        BufferedToken currencyToken,
        string detectedTarget,
        ref string source,
        ref string target,
        bool editorConfirmsReplacement = false)
    {
        // Amounts are added only when formatting is on, the detected target is a currency unit,
        // and there is a source.
        if (!_settings.Correction.FormatPersianAmounts
            || !_lexiconStore.IsCurrencyUnit(detectedTarget)
            || source.Length == 0)
        {
            return null;
        }
        // The unguarded path changes source and target in place and returns null even after it has
        // added an amount.
        if (!_settings.Correction.GuardAmountExpansion)
        {
            ExpandPersianAmountReplacementUnguarded(currencyToken, ref source, ref target);
            return null;
        }
        // The keys' amount is read first because the editor's amount is accepted only when it
        // agrees with it.
        var keyAmount = ReadKeyBufferAmount(currencyToken);
        var editorAmount = ReadEditorAmount(source, keyAmount, editorConfirmsReplacement, out var vetoed);
        string amountSource;
        string amountTarget;
        string? origin;
        // The editor's amount comes first. The keys' amount is used only when nothing was vetoed
        // and the start of its token is known. Otherwise the unit is converted on its own.
        if (editorAmount is { } fromEditor)
        {
            amountSource = fromEditor.Source;
            amountTarget = fromEditor.Target;
            origin = "from the editor's text, agreeing with the keys or confirmed by the editor";
        }
        else if (vetoed is null && keyAmount is { StartKnown: true } fromKeys)
        {
            amountSource = fromKeys.Source + fromKeys.Spacing;
            amountTarget = fromKeys.Formatted + fromKeys.Spacing;
            origin = "from the typed keys";
        }
        else
        {
            Log($"Amount: not formatted ({vetoed ?? (keyAmount is null ? "no amount typed before the unit" : "the typed amount's start is unknown")}); the unit is converted alone.");
            return null;
        }
        Log($"Amount: '{amountSource}' -> '{amountTarget}' {origin}.");
        // The amount is put in front of both strings, so one replacement covers the number, the
        // spacing and the unit.
        source = amountSource + source;
        target = amountTarget + target;
        return new AmountExpansion(amountSource, amountTarget);
    }

    // The number typed as the token before the unit, when the known text still
    // ends with it, the spacing and the unit.
    private KeyBufferAmount? ReadKeyBufferAmount(BufferedToken currencyToken)
    {
        // The unit must have typed spaces before it. Those spaces separate it from the number's
        // token.
        if (!currencyToken.HasLeadingSpace || currencyToken.LeadingSpaceCount == 0)
        {
            return null;
        }
        var previous = _buffer.GetPreviousToken();
        if (previous.Count == 0)
        {
            return null;
        }
        // The number is rebuilt from the strokes' source characters, not from the shown text.
        var typed = new string(previous.Strokes.Select(stroke => stroke.SourceCharacter).ToArray());
        if (!PersianAmountFormatter.TryFormat(typed, out var formatted))
        {
            return null;
        }
        // The spacing is rebuilt as that many plain spaces. For "250" and one space, the known
        // text must end with the shown "250", a space and the unit's shown text, compared ignoring
        // case.
        var spacing = new string(' ', currencyToken.LeadingSpaceCount);
        var expected = ShownText(previous) + spacing + ShownText(currencyToken);
        if (!_buffer.KnownTextBeforeCaret.EndsWith(expected, StringComparison.OrdinalIgnoreCase))
        {
            Log($"Amount: the keys' previous word '{typed}' is no longer before the unit in the known text; it is not used.");
            return null;
        }
        return new KeyBufferAmount(typed, spacing, formatted, previous.StartKnown);
    }

    // The amount the editor shows before the unit; accepted only when it agrees
    // with the typed keys or the editor must confirm the replacement. The
    // reason a found amount is refused is reported through vetoed.
    private AmountExpansion? ReadEditorAmount(
        string source,
        KeyBufferAmount? keyAmount,
        bool editorConfirmsReplacement,
        out string? vetoed)
    {
        vetoed = null;
        // The editor is not consulted when replacing from the key buffer, when its text is marked
        // untrusted, when its prefix cannot be read, when there is no text before the source, or
        // when the prefix does not end with the source.
        if (_replaceUsingKeyBuffer
            || _editorTextUntrusted
            || !_inputInjector.TryGetCurrentParagraphPrefixText(source, out var paragraphPrefix)
            || paragraphPrefix.Length <= source.Length
            || !PhysicalTextEquals(paragraphPrefix[^source.Length..], source))
        {
            return null;
        }
        var textBefore = paragraphPrefix[..^source.Length];
        if (PersianAmountFormatter.TryExtractTrailing(textBefore, true, out var number, out var spacing, out var formatted))
        {
            // The editor's number and spacing must match the typed number and spacing exactly. An
            // editor that must confirm the replacement is accepted without that match.
            var agreesWithKeys = keyAmount is { } typed
                && string.Equals(number + spacing, typed.Source + typed.Spacing, StringComparison.Ordinal);
            if (agreesWithKeys || editorConfirmsReplacement)
            {
                return new AmountExpansion(number + spacing, formatted + spacing);
            }
            vetoed = keyAmount is null
                ? "the editor shows a number the keys did not type now"
                : "the editor shows another number than the keys typed";
            return null;
        }
        // When confirmation is required, finding no amount is itself a veto, so the typed keys are
        // not used either.
        if (editorConfirmsReplacement)
        {
            vetoed = "the editor, which must confirm the replacement, shows no amount standing before the unit";
            return null;
        }
        // With no amount in the editor, a veto is set only when the typed number is missing there
        // or is joined to earlier text. If vetoed stays null, the caller falls back to the keys.
        if (keyAmount is { } keys)
        {
            var typedAmount = keys.Source + keys.Spacing;
            if (!textBefore.EndsWith(typedAmount, StringComparison.Ordinal))
            {
                vetoed = "the editor does not show the typed number before the unit";
            }
            else if (!PersianAmountFormatter.StartsAtWordBoundary(textBefore, textBefore.Length - typedAmount.Length))
            {
                vetoed = "the editor shows the typed number joined to text before it";
            }
        }
        return null;
    }

    private void ExpandPersianAmountReplacementUnguarded(
        BufferedToken currencyToken,
        ref string source,
        ref string target)
    {
        // The editor's trailing number is used without comparing it with the keys.
        if (_inputInjector.TryGetCurrentParagraphPrefixText(source, out var paragraphPrefix)
            && PersianAmountFormatter.TryExtractTrailing(
                paragraphPrefix[..^source.Length],
                out var number,
                out var spacing,
                out var formatted))
        {
            source = number + spacing + source;
            target = formatted + spacing + target;
            return;
        }
        // Fallback: the previous typed token and the leading spaces, with no check against the
        // known text.
        if (!currencyToken.HasLeadingSpace || currencyToken.LeadingSpaceCount == 0)
        {
            return;
        }
        var previous = _buffer.GetPreviousToken();
        if (previous.Count == 0)
        {
            return;
        }
        var typed = new string(previous.Strokes.Select(stroke => stroke.SourceCharacter).ToArray());
        if (!PersianAmountFormatter.TryFormat(typed, out var typedFormatted))
        {
            return;
        }
        var typedSpacing = new string(' ', currencyToken.LeadingSpaceCount);
        source = typed + typedSpacing + source;
        target = typedFormatted + typedSpacing + target;
    }

    private bool ReplacePreviousToken(
        string source,
        string target,
        bool setRightToLeft = false,
        bool releaseActiveModifiers = false,
        bool isManual = false,
        bool requireEditorConfirmation = false)
    {
        // In paragraph-prefix mode the whole replacement is handled by
        // ReplacePreviousTokenMarkingParagraph.
        if (UsesParagraphPrefix)
        {
            return ReplacePreviousTokenMarkingParagraph(
                source,
                target,
                setRightToLeft,
                releaseActiveModifiers,
                isManual,
                requireEditorConfirmation);
        }
        var replaced = _inputInjector.ReplacePreviousToken(
            source,
            target,
            null,
            setRightToLeft || _rightToLeftParagraph,
            null,
            _rightToLeftParagraph,
            ShouldStartRightToLeftEmbedding(),
            _rightToLeftEmbeddingOpen,
            false,
            releaseActiveModifiers,
            requireEditorConfirmation,
            "",
            false);
        Log($"ReplacePreviousToken returned {replaced}; LastSendInputError={_inputInjector.LastSendInputError}.");
        if (replaced)
        {
            // After a successful replacement the paragraph is treated as right-to-left. The
            // embedding flag, once set, stays set.
            _buffer.MarkConverted(false, "", null);
            _rightToLeftParagraph = true;
            _rightToLeftEmbeddingOpen = _rightToLeftEmbeddingOpen
                || _inputInjector.LastReplacementStartedRightToLeftEmbedding;
            // The conversion is recorded with the injector's reported source and target, which is
            // what was actually sent. A later Backspace check compares the editor's text with that
            // target.
            _lastConversion = new LastConversion(
                _inputInjector.LastReplacementSource,
                _inputInjector.LastReplacementTarget,
                DateTime.UtcNow,
                _inputInjector.LastReplacementStartedRightToLeftEmbedding,
                isManual,
                null,
                false,
                null,
                0);
            // The injected target becomes the previous Persian word for the next decision.
            NotePreviousWord(StrongTypingLanguage.Persian, _inputInjector.LastReplacementTarget);
        }
        return replaced;
    }
}
