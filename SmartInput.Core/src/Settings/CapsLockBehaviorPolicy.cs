/*
 * Maps the typing mode, CapsLock behavior and CapsLock state to what input handling should do,
 * using pure static functions that keep no state. Resolve builds a CapsLockDecision: whether
 * correction runs, which correction mode applies, and whether English letter case is normalized.
 * ResolveCorrectionMode and ResolveLayoutTarget answer narrower questions from the same behavior
 * mapping. Each behavior-dependent decision first passes the behavior through Normalize, so an
 * undefined enum value acts as SwitchToEnglish. TryGetNormalCaseCharacter turns an A–Z key into a
 * letter cased only by Shift.
 */
namespace SmartInput.Core.Settings;

/// <summary>Defines immediately discoverable CapsLock behavior and its pure decisions.</summary>
public static class CapsLockBehaviorPolicy
{
    internal const int RetiredWindowsDefault = 3;

    public static bool IsLanguageSwitch(CapsLockBehavior behavior) =>
        behavior is CapsLockBehavior.SwitchToPersian or CapsLockBehavior.SwitchToEnglish;

    public static bool IsCorrectionWhileOn(CapsLockBehavior behavior) =>
        behavior is CapsLockBehavior.AutomaticCorrectionWhileOn or CapsLockBehavior.ManualCorrectionWhileOn;

    /// <summary>
    /// Values outside the enum's defined members, such as an arbitrary integer cast to
    /// CapsLockBehavior, fall back to SwitchToEnglish, so callers always get a defined behavior.
    /// </summary>
    public static CapsLockBehavior Normalize(CapsLockBehavior behavior) =>
        Enum.IsDefined(behavior) ? behavior : CapsLockBehavior.SwitchToEnglish;

    /// <param name="typingMode">The main typing mode.</param>
    /// <param name="configuredCorrectionMode">The configured Manual/Automatic mode for ordinary typing.</param>
    /// <param name="behavior">The CapsLock behavior.</param>
    /// <param name="englishTypingStyle">English CapsLock typing style.</param>
    /// <param name="capsLockEnabled">Whether CapsLock is currently enabled.</param>
    public static CapsLockDecision Resolve(TypingMode typingMode, CorrectionMode configuredCorrectionMode,
        CapsLockBehavior behavior, CapsLockEnglishTypingStyle englishTypingStyle,
        bool capsLockEnabled)
    {
        // In plain Manual or Automatic typing, correction runs only while CapsLock is off, and the
        // configured correction mode is kept.
        if (typingMode is TypingMode.Manual or TypingMode.Automatic)
            return new CapsLockDecision(ProcessCorrection: !capsLockEnabled, configuredCorrectionMode, NormalizeEnglishLetterCase: false);

        // Reaching here means the mode is not Manual or Automatic; any mode other than
        // CapsLockSwitch, and CapsLockSwitch with CapsLock off, both turn correction off.
        if (typingMode != TypingMode.CapsLockSwitch || !capsLockEnabled)
            return new CapsLockDecision(ProcessCorrection: false, configuredCorrectionMode, NormalizeEnglishLetterCase: false);

        // Only CapsLockSwitch with CapsLock on gets here. SwitchToEnglish never corrects but
        // normalizes case when the style is NormalCase; the two correction behaviors force their
        // own mode and normalize case; SwitchToPersian falls to the default and does nothing
        // extra.
        return Normalize(behavior) switch
        {
            CapsLockBehavior.SwitchToEnglish => new CapsLockDecision(
                ProcessCorrection: false,
                configuredCorrectionMode,
                NormalizeEnglishLetterCase: englishTypingStyle == CapsLockEnglishTypingStyle.NormalCase),

            CapsLockBehavior.AutomaticCorrectionWhileOn => new CapsLockDecision(
                ProcessCorrection: true, CorrectionMode.Automatic, NormalizeEnglishLetterCase: true),

            CapsLockBehavior.ManualCorrectionWhileOn => new CapsLockDecision(
                ProcessCorrection: true, CorrectionMode.Manual, NormalizeEnglishLetterCase: true),

            _ => new CapsLockDecision(ProcessCorrection: false, configuredCorrectionMode, NormalizeEnglishLetterCase: false)
        };
    }

    /// <summary>Returns whether a physical letter should bypass the state machine in manual CapsLock mode.</summary>
    public static bool TypesPersianDirectly(TypingMode typingMode, CapsLockBehavior behavior,
        bool capsLockEnabled, bool manualTypesDirectly) =>
        manualTypesDirectly && capsLockEnabled &&
        typingMode == TypingMode.CapsLockSwitch &&
        Normalize(behavior) == CapsLockBehavior.ManualCorrectionWhileOn;

    /// <summary>Returns the correction mode that applies for the given typing mode and CapsLock behavior.</summary>
    public static CorrectionMode ResolveCorrectionMode(TypingMode typingMode, CapsLockBehavior behavior,
        CorrectionMode configuredCorrectionMode)
    {
        // Unlike Resolve, this ignores the CapsLock state: CapsLockSwitch with
        // ManualCorrectionWhileOn yields Manual even while CapsLock is off.
        if (typingMode != TypingMode.CapsLockSwitch)
            return configuredCorrectionMode;

        return Normalize(behavior) switch
        {
            CapsLockBehavior.AutomaticCorrectionWhileOn => CorrectionMode.Automatic,
            CapsLockBehavior.ManualCorrectionWhileOn => CorrectionMode.Manual,
            _ => configuredCorrectionMode
        };
    }

    /// <summary>Returns which physical input source should be selected for the decision.</summary>
    public static CapsLockLayoutTarget ResolveLayoutTarget(CapsLockBehavior behavior, bool capsLockEnabled) =>
        Normalize(behavior) switch
        {
            CapsLockBehavior.SwitchToEnglish => capsLockEnabled ? CapsLockLayoutTarget.English : CapsLockLayoutTarget.Persian,
            CapsLockBehavior.SwitchToPersian => capsLockEnabled ? CapsLockLayoutTarget.Persian : CapsLockLayoutTarget.English,
            CapsLockBehavior.AutomaticCorrectionWhileOn or CapsLockBehavior.ManualCorrectionWhileOn =>
                capsLockEnabled ? CapsLockLayoutTarget.English : CapsLockLayoutTarget.Previous,
            _ => CapsLockLayoutTarget.None
        };

    public static bool TryGetNormalCaseCharacter(int virtualKey, bool shiftDown, out char character)
    {
        // Windows virtual-key codes 0x41 to 0x5A are the letter keys A to Z; any other key yields
        // false and a null character.
        if (virtualKey is < 0x41 or > 0x5A)
        {
            character = '\0';
            return false;
        }

        // Shift picks the uppercase base 'A' (0x41), otherwise the lowercase base 'a' (0x61).
        // CapsLock is not consulted. For example, key 0x43 without Shift gives 0x61 + 2, which is
        // 'c'.
        var offset = shiftDown ? 0x41 : 0x61;
        character = (char)(offset + virtualKey - 0x41);
        return true;
    }
}
