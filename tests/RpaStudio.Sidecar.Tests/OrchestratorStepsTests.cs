/*
 * Runs orchestrator steps through the flow executor against an HttpListener on a free local port.
 * The listener records each call's method, path, Authorization header and body. The constructor
 * starts the server and points the orchestrator environment variables at it before building the
 * flow; Dispose restores the earlier values. xUnit builds a new instance per test, so every test
 * gets its own server, call list and context.
 */
using System.Net;
using System.Text;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Ui;
using static RpaStudio.Sidecar.Tests.Harness;

namespace RpaStudio.Sidecar.Tests;

/// <summary>The orchestrator steps against a local HTTP server that records every call.</summary>
public sealed class OrchestratorStepsTests : IDisposable
{
    /// <summary>
    /// One overlay thread serves every test in the class.
    /// </summary>
    static readonly HighlightOverlay Overlay = HighlightOverlay.StartOnOwnThread();
    readonly string? _url = Environment.GetEnvironmentVariable("RPA_ORCHESTRATOR_URL");
    readonly string? _token = Environment.GetEnvironmentVariable("RPA_ORCHESTRATOR_TOKEN");
    readonly HttpListener _server = new();
    readonly List<(string Call, string? Auth, string Body)> _calls = new();
    readonly FlowExecutor _flow;
    /// <summary>
    /// jobId and itemId feed the orchestrator paths and bodies, and nome feeds the templates.
    /// </summary>
    readonly Dictionary<string, object?> _ctx = new() { ["jobId"] = "J1", ["itemId"] = "I9", ["nome"] = "Ana" };

    public OrchestratorStepsTests()
    {
        var port = LocalServer.FreePort();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _ = Task.Run(Serve);
        // OrchestratorClient reads these once, when StepExecutor and CredentialProvider are built.
        Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_TOKEN", "tok");
        _flow = Flow(Overlay);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // Closing the listener in Dispose makes the pending wait throw, which ends the loop.
            try { c = await _server.GetContextAsync(); } catch { return; }
            var body = new StreamReader(c.Request.InputStream).ReadToEnd();
            lock (_calls) _calls.Add((c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery, c.Request.Headers["Authorization"], body));
            var asset = c.Request.Url.AbsolutePath == "/api/assets/erp";
            // Only the erp asset and POST calls succeed; any other GET, such as another asset,
            // gets 404 with an empty JSON body.
            c.Response.StatusCode = asset || c.Request.HttpMethod == "POST" ? 200 : 404;
            var bytes = Encoding.UTF8.GetBytes(asset ? "{\"value\":\"s3nh@\"}" : "{}");
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        _server.Close();
        Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_URL", _url);
        Environment.SetEnvironmentVariable("RPA_ORCHESTRATOR_TOKEN", _token);
    }

    [Theory]
    [InlineData("sendLog")]
    [InlineData("sendScreenshot")]
    public void AJobStepWithoutJobIdFails(string type)
    {
        // With no jobId the step fails before it sends anything, so no call reaches the server.
        _ctx.Remove("jobId");
        var r = _flow.Run("[{'id':'s','type':'" + type + "','params':{'message':'oi','note':'oi'}}]", _ctx).Single();
        Assert.StartsWith("jobId ausente", r.Error);
        Assert.Empty(_calls);
    }

    [Theory]
    [InlineData("sendLog", "'message':'Oi {{nome}}'", "POST /api/jobs/J1/logs", "\"level\":\"info\",\"message\":\"Oi Ana\",\"stepId\":\"s\",\"itemId\":\"I9\"")]
    [InlineData("sendEmail", "'to':'a@b.c','subject':'Pedido {{nome}}','body':'corpo','dedupeKey':'k1'", "POST /api/email",
        "{\"jobId\":\"J1\",\"to\":\"a@b.c\",\"cc\":\"\",\"subject\":\"Pedido Ana\",\"body\":\"corpo\",\"dedupeKey\":\"k1\"}")]
    [InlineData("sendScreenshot", "'note':'tela de {{nome}}'", "POST /api/jobs/J1/screenshots", "\"itemId\":\"I9\",\"stepId\":\"s\",\"note\":\"tela de Ana\",\"mimeType\":\"image/jpeg\"")]
    public void StepIsSentToTheOrchestrator(string type, string prms, string call, string body)
    {
        var r = _flow.Run("[{'id':'s','type':'" + type + "','params':{" + prms + "}}]", _ctx).Single();
        Assert.True(r.Ok, r.Error);
        var sent = Assert.Single(_calls);
        Assert.Equal((call, "Bearer tok"), (sent.Call, sent.Auth));
        // Contains rather than Equal, so fields the step sends beyond the listed ones do not break
        // the check.
        Assert.Contains(body, sent.Body);
    }

    [Fact]
    public void AssetGoesToTheVariableAndServesCredentialPlaceholders()
    {
        var r = _flow.Run("[{'id':'a','type':'getAsset','params':{'name':'erp','field':'senha','saveTo':'pw'}},"
            + Set("c", "{{credential:erp.senha}}") + ",{'id':'x','type':'getAsset','params':{'name':'outro','saveTo':'y'}}]", _ctx);
        Assert.True(r[0].Ok);
        Assert.Null(r[0].Output);
        Assert.Equal("s3nh@", _ctx["pw"]);
        Assert.Equal("s3nh@", _ctx["c"]);
        Assert.StartsWith("Falha ao obter o asset \"outro\": asset HTTP 404", r[2].Error);
        // The getAsset step and the credential placeholder each fetch erp, so erp is called twice,
        // with field senha both times.
        Assert.Equal(new[] { "GET /api/assets/erp?field=senha", "GET /api/assets/erp?field=senha", "GET /api/assets/outro" }, _calls.Select(c => c.Call));
    }
}
