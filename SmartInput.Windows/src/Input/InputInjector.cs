using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using SmartInput.Core.Diagnostics;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Interop;

namespace SmartInput.Windows.Input;

public sealed partial class InputInjector : IInputInjector
{
    private const ushort VkControl = 0x11;
    private const ushort VkShift = 0x10;
    private const ushort VkAlt = 0x12;
    private const ushort VkBack = 0x08;
    private const ushort VkEscape = 0x1B;
    private const ushort VkReturn = 0x0D;
    private const ushort VkSpace = 0x20;
    private const ushort VkLeftWindows = 0x5B;
    private const ushort VkRightWindows = 0x5C;
    private const ushort VkRight = 0x27;
    private const char ScanCodeLeftShift = '*';
    private const char ScanCodeRightShift = '6';
    private const uint EmReplaceSelection = 0x00C2;
    private const int PreviousTextSelectionAttempts = 4;
    private const int PreviousTextSelectionRetryDelayMs = 10;

    private static readonly SelectionGuard Selection = new(
        TryCollapseSelectionThroughAutomation,
        SendCollapseKey);

    private volatile bool _protectPaymentFields;
    private volatile bool _protectAddressBars = true;
    private volatile bool _protectWebAddressFields = true;

    /// <summary>
    /// The Win32 error of the last batch <see cref="SendInputs"/> could not send
    /// in full, or zero when the last batch went through.
    /// </summary>
    /// <value>
    /// <see langword="0"/> until a batch has been sent, and whenever the last one was
    /// accepted in full.
    /// </value>
    public int LastSendInputError { get; private set; }

    /// <summary>
    /// Whether the last replacement started a right-to-left embedding
    /// (<c>RLE</c>), which needs the terminator <c>PDF</c>.
    /// </summary>
    /// <returns>
    /// Always <see langword="false"/> until a replacement has been sent.
    /// </returns>
    public bool LastReplacementStartedRightToLeftEmbedding { get; private set; }

    /// <summary>
    /// Withdraws the last replacement refusal, leaving the sticky relearning
    /// gate in place. Called when another correction is accepted, since a
    /// refusal is specific to the text it was made about.
    /// </summary>
    public void ForgetLastReplacementRefusal() => LastReplacementContradictedEditor = false;

    /// <summary>
    /// Whether the last replacement was refused because the editor's text
    /// contradicts the source rather than being unreadable.
    /// Keyboards use it to stop writing into an editor whose reads are
    /// untrustworthy, instead of submitting on Enter.
    /// </summary>
    public bool LastReplacementContradictedEditor { get; private set; }

    /// <summary>
    /// Checked while a read loop waits, so that a key typed during a backoff
    /// abandons the replacement instead of overtaking it.
    /// </summary>
    /// <value>
    /// Unset means no check is made and the loop always runs to its end.
    /// </value>
    public Func<bool>? ShouldAbandonReplacement { get; set; }

    /// <summary>
    /// Lets a user in control of a payment form silence the detector while that form
    /// is in use. Off by default, so the ordinary tool behaves exactly as before.
    /// </summary>
    /// <value>
    /// <see langword="false"/> by default, so the ordinary behaviour is unchanged;
    /// read by <see cref="IsProtectedTechnicalField()"/>.
    /// </value>
    public bool ProtectPaymentFields { get => _protectPaymentFields; set => _protectPaymentFields = value; }

    /// <summary>
    /// Whether conversion is held back while the focused text box is a browser's
    /// address bar. On by default.
    /// </summary>
    /// <value>
    /// <see langword="true"/> by default; read by
    /// <see cref="IsProtectedTechnicalField()"/>.
    /// </value>
    public bool ProtectAddressBars { get => _protectAddressBars; set => _protectAddressBars = value; }

