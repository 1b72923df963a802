using System.Reflection;
using System.Text.RegularExpressions;
using Fennovo.Setup.Logic;
using SmartInput.Core.Updates;

namespace SmartInput.Setup.Tests;

/// <summary>
/// Tests the setup decisions as plain functions: page mode, cancel handling, exit code, result
/// file, MSI property values and release facts.
/// </summary>
public class SetupLogicTests
{
    /// <summary>
    /// The status the MSI package reports from its own user exit. The cast is unchecked because the
    /// value is above int.MaxValue and has to be taken as a negative int to fit a const.
    /// </summary>
    private const int UserExit = unchecked((int)0x80070642);

    /// <summary>
    /// Columns are: request, copy present, older, newer, test build, then the expected mode and the
    /// action an unattended run plans. With a newer copy present, a normal build lands on
    /// NewerInstalled and does nothing. The test-build row still updates.
    /// </summary>
    [Theory]
    [InlineData(RequestedAction.Install, false, false, false, false, SetupMode.Install, PlannedAction.Install)]
    [InlineData(RequestedAction.Install, true, true, false, false, SetupMode.Update, PlannedAction.Install)]
    [InlineData(RequestedAction.Modify, true, false, false, false, SetupMode.Maintenance, PlannedAction.Repair)]
    [InlineData(RequestedAction.Install, true, true, true, false, SetupMode.NewerInstalled, PlannedAction.None)]
    [InlineData(RequestedAction.Install, false, true, true, true, SetupMode.Update, PlannedAction.Install)]
    [InlineData(RequestedAction.Uninstall, true, false, false, false, SetupMode.Uninstall, PlannedAction.Uninstall)]
    [InlineData(RequestedAction.Help, true, false, false, false, SetupMode.Help, PlannedAction.None)]
    [InlineData(RequestedAction.Other, false, false, false, false, SetupMode.Unsupported, PlannedAction.None)]
    internal void The_page_follows_the_request_and_what_is_installed(
        RequestedAction requested, bool present, bool older, bool newer, bool testBuild, SetupMode mode, PlannedAction unattended)
    {
        var found = SetupFlow.Mode(requested, SetupFlow.Relation(present, older, newer), testBuild);
        // Both values are compared in one tuple, so a failure shows the mode and the unattended
        // action together.
        Assert.Equal((mode, unattended), (found, SetupFlow.Unattended(found)));
    }

    [Fact]
    public void Only_a_test_build_replaces_a_newer_release_and_not_another_test_build()
    {
        Assert.True(SetupFlow.MayReplaceNewer(testBuild: true, "0.6.0"));
        // Even a test build does not replace an installed "0.0.0". The test name ties that version
        // to another test build.
        Assert.False(SetupFlow.MayReplaceNewer(testBuild: true, "0.0.0"));
        Assert.False(SetupFlow.MayReplaceNewer(testBuild: false, "0.6.0"));
    }

    [Fact]
    public void A_cancel_is_honoured_only_before_the_point_of_no_return()
    {
        // The arguments are (cancel requested, past the point of no return). The offer stands
        // until a request, turns to Cancelling after one, and is Gone once past the point, where
        // the request is no longer honoured.
        Assert.Equal((false, CancelOffer.Offered), (SetupFlow.HonoursCancel(false, false), SetupFlow.Cancel(false, false)));
        Assert.Equal((true, CancelOffer.Cancelling), (SetupFlow.HonoursCancel(true, false), SetupFlow.Cancel(true, false)));
        Assert.Equal((false, CancelOffer.Gone), (SetupFlow.HonoursCancel(true, true), SetupFlow.Cancel(true, true)));
        // The MSI's own user exit starts the rollback that can no longer be cancelled.
        Assert.True(SetupFlow.EndsCancellation(SetupFlow.MsiPackageId, UserExit));
        // A different failing status from the same package does not end cancellation.
        Assert.False(SetupFlow.EndsCancellation(SetupFlow.MsiPackageId, unchecked((int)0x80070643)));
    }

