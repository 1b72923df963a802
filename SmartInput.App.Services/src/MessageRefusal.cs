/*
 * Pairs a message key with optional format values and renders it in the current or a given UI
 * language, formatting only when values exist.
 */
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

internal sealed record MessageRefusal(MessageKey Key, params object[] Values)
{
    public string Text => In(TextCatalog.Language);

    public string In(UiLanguage language)
        => Values.Length != 0
            ? MessageText.FormatIn(Key, language, Values)
            : MessageText.Get(Key, language);
}
