/*
 * Reports whether a font family name is installed by checking the GDI+ installed font collection
 * first, then WPF system font families by source or any localized family name.
 */
using System.Drawing.Text;
using System.Windows.Media;

namespace SmartInput.App.Services.ApplicationFonts;

internal static class InstalledFonts
{
    public static bool Contains(string family)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            return false;
        }

        try
        {
            using var collection = new InstalledFontCollection();
            if (collection.Families.Any(installed => string.Equals(installed.Name, family, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        catch
        {
            // Continue with the WPF registry below.
        }

        try
        {
            return Fonts.SystemFontFamilies.Any(installed =>
                string.Equals(installed.Source, family, StringComparison.OrdinalIgnoreCase) ||
                installed.FamilyNames.Values.Any(name => string.Equals(name, family, StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            // If the WPF lookup throws as well, the family is reported as installed.
            return true;
        }
    }
}
