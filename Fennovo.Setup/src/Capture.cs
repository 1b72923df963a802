/*
 * Renders each setup page to a PNG for every pairing of light or dark theme with English or
 * Persian text, and writes one pass or fail line per image. Run builds a list of named actions
 * that each put a fresh SetupWindow into one state from shared sample facts. Draw shows that
 * window off screen, waits for layout, and rasterizes its content at double scale. A failing page
 * is recorded and the rest still run; the return value reports whether any page failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennovo.Setup.Logic;

namespace Fennovo.Setup;

internal static class Capture
{
    /// <summary>
    /// Creates the folder if needed and returns 1 when at least one capture threw, otherwise 0.
    /// </summary>
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var results = new List<string>();
        var failed = false;
        // Read with the same rule as the bootstrapper, so a captured setup reports
        // exactly the release that the installed .exe would.
        var ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release.ini");
        // When release.ini is absent beside the executable, Parse receives an empty line list
        // along with the same version string used for DisplayVersion.
        var release = ReleaseInfo.Parse(File.Exists(ini) ? File.ReadAllLines(ini) : [], "0.6.0-beta.5");
        // These sample values are never changed; each page receives its own copy built by With.
        var facts = new PageFacts
        {
            DisplayVersion = "0.6.0-beta.5",
            InstalledVersion = "0.6.0-beta.4",
            FennovoRunning = true,
            Release = release
        };
        // Each entry pairs a file-name suffix with a drawing action. The begin callbacks are empty
        // because only the drawn state is captured and nothing is installed.
        var pages = new List<KeyValuePair<string, Action<SetupWindow>>>
        {
            Page("install", w => SetupPages.Start(w, With(facts, SetupMode.Install, w.Text.Language), permissionRefused: false,
                begin: _ => { })),
            // Setup's OWN language differs from Fennovo's: the option has to be visible.
            Page("install-other-app-language", w => SetupPages.Start(w, With(facts, SetupMode.Install, w.Text.Other.Language, startup: false), permissionRefused: false,
                begin: _ => { })),
            Page("install-permission", w => SetupPages.Start(w, With(facts, SetupMode.Install, w.Text.Language), permissionRefused: true,
                begin: _ => { })),
            Page("update", w => SetupPages.Start(w, With(facts, SetupMode.Update, w.Text.Language), permissionRefused: false,
                begin: _ => { })),
            Page("maintenance", w => SetupPages.Start(w, With(facts, SetupMode.Maintenance, w.Text.Language), permissionRefused: false,
                begin: _ => { })),
            Page("uninstall", w => SetupPages.Start(w, With(facts, SetupMode.Uninstall, w.Text.Language), permissionRefused: false,
                begin: _ => { })),
            Page("newer", w => SetupPages.Start(w, With(facts, SetupMode.NewerInstalled, w.Text.Language), permissionRefused: false,
                begin: _ => { })),
            Page("progress", w =>
            {
                // The progress pages call ShowProgress directly, using install-during-update
                // wording, and pin the bar at 45 so the image shows partial progress.
                w.ShowProgress(SetupPages.ProgressTitle(PlannedAction.Install, SetupMode.Update), SetupPages.ProgressStatus(PlannedAction.Install, SetupMode.Update), () => { }, cancelling: false);
                w.SetProgress(45);
            }),
            Page("progress-cancelling", w =>
            {
                // Unlike the page above, the status text comes from a selector that returns the
                // Cancelling string, and cancelling is true.
                w.ShowProgress(SetupPages.ProgressTitle(PlannedAction.Install, SetupMode.Update), t => t.Cancelling, () => { }, cancelling: true);
                w.SetProgress(45);
            }),
            Page("done-install", w => SetupPages.Done(w, With(facts, SetupMode.Install, w.Text.Language),
                new Outcome { Action = PlannedAction.Install, Succeeded = true, Started = true })),
            Page("done-update", w => SetupPages.Done(w, With(facts, SetupMode.Update, w.Text.Language),
                new Outcome { Action = PlannedAction.Install, Succeeded = true, Started = true })),
            Page("done-update-open", w => SetupPages.Done(w, With(facts, SetupMode.Update, w.Text.Language),
                new Outcome { Action = PlannedAction.Install, Succeeded = true, OpenFennovo = () => { } })),
            Page("done-restart", w => SetupPages.Done(w, With(facts, SetupMode.Uninstall, w.Text.Language),
                new Outcome { Action = PlannedAction.Uninstall, Succeeded = true, Restart = true })),
            Page("failed", w => SetupPages.Done(w, With(facts, SetupMode.Update, w.Text.Language),
                new Outcome { Action = PlannedAction.Install, Error = "Error 1603: a sample Windows Installer message." })),
            Page("help", w => SetupPages.Start(w, With(facts, SetupMode.Help, w.Text.Language), permissionRefused: false,
                begin: _ => { }))
        };
        // Fifteen pages under two themes and two languages give 60 images, one per window.
        foreach (var dark in new[] { false, true })
        {
            foreach (var language in new[] { SetupLanguage.English, SetupLanguage.Persian })
            {
                foreach (var page in pages)
                {
                    // For example, Persian, dark and "update" give setup-fa-dark-update.png.
                    var name = "setup-" + (language == SetupLanguage.Persian ? "fa" : "en")
                        + "-" + (dark ? "dark" : "light") + "-" + page.Key;
                    // The exception type and message go into the results, and the loop moves on to
                    // the next image.
                    try
                    {
                        Draw(Path.Combine(folder, name + ".png"), SetupTheme.Load(dark), SetupText.For(language), page.Value);
                        results.Add("PASS " + name);
                    }
                    catch (Exception ex)
                    {
                        failed = true;
                        results.Add("FAIL " + name + ": " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }
        // This file is written only after every attempt, so its lines follow loop order.
        File.WriteAllLines(Path.Combine(folder, "capture-results.txt"), results);
        return failed ? 1 : 0;
    }

    private static KeyValuePair<string, Action<SetupWindow>> Page(string name, Action<SetupWindow> draw)
        => new(name, draw);

    /// <summary>
    /// Returns a new PageFacts rather than changing the shared one, because each page action runs
    /// four times. Startup defaults to true; only install-other-app-language passes false.
    /// </summary>
    private static PageFacts With(PageFacts facts, SetupMode mode, SetupLanguage appLanguage, bool startup = true)
        => new()
        {
            Mode = mode,
            DisplayVersion = facts.DisplayVersion,
            InstalledVersion = facts.InstalledVersion,
            FennovoRunning = facts.FennovoRunning,
            Release = facts.Release,
            Choices = new InstallChoices { AppLanguage = appLanguage, Startup = startup }
        };

    private static void Draw(string path, SetupTheme theme, SetupText text, Action<SetupWindow> page)
    {
        // The window is placed at -20000, -20000 and is neither activated nor shown in the
        // taskbar.
        var window = new SetupWindow(theme, text) { ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, FitToScreen = false, Left = -20000, Top = -20000 };
        try
        {
            window.Show();
            page(window);
            // An empty call at ApplicationIdle returns only after higher-priority layout and
            // render work has run, so ActualWidth and ActualHeight hold final sizes.
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var root = (System.Windows.FrameworkElement)window.Content;
            // In a right-to-left window the whole surface is flipped, so the capture mirrors it
            // back the same way.
            var bounds = new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight);
            // Doubling both the pixel size and the DPI keeps the logical size. A 400 by 300 root
            // becomes an 800 by 600 PNG.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(bounds.Width * 2), (int)Math.Ceiling(bounds.Height * 2), 96 * 2, 96 * 2, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The window paints this brush, so the rasterized view should not come out on
                // another background.
                context.DrawRectangle(theme.Background, null, bounds);
                if (window.FlowDirection == System.Windows.FlowDirection.RightToLeft)
                    context.PushTransform(new System.Windows.Media.MatrixTransform(-1, 0, 0, 1, bounds.Width, 0));
                // An absolute viewbox equal to bounds, stretched with Fill, paints the root one to
                // one into the rectangle.
                var brush = new VisualBrush(root) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds, Stretch = Stretch.Fill };
                context.DrawRectangle(brush, null, bounds);
                if (window.FlowDirection == System.Windows.FlowDirection.RightToLeft)
                    context.Pop();
            }
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites an image left by an earlier run.
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        finally
        {
            // Closing in finally means a page that throws does not leave a hidden window open for
            // the next capture.
            window.Close();
        }
    }

}
