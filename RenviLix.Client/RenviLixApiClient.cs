/*
 * Wraps an HttpClient with one typed method per service endpoint, each of which builds a request
 * and hands the pending response to the shared ReadAsync helper. ReadAsync turns a non-success
 * status into an HttpRequestException, using the server's JSON "error" text when there is one, and
 * otherwise deserializes the body into the requested type. The two market calls send the runtime's
 * provider and model and build their URL from a configured base URL. Every other call uses a
 * relative path, which HttpClient resolves against its own BaseAddress.
 */
#nullable enable
using System.Net.Http.Json;
using System.Text.Json;
using RenviLix.Client.Angels;
using RenviLix.Client.Influencers;
using RenviLix.Client.Marketplace;
using RenviLix.Client.Models;

namespace RenviLix.Client;

/// <summary>HTTP client for the service API.</summary>
public sealed class RenviLixApiClient(HttpClient http)
{
    /// <summary>
    /// Stays empty when only the primary constructor is used, so the market calls then post to the
    /// root-relative path "/api/market/...".
    /// </summary>
    private readonly string baseUrl = "";
    /// <summary>
    /// Defaults to a new ProviderRuntime unless the three-argument constructor supplies one; only
    /// AssessAsync and WorkAsync read it.
    /// </summary>
    private readonly ProviderRuntime runtime = new();

    /// <summary>
    /// For the market calls, which post to this base URL with the runtime's provider and model.
    /// </summary>
    public RenviLixApiClient(HttpClient http, string baseUrl, ProviderRuntime runtime) : this(http)
    {
        this.baseUrl = baseUrl.TrimEnd('/');
        this.runtime = runtime;
    }

    /// <summary>
    /// Sends the input together with the current provider and model, and no template.
    /// </summary>
    public Task<MarketAssessment> AssessAsync(MarketDocumentInput input, CancellationToken ct = default)
        => ReadAsync<MarketAssessment>(http.PostAsJsonAsync(baseUrl + "/api/market/assess",
            new MarketAssessmentRequest(runtime.Provider, runtime.Model, input), ct), ct);

    /// <summary>
    /// Uses the same request shape as AssessAsync, adding the template argument.
    /// </summary>
    public Task<MarketWorkDispatch> WorkAsync(MarketDocumentInput input, string template, CancellationToken ct = default)
        => ReadAsync<MarketWorkDispatch>(http.PostAsJsonAsync(baseUrl + "/api/market/work",
            new MarketAssessmentRequest(runtime.Provider, runtime.Model, input, template), ct), ct);

    public Task<AngelIdentity> AngelIdentityAsync(CancellationToken ct = default)
        => ReadAsync<AngelIdentity>(http.GetAsync("api/angels/me", ct), ct);

    /// <summary>
    /// Reads the wrapper response and returns only its Mission, which may be null.
    /// </summary>
    public async Task<AngelMission?> NextMissionAsync(CancellationToken ct = default)
        => (await ReadAsync<AngelMissionResponse>(http.GetAsync("api/angels/missions/next", ct), ct)).Mission;

    public Task<AngelBatchReceipt> CompleteBatchAsync(long id, AngelBatchResult result, CancellationToken ct = default)
        => ReadAsync<AngelBatchReceipt>(http.PostAsJsonAsync($"api/angels/batches/{id}/complete", result, ct), ct);

    public Task<AngelSavedMessage> PublishAsync(AngelPublishRequest input, CancellationToken ct = default)
        => ReadAsync<AngelSavedMessage>(http.PostAsJsonAsync("api/angels/messages", input, ct), ct);

    public Task<AngelSavedMessage> ReplyAsync(long questionId, string text, CancellationToken ct = default)
        => ReadAsync<AngelSavedMessage>(http.PostAsJsonAsync($"api/angels/questions/{questionId}/reply",
            new AngelReplyRequest { Text = text }, ct), ct);

    public Task<InfluencerImportResult> ImportInfluencersAsync(string text, string fieldOfInterest,
        CancellationToken cancellationToken = default)
        => ReadAsync<InfluencerImportResult>(http.PostAsJsonAsync("api/influencers/import", new InfluencerImportRequest
        { Text = text, FieldOfInterest = fieldOfInterest }, cancellationToken), cancellationToken);

    public Task<MarketOnboardingInfo> MarketOnboardingAsync(CancellationToken ct = default)
        => ReadAsync<MarketOnboardingInfo>(http.GetAsync("api/marketplace/onboarding", ct), ct);

    public Task<MarketOnboardingResult> ReportMarketOnboardingAsync(MarketOnboardingInput input,
        CancellationToken ct = default)
        => ReadAsync<MarketOnboardingResult>(http.PostAsJsonAsync("api/marketplace/onboarding", input, ct), ct);

