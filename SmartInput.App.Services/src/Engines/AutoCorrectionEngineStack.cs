/*
 * Bundles the parts that correct typing (detection, physical key translation, Persian conversion
 * and text injection) into one immutable record, along with the engine kind that produced them.
 * Create is the only factory shown. It builds one SmartDetectionEngine and one
 * PhysicalKeyTranslator, and passes those same instances into the PersianConversionEngine, so the
 * stack's Detection and Translator are the objects the conversion uses.
 */
using SmartInput.Core.Detection;
using SmartInput.Core.Detection.Smart;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services.Engines;

/// <summary>
/// The complete typing-correction system selected by the user: detection,
/// physical key translation, Persian conversion and Unicode text injection.
/// </summary>
internal sealed record AutoCorrectionEngineStack(
    TypingEngine Engine,
    IDetectionEngine Detection,
    IPhysicalKeyTranslator Translator,
    IPersianConversionEngine Conversion,
    IInputInjector Injector)
{
    public string DisplayName => Engine == TypingEngine.Classic ? "Classic" : "Smart";

    /// <summary>Backspace may reopen only the Smart buffered model.</summary>
    public bool SupportsReopenOnBackspace => Engine is TypingEngine.Smart;

    public static AutoCorrectionEngineStack Create(
        TypingEngine engine,
        LexiconStore lexicon,
        IInputInjector? injector = null)
    {
        // The switch has only the discard arm, so any engine value, Classic included, builds the
        // Smart stack.
        return engine switch
        {
            _ => CreateSmart(lexicon, injector)
        };
    }

    private static AutoCorrectionEngineStack CreateSmart(LexiconStore lexicon, IInputInjector? injector)
    {
        var detection = new SmartDetectionEngine(
            lexicon,
            new TechnicalPatternDetector());
        var translator = new PhysicalKeyTranslator();

        // A null injector is replaced with a new InputInjector, so the Injector member is never
        // null.
        return new AutoCorrectionEngineStack(
            TypingEngine.Smart,
            detection,
            translator,
            new PersianConversionEngine(translator, detection, lexicon),
            injector ?? new InputInjector());
    }
}
