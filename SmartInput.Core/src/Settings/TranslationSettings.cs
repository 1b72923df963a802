/*
 * Defines the translation settings record and the fixed lists of model and provider choices that
 * go with it. Model options hold message keys and look up their localized name, size and summary
 * through MessageText each time a property is read. Both catalogs match a stored alias or id
 * case-insensitively and fall back to their first entry, so an unknown or null value still yields
 * an option.
 */
using SmartInput.Core.Text;
using SmartInput.Core.Text.Localization;

namespace SmartInput.Core.Settings;

public sealed record TranslationModelOption(
    string Alias,
    MessageKey Name,
    MessageKey Size,
    MessageKey Summary)
{
    public string DisplayName => MessageText.Get(Name);

    public string DownloadSize => MessageText.Get(Size);

    public string Description => MessageText.Get(Summary);

    public override string ToString()
    {
        return $"{DisplayName} ({DownloadSize})";
    }
}

public static class TranslationModelCatalog
{
    /// <summary>
    /// Order matters: Resolve falls back to the first entry, whose alias is the same as
    /// DefaultModelAlias.
    /// </summary>
    public static IReadOnlyList<TranslationModelOption> Models { get; } =
    [
        new TranslationModelOption("qwen2.5-1.5b", MessageKey.ModelBalanced, MessageKey.ModelBalancedSize, MessageKey.ModelBalancedSummary),
        new TranslationModelOption("qwen2.5-0.5b", MessageKey.ModelCompact, MessageKey.ModelCompactSize, MessageKey.ModelCompactSummary),
        new TranslationModelOption("qwen2.5-7b", MessageKey.ModelQuality, MessageKey.ModelQualitySize, MessageKey.ModelQualitySummary)
    ];

    public static TranslationModelOption Resolve(string alias)
    {
        // For example, "QWEN2.5-7B" matches the third entry, while null or "qwen3" returns the
        // first one.
        return Models.FirstOrDefault(model => string.Equals(model.Alias, alias, StringComparison.OrdinalIgnoreCase))
            ?? Models[0];
    }
}

public sealed record TranslationProviderOption(
    string Id,
    string DisplayName,
    string PrivacyLabel)
{
    public override string ToString()
    {
        return DisplayName;
    }
}

public static class TranslationProviderCatalog
{
    /// <summary>
    /// The first entry, the local provider, is what Resolve returns for an id it does not know.
    /// </summary>
    public static IReadOnlyList<TranslationProviderOption> Providers { get; } =
    [
        new TranslationProviderOption(TranslationSettings.LocalProvider, "On-device", "Text stays on this computer"),
        new TranslationProviderOption(TranslationSettings.AzureProvider, "Azure Translator", "Selected text is sent to Microsoft Azure")
    ];

    public static TranslationProviderOption Resolve(string id)
    {
        return Providers.FirstOrDefault(provider => string.Equals(provider.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? Providers[0];
    }
}

public sealed record TranslationSettings
{
    public const string LocalProvider = "local";
    public const string AzureProvider = "azure";
    public const string DefaultTargetLanguage = "en";
    public const string DefaultModelAlias = "qwen2.5-1.5b";

    public bool Enabled { get; init; }
    /// <summary>
    /// Stored as a plain string, so a value outside the provider catalog resolves to the local
    /// provider.
    /// </summary>
    public string Provider { get; init; } = LocalProvider;
    public string TargetLanguage { get; init; } = DefaultTargetLanguage;
    public string ModelAlias { get; init; } = DefaultModelAlias;
    public bool UpdateParagraphDirection { get; init; } = true;
    public bool UndoWithUndoShortcut { get; init; } = true;
    public bool AllowClipboardFallback { get; init; } = true;
    public bool WarmUpLocalModel { get; init; }
    public string AzureRegion { get; init; } = "global";
}
