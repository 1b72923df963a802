using System.Diagnostics;
using System.Runtime.InteropServices;
using SmartInput.Core.Settings;
using SmartInput.Windows.Input;
using SmartInput.Windows.Interop;
using SmartInput.Windows.Layouts;
using Selection = SmartInput.Windows.Input.InputInjector.PreviousTextSelection;

namespace SmartInput.Windows.Tests;

public class InputTests
{
    /// <summary>
    /// The defaults give a plain, unnamed, non-password Edit field.
    /// </summary>
    private static TechnicalTextFieldSnapshot Field(
        string value = "", string controlType = "Edit", string name = "", string process = "notepad", bool password = false)
        => new(process, controlType, name, "", "", value, password);

    /// <summary>
    /// SendInput rejects a call whose size argument does not match the structure, so INPUT must
    /// marshal to 40 bytes on 64-bit and 28 on 32-bit.
    /// </summary>
    [Fact]
    public void The_injected_input_record_has_the_size_SendInput_checks()
        => Assert.Equal(IntPtr.Size == 8 ? 40 : 28, Marshal.SizeOf<NativeMethods.INPUT>());

    [Fact]
    public void A_technical_field_is_protected_for_the_reason_found_first()
    {
        // Order matters: a password field reports "password" even when its value is a web address
        // and web-address protection is off.
        Assert.Equal("password", TechnicalTextFieldClassifier.ProtectionReason(Field("https://example.com", password: true), protectWebAddressValues: false));
        Assert.Equal("url-value", TechnicalTextFieldClassifier.ProtectionReason(Field("https://example.com/a")));
        // Turning a protection off yields its turned-off reason, not null.
        Assert.Equal(TechnicalTextFieldClassifier.WebAddressTurnedOff, TechnicalTextFieldClassifier.ProtectionReason(Field("example.com"), protectWebAddressValues: false));
        Assert.Equal(TechnicalTextFieldClassifier.AddressBarTurnedOff,
            TechnicalTextFieldClassifier.ProtectionReason(Field(name: "Address and search bar", process: "chrome"), protectAddressBars: false));
        Assert.Equal("address-bar", TechnicalTextFieldClassifier.ProtectionReason(Field(name: "Address and search bar", process: "chrome")));
        // The weak address phrases count only inside a browser.
        Assert.False(TechnicalTextFieldClassifier.IsProtected(Field(name: "Address bar", process: "notepad")));
        // Payment fields are protected only when asked for. The reason carries the matched name.
        Assert.False(TechnicalTextFieldClassifier.IsProtected(Field(name: "cardnumber")));
        Assert.Equal("payment:cardnumber", TechnicalTextFieldClassifier.ProtectionReason(Field(name: "cardnumber"), protectPaymentFields: true));
    }

    [Fact]
    public void A_word_ending_a_sentence_is_not_a_web_address()
    {
        // Two letters after a dot, or a dotted quad, counts as a web address. Three numeric parts,
        // a trailing dot or a space before the dot does not.
        Assert.True(TechnicalTextFieldClassifier.LooksLikeUrl("a.bc"));
        Assert.True(TechnicalTextFieldClassifier.LooksLikeUrl("192.168.1.1"));
        Assert.False(TechnicalTextFieldClassifier.LooksLikeUrl("1.2.3"));
        Assert.False(TechnicalTextFieldClassifier.LooksLikeUrl("etc."));
        Assert.False(TechnicalTextFieldClassifier.LooksLikeUrl("sghl."));
        Assert.False(TechnicalTextFieldClassifier.LooksLikeUrl("example .com"));
    }

