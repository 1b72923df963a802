/*
 * Sends text to the Azure Translator REST service with a stored subscription key, and reports
 * whether that key is configured and working. TranslateAsync reads the key, builds a new POST
 * request on each attempt, and retries only on 429 and 503 responses. Each retry waits for the
 * server's Retry-After value or a fixed backoff. It stops after four attempts, or when the next
 * wait would exceed the remaining retry budget. The status methods turn key presence or a test
 * translation into a TranslationModelStatus, and one HttpClient with a 30 second per-request
 * timeout is shared until Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SmartInput.App.Services;
using SmartInput.Core.Settings;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services.Translation;

internal sealed class AzureTranslationProvider(
    ITranslationCredentialStore credentialStore,
    HttpMessageHandler? handler = null) : ITranslationProvider
{
    private readonly ITranslationCredentialStore _credentialStore = credentialStore;
    /// <summary>
    /// When a handler is supplied, the client wraps it with the default disposeHandler of true, so
    /// disposing this provider also disposes that handler.
    /// </summary>
    private readonly HttpClient _httpClient = handler is null
        ? new HttpClient { BaseAddress = Endpoint, Timeout = TimeSpan.FromSeconds(30) }
        : new HttpClient(handler) { BaseAddress = Endpoint, Timeout = TimeSpan.FromSeconds(30) };
    private bool _disposed;

    internal const int MaximumAttempts = 4;
    /// <summary>
    /// Fallback waits indexed by attempt number when the response carries no Retry-After header.
    /// </summary>
    private static readonly TimeSpan[] DefaultRetryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4)
    ];

    /// <summary>
    /// Only the delays actually waited count against this budget; time spent inside requests does
    /// not.
    /// </summary>
    internal static readonly TimeSpan RetryBudget = TimeSpan.FromSeconds(20);

    internal static string RateLimitedMessage =>
        MessageText.Get(MessageKey.AzureQuotaReached);

    internal static string UnavailableMessage =>
        MessageText.Get(MessageKey.AzureTemporarilyUnavailable);
    private static readonly Uri Endpoint = new("https://api.cognitive.microsofttranslator.com/");

    /// <summary>
    /// Replaceable wait used between attempts; it receives the caller's cancellation token, so
    /// cancelling ends a pending wait.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    public Task<TranslationModelStatus> CheckModelAsync(
        TranslationSettings settings,
        CancellationToken cancellationToken)
    {
        // No network call is made; the status depends only on whether the credential store reports
        // a key.
        return Task.FromResult(
            HasCloudCredential()
                ? new TranslationModelStatus(
                    TranslationModelState.Ready,
                    MessageText.Get(MessageKey.AzureConfigured))
                : new TranslationModelStatus(
                    TranslationModelState.ConfigurationRequired,
                    MessageText.Get(MessageKey.AzureAddKey)));
    }

    public Task<TranslationModelStatus> DownloadModelAsync(
        TranslationSettings settings,
        IProgress<float>? progress,
        CancellationToken cancellationToken)
    {
        // There is no model to fetch for a cloud service, so downloading just reports the same
        // key-based status and never reports progress.
        return CheckModelAsync(settings, cancellationToken);
    }

    public Task WarmUpAsync(
        TranslationSettings settings,
        CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async Task<string> TranslateAsync(
        string text,
        TranslationLanguage targetLanguage,
        TranslationSettings settings,
        CancellationToken cancellationToken)
    {
        // A missing or blank key fails before any request is sent.
        var credential = _credentialStore.Read();
        if (string.IsNullOrWhiteSpace(credential))
            throw new TranslationModelNotReadyException();
        var elapsed = TimeSpan.Zero;

        for (var attempt = 1; ; attempt++)
        {
            // A fresh request is built on every attempt because an HttpRequestMessage cannot be
            // sent twice; each attempt also gets a new trace id.
            using var request = CreateRequest(text, targetLanguage, settings, credential);
            using var response = await _httpClient
                .SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
                return await ReadTranslationAsync(response, cancellationToken);

            var message = Describe(response.StatusCode);
            // Any failure other than 429 or 503, such as 401 or 400, throws on the first attempt
            // without waiting.
            if (!IsRetried(response.StatusCode))
                throw new TranslationProviderException(message);

            var delay = RetryDelay(response.Headers.RetryAfter, attempt);
            var remaining = RetryBudget - elapsed;
            // With the default waits of 1, 2 and 4 s, attempts 1 to 3 wait 7 s in total, and
            // attempt 4 gives up without waiting. If a first 429 carries Retry-After of 25 s, 25
            // exceeds the 20 s budget, so it fails at once with a message asking to try again in
            // 25 s.
            if (attempt >= MaximumAttempts || delay > remaining)
            {
                DiagnosticLog.Write("Translation",
                    $"azure: HTTP {(int)response.StatusCode} after {attempt} attempt(s), " +
                    $"retry-after {delay.TotalSeconds:F0} s, gave up");
                throw new TranslationProviderException(
                    delay > remaining
                        ? MessageText.Format(
                            MessageKey.AzureTryAgainIn,
                            message,
                            (int)Math.Ceiling(delay.TotalSeconds))
                        : message);
            }

            DiagnosticLog.Write("Translation",
                $"azure: HTTP {(int)response.StatusCode} on attempt {attempt}, " +
                $"retrying after {delay.TotalMilliseconds:F0} ms");
            await Delay(delay, cancellationToken);
            elapsed += delay;
        }
    }

    internal static bool IsRetried(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable;

    internal static TimeSpan RetryDelay(
        RetryConditionHeaderValue? retryAfter,
        int attempt)
    {
        // A relative Retry-After is used as is, and a negative one becomes zero.
        if (retryAfter?.Delta is { } delta)
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;

        if (retryAfter?.Date is { } date)
        {
            // An absolute Retry-After date becomes the time left until then, and zero if that date
            // has passed.
            var until = date - DateTimeOffset.UtcNow;
            return until < TimeSpan.Zero ? TimeSpan.Zero : until;
        }

        // The attempt is clamped to 1 to 3 before the array lookup, so attempt 1 waits 1 s,
        // attempt 2 waits 2 s, and attempt 4 or later reuses the 4 s entry.
        return DefaultRetryDelays[
            Math.Clamp(attempt, 1, DefaultRetryDelays.Length) - 1];
    }

    private static string Describe(HttpStatusCode statusCode) =>
        statusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                MessageText.Get(MessageKey.AzureRejectedKey),
            HttpStatusCode.TooManyRequests => RateLimitedMessage,
            HttpStatusCode.ServiceUnavailable => UnavailableMessage,
            _ => MessageText.Format(MessageKey.AzureHttpStatus, (int)statusCode)
        };

    public bool HasCloudCredential()
    {
        // Any exception from the store counts as having no key, so status checks never throw for
        // storage errors.
        try { return _credentialStore.Exists(); }
        catch { return false; }
    }

    public bool SaveCloudCredential(string credential) =>
        _credentialStore.Save(credential);

    public void DeleteCloudCredential() => _credentialStore.Delete();

    public async Task<TranslationModelStatus> TestCloudConnectionAsync(
        TranslationSettings settings,
        CancellationToken cancellationToken)
    {
        if (!HasCloudCredential())
            return new TranslationModelStatus(
                TranslationModelState.ConfigurationRequired,
                MessageText.Get(MessageKey.AzureSaveKeyFirst));

        try
        {
            // A short sample text is translated into English with the saved key, which checks both
            // the key and the region against the live service.
            await TranslateAsync(
                "Fennovo connection test",
                TranslationLanguageCatalog.Resolve("en"),
                settings,
                cancellationToken);
            return new TranslationModelStatus(
                TranslationModelState.Ready,
                MessageText.Get(MessageKey.AzureConnectionVerified));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed to the caller rather than reported as a failed test.
            throw;
        }
        catch (HttpRequestException)
        {
            return new TranslationModelStatus(
                TranslationModelState.Failed,
                MessageText.Get(MessageKey.AzureUnreachable));
        }
        catch (InvalidOperationException exception)
        {
            // Exceptions that are or derive from InvalidOperationException report their own
            // message; anything else gets a generic not-verified message.
            return new TranslationModelStatus(TranslationModelState.Failed, exception.Message);
        }
        catch
        {
            return new TranslationModelStatus(
                TranslationModelState.Failed,
                MessageText.Get(MessageKey.AzureNotVerified));
        }
    }

    private static HttpRequestMessage CreateRequest(
        string text,
        TranslationLanguage targetLanguage,
        TranslationSettings settings,
        string key)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            "translate?api-version=3.0&to=" + Uri.EscapeDataString(targetLanguage.Code));
        request.Headers.Add("Ocp-Apim-Subscription-Key", key);
        request.Headers.Add("X-ClientTraceId", Guid.NewGuid().ToString());
        // The region header is left off when the region is "global" in any letter case, and sent
        // with the configured value otherwise.
        if (!string.Equals(settings.AzureRegion, "global", StringComparison.OrdinalIgnoreCase))
            request.Headers.Add("Ocp-Apim-Subscription-Region", settings.AzureRegion);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The service expects a JSON array of objects with a Text property, even for a single
        // string.
        request.Content = JsonContent.Create<AzureTextRequest[]>([new AzureTextRequest(text)]);
        return request;
    }

    private static async Task<string> ReadTranslationAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await using var body = await response.Content
            .ReadAsStreamAsync(cancellationToken);
        // Case-insensitive matching lets the service's lowercase translations and text properties
        // bind to these records.
        var translations = await JsonSerializer
            .DeserializeAsync<AzureTranslationResponse[]>(
                body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);

        // Only the first translation of the first item is used; a null body or empty arrays give
        // an empty string instead of an error.
        return translations?.FirstOrDefault()?.Translations?.FirstOrDefault()?.Text
            ?? string.Empty;
    }

    public void Dispose()
    {
        // A flag makes repeated calls harmless, so the client is disposed only once.
        if (_disposed)
            return;

        _disposed = true;
        _httpClient.Dispose();
    }

    private sealed record AzureTextRequest(string Text);

    private sealed record AzureTranslationResponse(AzureTranslation[]? Translations);

    private sealed record AzureTranslation(string Text, string To);
}
