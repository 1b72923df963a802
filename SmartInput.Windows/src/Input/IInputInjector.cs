using SmartInput.Windows.Hooks;

namespace SmartInput.Windows.Input;

/// <summary>
/// Everything the typing pipeline asks of the editor in front of it: reads through UI
/// Automation, writes as injected input, and facts about the focused target.
/// <see cref="InputInjector"/> is the Windows one; tests hand in their own.
/// </summary>
public interface IInputInjector
{
    /// <summary>
    /// Zero after a fully accepted batch. Otherwise it holds the Win32 error of the last batch that
    /// was cut short.
    /// </summary>
    int LastSendInputError { get; }
    bool LastReplacementStartedRightToLeftEmbedding { get; }
    string LastReplacementSource { get; }
    string LastReplacementTarget { get; }
    string LastParagraphCaptureDiagnostic { get; }
    string LastFocusRestoreDiagnostic { get; }
    /// <summary>
    /// Polled while the editor is read. Returning true makes a pending replacement give up before
    /// any of its input is sent.
    /// </summary>
    Func<bool>? ShouldAbandonReplacement { get; set; }
    bool ProtectPaymentFields { get; set; }
    bool ProtectAddressBars { get; set; }
    bool ProtectWebAddressFields { get; set; }
    /// <summary>
    /// InputInjector keeps this per thread, so setting it affects only the calling thread.
    /// </summary>
    bool WithoutAutomation { get; set; }
    bool HasOpenSelection { get; }
    /// <summary>
    /// While true, a key the hook holds back would overtake input this program already sent, so it
    /// has to be replayed behind that input.
    /// </summary>
    bool InjectedInputAhead { get; }

    /// <summary>
    /// Returns false without typing the replacement when the source or replacement is empty, when
    /// the editor contradicts the source, or when a key typed meanwhile abandons it.
    /// </summary>
    bool ReplacePreviousToken(
        string source,
        string replacement,
        ushort? trailingVirtualKey = null,
        bool setRightToLeft = false,
        string? trailingText = null,
        bool paragraphIsRightToLeft = false,
        bool startRightToLeftEmbedding = false,
        bool paragraphHasRightToLeftEmbedding = false,
        bool removeRightToLeftEmbedding = false,
        bool releaseActiveModifiers = false,
        bool requireExactSourceMatch = false,
        string precedingText = "",
        bool useKeyBuffer = false);
    bool CompleteRightToLeftEmbeddingAndSend(ushort trailingVirtualKey);
    bool SendKeyAndResetParagraphDirection(ushort? trailingVirtualKey);
    bool SendUnicodeText(string text);
    bool SendControlShortcutWithoutActiveModifiers(ushort key);
    bool ApplyParagraphDirection(bool rightToLeft);
    bool ReplaceSelectedText(string replacement);
    bool TryReplaceExactTextBeforeCaret(string expected, string replacement, Func<bool>? writeOverSelection = null);
    bool CollapseOpenSelection(bool preferKeyboard = false);
    bool ReplayKeyEvents(IReadOnlyList<KeyboardEvent> keyEvents);

    bool TryGetSelectedText(out string selectedText);
    bool IsSelectedTextUnchanged(string expectedText);
    bool TryGetCurrentEditableText(out string editableText);
    bool TrySelectCurrentEditableText(string expectedText);
    bool TryGetCurrentParagraphText(out string paragraphText);
    bool TrySelectCurrentParagraphText(string expectedText);
    bool TryGetCurrentParagraphPrefixText(string source, out string paragraphPrefix);
    bool TryReadParagraphPrefixWithTrace(out string paragraphPrefix, out ParagraphReadTrace trace);
    bool SelectionCoversCurrentParagraph();
    bool TryRestoreTextFocusAfterMenuActivation();
    bool IsProtectedTechnicalField(out string checkedControlType);

    /// <summary>
    /// Each identity is zero when nothing could be identified. Equal values suggest the same target
    /// but do not prove it.
    /// </summary>
    long GetForegroundTargetIdentity();
    long GetForegroundWindowIdentity();
    long GetFocusedElementIdentity();
    bool FocusedEditorLosesUnicodeBatches();
    ParagraphDirectionHost FocusedParagraphDirectionHost();
    bool FocusedEditorKeepsAsciiDigits();
    EnglishOnlyApplicationMatch? FocusedEnglishOnlyApplication();
    bool HardwareKeyboardAutocorrectIsOn();
    void RefreshHardwareKeyboardAutocorrect();
}