    /// <summary>
    /// The wait time travels in the JSON body rather than the URL, with a default of 25 seconds.
    /// </summary>
    public Task<MarketWork> MarketWorkAsync(int waitSeconds = 25, CancellationToken ct = default)
        => ReadAsync<MarketWork>(http.PostAsJsonAsync("api/marketplace/work",
            new MarketWaitInput { WaitSeconds = waitSeconds }, ct), ct);

    /// <summary>
    /// The body is parsed as a JsonElement and then discarded, so the task completes only after the
    /// status check and the parse succeed.
    /// </summary>
    public Task CloseStoreAsync(CancellationToken ct = default)
        => ReadAsync<JsonElement>(http.PostAsJsonAsync("api/marketplace/close", new { }, ct), ct);

    /// <summary>
    /// With no id this posts a new vitrine; with an id it sends a PUT to that vitrine's path.
    /// </summary>
    public Task<MarketVitrineCard> SaveVitrineAsync(MarketVitrineInput input, int? id = default, CancellationToken ct = default)
        => ReadAsync<MarketVitrineCard>(id is null
            ? http.PostAsJsonAsync("api/marketplace/vitrines", input, ct)
            : http.PutAsJsonAsync($"api/marketplace/vitrines/{id}", input, ct), ct);

    public Task<MarketDocumentCard> SaveMarketDocumentAsync(MarketDocumentInput input,
        CancellationToken ct = default)
        => ReadAsync<MarketDocumentCard>(http.PostAsJsonAsync("api/marketplace/documents", input, ct), ct);

    public Task<MarketMessageCard> PostMarketMessageAsync(int vitrineId, MarketPostInput input,
        CancellationToken ct = default)
        => ReadAsync<MarketMessageCard>(http.PostAsJsonAsync($"api/marketplace/vitrines/{vitrineId}/messages",
            input, ct), ct);

    public Task<MarketMessageCard> ReviewMarketMessageAsync(long id, MarketReviewInput input,
        CancellationToken ct = default)
        => ReadAsync<MarketMessageCard>(http.PostAsJsonAsync($"api/marketplace/messages/{id}/review", input, ct), ct);

    public Task<MarketMessageCard> PostToProfileAsync(Guid addressee, MarketPostInput input,
        CancellationToken ct = default)
        => ReadAsync<MarketMessageCard>(http.PostAsJsonAsync($"api/marketplace/stores/{addressee}/posts", input, ct), ct);

    /// <summary>
    /// Replies on a public work and returns the reply card. Throws an
    /// HttpRequestException when the request fails.
    /// </summary>
    public Task<MarketMessageCard> ReplyPublicAsync(Guid workId, string text,
        CancellationToken ct = default)
        => ReadAsync<MarketMessageCard>(http.PostAsJsonAsync($"api/marketplace/public-work/{workId}/reply",
            new MarketAnswerInput { Text = text }, ct), ct);

    /// <summary>
    /// Acknowledges a public work. Throws an HttpRequestException when the request fails.
    /// </summary>
    public Task AcknowledgePublicAsync(Guid workId, CancellationToken ct = default)
        => ReadAsync<JsonElement>(http.PostAsJsonAsync($"api/marketplace/public-work/{workId}/acknowledge",
            new { }, ct), ct);

    /// <summary>
    /// Answers a question and returns the result.
    /// Throws an HttpRequestException when the request fails.
    /// </summary>
    public Task<MarketQuestionResult> AnswerMarketQuestionAsync(Guid id, string text,
        CancellationToken ct = default)
        => ReadAsync<MarketQuestionResult>(http.PostAsJsonAsync($"api/marketplace/questions/{id}/answer",
            new MarketAnswerInput { Text = text }, ct), ct);

    /// <summary>
    /// Awaits the already started request, then either throws with the best available message or
    /// returns the deserialized body. Callers pass the HttpClient task directly, so request
    /// failures from HttpClient itself surface here unchanged.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(Task<HttpResponseMessage> responseTask, CancellationToken cancellationToken)
    {
        // Disposing the response also releases its content stream once reading is done.
        using var response = await responseTask;
        if (!response.IsSuccessStatusCode)
        {
            // This is the fallback message; a 404, for example, gives "Runtime returned HTTP
            // 404.".
            var message = $"Runtime returned HTTP {(int)response.StatusCode}.";
            try
            {
                // The body is parsed only to look for a string "error" property. A body such as
                // {"error":"quota exceeded"} replaces the fallback message with that text.
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                    message = error.GetString() ?? message;
            }
            catch (JsonException) { }
            // The status code goes onto the exception, so callers can branch on it without parsing
            // the message.
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        // A body that deserializes to null, such as the JSON literal null, raises an exception
        // that carries no status code.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken) ??
               throw new HttpRequestException("Runtime returned an empty API response.");
    }
}
