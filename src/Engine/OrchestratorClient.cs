using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Cliente HTTP mínimo do orquestrador (Node). Usa as variáveis RPA_ORCHESTRATOR_URL e RPA_ORCHESTRATOR_TOKEN.</summary>
public sealed class OrchestratorClient
{
    private readonly string? _baseUrl;
    private readonly string? _token;

    public OrchestratorClient()
    {
        // Read once at construction; later environment changes do not affect this instance.
        _baseUrl = NormalizeBaseUrl(Environment.GetEnvironmentVariable("RPA_ORCHESTRATOR_URL"));
        _token = Environment.GetEnvironmentVariable("RPA_ORCHESTRATOR_TOKEN");
    }

    /// <summary>
    /// O sidecar compõe paths iniciados por barra sobre a raiz da API do orquestrador. Portanto o valor
    /// configurado pode representar a raiz do servidor ("http://host:3000"), mas a base efetiva precisa
    /// terminar em "/api". Preserva uma URL já terminada em "/api" sem duplicar o segmento.
    /// </summary>
    internal static string? NormalizeBaseUrl(string? raw)
    {
        var baseUrl = raw?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        return baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
            ? baseUrl
            : baseUrl + "/api";
    }

    /// <summary>Configurado se a URL do orquestrador foi definida via ambiente.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_baseUrl);

    private HttpClient CreateClient(int timeoutSeconds = 30)
    {
        // A new client per call lets each request have its own timeout; callers dispose it with
        // using.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        // Without a token, requests go out with no Authorization header.
        if (!string.IsNullOrWhiteSpace(_token))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return client;
    }

    public Task<(bool Ok, string? Error)> SendLogAsync(string jobId, string? itemId, string level, string message, string? stepId)
    {
        // Timestamp in round-trip ("o") format, UTC.
        var payload = new { timestamp = DateTimeOffset.UtcNow.ToString("o"), level, message, stepId, itemId };
        // jobId is escaped because it becomes a path segment.
        return PostAsync($"/jobs/{Uri.EscapeDataString(jobId)}/logs", payload);
    }

    public Task<(bool Ok, string? Error)> SendEmailAsync(string jobId, string to, string cc, string subject, string body, string dedupeKey)
    {
        var payload = new { jobId, to, cc, subject, body, dedupeKey };
        return PostAsync("/email", payload);
    }

    public Task<(bool Ok, string? Error)> SendScreenshotAsync(string jobId, string? itemId, string? stepId, string? note, string dataBase64, int timeoutSeconds = 120)
    {
        var payload = new
        {
            itemId, stepId, note,
            mimeType = "image/jpeg",
            timestamp = DateTimeOffset.UtcNow.ToString("o"),
            dataBase64
        };
        // Uses its own timeout, 120 s by default, instead of the 30 s used by the other posts.
        return PostAsync($"/jobs/{Uri.EscapeDataString(jobId)}/screenshots", payload, timeoutSeconds);
    }

    /// <summary>Lê um asset do orquestrador; "field" opcional escolhe o campo.</summary>
    public async Task<(bool Ok, string? Value, string? Error)> GetAssetAsync(string name, string? field)
    {
        // Missing configuration is reported as a failed result, never as an exception; PostAsync
        // does the same.
        if (!IsConfigured) return (false, null, "orquestrador não configurado (defina RPA_ORCHESTRATOR_URL)");
        try
        {
            using var client = CreateClient();
            var path = "/assets/" + Uri.EscapeDataString(name);
            if (!string.IsNullOrWhiteSpace(field)) path += "?field=" + Uri.EscapeDataString(field);
            var resp = await client.GetAsync(_baseUrl + path);
            var text = await resp.Content.ReadAsStringAsync();
            // On a non-success status only the code is reported; the body read above is discarded.
            if (!resp.IsSuccessStatusCode) return (false, null, $"asset HTTP {(int)resp.StatusCode}");
            // a API devolve { value, ... }; tenta esse formato antes do texto bruto
            try
            {
                using var json = JsonDocument.Parse(text);
                // For a JSON object with "value", a string returns as is and any other kind
                // returns its JSON text ({"value":5} → "5"). Non-JSON text, a non-object root or
                // no "value" all return the raw body.
                if (json.RootElement.TryGetProperty("value", out var v))
                    return (true, v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString(), null);
            }
            catch { /* não é JSON — devolve o corpo como veio */ }
            return (true, text, null);
        }
        catch (Exception ex) { return (false, null, "falha ao obter asset: " + ex.Message); }
    }

    private async Task<(bool Ok, string? Error)> PostAsync(string path, object payload, int timeoutSeconds = 30)
    {
        if (!IsConfigured) return (false, "orquestrador não configurado (defina RPA_ORCHESTRATOR_URL)");
        try
        {
            using var client = CreateClient(timeoutSeconds);
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(_baseUrl + path, content);
            // Failure carries only the status code; the response body is not read.
            return resp.IsSuccessStatusCode ? (true, null) : (false, $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
