using System.Text.RegularExpressions;
using SmartInput.Core.Models;

namespace SmartInput.Core.Validation;

public static partial class Validator
{
    // [GeneratedRegex] generates optimized code at compile time.
    [GeneratedRegex(@"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HostnameRegex();

    [GeneratedRegex(@"^[a-zA-Z]:\\[^<>:""|?*\r\n]*$", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathRegex();

    [GeneratedRegex(@"^(?:~|/)?(?:[^/\0]+/)+[^/\0]*$", RegexOptions.CultureInvariant)]
    private static partial Regex UnixPathRegex();

    [GeneratedRegex(@"^\.[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex DotfileRegex();

    [GeneratedRegex(@"^v\d+(?:\.\d+){1,3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VersionStringRegex();

    [GeneratedRegex(@"^(?:PR-\d+|#\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GitHubRefRegex();

    [GeneratedRegex(@"^[A-Z]{2,10}$", RegexOptions.CultureInvariant)]
    private static partial Regex AcronymRegex();

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{1,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex CodeIdentifierRegex();
}
