namespace SmartInput.Core.Detection;

/// <summary>
/// One keystroke of the current word. It records the ASCII key that produced it and
/// whether that key counts as a Persian word character. It also records whether the key
/// was typed as a capital on a key that has no Persian letter.
/// </summary>
public readonly record struct WawAtOnceKey(char Latin, bool IsPersianWordCharacter, bool IsCapitalOnNonPersianKey);
