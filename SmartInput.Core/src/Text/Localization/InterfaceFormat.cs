using System.Globalization;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Text.Localization;

/// <summary>
/// Locale-aware formatting for dates, times, and counts in the settings UI.
/// Keeps all Persian calendar and digit conventions out of view code.
/// </summary>
public static class InterfaceFormat
{
    public const string EnglishDatePattern = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// Persian group separator (U+066C) used for grouped counts.
    /// </summary>
    public const string PersianGroupSeparator = "٬";

    private static readonly PersianCalendar Jalali = new();

    /// <summary>
    /// Number format with Persian group and decimal separators.
    /// </summary>
    private static readonly NumberFormatInfo PersianNumbers = NumberFormatInfo.ReadOnly(new NumberFormatInfo
    {
        NumberGroupSeparator = PersianGroupSeparator,
        NumberDecimalSeparator = PersianAmountFormatter.DecimalSeparator.ToString(),
        NegativeSign = "-"
    });

    /// <summary>
    /// The date as shown in a field value. Persian values are wrapped in a
    /// right-to-left isolate.
    /// </summary>
    public static string DateValue(DateTime local, UiLanguage language)
    {
        string display = Date(local, language);
        // U+2067 opens a right-to-left isolate and U+2069 closes it, so the Jalali date keeps its
        // order inside left-to-right text.
        return language == UiLanguage.Persian
            ? $"{'\u2067'}{display}{'\u2069'}"
            : display;
    }

    /// <summary>
    /// Locale-aware 24-hour minute date. English uses the settings contract;
    /// Persian uses the Jalali calendar with invariant digits. Out-of-range
    /// dates fall back to the Gregorian date rather than throwing.
    /// </summary>
    public static string Date(DateTime local, UiLanguage language)
    {
        if (language != UiLanguage.Persian)
        {
            return local.ToString(EnglishDatePattern, CultureInfo.CurrentCulture);
        }

        // PersianCalendar throws outside its supported range, so such dates are shown in Gregorian
        // order with the same layout.
        if (local < Jalali.MinSupportedDateTime || local > Jalali.MaxSupportedDateTime)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{local.Year:0000}/{local.Month:00}/{local.Day:00} {local.Hour:00}:{local.Minute:00}");
        }

        // Invariant culture keeps ASCII digits and stops the current culture from replacing the
        // calendar or separators.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Jalali.GetYear(local):0000}/{Jalali.GetMonth(local):00}/{Jalali.GetDayOfMonth(local):00} {local.Hour:00}:{local.Minute:00}");
    }

    /// <summary>
    /// Formats a count with digit grouping, using Persian group separators
    /// for Persian and CurrentCulture for English.
    /// </summary>
    public static string Count(long value, UiLanguage language)
        => value.ToString("N0", language == UiLanguage.Persian
            ? PersianNumbers
            : CultureInfo.CurrentCulture);
}
