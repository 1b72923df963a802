using System;
using System.IO;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Detection;

namespace SmartInput.App.Services;

/// <summary>
/// Where the dictionaries, the conversion-learning counts and the
/// manual-conversion review queue live. The per-user files each honour an
/// environment-variable override, for isolated tests; the default is under
/// the current user's roaming application data.
/// </summary>
internal static class DictionaryPaths
{
    /// <summary>
    /// An override that is empty or only whitespace counts as unset. A relative override is
    /// resolved against the process's current directory by GetFullPath.
    /// </summary>
    private static string GetConversionLearningPath()
    {
        var overridden = Environment.GetEnvironmentVariable("SMARTINPUT_LEARNING_PATH");
        return string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SmartInput"), "conversion-learning.json")
            : Path.GetFullPath(overridden);
    }

    private static string GetUserDictionaryPath()
    {
        var overridden = Environment.GetEnvironmentVariable("SMARTINPUT_USER_DICTIONARY_PATH");
        return string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SmartInput"), "user-dictionary.json")
            : Path.GetFullPath(overridden);
    }

    private static string GetManualConversionReviewPath()
    {
        var overridden = Environment.GetEnvironmentVariable("SMARTINPUT_REVIEW_QUEUE_PATH");
        return string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SmartInput"), "manual-conversion-review.json")
            : Path.GetFullPath(overridden);
    }

    /// <summary>
    /// The project root: where <c>assets/dictionaries</c> actually lives. The
    /// app's working directory can be anything, so paths are resolved against
    /// <see cref="AppContext.BaseDirectory"/> — which is wherever the running
    /// code lives — walking up a few levels to find the project root.
    /// </summary>
    private static string FindRepoRoot()
    {
        // The search starts at the running code's folder and checks at most ten folders, this one
        // and its parents.
        var candidate = AppContext.BaseDirectory;
        for (var level = 0; level < 10; level++)
        {
            if (Directory.Exists(Path.Combine(candidate, "assets", "dictionaries")))
            {
                return candidate;
            }

            var parent = Directory.GetParent(candidate)?.FullName;
            // GetParent returns null at a filesystem root. The equality check ends the walk if a
            // parent resolves to the same path.
            if (parent is null || parent == candidate)
            {
                break;
            }

            candidate = parent;
        }

        // If no checked folder has assets/dictionaries, the built-in paths below point into the
        // base directory.
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay above the properties that
    /// combine it. Moving it below them would pass null to Path.Combine.
    /// </summary>
    private static readonly string RepoRoot = FindRepoRoot();

    public static string BuiltinEnglish { get; } =
        Path.Combine(RepoRoot, "assets", "dictionaries", "builtin-english.txt");

    public static string BuiltinPersian { get; } =
        Path.Combine(RepoRoot, "assets", "dictionaries", "builtin-persian.txt");

    public static string Metadata { get; } =
        Path.Combine(RepoRoot, "assets", "dictionaries", "detection-metadata.json");

    public static string PersianFrequency { get; } =
        Path.Combine(RepoRoot, "assets", "dictionaries", "persian-frequency.txt");

    public static string PersianCommonAdditions { get; } =
        Path.Combine(RepoRoot, "assets", "dictionaries", "persian-common-additions.txt");

    /// <summary>
    /// The per-user paths are fixed at type initialization, so setting an environment variable
    /// after first use has no effect.
    /// </summary>
    public static string UserDictionary { get; } = GetUserDictionaryPath();

    public static string ManualConversionReview { get; } = GetManualConversionReviewPath();

    public static string ConversionLearning { get; } = GetConversionLearningPath();
}
