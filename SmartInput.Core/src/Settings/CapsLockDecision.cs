/*
 * Holds whether to correct, the correction mode, and an English letter-case flag that is off by
 * default.
 */
namespace SmartInput.Core.Settings;

public readonly record struct CapsLockDecision(
    bool ProcessCorrection,
    CorrectionMode CorrectionMode,
    bool NormalizeEnglishLetterCase = false);
