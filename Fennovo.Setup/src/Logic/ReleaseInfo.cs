using System;
using System.Collections.Generic;

namespace Fennovo.Setup.Logic;

/// <summary>
/// The release facts the pages show, read from release.ini beside the setup: "key = value" lines
/// (version, date, website, website-label, licence); blank lines, ";" or "#" comments, [sections] and
/// lines without "=" are skipped. A missing value reads as empty, a missing version as the build's own,
/// a missing website label as the website's host.
/// </summary>
internal sealed class ReleaseInfo
{
    /// <summary>The release's version; its pre-release part (e.g. "-beta.5") names the channel.</summary>
    public string Version { get; private init; } = string.Empty;
    public string ReleaseDate { get; private init; } = string.Empty;
    public string Website { get; private init; } = string.Empty;
    public string WebsiteLabel { get; private init; } = string.Empty;
    /// <summary>Empty when the release publishes no licence link: the licence file beside the setup is shown.</summary>
    public string LicenceUrl { get; private init; } = string.Empty;

    public static ReleaseInfo Parse(string[] lines, string buildVersion)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            int split = line.IndexOf('=');
            if (split > 0 && line[0] is not (';' or '#' or '['))
            {
                values[line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }

        string Value(string key) => values.TryGetValue(key, out var value) ? value : string.Empty;
        string website = Value("website");
        string label = Value("website-label");
        return new ReleaseInfo
        {
            Version = Value("version") is { Length: > 0 } version ? version : buildVersion,
            ReleaseDate = Value("date"),
            Website = website,
            WebsiteLabel = label.Length > 0 ? label
                : Uri.TryCreate(website, UriKind.Absolute, out var uri) ? uri.Host : website,
            LicenceUrl = Value("licence"),
        };
    }
}