    /// <summary>
    /// Columns are: apply status, restart needed, cancel requested, expected exit code and its
    /// classification. A requested cancel turns any failure into 1602. UserExit is Cancelled even
    /// without a request. A restart only shows on success (3010). An unmapped status passes through
    /// as the exit code itself.
    /// </summary>
    [Theory]
    [InlineData(0, false, false, 0, SetupOutcome.Succeeded)]
    [InlineData(0, true, false, 3010, SetupOutcome.RestartRequired)]
    [InlineData(UserExit, false, true, 1602, SetupOutcome.Cancelled)]
    [InlineData(unchecked((int)0x80070643), false, true, 1602, SetupOutcome.Cancelled)]
    [InlineData(UserExit, false, false, 1602, SetupOutcome.Cancelled)]
    [InlineData(unchecked((int)0x800704C7), false, false, 5, SetupOutcome.PermissionRefused)]
    [InlineData(unchecked((int)0x80070666), false, false, 1638, SetupOutcome.NewerInstalled)]
    [InlineData(unchecked((int)0x80070643), true, false, 1603, SetupOutcome.Failed)]
    [InlineData(unchecked((int)0x80004005), false, false, unchecked((int)0x80004005), SetupOutcome.Failed)]
    public void The_exit_code_reads_back_in_the_app_as_the_run_ended(int status, bool restart, bool cancelRequested, int exitCode, SetupOutcome outcome)
    {
        int exit = SetupFlow.ExitCode(status, restart, cancelRequested);
        // Classify reads the exit code, not the status, because the exit code is the value the app
        // gets back.
        Assert.Equal((exitCode, outcome), (exit, SetupExitCodes.Classify(exit)));
    }

    [Fact]
    public void The_result_file_is_written_where_the_app_reads_it_and_parses_back()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var log = Path.Combine(folder, UpdateFileNames.SetupLogFileName("0.6.0-beta.5"));
            // Only a run without the window gets a result file. Its path sits beside the log and
            // is named for the same version.
            Assert.Null(SetupFlow.ResultFilePath(log, windowShown: true));
            var path = SetupFlow.ResultFilePath(log, windowShown: false)!;
            Assert.Equal(Path.Combine(folder, UpdateFileNames.SetupResultFileName("0.6.0-beta.5")), path);

            var status = unchecked((int)0x80070643);
            // Round trip: status 0x80070643 becomes exit 1603 and reads back with the status
            // written as "0x80070643".
            Assert.True(SetupResultWriter.TryWrite(path, SetupFlow.ResultFileText(SetupFlow.ExitCode(status, false, false), status, "0.6.0-beta.5", false), out _));
            Assert.Equal(new SetupResultFile(1603, "0x80070643", "0.6.0-beta.5", false), SetupResultFile.Read(path));

            // A file holding only a Status line reads as null, as does a missing file. Partial
            // results are never half-parsed.
            File.WriteAllText(path, "Status=0x80070643\n");
            Assert.Null(SetupResultFile.Read(path));
            Assert.Null(SetupResultFile.Read(Path.Combine(folder, "missing.result")));
            // Writing into a folder that does not exist returns false with a message instead of
            // throwing.
            Assert.False(SetupResultWriter.TryWrite(Path.Combine(folder, "no-folder", "x.result"), "x", out var failure));
            Assert.NotEmpty(failure);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void The_msi_values_take_the_page_choices_on_install_and_keep_the_current_ones_otherwise()
    {
        // On Install the page choices pass through as "1"/"0" and "fa"/"en".
        Assert.Equal(("1", "fa"), (SetupFlow.StartupValue(SetupMode.Install, true, false), SetupFlow.LanguageValue(SetupMode.Install, SetupLanguage.Persian)));
        Assert.Equal(("0", "en"), (SetupFlow.StartupValue(SetupMode.Install, false, true), SetupFlow.LanguageValue(SetupMode.Install, SetupLanguage.English)));
        // Outside Install the startup value keeps the current setting: the page choice is set
        // opposite to show it is ignored. The language value is empty.
        Assert.Equal(("1", ""), (SetupFlow.StartupValue(SetupMode.Update, false, true), SetupFlow.LanguageValue(SetupMode.Update, SetupLanguage.Persian)));
        Assert.Equal("0", SetupFlow.StartupValue(SetupMode.Maintenance, true, false));
        // The first page language follows the culture passed in, so fa-IR starts in Persian.
        Assert.Equal(SetupLanguage.Persian, SetupFlow.InitialLanguage(new System.Globalization.CultureInfo("fa-IR")));
    }

