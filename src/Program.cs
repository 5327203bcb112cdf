using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FlaUI.Core.AutomationElements;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar;

/// <summary>
/// Processo do sidecar: atende o Studio pela entrada/saída padrão (um objeto JSON por linha) e a
/// extensão do navegador por WebSocket em 127.0.0.1.
/// </summary>
public static class Program
{
    private static readonly object WriteLock = new();
    private static readonly object RunLock = new();

    private static AutomationHost _host = null!;
    private static ElementLocator _locator = null!;
    private static ScreenshotService _screenshots = null!;
    private static ExtensionBridge _bridge = null!;
    private static StepExecutor _steps = null!;
    private static FlowExecutor _flows = null!;
    private static MousePickService _picker = null!;

    private static bool _running;
    private static volatile bool _stopRequested;
    private static CancellationTokenSource? _pick;
    private static WebSocket? _extensionSocket;

    [STAThread]
    public static void Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        TopLevelWindows.PrepareUnattendedForeground();
        var overlay = HighlightOverlay.StartOnOwnThread();
        _host = new AutomationHost();
        var resolver = new PlaceholderResolver(new CredentialProvider());
        _locator = new ElementLocator(_host);
        _screenshots = new ScreenshotService();
        _bridge = new ExtensionBridge();
        _steps = new StepExecutor(_host, _locator, resolver, _screenshots, overlay, _bridge);
        _flows = new FlowExecutor(_steps);
        _picker = new MousePickService(_host, overlay);

        var port = int.TryParse(Environment.GetEnvironmentVariable("RPA_EXTENSION_PORT"), out var p) ? p : 9871;
        _ = Task.Run(() => ListenForExtension(port));

        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string? line;
        var pending = new List<Task>();
        while ((line = input.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            var request = line;
            pending.RemoveAll(t => t.IsCompleted);
            pending.Add(Task.Run(() => Handle(request)));
        }
        // At end of input the requests already read finish and reply; a pick waits for no one, so it
        // is cancelled, as stop does.
        while (!Task.WaitAll(pending.ToArray(), 100)) _pick?.Cancel();
        Environment.Exit(0);
    }

    // ------------------------------------------------------------------ protocolo do Studio

    private static void Handle(string line)
    {
        JsonElement? id = null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var req = doc.RootElement;
            if (req.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("A requisição deve ser um objeto JSON");
            if (req.TryGetProperty("id", out var idEl)) id = idEl.Clone();
            var op = req.TryGetProperty("op", out var opEl) && opEl.ValueKind == JsonValueKind.String ? opEl.GetString() : null;
            object? result = op switch
            {
                "status" => new { ocrAvailable = _locator.OcrAvailable, ocrLanguage = _locator.OcrLanguage, extensionConnected = _bridge.IsConnected },
                "runFlow" => RunFlow(id, req),
                "stop" => Stop(),
                "evaluateCondition" => _steps.EvaluateConditionPublic(
                    Deserialize<ConditionModel>(req, "condition") ?? throw new InvalidOperationException("Condição ausente"), Variables(req)),
                "listWindows" => WindowEnumerator.ListOpenWindows(_host),
                "launchApp" => WindowEnumerator.LaunchApp(_host, Str(req, "path") ?? "", Str(req, "args")),
                "pickWindow" => Pick(ct => _picker.PickWindowAsync(ct)),
                "captureSelector" => CaptureSelector(req),
                "getContext" => GetContext(req.TryGetProperty("depth", out var d) && d.TryGetInt32(out var depth) ? depth : 3),
                "ocrRegion" => OcrRegion(req),
                "exit" => Exit(id),
                null => throw new InvalidOperationException("Campo op ausente"),
                _ => throw new InvalidOperationException("Operação desconhecida: " + op),
            };
            Write(new { id, ok = true, result });
        }
        catch (Exception ex)
        {
            Write(new { id, ok = false, error = ex is JsonException ? "JSON inválido: " + ex.Message : ex.Message });
        }
    }

