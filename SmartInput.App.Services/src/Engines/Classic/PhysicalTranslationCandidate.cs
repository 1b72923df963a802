namespace SmartInput.App.Services.Engines.Classic;

/// <summary>
/// Represents one classic physical-layout candidate. Normal conversion uses
/// the source and target; Auto can project both into a detection layout.
/// </summary>
/// <param name="Source">Target-layout text to replace.</param>
/// <param name="Target">Text to insert, usually Persian.</param>
/// <param name="DetectionSource">Same candidate in the paired detection layout.</param>
/// <param name="DetectionTarget">Source-language projection of the target.</param>
/// <param name="ProtectionSource">Target-layout sequences protected while a longer candidate can match.</param>
/// <param name="StartsWithShiftedPersianLetter">Whether the candidate needs a leading Shift key.</param>
internal sealed record PhysicalTranslationCandidate(
    string Source,
    string Target,
    string DetectionSource,
    string DetectionTarget,
    string ProtectionSource,
    bool StartsWithShiftedPersianLetter);