    [Fact]
    public void Paragraph_direction_hosts_are_classified_by_class_and_process()
    {
        var both = ParagraphDirectionHost.OwnsParagraphDirection | ParagraphDirectionHost.RefusesPrefixRewrite;
        Assert.Equal(both, ParagraphDirectionRoute.Classify("app", "RichEdit20W"));
        Assert.Equal(both, ParagraphDirectionRoute.Classify("app", "WindowsForms10.EDIT.app.0.1a"));
        Assert.Equal(ParagraphDirectionHost.RefusesPrefixRewrite, ParagraphDirectionRoute.Classify("app", "ConsoleWindowClass"));
        Assert.Equal(ParagraphDirectionHost.RefusesPrefixRewrite, ParagraphDirectionRoute.Classify("winword", "OpusApp"));
        // The lower-case console class under the browser process is not classified at all.
        Assert.Equal(ParagraphDirectionHost.None, ParagraphDirectionRoute.Classify("chrome", "consolewindowclass"));
        // When the third argument is null, the browser window refuses prefix rewrites. When it
        // equals the process, the window is left unclassified.
        Assert.Equal(ParagraphDirectionHost.RefusesPrefixRewrite, ParagraphDirectionRoute.Classify("chrome", "Chrome_WidgetWin_1", null));
        Assert.Equal(ParagraphDirectionHost.None, ParagraphDirectionRoute.Classify("chrome", "Chrome_WidgetWin_1", "chrome"));
    }

    [Fact]
    public void Persian_digits_leave_spreadsheets_code_editors_and_terminals_alone()
    {
        // Exclusion goes by process name or by window class. The console class excludes any
        // process. An empty process name is never excluded by itself.
        Assert.True(PersianDigitRoute.IsExcluded("EXCEL", "XLMAIN"));
        Assert.True(PersianDigitRoute.IsExcluded("Code", "Chrome_WidgetWin_1"));
        Assert.True(PersianDigitRoute.IsExcluded("someshell", "ConsoleWindowClass"));
        Assert.False(PersianDigitRoute.IsExcluded("winword", "OpusApp"));
        Assert.False(PersianDigitRoute.IsExcludedProcess(""));
    }

    [Fact]
    public void Only_Arabic_text_headed_for_a_windowless_Edge_editor_is_refused()
    {
        // Refused only for that process name, in any case, with window handle 0 and Arabic-script
        // text or ZWNJ. Text led by a BOM, a real window or another process passes.
        Assert.True(UnfaithfulTextRoute.Refuses("MSEdge", 0, "سلام"));
        Assert.True(UnfaithfulTextRoute.Refuses("msedge", 0, "a\u200Cb"));
        Assert.False(UnfaithfulTextRoute.Refuses("msedge", 0, "\uFEFFhello"));
        Assert.False(UnfaithfulTextRoute.Refuses("msedge", 42, "سلام"));
        Assert.False(UnfaithfulTextRoute.Refuses("chrome", 0, "سلام"));
    }

    [Fact]
    public void Menus_and_buttons_are_not_text_targets()
    {
        Assert.True(NonTextTargetPolicy.IsNonTextControl("menuitem"));
        Assert.False(NonTextTargetPolicy.IsNonTextControl("Edit"));
        Assert.False(NonTextTargetPolicy.IsNonTextControl(null));
    }

    [Fact]
    public void The_selection_guard_closes_only_an_open_selection_and_sends_the_key_only_when_needed()
    {
        bool automationCloses = true;
        int keys = 0, automationCalls = 0;
        // Close does nothing unless MarkOpen came first. Automation is tried unless preferKeyboard
        // is set. The key goes out only when automation fails or is skipped, and Close returns
        // true exactly then. MarkConsumed drops the open mark.
        var guard = new SelectionGuard(() => { automationCalls++; return automationCloses; }, () => keys++);

        Assert.False(guard.Close(preferKeyboard: true));
        Assert.Equal((0, 0), (automationCalls, keys));

        guard.MarkOpen();
        Assert.False(guard.Close(preferKeyboard: false));
        Assert.Equal((1, 0), (automationCalls, keys));
        Assert.False(guard.IsOpen);

        guard.MarkOpen();
        automationCloses = false;
        Assert.True(guard.Close(preferKeyboard: false));
        Assert.Equal((2, 1), (automationCalls, keys));

        guard.MarkOpen();
        Assert.True(guard.Close(preferKeyboard: true));
        Assert.Equal((2, 2), (automationCalls, keys));

        guard.MarkOpen();
        guard.MarkConsumed();
        Assert.False(guard.Close(preferKeyboard: true));
        Assert.Equal(2, keys);
    }

