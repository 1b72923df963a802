using SmartInput.Core.Settings;

namespace SmartInput.App.Services.Engines;

/// <summary>
/// The physical-key translation the typing controller reaches through the engine stack: which
/// shifted keys type a Persian letter, and visible English text mapped key by key to Persian.
/// </summary>
internal interface IPhysicalKeyTranslator
{
    bool IsShiftedPersianLetterKey(int virtualKey, PersianKeyboardLayout persianKeyboardLayout);

    bool TryConvertVisibleText(string input, PersianKeyboardLayout persianKeyboardLayout, out string output);
}