    /// <summary>
    /// Whether conversion is held back while the focused text box is a web
    /// address field. On by default.
    /// </summary>
    /// <value>
    /// <see langword="true"/> by default; read by
    /// <see cref="IsProtectedTechnicalField()"/>.
    /// </value>
    public bool ProtectWebAddressFields { get => _protectWebAddressFields; set => _protectWebAddressFields = value; }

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
        bool useKeyBuffer = false)
    {
        // The last-replacement results are cleared first, so an early return never leaves an older
        // replacement reported as the latest one.
        LastReplacementSource = string.Empty;
        LastReplacementTarget = string.Empty;
        LastReplacementStartedRightToLeftEmbedding = false;
        // A keyboard driving the surface cannot read the editor at all.
        if (WithoutAutomation) useKeyBuffer = true;
        LastReplacementContradictedEditor = false;
        // With an empty source or replacement nothing can be located or typed, so the call does
        // nothing.
        if (source.Length == 0 || replacement.Length == 0) return false;
        if (!WithoutAutomation) LogTypingTargetWhenItChanges();
        // Modifiers held by the user are released first, so the backspaces and characters that
        // follow are not read as shortcuts.
        if (releaseActiveModifiers && !ReleaseActiveModifiers()) return false;
        // By default one backspace is sent per source character; the branches below change this
        // when a whole paragraph prefix is selected instead.
        int backspaceCount = source.Length;
        string inserted = replacement;
        bool startedRightToLeftEmbedding = false;
        bool beganSelected = false;
        if (removeRightToLeftEmbedding && !WithoutAutomation && TrySelectCurrentParagraphPrefix(source, out var stabilizedParagraph))
        {
            // Hand the whole stabilized paragraph to one insertion instead of
            // announcing a selection deletion first. Everything except the
            // embedded source is kept, so manual edits elsewhere survive.
            backspaceCount = stabilizedParagraph.Length;
            beganSelected = true;
            // The paragraph ends with the source, so cutting that many characters off its end
            // leaves the text before it.
            var prefix = stabilizedParagraph[..^source.Length];
            inserted = BidiControlCharacters.RemoveParagraphStabilization(prefix + replacement);
        }
        else if (startRightToLeftEmbedding && !useKeyBuffer
            && TryGetCurrentParagraphPrefix(source, out var embeddedParagraph, selectRange: false)
            && embeddedParagraph.StartsWith(BidiControlCharacters.RightToLeftEmbedding))
        {
            // The paragraph already carries the embedding: only the source is
            // replaced, and no second embedding is started.
            var precede = SelectPreviousText(source, precedingText, useKeyBuffer, requireExactSourceMatch);
            // A mismatch refuses the whole replacement, because deleting here would remove text
            // that is not the source.
            if (precede == PreviousTextSelection.Mismatch)
            {
                return RefuseReplacement(source, "the editor does not hold the source text");
            }
            beganSelected = precede == PreviousTextSelection.Selected;
        }
        else if (startRightToLeftEmbedding)
        {
            // Take the old paragraph prefix in the same click that deletes the raw
            // prefix, so a control character placed by moving the caret cannot
            // change the direction already reserved for this correction.
            if (!useKeyBuffer
                && !EditorCapabilityStore.For(CurrentEditorKey()).PaintedOrder
                && TryGetCurrentParagraphPrefix(source, out var paragraphAlreadyEmbedded, selectRange: false)
                && BidiControlCharacters.CanPromoteParagraphToRightToLeft(paragraphAlreadyEmbedded, source)
                && BidiControlCharacters.CanRewriteParagraphPrefix(paragraphAlreadyEmbedded, source)
                && TrySelectCurrentParagraphPrefix(source, out paragraphAlreadyEmbedded))
            {
                backspaceCount = paragraphAlreadyEmbedded.Length;
                beganSelected = true;
                // The paragraph prefix ends with the source, as checked when it was read, so this
                // cut keeps everything typed before it.
                var prefix = paragraphAlreadyEmbedded[..^source.Length];
                var combined = prefix + replacement;
                // A paragraph that already starts with the embedding is rewritten without a second
                // one.
                startedRightToLeftEmbedding = !paragraphAlreadyEmbedded.StartsWith(BidiControlCharacters.RightToLeftEmbedding);
                inserted = startedRightToLeftEmbedding
                    ? BidiControlCharacters.StartRightToLeftEmbedding(BidiControlCharacters.StabilizeTerminalLeftToRightPunctuation(combined))
                    : combined;
            }
            else
            {
                var precede = SelectPreviousText(source, precedingText, useKeyBuffer, requireExactSourceMatch);
                if (precede == PreviousTextSelection.Mismatch)
                {
                    // Deleting here would keep whatever character preceded the
                    // source: the exact failure this refusal prevents.
                    return RefuseReplacement(source, "the editor does not hold the source text");
                }
                beganSelected = precede == PreviousTextSelection.Selected;
                // Only the replacement carries the embedding here, because the rest of the
                // paragraph was not selected.
                inserted = BidiControlCharacters.StartRightToLeftEmbedding(replacement);
                startedRightToLeftEmbedding = true;
            }
        }
        else
        {
            var precede = SelectPreviousText(source, precedingText, useKeyBuffer, requireExactSourceMatch);
            if (precede == PreviousTextSelection.Mismatch)
            {
                return RefuseReplacement(source, "the editor does not hold the source text");
            }
            beganSelected = precede == PreviousTextSelection.Selected;
            // This branch is reached only when startRightToLeftEmbedding is false, so only the
            // removal case applies.
            if (startRightToLeftEmbedding)
            {
                inserted = BidiControlCharacters.StartRightToLeftEmbedding(replacement);
                startedRightToLeftEmbedding = true;
            }
            else if (removeRightToLeftEmbedding)
            {
                // Ends the embedding right after the replacement, so the text typed next is no
                // longer inside it.
                inserted += BidiControlCharacters.PopDirectionalFormatting;
            }
        }
        // With an exact match required, only an editor-confirmed selection lets the replacement go
        // on.
        if (requireExactSourceMatch && !beganSelected)
        {
            // The source was never confirmed by selecting it, and no backspace
            // may run when the confirmation could not be trusted either.
            return RefuseReplacement(
                source,
                "the editor did not confirm the source text by selecting it");
        }
        // Checked after the reads and before any input, so a key the user typed meanwhile is not
        // overtaken by the replacement.
        if (ShouldAbandonReplacement?.Invoke() == true)
        {
            DiagnosticLog.Write("Replace", $"Abandoned '{source}' -> '{replacement}': a key was typed while the editor was being read.");
            // A selection left open would be overwritten by the user's next key, so it is closed
            // here.
            CollapseSelection(preferKeyboard: true);
            return false;
        }
        // The paragraph terminator is sent only with Enter, and only when this paragraph holds an
        // embedding.
        bool shouldSetParagraphRightToLeft = trailingVirtualKey == VkReturn
            && (startedRightToLeftEmbedding || paragraphHasRightToLeftEmbedding);
        // The right-to-left shortcut is skipped for a paragraph that is already right-to-left.
        bool shouldSetRightToLeft = setRightToLeft && !paragraphIsRightToLeft;
        // The layout is captured only when something later may change it and need it restored.
        ForegroundLayoutContext foregroundLayout = shouldSetRightToLeft || beganSelected || shouldSetParagraphRightToLeft
            ? CaptureForegroundLayout()
            : default;
        // Only an English layout counts as switched; for another layout the shortcut is not sent.
        bool switchedToRightToLeft = shouldSetRightToLeft && foregroundLayout.IsEnglish;
        // Taken before any input is sent, so the editor's own idea of what "to the
        // caret" means is still in force for this query and not one it was handed.
        Selection.MarkConsumed();
        bool replacedExactSelection = beganSelected
            && TryReplaceSelectedText(foregroundLayout.TargetWindow, inserted);
        // Room for two events per backspace and per character, plus eight for the shortcut and the
        // trailing key.
        var inputs = new List<NativeMethods.INPUT>(backspaceCount * 2 + inserted.Length * 2 + 8);
        // A selected range is replaced directly by the typed text, so no backspaces are sent.
        if (!beganSelected)
            for (int index = 0; index < backspaceCount; index++)
            {
                inputs.Add(CreateKeyInput(VkBack, '\0', 0));
                inputs.Add(CreateKeyInput(VkBack, '\0', NativeMethods.KeyeventfKeyup));
            }
        // An edit control that accepts the replacement message takes it whole;
        // the typed characters then exist only for editors that ignore it.
        if (!replacedExactSelection)
            foreach (char character in inserted)
            {
                inputs.Add(CreateKeyInput(0, character, NativeMethods.KeyeventfUnicode));
                inputs.Add(CreateKeyInput(0, character, NativeMethods.KeyeventfUnicode | NativeMethods.KeyeventfKeyup));
            }

        // The right Shift sets right-to-left and the left Shift sets left-to-right, each pressed
        // together with Ctrl.
        if (switchedToRightToLeft)
            AddControlShiftShortcut(inputs, ScanCodeRightShift);
        else if (removeRightToLeftEmbedding)
            AddControlShiftShortcut(inputs, ScanCodeLeftShift);

        // The terminator is sent before Enter, so the embedding is closed in the paragraph it
        // belongs to.
        if (shouldSetParagraphRightToLeft)
            AddUnicodeCharacter(inputs, BidiControlCharacters.PopDirectionalFormatting);

        if (trailingVirtualKey is not null)
        {
            // SPACE's typed character travels as Unicode: as VK_SPACE the caret
            // crossed a right-to-left run with no trace of the space.
            if (trailingVirtualKey.Value == VkSpace)
            {
                AddUnicodeCharacter(inputs, ' ');
            }
            else
            {
                inputs.Add(CreateKeyInput(trailingVirtualKey.Value, '\0', 0));
                inputs.Add(CreateKeyInput(trailingVirtualKey.Value, '\0', NativeMethods.KeyeventfKeyup));
            }

            // After Enter, the new paragraph is set back to left-to-right.
            if (shouldSetParagraphRightToLeft)
                AddControlShiftShortcut(inputs, ScanCodeLeftShift);
        }
        else if (!string.IsNullOrEmpty(trailingText))
        {
            foreach (char character in trailingText!)
            {
                inputs.Add(CreateKeyInput(0, character, NativeMethods.KeyeventfUnicode));
                inputs.Add(CreateKeyInput(0, character, NativeMethods.KeyeventfUnicode | NativeMethods.KeyeventfKeyup));
            }
        }

        // A replacement that leaves nothing to send counts as sent.
        bool sent = inputs.Count == 0 || SendInputs(inputs);
        DiagnosticLog.Write(
            "Replace",
            $"Replace '{source}' -> '{inserted}': " +
            $"selectedInEditor={beganSelected} nativeEdit={replacedExactSelection} backspaces={(beganSelected ? 0 : backspaceCount)} " +
            $"startedEmbedding={startedRightToLeftEmbedding} rtlShortcut={switchedToRightToLeft} " +
            $"sent={sent} error={LastSendInputError}.");
        // The results are recorded only for a delivered batch; a failed send keeps the empty
        // values set at the start.
        if (sent)
        {
            LastReplacementSource = source;
            LastReplacementTarget = replacement;
            LastReplacementStartedRightToLeftEmbedding = startedRightToLeftEmbedding;
        }
        // Layout restore is needed only after sends that can change the layout: the direction
        // shortcuts and the native replacement.
        if (sent && (switchedToRightToLeft || removeRightToLeftEmbedding || shouldSetParagraphRightToLeft || replacedExactSelection))
            RestoreForegroundLayoutNowOrLater(foregroundLayout);

        return sent;
    }

    /// <returns>
    /// Whether the text holds Arabic script and the focused editor is one shown to
    /// return Persian text that is not the text that is stored, so such a read
    /// carries no correction.
    /// </returns>
    public bool IsReadUntrustedForRewrite(string text)
    {
        // Text without Arabic script is never refused here, whatever the editor is.
        if (!UnfaithfulTextRoute.ContainsArabicScript(text)) return false;
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused is null) return false;
            // Disposed at once; only the process name is needed.
            using var process = Process.GetProcessById(focused.Current.ProcessId);
            return UnfaithfulTextRoute.IsDemonstratedRoute(process.ProcessName, focused.Current.NativeWindowHandle);
        }
        catch (Exception x) when (x is ElementNotAvailableException or InvalidOperationException or COMException or ArgumentException or Win32Exception)
        {
            return false;
        }
    }

    public bool FocusedEditorLosesUnicodeBatches() => UnicodeBatchLossRoute.IsFocused();

    public ParagraphDirectionHost FocusedParagraphDirectionHost() => ParagraphDirectionRoute.Focused();

    public bool FocusedEditorKeepsAsciiDigits() => PersianDigitRoute.Focused();

    public EnglishOnlyApplicationMatch? FocusedEnglishOnlyApplication() => EnglishOnlyApplicationRoute.Focused();

    public bool HardwareKeyboardAutocorrectIsOn() => HardwareKeyboardAutocorrect.IsOn();

    public void RefreshHardwareKeyboardAutocorrect() => HardwareKeyboardAutocorrect.RefreshIfStale();

    public long GetForegroundTargetIdentity()
    {
        // Returns 0 when there is no foreground window, because the captured layout is then left
        // at its default.
        return CaptureForegroundLayout().TargetWindow.ToInt64();
    }

    /// <summary>
    /// The keyboard-focused element's identity, free of UI Automation text
    /// patterns: its process, window handle and runtime id. Unlike the
    /// foreground window's, it changes at every button or tab inside a window,
    /// which is what lets XAML composers (whose surrounding window never
    /// changes) notice that an edit is over.
    /// </summary>
    /// <returns>Zero when no element could be identified.</returns>
    public long GetFocusedElementIdentity()
    {
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused is null) return 0;
            var hash = new HashCode();
            hash.Add(focused.Current.ProcessId);
            hash.Add(focused.Current.NativeWindowHandle);
            // The runtime id separates elements that share a process and a window handle.
            foreach (int part in focused.GetRuntimeId())
                hash.Add(part);
            // A 32-bit hash widened to long; two elements can collide, so equal values only
            // suggest the same element.
            return hash.ToHashCode();
        }
        catch (ElementNotAvailableException) { return 0; }
        catch (InvalidOperationException) { return 0; }
        catch (System.Runtime.InteropServices.COMException) { return 0; }
    }

    public long GetForegroundWindowIdentity()
    {
        return NativeMethods.GetForegroundWindow().ToInt64();
    }

    /// <remarks>
    /// Keyed by the focused window's process name and window class, and remembered
    /// for as long as the focused window stays the same.
    /// </remarks>
    private static string CurrentEditorKey()
    {
        var window = CaptureForegroundLayout().TargetWindow;
        // The cache is used only for the same window, and only after a key was built for it.
        if (window == _lastEditorKey.window && !string.IsNullOrEmpty(_lastEditorKey.key))
            return _lastEditorKey.key;
        // "?" marks a part that could not be read, so the key still forms.
        string application = "?", window_class = "?";
        // A zero window would key every editor without a foreground window as "?".
        if (window != nint.Zero)
        {
            NativeMethods.GetWindowThreadProcessId(window, out uint processId);
            try { using var process = Process.GetProcessById((int)processId); application = process.ProcessName; }
            catch (Exception x) when (x is ArgumentException or InvalidOperationException) { }
            var className = new StringBuilder(256);
            if (NativeMethods.GetClassName(window, className, className.Capacity) != 0)
                window_class = className.ToString();
        }
        _lastEditorKey = (window, EditorCapabilityStore.Key(application, window_class));
        return _lastEditorKey.key;
    }

    /// <remarks>One-entry cache keyed by both HWND and focused-element identity.</remarks>
    private static (nint Window, long Element) _lastTargetIdentity;
    private static string _lastTargetDescription = string.Empty;
    private static (nint window, string key) _lastEditorKey;

    /// <summary>
    /// A detailed description of what the next keystroke goes to.
    /// UIA COM calls can stall inside Modern UI hosts, so the description is
    /// cached per target — and never built at all unless diagnostics are on.
    /// </summary>
    public string DescribeTypingTarget()
    {
        // Never builds the description when diagnostics are off, so no UIA calls are made.
        if (!DiagnosticLog.IsEnabled) return string.Empty;
        var layout = CaptureForegroundLayout();
        var identity = (layout.TargetWindow, Element: GetFocusedElementIdentity());
        // UIA wrappers are created fresh on every call, so the window alone cannot
        // separate element changes; the focused element has to be identified before
        // this cache is consulted.
        if (identity == _lastTargetIdentity && _lastTargetDescription.Length > 0)
            return _lastTargetDescription;
        _lastTargetIdentity = identity;
        _lastTargetDescription = BuildTargetDescription(layout.TargetWindow);
        return _lastTargetDescription;
    }

    /// <summary>
    /// Logged only when the focused element changes, so the record names the window
    /// a misfire was typed into without flooding the log on every character.
    /// </summary>
    public void LogTypingTargetWhenItChanges()
    {
        if (!DiagnosticLog.IsEnabled) return;
        var before = _lastTargetDescription;
        var now = DescribeTypingTarget();
        // An empty description means logging is off, so nothing is written.
        if (now.Length > 0 && !string.Equals(now, before, StringComparison.Ordinal))
            DiagnosticLog.Write("Target", now);
    }

    /// <summary>
    /// The focused editor as a place, identified by both the window that owns the
    /// text and its enclosing top-level window.
    /// </summary>
    public TypingTargetFacts? DescribeTargetForJournal()
    {
        if (!DiagnosticLog.IsEnabled) return null;
        var layout = CaptureForegroundLayout();
        var editorKey = CurrentEditorKey();
        return TypingTargetFacts.Describe(layout.TargetWindow, layout.TopLevelWindow, editorKey, EditorCapabilityStore.For(editorKey).Summary, FocusedEditorLosesUnicodeBatches(), includeElement: true);
    }

    /// <summary>
    /// Whether the text previously read from the current editor is known to have
    /// gone stale.
    /// </summary>
    public bool EditorTextIsKnownStale => EditorCapabilityStore.For(CurrentEditorKey()).StaleText;

    /// <summary>
    /// Remembers that the editor returned identical text for a different word:
    /// reads from it should not be retried as if they might catch up.
    /// </summary>
    public void ObserveStaleEditorText()
    {
        var key = CurrentEditorKey();
        // Records the fact and writes the log only the first time it is seen for each editor key.
        if (EditorCapabilityStore.For(key).StaleText) return;
        EditorCapabilityStore.Observe(key, known => known with { StaleText = true },
            "the editor returned exactly the same text for a later, different word");
        DiagnosticLog.Write("Replace", $"  this editor's text has stopped following what is typed; its reads are no longer retried ({key}).");
    }

    private static string BuildTargetDescription(nint targetWindow)
    {
        string application = "?", window_class = "?";
        if (targetWindow != nint.Zero)
        {
            NativeMethods.GetWindowThreadProcessId(targetWindow, out uint pid);
            try { using var process = Process.GetProcessById((int)pid); application = process.ProcessName; }
            catch (Exception x) when (x is ArgumentException or InvalidOperationException) { }
            var className = new StringBuilder(256);
            if (NativeMethods.GetClassName(targetWindow, className, className.Capacity) != 0)
                window_class = className.ToString();
        }
        string control = "?", textPattern = "none";
        // A class name containing "Edit" is the same test TryReplaceSelectedText uses.
        bool nativeEdit = window_class.Contains("Edit", StringComparison.OrdinalIgnoreCase);
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element is not null)
            {
                control = element.Current.ControlType.ProgrammaticName.Replace("ControlType.", string.Empty);
                var id = element.Current.AutomationId;
                if (id is { Length: > 0 }) control += "#" + id;
                textPattern = element.TryGetCurrentPattern(TextPattern.Pattern, out _) ? "TextPattern" : "none";
            }
        }
        catch (Exception x) when (x is ElementNotAvailableException or InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        return $"app={application} class={window_class} control={control} textPattern={textPattern} nativeEdit={nativeEdit}";
    }

    public bool TryGetCurrentParagraphPrefixText(string source, out string paragraphPrefix)
        => TryGetCurrentParagraphPrefix(source, out paragraphPrefix, selectRange: false);

    /// <summary>
    /// Reads the caret paragraph while recording — only when tracing is enabled —
    /// which step an answer came from and why an unanswered read gave up where
    /// it did. Keyboards call this for failed reads only, so the steady state
    /// never pays for the trace.
    /// </summary>
    public bool TryReadParagraphPrefixWithTrace(
        out string paragraphPrefix, out ParagraphReadTrace trace)
    {
        trace = ParagraphReadTrace.Begin("TextPattern");
        // An empty source matches every answer, so any caret paragraph counts as read.
        return TryGetCurrentParagraphPrefix(string.Empty, out paragraphPrefix, selectRange: false, trace);
    }

    public bool IsProtectedTechnicalField() => IsProtectedTechnicalField(out _);

    public bool IsProtectedTechnicalField(out string checkedControlType)
    {
        checkedControlType = string.Empty;
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused is null) return false;

            var process = string.Empty;
            try
            {
                using var p = Process.GetProcessById(focused.Current.ProcessId);
                process = p.ProcessName;
            }
            catch (ArgumentException) { }

            // The value is only read when the pattern is present.
            var value = string.Empty;
            // The value is read only when the element supports ValuePattern; otherwise it stays
            // empty.
            if (focused.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
                && pattern is ValuePattern vp)
            {
                value = vp.Current.Value ?? string.Empty;
            }

            var controlType = focused.Current.ControlType.ProgrammaticName;
            if (controlType.StartsWith("ControlType.", StringComparison.Ordinal))
                controlType = controlType["ControlType.".Length..];
            checkedControlType = controlType;
            var field = new TechnicalTextFieldSnapshot(
                process,
                controlType,
                focused.Current.Name ?? string.Empty,
                focused.Current.AutomationId ?? string.Empty,
                focused.Current.ClassName ?? string.Empty,
                value,
                focused.Current.IsPassword);
            var reason = TechnicalTextFieldClassifier.ProtectionReason(
                field, _protectPaymentFields, _protectAddressBars, _protectWebAddressFields);
            // Remembered whether or not it protects, so the journal can say why a field was or was
            // not protected.
            TypingTargetFacts.RememberCheckedElement(field, reason);
            return TechnicalTextFieldClassifier.Protects(reason);
        }
        catch (ElementNotAvailableException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (COMException x)
        {
            // A COM failure leaves the field unprotected, and is logged so the reason can still be
            // found.
            DiagnosticLog.Write("Replace", $"The protected-field check could not read the field: COM error 0x{x.HResult:X8} ({DescribeCallContext()}); only the detector's evidence applies to this word.");
            DiagnosticLog.Journal?.Incident(
                $"com:0x{x.HResult:X8}",
                "UI Automation call failed: protected-field check",
                "hresult", $"0x{x.HResult:X8}",
                "where", DescribeCallContext(),
                "thread", $"{Environment.CurrentManagedThreadId} '{System.Threading.Thread.CurrentThread.Name}' {System.Threading.Thread.CurrentThread.GetApartmentState()}");
            return false;
        }
        catch (Win32Exception) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public bool CompleteRightToLeftEmbeddingAndSend(ushort trailingVirtualKey)
    {
        var layout = CaptureForegroundLayout();
        var inputs = new List<NativeMethods.INPUT>(8);
        // The terminator comes before the key, so the embedding ends in the paragraph being
        // finished.
        AddUnicodeCharacter(inputs, BidiControlCharacters.PopDirectionalFormatting);
        AddVirtualKeyPress(inputs, trailingVirtualKey);

        // After the key, the new paragraph is set back to left-to-right.
        AddControlShiftShortcut(inputs, ScanCodeLeftShift);

        bool sent = SendInputs(inputs);
        if (sent)
            RestoreForegroundLayoutNowOrLater(layout);

        return sent;
    }

    public bool SendKeyAndResetParagraphDirection(ushort? trailingVirtualKey)
    {
        var layout = CaptureForegroundLayout();
        var inputs = new List<NativeMethods.INPUT>(8);
        if (trailingVirtualKey is { } key)
            AddVirtualKeyPress(inputs, key);
        // Sent even without a key, to reset the current paragraph to left-to-right.
        AddControlShiftShortcut(inputs, ScanCodeLeftShift);
        bool sent = SendInputs(inputs);
        DiagnosticLog.Write(
            "Replace",
            $"Paragraph direction reset after the key 0x{trailingVirtualKey.GetValueOrDefault():X2}: " +
            $"Ctrl+Left Shift sent={sent} error={LastSendInputError}.");
        if (sent)
            RestoreForegroundLayoutNowOrLater(layout);

        return sent;
    }

    public bool SendTextThenKey(string text, ushort trailingVirtualKey)
    {
        // Empty text is refused so that the trailing key is never sent on its own.
        if (text.Length == 0) return false;

        var inputs = new List<NativeMethods.INPUT>(text.Length * 2 + 2);
        foreach (char character in text)
            AddUnicodeCharacter(inputs, character);

        AddVirtualKeyPress(inputs, trailingVirtualKey);
        return SendInputs(inputs);
    }

    /// <summary>
    /// Types a string of ordinary characters as Unicode input with no key of any
    /// other sort: no delete, no modifier, nothing that rearranges the selection the
    /// editor is holding.
    /// </summary>
    /// <returns>
    /// <c>false</c> for an empty string — there is nothing to type — and when the
    /// batch was not delivered.
    /// </returns>
    /// <remarks>
    /// Built for the replacement the editor's own selection has already taken: the
    /// thing being substituted in is merely text, and putting it in must not make the
    /// editor forget it selected it.
    /// </remarks>
    public bool SendUnicodeText(string text)
    {
        if (text.Length == 0) return false;

        var inputs = new List<NativeMethods.INPUT>(text.Length * 2);
        foreach (char character in text) AddUnicodeCharacter(inputs, character);
        return SendInputs(inputs);
    }

    /// <summary>
    /// Removes <paramref name="text"/> from immediately before the caret: select
    /// it through UIA and clear the selection with the edit control's own
    /// replacement message. No arrow keys — those reset autocorrect state.
    /// </summary>
    /// <returns>
    /// <c>false</c> when the text preceding the caret is not exactly
    /// <paramref name="text"/> — nothing is touched in that case, because a
    /// blind backspace here is how the old delete-the-reading-cursor mistake
    /// happens — and also when the focused window is not an edit
    /// control that takes the replacement message.
    /// </returns>
    public bool TryDeletePreviousTextExact(string text)
    {
        if (text.Length == 0) return false;
        // The exact text has to be selected first; otherwise any selection made is closed and
        // nothing is deleted.
        if (!TrySelectPreviousText(text))
        {
            CollapseSelection();
            return false;
        }
        var layout = CaptureForegroundLayout();
        // Consumed before the message, so the delete-then-close path cannot treat the caret as
        // still known.
        Selection.MarkConsumed();
        return TryReplaceSelectedText(layout.TargetWindow, string.Empty);
    }

    /// <summary>
    /// Replaces <paramref name="expected"/>, which the editor must confirm by
    /// selecting it, with <paramref name="replacement"/>.
    /// </summary>
    /// <returns>
    /// <c>false</c> when the editor did not confirm the text, a key was typed
    /// meanwhile, or the write over the selection failed; the selection is then
    /// closed.
    /// </returns>
    public bool TryReplaceExactTextBeforeCaret(
        string expected,
        string replacement,
        Func<bool>? writeOverSelection = null)
    {
        LastReplacementContradictedEditor = false;
        // The editor has to be read here; without automation this replacement is refused.
        if (expected.Length == 0 || replacement.Length == 0 || WithoutAutomation) return false;
        var selection = SelectPreviousText(expected, editorMustConfirm: true);
        if (selection != PreviousTextSelection.Selected)
        {
            // Only a contradicting read is reported as such; an unreadable editor is not.
            LastReplacementContradictedEditor = selection == PreviousTextSelection.Mismatch;
            CollapseSelection();
            DiagnosticLog.Write(
                "Replace",
                $"Exact replacement of {expected.Length} chars refused: the editor did not confirm it by selecting it ({selection}).");
            return false;
        }
        if (ShouldAbandonReplacement?.Invoke() == true)
        {
            DiagnosticLog.Write("Replace", $"Exact replacement of {expected.Length} chars abandoned: a key was typed while the editor was being read.");
            CollapseSelection(preferKeyboard: true);
            return false;
        }
        Selection.MarkConsumed();
        // A caller-supplied writer replaces the default typing, for editors that need a different
        // route.
        bool sent = writeOverSelection is not null ? writeOverSelection() : SendUnicodeText(replacement);
        DiagnosticLog.Write(
            "Replace",
            $"Exact replacement of {expected.Length} chars with {replacement.Length} chars: " +
            $"selectedInEditor=true viaCallback={writeOverSelection is not null} sent={sent} error={LastSendInputError}.");
        if (sent)
        {
            LastReplacementSource = expected;
            LastReplacementTarget = replacement;
        }
        else
        {
            // A failed write leaves the exact text selected; close it now.
            Selection.MarkOpen();
            CollapseSelection();
        }
        return sent;
    }

    public bool SendControlShortcut(ushort key)
    {
        var inputs = new List<NativeMethods.INPUT>(4)
        {
            CreateKeyInput(VkControl, '\0', 0),
            CreateKeyInput(key, '\0', 0),
            CreateKeyInput(key, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkControl, '\0', NativeMethods.KeyeventfKeyup)
        };

        return SendInputs(inputs);
    }

    /// <summary>
    /// Replaces the focused editor's current selection with
    /// <paramref name="replacement"/> without moving the caret.
    /// </summary>
    /// <param name="replacement">
    /// The text to put in.
    /// </param>
    /// <returns>
    /// <c>false</c> when there is nothing to put in or neither route put it in:
    /// the selection then remains where it was.
    /// </returns>
    public bool ReplaceSelectedText(string replacement)
    {
        if (replacement.Length == 0) return false;
        // Marked consumed first; a failed write leaves the selection as it was, and it is not
        // closed here.
        Selection.MarkConsumed();
        try
        {
            // The focused element's own window is tried first, because it can be a child edit
            // control that the foreground capture does not report.
            if (TryReplaceSelectedText(new nint(AutomationElement.FocusedElement.Current.NativeWindowHandle), replacement))
                return true;
        }
        catch (ElementNotAvailableException) { }
        catch (COMException) { }
        // Falls back to the focus window the Win32 thread reports.
        var layout = CaptureForegroundLayout();
        return TryReplaceSelectedText(layout.TargetWindow, replacement);
    }

    /// <returns>
    /// Whether the focused editor's selection and its current paragraph are the same
    /// piece of text — the two reads had to agree rather than one being a fallback
    /// for the other.
    /// </returns>
    public bool SelectionCoversCurrentParagraph()
    {
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused is null || !focused.TryGetCurrentPattern(TextPattern.Pattern, out var pattern)
                || pattern is not TextPattern textPattern) return false;

            var selections = textPattern.GetSelection();
            // Several selections, or none, cannot match a single paragraph.
            if (selections.Length != 1) return false;
            // A length of -1 reads the whole range with no limit.
            var selected = selections[0].GetText(-1).TrimEnd('\r', '\n');
            if (selected.Length == 0) return false;

            var paragraph = selections[0].Clone();
            paragraph.ExpandToEnclosingUnit(TextUnit.Paragraph);
            // Paragraph delimiters are not the caret's concern; comparing them
            // would refuse selections UIA itself closed on a line boundary.
            return string.Equals(selected, paragraph.GetText(-1).TrimEnd('\r', '\n'), StringComparison.Ordinal);
        }
        catch (ElementNotAvailableException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (COMException) { return false; }
    }

    /// <returns>
    /// <c>false</c> when there is no readable selection, when only whitespace is
    /// selected, or when this editor's Persian text is not faithful.
    /// </returns>
    public bool TryGetSelectedText(out string selectedText)
    {
        if (!TryGetSelectedTextRead(out selectedText)) return false;
        // A faithful read is still refused when this editor is known to alter Persian text, so no
        // rewrite is based on it.
        if (IsReadUntrustedForRewrite(selectedText))
        {
            DiagnosticLog.Write("Read", "The selected text was not used: this editor's Persian text is not faithful (KL-044).");
            selectedText = string.Empty;
            return false;
        }
        return true;
    }

    private bool TryGetSelectedTextRead(out string selectedText)
    {
        selectedText = string.Empty;
        try
        {
            var focusedElement = AutomationElement.FocusedElement;
            if (focusedElement is null ||
                !focusedElement.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObject) ||
                textPatternObject is not TextPattern textPattern)
            {
                return false;
            }

            var selections = textPattern.GetSelection();
            if (selections.Length != 1) return false;
            // A caret, by range comparison, is not a selection.
            if (selections[0].CompareEndpoints(
                    TextPatternRangeEndpoint.Start,
                    selections[0],
                    TextPatternRangeEndpoint.End) is 0) return false;
            selectedText = selections[0].GetText(-1);
            // Whitespace alone is not treated as a selection to act on.
            return !string.IsNullOrWhiteSpace(selectedText);
        }
        catch (ElementNotAvailableException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (COMException) { return false; }
    }

    public bool IsSelectedTextUnchanged(string expectedText)
        => TryGetSelectedText(out var selectedText) && string.Equals(selectedText, expectedText, StringComparison.Ordinal);

    /// <returns>
    /// <c>false</c> when the caret is not in an automation-readable editor.
    /// </returns>
    public bool TryGetCurrentEditableText(out string editableText)
    {
        if (!TryGetCurrentEditableTextRead(out editableText)) return false;
        if (IsReadUntrustedForRewrite(editableText))
        {
            DiagnosticLog.Write("Read", "The field text was not used: this editor's Persian text is not faithful (KL-044).");
            editableText = string.Empty;
            return false;
        }
        return true;
    }

    private bool TryGetCurrentEditableTextRead(out string editableText)
    {
        editableText = string.Empty;

        try
        {
            return TryGetCurrentEditableRange(out var textPattern, out var range, out editableText)
                && textPattern is not null
                && range is not null
                && !string.IsNullOrWhiteSpace(editableText);
        }
        catch (ElementNotAvailableException)
        {
            editableText = string.Empty;
            return false;
        }
        catch (InvalidOperationException)
        {
            editableText = string.Empty;
            return false;
        }
        catch (COMException)
        {
            editableText = string.Empty;
            return false;
        }
    }

    public bool TrySelectCurrentEditableText(string expectedText)
    {
        try
        {
            if (!TryGetCurrentEditableRange(out var textPattern, out var range, out var editableText) ||
                textPattern is null ||
                range is null ||
                !string.Equals(editableText, expectedText, StringComparison.Ordinal))
            {
                return false;
            }

            // Selecting is followed by a wait, because the editor can report the new selection
            // late.
            range.Select();
            // Opened before the wait, so a failed confirmation leaves a selection that can be
            // collapsed.
            Selection.MarkOpen();
            return WaitForSelectedText(textPattern, expectedText);
        }
        catch (ElementNotAvailableException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (COMException) { return false; }
    }

    /// <returns>
    /// <c>false</c> when focus is not on a menu, when no text-pattern descendant
    /// could be focused, or when <see cref="AutomationElement.SetFocus"/> on it
    /// was refused, so a failed restore restores nothing.
    /// </returns>
    public bool TryRestoreTextFocusAfterMenuActivation()
    {
        LastFocusRestoreDiagnostic = string.Empty;
        try
        {
            var focusedElement = AutomationElement.FocusedElement;
            // Only menu focus is handled; focus anywhere else is left untouched.
            if (focusedElement is null ||
                focusedElement.Current.ControlType != ControlType.MenuItem &&
                focusedElement.Current.ControlType != ControlType.MenuBar)
            {
                LastFocusRestoreDiagnostic = focusedElement is null
                    ? "No focused automation element"
                    : $"Focus is {focusedElement.Current.ControlType.ProgrammaticName}, not a menu";
                return false;
            }

            var escapePresses = new[]
            {
                CreateKeyInput(VkEscape, '\0', 0),
                CreateKeyInput(VkEscape, '\0', NativeMethods.KeyeventfKeyup)
            };
            // Dismissing the accelerator menu returns focus to the editor inside
            // the same top-level window.  Do this only after a legacy menu has
            // been activated; normal UIA menus already retain their original
            // element and the probe must not rewrite ordinary document focus.
            if (SendInputs(escapePresses))
            {
                if (WaitForFocusedTextPattern(out string focusedAfterEscape))
                {
                    LastFocusRestoreDiagnostic = "Editor focus restored after dismissing the accelerator menu";
                    return true;
                }
                LastFocusRestoreDiagnostic = string.IsNullOrEmpty(focusedAfterEscape)
                    ? "Escape sent, but Windows reported no stable focused element"
                    : $"Escape sent; focus remained on {focusedAfterEscape}";
            }
            else
            {
                LastFocusRestoreDiagnostic = $"Could not send Escape (Win32 error {LastSendInputError})";
            }

            var foreground = NativeMethods.GetForegroundWindow();
            if (foreground == nint.Zero)
            {
                LastFocusRestoreDiagnostic += "; no foreground window";
                return false;
            }
            var foregroundElement = AutomationElement.FromHandle(foreground);
            var editorCondition = new OrCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            // Looks for Document and Edit descendants of the foreground window; the search covers
            // the whole tree below it and can be slow.
            var editors = foregroundElement.FindAll(TreeScope.Descendants, editorCondition);
            LastFocusRestoreDiagnostic += $"; foreground={foreground.ToInt64()}, text candidates={editors.Count}";
            foreach (AutomationElement candidate in editors)
            {
                // Only enabled editors that can take keyboard focus and expose text are tried.
                if (!candidate.Current.IsEnabled) continue;
                if (!candidate.Current.IsKeyboardFocusable ||
                    !candidate.TryGetCurrentPattern(TextPattern.Pattern, out _))
                    continue;

                candidate.SetFocus();
                // Some providers accept SetFocus by returning without a COM exception.
                // Read it back so callers can distinguish a restored editor from a
                // focus request that the provider accepted but immediately lost.
                Thread.Sleep(50);
                var focusedAfterRestore = AutomationElement.FocusedElement;
                if (focusedAfterRestore is not null && focusedAfterRestore.TryGetCurrentPattern(TextPattern.Pattern, out _))
                {
                    LastFocusRestoreDiagnostic = "Editor focus restored through Windows UI Automation";
                    return true;
                }
            }
        }
        catch (ElementNotAvailableException)
        {
            LastFocusRestoreDiagnostic += "; automation element became unavailable";
        }
        catch (InvalidOperationException)
        {
            LastFocusRestoreDiagnostic += "; automation focus operation was rejected";
        }
        catch (COMException)
        {
            LastFocusRestoreDiagnostic += "; Windows UI Automation returned a COM error";
        }
        return false;
    }

    private static bool WaitForFocusedTextPattern(out string controlType)
    {
        controlType = string.Empty;
        // Checks twelve times, 25 ms apart, so the editor gets about 300 ms to take focus after
        // Escape.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            Thread.Sleep(25);
            try
            {
                var focused = AutomationElement.FocusedElement;
                if (focused is null) continue;
                controlType = focused.Current.ControlType.ProgrammaticName;
                if (focused.TryGetCurrentPattern(TextPattern.Pattern, out _)) return true;
            }
            catch (ElementNotAvailableException) { }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }
        return false;
    }

    /// <returns>
    /// <c>false</c> when the caret is not in an automation-readable editor, or
    /// no paragraph is available through automation.
    /// </returns>
    public bool TryGetCurrentParagraphText(out string paragraphText)
    {
        if (!TryGetCurrentParagraphTextRead(out paragraphText)) return false;
        if (IsReadUntrustedForRewrite(paragraphText))
        {
            DiagnosticLog.Write("Read", "The paragraph text was not used: this editor's Persian text is not faithful (KL-044).");
            paragraphText = string.Empty;
            return false;
        }
        return true;
    }

    private bool TryGetCurrentParagraphTextRead(out string paragraphText)
    {
        paragraphText = string.Empty;
        try
        {
            if (!TryGetCurrentParagraphRange(out _, out var range, out paragraphText, out var diagnostic))
            {
                LastParagraphCaptureDiagnostic = diagnostic;
                return false;
            }
            LastParagraphCaptureDiagnostic = "Current paragraph captured";
            // A paragraph that exists but is empty is not reported as captured text.
            return paragraphText.Length > 0 && range is not null;
        }
        catch (ElementNotAvailableException)
        {
            LastParagraphCaptureDiagnostic = "Focused element became unavailable";
            paragraphText = string.Empty;
            return false;
        }
        catch (InvalidOperationException)
        {
            LastParagraphCaptureDiagnostic = "Focused element does not expose a usable text range";
            paragraphText = string.Empty;
            return false;
        }
        catch (COMException)
        {
            LastParagraphCaptureDiagnostic = "Windows UI Automation could not read the current paragraph";
            paragraphText = string.Empty;
            return false;
        }
    }

    public bool TrySelectCurrentParagraphText(string expectedText)
    {
        try
        {
            // The paragraph is selected only when it still equals the expected text, so a changed
            // paragraph is never selected.
            if (!TryGetCurrentParagraphRange(out var textPattern, out var range, out var paragraphText) ||
                textPattern is null ||
                range is null ||
                !string.Equals(paragraphText, expectedText, StringComparison.Ordinal))
            {
                return false;
            }

            range.Select();
            Selection.MarkOpen();
            return WaitForSelectedText(textPattern, expectedText);
        }
        catch (ElementNotAvailableException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (COMException) { return false; }
    }

    public bool ApplyParagraphDirection(bool rightToLeft)
    {
        var layout = CaptureForegroundLayout();
        // Without a target window the shortcut would go to an unknown place.
        if (layout.TargetWindow == nint.Zero) return false;

        var inputs = new List<NativeMethods.INPUT>(4);
        AddControlShiftShortcut(inputs, rightToLeft ? ScanCodeRightShift : ScanCodeLeftShift);
        bool sent = SendInputs(inputs);
        if (sent)
            RestoreForegroundLayout(layout);
        return sent;
    }

    public bool SendControlShortcutWithoutActiveModifiers(ushort key)
    {
        // Ctrl, Shift and Alt can remain physically held while SmartInput replays
        // its suppressed key. Explicitly release them before sending the shortcut
        // back, and again after it.
        var inputs = new List<NativeMethods.INPUT>(10)
        {
            CreateKeyInput(VkControl, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkShift, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkAlt, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkControl, '\0', 0),
            CreateKeyInput(key, '\0', 0),
            CreateKeyInput(key, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkControl, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkShift, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkAlt, '\0', NativeMethods.KeyeventfKeyup)
        };

        return SendInputs(inputs);
    }

    private bool ReleaseActiveModifiers()
    {
        var inputs = new List<NativeMethods.INPUT>(5)
        {
            CreateKeyInput(VkAlt, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkShift, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkControl, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkLeftWindows, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkRightWindows, '\0', NativeMethods.KeyeventfKeyup)
        };
        return SendInputs(inputs);
    }

    public bool SendControlShiftShortcut(ushort key)
    {
        var inputs = new List<NativeMethods.INPUT>(6)
        {
            CreateKeyInput(VkControl, '\0', 0),
            CreateKeyInput(VkShift, '\0', 0),
            CreateKeyInput(key, '\0', 0),
            CreateKeyInput(key, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkShift, '\0', NativeMethods.KeyeventfKeyup),
            CreateKeyInput(VkControl, '\0', NativeMethods.KeyeventfKeyup)
        };

        return SendInputs(inputs);
    }

    /// <summary>
    /// Whether input this program injected has not yet passed the keyboard hook, so a key the hook
    /// holds now would reach the editor ahead of it.
    /// </summary>
    public bool InjectedInputAhead => InjectedInputOrder.InputAhead;

    /// <summary>
    /// Sends the given key events again, as typed, behind the input this program already injected.
    /// </summary>
    /// <returns>Whether every event was sent.</returns>
    public bool ReplayKeyEvents(IReadOnlyList<KeyboardEvent> keyEvents)
    {
        var inputs = new List<NativeMethods.INPUT>(keyEvents.Count);
        foreach (var keyEvent in keyEvents)
        {
            inputs.Add(CreateKeyInput(
                (ushort)keyEvent.VirtualKey,
                (char)keyEvent.ScanCode,
                (keyEvent.IsKeyDown ? 0 : NativeMethods.KeyeventfKeyup)
                    | (keyEvent.IsExtended ? NativeMethods.KeyeventfExtendedkey : 0)));
        }
        return SendInputs(inputs);
    }

    private bool SendInputs(IReadOnlyList<NativeMethods.INPUT> inputs)
    {
        var batch = inputs.ToArray();
        // Goes through the shared sender, so these events keep their order with any other injected
        // input.
        uint sent = InjectedInputOrder.Send(batch);
        // The error is read only for a partly refused batch; a full send reports zero.
        LastSendInputError = (int)sent == batch.Length ? 0 : Marshal.GetLastWin32Error();
        return sent == (uint)batch.Length;
    }

    internal static ForegroundLayoutContext CaptureForegroundLayout()
    {
        var topLevelWindow = NativeMethods.GetForegroundWindow();
        if (topLevelWindow == nint.Zero) return default;

        uint topLevelThread = NativeMethods.GetWindowThreadProcessId(topLevelWindow, out _);
        if (topLevelThread == 0) return default;

        nint targetWindow = topLevelWindow;
        uint targetThread = topLevelThread;
        var info = new NativeMethods.GUITHREADINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        // The focused child window is preferred, because the layout and messages belong to the
        // window that has focus.
        if (NativeMethods.GetGUIThreadInfo(topLevelThread, ref info) && info.hwndFocus != nint.Zero)
        {
            targetWindow = info.hwndFocus;
            targetThread = NativeMethods.GetWindowThreadProcessId(targetWindow, out _);
        }

        nint layout = NativeMethods.GetKeyboardLayout(targetThread);
        // The low ten bits of the language id give the primary language, and 0x09 is English
        // whatever the region.
        bool isEnglish = (GetLanguageId(layout) & 0x03FF) == 0x0009;
        return new ForegroundLayoutContext(targetWindow, topLevelWindow, layout, isEnglish);
    }

    /// <summary>
    /// Set on the calling thread while key input is processed in place: the editor
    /// is then not read through automation, and the layout is not restored after
    /// an edit.
    /// </summary>
    public bool WithoutAutomation { get => t_withoutAutomation; set => t_withoutAutomation = value; }

    [ThreadStatic] private static bool t_withoutAutomation;

    private static void RestoreForegroundLayoutNowOrLater(ForegroundLayoutContext context)
    {
        // The user is typing while key input is processed in place.  Leave the
        // layout to the typing pipeline's own observation, which already knows
        // what counts as application state and what the user did.
        if (t_withoutAutomation)
        {
            DiagnosticLog.Write(
                "Replace",
                $"Layout after the edit left to the typing pipeline's watch (layout was 0x{context.KeyboardLayout.ToInt64():X8}).");
            return;
        }

        RestoreForegroundLayout(context);
    }

    private static void RestoreForegroundLayout(ForegroundLayoutContext context)
    {
        // A short wait first, so a layout switch that is still pending is seen before deciding.
        Thread.Sleep(25);

        uint currentThread = NativeMethods.GetWindowThreadProcessId(context.TargetWindow, out _);
        // A layout that did not change is left alone, so no request is posted.
        if (currentThread != 0 && NativeMethods.GetKeyboardLayout(currentThread) == context.KeyboardLayout)
        {
            DiagnosticLog.Write("Replace", $"Layout check after the edit: still 0x{context.KeyboardLayout.ToInt64():X8}; nothing restored.");
            return;
        }

        DiagnosticLog.Write(
            "Replace",
            $"Layout check after the edit: the editor switched to 0x" +
            $"{(currentThread != 0 ? NativeMethods.GetKeyboardLayout(currentThread).ToInt64() : 0):X8}; restoring 0x{context.KeyboardLayout.ToInt64():X8}.");
        RequestLayout(context, context.KeyboardLayout);
    }

    /// <summary>
    /// Asks the focused window of <paramref name="context"/> to switch to <paramref name="keyboardLayout"/>.
    /// </summary>
    internal static void RequestLayout(ForegroundLayoutContext context, nint keyboardLayout)
    {
        NativeMethods.PostMessage(
            context.TargetWindow,
            NativeMethods.WmInputlangchangerequest,
            nint.Zero,
            keyboardLayout);
        // The top-level window also gets the request when focus is in a child window, since either
        // can hold the layout.
        if (context.TopLevelWindow != context.TargetWindow)
        {
            NativeMethods.PostMessage(
                context.TopLevelWindow,
                NativeMethods.WmInputlangchangerequest,
                nint.Zero,
                keyboardLayout);
        }
    }

    /// <summary>
    /// The low word of the layout handle is its language id.
    /// </summary>
    private static ushort GetLanguageId(nint keyboardLayout) => unchecked((ushort)keyboardLayout.ToInt64());

    /// <summary>
    /// Records the outcome of the most recent paragraph read.
    /// </summary>
    public string LastParagraphCaptureDiagnostic { get; private set; } = string.Empty;

    /// <summary>
    /// Records the outcome of the most recent focus restore.
    /// </summary>
    public string LastFocusRestoreDiagnostic { get; private set; } = string.Empty;

    public string LastReplacementSource { get; private set; } = string.Empty;

    public string LastReplacementTarget { get; private set; } = string.Empty;

    private static bool TrySelectPreviousText(string source)
        => SelectPreviousText(source) == PreviousTextSelection.Selected;

    /// <summary>
    /// Selects the characters directly before the caret, with the outcome
    /// separated into kinds because they need opposite treatment.
    ///
    /// <paramref name="precedingText"/> is the rest of the typed text, and is
    /// what decides whether a short answer is a reordering at all or a read that
    /// lags behind: typed-ahead characters are part of what the read reports but
    /// not of the source.
    /// </summary>
    private static PreviousTextSelection SelectPreviousText(
        string source,
        string precedingText = "",
        bool useKeyBuffer = false,
        bool editorMustConfirm = false)
    {
        // With the key buffer in use the editor is never read, so the caller falls back to
        // backspaces counted from the source length.
        if (useKeyBuffer)
        {
            DiagnosticLog.Write("Replace", $"Using the key buffer for '{source}'; the editor text is not read.");
            return PreviousTextSelection.Unreadable;
        }
        for (int attempt = 1; ; attempt++)
        {
            // The capabilities are looked up on every attempt, because Classify can record painted
            // order while the loop is running.
            var capabilities = EditorCapabilityStore.For(CurrentEditorKey());
            var result = ResolveInPaintedOrderEditor(
                SelectPreviousTextOnce(source, precedingText), capabilities.PaintedOrder);
            DiagnosticLog.Write("Replace", $"Select previous text attempt {attempt}: source='{source}' preceding='{precedingText}' result={result}{(capabilities.PaintedOrder ? " (this editor paints out of order, so a lagging read is not trusted)" : string.Empty)}.");
            // Only Mismatch and Lagging are read again, within four attempts, and never for an
            // editor whose store says retries do not converge.
            if (!ShouldReadAgain(result, attempt, capabilities.ShouldRetryOffsetReads)) return result;
            // Closing the selection before a retry lets the next read start from the caret; if
            // that close moved the caret and the editor must confirm, the read stops here.
            var refusal = ResolveAfterClosingSelection(CollapseSelection(), editorMustConfirm);
            if (refusal is { } refused)
            {
                DiagnosticLog.Write("Replace", $"Stopped reading '{source}': closing the selection moved the caret, so its position is no longer known.");
                return refused;
            }
            // The short pause gives a lagging editor time to catch up with the typed text.
            Thread.Sleep(PreviousTextSelectionRetryDelayMs);
        }
    }

    private static PreviousTextSelection SelectPreviousTextOnce(string source, string precedingText)
    {
        int sourceLength = source.Length;
        TextPattern? textPattern;
        TextPatternRange range;
        try
        {
            var focusedElement = AutomationElement.FocusedElement;
            if (focusedElement is null ||
                !focusedElement.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObject) ||
                textPatternObject is not TextPattern focusedTextPattern)
            {
                return PreviousTextSelection.Unreadable;
            }

            var selections = focusedTextPattern.GetSelection();
            if (selections.Length != 1) return PreviousTextSelection.Unreadable;
            textPattern = focusedTextPattern;
            range = selections[0];
        }
        catch (ElementNotAvailableException)
        {
            return PreviousTextSelection.Unreadable;
        }
        catch (InvalidOperationException)
        {
            return PreviousTextSelection.Unreadable;
        }
        catch (COMException x)
        {
            DiagnosticLog.Write("Replace", $"The editor could not be read: COM error 0x{x.HResult:X8} ({DescribeCallContext()}).");
            DiagnosticLog.Journal?.Incident(
                $"com:0x{x.HResult:X8}",
                "UI Automation call failed: reading the editor before a replacement",
                "hresult", $"0x{x.HResult:X8}",
                "where", DescribeCallContext(),
                "thread", $"{Environment.CurrentManagedThreadId} '{System.Threading.Thread.CurrentThread.Name}' {System.Threading.Thread.CurrentThread.GetApartmentState()}");
            return PreviousTextSelection.Unreadable;
        }

        try
        {
            // The caret's own range, not the enclosing line.
            var caret = range.Clone();
            caret.MoveEndpointByRange(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End);
            // Moves the start back one character more than the source length, so the read also
            // shows the character before the source; a word that begins the text moves only as far
            // as the text goes.
            int unitsMoved = caret.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -(sourceLength + 1));

            string actual = caret.GetText(-1);
            DiagnosticLog.Write("Replace", $"  editor text before caret='{actual}' (moved {-unitsMoved} of {sourceLength + 1}).");
            // Fewer characters than the source exist before the caret, so this read cannot hold
            // the whole source; it can only be classified as lagging or contradicting.
            if (-unitsMoved < sourceLength)
                return Classify(actual, source, precedingText);

            var actualTail = actual;
            // Trims the extra leading characters one at a time, at most three, until the tail
            // equals the source; the usual case needs one step, for the boundary character read
            // above.
            for (int extend = 0; !MatchesPhysicalSourceText(actualTail, source) && extend < 3; extend++)
            {
                // A start endpoint that will not move forward means the range cannot be narrowed
                // down to the source.
                if (caret.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, 1) != 1)
                    return EndsWithSource(actual, source) ? PreviousTextSelection.ConfirmedNotSelectable : PreviousTextSelection.Mismatch;
                actualTail = caret.GetText(-1);
            }
            if (!MatchesPhysicalSourceText(actualTail, source) && EndsWithSource(actual, source))
                // Some hosts give this answer permanently:
                // the TextPattern exists, answers with complete text, accepts the
                // offset arithmetic, and then refuses the final select. Treating
                // it as an ordinary mismatch taught later words that this host
                // could not be helped, even though the word just refused was
                // already visible at the caret.
                return PreviousTextSelection.ConfirmedNotSelectable;
            // Searching the text is tried only after the offset arithmetic failed to isolate the
            // source.
            if (!MatchesPhysicalSourceText(actualTail, source)
                && TrySelectByFindText(textPattern, range, source))
            {
                var found = WaitForSelectedText(textPattern, source);
                // Found text counts only once the editor reports it as the selection; otherwise
                // the find selected something else.
                return found ? PreviousTextSelection.Selected : PreviousTextSelection.Mismatch;
            }
            if (!MatchesPhysicalSourceText(actualTail, source))
                return Classify(actual, source, precedingText);

            // Normalize ScintillaNET-style anchor/caret orientation to the same
            // physical order every other replacement path uses.
            caret.Select();
            Selection.MarkOpen();
            // The editor has to report the selection before it counts as Selected; an unconfirmed
            // select is treated as a mismatch.
            bool confirmed = WaitForSelectedText(textPattern, source);
            EditorCapabilityStore.Observe(
                CurrentEditorKey(),
                known => known with { TextPattern = true, OffsetsAreStored = true, ConfirmsSelection = known.ConfirmsSelection || confirmed },
                confirmed
                    ? "a range built from character offsets selected the word and the editor confirmed the selection"
                    : "a range built from character offsets selected the word; the selection was not confirmed",
                source);
            return confirmed ? PreviousTextSelection.Selected : PreviousTextSelection.Mismatch;
        }
        catch (ElementNotAvailableException)
        {
            // Any failure after the read began is a mismatch rather than unreadable, because a
            // selection may already have been made.
            return PreviousTextSelection.Mismatch;
        }
        catch (InvalidOperationException)
        {
            return PreviousTextSelection.Mismatch;
        }
        catch (COMException x)
        {
            DiagnosticLog.Write("Replace", $"The editor's text could not be confirmed: COM error 0x{x.HResult:X8} ({DescribeCallContext()}).");
            DiagnosticLog.Journal?.Incident(
                $"com:0x{x.HResult:X8}",
                "UI Automation call failed: confirming the editor text",
                "hresult", $"0x{x.HResult:X8}",
                "where", DescribeCallContext(),
                "thread", $"{Environment.CurrentManagedThreadId} '{System.Threading.Thread.CurrentThread.Name}' {System.Threading.Thread.CurrentThread.GetApartmentState()}");
            return PreviousTextSelection.Mismatch;
        }
    }

    /// <summary>
    /// Tells a read that lags behind the typed text from one that contradicts
    /// it: a lagging read may be read again, a contradicting one may not.
    /// </summary>
    internal static PreviousTextSelection Classify(string textBeforeCaret, string source, string precedingText)
    {
        if (IsVisuallyReordered(textBeforeCaret, source, precedingText))
        {
            // The text is real; the arithmetic from its offsets is what cannot
            // be trusted.
            DiagnosticLog.Write("Replace", $"  the editor returned '{textBeforeCaret}' in painted order, not stored order: offsets cannot be trusted here.");
            EditorCapabilityStore.Observe(
                CurrentEditorKey(),
                known => known with { PaintedOrder = true, OffsetsAreStored = false },
                "the text before the caret was returned in painted order, not stored order",
                source,
                textBeforeCaret);
            // Painted order is recorded for the editor and the read is treated as contradicting,
            // since retrying cannot fix it.
            return PreviousTextSelection.Mismatch;
        }
        // A read that is neither reordered nor behind simply contradicts the source.
        if (!IsLaggingBehind(textBeforeCaret, source, precedingText)) return PreviousTextSelection.Mismatch;
        return PreviousTextSelection.Lagging;
    }

    internal static bool IsLaggingBehind(string textBeforeCaret, string source, string precedingText = "")
    {
        // Tries the longest proper prefix of the source first; dropped is the length of the prefix
        // the read may already hold. For example, with source "abc" and the read "x ab", the
        // prefix "ab" matches and is preceded by a space.
        for (int dropped = source.Length - 1; dropped >= 0; dropped--)
        {
            var probe = source[..dropped];
            if (textBeforeCaret.EndsWith(probe, StringComparison.OrdinalIgnoreCase))
            {
                var precedingTyped = textBeforeCaret[..^dropped];
                // The read holds a beginning of the source only when what comes
                // before it is a boundary: nothing, whitespace, a direction
                // control, or the rest of the typed text.
                if (precedingTyped.Length == 0
                    || char.IsWhiteSpace(precedingTyped[^1])
                    || BidiControlCharacters.IsDirectionControl(precedingTyped[^1])
                    || dropped == 0 && BidiControlCharacters.EndsWithPrecedingText(precedingTyped, precedingText))
                    return true;
            }
        }
        return false;
    }

    /// <remarks>
    /// The read is already contradicting the source, so resending a "lagging"
    /// count is the same exact-selection-to-replacement misfire its
    /// refusal prevents elsewhere.
    /// </remarks>
    internal static PreviousTextSelection ResolveInPaintedOrderEditor(
        PreviousTextSelection selection, bool editorPaintsOutOfOrder)
        => editorPaintsOutOfOrder && selection == PreviousTextSelection.Lagging
            ? PreviousTextSelection.Mismatch
            : selection;

    /// <remarks>
    /// Acting when a host declines to confirm.
    /// </remarks>
    internal static bool AllowsBlindBackspaces(PreviousTextSelection selection)
        => selection is PreviousTextSelection.Unreadable
            or PreviousTextSelection.ConfirmedNotSelectable
            or PreviousTextSelection.Lagging;

    /// <summary>
    /// Paths that must see either an exact confirmed selection or a host which
    /// can have its text selected mechanically. A read answer that is stale or
    /// delimited may prove the visible host changed, but it is not authority to
    /// delete pre-existing user text.
    /// </summary>
    internal static bool AllowsBlindBackspaces(
        PreviousTextSelection selection, bool editorMustConfirm)
        => !editorMustConfirm && AllowsBlindBackspaces(selection);

    /// <summary>
    /// Whether a read is tried again: only a mismatched or lagging one, and only
    /// within the attempt limit.
    /// </summary>
    internal static bool ShouldReadAgain(PreviousTextSelection result, int attempt)
        => ShouldReadAgain(result, attempt, retriesAreWorthwhile: true);

    /// <remarks>
    /// An editor whose reads do not converge answers the same on every attempt,
    /// so <paramref name="retriesAreWorthwhile"/> lets it skip the back-offs.
    /// </remarks>
    internal static bool ShouldReadAgain(
        PreviousTextSelection result, int attempt, bool retriesAreWorthwhile)
        => retriesAreWorthwhile
            && result is PreviousTextSelection.Mismatch or PreviousTextSelection.Lagging
            && attempt < PreviousTextSelectionAttempts;

    /// <summary>
    /// Decides what becomes of a read when closing the selection it made
    /// (<see cref="SelectionGuard"/>) moved the caret away from where the word
    /// was placed — the refusal that makes sure this cannot backspace from the
    /// wrong place.
    /// </summary>
    /// <returns>
    /// <c>null</c> to read again; the refusal when the editor must confirm the
    /// text, since deleting from wherever the close left the caret removes the
    /// wrong characters.
    /// </returns>
    internal static PreviousTextSelection? ResolveAfterClosingSelection(bool caretMoved, bool editorMustConfirm)
        => caretMoved && editorMustConfirm ? PreviousTextSelection.Mismatch : null;

    /// <remarks>
    /// The case where the editor has the source in its text but
    /// reports it out of reading order — the text before the caret comes back as
    /// the corrected word, then what was actually typed. No number of retries
    /// produces a matching read.
    /// </remarks>
    internal static bool IsVisuallyReordered(string textBeforeCaret, string source, string precedingText)
    {
        // Reordering can only be shown when there is a source, typed text before it and a read.
        if (source.Length == 0 || precedingText.Length == 0 || textBeforeCaret.Length == 0)
            return false;
        if (EndsWithSource(textBeforeCaret, source)) return false;

        int corrected = textBeforeCaret.LastIndexOf(precedingText, StringComparison.Ordinal);
        // A corrected word found at index 0 leaves nothing in front of it that could hold the
        // typed characters.
        if (corrected <= 0) return false;

        // The read counts as reordered when characters of the source appear before the corrected
        // word, not after it.
        return textBeforeCaret[..corrected].Any(source.Contains);
    }

    internal static bool EndsWithSource(string textBeforeCaret, string source)
    {
        return source.Length > 0
            && textBeforeCaret.Length >= source.Length
            && MatchesPhysicalSourceText(textBeforeCaret[^source.Length..], source);
    }

    private static bool TrySelectCurrentParagraphPrefix(string source, out string paragraphPrefix)
        => TryGetCurrentParagraphPrefix(source, out paragraphPrefix, selectRange: true);

    private static bool TryGetCurrentParagraphRange(
        out TextPattern? textPattern,
        out TextPatternRange? range,
        out string paragraphText)
        => TryGetCurrentParagraphRange(out textPattern, out range, out paragraphText, out _);

    private static bool TryGetCurrentParagraphRange(
        out TextPattern? textPattern,
        out TextPatternRange? range,
        out string paragraphText,
        out string diagnostic)
    {
        textPattern = null;
        range = null;
        paragraphText = string.Empty;
        diagnostic = string.Empty;
        var focusedElement = AutomationElement.FocusedElement;
        if (focusedElement is null)
        {
            diagnostic = "No focused UI Automation element";
            return false;
        }
        if (!focusedElement.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObject) ||
            textPatternObject is not TextPattern focusedTextPattern)
        {
            diagnostic = $"Focused {focusedElement.Current.ControlType.ProgrammaticName} does not support TextPattern";
            return false;
        }

        var selections = focusedTextPattern.GetSelection();
        if (selections.Length != 1)
        {
            diagnostic = $"Expected one caret range but found {selections.Length}";
            return false;
        }

        // The paragraph is read only from a bare caret; a selection would put its expansion
        // somewhere the caret is not.
        if (selections[0].CompareEndpoints(TextPatternRangeEndpoint.Start, selections[0], TextPatternRangeEndpoint.End) != 0)
        {
            diagnostic = "The active text range is a selection, not a caret";
            return false;
        }

        // The caret's own paragraph, never the document containing it.
        var candidate = selections[0].Clone();
        candidate.ExpandToEnclosingUnit(TextUnit.Paragraph);
        var candidateText = candidate.GetText(-1);
        // Some controls include the paragraph delimiter in the Paragraph unit.
        // Remove only those delimiters from the end of the range.
        while (candidateText.EndsWith('\r') || candidateText.EndsWith('\n'))
        {
            // When the end will not move back by exactly one character, the delimiter cannot be
            // trimmed off and the read is abandoned.
            if (candidate.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, -1) != -1)
                return false;
            candidateText = candidate.GetText(-1);
        }

        textPattern = focusedTextPattern;
        range = candidate;
        paragraphText = candidateText;
        diagnostic = paragraphText.Length == 0 ? "The current paragraph is empty" : "Current paragraph captured";
        return paragraphText.Length > 0;
    }

    private static bool TryGetCurrentEditableRange(
        out TextPattern? textPattern,
        out TextPatternRange? range,
        out string editableText)
    {
        textPattern = null;
        range = null;
        editableText = string.Empty;

        var focusedElement = AutomationElement.FocusedElement;
        if (focusedElement is null ||
            !focusedElement.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObject) ||
            textPatternObject is not TextPattern focusedTextPattern)
        {
            return false;
        }

        var selections = focusedTextPattern.GetSelection();
        // The document range is used only while the editor shows a bare caret, never a selection.
        if (selections.Length != 1 ||
            selections[0].CompareEndpoints(TextPatternRangeEndpoint.Start, selections[0], TextPatternRangeEndpoint.End) != 0)
        {
            return false;
        }

        var candidate = focusedTextPattern.DocumentRange.Clone();
        var candidateText = candidate.GetText(-1);
        // An editor holding only whitespace gives nothing to work on, so it is reported as
        // unreadable.
        if (string.IsNullOrWhiteSpace(candidateText)) return false;

        textPattern = focusedTextPattern;
        range = candidate;
        editableText = candidateText;
        return true;
    }

    /// <summary>
    /// Which thread made the automation call and whether it arrived inside a
    /// <c>SendMessage</c> — the two things that decide a remote provider on
    /// whether it may call back.
    /// </summary>
    private static string DescribeCallContext()
    {
        var thread = System.Threading.Thread.CurrentThread;
        return $"thread='{thread.Name ?? "unnamed"}' apartment={thread.GetApartmentState()} inSendMessage=0x{NativeMethods.InSendMessageEx(nint.Zero):X}";
    }

    private static bool TryGetCurrentParagraphPrefix(
        string source,
        out string paragraphPrefix,
        bool selectRange,
        ParagraphReadTrace? trace = null)
    {
        paragraphPrefix = string.Empty;
        // Null when the call failed before reaching an element, so the caught
        // exceptions below only release what was actually acquired.
        AutomationElement? element = null;
        TextPattern? pattern = null;
        TextPatternRange? range = null;
        try
        {
            var focusedElement = AutomationElement.FocusedElement;
            element = focusedElement;
            if (focusedElement is null)
            {
                trace?.Fail("no-focused-element");
                return false;
            }

            if (!focusedElement.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObject) ||
                textPatternObject is not TextPattern textPattern)
            {
                trace?.Fail("no-text-pattern");
                return false;
            }
            pattern = textPattern;

            var selections = textPattern.GetSelection();
            if (selections.Length != 1)
            {
                trace?.Fail($"selection-count={selections.Length}");
                return false;
            }
            range = selections[0];

            // A non-empty one-character read shows that the range covers text, which makes it a
            // selection rather than a caret.
            if (selections[0].GetText(1).Length != 0)
            {
                trace?.Fail("selection-is-not-a-caret");
                return false;
            }

            // The caret's paragraph, cut off at the caret.
            var prefixRange = selections[0].Clone();
            prefixRange.ExpandToEnclosingUnit(TextUnit.Paragraph);
            // Cutting the paragraph off at the caret drops any text after it, so the prefix ends
            // exactly where typing ended.
            prefixRange.MoveEndpointByRange(
                TextPatternRangeEndpoint.End, selections[0], TextPatternRangeEndpoint.Start);
            paragraphPrefix = prefixRange.GetText(-1);
            trace?.Answered(paragraphPrefix);

            // The prefix has to end with the source, or a replacement built from it would rewrite
            // the wrong text.
            if (paragraphPrefix.Length < source.Length ||
                !MatchesPhysicalSourceText(paragraphPrefix[^source.Length..], source))
            {
                trace?.Fail("answer-does-not-end-with-the-requested-source");
                paragraphPrefix = string.Empty;
                return false;
            }

            if (selectRange)
            {
                prefixRange.Select();
                Selection.MarkOpen();
                // A select the editor does not report leaves the prefix unconfirmed, and the empty
                // answer stops the caller from relying on it.
                if (!WaitForSelectedText(textPattern, paragraphPrefix))
                {
                    paragraphPrefix = string.Empty;
                    return false;
                }
            }
            trace?.Succeed();
            return true;
        }
        catch (ElementNotAvailableException)
        {
            trace?.Fail($"exception:{nameof(ElementNotAvailableException)}");
            paragraphPrefix = string.Empty;
            return false;
        }
        catch (InvalidOperationException)
        {
            trace?.Fail($"exception:{nameof(InvalidOperationException)}");
            paragraphPrefix = string.Empty;
            return false;
        }
        catch (COMException x)
        {
            trace?.Fail($"exception:COM 0x{x.HResult:X8}");
            // A provider can throw a failure HRESULT from a COM call; the read
            // then fails inside the word's window, and this is otherwise the
            // only record of why.
            DiagnosticLog.Write("Replace", $"The editor's text could not be read: COM error 0x{x.HResult:X8} ({DescribeCallContext()}).");
            // Kept in the journal too.
            DiagnosticLog.Journal?.Incident(
                $"com:0x{x.HResult:X8}",
                "UI Automation call failed: reading the editor text",
                "hresult", $"0x{x.HResult:X8}",
                "where", DescribeCallContext(),
                "thread", $"{Environment.CurrentManagedThreadId} '{System.Threading.Thread.CurrentThread.Name}' {System.Threading.Thread.CurrentThread.GetApartmentState()}");
            paragraphPrefix = string.Empty;
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the trace always records how far
            // the read got.
            trace?.Finish(element, pattern, range);
        }
    }

    /// <remarks>
    /// The replacement machinery opens and closes this selection mid-edit, so
    /// whether one is open at all has to be answered by the injector rather than
    /// guessed at from the call site.
    /// </remarks>
    public bool HasOpenSelection => Selection.IsOpen;

    public bool CollapseOpenSelection(bool preferKeyboard = false)
        => CollapseSelection(preferKeyboard);

    /// <summary>
    /// Logs why a replacement was abandoned and reports that the editor's
    /// text is not trustworthy for this word.
    /// </summary>
    private bool RefuseReplacement(string source, string reason)
    {
        LastReplacementContradictedEditor = true;
        DiagnosticLog.Write("Replace", $"Refused to replace '{source}': {reason}.");
        CollapseSelection();
        return false;
    }

    private static bool CollapseSelection(bool preferKeyboard = false)
    {
        // Only after an exact selection was made: this collapse is what turns
        // "the source is selected" into "the caret is somewhere unknown", and
        // claiming knowledge it does not carry is how the reading cursor was
        // once deleted instead of the source.
        if (!Selection.IsOpen) return false;
        // True means the keyboard fallback was used, so the caret position is no longer certain.
        bool collapsed = Selection.Close(preferKeyboard);
        DiagnosticLog.Write(
            "Replace",
            collapsed
                ? "Closed the selection with the Right arrow; the caret position is no longer certain."
                : "Closed the selection made for the replacement; the caret is where it was.");
        return collapsed;
    }

    /// <summary>
    /// Collapses the selection to its end through UI Automation.
    /// </summary>
    /// <returns>
    /// <c>true</c> once the editor reports an empty selection.
    /// </returns>
    private static bool TryCollapseSelectionThroughAutomation()
    {
        try
        {
            var focusedElement = AutomationElement.FocusedElement;
            if (focusedElement is null ||
                !focusedElement.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObject) ||
                textPatternObject is not TextPattern textPattern)
            {
                return false;
            }

            var selections = textPattern.GetSelection();
            if (selections.Length != 1) return false;
            // An empty selection is already collapsed, so there is nothing to send.
            if (selections[0].GetText(-1).Length == 0) return true;

            var caret = selections[0].Clone();
            // Moving the start onto the end keeps the caret at the far side of the selection,
            // where the keyboard's Right arrow would put it.
            caret.MoveEndpointByRange(TextPatternRangeEndpoint.Start, caret, TextPatternRangeEndpoint.End);
            caret.Select();
            var after = textPattern.GetSelection();
            // Success only when the editor reads back a single empty selection.
            return after.Length == 1 && after[0].GetText(-1).Length == 0;
        }
        catch (Exception x) when (x is ElementNotAvailableException or InvalidOperationException or COMException)
        {
            return false;
        }
    }

    private static void SendCollapseKey()
    {
        // The result is not checked; the guard decides what follows from this collapse.
        InjectedInputOrder.Send(new[]
        {
            CreateKeyInput(VkRight, '\0', 0),
            CreateKeyInput(VkRight, '\0', NativeMethods.KeyeventfKeyup)
        });
    }

    /// <returns>
    /// <c>false</c> when the selection does not hold the expected text within the
    /// settle period — in that case it is collapsed again, since a selection that
    /// does not equal the source cannot safely be given a replacement.
    /// </returns>
    private static bool WaitForSelectedText(TextPattern textPattern, string expectedText)
    {
        // Checks the selection five times, 5 ms apart, so a provider gets about 25 ms to report
        // the new selection.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            var selections = textPattern.GetSelection();
            if (selections.Length == 1 &&
                MatchesPhysicalSourceText(selections[0].GetText(-1), expectedText))
            {
                return true;
            }

            Thread.Sleep(5);
        }

        // Collapse the selection to its end before abstaining.
        var restored = textPattern.GetSelection();
        if (restored.Length == 1)
        {
            var collapsedRange = restored[0].Clone();
            // The range is collapsed onto its own end so that a selection which failed to confirm
            // leaves no text selected.
            collapsedRange.MoveEndpointByRange(TextPatternRangeEndpoint.Start, collapsedRange,
                TextPatternRangeEndpoint.End);
            collapsedRange.Select();
        }
        return false;
    }

    /// <summary>
    /// Exact code-point comparison, with a case-insensitive fallback for editors
    /// whose autocorrect changes a word's letter case, as Microsoft Word's
    /// AutoCorrect turns <c>eH</c> into <c>EH</c>. The fallback is allowed only
    /// for ASCII letters of identical length.
    /// </summary>
    private static bool MatchesPhysicalSourceText(string actualText, string expectedText)
        => string.Equals(actualText, expectedText, StringComparison.Ordinal)
           || actualText.Length == expectedText.Length
           && expectedText.All(character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
           && string.Equals(actualText, expectedText, StringComparison.OrdinalIgnoreCase);

    /// <remarks>
    /// This is sent to the editing control rather than through UIA: the UIA
    /// peers some frameworks expose advertise ValuePattern on an Edit but refuse
    /// SetValue — the call "succeeds" and the document is untouched — whereas
    /// EM_REPLACESEL is honoured verbatim by native edit controls. The class
    /// check keeps the message away from anything that is not an edit control.
    /// </remarks>
    private static bool TryReplaceSelectedText(nint targetWindow, string replacement)
    {
        if (targetWindow == nint.Zero) return false;

        var className = new StringBuilder(256);
        int length = NativeMethods.GetClassName(targetWindow, className, className.Capacity);
        // The window class has to contain "Edit" before the message is sent; other windows get the
        // typed characters instead.
        if (length == 0 ||
            !className.ToString().Contains("Edit", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The first argument 1 makes the replacement undoable; the return value of the message is
        // not checked, so success here only means the message was sent.
        NativeMethods.SendMessage(targetWindow, EmReplaceSelection, new nint(1), replacement);
        return true;
    }

    private static void AddControlShiftShortcut(ICollection<NativeMethods.INPUT> inputs, char shiftScanCode)
    {
        inputs.Add(CreateKeyInput(VkControl, '\0', 0));
        // Shift goes by scan code, so the side of the Shift key is the one given.
        inputs.Add(CreateKeyInput(0, shiftScanCode, NativeMethods.KeyeventfScancode));
        inputs.Add(CreateKeyInput(0, shiftScanCode, NativeMethods.KeyeventfScancode | NativeMethods.KeyeventfKeyup));
        inputs.Add(CreateKeyInput(VkControl, '\0', NativeMethods.KeyeventfKeyup));
    }

    private static void AddVirtualKeyPress(ICollection<NativeMethods.INPUT> inputs, ushort virtualKey)
    {
        inputs.Add(CreateKeyInput(virtualKey, '\0', 0));
        inputs.Add(CreateKeyInput(virtualKey, '\0', NativeMethods.KeyeventfKeyup));
    }

    private static void AddUnicodeCharacter(ICollection<NativeMethods.INPUT> inputs, char character)
    {
        inputs.Add(CreateKeyInput(0, character, NativeMethods.KeyeventfUnicode));
        inputs.Add(CreateKeyInput(0, character, NativeMethods.KeyeventfUnicode | NativeMethods.KeyeventfKeyup));
    }

    private static NativeMethods.INPUT CreateKeyInput(ushort virtualKey, char scanCode, uint flags)
    {
        return new NativeMethods.INPUT
        {
            type = NativeMethods.InputKeyboard,
            U = new NativeMethods.InputUnion
            {
                ki = new NativeMethods.KEYBDINPUT
                {
                    wVk = virtualKey,
                    wScan = scanCode,
                    dwFlags = flags,
                    time = 0,
                    dwExtraInfo = NativeMethods.SmartInputInjectedInputMarker
                }
            }
        };
    }

    public InputInjector() { }

    internal readonly record struct ForegroundLayoutContext(
        nint TargetWindow,
        nint TopLevelWindow,
        nint KeyboardLayout,
        bool IsEnglish);

    /// <summary>
    /// Outcome of looking for characters immediately before the caret.
    /// The kinds of non-selection need opposite responses: a failed UIA call is
    /// transient (<see cref="Unreadable"/>), a read that did not end with the
    /// source is either a different place (<see cref="Mismatch"/>) or a read
    /// that has not caught up yet (<see cref="Lagging"/>), and an editor that
    /// answers truthfully but refuses the last step of the select is an answer
    /// no retry revises (<see cref="ConfirmedNotSelectable"/>).
    /// <see cref="Mismatch"/> means not now, where <see cref="ConfirmedNotSelectable"/>
    /// means not on this host at all.
    /// </summary>
    internal enum PreviousTextSelection
    {
        Selected,
        Unreadable,
        Mismatch,
        ConfirmedNotSelectable,
        Lagging
    }
}
