namespace SmartInput.WinUI.Views;

internal enum HelpTopic
{
    GettingStarted,
    TypingModes,
    AutomaticCorrection,
    ManualTyping,
    CapsLock,
    ShiftSwitch,
    KeyboardLayout,
    Correcting,
    Dictionary,
    TextDirection,
    Translation,
    Fonts,
    Shortcuts,
    StartupAndUpdates,
    Troubleshooting,
    InterfaceLanguage,
    Glossary,
}