    [Fact]
    public void A_layout_handle_gives_its_language_and_KLID()
    {
        // The language comes from the low word: 0x08090409 and 0x04090409 share 0409 and are both
        // English. Zero is Unknown.
        Assert.Equal(ActiveLanguage.English, KeyboardLayoutInventory.LanguageOf(0x08090409));
        Assert.Equal(ActiveLanguage.Persian, KeyboardLayoutInventory.LanguageOf(0x04290429));
        Assert.Equal(ActiveLanguage.Unknown, KeyboardLayoutInventory.LanguageOf(0x04190419));
        Assert.Equal(ActiveLanguage.Unknown, KeyboardLayoutInventory.LanguageOf(0));

        // A plain handle gives its high word padded to eight digits (0x08090409 → "00000809"). An
        // E-prefixed handle is used whole. An F-prefixed one looks up the id in its next three
        // digits (0xF0020409 → 2) and falls back to the low word when the lookup has nothing.
        Assert.Equal("00000409", KeyboardLayoutInventory.KlidOf(0x04090409, _ => null));
        Assert.Equal("00000809", KeyboardLayoutInventory.KlidOf(0x08090409, _ => null));
        Assert.Equal("E0010411", KeyboardLayoutInventory.KlidOf(unchecked((nint)0xE0010411L), _ => null));
        Assert.Equal("00010409", KeyboardLayoutInventory.KlidOf(unchecked((nint)0xF0020409L), id => id == 2 ? "00010409" : null));
        Assert.Equal("00000409", KeyboardLayoutInventory.KlidOf(unchecked((nint)0xF0070409L), _ => null));
    }

    private static readonly InstalledKeyboardLayout EnglishUs = new(0x04090409, "00000409", ActiveLanguage.English, "US");
    private static readonly InstalledKeyboardLayout EnglishUk = new(0x08090409, "00000809", ActiveLanguage.English, "UK");
    private static readonly InstalledKeyboardLayout PersianLegacy = new(0x04290429, "00000429", ActiveLanguage.Persian, "Persian");
    private static readonly InstalledKeyboardLayout PersianStandard = new(unchecked((nint)0xF0A80429L), "00050429", ActiveLanguage.Persian, "Persian (Standard)");
    /// <summary>
    /// Listed out of preference order, so ResolvePair has to rank them rather than take the first
    /// match.
    /// </summary>
    private static readonly InstalledKeyboardLayout[] Installed = [EnglishUk, PersianLegacy, EnglishUs, PersianStandard];

    [Fact]
    public void The_layout_pair_takes_the_preferred_layout_then_US_English_and_the_mapped_Persian()
    {
        // With no preferences the result is US English and the standard Persian layout. A mapping
        // argument picks the Persian layout that matches it. A preferred KLID wins when that
        // layout is installed.
        var pair = KeyboardLayoutInventory.ResolvePair(Installed, null, null);
        Assert.Equal((EnglishUs, PersianStandard), (pair.English, pair.Persian));

        Assert.Same(PersianLegacy, KeyboardLayoutInventory.ResolvePair(Installed, null, null, PersianKeyboardLayout.Legacy).Persian);
        Assert.Same(EnglishUk, KeyboardLayoutInventory.ResolvePair(Installed, "00000809", null).English);
        Assert.Same(PersianLegacy, KeyboardLayoutInventory.ResolvePair(Installed, null, "00000429").Persian);
        // A preferred layout that is not installed falls back to the ranking.
        Assert.Same(EnglishUs, KeyboardLayoutInventory.ResolvePair(Installed, "00020409", null).English);
        // HasPersian is false when no Persian layout is installed.
        Assert.False(KeyboardLayoutInventory.ResolvePair([EnglishUk], null, null).HasPersian);
    }

    [Fact]
    public void Automatic_mapping_follows_the_default_Persian_layout()
    {
        // Automatic follows the Persian layout found, or PersianStandard when there is none. An
        // explicit mapping ignores the layout.
        Assert.Equal(PersianKeyboardLayout.Legacy, KeyboardLayoutInventory.ResolveMapping(PersianKeyboardLayout.Automatic, PersianLegacy));
        Assert.Equal(PersianKeyboardLayout.PersianStandard, KeyboardLayoutInventory.ResolveMapping(PersianKeyboardLayout.Automatic, null));
        Assert.Equal(PersianKeyboardLayout.Legacy, KeyboardLayoutInventory.ResolveMapping(PersianKeyboardLayout.Legacy, PersianStandard));
    }

