using SmartInput.Core.Settings;
using SmartInput.Windows.Input;

namespace SmartInput.Windows.Layouts;

/// <summary>
/// What <see cref="ForegroundLayoutService"/> asks of Windows: the Windows one reads and asks the
/// window keyboard input goes to; tests hand in their own.
/// </summary>
public interface IKeyboardLayoutHost
{
    /// <summary>The keyboard layout of the window keyboard input goes to; zero when there is none.</summary>
    nint ForegroundLayout();

    IReadOnlyList<InstalledKeyboardLayout> InstalledLayouts();

    /// <summary>Asks the window keyboard input goes to for the layout.</summary>
    /// <returns>Whether the request was made; false when there is no such window.</returns>
    bool RequestLayout(nint keyboardLayout);
}

/// <summary>
/// Reads the keyboard layout of the window in front and asks it to switch, by language or to an
/// exact layout.
/// </summary>
/// <param name="settings">The preferred English and Persian layouts; none when not given.</param>
/// <param name="host">Windows when not given.</param>
public sealed class ForegroundLayoutService(
    Func<GeneralSettings>? settings = null,
    IKeyboardLayoutHost? host = null,
    TimeProvider? time = null)
{
    /// <summary>
    /// A request for another layout this soon after the last one would toggle the layout straight
    /// back, so a request that respects the debounce is refused inside it.
    /// </summary>
    private static readonly TimeSpan ToggleDebounce = TimeSpan.FromMilliseconds(250);

    private readonly IKeyboardLayoutHost _host = host ?? new WindowsKeyboardLayoutHost();
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly object _gate = new();
    private nint _lastRequested;
    private long _lastRequestedAt;

    public KeyboardLayoutSnapshot GetActiveLayout()
    {
        var handle = _host.ForegroundLayout();
        return new KeyboardLayoutSnapshot(KeyboardLayoutInventory.LanguageOf(handle), handle);
    }

    /// <summary>
    /// Asks for a layout of the language, unless the window in front already has one: the
    /// preferred layout of that language, else the one <see cref="KeyboardLayoutInventory.ResolvePair"/>
    /// ranks first for <paramref name="preferredPersianLayout"/>.
    /// </summary>
    /// <param name="cancellationRequested">
    /// The request undoes a switch of this program's own, so the debounce does not hold it back.
    /// </param>
    /// <returns>Whether the window has, or was asked for, a layout of the language.</returns>
    public bool TryRequestForegroundLayout(
        ActiveLanguage language,
        PersianKeyboardLayout preferredPersianLayout,
        bool respectToggleDebounce = true,
        bool cancellationRequested = false)
    {
        if (language == ActiveLanguage.Unknown) return false;
        if (GetActiveLayout().Language == language) return true;
        var general = settings?.Invoke();
        var pair = KeyboardLayoutInventory.ResolvePair(
            _host.InstalledLayouts(), general?.PreferredEnglishLayoutId, general?.PreferredPersianLayoutId, preferredPersianLayout);
        var target = language == ActiveLanguage.English ? pair.English : pair.Persian;
        return target is not null && Request(target.Handle, respectToggleDebounce && !cancellationRequested);
    }

    /// <summary>Asks for exactly this layout, unless the window in front already has it.</summary>
    public bool TryRequestForegroundLayout(KeyboardLayoutSnapshot layout, bool respectToggleDebounce = true)
    {
        if (!layout.IsKnown) return false;
        if (_host.ForegroundLayout() == layout.Handle) return true;
        return Request(layout.Handle, respectToggleDebounce);
    }

    private bool Request(nint keyboardLayout, bool respectToggleDebounce)
    {
        lock (_gate)
        {
            long now = _time.GetTimestamp();
            if (respectToggleDebounce && _lastRequested != 0 && _lastRequested != keyboardLayout
                && _time.GetElapsedTime(_lastRequestedAt, now) < ToggleDebounce)
            {
                return false;
            }
            if (!_host.RequestLayout(keyboardLayout)) return false;
            _lastRequested = keyboardLayout;
            _lastRequestedAt = now;
            return true;
        }
    }

    /// <summary>The window keyboard input goes to, as the injector finds it.</summary>
    private sealed class WindowsKeyboardLayoutHost : IKeyboardLayoutHost
    {
        public nint ForegroundLayout() => InputInjector.CaptureForegroundLayout().KeyboardLayout;

        public IReadOnlyList<InstalledKeyboardLayout> InstalledLayouts() => KeyboardLayoutInventory.GetInstalled();

        public bool RequestLayout(nint keyboardLayout)
        {
            var context = InputInjector.CaptureForegroundLayout();
            if (context.TargetWindow == nint.Zero) return false;
            InputInjector.RequestLayout(context, keyboardLayout);
            return true;
        }
    }
}
