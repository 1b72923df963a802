namespace SmartInput.Windows.Input;

/// <summary>
/// The one place where "a conversion list is open right now" is written down.
/// </summary>
/// <remarks>
/// The list is believed open only after it was asked about and answered that it is open;
/// typing that ends the list clears that belief without sending anything.
/// <para>
/// Closing either goes through UI Automation first or, when the keyboard is preferred or
/// UI Automation declines, through the editor key.
/// </para>
/// </remarks>
internal sealed class SelectionGuard(Func<bool> closeThroughAutomation, Action closeWithEditorKey)
{
	private readonly Func<bool> _closeThroughAutomation = closeThroughAutomation;
	private readonly Action _closeWithEditorKey = closeWithEditorKey;

	/// <summary>Whether the list is still believed to be open.</summary>
	public bool IsOpen { get; private set; }

	/// <summary>The list was asked about and answered that it is open.</summary>
	public void MarkOpen() => IsOpen = true;

	/// <summary>Typing ended the list, and the original word, without sending anything.</summary>
	public void MarkConsumed() => IsOpen = false;

	/// <summary>
	/// Closes the list in front of the editor.
	/// </summary>
	/// <returns>Whether the editor key was sent.</returns>
	/// <remarks>
	/// Refused when nothing is believed to be open, so an edit box with a selection in
	/// it costs nothing here.
	/// </remarks>
	public bool Close(bool preferKeyboard)
	{
		// Nothing is tried and nothing is sent; the caller sees the same false as a close done
		// through UI Automation.
		if (!IsOpen)
		{
			return false;
		}

		// The belief is cleared before either route is tried, so a failing or throwing close still
		// leaves the list treated as closed and a second call sends nothing.
		IsOpen = false;

		// Unless the keyboard is preferred, UI Automation is asked first; when it closes
		// the list nothing is sent to the editor.
		if (!preferKeyboard && _closeThroughAutomation())
		{
			// False here means nothing was sent to the editor, not that the close failed.
			return false;
		}

		// The editor key closes the list when UI Automation was skipped or declined.
		_closeWithEditorKey();
		return true;
	}
}