    private static object RunFlow(JsonElement? id, JsonElement req)
    {
        lock (RunLock)
        {
            if (_running) throw new InvalidOperationException("Já há um fluxo em execução");
            _running = true;
            _stopRequested = false;
        }
        try
        {
            var flow = req.TryGetProperty("flow", out var f) ? f : default;
            var steps = flow.ValueKind == JsonValueKind.Object && flow.TryGetProperty("steps", out var s) ? FlowJson.ParseSteps(s) : [];
            _flows.SetSequences(FlowJson.ParseSequences(flow));
            var context = Variables(req);
            StepResultModel? last = null;
            using (var results = _flows.Execute(steps, context).GetEnumerator())
            {
                // The stop flag is read before each step starts: a running step always finishes.
                while (!_stopRequested && results.MoveNext())
                {
                    last = results.Current;
                    Write(new { id, @event = "step", result = last });
                }
            }
            var failed = last is { Ok: false } && !(FindStep(steps, last.StepId)?.ContinueOnError ?? false);
            return new { failed, stopped = _stopRequested };
        }
        finally
        {
            _steps.DisposeBrowser();
            lock (RunLock) _running = false;
        }
    }

    /// <summary>O passo com esse id, nos ramos inclusive (os do fallback aparecem no fluxo).</summary>
    private static StepModel? FindStep(IEnumerable<StepModel>? steps, string id)
    {
        foreach (var s in steps ?? [])
        {
            if (s.Id == id) return s;
            if ((FindStep(s.Then, id) ?? FindStep(s.Else, id) ?? FindStep(s.Body, id) ?? FindStep(s.Fallback, id)) is { } found)
                return found;
        }
        return null;
    }

    private static object Stop()
    {
        _stopRequested = true;
        _pick?.Cancel();
        return true;
    }

    private static T Pick<T>(Func<CancellationToken, Task<T>> pick)
    {
        var cts = new CancellationTokenSource();
        _pick = cts;
        try { return pick(cts.Token).GetAwaiter().GetResult(); }
        catch (TaskCanceledException) { throw new InvalidOperationException("Captura cancelada"); }
    }

    private static SelectorModel? CaptureSelector(JsonElement req)
    {
        var window = Deserialize<SelectorWindow>(req, "window");
        if (window != null)
        {
            var found = _locator.FindWindow(window, 3000);
            if (found != null) _picker.SetTargetRoot(found, window);
            else _picker.SetTargetScope(window);
        }
        return Pick(ct => _picker.PickAsync(ct));
    }

    private static ContextSnapshotModel GetContext(int depth)
    {
        var snapshot = new ContextSnapshotModel { Windows = WindowEnumerator.ListOpenWindows(_host) };
        var fg = TopLevelWindows.ForegroundRoot();
        if (TopLevelWindows.Describe(fg) is { } w)
        {
            snapshot.FocusedWindow = new WindowInfoModel
            {
                Title = WindowEnumerator.ResolveTitle(_host, w), ProcessName = w.ProcessName, ClassName = w.ClassName, ProcessId = w.ProcessId,
            };
            if (_locator.FindWindowByHandle(fg) is { } root) snapshot.Tree = Node(root, depth);
        }
        snapshot.ScreenshotBase64 = _screenshots.CaptureScreenBase64();
        return snapshot;
    }

    private static UiTreeNodeModel Node(AutomationElement el, int depth)
    {
        var node = new UiTreeNodeModel();
        try
        {
            node.ControlType = el.ControlType.ToString();
            node.Name = el.Name;
            node.AutomationId = el.Properties.AutomationId.ValueOrDefault;
            node.ClassName = el.ClassName;
            var r = el.BoundingRectangle;
            node.Rect = new RectModel { X = r.X, Y = r.Y, W = r.Width, H = r.Height };
            if (depth > 1) node.Children = el.FindAllChildren().Select(c => Node(c, depth - 1)).ToList();
        }
        catch { /* elemento some no meio da leitura: fica o que foi lido */ }
        return node;
    }

