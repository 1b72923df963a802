/*
 * Reports, applies and restores a chosen font family across a fixed set of desktop applications,
 * each handled by its own adapter, with every batch run on the thread pool. The public constructor
 * builds the adapter list and gives all adapters one shared backup store and a process-detection
 * delegate. The internal constructor accepts ready-made adapters and hooks instead. Each operation
 * first checks whether the font, or a " FD" variant of it, is installed, then wraps every adapter
 * call so that an exception becomes a Failed result and a log line rather than aborting the batch.
 * A separate path writes a font-check HTML page to a temp folder and opens it in a matching
 * browser, using process helpers limited to the current session and, where given, an install
 * folder.
 */
using System.IO;
using System.Runtime.InteropServices;
using DiagnosticLog = SmartInput.Core.Diagnostics.DiagnosticLog;
using DiagnosticMessageHandler = SmartInput.Core.Diagnostics.DiagnosticMessageHandler;

namespace SmartInput.App.Services.ApplicationFonts;

public sealed class ApplicationFontService : IApplicationFontService
{
    /// <summary>
    /// Results from InspectAsync follow this list's order. ApplyAsync and RestoreAsync only filter
    /// it by id, so requested ids with no adapter are silently ignored.
    /// </summary>
    private readonly IReadOnlyList<IApplicationFontAdapter> _adapters;
    /// <summary>
    /// Called once per operation for the requested family, and a second time for the " FD" variant
    /// only when the family itself is missing.
    /// </summary>
    private readonly Func<string, bool> _isFontInstalled;
    /// <summary>
    /// Only target ids present in this dictionary can open a font-check page. CanOpenFontCheck and
    /// OpenFontCheck both read it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, FontCheckLauncher> _fontChecks;
    /// <summary>
    /// Receives an executable and the page URI, and reports whether a process was started.
    /// </summary>
    private readonly Func<string, string, bool> _launch;
    private readonly string _fontCheckDirectory;

