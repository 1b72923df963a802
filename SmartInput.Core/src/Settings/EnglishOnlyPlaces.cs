using System.Text.Json.Serialization;

namespace SmartInput.Core.Settings;

/// <summary>
/// One known place where English typing must survive automatic Persian normalization, because the
/// text in it is command syntax or addressing rather than prose.
/// </summary>
/// <param name="Id">
/// Stable identifier persisted in <c>EnglishOnlyPlacesTurnedOff</c>. Application ids begin
/// with <c>app:</c>; field ids begin with <c>field:</c>.
/// </param>
/// <param name="Group">Display section on the settings page.</param>
/// <param name="ProductName">Friendly name shown to the user (applications only).</param>
/// <param name="Processes">
/// Executable base names (no <c>.exe</c>), matched case-insensitively. A match on any one of them
/// identifies the place.
/// </param>
/// <param name="WindowClasses">
/// Win32 window classes. Matching is ordinal and exact.
/// </param>
public sealed record EnglishOnlyPlace(
    string Id,
    EnglishOnlyPlaceGroup Group,
    string? ProductName,
    IReadOnlyList<string> Processes,
    IReadOnlyList<string> WindowClasses);

public static class EnglishOnlyPlaces
{
    /// <summary>
    /// These ids are persisted in the turned-off list, so renaming one leaves old stored entries as
    /// unknown ids.
    /// </summary>
    public const string BrowserAddressBar = "field:browser-address-bar";
    public const string WebAddressField = "field:web-address";

