/*
 * Classifies a focused text field from its automation metadata and returns a reason string telling
 * whether the field is protected. IsProtected feeds ProtectionReason's result to Protects.
 * ProtectionReason applies its rules in a fixed order, so the first match decides the reason.
 * IsAddressBar and LooksLikeUrl supply the address-bar and URL tests. The class holds no mutable
 * state; its lookup tables are read-only.
 */
using System.Net;
using System.Net.Sockets;

namespace SmartInput.Windows.Input;

/// <summary>
/// Pure provenance rules for automation metadata. A turned-off address bar is
/// recognised before the URL value case.
/// </summary>
public static class TechnicalTextFieldClassifier
{
    /// <summary>
    /// Any reason starting with this prefix means unprotected; the suffixed variants record which
    /// switch let the field through.
    /// </summary>
    public const string NotProtected = "none";
    public const string AddressBarTurnedOff = "none:address-bar-turned-off";
    public const string WebAddressTurnedOff = "none:url-value-turned-off";
    private static readonly HashSet<string> BrowserProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "arc", "brave", "chrome", "firefox", "msedge", "opera", "opera_gx", "vivaldi",
    };
    /// <summary>
    /// These weak markers count only inside a listed browser process; the strong markers below
    /// count in any process.
    /// </summary>
    private static readonly string[] AddressFieldMarkers =
    {
        "address and search", "address bar", "location bar", "url bar",
    };
    private static readonly string[] StrongAddressFieldMarkers =
    {
        "omnibox", "urlbar",
    };
    private static readonly HashSet<string> UrlSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "chrome", "edge", "file", "ftp", "http", "https", "ws", "wss",
    };
    /// <summary>
    /// Matched as case-insensitive substrings; the first hit in this order becomes the reason
    /// suffix, e.g. "payment:cvv".
    /// </summary>
    private static readonly string[] PaymentFieldMarkers =
    {
        "name-on-card", "nameoncard", "cardholder", "card-number", "cardnumber", "card number",
        "cc-name", "cc-number", "cc-exp", "cc-csc", "cvc", "cvv",
    };

    public static bool IsProtected(
        TechnicalTextFieldSnapshot field,
        bool protectPaymentFields = false,
        bool protectAddressBars = true,
        bool protectWebAddressValues = true)
        => Protects(ProtectionReason(field, protectPaymentFields, protectAddressBars, protectWebAddressValues));

    /// <summary>
    /// Reasons such as "password" or "address-bar" are protected, while "none" and both "none:"
    /// variants are not.
    /// </summary>
    public static bool Protects(string reason)
        => !reason.StartsWith(NotProtected, StringComparison.Ordinal);

    public static string ProtectionReason(
        TechnicalTextFieldSnapshot field,
        bool protectPaymentFields = false,
        bool protectAddressBars = true,
        bool protectWebAddressValues = true)
    {
        // A password field is protected whatever the switches say.
        if (field.IsPassword)
        {
            return "password";
        }

        // This runs before the URL test, so a URL sitting in an address bar whose protection is
        // off is not refused as "url-value".
        if (!protectAddressBars && IsAddressBar(field))
        {
            return AddressBarTurnedOff;
        }

        // Holds the outcome of the URL rule, so every later fall-through reports that the URL
        // switch, not the absence of a URL, let the field pass.
        var webAddressProtectionOff = NotProtected;
        if (LooksLikeUrl(field.Value))
        {
            if (protectWebAddressValues)
            {
                return "url-value";
            }

            webAddressProtectionOff = WebAddressTurnedOff;
        }

        // Only Edit controls go on to the marker rules; for other controls only the password and
        // URL rules apply.
        if (!string.Equals(field.ControlType, "Edit", StringComparison.OrdinalIgnoreCase))
        {
            return webAddressProtectionOff;
        }

        var metadata = string.Join(' ', field.Name, field.AutomationId, field.ClassName);
        if (StrongAddressFieldMarkers.Any(marker =>
            metadata.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return "address-bar";
        }

        // Strong address markers have already won; payment markers are tested before the weak
        // browser markers.
        if (protectPaymentFields)
        {
            var paymentMarker = PaymentFieldMarkers.FirstOrDefault(marker =>
                metadata.Contains(marker, StringComparison.OrdinalIgnoreCase));
            if (paymentMarker is not null)
            {
                return $"payment:{paymentMarker}";
            }
        }

        return BrowserProcesses.Contains(field.ProcessName) && AddressFieldMarkers.Any(marker =>
            metadata.Contains(marker, StringComparison.OrdinalIgnoreCase))
            ? "address-bar"
            : webAddressProtectionOff;
    }

    /// <summary>
    /// Repeats the two address-bar tests from ProtectionReason, including the Edit check, with no
    /// password, URL or payment checks.
    /// </summary>
    public static bool IsAddressBar(TechnicalTextFieldSnapshot field)
    {
        if (!string.Equals(field.ControlType, "Edit", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var metadata = string.Join(' ', field.Name, field.AutomationId, field.ClassName);
        return StrongAddressFieldMarkers.Any(marker =>
            metadata.Contains(marker, StringComparison.OrdinalIgnoreCase))
            || BrowserProcesses.Contains(field.ProcessName) && AddressFieldMarkers.Any(marker =>
                metadata.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    public static bool LooksLikeUrl(string value)
    {
        var trimmed = value.Trim();
        // Any inner whitespace means the text reads as prose rather than a single address.
        if (trimmed.Length == 0 || trimmed.Any(char.IsWhiteSpace))
        {
            return false;
        }

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && UrlSchemes.Contains(uri.Scheme)
            && (!string.IsNullOrWhiteSpace(uri.Host)
                || uri.Scheme is "about" or "chrome" or "edge" or "file"))
        {
            return true;
        }

        if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The host is everything before the first slash, or the whole text if there is none.
        var slash = trimmed.IndexOf('/');
        var host = slash < 0 ? trimmed : trimmed[..slash];
        var literalIpAddress = host.Count(character => character == '.') == 3
            && IPAddress.TryParse(host, out var address)
            && address.AddressFamily == AddressFamily.InterNetwork;
        // Hosts need a dot between two labels and at least four characters; "a.bc" passes, "a.b"
        // and a word ending a sentence, "etc." or "sghl.", fail; all-digit hosts pass only as
        // literal IPv4.
        return host.Contains('.')
            && !host.StartsWith('.') && !host.EndsWith('.') && !host.Contains("..", StringComparison.Ordinal)
            && host.Length >= 4
            && host.All(character => char.IsLetterOrDigit(character)
                || character is '-' or '.')
            && (host.Any(char.IsLetter) || literalIpAddress);
    }
}
