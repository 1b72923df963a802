namespace SmartInput.App.Services;

/// <summary>
/// Edits the focused classic edit control directly through its own editing messages, never
/// through keys: the translation's route A and the convert-previous-word shortcut. Control
/// identities are window handles; zero means none.
/// </summary>
internal interface IFocusedControlEditor
{
    /// <summary>The control that has the keyboard focus in the foreground window, or zero.</summary>
    long FocusedControl();

    /// <summary>True when the control is one whose text and selection this editor can edit.</summary>
    bool IsSupportedControl(long control);

    /// <summary>Replaces the control's selection, refused unless the selection still holds
    /// <paramref name="expected"/>; <paramref name="selectionStart"/> is where the replacement
    /// begins, or -1.</summary>
    EditReplacementResult ReplaceSelection(long control, string expected, string replacement, out int selectionStart);

    /// <summary>Puts <paramref name="original"/> back where <paramref name="written"/> was
    /// placed at <paramref name="selectionStart"/>, refused unless that text is still there.</summary>
    EditReplacementResult RestoreSelection(long control, int selectionStart, string written, string original);

    /// <summary>Replaces <paramref name="shown"/> directly before the caret with
    /// <paramref name="other"/>; nothing is changed unless the text before the caret ends with it.</summary>
    EditReplacementResult ReplaceBeforeCaret(long control, string shown, string other);
}

/// <summary>What a control edit did.</summary>
internal enum EditReplacementOutcome
{
    /// <summary>The edit landed and the control's text was read back as expected.</summary>
    Replaced,

    /// <summary>The control's state contradicted the edit (read-only, or the text changed); nothing was sent.</summary>
    Refused,

    /// <summary>The edit was sent but the control's text could not be confirmed.</summary>
    Unconfirmed,

    /// <summary>Nothing was changed.</summary>
    NotReplaced,
}

/// <summary>The outcome of one control edit with a short detail for the log.</summary>
internal sealed record EditReplacementResult(EditReplacementOutcome Outcome, string Detail);
