using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using SmartInput.App.Services.TextService;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services.Tests;

public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own empty folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("smartinput-services-").FullName;

    /// <summary>
    /// Assertions compare against English message text. The language is static, so it is set again
    /// before every test.
    /// </summary>
    public ServiceTests() => TextCatalog.Language = UiLanguage.English;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string PathOf(string name) => Path.Combine(_folder, name);

    /// <summary>The personal dictionary on the shipped lexicon, saved where the loader reads it back.</summary>
    private UserDictionaryService Dictionary(out LexiconStore lexicon)
    {
        var path = PathOf("user-dictionary.json");
        lexicon = ConversionTests.Shipped(path);
        // The save callback writes to the same path that Shipped(path) loads from. Building a
        // second store on that path therefore shows what was actually saved.
        return new UserDictionaryService(lexicon, entries => LexiconLoader.SaveUserDictionary(path, entries));
    }

    /// <summary>
    /// The learning store lives in this test's folder, so every test starts with nothing learned.
    /// </summary>
    private CorrectionLearningService Learning(UserDictionaryService dictionary, LexiconStore lexicon)
        => new(dictionary, () => null, "test", new EnglishPreferenceLearning(
            new ConversionLearningStore(PathOf("learning.json")), lexicon, dictionary, () => true, () => "fa-standard@1"));

    private static bool Holds(UserDictionaryService dictionary, string term)
        => dictionary.GetAll().Any(entry => entry.Term == term);

    [Fact]
    public void A_word_is_added_and_the_personal_dictionary_is_imported_and_exported()
    {
        var dictionary = Dictionary(out _);
        Assert.Equal(1, dictionary.AddTermsDetailed(["شتر"]).Added);

        File.WriteAllText(PathOf("import.csv"), "term,language,notes\nکوه,,\nsghl,English,\"typed, by hand\"\nhello,,\ntwo words,,\n");
        var imported = new DictionaryImportService().Import(PathOf("import.csv"), dictionary);
        Assert.Equal((1, 2, 2, 1), (imported.AddedCount, imported.DuplicateCount, imported.AlreadyBuiltInCount, imported.InvalidCount));
        Assert.StartsWith("Line 5: ", imported.Errors[0]);

        Assert.Equal(2, new DictionaryExportService().Export(PathOf("export.json"), dictionary.GetAll()));
        // Reloading from disk proves that both the direct add and the import were saved through
        // the callback.
        var reloaded = ConversionTests.Shipped(PathOf("user-dictionary.json"));
        Assert.Equal(["sghl", "شتر"], reloaded.GetUserEntries().Select(entry => entry.Term).Order());
        // A fresh store with a no-op save, so importing the export leaves the file on disk
        // untouched.
        var fresh = new UserDictionaryService(ConversionTests.Shipped(), _ => { });
        Assert.Equal(2, new DictionaryImportService().Import(PathOf("export.json"), fresh).AddedCount);
        Assert.Equal("typed, by hand", fresh.GetAll().Single(entry => entry.Term == "sghl").Notes);
    }

    [Fact]
    public void An_Acronym_entry_keeps_its_category_through_export_and_import()
    {
        var dictionary = Dictionary(out _);
        File.WriteAllText(PathOf("import.csv"), "term,language,category\nsghl,English,Acronym\n");
        Assert.Equal(1, new DictionaryImportService().Import(PathOf("import.csv"), dictionary).AddedCount);

        new DictionaryExportService().Export(PathOf("export.json"), dictionary.GetAll());
        var fresh = new UserDictionaryService(ConversionTests.Shipped(), _ => { });
        Assert.Equal(1, new DictionaryImportService().Import(PathOf("export.json"), fresh).AddedCount);
        Assert.Equal(DictionaryCategory.Acronym, fresh.GetAll().Single().Category);
    }

    [Fact]
    public void A_file_without_an_entries_list_imports_nothing_and_says_why()
    {
        File.WriteAllText(PathOf("bad.json"), "{\"words\":[]}");
        var result = new DictionaryImportService().Import(PathOf("bad.json"), Dictionary(out _));
        Assert.Equal((0, 1), (result.AddedCount, result.InvalidCount));
        Assert.Equal(MessageText.Get(MessageKey.ImportJsonNoEntries), result.Errors.Single());
        // An unsupported extension throws instead of writing a file.
        Assert.Throws<NotSupportedException>(() => new DictionaryExportService().Export(PathOf("words.docx"), []));
    }

    [Fact]
    public void An_unreadable_personal_dictionary_is_copied_aside_and_the_store_starts_empty()
    {
        // Truncated JSON: the file is copied aside under an unreadable-* name and the store starts
        // empty. A null WriteBlockedReason means saving is still allowed.
        File.WriteAllText(PathOf("user-dictionary.json"), "{\"schemaVersion\":1,\"entries\":[");
        var dictionary = Dictionary(out _);
        Assert.Empty(dictionary.GetAll());
        Assert.Single(Directory.GetFiles(_folder, "user-dictionary.unreadable-*.json"));
        Assert.Null(dictionary.WriteBlockedReason);

        // A schema version newer than the one read here is reported with its number. LastProblem
        // is static, so it reflects this second load.
        File.WriteAllText(PathOf("user-dictionary.json"), "{\"schemaVersion\":2,\"entries\":[]}");
        Dictionary(out _);
        Assert.Contains(MessageText.Format(MessageKey.UnreadableNewerFormat, 2), UnreadableFileBackup.LastProblem);
    }

    [Fact]
    public void Learning_from_a_correction_is_withdrawn_when_the_correction_is_undone()
    {
        var dictionary = Dictionary(out var lexicon);
        var learning = Learning(dictionary, lexicon);

        // The trailing number is passed again to Withdraw to undo this particular learning.
        var persian = learning.Learn(LastWordConversionPlanner.Plan("ajv", PersianKeyboardLayout.PersianStandard), CorrectionEditOutcome.ConfirmedSuccess, true, 1);
        Assert.Equal((CorrectionLearningOutcome.Added, "Converted; 'شتر' was added to your personal dictionary."), (persian.Outcome, persian.Message));
        Assert.True(Holds(dictionary, "شتر"));
        Assert.True(learning.Withdraw(persian, 1));
        Assert.False(Holds(dictionary, "شتر"));

        // Converting in the other direction records a session English preference for "sghl"
        // instead of a dictionary entry.
        var english = learning.Learn(LastWordConversionPlanner.Plan("سلام", PersianKeyboardLayout.PersianStandard), CorrectionEditOutcome.ConfirmedSuccess, true, 2);
        Assert.Equal(CorrectionLearningOutcome.KeptEnglishForSession, english.Outcome);
        Assert.True(lexicon.IsSessionEnglishPreference("sghl"));
        learning.Withdraw(english, 2);
        Assert.False(lexicon.IsSessionEnglishPreference("sghl"));

        // Without consent nothing is learned.
        Assert.Equal(CorrectionLearningOutcome.NotLearned,
            learning.Learn(LastWordConversionPlanner.Plan("ajv", PersianKeyboardLayout.PersianStandard), CorrectionEditOutcome.ConfirmedSuccess, false, 3).Outcome);
        Assert.False(Holds(dictionary, "شتر"));
    }

    [Fact]
    public async Task A_correction_request_over_the_text_service_pipe_is_planned_applied_and_answered()
    {
        var dictionary = Dictionary(out var lexicon);
        var notices = new List<string>();
        // The host list names this process's executable, and the broker resolves every client to
        // this process's id. That lets the test's own pipe client count as the host.
        var executable = Process.GetCurrentProcess().ProcessName + ".exe";
        var coordinator = new ManualCorrectionCoordinator(
            () => PersianKeyboardLayout.PersianStandard, () => true, Learning(dictionary, lexicon),
            dispatch: action => action(), notice: notices.Add, hosts: [new TextServiceHost(executable, true)]);
        // A random pipe name keeps parallel runs from colliding.
        using var broker = new TextServiceBroker(coordinator, "smartinput-test-" + Guid.NewGuid().ToString("N")[..12], _ => Environment.ProcessId);

        // The test plays the text-input processor: it connects, asks for a plan, applies it and reports.
        await using var pipe = new NamedPipeClientStream(".", broker.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // Bounds every pipe call, so a broker that never answers fails the test instead of hanging
        // it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await pipe.ConnectAsync(timeout.Token);
        async Task<Dictionary<string, string>> Ask(params (string Key, string Value)[] fields)
        {
            await TextServiceWire.WriteAsync(pipe, fields.Append((Key: "v", Value: "1")).ToDictionary(field => field.Key, field => field.Value), timeout.Token);
            return (await TextServiceWire.ReadAsync(pipe, timeout.Token))!;
        }

        var planned = await Ask(("type", "plan"), ("op", "7"), ("text", "ajv"));
        Assert.Equal(("planned", "1", "شتر"), (planned["type"], planned["allowed"], planned["full"]));
        var noted = await Ask(("type", "outcome"), ("op", "7"), ("result", "VerifiedByTextStore"), ("command", "lastword"));
        Assert.Equal("noted", noted["type"]);
        Assert.True(Holds(dictionary, "شتر"));
        Assert.Equal("Converted; 'شتر' was added to your personal dictionary.", notices.Single());

        // The same outcome again is only acknowledged, never learned twice.
        Assert.Equal("1", (await Ask(("type", "outcome"), ("op", "7"), ("result", "VerifiedByTextStore")))["duplicate"]);
        // Text that the planner will not convert comes back with allowed "0" and a code instead of
        // a plan.
        var refused = await Ask(("type", "plan"), ("op", "8"), ("text", "ab1"));
        Assert.Equal(("0", "plan-refused"), (refused["allowed"], refused["code"]));
    }

    [Fact]
    public void Settings_survive_a_save_and_an_unreadable_file_is_set_aside()
    {
        var store = new AppSettingsStore(_folder);
        var settings = store.Load();
        // The with-expressions change only these two fields; the rest of the settings keep their
        // loaded values.
        store.Save(settings with { Correction = settings.Correction with { Mode = CorrectionMode.Manual, UndoBackspaceWindowMs = 900 } });
        var reloaded = new AppSettingsStore(_folder).Load();
        Assert.Equal((CorrectionMode.Manual, 900), (reloaded.Correction.Mode, reloaded.Correction.UndoBackspaceWindowMs));

        // Invalid JSON loads as defaults, and the bad file is kept as settings.json.corrupt-*.
        File.WriteAllText(PathOf("settings.json"), "{ not json");
        var broken = new AppSettingsStore(_folder);
        Assert.Equal(new CorrectionSettings().Mode, broken.Load().Correction.Mode);
        Assert.Contains("It was kept as settings.json.corrupt-", broken.LoadProblem);
        Assert.Single(Directory.GetFiles(_folder, "settings.json.corrupt-*"));

        store.Save(settings);
        // An exclusive lock makes the read itself fail, which is reported differently from bad
        // JSON.
        using (new FileStream(PathOf("settings.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            broken.Load();
        Assert.Contains("The settings file could not be read", broken.LoadProblem);
    }

    [Fact]
    public void Startup_registration_writes_the_run_command_and_removes_leftover_shortcuts()
    {
        // A shortcut left in the startup folder must be removed when the Run command is written.
        var backend = new StartupBackend { Shortcuts = { "/startup/Fennovo.lnk" } };
        var service = new StartupRegistrationService(backend, "/apps/fennovo/Fennovo.exe", ["/startup/Fennovo.lnk"]);

        var enabled = service.SetEnabled(true);
        Assert.Equal((true, true, MessageText.Get(MessageKey.StartupStartsHidden)), (enabled.IsEnabled, enabled.Succeeded, enabled.Message));
        // The path is quoted so that spaces in it survive, and --startup marks a launch at
        // sign-in.
        Assert.Equal("\"/apps/fennovo/Fennovo.exe\" --startup", backend.Command);
        Assert.Empty(backend.Shortcuts);

        // A Run command naming a different executable is reported as an older installation.
        backend.Command = "\"C:\\Old\\Fennovo.exe\" --startup";
        Assert.Equal(MessageText.Get(MessageKey.StartupOlderInstallation), service.GetStatus().Message);
        var disabled = service.SetEnabled(false);
        Assert.Equal((false, true, MessageText.Get(MessageKey.StartupOff)), (disabled.IsEnabled, disabled.Succeeded, disabled.Message));

        // WriteRunCommand now throws, and SetEnabled must report failure instead of letting the
        // exception escape.
        backend.Refuse = true;
        var refused = service.SetEnabled(true);
        Assert.Equal((false, MessageText.Get(MessageKey.StartupEnableFailed)), (refused.Succeeded, refused.Message));
    }

    [Fact]
    public async Task A_selection_read_runs_on_its_worker_and_the_next_one_is_not_refused_as_busy()
    {
        using var worker = new ExplicitSelectionWorker();
        // The second run starts right after the first completes. It must not be refused as busy,
        // so the worker frees itself on completion.
        var first = await worker.RunAsync(() => "first", TimeSpan.FromSeconds(10));
        var second = await worker.RunAsync(() => "second", TimeSpan.FromSeconds(10));
        Assert.Equal((ExplicitSelectionAttemptState.Completed, "second"), (second.State, second.Result));
        Assert.Equal(ExplicitSelectionAttemptState.Completed, first.State);
    }

    /// <summary>The registry's Run value and the startup folder, held in memory.</summary>
    private sealed class StartupBackend : IStartupRegistrationBackend
    {
        public string? Command;
        public bool Refuse;
        public HashSet<string> Shortcuts { get; } = [];

        public string? ReadRunCommand() => Command;
        /// <summary>
        /// A throw expression inside the conditional, so a refused write leaves Command unchanged.
        /// </summary>
        public void WriteRunCommand(string command) => Command = Refuse ? throw new UnauthorizedAccessException() : command;
        public void DeleteRunCommand() => Command = null;
        public bool ShortcutExists(string path) => Shortcuts.Contains(path);
        public void DeleteShortcut(string path) => Shortcuts.Remove(path);
    }
}
