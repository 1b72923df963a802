using System.Windows.Forms;
using SmartInput.App.Services;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.WinUI.Text;
using SmartInput.Windows.Input;
using Microsoft.UI.Dispatching;

namespace SmartInput.WinUI.Services;

// Registers the nine shortcut commands on a message-only window and runs them.
internal sealed class ShortcutHost : NativeWindow, IDisposable
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Each command registers under this id plus its index, and WndProc subtracts it back. All nine
    /// ids are unregistered whether or not they were registered.
    /// </summary>
    private const int WmHotkeyId = 0x5001;

    /// <summary>
    /// Commands, Labels, Values and SettingsFrom share one index order; reordering one alone sends
    /// gestures to the wrong command.
    /// </summary>
    public static UiKey[] Commands { get; } =
    [
        UiKey.CommandToggleLastWord, UiKey.CommandUndoLastTranslation,
        UiKey.CommandConvertSelectedWord, UiKey.CommandAddSelectedWord,
        UiKey.CommandTranslateSelectedText, UiKey.CommandConvertNonDictionaryWords,
        UiKey.CommandUndoManualCorrection, UiKey.CommandTranslateClipboard,
        UiKey.CommandPauseResume,
    ];

    /// <summary>
    /// Always English, whatever the interface language, so Displayed can map a failure label back
    /// to its command.
    /// </summary>
    public static string[] Labels { get; } =
        Commands.Select(key => UiText.Get(key, UiLanguage.English)).ToArray();

    // The commands this edition advertises. The Store build leaves out the ones
    // owned by the text service.
    public static IReadOnlyList<int> ActiveCommands { get; } = Edition.IsStore
        ? ShortcutCommandPolicy.Listed
            .Where(command => !ShortcutCommandPolicy.IsOwnedByTextService(command)).ToArray()
        : ShortcutCommandPolicy.Listed;

    // The saved gestures, in command order.
    public static string[] Values(HotkeySettings s) => new[]
    {
        s.ConvertPreviousWord, s.UndoLastConversion, s.ToggleSelectedText,
        s.AddSelectedToDictionary, s.TranslateSelectedText, s.ConvertNonDictionaryWords,
        s.UndoManualCorrection, s.TranslateClipboard, s.PauseResume,
    };

    /// <summary>
    /// Expects at least nine values; a shorter array throws.
    /// </summary>
    public static HotkeySettings SettingsFrom(string[] values) => new()
    {
        ConvertPreviousWord = values[0], UndoLastConversion = values[1],
        ToggleSelectedText = values[2], AddSelectedToDictionary = values[3],
        TranslateSelectedText = values[4], ConvertNonDictionaryWords = values[5],
        UndoManualCorrection = values[6], TranslateClipboard = values[7],
        PauseResume = values[8],
    };

    /// <summary>
    /// Puts <paramref name="value"/> in the slot of <paramref name="command"/>. A gesture that
    /// another listed command already uses, compared ignoring case, is refused with
    /// <see cref="InvalidOperationException"/> and leaves <paramref name="hotkeys"/> unchanged.
    /// </summary>
    public static void Apply(ref HotkeySettings hotkeys, int command, string value)
    {
        var values = Values(hotkeys);
        values[command] = value;
        var active = ActiveCommands.Select(index => values[index]).ToArray();
        if (active.Distinct(StringComparer.OrdinalIgnoreCase).Count() != active.Length)
            throw new InvalidOperationException(UiText.Get(UiKey.ShortcutInUse));
        hotkeys = SettingsFrom(values);
    }

    /// <summary>Keeps every gesture that parses; one that does not gets its default back.</summary>
    public static HotkeySettings RestoreDefaultHotkeys(HotkeySettings hotkeys)
    {
        var defaults = Values(new HotkeySettings());
        return SettingsFrom(Values(hotkeys)
            .Select((value, index) => HotkeyGesture.TryParse(value, out _, out _) ? value : defaults[index]).ToArray());
    }

    /// <summary>Says why a shortcut was refused, in a dialog over the window.</summary>
    public static Task ShowShortcutWarningAsync(MainWindow owner, string message) =>
        owner.Dialog(UiText.Get(UiKey.KeyboardShortcuts), Views.Ui.Text(message), null, UiText.Get(UiKey.Close));

    private readonly GlobalHotkeyRegistrar _registrar;
    private readonly TypingSession _session;
    private readonly Action<string> _notice;
    private readonly DispatcherQueue _queue;
    private bool _suspended, _busy, _disposed;
    private string? _registeredSignature;

    public ShortcutHost(TypingSession session, Action<string> notice, DispatcherQueue queue)
    {
        _session = session;
        _notice = notice;
        _queue = queue;
        // HWND_MESSAGE; a message-only window receives WM_HOTKEY.
        CreateHandle(new CreateParams { Caption = "Fennovo shortcuts", Parent = new IntPtr(-3) });
        _registrar = new GlobalHotkeyRegistrar(Handle);
        // The signature comparison keeps one preference save from taking the
        // registrations out twice, and stops an unrelated save from doing it at all.
        _session.Changed += OnSessionChanged;
    }

    public bool Register(HotkeySettings settings, out string error)
    {
        var gestures = Values(settings);
        // Cleared first so a gesture kept from the previous settings does not collide with its own
        // earlier registration.
        Unregister();
        var failures = ShortcutRegistrationPolicy.RegisterEach(Labels, gestures,
            (string value, out HotkeyGesture gesture) => HotkeyGesture.TryParse(value, out gesture, out _),
            (index, gesture) => _registrar.Register(WmHotkeyId + index, gesture.Modifiers, gesture.VirtualKey),
            IsActive);
        // The outcome is shown in the current language and recorded in English.
        (error, var diagnostic) = Report(failures, ActiveCount);
        // Recorded even when registration fails, so the same failing settings are not retried on
        // every save.
        _registeredSignature = Signature(settings);
        _session.NoteShortcutRegistration(failures.Count == 0, diagnostic);
        return failures.Count == 0;
    }

    internal static (string shown, string diagnostic) Report(
        IReadOnlyList<ShortcutFailure> failures, int activeCount) =>
        (ShortcutRegistrationPolicy.Describe(Displayed(failures), activeCount) ?? string.Empty,
            ShortcutRegistrationPolicy.Describe(failures, activeCount, UiLanguage.English) ?? string.Empty);

    // Known command labels are shown in the current language; others pass through.
    internal static IReadOnlyList<ShortcutFailure> Displayed(IReadOnlyList<ShortcutFailure> failures) =>
        failures.Select(failure =>
        {
            var index = Array.IndexOf(Labels, failure.Label);
            if (index < 0) return failure;
            var key = Commands[index];
            return failure with { Label = UiText.Get(key) };
        }).ToList();

    // A command that is not active is not registered, so it cannot fail to register.
    private bool IsActive(int index) => ShortcutCommandPolicy.IsRegistered(index,
        _session.LastWordHotkeyActive, _session.Settings.Translation.Enabled,
        _session.SelectedWordHotkeyActive);

    private int ActiveCount => Enumerable.Range(0, Labels.Length).Count(IsActive);

    /// <summary>
    /// Inactive commands count as "-", so editing their gesture does not re-register, while a
    /// change in which commands are active does.
    /// </summary>
    private string Signature(HotkeySettings settings) =>
        string.Join("|", Values(settings).Select((value, index) => IsActive(index) ? value : "-"));

    private void OnSessionChanged()
    {
        if (_disposed || _suspended || _registeredSignature == Signature(_session.Settings.Hotkeys)) return;
        // The change can arrive on another thread; the registrar must be called from
        // the thread that owns the handle.
        _queue.TryEnqueue(() =>
        {
            // Checked again on the queue: state can change after the first check, and two queued
            // changes must not register twice.
            if (_disposed || _suspended || _registeredSignature == Signature(_session.Settings.Hotkeys)) return;
            if (!Register(_session.Settings.Hotkeys, out var registrationError)) _notice(registrationError);
        });
    }

    /// <summary>Registers the given shortcuts; a failure is shown as a notice.</summary>
    public void Apply(HotkeySettings settings)
    {
        if (!Register(settings, out var registrationError)) _notice(registrationError);
    }

    public void Suspend(bool value)
    {
        _suspended = value;
        _session.SuspendTyping(value);
        // Resuming always registers, without the signature check.
        if (value) Unregister();
        else if (!Register(_session.Settings.Hotkeys, out var registrationError)) _notice(registrationError);
    }

    private void Unregister()
    {
        for (var index = 0; index < Labels.Length; index++) _registrar.Unregister(WmHotkeyId + index);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey)
        {
            try { OnHotkey(m.WParam.ToInt32() - WmHotkeyId); }
            catch (Exception ex)
            {
                FaultRing.Note(FaultSite.ShortcutChord, ex);
                // Logged rather than surfaced: the window procedure is the final
                // handler here, and one failed press has nothing to show for itself.
                DiagnosticLog.Write("Shortcuts", $"A shortcut press failed ({ex.GetType().FullName}, 0x{ex.HResult:X8}).");
            }
            return;
        }
        base.WndProc(ref m);
    }

    private void OnHotkey(int command)
    {
        // Captured at the press, before anything else runs.
        var marker = _session.CaptureInputMarker();
        if (_suspended) return;
        if (_busy)
        {
            // A running translation is cancelled rather than left blocking the keys.
            if (ShortcutCommandPolicy.IsTranslation(command)) _session.CancelTranslation();
            return;
        }
        // Run outside the window procedure.
        _queue.TryEnqueue(() => DispatchAsync(command, marker));
    }

    private async Task DispatchAsync(int command, InputMarker marker)
    {
        // Re-checked because a second press can be queued before the first one sets _busy.
        if (_busy || _suspended || _disposed) return;
        // Cleared in the finally block, so a failure or early return does not leave the keys
        // blocked.
        _busy = true;
        try
        {
            if (command is 1 or 4)
            {
                // Waits up to 40 × 15 ms, about 600 ms, for the modifiers to be let go; if they
                // are still held, the press is dropped.
                for (var attempts = 0; attempts < 40 && !GlobalHotkeyRegistrar.AreShortcutModifiersReleased(); attempts++)
                {
                    await Task.Delay(15);
                }
                if (_disposed || _suspended || !GlobalHotkeyRegistrar.AreShortcutModifiersReleased()) return;
            }
            if (_disposed || _suspended) return;
            var notice = await _session.RunShortcutAsync(command, marker);
            if (notice != null) _notice(notice);
        }
        catch (Exception ex)
        {
            FaultRing.Note(FaultSite.ShortcutChord, ex);
            _notice(ex.Message);
        }
        finally { _busy = false; }
    }

    public void Dispose()
    {
        // Set first so callbacks already queued return without touching the released handle.
        _disposed = true;
        _session.Changed -= OnSessionChanged;
        Unregister();
        DestroyHandle();
    }
}
