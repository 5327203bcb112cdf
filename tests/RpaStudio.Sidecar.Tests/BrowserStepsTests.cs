/*
 * Tests the browser steps over a real loopback WebSocket pair. The sidecar end belongs to an
 * ExtensionBridge, and the other end is answered by an in-process fake of the extension. The
 * constructor opens a TCP connection to itself and wraps each side as a WebSocket. It then starts
 * two pumps. One feeds replies back into the bridge by request id, and the other answers each
 * command through Answer, which records it in _received. The tests run flows through Harness.Flow
 * and compare the step results, the context variables and the exact command log.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Ui;
using static RpaStudio.Sidecar.Tests.Harness;

namespace RpaStudio.Sidecar.Tests;

/// <summary>The browser steps against an in-process peer that plays the extension on the other end of the bridge's WebSocket.</summary>
public sealed class BrowserStepsTests : IDisposable
{
    static readonly HighlightOverlay Overlay = HighlightOverlay.StartOnOwnThread();
    readonly ExtensionBridge _bridge = new();
    /// <summary>
    /// Port 0 lets the OS pick a free port, which the constructor reads back from LocalEndpoint.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly TcpClient _client = new();
    readonly WebSocket _sidecarEnd, _extensionEnd;
    readonly List<string> _received = new();

    public BrowserStepsTests()
    {
        _listener.Start();
        // Connect runs before AcceptTcpClient on the same thread; the started listener queues the
        // connection, so the blocking accept returns at once instead of waiting forever.
        _client.Connect(IPAddress.Loopback, ((IPEndPoint)_listener.LocalEndpoint).Port);
        // The true argument makes the accepted side the server role of the WebSocket protocol and
        // the client side the client role, with a 30-second keep-alive.
        _sidecarEnd = WebSocketProtocol.CreateFromStream(_listener.AcceptTcpClient().GetStream(), true, null, TimeSpan.FromSeconds(30));
        _extensionEnd = WebSocketProtocol.CreateFromStream(_client.GetStream(), false, null, TimeSpan.FromSeconds(30));
        _bridge.SetSocket(_sidecarEnd);
        // The sidecar-side pump turns each reply into a BridgeResult for the matching id. output
        // is cloned because Pump disposes the JsonDocument once this handler returns, and error is
        // optional.
        _ = Task.Run(() => Pump(_sidecarEnd, m =>
        {
            _bridge.Complete(m.GetProperty("id").GetString()!, new BridgeResult(m.GetProperty("ok").GetBoolean(),
                m.GetProperty("output").Clone(), m.TryGetProperty("error", out var e) ? e.GetString() : null));
            return Task.CompletedTask;
        }));
        _ = Task.Run(() => Pump(_extensionEnd, Answer));
    }

    /// <summary>
    /// Reads frames into a 64 KiB buffer until EndOfMessage, so a fragmented message is reassembled
    /// before parsing. Any receive exception or a Close message ends the pump. Each handler is
    /// awaited before the next receive, so messages are handled in arrival order.
    /// </summary>
    static async Task Pump(WebSocket ws, Func<JsonElement, Task> onMessage)
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult r;
            try
            {
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
            }
            catch { return; }
            if (r.MessageType == WebSocketMessageType.Close) return;
            using var doc = JsonDocument.Parse(message.ToArray());
            await onMessage(doc.RootElement);
        }
    }

    /// <summary>The extension: records "command args" and answers like a page at /pedidos.</summary>
    async Task Answer(JsonElement m)
    {
        var command = m.GetProperty("command").GetString();
        var args = m.GetProperty("args");
        // Answer runs on a pump thread, so every append to the log takes the lock.
        lock (_received) _received.Add(command + " " + args.GetRawText());
        var selector = args.TryGetProperty("selector", out var s) ? s.GetString() : null;
        // Fixed page: status reports a URL under /pedidos and its title, while getText returns the
        // greeting for "body" and the price for any other selector.
        object output = command switch
        {
            "status" => new { url = "https://loja.example/pedidos?id=7", title = "Pedidos da Loja" },
            "getText" => new { value = selector == "body" ? "Bem-vindo, Ana!" : "R$ 10,00" },
            _ => new { },
        };
        // Only selector #sumiu fails, which gives step z in the main test its "Elemento não
        // encontrado" error.
        var ok = selector != "#sumiu";
        var reply = JsonSerializer.Serialize(new { id = m.GetProperty("id").GetString(), ok, output, error = ok ? null : "Elemento não encontrado: #sumiu" });
        await _extensionEnd.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(reply)), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    public void Dispose()
    {
        _client.Close();
        _listener.Stop();
    }

    /// <summary>
    /// The steps are indexed o=0 through n=11. z (index 9) fails but has continueOnError, so q
    /// still closes the browser, and n (index 11) then fails because no browser is open.
    /// </summary>
    [Fact]
    public void BrowserStepsDriveTheExtension()
    {
        var ctx = new Dictionary<string, object?> { ["nome"] = "Ana" };
        var r = Flow(Overlay, _bridge).Run("[{'id':'o','type':'openBrowser','params':{'url':'https://loja.example'}},"
            + "{'id':'f','type':'fillField','params':{'selector':'#nome','text':'{{nome}}'}},"
            + "{'id':'c','type':'clickElement','timeoutMs':5000,'params':{'by':'xpath','selector':'//button','index':1}},"
            + "{'id':'t','type':'getElementText','params':{'selector':'#total','saveTo':'total'}},"
            + "{'id':'u','type':'checkPage','params':{'check':'url','value':'PEDIDOS','saveTo':'naUrl'}},"
            + "{'id':'ti','type':'checkPage','params':{'check':'title','value':'Carrinho','saveTo':'noTitulo'}},"
            + "{'id':'x','type':'checkPage','params':{'check':'text','value':'bem-vindo','saveTo':'noTexto'}},"
            + "{'id':'s','type':'browserStatus'},"
            + "{'id':'b','type':'browserNavigate','params':{'action':'back'}},"
            + "{'id':'z','type':'clickElement','continueOnError':true,'params':{'selector':'#sumiu'}},"
            + "{'id':'q','type':'closeBrowser'},"
            + "{'id':'n','type':'navigate','params':{'url':'https://loja.example'}}]", ctx);

        Assert.Equal(new[] { "o", "f", "c", "t", "u", "ti", "x", "s", "b", "q" }, r.Where(x => x.Ok).Select(x => x.StepId));
        Assert.StartsWith("Elemento não encontrado: #sumiu", r[9].Error);
        Assert.StartsWith("Navegador não está aberto", r[11].Error);
        // checkPage stores "true"/"false" strings and matches without regard to case: the URL
        // contains "pedidos", the title "Pedidos da Loja" lacks "Carrinho", and the body text
        // contains "bem-vindo".
        Assert.Equal(("R$ 10,00", "true", "false", "true"), (ctx["total"], ctx["naUrl"], ctx["noTitulo"], ctx["noTexto"]));
        Assert.Equal("{\"url\":\"https://loja.example/pedidos?id=7\",\"title\":\"Pedidos da Loja\"}", JsonSerializer.Serialize(r[7].Output));
        // Expected log: openBrowser sends status then navigate. fill resolves {{nome}} and gets
        // css, clearFirst, index 0 and a 30000 ms timeout as defaults, while click keeps the
        // step's 5000 ms. Each checkPage sends status, or getText on body for a text check. A
        // status comes before back. closeBrowser and the final navigate send nothing.
        Assert.Equal(new[]
        {
            "status {}", "navigate {\"url\":\"https://loja.example\"}",
            "fill {\"by\":\"css\",\"selector\":\"#nome\",\"text\":\"Ana\",\"clearFirst\":true,\"index\":0,\"timeoutMs\":30000}",
            "click {\"by\":\"xpath\",\"selector\":\"//button\",\"index\":1,\"timeoutMs\":5000}",
            "getText {\"by\":\"css\",\"selector\":\"#total\",\"index\":0,\"timeoutMs\":30000}",
            "status {}", "status {}", "getText {\"by\":\"css\",\"selector\":\"body\",\"index\":0,\"timeoutMs\":30000}",
            "status {}", "status {}", "back {}",
            "click {\"by\":\"css\",\"selector\":\"#sumiu\",\"index\":0,\"timeoutMs\":30000}",
        }, _received);
    }

    [Fact]
    public void OpenBrowserFailsWithoutAConnectedExtension()
    {
        // A bridge that never received a socket makes openBrowser fail before anything is sent.
        var r = Flow(Overlay, new ExtensionBridge()).Run("[{'id':'o','type':'openBrowser'}]", new()).Single();
        Assert.StartsWith("Extensão do navegador não conectada", r.Error);
    }
}
