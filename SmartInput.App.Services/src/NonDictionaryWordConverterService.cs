/*
 * Hands whole-text conversion to the injected engine, always passing the settings'
 * ProtectEnglishInWholeTextConversion flag as the last argument. One method returns only the text;
 * the other also returns the list of individual conversions.
 */
using System.Collections.Generic;
using SmartInput.App.Services.Engines;
using SmartInput.Core.Settings;

namespace SmartInput.App.Services;

internal sealed class NonDictionaryWordConverterService
{
    private readonly IPersianConversionEngine _conversionEngine;
    public NonDictionaryWordConverterService(IPersianConversionEngine conversionEngine) => _conversionEngine = conversionEngine;
    public string ConvertNonDictionaryWords(string text, PersianKeyboardLayout persianKeyboardLayout, CorrectionSettings settings)
        => _conversionEngine.ConvertEnglishVisibleText(text, persianKeyboardLayout, settings, settings.ProtectEnglishInWholeTextConversion);

    public VisibleTextConversionResult ConvertNonDictionaryWordsWithDetails(string text, PersianKeyboardLayout persianKeyboardLayout, CorrectionSettings settings)
        => _conversionEngine.ConvertEnglishVisibleTextWithDetails(text, persianKeyboardLayout, settings, settings.ProtectEnglishInWholeTextConversion);
}

internal sealed record VisibleTextConversionResult(string Text, IReadOnlyList<PersianConversion> Conversions);

/// <summary>
/// Route may be omitted and then stays null; the other four values are required.
/// </summary>
internal sealed record PersianConversion(string Source, string Target, string DetectionSource, string DetectionTarget, string? Route = null);
