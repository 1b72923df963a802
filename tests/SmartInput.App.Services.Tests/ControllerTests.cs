using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;
using SmartInput.Windows.Layouts;
using static SmartInput.Windows.Input.WindowsVirtualKeys;

namespace SmartInput.App.Services.Tests;

/// <summary>
/// The typing controller driven as the keyboard hook drives it, key event by key event, with the
/// shipped dictionaries; only Windows is stood in for: the injector, the foreground layout and the
/// editor worker, which each test drains by hand after a key as the real one would.
/// </summary>
public sealed class ControllerTests : IDisposable
{
    /// <summary>
    /// The cast needs unchecked because this value does not fit a 32-bit nint, and the size of nint
    /// is only known at run time.
    /// </summary>
    private static readonly InstalledKeyboardLayout EnglishUs = new(0x04090409, "00000409", ActiveLanguage.English, "US");
    private static readonly InstalledKeyboardLayout PersianStandard = new(unchecked((nint)0xF0A80429), "00050429", ActiveLanguage.Persian, "Persian (Standard)");

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("smartinput-controller-").FullName;
    private readonly Injector _injector = new();
    private readonly LayoutHost _layouts = new();
    private readonly Worker _worker = new();
    /// <summary>
    /// These are the keys the test holds down, and IsDown answers from them. Key updates the set
    /// only after the controller has seen the event.
    /// </summary>
    private readonly HashSet<int> _keysDown = [];
    private bool _capsLock;
    private TypingAssistantController? _controller;

    /// <summary>
    /// The text catalog is process-wide. English is set so that message and notice texts compare
    /// against English strings.
    /// </summary>
    public ControllerTests() => TextCatalog.Language = UiLanguage.English;