    [Fact]
    public void Direction_controls_are_added_and_removed_as_pairs()
    {
        const string rle = "\u202B", pdf = "\u202C", lrm = "\u200E";
        // Remove strips the direction controls but keeps ZWNJ, which belongs to the Persian text
        // itself.
        Assert.Equal("سلام\u200Cها", BidiControlCharacters.Remove("\u200F\u202Bسلام\u200Cها\u202C"));
        Assert.Equal("hello", BidiControlCharacters.Remove(BidiControlCharacters.Isolate("hello", rightToLeft: true)));
        Assert.Equal('\u2067', BidiControlCharacters.Isolate("x", rightToLeft: true)[0]);
        Assert.Equal('\u2066', BidiControlCharacters.Isolate("x", rightToLeft: false)[0]);
        Assert.StartsWith(rle, BidiControlCharacters.StartRightToLeftEmbedding("سلام"));
        // A trailing LRM is added only after left-to-right text ending in punctuation.
        // Right-to-left text, or text not ending in punctuation, is unchanged.
        Assert.Equal("OK." + lrm, BidiControlCharacters.StabilizeTerminalLeftToRightPunctuation("OK."));
        Assert.Equal("سلام.", BidiControlCharacters.StabilizeTerminalLeftToRightPunctuation("سلام."));
        Assert.Equal("Hi سلام", BidiControlCharacters.StabilizeTerminalLeftToRightPunctuation("Hi سلام"));
        // Undoes the RLE…LRM PDF wrapping around a stabilized paragraph.
        Assert.Equal("Hi OK.", BidiControlCharacters.RemoveParagraphStabilization(rle + "Hi OK." + lrm + pdf));
        Assert.True(BidiControlCharacters.IsDirectionControl('\u2069'));
        Assert.False(BidiControlCharacters.IsDirectionControl('\u200C'));
    }

    [Fact]
    public void Only_a_left_to_right_paragraph_start_that_is_safe_to_retype_is_promoted()
    {
        // Promotion needs left-to-right text before the source, no right-to-left text before it,
        // and a paragraph ending in the exact source.
        Assert.True(BidiControlCharacters.CanPromoteParagraphToRightToLeft("Hello sghl", "sghl"));
        Assert.False(BidiControlCharacters.CanPromoteParagraphToRightToLeft("سلام sghl", "sghl"));
        Assert.False(BidiControlCharacters.CanPromoteParagraphToRightToLeft("sghl", "sghl"));
        Assert.False(BidiControlCharacters.CanPromoteParagraphToRightToLeft("Hello sgh", "sghl"));

        // A leading RLE is accepted. A prefix holding a digit or punctuation is refused.
        Assert.True(BidiControlCharacters.CanRewriteParagraphPrefix("Hello world sghl", "sghl"));
        Assert.True(BidiControlCharacters.CanRewriteParagraphPrefix("\u202BHello sghl", "sghl"));
        Assert.False(BidiControlCharacters.CanRewriteParagraphPrefix("1 apples sghl", "sghl"));
        Assert.False(BidiControlCharacters.CanRewriteParagraphPrefix("Hello, sghl", "sghl"));
    }

    [Fact]
    public void What_is_learned_about_an_editor_is_kept_per_editor()
    {
        // The store is shared across calls, so a fresh GUID key keeps other tests' observations
        // out.
        var key = EditorCapabilityStore.Key("app-" + Guid.NewGuid(), "Edit");
        var fresh = EditorCapabilityStore.For(key);
        Assert.Equal((false, true, "nothing known"), (fresh.PaintedOrder, fresh.ShouldRetryOffsetReads, fresh.Summary));

        // Observe merges, so the later call keeps StaleText and TextPattern from the earlier one.
        EditorCapabilityStore.Observe(key, known => known with { StaleText = true, TextPattern = true }, "test");
        EditorCapabilityStore.Observe(key, known => known with { PaintedOrder = true }, "test", "sghl", "سلام");
        var learned = EditorCapabilityStore.For(key);
        // Once painted order is known, offset reads are no longer retried. The summary lists the
        // flags in a fixed order.
        Assert.Equal((true, true, false), (learned.PaintedOrder, learned.StaleText, learned.ShouldRetryOffsetReads));
        Assert.Equal("painted-order stale-text text-pattern", learned.Summary);
        Assert.Equal(EditorCapabilities.Unknown, EditorCapabilityStore.For(EditorCapabilityStore.Key("other", "Edit")));
    }

