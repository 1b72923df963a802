/*
 * Recognises technical tokens in a whole string: URLs, e-mail addresses, IPv4 addresses with an
 * optional port, file paths, version tags, issue references, acronyms and code identifiers. Each
 * test runs one of a set of source-generated regular expressions. The two boolean checks ask
 * whether a token matches any pattern from two different sets. Classify instead tests the patterns
 * in a fixed priority order and returns the kind of the first that matches. Every pattern is
 * anchored at both ends, so the token must match completely, and the detector holds no state.
 */
using System.Text.RegularExpressions;

namespace SmartInput.Core.Detection;

public sealed partial class TechnicalPatternDetector
{
    /// <summary>
    /// This is the widest check. Besides every pattern in IsSourceProtectionPattern, it also
    /// accepts any dotted name whose last label is two or more letters, and any identifier of two
    /// to sixty-four word characters. So a plain word such as "hello" returns true here.
    /// </summary>
    public bool IsStrongPattern(string text)
    {
        // Empty or whitespace-only input is rejected before any regex runs.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return UrlPattern().IsMatch(text) ||
               EmailPattern().IsMatch(text) ||
               Ipv4WithOptionalPortPattern().IsMatch(text) ||
               DomainPattern().IsMatch(text) ||
               WindowsPathPattern().IsMatch(text) ||
               UnixPathPattern().IsMatch(text) ||
               DotPrefixPattern().IsMatch(text) ||
               VersionTokenPattern().IsMatch(text) ||
               PullRequestOrIssuePattern().IsMatch(text) ||
               AcronymPattern().IsMatch(text) ||
               CodeIdentifierPattern().IsMatch(text);
    }

    /// <summary>
    /// This uses the same set as IsStrongPattern without DomainPattern and CodeIdentifierPattern.
    /// So "hello" and "example.com" return false here, while "API" still matches AcronymPattern.
    /// </summary>
    public bool IsSourceProtectionPattern(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return UrlPattern().IsMatch(text) ||
               EmailPattern().IsMatch(text) ||
               Ipv4WithOptionalPortPattern().IsMatch(text) ||
               WindowsPathPattern().IsMatch(text) ||
               UnixPathPattern().IsMatch(text) ||
               DotPrefixPattern().IsMatch(text) ||
               VersionTokenPattern().IsMatch(text) ||
               PullRequestOrIssuePattern().IsMatch(text) ||
               AcronymPattern().IsMatch(text);
    }

    /// <summary>
    /// Order settles overlaps, and the first check that matches wins. For "PR-12",
    /// LettersJoinedToDigitsPattern would also match, but PullRequestOrIssuePattern is tested first
    /// and yields Issue.
    /// </summary>
    public ProtectedTokenKind Classify(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return ProtectedTokenKind.None;
        }

        if (UrlPattern().IsMatch(text) || WwwAddressPattern().IsMatch(text))
        {
            return ProtectedTokenKind.Url;
        }

        if (EmailPattern().IsMatch(text))
        {
            return ProtectedTokenKind.Email;
        }

        if (Ipv4WithOptionalPortPattern().IsMatch(text))
        {
            return ProtectedTokenKind.IpAddress;
        }

        if (WindowsPathPattern().IsMatch(text) || UnixPathPattern().IsMatch(text) || DotPrefixPattern().IsMatch(text))
        {
            return ProtectedTokenKind.FilePath;
        }

        // Only dotted names ending in one of the listed suffixes count as a Domain here.
        // "example.com" gives Domain, while "example.xyz" falls through every later check and ends
        // as None.
        if (WellKnownDomainPattern().IsMatch(text))
        {
            return ProtectedTokenKind.Domain;
        }

        if (VersionTokenPattern().IsMatch(text))
        {
            return ProtectedTokenKind.Version;
        }

        if (PullRequestOrIssuePattern().IsMatch(text))
        {
            return ProtectedTokenKind.Issue;
        }

        if (AcronymPattern().IsMatch(text))
        {
            return ProtectedTokenKind.Acronym;
        }

        // Snake case needs at least one underscore between alphanumeric runs, as in "max_len". A
        // call expression is a dotted name ending in empty parentheses, as in "list.Clear()".
        if (SnakeCaseIdentifierPattern().IsMatch(text) || CallExpressionPattern().IsMatch(text))
        {
            return ProtectedTokenKind.Code;
        }

        // As a fallback, a run of letters, digits, dots and hyphens with at least one letter and
        // one digit, such as "abc123", is a Number; anything else is None.
        return LettersJoinedToDigitsPattern().IsMatch(text) ? ProtectedTokenKind.Number : ProtectedTokenKind.None;
    }

    [GeneratedRegex(@"^www\.[^\s]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WwwAddressPattern();

    [GeneratedRegex(@"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+(?:com|org|net|ir|io|dev|edu|gov|info|app|ai|co|uk|de|me|tv)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WellKnownDomainPattern();

    [GeneratedRegex(@"^_*[A-Za-z][A-Za-z0-9]*(?:_+[A-Za-z0-9]+)+_*$", RegexOptions.CultureInvariant)]
    private static partial Regex SnakeCaseIdentifierPattern();

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_.]*\(\)$", RegexOptions.CultureInvariant)]
    private static partial Regex CallExpressionPattern();

    [GeneratedRegex(@"^(?=.*[A-Za-z])(?=.*[0-9])[A-Za-z0-9.\-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex LettersJoinedToDigitsPattern();

    [GeneratedRegex(@"^(https?|ftp)://[^\s/$.?#].[^\s]*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"^(?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){3}(?::\d{1,5})?$", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4WithOptionalPortPattern();

    [GeneratedRegex(@"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DomainPattern();

    [GeneratedRegex(@"^[a-zA-Z]:\\[^<>:""|?*\r\n]*$", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathPattern();

    /// <summary>
    /// At least one slash must follow a non-empty segment, with an optional leading "~" or "/".
    /// "src/app.cs" and "/usr/bin" match, and "file.txt" does not.
    /// </summary>
    [GeneratedRegex(@"^(?:~|/)?(?:[^/\0]+/)+[^/\0]*$", RegexOptions.CultureInvariant)]
    private static partial Regex UnixPathPattern();

    [GeneratedRegex(@"^\.[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex DotPrefixPattern();

    [GeneratedRegex(@"^v\d+(?:\.\d+){1,3}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex VersionTokenPattern();

    [GeneratedRegex(@"^(?:PR-\d+|#\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PullRequestOrIssuePattern();

    [GeneratedRegex(@"^[A-Z]{2,10}$", RegexOptions.CultureInvariant)]
    private static partial Regex AcronymPattern();

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{1,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex CodeIdentifierPattern();
}
