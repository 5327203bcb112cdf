/*
 * LocalServer listens on a free loopback port, answers every request with one fixed status and
 * body after an optional delay, and records each request's method, raw path, body and three
 * headers. OrchestratorClientTests create the client while the orchestrator environment variables
 * are briefly set. They check URL normalization, escaping, the bearer header and how answers
 * become results. HttpRequestExecutorTests run the httpRequest step both through a flow and
 * directly, covering placeholders, headers, error statuses, transport failures and timeouts.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Tests;

/// <summary>Servidor HTTP local que responde sempre o mesmo status/corpo e registra as requisições.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    /// <summary>
    /// Requests are appended under a lock by the server loop while tests read them.
    /// </summary>
    public List<(string Method, string Path, string Body, string? Auth, string? ContentType, string? Custom)> Requests { get; } = [];

    public LocalServer(int status, string body, int delayMs = 0)
    {
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The request is recorded before the delay, so even a client that times out appears in
        // Requests. Once Dispose closes the listener, GetContextAsync throws and the loop ends.
        // Write failures to a departed client are ignored.
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                using (var reader = new StreamReader(c.Request.InputStream))
                    lock (Requests) Requests.Add((c.Request.HttpMethod, c.Request.RawUrl, reader.ReadToEnd(),
                        c.Request.Headers["Authorization"], c.Request.ContentType, c.Request.Headers["X-Id"]));
                await Task.Delay(delayMs);
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                c.Response.StatusCode = status;
                try { c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close(); } catch { }
            }
        });
    }

    public static int FreePort()
    {
        // Binds to port 0, reads the port the OS assigned, and releases it again for the caller to
        // use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    public void Dispose() => _listener.Close();
}

public class OrchestratorClientTests
{
    /// <summary>
    /// The client reads RPA_ORCHESTRATOR_URL and RPA_ORCHESTRATOR_TOKEN when constructed, so the
    /// previous values are restored right afterwards. A null value removes the variable.
    /// </summary>
    private static OrchestratorClient Client(string? url, string? token)
    {
        var (oldUrl, oldToken) = (Environment.GetEnvironmentVariable("RPA_ORCHESTRATOR_URL"), Environment.GetEnvironmentVariable("RPA_ORCHESTRATOR_TOKEN"));
        Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_URL", url);
        Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_TOKEN", token);
        try { return new OrchestratorClient(); }
        finally
        {
            Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_URL", oldUrl);
            Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_TOKEN", oldToken);
        }
    }

    /// <summary>
    /// The URL gets a leading space plus a suffix. "", "/ " and "/api/" all normalize to base/api,
    /// while "/API" is kept as given. The value is the JSON "value" (string or number as text), the
    /// raw body for non-JSON, or the whole JSON when it has no "value".
    /// </summary>
    [Theory]
    [InlineData("", "tok", """{"value":"s3"}""", "s3", "/api")]
    [InlineData("/ ", null, """{"value":5}""", "5", "/api")]
    [InlineData("/api/", "tok", "texto puro", "texto puro", "/api")]
    [InlineData("/API", "tok", """{"outro":1}""", """{"outro":1}""", "/API")]
    public async Task GetAssetNormalizesTheBaseAndReadsTheValue(string suffix, string? token, string answer, string expected, string api)
    {
        using var server = new LocalServer(200, answer);
        var result = await Client(" " + server.Url + suffix, token).GetAssetAsync("meu asset", "senha");
        Assert.Equal((true, expected, (string?)null), result);
        // The asset name is escaped (space → %20), and a null token sends no Authorization header.
        Assert.Equal(("GET", api + "/assets/meu%20asset?field=senha", token is null ? null : "Bearer " + token),
            (server.Requests[0].Method, server.Requests[0].Path, server.Requests[0].Auth));
    }

    [Fact]
    public async Task SendLogPostsJsonToTheJobPath()
    {
        using var server = new LocalServer(201, "");
        var result = await Client(server.Url, "tok").SendLogAsync("j/1", "i1", "warn", "olá", "s1");
        Assert.Equal((true, (string?)null), result);
        var req = server.Requests[0];
        // The job id "j/1" is escaped as one path segment, j%2F1.
        Assert.Equal(("POST", "/api/jobs/j%2F1/logs", "Bearer tok"), (req.Method, req.Path, req.Auth));
        var body = JsonDocument.Parse(req.Body).RootElement;
        Assert.Equal(("warn", "olá", "s1", "i1"), (body.GetProperty("level").GetString(), body.GetProperty("message").GetString(),
            body.GetProperty("stepId").GetString(), body.GetProperty("itemId").GetString()));
    }

    [Fact]
    public async Task ErrorStatusIsAFailedResult()
    {
        using var server = new LocalServer(404, """{"value":"x"}""");
        // Any non-success status becomes (false, "HTTP <code>") without reading the body's value.
        Assert.Equal((false, "HTTP 404"), await Client(server.Url, null).SendEmailAsync("j", "a@b", "", "s", "b", "k"));
    }

    [Fact]
    public async Task WithoutUrlNothingIsSentAndCallsFail()
    {
        // A blank URL leaves the client unconfigured, and every call fails locally with a "não
        // configurado" error.
        var client = Client("  ", "tok");
        Assert.False(client.IsConfigured);
        var (ok, value, error) = await client.GetAssetAsync("a", null);
        Assert.False(ok);
        Assert.Null(value);
        Assert.Contains("não configurado", error);
        Assert.Contains("não configurado", (await client.SendScreenshotAsync("j", null, null, null, "AA==")).Error);
    }
}

public class HttpRequestExecutorTests
{
    private static readonly PlaceholderResolver Resolver = new(new CredentialProvider());
    private static readonly HighlightOverlay Overlay = HighlightOverlay.StartOnOwnThread();

    private static StepModel Step(string paramsJson) =>
        FlowJson.ParseStepElement(JsonDocument.Parse($$"""{"id":"h1","type":"httpRequest","params":{{paramsJson}}}""").RootElement);

    /// <summary>
    /// Reads a property by reflection, since the step Output exposes status and body only as
    /// properties of an object.
    /// </summary>
    private static object? Prop(object? output, string name) => output!.GetType().GetProperty(name)!.GetValue(output);

    /// <summary>
    /// An object body is sent as UTF-8 JSON by default, and an explicit Content-Type header
    /// overrides that.
    /// </summary>
    [Theory]
    [InlineData("", "application/json; charset=utf-8")]
    [InlineData(",'Content-Type':'text/plain'", "text/plain")]
    public void SendsTheResolvedRequestAndSavesTheBody(string extraHeader, string contentType)
    {
        using var server = new LocalServer(201, "criado");
        var ctx = new Dictionary<string, object?> { ["base"] = server.Url, ["id"] = "42", ["nome"] = "Ana" };

        // The method "post" goes out as POST. Placeholders are resolved in the URL, the header
        // values and the body, where {{credential:demo.user}} becomes "usuario". The body object
        // is serialized compactly.
        var r = Harness.Flow(Overlay).Run("[{'id':'h1','type':'httpRequest','params':{'method':'post','url':'{{base}}/itens?u={{credential:demo.user}}',"
            + "'headers':{'X-Id':'n{{id}}'" + extraHeader + "},'body':{'nome':'{{nome}}','n':1},'saveTo':'resp'}}]", ctx).Single();

        Assert.True(r.Ok, r.Error);
        Assert.Equal((201, "criado"), ((int)Prop(r.Output, "status")!, (string)Prop(r.Output, "body")!));
        Assert.Equal("criado", ctx["resp"]);
        var req = server.Requests[0];
        Assert.Equal(("POST", "/itens?u=usuario", """{"nome":"Ana","n":1}""", contentType, "n42"), (req.Method, req.Path, req.Body, req.ContentType, req.Custom));
        Assert.EndsWith("→ 201", r.Detail);
    }

    [Fact]
    public async Task ErrorStatusFailsButKeepsTheOutput()
    {
        using var server = new LocalServer(404, "não achei");
        var ctx = new Dictionary<string, object?>();
        // With no method, GET is used. A 404 fails the step but still returns status and body and
        // saves the body to saveTo.
        var (success, output, error) = await new HttpRequestExecutor(Resolver).ExecuteAsync(Step($$"""{"url":"{{server.Url}}/x","saveTo":"r"}"""), ctx, 5000);
        Assert.False(success);
        Assert.StartsWith("HTTP 404", error);
        Assert.Equal((404, "não achei"), ((int)Prop(output, "status")!, (string)Prop(output, "body")!));
        Assert.Equal("não achei", ctx["r"]);
        Assert.Equal("GET", server.Requests[0].Method);
    }

    /// <summary>
    /// Rows: no URL; a port just freed by FreePort, where the connection fails; and the slow
    /// server, whose 3000 ms delay exceeds the 300 ms timeout. None of these produces any output.
    /// </summary>
    [Theory]
    [InlineData("""{"method":"GET"}""", "URL ausente")]
    [InlineData("""{"url":"http://127.0.0.1:{{port}}/"}""", "Falha na requisição HTTP")]
    [InlineData("""{"url":"{{slow}}/"}""", "Tempo esgotado (300 ms)")]
    public async Task TransportProblemsFailWithoutOutput(string paramsJson, string expectedError)
    {
        using var slow = new LocalServer(200, "tarde", delayMs: 3000);
        var ctx = new Dictionary<string, object?> { ["port"] = LocalServer.FreePort(), ["slow"] = slow.Url };
        var (success, output, error) = await new HttpRequestExecutor(Resolver).ExecuteAsync(Step(paramsJson), ctx, 300);
        Assert.Equal((false, (object?)null), (success, output));
        Assert.StartsWith(expectedError, error);
    }
}