    [Fact]
    public void After_the_apply_fennovo_is_started_offered_or_its_startup_removed_by_the_rules()
    {
        // A fresh install with the window starts it; an unattended one does not, an update restarts a running copy.
        Assert.True(SetupFlow.StartFennovoAfterwards(PlannedAction.Install, SetupMode.Install, true, false, true, false));
        Assert.False(SetupFlow.StartFennovoAfterwards(PlannedAction.Install, SetupMode.Install, false, false, true, false));
        Assert.True(SetupFlow.StartFennovoAfterwards(PlannedAction.Install, SetupMode.Update, false, true, true, false));
        Assert.False(SetupFlow.StartFennovoAfterwards(PlannedAction.Install, SetupMode.Update, false, true, true, true));
        Assert.False(SetupFlow.StartFennovoAfterwards(PlannedAction.Uninstall, SetupMode.Uninstall, true, true, true, false));
        Assert.True(SetupFlow.OffersOpenFennovo(PlannedAction.Install, true, false, false));
        Assert.False(SetupFlow.OffersOpenFennovo(PlannedAction.Install, true, true, false));
        // Startup Run values are left in place when another setup ran this one.
        Assert.True(SetupFlow.RemovesStartupRunValues(PlannedAction.Uninstall, true, false));
        Assert.False(SetupFlow.RemovesStartupRunValues(PlannedAction.Uninstall, true, runByAnotherSetup: true));
    }

    [Fact]
    public void Every_setup_text_is_there_in_both_languages_with_the_same_placeholders()
    {
        var english = SetupText.For(SetupLanguage.English);
        // Other must be the opposite language, so walking English and English.Other covers both.
        Assert.Equal(SetupLanguage.Persian, english.Other.Language);
        foreach (var property in typeof(SetupText).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.PropertyType == typeof(string)))
        {
            var first = (string)property.GetValue(english)!;
            var second = (string)property.GetValue(english.Other)!;
            Assert.False(string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second), property.Name);
            Assert.Equal(Placeholders(first), Placeholders(second));
            Assert.True(first.Count(c => c == TextRuns.Mark) % 2 == 0 && second.Count(c => c == TextRuns.Mark) % 2 == 0, property.Name);
        }
    }

    [Fact]
    public void A_plain_label_keeps_a_marked_run_left_to_right_only_in_Persian()
    {
        var persian = SetupText.For(SetupLanguage.Persian);
        // In Persian the marked name is wrapped in U+202A…U+202C so it stays left to right. In
        // English the marks are just dropped.
        Assert.Equal("باز کردن \u202AFennovo\u202C", TextRuns.PlainFor(persian, persian.OpenFennovoButton));
        Assert.Equal("Open Fennovo", TextRuns.PlainFor(persian.Other, "Open `Fennovo`"));
        // Format fills the placeholder inside the marks, so the version comes back as one
        // left-to-right part.
        Assert.Equal([("نسخه ", false), ("0.6.0-beta.5", true)], TextRuns.Parts(TextRuns.Format("نسخه `{0}`", ["0.6.0-beta.5"])));
    }

    [Fact]
    public void Release_facts_come_from_release_ini_and_fall_back_when_missing_or_malformed()
    {
        // Keys and values are trimmed around "=", ";" lines are skipped, and WebsiteLabel is the
        // website's host when no label is given.
        var release = ReleaseInfo.Parse(
            ["[release]", "; notes", "version = 0.6.0-beta.5", "date=2025-03-01", "website=https://www.product.example/", "licence=https://product.example/licence"],
            "0.6.0");
        Assert.Equal(("0.6.0-beta.5", "2025-03-01", "https://www.product.example/", "www.product.example", "https://product.example/licence"),
            (release.Version, release.ReleaseDate, release.Website, release.WebsiteLabel, release.LicenceUrl));

        var missing = ReleaseInfo.Parse([], "0.6.0");
        // With no lines, only the version has a value: the fallback. Every other field is empty.
        Assert.Equal(("0.6.0", "", "", "", ""), (missing.Version, missing.ReleaseDate, missing.Website, missing.WebsiteLabel, missing.LicenceUrl));

        // Lines with no "=" or an empty key, junk bytes, and the "#" line are not read as the
        // version. An explicit website-label is kept.
        var malformed = ReleaseInfo.Parse(["version", "=0.9.0", "\0\u00ff", "website-label = Product", "# version=1.0.0"], "0.6.0");
        Assert.Equal(("0.6.0", "Product", ""), (malformed.Version, malformed.WebsiteLabel, malformed.LicenceUrl));
    }

    /// <summary>
    /// Sorted so translations that reorder placeholders still compare equal.
    /// </summary>
    private static string[] Placeholders(string text) =>
        Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order().ToArray();
}