    /// <summary>
    /// Each null argument falls back to the real machine: default settings store, the user's
    /// app-data folders, live process lookup and the installed-font list.
    /// </summary>
    public ApplicationFontService(
        string? settingsDirectoryPath = null,
        string? localAppDataPath = null,
        string? roamingAppDataPath = null,
        Func<string, bool>? isProcessRunning = null,
        Func<string, bool>? isFontInstalled = null)
    {
        // One backup store is passed to the Word, Chromium, Firefox and JSON adapters alike.
        var backups = new ApplicationFontBackupStore(settingsDirectoryPath);
        var localAppData = localAppDataPath ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roamingAppData = roamingAppDataPath
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // This default ignores install folders, so any same-session process with the name counts
        // as running. The Word and Firefox adapters use it.
        var processRunning = isProcessRunning ?? (name => IsProcessRunning(name, installFolder: null));
        var word = new WordFontBridge();
        // When a process check is injected, Chromium adapters get that delegate and null window
        // and stop hooks, so no real process is inspected or killed.
        var realProcesses = isProcessRunning is null;
        // Side-by-side Chromium channels share one executable name, so the beta, dev and canary
        // entries pass their Application folder to tell their processes apart. Stable entries pass
        // none and match any process with that name.
        _adapters =
        [
            new ManualApplicationFontAdapter(
                "notepad",
                "Notepad",
                Core.Text.Localization.MessageKey.FontScopeEditor,
                () => File.Exists(Path.Combine(Environment.SystemDirectory, "notepad.exe"))),
            new WordApplicationFontAdapter(backups, word, processRunning),
            CreateChromium("edge", "Microsoft Edge", Path.Combine(localAppData, "Microsoft", "Edge", "User Data"), "msedge"),
            CreateChromium("edge-beta", "Microsoft Edge Beta", Path.Combine(localAppData, "Microsoft", "Edge Beta", "User Data"), "msedge", Path.Combine("Microsoft", "Edge Beta", "Application")),
            CreateChromium("edge-dev", "Microsoft Edge Dev", Path.Combine(localAppData, "Microsoft", "Edge Dev", "User Data"), "msedge", Path.Combine("Microsoft", "Edge Dev", "Application")),
            CreateChromium("edge-canary", "Microsoft Edge Canary", Path.Combine(localAppData, "Microsoft", "Edge SxS", "User Data"), "msedge", Path.Combine("Microsoft", "Edge SxS", "Application")),
            CreateChromium("chrome", "Google Chrome", Path.Combine(localAppData, "Google", "Chrome", "User Data"), "chrome"),
            CreateChromium("chrome-beta", "Google Chrome Beta", Path.Combine(localAppData, "Google", "Chrome Beta", "User Data"), "chrome", Path.Combine("Google", "Chrome Beta", "Application")),
            CreateChromium("chrome-dev", "Google Chrome Dev", Path.Combine(localAppData, "Google", "Chrome Dev", "User Data"), "chrome", Path.Combine("Google", "Chrome Dev", "Application")),
            CreateChromium("chrome-canary", "Google Chrome Canary", Path.Combine(localAppData, "Google", "Chrome SxS", "User Data"), "chrome", Path.Combine("Google", "Chrome SxS", "Application")),
            CreateChromium("brave", "Brave", Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data"), "brave"),
            CreateChromium("vivaldi", "Vivaldi", Path.Combine(localAppData, "Vivaldi", "User Data"), "vivaldi"),
            CreateChromium("opera", "Opera", Path.Combine(roamingAppData, "Opera Software", "Opera Stable"), "opera"),
            new FirefoxApplicationFontAdapter(
                Path.Combine(roamingAppData, "Mozilla", "Firefox", "Profiles"),
                backups,
                processRunning,
                "firefox",
                "Mozilla Firefox",
                "firefox",
                Core.Text.Localization.MessageKey.FontScopeWebFallback),
            new FirefoxApplicationFontAdapter(
                Path.Combine(roamingAppData, "Thunderbird", "Profiles"),
                backups,
                processRunning,
                "thunderbird",
                "Mozilla Thunderbird",
                "thunderbird",
                Core.Text.Localization.MessageKey.FontScopeMessages),
            new JsonSettingsApplicationFontAdapter("vscode", "Visual Studio Code", Core.Text.Localization.MessageKey.FontScopeEditor,
                Path.Combine(roamingAppData, "Code", "User", "settings.json"), [["editor.fontFamily"], ["terminal.integrated.fontFamily"]], backups),
            new JsonSettingsApplicationFontAdapter("vscode-insiders", "Visual Studio Code Insiders", Core.Text.Localization.MessageKey.FontScopeEditor,
                Path.Combine(roamingAppData, "Code - Insiders", "User", "settings.json"), [["editor.fontFamily"], ["terminal.integrated.fontFamily"]], backups),
            new JsonSettingsApplicationFontAdapter("windows-terminal", "Windows Terminal", Core.Text.Localization.MessageKey.FontScopeAllProfiles,
                Path.Combine(localAppData, "Packages", "Microsoft.WindowsTerminal_8wekyb3d8bbwe", "LocalState", "settings.json"),
                [["profiles", "defaults", "font", "face"]], backups),
            new JsonSettingsApplicationFontAdapter("windows-terminal-unpackaged", "Windows Terminal (unpackaged)", Core.Text.Localization.MessageKey.FontScopeAllProfiles,
                Path.Combine(localAppData, "Microsoft", "Windows Terminal", "settings.json"),
                [["profiles", "defaults", "font", "face"]], backups),
            new ManualApplicationFontAdapter(
                "outlook",
                "Microsoft Outlook",
                Core.Text.Localization.MessageKey.FontScopeNewEmail,
                () => Type.GetTypeFromProgID("Outlook.Application") is not null),
            new ManualApplicationFontAdapter(
                "libreoffice",
                "LibreOffice Writer",
                Core.Text.Localization.MessageKey.FontScopeNewDocuments,
                IsLibreOfficeInstalled),
        ];
        // Only the public constructor consults the real installed-font list; the internal one
        // assumes every font is present.
        _isFontInstalled = isFontInstalled ?? InstalledFonts.Contains;
        // Uses the same local app-data root as the adapters, so per-user browser installs under it
        // are found.
        _fontChecks = CreateFontChecks(localAppData);
        _launch = Launch;
        // A fixed temp subfolder; every font check overwrites the same page inside it.
        _fontCheckDirectory = Path.Combine(Path.GetTempPath(), "Fennovo");

        // A local function, so it captures backups, realProcesses and processRunning. For example,
        // "edge-beta" ends up checking running state through IsProcessRunning("msedge",
        // "Microsoft\Edge Beta\Application").
        ChromiumApplicationFontAdapter CreateChromium(
            string id,
            string displayName,
            string userDataPath,
            string processName,
            string? installFolder = null)
            => new(
                id,
                displayName,
                Core.Text.Localization.MessageKey.FontScopeWebFallback,
                userDataPath,
                processName,
                backups,
                realProcesses ? name => IsProcessRunning(name, installFolder) : processRunning,
                realProcesses ? name => HasOpenWindows(name, installFolder) : null,
                realProcesses ? name => StopWindowlessProcesses(name, installFolder) : null);
    }

    /// <summary>
    /// By default every font counts as installed and no font checks exist, so WithFontCheck never
    /// rewrites a result unless a font check is injected.
    /// </summary>
    internal ApplicationFontService(
        IReadOnlyList<IApplicationFontAdapter> adapters,
        Func<string, bool>? isFontInstalled = null,
        IReadOnlyDictionary<string, FontCheckLauncher>? fontChecks = null,
        Func<string, string, bool>? launch = null,
        string? fontCheckDirectory = null)
    {
        _adapters = adapters;
        _isFontInstalled = isFontInstalled ?? (_ => true);
        _fontChecks = fontChecks ?? new Dictionary<string, FontCheckLauncher>();
        _launch = launch ?? Launch;
        _fontCheckDirectory = fontCheckDirectory
            ?? Path.Combine(Path.GetTempPath(), "Fennovo");
    }

    /// <summary>
    /// The font is checked once, then every adapter is inspected in list order. Every target is
    /// returned, but the log line lists only installed ones, as id:state.
    /// </summary>
    public Task<IReadOnlyList<ApplicationFontTargetInfo>> InspectAsync(string fontFamily, bool thorough = false) => Task.Run<IReadOnlyList<ApplicationFontTargetInfo>>(() =>
    {
        var font = CheckFont(fontFamily);
        var results = _adapters.Select(adapter => SafeInspect(adapter, font, thorough)).ToArray();
        DiagnosticMessageHandler message = $"inspect font=\"{fontFamily}\" installed={font.Installed} thorough={thorough} targets=[{string.Join(", ", results.Where(result => result.IsInstalled).Select(result => $"{result.Id}:{result.State}"))}]";
        Log(ref message);
        return results;
    });

    public Task<IReadOnlyList<ApplicationFontTargetInfo>> ApplyAsync(IEnumerable<string> targetIds, string fontFamily)
    {
        // Ids are materialised on the caller's thread before Task.Run, so a lazy sequence is
        // enumerated once. Matching ignores case, and duplicate ids collapse.
        var selected = targetIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Task.Run<IReadOnlyList<ApplicationFontTargetInfo>>(() =>
        {
            var font = CheckFont(fontFamily);
            // When the font is missing, no adapter writes anything. Each selected target is
            // inspected instead and marked FontNotInstalled, so the caller sees why nothing
            // changed.
            return _adapters.Where(adapter => selected.Contains(adapter.Id))
                .Select(adapter => SafeOperation(
                    adapter,
                    "apply",
                    fontFamily,
                    current => font.Installed ? current.Apply(fontFamily) : WithFontCheck(current.Inspect(fontFamily, false), font)))
                .ToArray();
        });
    }

    /// <summary>
    /// Restore skips the font check; the empty string only fills the font field of the log line.
    /// </summary>
    public Task<IReadOnlyList<ApplicationFontTargetInfo>> RestoreAsync(IEnumerable<string> targetIds)
    {
        var selected = targetIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Task.Run<IReadOnlyList<ApplicationFontTargetInfo>>(() => _adapters.Where(adapter => selected.Contains(adapter.Id))
            .Select(adapter => SafeOperation(adapter, "restore", string.Empty, current => current.Restore()))
            .ToArray());
    }

    /// <summary>
    /// In the public constructor, only the browser ids and "firefox" have entries, so the editors,
    /// mail and office targets return false.
    /// </summary>
    public bool CanOpenFontCheck(string targetId)
        => _fontChecks.ContainsKey(targetId);

    /// <summary>
    /// Tries the candidate executables in order and stops at the first that starts. Returns false
    /// for an unknown id, when none starts, or when writing the page throws.
    /// </summary>
    public bool OpenFontCheck(string targetId, string fontFamily)
    {
        if (!_fontChecks.TryGetValue(targetId, out var launcher))
            return false;

        try
        {
            Directory.CreateDirectory(_fontCheckDirectory);
            var pagePath = Path.Combine(_fontCheckDirectory, "font-check.html");
            File.WriteAllText(pagePath, FontCheckPage(launcher.DisplayName, fontFamily));
            // The page is handed over as a file URI, so the browser loads it directly from disk.
            var address = new Uri(pagePath).AbsoluteUri;
            foreach (var executable in launcher.Executables)
            {
                // Rooted candidates are skipped when missing. A bare name such as "chrome.exe" is
                // always tried and left for the shell to resolve.
                if (Path.IsPathRooted(executable) && !File.Exists(executable))
                    continue;
                if (!_launch(executable, address))
                    continue;

                DiagnosticMessageHandler message = $"check target={targetId} font=\"{fontFamily}\" opened=\"{Path.GetFileName(executable)}\"";
                Log(ref message);
                return true;
            }

            DiagnosticMessageHandler noExecutable = $"check target={targetId} font=\"{fontFamily}\" opened=none (no executable started)";
            Log(ref noExecutable);
            return false;
        }
        catch (Exception exception)
        {
            DiagnosticMessageHandler failure = $"check target={targetId} failed: {exception.GetType().Name}: {exception.Message}";
            Log(ref failure);
            return false;
        }
    }

    /// <summary>
    /// Every interpolated text is HTML-encoded. The page direction follows the UI language, while
    /// the two sample paragraphs keep fixed directions. The trailing blank line gives the page a
    /// final newline.
    /// </summary>
    internal static string FontCheckPage(string browser, string fontFamily)
    {
        var title = System.Net.WebUtility.HtmlEncode(Core.Text.Localization.MessageText.Get(Core.Text.Localization.MessageKey.FontCheckTitle));
        var heading = System.Net.WebUtility.HtmlEncode(Core.Text.Localization.MessageText.Format(
            Core.Text.Localization.MessageKey.FontCheckIntro, browser, fontFamily));
        var persian = System.Net.WebUtility.HtmlEncode("سلام! این متن فارسی باید با قلم انتخاب\u200Cشده دیده شود. ۱۲۳۴۵۶۷۸۹۰");
        var latin = System.Net.WebUtility.HtmlEncode("The quick brown fox jumps over the lazy dog. 1234567890");
        var dir = Core.Text.Localization.TextCatalog.Language == Core.Settings.UiLanguage.Persian ? "rtl" : "ltr";
        return $"""
            <!doctype html>
            <html dir="{dir}"><head><meta charset="utf-8"><title>{title}</title></head>
            <body>
            <p>{heading}</p>
            <hr>
            <p lang="fa" dir="rtl">{persian}</p>
            <p dir="ltr">{latin}</p>
            </body></html>

            """;
    }

    /// <summary>
    /// Example: family "Sample" is missing and "Sample FD" is installed, so Alternative is "Sample
    /// FD". An installed or blank family skips the second lookup and gets no alternative.
    /// </summary>
    private FontCheck CheckFont(string fontFamily)
    {
        var installed = _isFontInstalled(fontFamily);
        var alternative = installed || string.IsNullOrWhiteSpace(fontFamily)
            ? null
            : _isFontInstalled(fontFamily + " FD") ? fontFamily + " FD" : null;
        return new FontCheck(fontFamily, installed, alternative);
    }

    /// <summary>
    /// Overrides an adapter's result only when the font is missing and the target is installed.
    /// ManualSetup, Failed and already FontNotInstalled states pass through unchanged.
    /// </summary>
    private static ApplicationFontTargetInfo WithFontCheck(ApplicationFontTargetInfo info, FontCheck font)
    {
        if (font.Installed
            || !info.IsInstalled
            || info.State is ApplicationFontTargetState.ManualSetup
                or ApplicationFontTargetState.FontNotInstalled
                or ApplicationFontTargetState.Failed)
        {
            return info;
        }

        // Only targets already Applied or RestartRequired keep CanApply, and only if the adapter
        // allowed it. Every other state becomes non-applicable until the font is present.
        var canTarget = info.State is ApplicationFontTargetState.Applied
            or ApplicationFontTargetState.RestartRequired;
        var status = font.Alternative is { } alternative
            ? Core.Text.Localization.MessageText.Format(Core.Text.Localization.MessageKey.FontStatusFontNotInstalledUse, font.Family, alternative)
            : Core.Text.Localization.MessageText.Format(Core.Text.Localization.MessageKey.FontStatusFontNotInstalled, font.Family);

        // The with expression keeps the adapter's id, name and install flag and replaces only the
        // three fields below.
        return info with
        {
            CanApply = info.CanApply && canTarget,
            State = ApplicationFontTargetState.FontNotInstalled,
            Status = status,
        };
    }

    /// <summary>
    /// Exceptions from Inspect or WithFontCheck become a Failed result, so one broken adapter does
    /// not stop the others.
    /// </summary>
    private static ApplicationFontTargetInfo SafeInspect(IApplicationFontAdapter adapter, FontCheck font, bool thorough)
    {
        try
        {
            return WithFontCheck(adapter.Inspect(font.Family, thorough), font);
        }
        catch (Exception exception)
        {
            DiagnosticMessageHandler message = $"failed target={adapter.Id} op=inspect error={exception.GetType().Name}: {exception.Message}";
            Log(ref message);
            return Failed(adapter.Id);
        }
    }

    /// <summary>
    /// Name labels both the success and failure log lines. The success line records the resulting
    /// state for each target.
    /// </summary>
    private static ApplicationFontTargetInfo SafeOperation(
        IApplicationFontAdapter adapter,
        string name,
        string fontFamily,
        Func<IApplicationFontAdapter, ApplicationFontTargetInfo> operation)
    {
        try
        {
            var result = operation(adapter);
            DiagnosticMessageHandler message = $"{name} target={adapter.Id} font=\"{fontFamily}\" state={result.State}";
            Log(ref message);
            return result;
        }
        catch (Exception exception)
        {
            DiagnosticMessageHandler message = $"failed target={adapter.Id} op={name} error={exception.GetType().Name}: {exception.Message}";
            Log(ref message);
            return Failed(adapter.Id);
        }
    }

    /// <summary>
    /// The id doubles as display name and the third field is left empty. It is marked installed and
    /// applicable, so WithFontCheck passes it through unchanged.
    /// </summary>
    private static ApplicationFontTargetInfo Failed(string id)
    {
        return new ApplicationFontTargetInfo(
            id,
            id,
            string.Empty,
            IsInstalled: true,
            CanApply: true,
            ApplicationFontTargetState.Failed,
            Core.Text.Localization.MessageText.Get(Core.Text.Localization.MessageKey.FontStatusFailed));
    }

    /// <summary>
    /// All service messages go to the "Fonts" category. The handler is passed by ref, as the
    /// interpolated-string handler requires.
    /// </summary>
    private static void Log(ref DiagnosticMessageHandler message)
    {
        DiagnosticLog.Write("Fonts", ref message);
    }

    /// <summary>
    /// Example: "chrome" yields the Program Files, Program Files (x86) and local app-data paths,
    /// then the bare "chrome.exe". Beta, dev and canary channels get no bare name, so only their
    /// rooted paths are tried.
    /// </summary>
    private static Dictionary<string, FontCheckLauncher> CreateFontChecks(string localAppData)
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            localAppData,
        };

