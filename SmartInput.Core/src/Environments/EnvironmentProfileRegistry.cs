using System.Collections.Immutable;

namespace SmartInput.Core.Environments;

public sealed class EnvironmentProfileRegistry(IEnumerable<EnvironmentProfile> profiles)
{
    private readonly ImmutableArray<EnvironmentProfile> _profiles = (profiles ?? throw new ArgumentNullException(nameof(profiles))).ToImmutableArray();

    public static EnvironmentProfileRegistry Empty { get; } = new(Array.Empty<EnvironmentProfile>());

    public ImmutableArray<EnvironmentProfile> Profiles => _profiles;

    /// <summary>
    /// Profiles are tried in registry order and the first one that passes wins, so list the more
    /// specific profiles first.
    /// </summary>
    public EnvironmentProfileMatch? Match(EnvironmentProfileMatchQuery query)
    {
        if (query is null) throw new ArgumentNullException(nameof(query));
        foreach (var profile in _profiles)
        {
            // Process names compare case-insensitively, but automation ids compare with exact
            // ordinal case.
            if (!string.Equals(profile.ProcessExecutableBaseName, query.ProcessExecutableBaseName, StringComparison.OrdinalIgnoreCase)) continue;
            if (profile.ExactOrPatternConstrainedAutomationId is { Length: > 0 } automationId
                && !string.Equals(automationId, query.AutomationId, StringComparison.Ordinal))
                continue;
            if (profile.UiaFrameworkId is { Length: > 0 } frameworkId
                && !string.Equals(frameworkId, query.UiaFrameworkId, StringComparison.Ordinal))
                continue;
            // The query names the field's ancestors by automation id only, so each ancestor
            // condition's automation id has to be among them.
            if (profile.AncestorConditions.Any(condition => condition.AutomationIdPattern is { Length: > 0 } ancestorId
                && !query.AncestorAutomationIds.Contains(ancestorId, StringComparer.Ordinal)))
                continue;
            // A null query id is checked as an empty string, so Contains never receives null.
            if (profile.ExclusionAutomationIds.Contains(query.AutomationId ?? string.Empty, StringComparer.Ordinal))
                continue;

            return new EnvironmentProfileMatch { Profile = profile, IsValidated = IsWithinTestedRange(profile, query.ApplicationVersion) };
        }
        return null;
    }

    private static bool IsWithinTestedRange(EnvironmentProfile profile, string? applicationVersion)
    {
        // A missing or unparsable version still yields a match, just not a validated one.
        if (applicationVersion is null) return false;
        if (!Version.TryParse(NormalizeVersion(applicationVersion), out var current)) return false;

        // Bounds are inclusive. A bound that is empty or fails to parse is ignored, leaving that
        // side open.
        if (profile.MinTestedApplicationVersion is { Length: > 0 } min
            && Version.TryParse(NormalizeVersion(min), out var minVersion)
            && current < minVersion)
            return false;

        if (profile.MaxTestedApplicationVersion is { Length: > 0 } max
            && Version.TryParse(NormalizeVersion(max), out var maxVersion)
            && current > maxVersion)
            return false;

        return true;
    }

    /// <summary>
    /// Version.TryParse rejects a single component, so "12" becomes "12.0".
    /// </summary>
    private static string NormalizeVersion(string raw) => raw.Contains('.') ? raw : raw + ".0";
}