    private static string OcrRegion(JsonElement req)
    {
        int Int(string name) => req.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;
        var rect = new System.Drawing.Rectangle(Int("x"), Int("y"), Int("width"), Int("height"));
        var invert = req.TryGetProperty("invert", out var inv) && inv.ValueKind == JsonValueKind.True;
        return invert ? _locator.OcrScreenRegionTextInvertido(rect) : _locator.OcrScreenRegionText(rect);
    }

    private static object Exit(JsonElement? id)
    {
        Write(new { id, ok = true, result = true });
        Environment.Exit(0);
        return true;
    }

    private static Dictionary<string, object?> Variables(JsonElement req)
    {
        var context = new Dictionary<string, object?>();
        if (req.TryGetProperty("variables", out var vars) && vars.ValueKind == JsonValueKind.Object)
            foreach (var v in vars.EnumerateObject())
                context[v.Name] = v.Value.ValueKind switch
                {
                    JsonValueKind.String => v.Value.GetString(),
                    JsonValueKind.Null => null,
                    _ => v.Value.GetRawText(),
                };
        return context;
    }

    private static T? Deserialize<T>(JsonElement req, string name) where T : class =>
        req.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Object ? el.Deserialize<T>(JsonDefaults.Options) : null;

    private static string? Str(JsonElement req, string name) =>
        req.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static void Write(object message)
    {
        var json = JsonSerializer.Serialize(message, JsonDefaults.Options);
        lock (WriteLock)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }

    // ------------------------------------------------------------------ extensão do navegador

    private static async Task ListenForExtension(int port)
    {
        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[extension] não foi possível escutar em 127.0.0.1:{port}: {ex.Message}");
            return;
        }
        Console.WriteLine($"[extension] aguardando a extensão em ws://127.0.0.1:{port}/");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeExtension(client));
        }
    }

    private static async Task ServeExtension(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var key = ReadUpgradeKey(stream);
            if (key == null) return;
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var handshake = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            stream.Write(handshake, 0, handshake.Length);

            var ws = WebSocketProtocol.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
            _extensionSocket = ws;
            _bridge.SetSocket(ws);
            Console.WriteLine("[extension] conectada");
            try
            {
                var buffer = new byte[64 * 1024];
                using var message = new MemoryStream();
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    if (r.MessageType == WebSocketMessageType.Text) CompleteFromExtension(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
            catch (Exception ex) { Console.WriteLine("[extension] conexão caiu: " + ex.Message); }
            finally
            {
                // A newer connection may have replaced this one; only the current socket is dropped.
                if (Interlocked.CompareExchange(ref _extensionSocket, null, ws) == ws)
                {
                    _bridge.SetSocket(null);
                    Console.WriteLine("[extension] desconectada");
                }
            }
        }
    }

    /// <summary>Lê o pedido HTTP de upgrade e devolve o Sec-WebSocket-Key; null se não for um upgrade.</summary>
    private static string? ReadUpgradeKey(Stream stream)
    {
        // Byte by byte, so nothing after the blank line is taken from the WebSocket frames.
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var b = stream.ReadByte();
            if (b < 0) return null;
            head.Append((char)b);
        }
        return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)
            .Select(l => l.Split(new[] { ':' }, 2))
            .Where(kv => kv.Length == 2 && kv[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv[1].Trim())
            .FirstOrDefault();
    }

    private static void CompleteFromExtension(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var msg = doc.RootElement;
            if (!msg.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return;
            var ok = msg.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var output = msg.TryGetProperty("output", out var o) ? o.Clone() : default;
            var error = msg.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            _bridge.Complete(id.GetString()!, new BridgeResult(ok, output, error));
        }
        catch (Exception ex) { Console.WriteLine("[extension] mensagem inválida: " + ex.Message); }
    }
}
