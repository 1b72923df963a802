namespace SmartInput.WinUI.Views;

/// <summary>The entries of the topic list down the left of the page.</summary>
internal enum HelpTopic
{
    /// <summary>What SmartInput does and how shortcuts are shown.</summary>
    GettingStarted,

    /// <summary>Automatic correction, direct Persian typing, and the two toggles.</summary>
    TypingModes,

    /// <summary>How words are corrected as they are typed.</summary>
    AutomaticCorrection,

    /// <summary>Direct Persian typing.</summary>
    ManualTyping,

    /// <summary>Switching languages with Caps Lock.</summary>
    CapsLock,

    /// <summary>Switching languages with a Shift key.</summary>
    ShiftSwitch,

    /// <summary>The physical keyboard layout and the holding key.</summary>
    KeyboardLayout,

    /// <summary>Toggling the last word, converting a word, and undoing a correction.</summary>
    Correcting,

    /// <summary>The dictionary.</summary>
    Dictionary,

    /// <summary>Latin runs inside Persian text.</summary>
    TextDirection,

    /// <summary>Translating selected Persian text.</summary>
    Translation,

    /// <summary>Setting the typing font.</summary>
    Fonts,

    /// <summary>Changing keyboard shortcuts.</summary>
    Shortcuts,

    /// <summary>Starting with Windows and update settings.</summary>
    StartupAndUpdates,

    /// <summary>Problems and crash reports.</summary>
    Troubleshooting,

    /// <summary>Which language the interface is shown in.</summary>
    InterfaceLanguage,

    /// <summary>Key terms.</summary>
    Glossary,
}
