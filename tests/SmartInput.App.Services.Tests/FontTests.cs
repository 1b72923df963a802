using System.Text.Json.Nodes;
using SmartInput.App.Services.ApplicationFonts;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services.Tests;

public sealed class FontTests : IDisposable
{
    /// <summary>
    /// The homepage key is unrelated to fonts, and restore must keep it.
    /// </summary>
    private const string ChromePreferences = """{"webkit":{"webprefs":{"fonts":{"standard":{"Zyyy":"Arial"}}}},"homepage":"about:blank"}""";
    /// <summary>
    /// Only prefs.js exists at the start. Applying writes user.js, and prefs.js must come back
    /// unchanged.
    /// </summary>
    private const string FirefoxPrefs = "user_pref(\"browser.startup.page\", 3);\nuser_pref(\"font.name.serif.x-unicode\", \"Times\");\n";
    /// <summary>
    /// This settings file has a comment, and restore must give back the exact text, comment
    /// included.
    /// </summary>
    private const string CodeSettings = "{\n  // my editor\n  \"editor.fontFamily\": \"Consolas\",\n  \"editor.tabSize\": 2\n}";

    private readonly string _folder = Directory.CreateTempSubdirectory("smartinput-fonts-").FullName;
    private bool _chromeRunning;

    public FontTests() => TextCatalog.Language = UiLanguage.English;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string PathOf(params string[] parts) => Path.Combine([_folder, .. parts]);

    private static string Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>A Chrome profile, a Firefox profile and a VS Code settings file under the temporary folder.</summary>
    private ApplicationFontService Service(Func<string, bool>? isFontInstalled = null)
    {
        // Each call rewrites the three files, so a second Service() starts again from these
        // contents.
        Write(PathOf("Chrome", "User Data", "Default", "Preferences"), ChromePreferences);
        Write(PathOf("Firefox", "Profiles", "abc.default", "prefs.js"), FirefoxPrefs);
        Write(PathOf("Code", "User", "settings.json"), CodeSettings);
        var backups = new ApplicationFontBackupStore(PathOf("Settings"));
        return new ApplicationFontService(
        [
            new ChromiumApplicationFontAdapter("chrome", "Google Chrome", MessageKey.FontScopeWebFallback,
                PathOf("Chrome", "User Data"), "chrome", backups, _ => _chromeRunning),
            new FirefoxApplicationFontAdapter(PathOf("Firefox", "Profiles"), backups, _ => false),
            new JsonSettingsApplicationFontAdapter("vscode", "Visual Studio Code", MessageKey.FontScopeEditor,
                PathOf("Code", "User", "settings.json"), [["editor.fontFamily"], ["terminal.integrated.fontFamily"]], backups),
        ], isFontInstalled);
    }

    /// <summary>
    /// A key such as "standard.Zyyy" splits into a family and a script. A missing family or script
    /// gives null, but a missing webkit, webprefs or fonts node throws.
    /// </summary>
    private static string? Chrome(string preferences, string key)
        => JsonNode.Parse(preferences)!["webkit"]!["webprefs"]!["fonts"]![key.Split('.')[0]]?[key.Split('.')[1]]?.GetValue<string>();

