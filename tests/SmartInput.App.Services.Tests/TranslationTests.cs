using System.Net;
using System.Text.Json;
using SmartInput.App.Services.Translation;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Hooks;
using SmartInput.Windows.Input;

namespace SmartInput.App.Services.Tests;

public sealed class TranslationTests : IDisposable
{
    /// <summary>
    /// The editor accepts only this exact marker as current.
    /// </summary>
    private static readonly InputMarker Marker = new(1, 1, 1, 1, 1);
    private static readonly TranslationSettings Local = new() { Enabled = true, TargetLanguage = "auto" };

    private readonly Document _document = new();
    private readonly ExplicitSelectionWorker _worker = new();

    public TranslationTests() => TextCatalog.Language = UiLanguage.English;

    public void Dispose() => _worker.Dispose();

    /// <summary>Foundry Local with the compact model downloaded, answering chat completions with the handler.</summary>
    private static LoopbackService Foundry(Func<HttpListenerContext, CancellationToken, Task> chat, bool downloaded = true)
        => new(async (context, stop) =>
        {
            // The catalog and downloaded-model paths are answered here. Every other request,
            // including the download request, goes to the test's handler.
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/foundry/list":
                    // Two variants share one alias. The chat request is expected to name the
                    // generic-cpu entry, and the download the cuda-gpu entry.
                    await LoopbackService.Write(context, """
                        [{"name":"qwen2.5-1.5b-instruct-cuda-gpu","alias":"qwen2.5-1.5b","uri":"azureml://gpu","providerType":"AzureFoundry","runtime":{"executionProvider":"CUDAExecutionProvider"}},
                         {"name":"qwen2.5-1.5b-instruct-generic-cpu","alias":"qwen2.5-1.5b","uri":"azureml://cpu","providerType":"AzureFoundry","publisher":"Microsoft","promptTemplate":{"assistant":"x"},"runtime":{"executionProvider":"CPUExecutionProvider"}}]
                        """);
                    break;
                case "/openai/models":
                    // Listing the cpu variant makes the model count as downloaded; an empty list
                    // makes it not installed.
                    await LoopbackService.Write(context, downloaded ? """["qwen2.5-1.5b-instruct-generic-cpu"]""" : "[]");
                    break;
                default:
                    await chat(context, stop);
                    break;
            }
        });

    /// <summary>
    /// An OpenAI-style chat completion. finish_reason lets a test signal an answer that was cut
    /// off.
    /// </summary>
    private static Task Answer(HttpListenerContext context, string content, string finish = "stop")
        => LoopbackService.Write(context, JsonSerializer.Serialize(new
        {
            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = finish } },
        }));

    private TranslationFeature Feature(ITranslationProvider local, ITranslationProvider? azure = null, TranslationSettings? settings = null)
    {
        // NoControl reports no supported edit control, so text is written through the Document
        // injector.
        var editor = new TranslationSelectionEditor(_document, _worker, () => Marker, marker => marker == Marker,
            () => false, () => new NoControl(), () => null!);
        // Without an Azure provider, both routes lead to the local provider.
        var router = new TranslationProviderRouter(() => local, () => azure ?? local);
        return new TranslationFeature(router, editor, () => settings ?? Local, _ => { });
    }

    [Fact]
    public async Task Selected_text_is_translated_by_the_local_model_written_back_and_undone()
    {
        string? asked = null;
        using var service = Foundry(async (context, _) =>
        {
            asked = LoopbackService.Body(context);
            await Answer(context, "سلام دنیا");
        });
        _document.Select("hello world");
        using var feature = Feature(new FoundryLocalTranslationProvider(service.Address));

        var result = await feature.TranslateSelectedTextAsync(Marker);

        Assert.Equal(TranslationActionState.Succeeded, result.State);
        Assert.Equal("Translated to Persian / Farsi", result.Message);
        // Persian written into the paragraph is wrapped in the Unicode isolate marks U+2067 and
        // U+2069.
        Assert.Equal(["\u2067سلام دنیا\u2069"], _document.Typed);
        Assert.Equal("\u2067سلام دنیا\u2069", _document.Paragraph);
        var request = JsonDocument.Parse(asked!).RootElement;
        Assert.Equal("qwen2.5-1.5b-instruct-generic-cpu", request.GetProperty("model").GetString());
        // The first message is the instruction naming the target language; the second is the raw
        // selection.
        Assert.Contains("Persian (Farsi)", request.GetProperty("messages")[0].GetProperty("content").GetString());
        Assert.Equal("hello world", request.GetProperty("messages")[1].GetProperty("content").GetString());

        var undone = await feature.UndoLastTranslationAsync();

        Assert.Equal(TranslationActionState.Succeeded, undone.State);
        Assert.Equal("hello world", _document.Paragraph);
        // Right-to-left is applied for the translation and cleared again by the undo.
        Assert.Equal([true, false], _document.Directions);
        // Only one translation is kept for undo, so a second undo finds nothing.
        Assert.Equal(TranslationActionState.NothingToUndo, (await feature.UndoLastTranslationAsync()).State);
    }

    [Fact]
    public async Task A_refusing_service_fails_the_translation_and_leaves_the_text()
    {
        using var service = Foundry((context, _) => LoopbackService.Write(context, "{}", 503));
        _document.Select("hello");
        using var feature = Feature(new FoundryLocalTranslationProvider(service.Address));

        var result = await feature.TranslateSelectedTextAsync(Marker);

        Assert.Equal((TranslationActionState.Failed, "Local translation is unavailable"), (result.State, result.Message));
        Assert.Empty(_document.Typed);
    }

    [Fact]
    public async Task A_service_that_does_not_answer_in_time_is_stopped_and_nothing_is_written()
    {
        // The handler never answers. It only ends when the service's stop token is cancelled on
        // dispose.
        using var service = Foundry((_, stop) => Task.Delay(Timeout.Infinite, stop));
        _document.Select("hello");
        using var feature = Feature(new FoundryLocalTranslationProvider(service.Address));
        // This 500 ms token is what stops the wait. The feature must report it as taking too long
        // and write nothing.
        using var run = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        var result = await feature.TranslateSelectedTextAsync(Marker, run.Token);

        Assert.Equal(TranslationActionState.Failed, result.State);
        Assert.Equal(MessageText.Get(MessageKey.TranslationTookTooLong), result.Message);
        Assert.Empty(_document.Typed);
    }

    [Fact]
    public async Task A_model_that_is_not_downloaded_asks_for_setup_and_is_downloaded_with_progress()
    {
        string? download = null;
        using var service = Foundry(async (context, _) =>
        {
            download = LoopbackService.Body(context);
            // Progress lines carry fractions, followed by a final success object. The test expects
            // 0.2 and 0.75 to arrive as 20 and 75, and success as 100.
            await LoopbackService.Write(context, "(\"genai_config.json\", 0.2)\n(\"model.onnx.data\", 0.75)\n{\"Success\":true,\"ErrorMessage\":null}", type: "text/plain");
        }, downloaded: false);
        _document.Select("hello");
        using var provider = new FoundryLocalTranslationProvider(service.Address);
        using var feature = Feature(provider);

        var result = await feature.TranslateSelectedTextAsync(Marker);
        Assert.Equal((TranslationActionState.ModelNotReady, "Set up the local model in Settings"), (result.State, result.Message));
        Assert.Equal(TranslationModelState.NotInstalled, (await feature.CheckModelAsync()).State);

        var reported = new List<float>();
        // Progress<T> would post reports to another thread, so they could arrive after the call
        // returns.
        var status = await provider.DownloadModelAsync(Local, new SynchronousProgress(reported.Add), CancellationToken.None);

        Assert.Equal(TranslationModelState.Ready, status.State);
        Assert.Equal([20f, 75f, 100f], reported);
        var model = JsonDocument.Parse(download!).RootElement.GetProperty("model");
        // ProviderType is expected as "AzureFoundryLocal" even though the catalog lists
        // "AzureFoundry".
        Assert.Equal(("qwen2.5-1.5b-instruct-cuda-gpu", "azureml://gpu", "AzureFoundryLocal"),
            (model.GetProperty("Name").GetString(), model.GetProperty("Uri").GetString(), model.GetProperty("ProviderType").GetString()));
    }

    [Fact]
    public async Task An_answer_cut_off_or_with_added_lines_is_never_written()
    {
        // Answers are served in request order: first one stopped for length, then one with an
        // added line.
        var answers = new Queue<(string, string)>([("سلام", "length"), ("سلام\nThis means hello.", "stop")]);
        using var service = Foundry((context, _) =>
        {
            var (content, finish) = answers.Dequeue();
            return Answer(context, content, finish);
        });
        using var feature = Feature(new FoundryLocalTranslationProvider(service.Address));

        _document.Select("hello");
        var cut = await feature.TranslateSelectedTextAsync(Marker);
        _document.Select("hello");
        var chatter = await feature.TranslateSelectedTextAsync(Marker);

        Assert.Equal((TranslationActionState.Failed, MessageText.Get(MessageKey.LocalModelAnswerCutOff)), (cut.State, cut.Message));
        Assert.Equal(TranslationActionState.InvalidOutput, chatter.State);
        Assert.Empty(_document.Typed);
    }

    [Fact]
    public async Task Azure_translates_after_a_rate_limit_and_a_rejected_key_is_reported()
    {
        int calls = 0;
        string? key = null, region = null;
        using var service = new LoopbackService(async (context, _) =>
        {
            key = context.Request.Headers["Ocp-Apim-Subscription-Key"];
            region = context.Request.Headers["Ocp-Apim-Subscription-Region"];
            // The key is checked before counting, so only calls with the good key count. The first
            // of those gets 429 with Retry-After.
            if (key != "good")
                await LoopbackService.Write(context, "{}", 401);
            else if (Interlocked.Increment(ref calls) == 1)
            {
                context.Response.Headers["Retry-After"] = "1";
                await LoopbackService.Write(context, "{}", 429);
            }
            else
                await LoopbackService.Write(context, """[{"translations":[{"text":"Hello","to":"en"}]}]""");
        });
        var store = new MemoryKeys { Key = "good" };
        var waits = new List<TimeSpan>();
        using var azure = new AzureTranslationProvider(store, new ToLoopback(service.Address))
        {
            Delay = (wait, _) => { waits.Add(wait); return Task.CompletedTask; },
        };
        var settings = Local with { Provider = "azure", AzureRegion = "westeurope" };

        Assert.Equal("Hello", await azure.TranslateAsync("سلام", TranslationLanguageCatalog.English, settings, CancellationToken.None));
        Assert.Equal([TimeSpan.FromSeconds(1)], waits);
        Assert.Equal("westeurope", region);
        // ToLoopback keeps the path and query, so the real request line is visible here.
        Assert.Contains("POST /translate?api-version=3.0&to=en", service.Requests);

        // The service answers 401 to any other key, which must be reported as a rejected key or
        // region.
        store.Key = "stale";
        var test = await azure.TestCloudConnectionAsync(settings, CancellationToken.None);
        Assert.Equal((TranslationModelState.Failed, "Azure Translator rejected the API key or region"), (test.State, test.Message));
        // With no stored key, translating throws instead of sending a request.
        store.Key = null;
        await Assert.ThrowsAsync<TranslationModelNotReadyException>(
            () => azure.TranslateAsync("سلام", TranslationLanguageCatalog.English, settings, CancellationToken.None));
    }

    [Fact]
    public void The_automatic_target_is_the_other_language_and_a_fixed_one_is_kept()
    {
        // Text containing Persian resolves to English; Latin-only text resolves to Persian; a
        // fixed code is kept as given.
        Assert.Equal("en", TranslationDirectionPolicy.ResolveTarget("auto", "سلام دنیا hi").Code);
        Assert.Equal("fa", TranslationDirectionPolicy.ResolveTarget("auto", "hello").Code);
        Assert.Equal("de", TranslationDirectionPolicy.ResolveTarget("de", "hello").Code);
    }

    [Fact]
    public void The_text_contract_strips_direction_marks_and_refuses_control_characters()
    {
        // A leading U+202B embedding mark and a trailing CRLF are removed from the source.
        Assert.Equal("hello", TranslationTextContract.PrepareSource("\u202Bhello\r\n"));
        // The answer is trimmed and its isolate marks dropped. A control character or a blank
        // answer yields null.
        Assert.Equal("سلام", TranslationTextContract.ValidateAndNormalize("hello", "  \u2067سلام\u2069 "));
        Assert.Null(TranslationTextContract.ValidateAndNormalize("hello", "سل\u0007ام"));
        Assert.Null(TranslationTextContract.ValidateAndNormalize("hello", " "));
        // Line breaks are kept when the source has them too.
        Assert.Equal("a\nb", TranslationTextContract.ValidateAndNormalize("x\ny", "a\nb"));
    }

    /// <summary>Reports on the caller's thread, so the values are in place when the call returns.</summary>
    private sealed class SynchronousProgress(Action<float> report) : IProgress<float>
    {
        public void Report(float value) => report(value);
    }

    private sealed class MemoryKeys : ITranslationCredentialStore
    {
        public string? Key { get; set; }
        public string? Read() => Key;
        /// <summary>
        /// Exists follows Key, so setting Key to null behaves like a deleted credential.
        /// </summary>
        public bool Exists() => Key is not null;
        public bool Save(string credential) { Key = credential; return true; }
        public void Delete() => Key = null;
    }

    /// <summary>No classic edit control has the focus.</summary>
    private sealed class NoControl : IFocusedControlEditor
    {
        public long FocusedControl() => 0;
        public bool IsSupportedControl(long control) => false;
        public EditReplacementResult ReplaceSelection(long control, string expected, string replacement, out int selectionStart)
            => throw new InvalidOperationException();
        public EditReplacementResult RestoreSelection(long control, int selectionStart, string written, string original)
            => throw new InvalidOperationException();
        public EditReplacementResult ReplaceBeforeCaret(long control, string shown, string other)
            => throw new InvalidOperationException();
    }

    /// <summary>
    /// The editor in front of the user: one paragraph, wholly selected, that typed text replaces.
    /// Stands in for Windows' input (SendInput and UI Automation) behind <see cref="IInputInjector"/>.
    /// </summary>
    private sealed class Document : IInputInjector
    {
        private string? _selected;

        public string Paragraph { get; private set; } = string.Empty;
        public List<string> Typed { get; } = [];
        public List<bool> Directions { get; } = [];

        /// <summary>
        /// Selecting sets both the paragraph and the selection, because the paragraph is always
        /// wholly selected.
        /// </summary>
        public void Select(string paragraph) => Paragraph = _selected = paragraph;

        /// <summary>
        /// Fixed identities: the foreground target and window stay the same for the whole test.
        /// </summary>
        public long GetForegroundTargetIdentity() => 7;
        public long GetForegroundWindowIdentity() => 9;
        public bool TryGetSelectedText(out string selectedText)
        {
            selectedText = _selected ?? string.Empty;
            return _selected is not null;
        }
        public bool SelectionCoversCurrentParagraph() => true;
        public bool FocusedEditorLosesUnicodeBatches() => false;
        /// <summary>
        /// Typed text replaces the whole paragraph and ends the selection, just as typing over a
        /// full selection does.
        /// </summary>
        public bool SendUnicodeText(string text)
        {
            Typed.Add(text);
            Paragraph = text;
            _selected = null;
            return true;
        }
        public bool TryGetCurrentParagraphText(out string paragraphText)
        {
            paragraphText = Paragraph;
            return true;
        }
        public bool TryReplaceExactTextBeforeCaret(string expected, string replacement, Func<bool>? writeOverSelection = null)
        {
            // Replaces only an exact ordinal suffix; anything else fails and leaves the paragraph
            // unchanged.
            if (!Paragraph.EndsWith(expected, StringComparison.Ordinal))
                return false;
            Paragraph = Paragraph[..^expected.Length] + replacement;
            return true;
        }
        public bool ApplyParagraphDirection(bool rightToLeft)
        {
            Directions.Add(rightToLeft);
            return true;
        }

        public int LastSendInputError => 0;
        public bool LastReplacementStartedRightToLeftEmbedding => false;
        public string LastReplacementSource => string.Empty;
        public string LastReplacementTarget => string.Empty;
        public string LastParagraphCaptureDiagnostic => string.Empty;
        public string LastFocusRestoreDiagnostic => string.Empty;
        public Func<bool>? ShouldAbandonReplacement { get; set; }
        public bool ProtectPaymentFields { get; set; }
        public bool ProtectAddressBars { get; set; }
        public bool ProtectWebAddressFields { get; set; }
        public bool WithoutAutomation { get; set; }
        public bool HasOpenSelection => _selected is not null;
        public bool InjectedInputAhead => false;
        /// <summary>
        /// The remaining members report failure or nothing.
        /// </summary>
        public bool ReplacePreviousToken(string source, string replacement, ushort? trailingVirtualKey = null,
            bool setRightToLeft = false, string? trailingText = null, bool paragraphIsRightToLeft = false,
            bool startRightToLeftEmbedding = false, bool paragraphHasRightToLeftEmbedding = false,
            bool removeRightToLeftEmbedding = false, bool releaseActiveModifiers = false,
            bool requireExactSourceMatch = false, string precedingText = "", bool useKeyBuffer = false) => false;
        public bool CompleteRightToLeftEmbeddingAndSend(ushort trailingVirtualKey) => false;
        public bool SendKeyAndResetParagraphDirection(ushort? trailingVirtualKey) => false;
        public bool SendControlShortcutWithoutActiveModifiers(ushort key) => false;
        public bool ReplaceSelectedText(string replacement) => false;
        public bool CollapseOpenSelection(bool preferKeyboard = false) => false;
        public bool ReplayKeyEvents(IReadOnlyList<KeyboardEvent> keyEvents) => false;
        public bool IsSelectedTextUnchanged(string expectedText) => false;
        public bool TryGetCurrentEditableText(out string editableText) { editableText = string.Empty; return false; }
        public bool TrySelectCurrentEditableText(string expectedText) => false;
        public bool TrySelectCurrentParagraphText(string expectedText) => false;
        public bool TryGetCurrentParagraphPrefixText(string source, out string paragraphPrefix) { paragraphPrefix = string.Empty; return false; }
        public bool TryReadParagraphPrefixWithTrace(out string paragraphPrefix, out ParagraphReadTrace trace)
        {
            paragraphPrefix = string.Empty;
            trace = default!;
            return false;
        }
        public bool TryRestoreTextFocusAfterMenuActivation() => false;
        public bool IsProtectedTechnicalField(out string checkedControlType) { checkedControlType = string.Empty; return false; }
        public long GetFocusedElementIdentity() => 7;
        public ParagraphDirectionHost FocusedParagraphDirectionHost() => default;
        public bool FocusedEditorKeepsAsciiDigits() => false;
        public EnglishOnlyApplicationMatch? FocusedEnglishOnlyApplication() => null;
        public bool HardwareKeyboardAutocorrectIsOn() => false;
        public void RefreshHardwareKeyboardAutocorrect() { }
    }
}
