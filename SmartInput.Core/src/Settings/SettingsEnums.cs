namespace SmartInput.Core.Settings;

public enum UiLanguage
{
    English,
    Persian
}

/// <summary>
/// Automatic fixes a word after it is typed; Manual types Persian directly; the two switch modes
/// change the language with Caps Lock or Shift.
/// </summary>
public enum TypingMode
{
    Automatic,
    Manual,
    CapsLockSwitch,
    ShiftSwitch
}

public enum CorrectionMode
{
    Automatic,
    Manual
}

/// <summary>Smart is the zero value: <see cref="CorrectionSettings.Engine"/> has no initializer.</summary>
public enum TypingEngine
{
    Smart,
    Classic
}

/// <summary>
/// 3 is left undefined on purpose: it was the retired Windows default, which
/// <see cref="CapsLockBehaviorPolicy.Normalize"/> maps to SwitchToEnglish.
/// </summary>
public enum CapsLockBehavior
{
    Toggle = 0,
    SwitchToPersian = 1,
    SwitchToEnglish = 2,
    AutomaticCorrectionWhileOn = 4,
    ManualCorrectionWhileOn = 5
}

public enum CapsLockEnglishTypingStyle
{
    RawAscii,
    NormalCase
}

public enum CapsLockLayoutTarget
{
    None,
    English,
    Persian,
    Previous
}

/// <summary>PersianStandard is the zero value that an unknown installed variant falls back to.</summary>
public enum PersianKeyboardLayout
{
    PersianStandard,
    Legacy,
    Automatic
}

/// <summary>The settings page lists these in this order and casts the choice index to the value.</summary>
public enum EnglishHoldKey
{
    None,
    LeftShift,
    RightShift,
    LeftCtrl,
    RightCtrl,
    LeftAlt,
    RightAlt,
    CapsLock
}

/// <summary>English is the zero value that <see cref="CorrectionSettings.HoldLanguage"/> defaults to.</summary>
public enum HoldLanguage
{
    English,
    Persian
}

/// <summary>The settings page casts the choice index (left, right) to the value.</summary>
public enum ShiftSwitchTriggerKey
{
    LeftShift,
    RightShift
}

public enum AmbiguousInputPriority
{
    Normal,
    English,
    Persian,
    Contextual
}

public enum WordFormRecognition
{
    Full,
    Essential,
    Off
}

public enum EnglishOnlyPlaceGroup
{
    Field,
    Terminal,
    Launcher,
    DatabaseTool,
    RemoteDesktop,
    PasswordManager
}

public enum ShortcutFailureReason
{
    Invalid,
    Duplicate,
    TakenByAnotherApplication
}
