/*
 * Normalizes an Azure region setting: a blank value becomes "global", anything else is trimmed and
 * lowercased, and the result must be at most 64 characters of ASCII lowercase letters or digits,
 * else a localized error is returned.
 */
using SmartInput.Core.Text.Localization;
using System.Net.Http.Json;

namespace SmartInput.App.Services.Translation;

internal static class AzureTranslationConfiguration
{
    public static bool TryNormalizeRegion(string? value, out string region, out string error)
    {
        region = string.IsNullOrWhiteSpace(value) ? "global" : value.Trim().ToLowerInvariant();
        error = string.Empty;
        if (region == "global")
        {
            return true;
        }

        // Example: " East US " becomes "east us", and its space fails this check, though region
        // still holds that normalized value.
        if (region.Length > 64 || region.Any(character =>
                character is not (>= 'a' and <= 'z') and not (>= '0' and <= '9')))
        {
            error = MessageText.Format(MessageKey.AzureRegionInvalid, "global", "australiaeast");
            return false;
        }

        return true;
    }
}
