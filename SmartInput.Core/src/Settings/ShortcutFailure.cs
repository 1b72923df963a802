namespace SmartInput.Core.Settings;

/// <summary>A shortcut that did not turn into a usable one, together with the reason.</summary>
public readonly record struct ShortcutFailure(string Label, string Value, ShortcutFailureReason Reason);
