using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace RenviLix.Client;

public sealed record TemplateRequest(string? Template, string? Language, string Handle, string? Link, string? Action, string? Rationale);

public sealed record TemplateText(string Text);

/// <summary>
/// Has the service render a call-to-action template; the key is sent as a bearer token.
/// </summary>
public sealed class TemplateManager(HttpClient http, string baseUrl, string apiKey)
{
    /// <summary>
    /// Null optional arguments are sent as JSON nulls. handle is the only non-nullable one.
    /// </summary>
    public async Task<string> One(string? template, string? language, string handle, string? link, string? action, string? rationale, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/api/templates/render")
        {
            Content = JsonContent.Create(new TemplateRequest(template, language, handle, link, action, rationale))
        };
        // The header is set on this request rather than on the shared HttpClient, so the key is
        // attached only to this call.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return (await RenviLixApiClient.ReadAsync<TemplateText>(http.SendAsync(request, ct), ct)).Text;
    }
}
