using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;

namespace SmartInput.App.Services;

/// <summary>Answers a paragraph-prefix read from the facts prepared for the current key.</summary>
internal delegate bool PreparedParagraphPrefixReader(out string prefix);

/// <summary>
/// The typing controller's one surface to the editor: it wraps the engine's injector, names every
/// operation that works through UI Automation to the controller, answers paragraph-prefix reads on the keyboard hook thread
/// from the prepared facts, and makes each change to the editor under the controller's
/// editor-change lock, refusing a change that has gone stale.
/// </summary>
internal sealed class GatedInputInjector(
    IInputInjector inner,
    Action<string> noteEditorWork,
    Func<bool> onHookThread,
    PreparedParagraphPrefixReader tryGetPreparedParagraphPrefix,
    Func<bool> editorChangeIsStale,
    object editorChangeLock,
    Action markKeyInProgressHandled,
    Action sendOnKeysHeldBesideCommand) : IInputInjector
{
    /// <summary>The engine's injector, for what must bypass the gate (replaying keys, flags).</summary>
    public IInputInjector Inner { get; } = inner;

    public int LastSendInputError => Inner.LastSendInputError;
    public bool LastReplacementStartedRightToLeftEmbedding => Inner.LastReplacementStartedRightToLeftEmbedding;
    public string LastReplacementSource => Inner.LastReplacementSource;
    public string LastReplacementTarget => Inner.LastReplacementTarget;
    public string LastParagraphCaptureDiagnostic => Inner.LastParagraphCaptureDiagnostic;
    public string LastFocusRestoreDiagnostic => Inner.LastFocusRestoreDiagnostic;
    public bool HasOpenSelection => Inner.HasOpenSelection;
    public bool InjectedInputAhead => Inner.InjectedInputAhead;

    public Func<bool>? ShouldAbandonReplacement
    {
        get => Inner.ShouldAbandonReplacement;
        set => Inner.ShouldAbandonReplacement = value;
    }

    public bool ProtectPaymentFields
    {
        get => Inner.ProtectPaymentFields;
        set => Inner.ProtectPaymentFields = value;
    }

    public bool ProtectAddressBars
    {
        get => Inner.ProtectAddressBars;
        set => Inner.ProtectAddressBars = value;
    }

    public bool ProtectWebAddressFields
    {
        get => Inner.ProtectWebAddressFields;
        set => Inner.ProtectWebAddressFields = value;
    }

    public bool WithoutAutomation
    {
        get => Inner.WithoutAutomation;
        set => Inner.WithoutAutomation = value;
    }

    public bool ReplacePreviousToken(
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
        bool useKeyBuffer = false) =>
        Change(null, () => Inner.ReplacePreviousToken(
            source, replacement, trailingVirtualKey, setRightToLeft, trailingText, paragraphIsRightToLeft,
            startRightToLeftEmbedding, paragraphHasRightToLeftEmbedding, removeRightToLeftEmbedding,
            releaseActiveModifiers, requireExactSourceMatch, precedingText, useKeyBuffer));

    public bool CompleteRightToLeftEmbeddingAndSend(ushort trailingVirtualKey) =>
        Change(null, () => Inner.CompleteRightToLeftEmbeddingAndSend(trailingVirtualKey));

    public bool SendKeyAndResetParagraphDirection(ushort? trailingVirtualKey) =>
        Change(null, () => Inner.SendKeyAndResetParagraphDirection(trailingVirtualKey));

    public bool SendUnicodeText(string text) =>
        Change(null, () => Inner.SendUnicodeText(text));

    public bool SendControlShortcutWithoutActiveModifiers(ushort key) =>
        Change(null, () => Inner.SendControlShortcutWithoutActiveModifiers(key));

    public bool ApplyParagraphDirection(bool rightToLeft) =>
        Change(null, () => Inner.ApplyParagraphDirection(rightToLeft));

    public bool ReplaceSelectedText(string replacement) =>
        Change(nameof(ReplaceSelectedText), () => Inner.ReplaceSelectedText(replacement));

    public bool TryReplaceExactTextBeforeCaret(string expected, string replacement, Func<bool>? writeOverSelection = null) =>
        Change(nameof(TryReplaceExactTextBeforeCaret), () => Inner.TryReplaceExactTextBeforeCaret(expected, replacement, writeOverSelection));

    public bool CollapseOpenSelection(bool preferKeyboard = false) =>
        Change(null, () => Inner.CollapseOpenSelection(preferKeyboard));

    public bool TrySelectCurrentEditableText(string expectedText) =>
        Change(nameof(TrySelectCurrentEditableText), () => Inner.TrySelectCurrentEditableText(expectedText));

    public bool TrySelectCurrentParagraphText(string expectedText) =>
        Change(nameof(TrySelectCurrentParagraphText), () => Inner.TrySelectCurrentParagraphText(expectedText));

    public bool ReplayKeyEvents(IReadOnlyList<KeyboardEvent> keyEvents) => Inner.ReplayKeyEvents(keyEvents);

    public bool TryGetSelectedText(out string selectedText)
    {
        noteEditorWork(nameof(TryGetSelectedText));
        return Inner.TryGetSelectedText(out selectedText);
    }

    public bool IsSelectedTextUnchanged(string expectedText)
    {
        noteEditorWork(nameof(IsSelectedTextUnchanged));
        return Inner.IsSelectedTextUnchanged(expectedText);
    }

    public bool TryGetCurrentEditableText(out string editableText)
    {
        noteEditorWork(nameof(TryGetCurrentEditableText));
        return Inner.TryGetCurrentEditableText(out editableText);
    }

    public bool TryGetCurrentParagraphText(out string paragraphText)
    {
        noteEditorWork(nameof(TryGetCurrentParagraphText));
        return Inner.TryGetCurrentParagraphText(out paragraphText);
    }

    /// <summary>
    /// On the hook thread the answer is the paragraph read prepared for the current key, which
    /// must end with <paramref name="source"/>; the editor itself is read only off the hook thread.
    /// </summary>
    public bool TryGetCurrentParagraphPrefixText(string source, out string paragraphPrefix)
    {
        if (onHookThread())
        {
            if (tryGetPreparedParagraphPrefix(out paragraphPrefix)
                && paragraphPrefix.Length >= source.Length
                && TypingAssistantController.PhysicalTextEquals(paragraphPrefix[^source.Length..], source))
            {
                return true;
            }

            paragraphPrefix = string.Empty;
            return false;
        }

        noteEditorWork(nameof(TryGetCurrentParagraphPrefixText));
        return Inner.TryGetCurrentParagraphPrefixText(source, out paragraphPrefix);
    }

    public bool TryReadParagraphPrefixWithTrace(out string paragraphPrefix, out ParagraphReadTrace trace)
    {
        noteEditorWork(nameof(TryReadParagraphPrefixWithTrace));
        return Inner.TryReadParagraphPrefixWithTrace(out paragraphPrefix, out trace);
    }

    public bool SelectionCoversCurrentParagraph()
    {
        noteEditorWork(nameof(SelectionCoversCurrentParagraph));
        return Inner.SelectionCoversCurrentParagraph();
    }

    public bool TryRestoreTextFocusAfterMenuActivation()
    {
        noteEditorWork(nameof(TryRestoreTextFocusAfterMenuActivation));
        return Inner.TryRestoreTextFocusAfterMenuActivation();
    }

    public bool IsProtectedTechnicalField(out string checkedControlType)
    {
        noteEditorWork(nameof(IsProtectedTechnicalField));
        return Inner.IsProtectedTechnicalField(out checkedControlType);
    }

    public long GetFocusedElementIdentity()
    {
        noteEditorWork(nameof(GetFocusedElementIdentity));
        return Inner.GetFocusedElementIdentity();
    }

    public long GetForegroundTargetIdentity() => Inner.GetForegroundTargetIdentity();
    public long GetForegroundWindowIdentity() => Inner.GetForegroundWindowIdentity();
    public bool FocusedEditorLosesUnicodeBatches() => Inner.FocusedEditorLosesUnicodeBatches();
    public ParagraphDirectionHost FocusedParagraphDirectionHost() => Inner.FocusedParagraphDirectionHost();
    public bool FocusedEditorKeepsAsciiDigits() => Inner.FocusedEditorKeepsAsciiDigits();
    public EnglishOnlyApplicationMatch? FocusedEnglishOnlyApplication() => Inner.FocusedEnglishOnlyApplication();
    public bool HardwareKeyboardAutocorrectIsOn() => Inner.HardwareKeyboardAutocorrectIsOn();
    public void RefreshHardwareKeyboardAutocorrect() => Inner.RefreshHardwareKeyboardAutocorrect();

    /// <summary>
    /// One change to the editor: made under the editor-change lock unless it has gone stale, the
    /// key in hand then counts as handled, and keys held beside a command go on afterwards.
    /// </summary>
    /// <param name="automation">The operation's name when it works through UI Automation rather
    /// than sent input alone; that is the editor work the controller counts.</param>
    private bool Change(string? automation, Func<bool> change)
    {
        if (automation is not null)
        {
            noteEditorWork(automation);
        }

        var changed = false;
        lock (editorChangeLock)
        {
            if (!editorChangeIsStale())
            {
                changed = change();
                if (changed)
                {
                    markKeyInProgressHandled();
                }
            }
        }

        sendOnKeysHeldBesideCommand();
        return changed;
    }
}
