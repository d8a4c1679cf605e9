/*
 * Sends JSON POST requests to an OpenAI-style HTTP API and turns the replies into model text or
 * embedding vectors. Respond and Embed each build a payload and pass it to Send. Send checks the
 * key and the per-instance call budget, adds bearer authorization, turns failure status codes into
 * hints, buffers the body and parses it as JSON. Calls, InputTokens and OutputTokens add up across
 * every request made through one instance, so the limit and the totals cover all work done with
 * it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenviLix.Engine;

/// <summary>Minimal HTTPS OpenAI adapter. It performs only explicitly requested, bounded API calls.</summary>
public sealed class OpenAiApi(HttpClient http, string baseUrl, string apiKey, int maxCalls) : IEngineApi
{
    /// <summary>
    /// Counts requests that were attempted, not ones that succeeded, because Send increments it
    /// before sending.
    /// </summary>
    public int Calls { get; private set; }
    public int InputTokens { get; private set; }
    public int OutputTokens { get; private set; }

    private async Task<JsonDocument> Send(string path, object payload, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) throw new EngineException("Set OPENAI_API_KEY in this terminal session before making API calls.");
        // The check runs before the increment, so with maxCalls 3 the first three calls go out and
        // the fourth throws; with maxCalls 0 every call throws.
        if (Calls >= maxCalls) throw new EngineException($"The command reached its limit of {maxCalls} API calls. Completed work is saved; adjust maxApiCalls for a later command if needed.");
        ct.ThrowIfCancellationRequested();
        // Incremented before the request goes out, so a request that fails with an HTTP error or
        // is cancelled still uses up the budget.
        Calls++;
        // TrimEnd lets a base URL with or without a trailing slash give the same endpoint, for
        // example ".../v1/" plus "responses" gives ".../v1/responses".
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        request.Content = JsonContent.Create(payload);
        // ResponseHeadersRead returns once the headers arrive, so the status check below runs
        // before any body is read.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            string hint = response.StatusCode switch { System.Net.HttpStatusCode.Unauthorized => "Check OPENAI_API_KEY.", System.Net.HttpStatusCode.Forbidden => "Check the key's project permissions and model access.", System.Net.HttpStatusCode.TooManyRequests => "Check your API quota or rate limit, then retry later.", System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound => "Check the configured model and API settings.", _ => "Try again later." };
            throw new EngineException($"OpenAI {path} returned HTTP {(int)response.StatusCode}. {hint} No automatic retry was made.");
        }
        // Caps the buffered body at 8,388,608 bytes; a larger body makes buffering fail instead of
        // being parsed.
        await response.Content.LoadIntoBufferAsync(8 * 1024 * 1024, ct);
        // The caller owns the returned JsonDocument and disposes it with its using declaration.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    public async Task<ModelReply> Respond(string model, string instructions, string input, int maxOutputTokens, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(model)) throw new EngineException("Set model in engine.yaml to a Responses API model available in your OpenAI project.");
        using var doc = await Send("responses", new { model, instructions, input, max_output_tokens = maxOutputTokens, store = false }, ct);
        var root = doc.RootElement;
        int inputTokens = 0, outputTokens = 0;
        // Usage is added before the status check, so tokens from an incomplete response still
        // count toward the totals.
        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            inputTokens = Number(usage, "input_tokens"); outputTokens = Number(usage, "output_tokens"); InputTokens += inputTokens; OutputTokens += outputTokens;
        }
        // A missing status and any value other than "completed" are both rejected.
        if (!root.TryGetProperty("status", out var status) || status.GetString() != "completed") throw new EngineException("OpenAI did not return a completed response. It was not recorded as a successful Agent contribution. Check maxOutputTokens or retry later.");
        var parts = new List<string>();
        // Only items of type "message" are read, and other output items are skipped; a refusal
        // anywhere aborts the whole reply, even if text was already collected.
        foreach (var item in root.GetProperty("output").EnumerateArray()) if (item.GetProperty("type").GetString() == "message") foreach (var content in item.GetProperty("content").EnumerateArray())
                {
                    if (content.GetProperty("type").GetString() == "refusal") throw new EngineException("The model declined this assignment. No contribution was saved for this turn.");
                    if (content.GetProperty("type").GetString() == "output_text") parts.Add(content.GetProperty("text").GetString() ?? "");
                }
        // The check joins the parts with no separator, so several whitespace-only parts still
        // count as no text; the reply itself joins them with newlines.
        if (parts.Count == 0 || string.IsNullOrWhiteSpace(string.Join("", parts))) throw new EngineException("OpenAI returned no text for this turn.");
        return new ModelReply(string.Join("\n", parts), inputTokens, outputTokens);
    }

    public async Task<IReadOnlyList<float[]>> Embed(IReadOnlyList<string> input, string model, int dimensions, CancellationToken ct)
    {
        using var doc = await Send("embeddings", new { model, input, dimensions, encoding_format = "float" }, ct);
        var root = doc.RootElement;
        // Embedding usage reports prompt_tokens, which are added to InputTokens only.
        if (root.TryGetProperty("usage", out var usage)) InputTokens += Number(usage, "prompt_tokens");
        // Vectors are placed by each item's "index" field, so the order of items in the response
        // does not matter.
        var vectors = new float[input.Count][];
        foreach (var item in root.GetProperty("data").EnumerateArray())
        {
            int i = item.GetProperty("index").GetInt32();
            // Rejects indices outside the input range and a second vector for the same index.
            if (i < 0 || i >= input.Count || vectors[i] != null) throw new EngineException("OpenAI returned invalid embedding indices.");
            float[] vector = [.. item.GetProperty("embedding").EnumerateArray().Select(value => value.GetSingle())];
            // Each vector must have exactly the requested number of dimensions and contain no NaN
            // or infinity.
            if (vector.Length != dimensions || vector.Any(value => !float.IsFinite(value))) throw new EngineException("OpenAI returned an invalid embedding vector.");
            vectors[i] = vector;
        }
        // Every input needs a vector; for example, three inputs with only two returned items fail
        // here.
        if (vectors.Any(vector => vector == null)) throw new EngineException("OpenAI returned an incomplete embedding batch.");
        return vectors;
    }

    /// <summary>
    /// A missing property or one that is not an Int32 yields 0 rather than throwing.
    /// </summary>
    private static int Number(JsonElement parent, string property) => parent.TryGetProperty(property, out var value) && value.TryGetInt32(out int result) ? result : 0;
}