    [Fact]
    public void A_read_behind_the_typing_is_told_from_one_that_contradicts_it()
    {
        // A read with the start of the source after a space or an RLE lags behind. One that runs
        // straight into other text contradicts it.
        Assert.Equal(Selection.Lagging, InputInjector.Classify("x ab", "abc", ""));
        Assert.Equal(Selection.Lagging, InputInjector.Classify("\u202Bab", "abc", ""));
        Assert.Equal(Selection.Mismatch, InputInjector.Classify("xab", "abc", ""));
        // A read holding none of the source lags only when it ends with the text typed before it.
        Assert.True(InputInjector.IsLaggingBehind("سلام", "abc", "سلام"));
        Assert.False(InputInjector.IsLaggingBehind("سلام", "abc", ""));
        // Painted order shows the source prefix first, followed by the text typed before it.
        Assert.True(InputInjector.IsVisuallyReordered("abسلام", "abc", "سلام"));
        Assert.False(InputInjector.IsVisuallyReordered("سلام ab", "abc", "سلام"));
        // Latin matching ignores case ("EH" ends with "eH"), but a different Persian letter does
        // not match.
        Assert.True(InputInjector.EndsWithSource("x EH", "eH"));
        Assert.False(InputInjector.EndsWithSource("x سلام", "سلاك"));
    }

    [Fact]
    public void Reads_are_retried_and_backspaced_only_where_that_can_help()
    {
        // Only a lagging read is worth repeating. Mismatch and Unreadable never are.
        Assert.True(InputInjector.ShouldReadAgain(Selection.Lagging, 3));
        Assert.False(InputInjector.ShouldReadAgain(Selection.Mismatch, 4));
        Assert.False(InputInjector.ShouldReadAgain(Selection.Unreadable, 1));
        Assert.False(InputInjector.ShouldReadAgain(Selection.Mismatch, 1, retriesAreWorthwhile: false));
        // In a painted-order editor, a lagging read is treated as a mismatch.
        Assert.Equal(Selection.Mismatch, InputInjector.ResolveInPaintedOrderEditor(Selection.Lagging, true));
        Assert.Equal(Selection.Lagging, InputInjector.ResolveInPaintedOrderEditor(Selection.Lagging, false));
        // Blind backspaces need a confirmed non-selectable state. A lagging read is not enough
        // where the editor must confirm.
        Assert.True(InputInjector.AllowsBlindBackspaces(Selection.ConfirmedNotSelectable));
        Assert.False(InputInjector.AllowsBlindBackspaces(Selection.Mismatch));
        Assert.False(InputInjector.AllowsBlindBackspaces(Selection.Lagging, editorMustConfirm: true));
        // A caret that moved while the selection closed is a mismatch only where the editor must
        // confirm. Otherwise there is no verdict (null).
        Assert.Equal(Selection.Mismatch, InputInjector.ResolveAfterClosingSelection(caretMoved: true, editorMustConfirm: true));
        Assert.Null(InputInjector.ResolveAfterClosingSelection(caretMoved: true, editorMustConfirm: false));
    }

    [Fact]
    public void A_later_record_survives_an_element_and_a_document_observed_without_text()
    {
        // The later record must still list zero name and document lengths, not drop those fields,
        // when the element's name is empty and the document has no text.
        var trace = ParagraphReadTrace.Begin("TextPattern", () => 0);
        trace.Answered("سلام");
        trace.RecordLater(0, 0, new ElementObservation(1, "app", "Edit", "Win32", "Edit", "", 0, true, "1", true),
            "ok", new DocumentObservation(null, null, null), "ok", "ok");
        Assert.Contains(trace.Later, field => field is { Key: "nameLen", Value: "0" });
        Assert.Contains(trace.Later, field => field is { Key: "docLen", Value: "0" });
    }

