/*
 * Immutable record pairing source and target text with detection and protection fields and a
 * shifted-letter flag.
 */
namespace SmartInput.App.Services;

internal sealed record PhysicalTranslationCandidate(string Source, string Target, string DetectionSource, string DetectionTarget, string ProtectionSource, bool StartsWithShiftedPersianLetter);