    /// <summary>The catalog entry for an executable base name (any case), if it is a known application.</summary>
    public static EnglishOnlyPlace? ApplicationForProcess(string? processName)
    {
        // A null or empty name matches nothing rather than any entry.
        if (string.IsNullOrEmpty(processName))
        {
            return null;
        }

        // The first entry in catalog order wins, and case is ignored, so "PWSH" finds app:pwsh.
        return Applications.FirstOrDefault(place => place.Processes.Contains(processName, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>The catalog entry for a window class, matched exactly and ordinally.</summary>
    public static EnglishOnlyPlace? ApplicationForWindowClass(string? windowClass)
    {
        // A null or empty class matches nothing rather than any entry.
        if (string.IsNullOrEmpty(windowClass))
        {
            return null;
        }

        // Case matters here, so "putty" does not match the class "PuTTY".
        return Applications.FirstOrDefault(place => place.WindowClasses.Contains(windowClass, StringComparer.Ordinal));
    }

    /// <summary>Whether <paramref name="placeId"/> still keeps English under the current settings.</summary>
    public static bool KeepsEnglish(CorrectionSettings correction, string placeId)
    {
        var turnedOff = correction.EnglishOnlyPlacesTurnedOff;
        // A null or empty list means every place keeps English. Ids must match exactly, case
        // included, to count as turned off.
        return turnedOff is null || turnedOff.Count <= 0 || !turnedOff.Contains(placeId, StringComparer.Ordinal);
    }

    /// <summary>
    /// The persisted exception list after a toggle: keeping English removes the entry, turning it
    /// off adds it. Catalog ids come first in catalog order; unknown ids are kept after them, sorted ordinally.
    /// </summary>
    public static PlaceIdList WithPlace(IReadOnlyList<string>? turnedOff, string placeId, bool keepsEnglish)
    {
        // A null list counts as empty, and the set drops duplicate stored ids.
        var current = new HashSet<string>(turnedOff ?? [], StringComparer.Ordinal);
        if (keepsEnglish)
        {
            // Removing an id that is not present changes nothing.
            current.Remove(placeId);
        }
        else
        {
            // Adding an id that is already present changes nothing.
            current.Add(placeId);
        }

        // Rebuild in catalog order so the stored array is stable and human-diffable.
        var known = Fields.Concat(Applications).Select(place => place.Id).ToList();
        // Known ids follow catalog order, fields before applications, whatever order they were
        // stored in.
        var updated = known.Where(current.Contains).ToList();
        // Ids not in the catalog are kept rather than dropped, sorted after the known ones. For
        // example, ["zz", "app:pwsh", "field:web-address"] becomes ["field:web-address",
        // "app:pwsh", "zz"].
        updated.AddRange(current.Where(id => !known.Contains(id, StringComparer.Ordinal)).Order(StringComparer.Ordinal));
        return PlaceIdList.From(updated);
    }

    /// <summary>
    /// Without classes, the entry is found only by process name.
    /// </summary>
    private static EnglishOnlyPlace App(string id, EnglishOnlyPlaceGroup group, string name, string[] processes, string[]? classes = null)
        => new(id, group, name, processes, classes ?? []);

    /// <summary>
    /// In-application text fields. They carry no process names or window classes.
    /// </summary>
    public static IReadOnlyList<EnglishOnlyPlace> Fields { get; } =
    [
        new(BrowserAddressBar, EnglishOnlyPlaceGroup.Field, null, [], []),
        new(WebAddressField, EnglishOnlyPlaceGroup.Field, null, [], []),
    ];

    /// <summary>
    /// This order decides which entry wins a shared process name or class. It also sets the stored
    /// order of turned-off ids.
    /// </summary>
    public static IReadOnlyList<EnglishOnlyPlace> Applications { get; } =
    [
        // Terminals.
        App("app:windows-terminal", EnglishOnlyPlaceGroup.Terminal, "Windows Terminal",
            ["windowsterminal", "openconsole"], ["CASCADIA_HOSTING_WINDOW_CLASS"]),
        App("app:console", EnglishOnlyPlaceGroup.Terminal, "Command Prompt / Windows PowerShell (console)",
            ["conhost", "cmd", "powershell"], ["ConsoleWindowClass", "PseudoConsoleWindow"]),
        App("app:pwsh", EnglishOnlyPlaceGroup.Terminal, "PowerShell 7", ["pwsh"]),
        App("app:wezterm", EnglishOnlyPlaceGroup.Terminal, "WezTerm", ["wezterm-gui"]),
        App("app:alacritty", EnglishOnlyPlaceGroup.Terminal, "Alacritty", ["alacritty"]),
        App("app:mintty", EnglishOnlyPlaceGroup.Terminal, "Git Bash (mintty)", ["mintty"],
            ["mintty"]),
        App("app:putty", EnglishOnlyPlaceGroup.Terminal, "PuTTY", ["putty"], ["PuTTY"]),
        App("app:kitty", EnglishOnlyPlaceGroup.Terminal, "KiTTY", ["kitty"]),
        App("app:conemu", EnglishOnlyPlaceGroup.Terminal, "ConEmu / Cmder", ["conemu", "conemu64"],
            ["VirtualConsoleClass"]),
        App("app:hyper", EnglishOnlyPlaceGroup.Terminal, "Hyper", ["hyper"]),
        App("app:tabby", EnglishOnlyPlaceGroup.Terminal, "Tabby", ["tabby"]),
        App("app:mobaxterm", EnglishOnlyPlaceGroup.Terminal, "MobaXterm", ["mobaxterm"]),
        App("app:securecrt", EnglishOnlyPlaceGroup.Terminal, "SecureCRT", ["securecrt"]),
        App("app:termius", EnglishOnlyPlaceGroup.Terminal, "Termius", ["termius"]),
        // Launchers.
        App("app:powertoys-run", EnglishOnlyPlaceGroup.Launcher, "PowerToys Run",
            ["PowerToys.PowerLauncher"]),
        App("app:everything", EnglishOnlyPlaceGroup.Launcher, "Everything", ["Everything"]),
        // Database tools.
        App("app:ssms", EnglishOnlyPlaceGroup.DatabaseTool, "SQL Server Management Studio", ["ssms"]),
        App("app:dbeaver", EnglishOnlyPlaceGroup.DatabaseTool, "DBeaver", ["dbeaver"]),
        App("app:heidisql", EnglishOnlyPlaceGroup.DatabaseTool, "HeidiSQL", ["heidisql"]),
        App("app:pgadmin", EnglishOnlyPlaceGroup.DatabaseTool, "pgAdmin 4", ["pgadmin4"]),
        App("app:mysql-workbench", EnglishOnlyPlaceGroup.DatabaseTool, "MySQL Workbench", ["mysqlworkbench"]),
        // Remote desktop.
        App("app:remote-desktop", EnglishOnlyPlaceGroup.RemoteDesktop, "Remote Desktop Connection (mstsc)",
            ["mstsc"]),
        App("app:anydesk", EnglishOnlyPlaceGroup.RemoteDesktop, "AnyDesk", ["anydesk"]),
        App("app:teamviewer", EnglishOnlyPlaceGroup.RemoteDesktop, "TeamViewer", ["teamviewer"]),
        // Password managers.
        App("app:keepass", EnglishOnlyPlaceGroup.PasswordManager, "KeePass", ["keepass"]),
        App("app:keepassxc", EnglishOnlyPlaceGroup.PasswordManager, "KeePassXC", ["keepassxc"]),
        App("app:bitwarden", EnglishOnlyPlaceGroup.PasswordManager, "Bitwarden", ["bitwarden"]),
        App("app:1password", EnglishOnlyPlaceGroup.PasswordManager, "1Password", ["1password"]),
    ];
}
