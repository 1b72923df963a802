using Microsoft.UI.Dispatching;
using SmartInput.App.Services;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Windows.Input;
using SmartInput.WinUI.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SmartInput.WinUI.Services;

internal sealed class ShortcutHost : NativeWindow, IDisposable
{
    /// <summary>The shortcut commands listed by the command policy.</summary>
    public static IReadOnlyList<int> ActiveCommands => ShortcutCommandPolicy.Listed;
    private readonly GlobalHotkeyRegistrar _registrar;
    private readonly TypingSession _session;
    private readonly Action<string> _notice;
    private readonly DispatcherQueue _queue;
    private bool _suspended, _busy, _disposed;
    private string? _registeredSignature;
    /// <summary>
    /// Order must match Commands, Labels and SettingsFrom; position plus 20481 is the hotkey id, so
    /// position 2 registers as 20483.
    /// </summary>
    public static string[] Values(HotkeySettings s) => [s.ConvertPreviousWord, s.UndoLastConversion, s.ToggleSelectedText, s.AddSelectedToDictionary, s.TranslateSelectedText, s.ConvertNonDictionaryWords, s.UndoManualCorrection, s.TranslateClipboard, s.PauseResume];
    /// <summary>
    /// Expects at least nine values in the order Values produces.
    /// </summary>
    public static HotkeySettings SettingsFrom(string[] values) => new()
    {
        ConvertPreviousWord = values[0],
        UndoLastConversion = values[1],
        ToggleSelectedText = values[2],
        AddSelectedToDictionary = values[3],
        TranslateSelectedText = values[4],
        ConvertNonDictionaryWords = values[5],
        UndoManualCorrection = values[6],
        TranslateClipboard = values[7],
        PauseResume = values[8],
    };
    /// <summary>Every shortcut command, in the same order as the labels. The labels
    /// are the English names; <see cref="Displayed"/> maps them back to the
    /// command's name in the current language.</summary>
    public static UiKey[] Commands { get; } =
    [
        UiKey.CommandToggleLastWord, UiKey.CommandUndoLastTranslation, UiKey.CommandConvertSelectedWord,
        UiKey.CommandAddSelectedWord, UiKey.CommandTranslateSelectedText, UiKey.CommandConvertNonDictionaryWords,
        UiKey.CommandUndoManualCorrection, UiKey.CommandTranslateClipboard, UiKey.CommandPauseResume,
    ];
    /// <summary>
    /// Built once in English so failure labels have a fixed key that Displayed can match back to a
    /// command.
    /// </summary>
    public static string[] Labels { get; } = Commands.Select(key => UiText.Get(key, UiLanguage.English)).ToArray();

