namespace SmartInput.App.Services.TextService;

/// <summary>
/// One connection from the text-input processor, as the broker identified it: the process it
/// runs in and that process's executable file name.
/// </summary>
internal sealed record TextServiceClient(long ConnectionId, int ProcessId, string Executable);

/// <summary>
/// An application the text service works in. Only where the application's text store reports
/// the edit faithfully (<paramref name="TextStoreIsAuthoritative"/>) may a reported verification
/// confirm a correction and feed learning.
/// </summary>
internal sealed record TextServiceHost(string Executable, bool TextStoreIsAuthoritative);

/// <summary>The applications the text service is known to work in.</summary>
internal static class TextServiceHostPolicy
{
    /// <summary>Hosts where a correction and its verification were shown to work end to end.</summary>
    public static IReadOnlyList<TextServiceHost> Demonstrated { get; } =
    [
        new("notepad.exe", true),
        new("wordpad.exe", true),
    ];

    /// <summary>
    /// Every host the product offers manual correction in: the demonstrated ones, then hosts
    /// where the edit is sent but the text store's report is not trusted to confirm it.
    /// </summary>
    public static IReadOnlyList<TextServiceHost> Product { get; } =
    [
        .. Demonstrated,
        new("winword.exe", false),
        new("outlook.exe", false),
    ];

    /// <summary>The host with this executable file name, ignoring case and any folder; null when none.</summary>
    public static TextServiceHost? Find(IReadOnlyList<TextServiceHost> hosts, string executable)
    {
        var name = Path.GetFileName(executable);
        return hosts.FirstOrDefault(host => string.Equals(host.Executable, name, StringComparison.OrdinalIgnoreCase));
    }
}