    /// <summary>
    /// Records every layout request and always reports success, so Requested shows exactly what the
    /// service asked for.
    /// </summary>
    private sealed class LayoutHost(nint active, params InstalledKeyboardLayout[] installed) : IKeyboardLayoutHost
    {
        public nint Active = active;
        public readonly List<nint> Requested = [];
        public nint ForegroundLayout() => Active;
        public IReadOnlyList<InstalledKeyboardLayout> InstalledLayouts() => installed;
        public bool RequestLayout(nint keyboardLayout) { Requested.Add(keyboardLayout); return true; }
    }

    /// <summary>
    /// Time moves only when the test advances Now.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public long Now;
        public override long GetTimestamp() => Now;
    }

    [Fact]
    public void The_foreground_layout_is_asked_for_by_language_through_the_preferred_pair()
    {
        var host = new LayoutHost(PersianStandard.Handle, Installed);
        var service = new ForegroundLayoutService(() => new GeneralSettings { PreferredEnglishLayoutId = "00000809" }, host, new ManualTime());

        Assert.Equal(ActiveLanguage.Persian, service.GetActiveLayout().Language);
        // Asking for Persian while a Persian layout is active sends nothing but still succeeds.
        Assert.True(service.TryRequestForegroundLayout(ActiveLanguage.Persian, PersianKeyboardLayout.Legacy));
        Assert.Empty(host.Requested);
        // The English request goes to the preferred "00000809" layout, not US.
        Assert.True(service.TryRequestForegroundLayout(ActiveLanguage.English, PersianKeyboardLayout.Automatic));
        Assert.Equal([EnglishUk.Handle], host.Requested);
        Assert.False(service.TryRequestForegroundLayout(ActiveLanguage.Unknown, PersianKeyboardLayout.Automatic));
        // A host with no Persian layout cannot satisfy a Persian request.
        Assert.False(new ForegroundLayoutService(null, new LayoutHost(EnglishUs.Handle, EnglishUs), new ManualTime())
            .TryRequestForegroundLayout(ActiveLanguage.Persian, PersianKeyboardLayout.Automatic));
    }

    [Fact]
    public void A_second_layout_request_right_after_the_first_is_held_back_unless_it_may_not_be()
    {
        var time = new ManualTime();
        var host = new LayoutHost(EnglishUs.Handle, Installed);
        var service = new ForegroundLayoutService(null, host, time);

        Assert.True(service.TryRequestForegroundLayout(ActiveLanguage.Persian, PersianKeyboardLayout.Automatic));
        // A second request right after the first is held back by the toggle debounce and is not
        // sent.
        Assert.False(service.TryRequestForegroundLayout(new KeyboardLayoutSnapshot(ActiveLanguage.English, EnglishUk.Handle)));
        Assert.True(service.TryRequestForegroundLayout(new KeyboardLayoutSnapshot(ActiveLanguage.English, EnglishUk.Handle), respectToggleDebounce: false));
        host.Active = EnglishUk.Handle;
        // A cancellation request gets past the debounce and is sent.
        Assert.True(service.TryRequestForegroundLayout(ActiveLanguage.Persian, PersianKeyboardLayout.Automatic, cancellationRequested: true));
        host.Active = PersianStandard.Handle;
        Assert.False(service.TryRequestForegroundLayout(ActiveLanguage.English, PersianKeyboardLayout.Automatic));
        // Advancing the clock by one second (Stopwatch.Frequency ticks) lets a debounced request
        // through.
        time.Now += Stopwatch.Frequency;
        Assert.True(service.TryRequestForegroundLayout(ActiveLanguage.English, PersianKeyboardLayout.Automatic));
        Assert.Equal([PersianStandard.Handle, EnglishUk.Handle, PersianStandard.Handle, EnglishUs.Handle], host.Requested);
        // A default snapshot is refused.
        Assert.False(service.TryRequestForegroundLayout(default(KeyboardLayoutSnapshot)));
    }
}