    public ShortcutHost(TypingSession session, Action<string> notice, DispatcherQueue queue)
    {
        _session = session; _notice = notice; _queue = queue;
        // HWND_MESSAGE: a message-only window
        CreateHandle(new CreateParams { Caption = "Fennovo shortcuts", Parent = new IntPtr(-3) });
        _registrar = new GlobalHotkeyRegistrar(Handle);
        _session.Changed += OnSessionChanged;
    }
    public bool Register(HotkeySettings settings, out string error)
    {
        // Every id is freed first so a shortcut moved between commands does not collide with its
        // own earlier registration.
        var values = Values(settings); Unregister();
        var failures = ShortcutRegistrationPolicy.RegisterEach(Labels, values,
            (string value, out HotkeyGesture gesture) => HotkeyGesture.TryParse(value, out gesture, out _),
            (index, gesture) => _registrar.Register(20481 + index, gesture.Modifiers, gesture.VirtualKey),
            IsActive);
        // The displayed sentence is returned; the English one is recorded with the session
        (error, var logged) = Report(failures, activeCount: ActiveCount);
        // Recorded even when some registrations fail, so OnSessionChanged does not retry the same
        // assignment on each settings change.
        _registeredSignature = Signature(settings);
        _session.NoteShortcutRegistration(failures.Count == 0, logged);
        return failures.Count == 0;
    }
    /// <summary>The shortcut registration failure in its two projections: the
    /// sentence in the current language for display, and the English sentence
    /// for the log.</summary>
    internal static (string Displayed, string English) Report(IReadOnlyList<ShortcutFailure> failures, int activeCount)
    {
        return (ShortcutRegistrationPolicy.Describe(Displayed(failures), activeCount) ?? string.Empty,
            ShortcutRegistrationPolicy.Describe(failures, activeCount, UiLanguage.English) ?? string.Empty);
    }
    internal static IReadOnlyList<ShortcutFailure> Displayed(IReadOnlyList<ShortcutFailure> failures) =>
        failures.Select(failure =>
        {
            // A label not found among the English labels is passed through unchanged.
            var index = Array.IndexOf(Labels, failure.Label);
            if (index < 0) return failure;
            var displayed = failure; displayed.Label = UiText.Get(Commands[index]); return displayed;
        }).ToArray();
    /// <summary>Whether the command at <paramref name="index"/> is currently part of
    /// the registered assignment.</summary>
    private bool IsActive(int index) => ShortcutCommandPolicy.IsRegistered(index, _session.LastWordHotkeyActive, _session.Settings.Translation.Enabled, _session.SelectedWordHotkeyActive);
    private int ActiveCount => Enumerable.Range(0, Labels.Length).Count(IsActive);
    /// <summary>A fingerprint of the shortcut values registration uses: each active
    /// command's value in command order, with every inactive position held to "-".</summary>
    private string Signature(HotkeySettings settings)
    {
        var values = Values(settings);
        // Inactive positions collapse to "-", so editing a disabled command's value leaves the
        // signature unchanged.
        return string.Join("|", values.Select((value, index) => IsActive(index) ? value : "-"));
    }
    private void OnSessionChanged()
    {
        if (_disposed || _suspended || _registeredSignature == Signature(_session.Settings.Hotkeys)) return;
        // Re-registers only when the effective shortcut assignment changed, so an
        // unrelated settings save leaves the registrations alone
        _queue.TryEnqueue(() =>
        {
            // Checked again on the queue because the host may be disposed, suspended or already
            // re-registered before this runs.
            if (_disposed || _suspended || _registeredSignature == Signature(_session.Settings.Hotkeys)) return;
            if (!Register(_session.Settings.Hotkeys, out var failure)) _notice(failure);
        });
    }
    public void Suspend(bool value)
    {
        // Resuming registers again, since suspension released every id.
        _suspended = value; _session.SuspendTyping(value);
        if (value) Unregister();
        else if (!Register(_session.Settings.Hotkeys, out var failure)) _notice(failure);
    }
    private void Unregister() { for (var index = 0; index < Labels.Length; index++) _registrar.Unregister(20481 + index); }
    protected override void WndProc(ref Message m)
    {
        // WM_HOTKEY
        if (m.Msg == 0x0312)
        {
            // The id arrives in WParam; subtracting the base turns it back into the command
            // position.
            try { OnHotkey(m.WParam.ToInt32() - 20481); }
            catch (Exception exception)
            {
                FaultRing.Note(FaultSite.ShortcutDispatch, exception);
                DiagnosticLog.Write("Shortcuts", $"A shortcut press failed ({exception.GetType().FullName}, 0x{exception.HResult:X8}).");
            }
            return;
        }
        base.WndProc(ref m);
    }
    private void OnHotkey(int command)
    {
        // The marker is taken before the suspended and busy checks, so it reflects input as of the
        // key press.
        var marker = _session.CaptureInputMarker();
        if (_suspended) return;
        if (_busy)
        {
            // A second activation while an operation is in flight is dropped, but a
            // translation command cancels the translation already running
            if (ShortcutCommandPolicy.IsTranslation(command)) _session.CancelTranslation();
            return;
        }
        // Work moves to the UI queue; _busy is set only there, so two presses before the first
        // runs are both queued and the second is dropped by DispatchAsync.
        _queue.TryEnqueue(() => _ = DispatchAsync(command, marker));
    }
    private async Task DispatchAsync(int command, InputMarker marker)
    {
        if (_busy || _suspended || _disposed) return;
        // Set before the first await so re-entry on the UI thread is refused until the finally
        // clears it.
        _busy = true;
        try
        {
            // These commands wait for the shortcut's modifiers to be released
            if (command is 1 or 4)
            {
                // Wait up to about 600 ms; if the modifiers stay down the action is skipped
                for (var attempt = 0; attempt < 40 && !GlobalHotkeyRegistrar.AreShortcutModifiersReleased(); attempt++) await Task.Delay(15);
                if (_disposed || _suspended || !GlobalHotkeyRegistrar.AreShortcutModifiersReleased()) return;
            }
            // Also rechecked for commands that did not wait, as state may change between enqueue
            // and run.
            if (_disposed || _suspended) return;
            var notice = await _session.RunShortcutAsync(command, marker);
            if (notice != null) _notice(notice);
        }
        catch (Exception exception) { FaultRing.Note(FaultSite.ShortcutDispatch, exception); _notice(exception.Message); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Unsubscribing first keeps a late Changed event from queuing a registration after the ids are
    /// released.
    /// </summary>
    public void Dispose() { _disposed = true; _session.Changed -= OnSessionChanged; Unregister(); DestroyHandle(); }
}
