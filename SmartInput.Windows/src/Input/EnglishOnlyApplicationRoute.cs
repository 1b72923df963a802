using SmartInput.Core.Settings;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

/// <summary>The English-only application the focused window belongs to.</summary>
/// <param name="PlaceId">The place's id in <see cref="EnglishOnlyPlaces"/>.</param>
/// <param name="Description">Why typing there is held, for the log.</param>
public sealed record EnglishOnlyApplicationMatch(string PlaceId, string Description);

/// <summary>
/// Finds the focused window's application among <see cref="EnglishOnlyPlaces.Applications"/>, by
/// process name, then by window class, then by the foreground window's process.
/// </summary>
public static class EnglishOnlyApplicationRoute
{
    // The last answer, cached per focused window, foreground window and their processes, and
    // replaced as a whole record.
    private sealed record Answer(nint Window, uint ProcessId, nint Foreground, uint ForegroundProcessId, EnglishOnlyApplicationMatch? Match);
    private static Answer? _last;

    /// <summary>The match for the focused window, or null when it is no English-only application.</summary>
    public static EnglishOnlyApplicationMatch? Focused()
    {
        var window = UnicodeBatchLossRoute.FocusedWindow();
        if (window == nint.Zero) return null;
        var foreground = NativeMethods.GetForegroundWindow();
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        uint foregroundProcess = 0;
        if (foreground != nint.Zero) NativeMethods.GetWindowThreadProcessId(foreground, out foregroundProcess);
        if (Volatile.Read(ref _last) is { } answer && answer.Window == window && answer.ProcessId == processId &&
            answer.Foreground == foreground && answer.ForegroundProcessId == foregroundProcess) return answer.Match;
        var place = EnglishOnlyPlaces.ApplicationForProcess(UnicodeBatchLossRoute.ProcessNameOf(window))
            ?? EnglishOnlyPlaces.ApplicationForWindowClass(UnicodeBatchLossRoute.ClassNameOf(window));
        // A dialog or child window of another process is judged by the foreground application too.
        if (place is null && foreground != nint.Zero && foregroundProcess != processId)
            place = EnglishOnlyPlaces.ApplicationForProcess(UnicodeBatchLossRoute.ProcessNameOf(foreground));
        var match = place is null ? null : new EnglishOnlyApplicationMatch(place.Id, $"{place.ProductName ?? place.Id} is an English-only application");
        Volatile.Write(ref _last, new(window, processId, foreground, foregroundProcess, match));
        return match;
    }
}
