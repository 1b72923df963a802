using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Tray;

/// <summary>
/// The notification-area icon: its menu (Open, Check for updates, Pause or Resume, Exit), the
/// dimmed icon and tooltip while typing is paused, and the balloons the app shows. Texts come
/// from <see cref="MessageText"/> in the interface language. A Windows Forms icon: its window
/// procedure's faults reach <see cref="Application.ThreadException"/>.
/// </summary>
internal sealed class TrayIconController : IDisposable
{
    private const string ProductName = "Fennovo";

    private readonly NotifyIcon _icon;
    private readonly Icon _active;
    private readonly Icon _paused;
    private readonly Action _onSettings;
    private readonly Action? _onCheckForUpdates;
    private readonly Action _onExit;
    private readonly Action _onUpdateClicked;
    private readonly Action _onTogglePause;
    private UiLanguage _language;
    private bool _isPaused;
    // Set while the shown balloon is the update's, so only its click opens the update settings.
    private bool _updateBalloon;

    /// <param name="onCheckForUpdates">Null leaves the menu without the update item (the Store edition).</param>
    public TrayIconController(Action onSettings, Action? onCheckForUpdates, Action onExit, UiLanguage language,
        Action onUpdateClicked, Action onTogglePause)
    {
        _onSettings = onSettings;
        _onCheckForUpdates = onCheckForUpdates;
        _onExit = onExit;
        _language = language;
        _onUpdateClicked = onUpdateClicked;
        _onTogglePause = onTogglePause;
        var file = Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "fennovo.ico");
        _active = File.Exists(file) ? new Icon(file, SystemInformation.SmallIconSize) : (Icon)SystemIcons.Application.Clone();
        _paused = Dimmed(_active);
        _icon = new NotifyIcon { Icon = _active, Text = ProductName };
        _icon.DoubleClick += (_, _) => _onSettings();
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_updateBalloon)
                _onUpdateClicked();
        };
        _icon.BalloonTipClosed += (_, _) => _updateBalloon = false;
        BuildMenu();
        _icon.Visible = true;
    }

    public void SetPaused(bool paused)
    {
        _isPaused = paused;
        _icon.Icon = paused ? _paused : _active;
        _icon.Text = paused ? MessageText.Get(MessageKey.TrayPausedTooltip, _language) : ProductName;
        BuildMenu();
    }

    public void SetLanguage(UiLanguage language)
    {
        _language = language;
        SetPaused(_isPaused);
    }

    public void ShowShortcutNotice(string message)
    {
        _updateBalloon = false;
        _icon.ShowBalloonTip(5000, ProductName, message, ToolTipIcon.None);
    }

    /// <summary>A balloon that, clicked, opens the update settings.</summary>
    public void ShowUpdateAvailable(string version)
    {
        _updateBalloon = true;
        _icon.ShowBalloonTip(10000, MessageText.Get(MessageKey.TrayUpdateTitle, _language),
            MessageText.FormatIn(MessageKey.TrayUpdateClickText, _language, version), ToolTipIcon.Info);
    }

    private void BuildMenu()
    {
        var menu = new ContextMenuStrip
        {
            RightToLeft = _language == UiLanguage.Persian ? RightToLeft.Yes : RightToLeft.No
        };
        menu.Items.Add(MessageText.Get(MessageKey.TrayOpen, _language), null, (_, _) => _onSettings());
        if (_onCheckForUpdates is { } check)
            menu.Items.Add(MessageText.Get(MessageKey.TrayCheckForUpdates, _language), null, (_, _) => check());
        menu.Items.Add(MessageText.Get(_isPaused ? MessageKey.TrayResume : MessageKey.TrayPause, _language), null, (_, _) => _onTogglePause());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(MessageText.Get(MessageKey.TrayExit, _language), null, (_, _) => _onExit());
        var previous = _icon.ContextMenuStrip;
        _icon.ContextMenuStrip = menu;
        previous?.Dispose();
    }

    /// <summary>The icon drawn greyed, as Windows Forms draws a disabled image.</summary>
    private static Icon Dimmed(Icon icon)
    {
        using var bitmap = icon.ToBitmap();
        using var dimmed = (Bitmap)ToolStripRenderer.CreateDisabledImage(bitmap);
        var handle = dimmed.GetHicon();
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(nint icon);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _active.Dispose();
        _paused.Dispose();
    }
}
