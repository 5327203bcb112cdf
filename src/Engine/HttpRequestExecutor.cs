using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Executa o step httpRequest: method, url, headers, body e saveTo, com url, valores dos headers e
/// corpo resolvidos pelo <see cref="PlaceholderResolver"/>.
/// </summary>
public sealed class HttpRequestExecutor
{
    private readonly PlaceholderResolver _resolver;

    public HttpRequestExecutor(PlaceholderResolver resolver) => _resolver = resolver;

    public async Task<(bool success, object? output, string? error)> ExecuteAsync(StepModel step, Dictionary<string, object?> context, int timeoutMs)
    {
        var p = step.Params;
        string? param(string name) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
                // Non-string JSON (an object body, a number) is sent as its raw JSON text.
                ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()
                : null;

        var url = _resolver.Resolve(param("url") ?? "", context).Trim();
        if (url.Length == 0) return (false, null, "URL ausente na requisição HTTP");
        var method = (param("method") ?? "").Trim();
        if (method.Length == 0) method = "GET";

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            using var request = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url);
            var body = param("body");
            string? contentType = null;
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("headers", out var hs) && hs.ValueKind == JsonValueKind.Object)
            {
                foreach (var h in hs.EnumerateObject())
                {
                    var value = _resolver.Resolve(h.Value.ValueKind == JsonValueKind.String ? h.Value.GetString() ?? "" : h.Value.GetRawText(), context);
                    // Content-Type belongs to the content, not to the request headers.
                    if (h.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
                    else request.Headers.TryAddWithoutValidation(h.Name, value);
                }
            }
            if (body != null)
            {
                request.Content = new StringContent(_resolver.Resolve(body, context), Encoding.UTF8);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/json; charset=utf-8");
            }

            using var resp = await client.SendAsync(request);
            var text = await resp.Content.ReadAsStringAsync();
            var status = (int)resp.StatusCode;
            // The body is saved even on an error status, so a flow that continues on error can read it.
            var saveTo = param("saveTo");
            if (!string.IsNullOrWhiteSpace(saveTo)) context[saveTo!] = text;
            var output = new { status, body = text };
            return resp.IsSuccessStatusCode
                ? (true, output, null)
                : (false, output, $"HTTP {status} {resp.ReasonPhrase}: a requisição não teve sucesso");
        }
        catch (TaskCanceledException)
        {
            // The URL is left out of messages: it may carry a resolved credential.
            return (false, null, $"Tempo esgotado ({timeoutMs} ms) na requisição HTTP");
        }
        catch (Exception ex)
        {
            return (false, null, "Falha na requisição HTTP: " + ex.Message);
        }
    }
}