    public void Dispose()
    {
        // The gate, planner and comparison tests never build a controller, so this can be null.
        _controller?.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private TypingAssistantController Controller(Func<AppSettings, AppSettings>? adjust = null)
    {
        var settings = new AppSettings();
        _controller = new TypingAssistantController(adjust?.Invoke(settings) ?? settings, ConversionTests.Shipped(), _injector, _worker, null, _layouts)
        {
            CapsLockIsOn = () => _capsLock,
            KeyIsPhysicallyDown = IsDown,
        };
        // Focus arrives in a field; the worker reads it before the first key, as it does on Windows.
        _controller.HandleFocusChangeForTest();
        _worker.Drain();
        return _controller;
    }

    /// <summary>As Windows answers: the generic Shift, Control and Alt are down while either side is.</summary>
    private bool IsDown(int virtualKey) => virtualKey switch
    {
        VkShift => _keysDown.Contains(VkLShift) || _keysDown.Contains(VkRShift),
        VkControl => _keysDown.Contains(VkLControl) || _keysDown.Contains(VkRControl),
        VkMenu => _keysDown.Contains(VkLMenu) || _keysDown.Contains(VkRMenu),
        _ => _keysDown.Contains(virtualKey),
    };

    /// <summary>One key event as the hook sees it; the worker then catches up.</summary>
    private bool Key(int virtualKey, bool down)
    {
        // The controller sees the event before the set changes. While it handles a press, IsDown
        // still reports that key as up, and while it handles a release, as down.
        var swallowed = _controller!.HandleKeyForTest(new KeyboardEvent(virtualKey, down));
        if (down) _keysDown.Add(virtualKey); else _keysDown.Remove(virtualKey);
        // Editor work signalled by this event runs before the next key, so each key finds the
        // field already read.
        _worker.Drain();
        return swallowed;
    }

    /// <summary>Presses and releases a key; whether its press was swallowed.</summary>
    private bool Press(int virtualKey)
    {
        var swallowed = Key(virtualKey, true);
        // Only the press is returned: the release result is dropped.
        Key(virtualKey, false);
        return swallowed;
    }

    private void Type(string letters)
    {
        foreach (var letter in letters)
        {
            // Letter keys' virtual-key codes are the upper-case ASCII letters, so Type only works
            // for letters. Each key must pass through unswallowed.
            Assert.False(Press(char.ToUpperInvariant(letter)));
        }
    }

    /// <summary>
    /// Outputs are compared with bidi control characters removed, so the assertions hold whether or
    /// not any were added.
    /// </summary>
    private static string Plain(string text) => BidiControlCharacters.Remove(text);

    [Fact]
    public void A_word_typed_on_the_English_layout_is_replaced_by_its_Persian_with_the_space()
    {
        Controller();
        Type("sghl");
        // The space is swallowed because the replacement sends it as its trailing key.
        Assert.True(Press(VkSpace));

        var replacement = Assert.Single(_injector.Replacements);
        Assert.Equal(("sghl", "سلام", (ushort?)VkSpace), (replacement.Source, Plain(replacement.Target), replacement.TrailingKey));
    }

    [Fact]
    public void An_English_word_stays_as_typed()
    {
        Controller();
        Type("hello");
        Assert.False(Press(VkSpace));
        Assert.Empty(_injector.Replacements);
    }

    [Fact]
    public void Backspace_right_after_a_conversion_puts_back_what_was_typed()
    {
        Controller();
        Type("sghl");
        Press(VkSpace);

        Assert.True(Press(VkBack));
        var undo = _injector.Replacements[^1];
        // The undo swaps the Persian word and its space back for the keys typed and the space.
        Assert.Equal(("سلام ", "sghl "), (Plain(undo.Source), undo.Target));
        // The undo is spent: the next Backspace goes to the editor.
        Assert.False(Press(VkBack));
    }

    [Fact]
    public void The_Persian_hold_key_types_Persian_directly_and_its_release_ends_the_hold()
    {
        Controller(settings => settings with { Correction = settings.Correction with { PersianHoldKey = EnglishHoldKey.RightAlt } });

        Assert.True(Key(VkRMenu, true));
        Assert.True(Press('S'));
        Assert.Equal("س", Plain(Assert.Single(_injector.Sent)));
        // The release is swallowed too, since Windows never saw the press.
        Assert.True(Key(VkRMenu, false));

        Assert.False(Press('S'));
        Assert.Single(_injector.Sent);
    }

    [Fact]
    public void Caps_Lock_follows_its_setting()
    {
        // Switch to Persian: turning Caps Lock on asks the window in front for the Persian layout.
        Controller(settings => settings with { General = settings.General with { TypingMode = TypingMode.CapsLockSwitch, CapsLockBehavior = CapsLockBehavior.SwitchToPersian } });
        // This flag stands for the toggle state Windows reports. It is set before the press, so
        // the controller reads Caps Lock as on.
        _capsLock = true;
        Press(VkCapital);
        Assert.Equal([PersianStandard.Handle], _layouts.Requested);
        _controller!.Dispose();
        // The first controller switched the host to Persian. The second must start on English,
        // because keys typed under a Persian layout are left to Windows.
        _layouts.Active = EnglishUs.Handle;

        // Manual correction while on: with Caps Lock on the keys type Persian; off, they go on as typed.
        Controller(settings => settings with { General = settings.General with { TypingMode = TypingMode.CapsLockSwitch, CapsLockBehavior = CapsLockBehavior.ManualCorrectionWhileOn } });
        // Caps Lock is still on from above, so S types Persian at once.
        Assert.True(Press('S'));
        Assert.Equal("س", Plain(Assert.Single(_injector.Sent)));
        _capsLock = false;
        Press(VkCapital);
        Assert.False(Press('S'));
        Assert.Single(_injector.Sent);
    }

    [Fact]
    public void Caps_Lock_on_pauses_automatic_correction()
    {
        Controller();
        _capsLock = true;
        Type("sghl");
        Assert.False(Press(VkSpace));
        Assert.Empty(_injector.Replacements);
    }

    [Fact]
    public void A_protected_field_is_left_alone()
    {
        // This is set before Controller(), because the worker reads the field on the focus that
        // Controller() raises.
        _injector.Protected = true;
        Controller();
        Type("sghl");
        Assert.False(Press(VkSpace));
        Assert.Empty(_injector.Replacements);
    }

    [Fact]
    public void A_field_whose_protection_is_not_known_yet_is_left_alone()
    {
        Controller();
        // Focus moved and the worker has not read the new field yet.
        _controller!.HandleFocusChangeForTest();
        // Keys go straight to the controller without draining the worker, so the new field stays
        // unread. No releases are sent, and no key is recorded as down.
        foreach (var letter in "SGHL")
        {
            _controller.HandleKeyForTest(new KeyboardEvent(letter, true));
        }

        Assert.False(_controller.HandleKeyForTest(new KeyboardEvent(VkSpace, true)));
        Assert.Empty(_injector.Replacements);
    }

    [Fact]
    public async Task The_previous_word_command_restores_the_English_of_the_last_conversion_and_reports_it()
    {
        var controller = Controller();
        var editor = new ControlEditor();
        controller.PreviousWordOnHookAvailable = true;
        controller.ControlEditor = editor;
        controller.PreviousWordGestureForTest = new HotkeyGesture(0x0002 | 0x0001, VkSpace);
        RestoredEnglishWord? restored = null;
        controller.EnglishWordRestored += word => restored = word;
        Type("sghl");
        Press(VkSpace);

        Key(VkRControl, true);
        Key(VkLMenu, true);
        Assert.True(Press(VkSpace));
        // The event is raised off the hook thread. Awaiting here makes sure restored has been set
        // before the assertions run.
        await controller.PublishedEvents;

        // Shown is the Persian word with its space, and Other is the English it replaces.
        Assert.Equal(("سلام ", "sghl "), (Plain(editor.Shown!), editor.Other));
        Assert.Equal(("sghl", "سلام"), (restored!.Word, restored.Persian));
    }

    [Fact]
    public void The_previous_word_command_refuses_a_field_it_did_not_see_the_word_typed_in()
    {
        var controller = Controller();
        var editor = new ControlEditor();
        controller.PreviousWordOnHookAvailable = true;
        controller.ControlEditor = editor;
        controller.PreviousWordGestureForTest = new HotkeyGesture(0x0002 | 0x0001, VkSpace);
        string? notice = null;
        controller.PreviousWordCommandNotice += text => notice = text;
        Type("hello");
        // The word was typed while control 7 had focus. Focus now reports control 8.
        editor.Control = 8;

        Key(VkRControl, true);
        Key(VkLMenu, true);
        Assert.True(Press(VkSpace));
        controller.PublishedEvents.Wait();

        // The editor was never asked to replace anything.
        Assert.Null(editor.Shown);
        Assert.StartsWith("The word was not typed in the field that has focus now", notice);
    }

    [Fact]
    public async Task Add_selected_word_reads_the_selection_and_adds_it()
    {
        var controller = Controller();
        _injector.Selection = "فنوویار";
        var path = Path.Combine(_folder, "user-dictionary.json");
        // The user dictionary file lives in the test's temporary folder, so Dispose removes it.
        var lexicon = ConversionTests.Shipped(path);
        var dictionary = new UserDictionaryService(lexicon, entries => Core.Dictionaries.LexiconLoader.SaveUserDictionary(path, entries));

        var attempt = await controller.SelectionWorker.ReadAsync(controller.ReadExplicitSelection, TimeSpan.FromSeconds(5));
        Assert.Equal(ExplicitSelectionAttemptState.Completed, attempt.State);
        var added = ExplicitWordAddition.Add(attempt.Read.Text!, dictionary, new ManualConversionReviewService(Path.Combine(_folder, "review.json")));

        Assert.Equal(ExplicitAdditionOutcome.Added, added.Outcome);
        Assert.Contains(dictionary.GetAll(), entry => entry.Term == "فنوویار");
    }

    [Fact]
    public void A_selection_is_not_read_from_a_protected_field()
    {
        _injector.Protected = true;
        _injector.Selection = "secret";
        var read = Controller().ReadExplicitSelection();
        // The selection is there, but a protected field refuses the read before it is taken.
        Assert.False(read.IsRead);
        Assert.Equal(MessageText.Get(MessageKey.FieldProtected), read.Refusal);
    }

    [Fact]
    public void A_key_typed_while_a_command_holds_the_pipeline_goes_on_as_typed_and_still_counts_in_the_word()
    {
        var controller = Controller();
        Press(VkSpace);
        var swallowed = true;
        // The key is handled on another thread while the command runs. .Result blocks the command
        // until the key is handled, so a key handler that waited for the pipeline would hang here.
        controller.RunAsCommandForTest(() => swallowed = Task.Run(() => controller.HandleKeyForTest(new KeyboardEvent('S', true))).Result);
        Assert.False(swallowed);
        // Key() was bypassed for the press, so the worker is drained by hand.
        _worker.Drain();
        Key('S', false);

        Type("ghl");
        Assert.True(Press(VkSpace));
        // The S typed during the command counts, so the whole word "sghl" converts.
        Assert.Equal("سلام", Plain(Assert.Single(_injector.Replacements).Target));
    }

    [Fact]
    public void The_English_hold_key_keeps_the_word_English()
    {
        Controller(settings => settings with { Correction = settings.Correction with { EnglishHoldKey = EnglishHoldKey.LeftCtrl } });
        Assert.True(Key(VkLControl, true));
        Type("sghl");
        Assert.False(Press(VkSpace));
        Key(VkLControl, false);
        Assert.Empty(_injector.Replacements);
    }

    [Fact]
    public void With_the_default_settings_Left_Ctrl_reaches_the_editor_with_its_shortcut()
    {
        Controller();
        // With the default settings, Left Ctrl is not a hold key, so Ctrl+C passes through
        // untouched.
        Assert.False(Key(VkLControl, true));
        Assert.False(Press('C'));
        Key(VkLControl, false);
        Assert.Empty(_injector.Replayed);
        Assert.Empty(_injector.Sent);
    }

    [Fact]
    public void A_shortcut_with_another_modifier_under_a_bare_hold_press_is_handed_over()
    {
        Controller(settings => settings with { Correction = settings.Correction with { EnglishHoldKey = EnglishHoldKey.LeftCtrl } });
        Assert.True(Key(VkLControl, true));
        Assert.False(Key(VkLWin, true));
        // A second modifier under the held Ctrl makes this a shortcut. The swallowed Ctrl press is
        // replayed before E, so Windows gets the whole combination in order.
        Assert.True(Key('E', true));
        Assert.Equal([VkLControl, 'E'], _injector.Replayed.Select(key => key.VirtualKey));
        // The hold has ended: its release now goes to Windows, which saw its press.
        Assert.False(Key(VkLControl, false));
    }

    [Fact]
    public void After_a_click_a_word_converts_only_where_the_editor_shows_it_standing_alone()
    {
        Controller();
        Press(VkSpace);
        _controller!.HandleMouseClickForTest();
        _worker.Drain();
        // The caret may now sit inside a word: the guard refuses what the editor does not confirm.
        Type("sghl");
        // The prefix is null, so the text before the caret cannot be read and the word is refused.
        Assert.False(Press(VkSpace));
        Assert.Empty(_injector.Replacements);

        _controller.HandleMouseClickForTest();
        _worker.Drain();
        // The editor shows the typed word after a space, which confirms it stands alone.
        _injector.Prefix = "ok sghl";
        Type("sghl");
        Assert.True(Press(VkSpace));
        Assert.Equal("سلام", Plain(Assert.Single(_injector.Replacements).Target));
    }

    [Fact]
    public void The_left_Shift_drives_the_Shift_language_switch_when_it_is_the_trigger()
    {
        Controller(settings => settings with
        {
            General = settings.General with { TypingMode = TypingMode.ShiftSwitch, ShiftLanguageSwitchEnabled = true },
        });
        Key(VkRShift, true);
        // Only the left Shift is the trigger, so the right one requests nothing.
        Assert.Empty(_layouts.Requested);
        Key(VkRShift, false);
        Key(VkLShift, true);
        Assert.Equal([PersianStandard.Handle], _layouts.Requested);
    }

    [Fact]
    public void The_Shift_language_switch_types_Persian_under_its_trigger_and_shifted_forms_under_the_other_Shift()
    {
        Controller(settings => settings with
        {
            General = settings.General with { TypingMode = TypingMode.ShiftSwitch, ShiftLanguageSwitchEnabled = true },
        });
        Key(VkLShift, true);
        Assert.All("SGHL", letter => Assert.True(Press(letter)));
        Key(VkRShift, true);
        // H under both Shifts gives its shifted form, so the sent text is "سلام" followed by "آ".
        Press('H');
        Assert.Equal("سلامآ", Plain(string.Concat(_injector.Sent)));
    }

    [Fact]
    public void A_sentence_sign_is_judged_as_it_is_pressed()
    {
        Controller();
        // Shift and the slash key type '?'.
        Type("sghl");
        Key(VkLShift, true);
        Assert.True(Press(0xBF));
        Key(VkLShift, false);
        var replacement = Assert.Single(_injector.Replacements);
        Assert.Equal(("sghl", "سلام؟"), (replacement.Source, Plain(replacement.Target + replacement.TrailingText)));

        // No word is pending here: the sign alone is sent, in its Persian form.
        Press(VkSpace);
        Key(VkLShift, true);
        Assert.True(Press(0xBF));
        Key(VkLShift, false);
        Assert.Equal("؟", Plain(_injector.Sent[^1]));
    }

    [Fact]
    public void The_gate_answers_a_prefix_read_on_the_hook_thread_only_from_the_prepared_read()
    {
        var inner = new Injector { Prefix = "live sghl" };
        var onHook = true;
        var gate = new GatedInputInjector(inner, _ => { }, () => onHook,
            (out string prefix) => { prefix = "ok sghl"; return true; }, () => false, new object(), () => { }, () => { });

        // On the hook thread, only the prepared prefix answers, and only for a source it matches,
        // here ignoring ASCII case. The live prefix of the inner injector is never read.
        Assert.True(gate.TryGetCurrentParagraphPrefixText("SGHL", out var prefix));
        Assert.Equal("ok sghl", prefix);
        Assert.False(gate.TryGetCurrentParagraphPrefixText("other", out _));
        onHook = false;
        Assert.True(gate.TryGetCurrentParagraphPrefixText("sghl", out prefix));
        // Off the hook thread, the inner injector is read live.
        Assert.Equal("live sghl", prefix);
    }

    [Fact]
    public void The_gate_refuses_a_stale_editor_change_and_marks_a_made_one()
    {
        var inner = new Injector();
        var stale = true;
        var marked = 0;
        var gate = new GatedInputInjector(inner, _ => { }, () => false,
            (out string prefix) => { prefix = ""; return false; }, () => stale, new object(), () => marked++, () => { });

        // A stale change is refused before anything reaches the inner injector. A change that is
        // made is marked exactly once.
        Assert.False(gate.SendUnicodeText("a"));
        Assert.Empty(inner.Sent);
        stale = false;
        Assert.True(gate.SendUnicodeText("a"));
        Assert.Equal(["a"], inner.Sent);
        Assert.Equal(1, marked);
    }

    [Fact]
    public void Physical_text_ignores_only_the_case_of_ASCII_letters()
    {
        // Letters compare without regard to case, and a shorter text never equals a longer one.
        Assert.True(TypingAssistantController.PhysicalTextEquals("SGHL", "sghl"));
        Assert.False(TypingAssistantController.PhysicalTextEquals("SGH1", "sgh1"));
        Assert.False(TypingAssistantController.PhysicalTextEquals("sgh", "sghl"));
    }

    /// <summary>The editor worker, run by the test: a signal is remembered until the test drains it.</summary>
    private sealed class Worker : IEditorWorkScheduler
    {
        private Action? _drain;
        private bool _signaled;

        /// <summary>
        /// Time never advances by itself. A test moves it by setting this value.
        /// </summary>
        public long NowMilliseconds { get; set; } = 1000;

        /// <summary>
        /// The watchdog and the held-keys check are dropped, so neither ever runs in these tests.
        /// </summary>
        public void Start(Action drain, Action watchdog, Func<bool> keysHeld) => _drain = drain;

        public void Signal() => _signaled = true;

        public void Drain()
        {
            // A drain may signal again. Up to 8 passes let such follow-up work finish without
            // looping forever.
            for (var pass = 0; _signaled && pass < 8; pass++)
            {
                _signaled = false;
                _drain!();
            }
        }

        public void Dispose()
        {
        }
    }

    private sealed class LayoutHost : IKeyboardLayoutHost
    {
        public nint Active = EnglishUs.Handle;
        public IReadOnlyList<InstalledKeyboardLayout> Installed = [EnglishUs, PersianStandard];
        public readonly List<nint> Requested = [];

        public nint ForegroundLayout() => Active;

        public IReadOnlyList<InstalledKeyboardLayout> InstalledLayouts() => Installed;

        public bool RequestLayout(nint keyboardLayout)
        {
            Requested.Add(keyboardLayout);
            // The host then reports the requested layout as the foreground one, as if the window
            // had switched.
            Active = keyboardLayout;
            return true;
        }
    }

    private sealed class ControlEditor : IFocusedControlEditor
    {
        /// <summary>
        /// This is the control that has focus while the word is typed. Changing it makes focus
        /// report a different control.
        /// </summary>
        public long Control = 7;
        public string? Shown;
        public string? Other;

        public long FocusedControl() => Control;

        /// <summary>
        /// Every control counts as supported. The selection calls below throw, so a test that
        /// reaches them fails.
        /// </summary>
        public bool IsSupportedControl(long control) => true;

        public EditReplacementResult ReplaceSelection(long control, string expected, string replacement, out int selectionStart)
            => throw new NotSupportedException();

        public EditReplacementResult RestoreSelection(long control, int selectionStart, string written, string original)
            => throw new NotSupportedException();

        public EditReplacementResult ReplaceBeforeCaret(long control, string shown, string other)
        {
            (Shown, Other) = (shown, other);
            return new EditReplacementResult(EditReplacementOutcome.Replaced, "replaced");
        }
    }

    /// <summary>The editor in front, as the injector reaches it: it records what it is asked to send.</summary>
    private sealed class Injector : IInputInjector
    {
        public readonly List<(string Source, string Target, ushort? TrailingKey, string? TrailingText)> Replacements = [];
        public readonly List<string> Sent = [];
        public readonly List<KeyboardEvent> Replayed = [];
        public bool Protected;
        public string? Selection;
        public string? Prefix;

        public int LastSendInputError => 0;
        public bool LastReplacementStartedRightToLeftEmbedding => false;
        public string LastReplacementSource { get; private set; } = string.Empty;
        public string LastReplacementTarget { get; private set; } = string.Empty;
        public string LastParagraphCaptureDiagnostic => string.Empty;
        public string LastFocusRestoreDiagnostic => string.Empty;
        public Func<bool>? ShouldAbandonReplacement { get; set; }
        public bool ProtectPaymentFields { get; set; }
        public bool ProtectAddressBars { get; set; }
        public bool ProtectWebAddressFields { get; set; }
        public bool WithoutAutomation { get; set; }
        public bool HasOpenSelection => false;
        public bool InjectedInputAhead => false;

        public bool ReplacePreviousToken(string source, string replacement, ushort? trailingVirtualKey = null, bool setRightToLeft = false,
            string? trailingText = null, bool paragraphIsRightToLeft = false, bool startRightToLeftEmbedding = false,
            bool paragraphHasRightToLeftEmbedding = false, bool removeRightToLeftEmbedding = false, bool releaseActiveModifiers = false,
            bool requireExactSourceMatch = false, string precedingText = "", bool useKeyBuffer = false)
        {
            // The call always succeeds. Only the texts and the trailing key are recorded; the
            // other flags are dropped.
            Replacements.Add((source, replacement, trailingVirtualKey, trailingText));
            (LastReplacementSource, LastReplacementTarget) = (source, replacement);
            return true;
        }

        public bool SendUnicodeText(string text)
        {
            Sent.Add(text);
            return true;
        }

        public bool ReplayKeyEvents(IReadOnlyList<KeyboardEvent> keyEvents)
        {
            Replayed.AddRange(keyEvents);
            return true;
        }

        public bool TryGetSelectedText(out string selectedText)
        {
            selectedText = Selection ?? string.Empty;
            // A null selection reads as nothing selected. An empty string still counts as read.
            return Selection is not null;
        }

        public bool TryGetCurrentParagraphPrefixText(string source, out string paragraphPrefix)
        {
            // The source is ignored. A null prefix, the default, leaves the text before the caret
            // unreadable.
            paragraphPrefix = Prefix ?? string.Empty;
            return Prefix is not null;
        }

        public bool IsProtectedTechnicalField(out string checkedControlType)
        {
            checkedControlType = "Edit";
            return Protected;
        }

        /// <summary>
        /// The same identities are always returned, so every check sees one window and one element.
        /// </summary>
        public long GetForegroundTargetIdentity() => 1;
        public long GetForegroundWindowIdentity() => 1;
        public long GetFocusedElementIdentity() => 1;
        public bool CompleteRightToLeftEmbeddingAndSend(ushort trailingVirtualKey) => false;
        public bool SendKeyAndResetParagraphDirection(ushort? trailingVirtualKey) => false;
        public bool SendControlShortcutWithoutActiveModifiers(ushort key) => false;
        public bool ApplyParagraphDirection(bool rightToLeft) => false;
        public bool ReplaceSelectedText(string replacement) => false;
        public bool TryReplaceExactTextBeforeCaret(string expected, string replacement, Func<bool>? writeOverSelection = null) => false;
        public bool CollapseOpenSelection(bool preferKeyboard = false) => false;
        public bool IsSelectedTextUnchanged(string expectedText) => false;
        public bool TryGetCurrentEditableText(out string editableText) { editableText = string.Empty; return false; }
        public bool TrySelectCurrentEditableText(string expectedText) => false;
        public bool TryGetCurrentParagraphText(out string paragraphText) { paragraphText = string.Empty; return false; }
        public bool TrySelectCurrentParagraphText(string expectedText) => false;
        public bool TryReadParagraphPrefixWithTrace(out string paragraphPrefix, out ParagraphReadTrace trace) => throw new NotSupportedException();
        public bool SelectionCoversCurrentParagraph() => false;
        public bool TryRestoreTextFocusAfterMenuActivation() => false;
        public bool FocusedEditorLosesUnicodeBatches() => false;
        public ParagraphDirectionHost FocusedParagraphDirectionHost() => ParagraphDirectionHost.None;
        public bool FocusedEditorKeepsAsciiDigits() => false;
        public EnglishOnlyApplicationMatch? FocusedEnglishOnlyApplication() => null;
        public bool HardwareKeyboardAutocorrectIsOn() => false;
        public void RefreshHardwareKeyboardAutocorrect() { }
    }
}