    [Fact]
    public async Task A_font_is_applied_to_browser_and_editor_settings_and_restored()
    {
        var service = Service();
        string[] ids = ["chrome", "firefox", "vscode"];

        var applied = await service.ApplyAsync(ids, "Vazirmatn");

        Assert.Equal([ApplicationFontTargetState.Written, ApplicationFontTargetState.Written, ApplicationFontTargetState.Applied],
            applied.Select(target => target.State));
        string preferences = File.ReadAllText(PathOf("Chrome", "User Data", "Default", "Preferences"));
        // serif.Arab is added even though only standard.Zyyy was there before.
        Assert.Equal(("Vazirmatn", "Vazirmatn"), (Chrome(preferences, "standard.Zyyy"), Chrome(preferences, "serif.Arab")));
        Assert.Contains("user_pref(\"font.name.sans-serif.ar\", \"Vazirmatn\");", File.ReadAllText(PathOf("Firefox", "Profiles", "abc.default", "user.js")));
        var code = JsonNode.Parse(File.ReadAllText(PathOf("Code", "User", "settings.json")))!;
        Assert.Equal(("Vazirmatn", "Vazirmatn", 2), (code["editor.fontFamily"]!.GetValue<string>(),
            code["terminal.integrated.fontFamily"]!.GetValue<string>(), code["editor.tabSize"]!.GetValue<int>()));

        var restored = await service.RestoreAsync(ids);

        Assert.Equal([ApplicationFontTargetState.Ready, ApplicationFontTargetState.RestartRequired, ApplicationFontTargetState.Ready],
            restored.Select(target => target.State));
        preferences = File.ReadAllText(PathOf("Chrome", "User Data", "Default", "Preferences"));
        // Restore puts Arial back and removes the serif entry it added.
        Assert.Equal(("Arial", null), (Chrome(preferences, "standard.Zyyy"), Chrome(preferences, "serif.Arab")));
        Assert.Equal("about:blank", JsonNode.Parse(preferences)!["homepage"]!.GetValue<string>());
        Assert.DoesNotContain("Fennovo", File.ReadAllText(PathOf("Firefox", "Profiles", "abc.default", "user.js")));
        // prefs.js was written with "\n" line ends and is compared with Environment.NewLine ones,
        // so on Windows each "\n" becomes "\r\n".
        Assert.Equal(FirefoxPrefs.Replace("\n", Environment.NewLine), File.ReadAllText(PathOf("Firefox", "Profiles", "abc.default", "prefs.js")));
        Assert.Equal(CodeSettings, File.ReadAllText(PathOf("Code", "User", "settings.json")));
    }

    [Fact]
    public async Task A_running_browser_or_a_missing_font_changes_nothing()
    {
        // Only "Vazirmatn FD" counts as installed, so the status suggests that family instead.
        var service = Service(isFontInstalled: family => family == "Vazirmatn FD");
        _chromeRunning = true;

        var missing = await service.ApplyAsync(["vscode"], "Vazirmatn");
        service = Service();
        var running = await service.ApplyAsync(["chrome"], "Vazirmatn");

        Assert.Equal((ApplicationFontTargetState.FontNotInstalled, "Vazirmatn is not installed in Windows - choose Vazirmatn FD"),
            (missing[0].State, missing[0].Status));
        Assert.Equal(CodeSettings, File.ReadAllText(PathOf("Code", "User", "settings.json")));
        Assert.Equal((ApplicationFontTargetState.CloseApplication, "Close all Google Chrome windows"), (running[0].State, running[0].Status));
        // Chrome was reported as running, so its preferences were left untouched.
        Assert.Equal(ChromePreferences, File.ReadAllText(PathOf("Chrome", "User Data", "Default", "Preferences")));
    }

    [Fact]
    public async Task A_setting_changed_back_is_reported_and_an_unreadable_file_is_left_alone()
    {
        var service = Service();
        await service.ApplyAsync(["vscode"], "Vazirmatn");
        // The setting is written back to Consolas outside the service, and Inspect then reports it
        // as Reverted.
        Write(PathOf("Code", "User", "settings.json"), "{\"editor.fontFamily\": \"Consolas\"}");

        var inspected = await service.InspectAsync("Vazirmatn");
        Assert.Equal(ApplicationFontTargetState.Reverted, inspected.Single(target => target.Id == "vscode").State);

        Write(PathOf("Code", "User", "settings.json"), "{ \"editor.fontFamily\": ");
        var broken = await service.ApplyAsync(["vscode"], "Vazirmatn");
        Assert.Equal((ApplicationFontTargetState.ManualSetup, false, "Settings file is not valid JSON"),
            (broken[0].State, broken[0].CanApply, broken[0].Status));
        // The file with invalid JSON is left exactly as it was.
        Assert.Equal("{ \"editor.fontFamily\": ", File.ReadAllText(PathOf("Code", "User", "settings.json")));
    }
}
