using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services.Translation;

/// <summary>
/// The on-device model, run by the Foundry Local service (a separate host program) and reached
/// through its documented local REST interface: the catalog (<c>GET /foundry/list</c>), the
/// downloaded models (<c>GET /openai/models</c>), download with streamed progress
/// (<c>POST /openai/download</c>), loading (<c>GET /openai/load/{id}</c>) and OpenAI-style chat
/// completions (<c>POST /v1/chat/completions</c>). The service picks its own port: the address is
/// the one given here, or else the one <c>foundry service status</c> reports (the service is
/// started when it is not running). Models are named by the aliases of
/// <see cref="TranslationModelCatalog"/>; the catalog variant for this machine is chosen per alias.
/// </summary>
internal sealed class FoundryLocalTranslationProvider : ITranslationProvider
{
    /// <summary>How long a catalog call may take; loading, translation and download are bounded
    /// by their caller.</summary>
    private static readonly TimeSpan ManagementTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Execution providers in the order a variant is preferred (the service's own order
    /// on Windows: NPU, then CUDA, then CPU, then WebGPU).</summary>
    private static readonly string[] PreferredRuntimes = ["qnn", "cuda", "cpu", "webgpu"];

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static readonly Regex ServiceAddress = new(@"https?://[A-Za-z0-9.\-\[\]]+:\d+", RegexOptions.CultureInvariant);
    private static readonly Regex Percent = new(@"(\d+(?:\.\d+)?)\s*%", RegexOptions.CultureInvariant);
    private static readonly Regex Fraction = new(@",\s*(\d+(?:\.\d+)?)\s*\)", RegexOptions.CultureInvariant);

    private readonly Uri? _configured;
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private Uri? _service;
    private bool _disposed;

    /// <param name="serviceUri">The service's address; null finds it through the service itself.</param>
    public FoundryLocalTranslationProvider(Uri? serviceUri = null) => _configured = serviceUri;

    public async Task<TranslationModelStatus> CheckModelAsync(TranslationSettings settings, CancellationToken cancellationToken)
    {
        var (model, status) = await FindModelAsync(settings, cancellationToken);
        return status ?? (model!.Downloaded
            ? new(TranslationModelState.Ready, MessageText.Get(MessageKey.LocalModelReady))
            : new(TranslationModelState.NotInstalled, MessageText.Get(MessageKey.LocalModelSetupRequired)));
    }

    public async Task<TranslationModelStatus> DownloadModelAsync(
        TranslationSettings settings, IProgress<float>? progress, CancellationToken cancellationToken)
    {
        var (model, status) = await FindModelAsync(settings, cancellationToken);
        if (status is not null)
            return status;
        if (!model!.Downloaded)
        {
            var entry = model.Entry;
            // The body the service's own clients send: the catalog entry, with the Azure Foundry
            // provider named as its local download source, and progress over this response.
            var body = new
            {
                model = new
                {
                    Name = entry.Name,
                    Uri = entry.Uri,
                    Publisher = entry.Publisher,
                    ProviderType = entry.ProviderType == "AzureFoundry" ? "AzureFoundryLocal" : entry.ProviderType,
                    PromptTemplate = entry.PromptTemplate,
                },
                IgnorePipeReport = true,
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(model.Service, "openai/download"))
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var outcome = await ReadDownloadAsync(response, progress, cancellationToken);
            if (outcome is not { Success: true })
            {
                DiagnosticLog.Write("Translation", $"local: download of {entry.Name} failed: {outcome?.ErrorMessage ?? "no answer"}");
                return new(TranslationModelState.Failed, MessageText.Get(MessageKey.LocalModelUnavailable));
            }
        }

        progress?.Report(100);
        return new(TranslationModelState.Ready, MessageText.Get(MessageKey.LocalModelReady));
    }

    public async Task WarmUpAsync(TranslationSettings settings, CancellationToken cancellationToken)
    {
        var model = await ReadyModelAsync(settings, cancellationToken);
        // Loaded to stay: warm-up is the user's choice to keep the model in memory. A large model
        // takes as long as it takes; the warm-up's own cancellation ends the wait.
        using var response = await _http.GetAsync(
            new Uri(model.Service, $"openai/load/{Uri.EscapeDataString(model.Entry.Name)}?unload=false"), cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<string> TranslateAsync(
        string text, TranslationLanguage targetLanguage, TranslationSettings settings, CancellationToken cancellationToken)
    {
        var model = await ReadyModelAsync(settings, cancellationToken);
        var body = new
        {
            model = model.Entry.Name,
            messages = new[]
            {
                new
                {
                    role = "system",
                    content = $"Translate the user's text into {targetLanguage.PromptName}. Reply with the translation only, "
                        + "with no notes, quotes or explanations. Keep its line breaks, numbers, names and punctuation.",
                },
                new { role = "user", content = text },
            },
            temperature = 0,
            max_tokens = Math.Min(4096, 64 + text.Length * 4),
            stream = false,
        };
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsync(new Uri(model.Service, "v1/chat/completions"),
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            Forget(exception);
            throw new TranslationProviderException(MessageText.Get(MessageKey.LocalTranslationUnavailable));
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                DiagnosticLog.Write("Translation", $"local: HTTP {(int)response.StatusCode} from chat completions");
                throw new TranslationProviderException(MessageText.Get(MessageKey.LocalTranslationUnavailable));
            }

            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var choice = answer.RootElement.GetProperty("choices")[0];
            if (choice.TryGetProperty("finish_reason", out var reason) && reason.ValueKind == JsonValueKind.String
                && reason.GetString() == "length")
                throw new TranslationProviderException(MessageText.Get(MessageKey.LocalModelAnswerCutOff));
            return choice.GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
        }
    }

    public Task<TranslationModelStatus> TestCloudConnectionAsync(TranslationSettings settings, CancellationToken cancellationToken)
        => Task.FromResult(new TranslationModelStatus(
            TranslationModelState.Unavailable, MessageText.Get(MessageKey.CloudTranslationUnavailable)));

    /// <summary>The on-device model has no cloud key.</summary>
    public bool HasCloudCredential() => false;

    public bool SaveCloudCredential(string credential) => false;

    public void DeleteCloudCredential()
    {
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _http.Dispose();
    }

    /// <summary>The model to translate with: found, and downloaded.</summary>
    private async Task<FoundModel> ReadyModelAsync(TranslationSettings settings, CancellationToken cancellationToken)
    {
        var (model, status) = await FindModelAsync(settings, cancellationToken);
        if (status is not null)
            throw new TranslationProviderException(status.Message);
        return model!.Downloaded ? model : throw new TranslationModelNotReadyException();
    }

    /// <summary>
    /// The catalog variant of the settings' model for this machine, and whether it is downloaded;
    /// or, instead, the status that says why there is none. A downloaded variant of the alias is
    /// taken before the preferred one, so a model the user already has is used.
    /// </summary>
    private async Task<(FoundModel? Model, TranslationModelStatus? Status)> FindModelAsync(
        TranslationSettings settings, CancellationToken cancellationToken)
    {
        var service = await ServiceAsync(cancellationToken);
        if (service is null)
            return (null, new(TranslationModelState.Unavailable, MessageText.Get(MessageKey.LocalModelUnavailable)));

        string alias = TranslationModelCatalog.Resolve(settings.ModelAlias).Alias;
        CatalogEntry[] catalog;
        string[] downloaded;
        try
        {
            using var timeout = Bounded(cancellationToken);
            catalog = await _http.GetFromJsonAsync<CatalogEntry[]>(new Uri(service, "foundry/list"), Web, timeout.Token) ?? [];
            downloaded = await _http.GetFromJsonAsync<string[]>(new Uri(service, "openai/models"), Web, timeout.Token) ?? [];
        }
        catch (HttpRequestException exception)
        {
            Forget(exception);
            return (null, new(TranslationModelState.Unavailable, MessageText.Get(MessageKey.LocalModelUnavailable)));
        }
        catch (JsonException)
        {
            return (null, new(TranslationModelState.Unavailable, MessageText.Get(MessageKey.LocalModelCatalogUnavailable)));
        }

        bool IsDownloaded(CatalogEntry entry) => downloaded.Contains(entry.Name, StringComparer.OrdinalIgnoreCase);
        var chosen = catalog
            .Where(entry => string.Equals(entry.Alias, alias, StringComparison.OrdinalIgnoreCase))
            .OrderBy(entry => IsDownloaded(entry) ? 0 : 1)
            .ThenBy(entry => RuntimeRank(entry.Runtime?.ExecutionProvider))
            .FirstOrDefault();
        return chosen is null
            ? (null, new(TranslationModelState.Unavailable, MessageText.Get(MessageKey.LocalModelCatalogUnavailable)))
            : (new FoundModel(service, chosen, IsDownloaded(chosen)), null);
    }

    private static int RuntimeRank(string? executionProvider)
    {
        int index = Array.FindIndex(PreferredRuntimes,
            runtime => executionProvider?.Contains(runtime, StringComparison.OrdinalIgnoreCase) == true);
        return index < 0 ? PreferredRuntimes.Length : index;
    }

    /// <summary>
    /// Progress lines until the final JSON answer. The service writes progress as
    /// <c>("file", 0.42)</c> fractions or as percentages; both are reported from 0 to 100, rising only.
    /// </summary>
    private static async Task<DownloadAnswer?> ReadDownloadAsync(
        HttpResponseMessage response, IProgress<float>? progress, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        var final = new StringBuilder();
        float reported = 0;
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Everything from the first line that opens an object on is the answer.
            if (final.Length > 0 || line.TrimStart().StartsWith('{'))
            {
                final.AppendLine(line);
                continue;
            }

            float? value = LastProgress(line);
            if (value > reported)
            {
                reported = value.Value;
                progress?.Report(reported);
            }
        }

        return final.Length == 0 ? null : JsonSerializer.Deserialize<DownloadAnswer>(final.ToString(), Web);
    }

    private static float? LastProgress(string text)
    {
        var percents = Percent.Matches(text);
        if (percents.Count > 0)
            return Math.Min(100, float.Parse(percents[^1].Groups[1].Value, CultureInfo.InvariantCulture));
        var fractions = Fraction.Matches(text);
        return fractions.Count > 0
            ? Math.Min(100, 100 * float.Parse(fractions[^1].Groups[1].Value, CultureInfo.InvariantCulture))
            : null;
    }

    /// <summary>The configured address, or the one the running service reports; starts the service
    /// once when it is not running. Null when there is no service to reach.</summary>
    private async Task<Uri?> ServiceAsync(CancellationToken cancellationToken)
    {
        if (_configured is not null)
            return _configured;
        if (_service is not null)
            return _service;
        try
        {
            _service = await StatusAsync(cancellationToken);
            if (_service is null)
            {
                // "service start" keeps running with the service: it is not waited for.
                using var start = Process.Start(new ProcessStartInfo("foundry", "service start")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                for (int attempt = 0; attempt < 20 && _service is null; attempt++)
                {
                    await Task.Delay(500, cancellationToken);
                    _service = await StatusAsync(cancellationToken);
                }
            }
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Foundry Local is not installed.
            DiagnosticLog.Write("Translation", $"local: the foundry command could not run: {exception.Message}");
        }

        return _service;
    }

    /// <summary>The address in <c>foundry service status</c>'s answer, or null when it names none.</summary>
    private static async Task<Uri?> StatusAsync(CancellationToken cancellationToken)
    {
        using var status = Process.Start(new ProcessStartInfo("foundry", "service status")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        })!;
        string output = await status.StandardOutput.ReadToEndAsync(cancellationToken);
        await status.WaitForExitAsync(cancellationToken);
        var match = ServiceAddress.Match(output);
        return match.Success ? new Uri(match.Value + "/") : null;
    }

    /// <summary>A service that stopped answering may come back on another port: found again next time.</summary>
    private void Forget(HttpRequestException exception)
    {
        DiagnosticLog.Write("Translation", $"local: the service did not answer: {exception.Message}");
        _service = null;
    }

    private static CancellationTokenSource Bounded(CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(ManagementTimeout);
        return source;
    }

    private sealed record FoundModel(Uri Service, CatalogEntry Entry, bool Downloaded);

    /// <summary>One model of <c>GET /foundry/list</c>, with the fields a download sends back.</summary>
    private sealed record CatalogEntry(
        string Name,
        string Alias,
        string? Uri,
        string? Publisher,
        string? ProviderType,
        JsonElement? PromptTemplate,
        CatalogRuntime? Runtime);

    private sealed record CatalogRuntime(string? ExecutionProvider);

    private sealed record DownloadAnswer(bool Success, string? ErrorMessage);
}
