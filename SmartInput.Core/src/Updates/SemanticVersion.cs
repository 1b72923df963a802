using System.Globalization;

namespace SmartInput.Core.Updates;

/// <summary>
/// A Semantic Versioning 2.0 version (<c>major.minor.patch[-pre.release][+build]</c>) ordered by
/// SemVer precedence: a release outranks its pre-releases, pre-release identifiers compare one by
/// one (numeric ones as numbers, below alphanumeric ones), and build metadata is ignored.
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>
{
    private const string TestLabel = "test";

    private SemanticVersion(int major, int minor, int patch, string[] preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public IReadOnlyList<string> PreRelease { get; }

    /// <summary>
    /// Whether the text carries a pre-release identifier that starts with "test", such as
    /// <c>1.4.0-test.2</c>: builds for testing the updater that no feed may offer. Checked on the
    /// text alone, before any parsing.
    /// </summary>
    public static bool HasTestLabel(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var core = text.Trim();
        var plus = core.IndexOf('+');
        if (plus >= 0)
        {
            core = core[..plus];
        }

        var dash = core.IndexOf('-');
        return dash >= 0 && core[(dash + 1)..].Split('.')
            .Any(identifier => identifier.StartsWith(TestLabel, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Parses trimmed text; leading zeros, empty identifiers and anything else outside SemVer fail.</summary>
    public static bool TryParse(string? text, out SemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        var plus = value.IndexOf('+');
        if (plus >= 0)
        {
            if (!value[(plus + 1)..].Split('.').All(IsIdentifier))
            {
                return false;
            }

            value = value[..plus];
        }

        string[] preRelease = [];
        var dash = value.IndexOf('-');
        if (dash >= 0)
        {
            preRelease = value[(dash + 1)..].Split('.');
            if (!preRelease.All(identifier => IsIdentifier(identifier) && !HasLeadingZero(identifier)))
            {
                return false;
            }

            value = value[..dash];
        }

        var parts = value.Split('.');
        if (parts.Length != 3
            || !TryParseNumber(parts[0], out var major)
            || !TryParseNumber(parts[1], out var minor)
            || !TryParseNumber(parts[2], out var patch))
        {
            return false;
        }

        version = new SemanticVersion(major, minor, patch, preRelease);
        return true;
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var core = Major != other.Major ? Major.CompareTo(other.Major)
            : Minor != other.Minor ? Minor.CompareTo(other.Minor)
            : Patch.CompareTo(other.Patch);
        if (core != 0)
        {
            return core;
        }

        // A version without pre-release identifiers outranks one with them.
        if (PreRelease.Count == 0 || other.PreRelease.Count == 0)
        {
            return other.PreRelease.Count.CompareTo(PreRelease.Count) switch { > 0 => 1, < 0 => -1, _ => 0 };
        }

        for (var i = 0; i < Math.Min(PreRelease.Count, other.PreRelease.Count); i++)
        {
            var compared = CompareIdentifier(PreRelease[i], other.PreRelease[i]);
            if (compared != 0)
            {
                return compared;
            }
        }

        return PreRelease.Count.CompareTo(other.PreRelease.Count);
    }

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}")
        + (PreRelease.Count == 0 ? string.Empty : "-" + string.Join('.', PreRelease));

    private static int CompareIdentifier(string left, string right)
    {
        var leftNumeric = long.TryParse(left, NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
        var rightNumeric = long.TryParse(right, NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
        if (leftNumeric && rightNumeric)
        {
            return leftNumber.CompareTo(rightNumber);
        }

        // Numeric identifiers have lower precedence than alphanumeric ones.
        if (leftNumeric != rightNumeric)
        {
            return leftNumeric ? -1 : 1;
        }

        return string.CompareOrdinal(left, right);
    }

    private static bool TryParseNumber(string text, out int number)
    {
        number = 0;
        return text.Length > 0 && !HasLeadingZero(text) && text.All(char.IsAsciiDigit)
            && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    private static bool IsIdentifier(string identifier) =>
        identifier.Length > 0 && identifier.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch == '-');

    private static bool HasLeadingZero(string identifier) =>
        identifier.Length > 1 && identifier[0] == '0' && identifier.All(char.IsAsciiDigit);
}