        return new Dictionary<string, FontCheckLauncher>(StringComparer.OrdinalIgnoreCase)
        {
            ["edge"] = CreateFontCheck("Microsoft Edge", Path.Combine("Microsoft", "Edge", "Application", "msedge.exe"), "msedge.exe", roots),
            ["edge-beta"] = CreateFontCheck("Microsoft Edge Beta", Path.Combine("Microsoft", "Edge Beta", "Application", "msedge.exe"), null, roots),
            ["edge-dev"] = CreateFontCheck("Microsoft Edge Dev", Path.Combine("Microsoft", "Edge Dev", "Application", "msedge.exe"), null, roots),
            ["edge-canary"] = CreateFontCheck("Microsoft Edge Canary", Path.Combine("Microsoft", "Edge SxS", "Application", "msedge.exe"), null, roots),
            ["chrome"] = CreateFontCheck("Google Chrome", Path.Combine("Google", "Chrome", "Application", "chrome.exe"), "chrome.exe", roots),
            ["chrome-beta"] = CreateFontCheck("Google Chrome Beta", Path.Combine("Google", "Chrome Beta", "Application", "chrome.exe"), null, roots),
            ["chrome-dev"] = CreateFontCheck("Google Chrome Dev", Path.Combine("Google", "Chrome Dev", "Application", "chrome.exe"), null, roots),
            ["chrome-canary"] = CreateFontCheck("Google Chrome Canary", Path.Combine("Google", "Chrome SxS", "Application", "chrome.exe"), null, roots),
            ["brave"] = CreateFontCheck("Brave", Path.Combine("BraveSoftware", "Brave-Browser", "Application", "brave.exe"), "brave.exe", roots),
            ["vivaldi"] = CreateFontCheck("Vivaldi", Path.Combine("Vivaldi", "Application", "vivaldi.exe"), "vivaldi.exe", roots),
            ["opera"] = CreateFontCheck("Opera", Path.Combine("Programs", "Opera", "opera.exe"), "opera.exe", roots),
            ["firefox"] = CreateFontCheck("Mozilla Firefox", Path.Combine("Mozilla Firefox", "firefox.exe"), "firefox.exe", roots),
        };
    }

    private static FontCheckLauncher CreateFontCheck(
        string displayName,
        string relativePath,
        string? appPath,
        IEnumerable<string> programRoots)
    {
        // Roots that resolve to an empty string are dropped. Order is kept, so rooted paths come
        // before the bare name.
        var installed = programRoots.Where(root => !string.IsNullOrEmpty(root))
            .Select(root => Path.Combine(root, relativePath));
        return new FontCheckLauncher(displayName, installed.Concat(appPath is null ? [] : [appPath]).ToArray());
    }

    /// <summary>
    /// Shell execution lets bare names resolve, and the quotes keep spaces in the temp path
    /// together. Only these three exception types count as failure; any other reaches
    /// OpenFontCheck's catch. The process handle is released at once without waiting.
    /// </summary>
    private static bool Launch(string executable, string address)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable, $"\"{address}\"")
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lazy, so the session id is read from the current process once and then reused.
    /// </summary>
    private static readonly Lazy<int> CurrentSession = new(() =>
    {
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        return current.SessionId;
    });

    /// <summary>
    /// Keeps same-session processes with the name and, when installFolder is given, whose
    /// executable path contains the folder between separators. The caller owns the returned
    /// processes and must release them through Dispose; rejected ones are disposed here.
    /// </summary>
    private static List<(System.Diagnostics.Process Process, bool IdentityKnown)> FindProcesses(string processName, string? installFolder)
    {
        var session = CurrentSession.Value;
        var processes = new List<(System.Diagnostics.Process Process, bool IdentityKnown)>();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(processName))
        {
            // Browsers and Word run one instance per user session; never touch
            // documents or browser state that belongs to another sign-in.
            var sameSession = true;
            var identityKnown = true;
            try
            {
                // If the session cannot be read, sameSession stays true, so the process is kept.
                sameSession = process.SessionId == session;
            }
            catch
            {
            }

            if (sameSession && installFolder is not null)
            {
                try
                {
                    var executable = process.MainModule?.FileName;
                    identityKnown = executable is not null;
                    // Example: folder "Microsoft\Edge Beta\Application" matches an msedge.exe
                    // under that folder but not the stable Edge path. A null file name makes the
                    // comparison true, so the process is kept with identity unknown.
                    sameSession = executable?.Contains(
                        Path.DirectorySeparatorChar + installFolder + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) != false;
                }
                catch
                {
                    // MainModule throws before sameSession changes, so the process is still kept
                    // but flagged as unidentified.
                    identityKnown = false;
                    // Cannot read the executable (access or race): do not close anything.
                }
            }

            if (sameSession)
                processes.Add((process, identityKnown));
            else
                process.Dispose();
        }

        return processes;
    }

    private static void Dispose(List<(System.Diagnostics.Process Process, bool IdentityKnown)> processes)
    {
        foreach (var item in processes)
            item.Process.Dispose();
    }

    /// <summary>
    /// The finally block releases every matched handle even though only the count is needed.
    /// </summary>
    private static bool IsProcessRunning(string processName, string? installFolder)
    {
        var processes = FindProcesses(processName, installFolder);
        try
        {
            return processes.Count > 0;
        }
        finally
        {
            Dispose(processes);
        }
    }

    /// <summary>
    /// True when any matched process currently has a main window.
    /// </summary>
    private static bool HasOpenWindows(string processName, string? installFolder)
    {
        var processes = FindProcesses(processName, installFolder);
        try
        {
            return processes.Any(item => OwnsWindow(item.Process));
        }
        finally
        {
            Dispose(processes);
        }
    }

    /// Closes background (windowless) instances of a browser so that no process
    /// survives with its configuration read into memory. Returns false, without
    /// closing anything, when any instance owns a window or cannot be identified.
    private static bool StopWindowlessProcesses(string processName, string? installFolder)
    {
        var processes = FindProcesses(processName, installFolder);
        try
        {
            // Nothing running counts as success.
            if (processes.Count == 0)
                return true;
            if (processes.Any(item => OwnsWindow(item.Process) || !item.IdentityKnown))
                return false;

            foreach (var item in processes)
            {
                var process = item.Process;
                // All kills are issued before any wait, so instances shut down in parallel. Errors
                // such as an already-exited process are ignored.
                try { process.Kill(entireProcessTree: true); }
                catch { }
            }

            foreach (var item in processes)
            {
                var process = item.Process;
                // Each wait lasts up to five seconds, so three instances can take fifteen. The
                // method reports success even if a process has not exited.
                try { process.WaitForExit(5000); }
                catch { }
            }

            DiagnosticMessageHandler message = $"stopped {processes.Count} windowless {processName} process(es)";
            Log(ref message);
            return true;
        }
        finally
        {
            Dispose(processes);
        }
    }

    private static bool OwnsWindow(System.Diagnostics.Process process)
    {
        try
        {
            // An exited process counts as owning no window.
            return !process.HasExited && process.MainWindowHandle != nint.Zero;
        }
        catch
        {
            // Access denied (elevated process): assume it may own a window rather than closing it.
            return true;
        }
    }

    private static bool IsLibreOfficeInstalled()
    {
        // Only the two Program Files locations are checked, so a per-user or custom install
        // reports as not installed.
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice", "program", "swriter.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "LibreOffice", "program", "swriter.exe"),
        }.Any(File.Exists);
    }
    /// <summary>
    /// Alternative is set only when Installed is false and the " FD" variant exists.
    /// </summary>
    private sealed record FontCheck(string Family, bool Installed, string? Alternative);
}
