using System.Net.WebSockets;
using System.Text.Json;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Resultado de um comando enviado para a extensão (ou erro de transporte).
/// </summary>
public sealed record BridgeResult(bool Ok, JsonElement Output, string? Error);

/// <summary>
/// Ponte entre o sidecar e a extensão do navegador instalada no Chrome/Edge do usuário, por WebSocket.
/// Cada comando vai como { id, op: "browserCommand", command, args } e a resposta volta com o mesmo id,
/// sem ordem garantida entre requisição e resultado.
/// </summary>
public sealed class ExtensionBridge
{
    /// <summary>
    /// Callers copy this field into a local before checking and using it, so a concurrent SetSocket
    /// cannot swap the socket between the check and the use.
    /// </summary>
    private WebSocket? _socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Requests waiting for a reply, keyed by the id sent with them. An entry leaves on reply, on
    /// timeout, or when the socket is dropped.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<BridgeResult>> _pending = new();

    public bool IsConnected
    {
        get { var s = _socket; return s is not null && s.State == WebSocketState.Open; }
    }

    /// <summary>Troca o socket desta conexao (ou a deixa sem, se nao houver sessao da extensao no momento).</summary>
    public void SetSocket(WebSocket? ws)
    {
        _socket = ws;
        // Dropping the socket fails every waiting request at once, instead of leaving each one to
        // run into its own timeout.
        if (ws is null)
            FailAllPending("Extensão do navegador desconectada.");
    }

    /// <summary>Resolve a requisição pendente cujo id bate com a resposta que chegou da extensão.</summary>
    public void Complete(string id, BridgeResult result)
    {
        // A reply whose id is no longer pending, because it already timed out or failed, is
        // ignored.
        if (_pending.TryRemove(id, out var tcs))
            tcs.TrySetResult(result);
    }

    public async Task<BridgeResult> SendAsync(string command, object? args, int timeoutMs)
    {
        var sock = _socket;
        if (sock is null || sock.State != WebSocketState.Open)
            throw new InvalidOperationException("Extensão do navegador não está conectada. Pareie a extensão Obmeno RPA no Chrome.");

        var id = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the caller's continuation off the thread that calls
        // Complete.
        var tcs = new TaskCompletionSource<BridgeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before the send, so a reply that arrives right after the send
        // still finds its entry.
        _pending[id] = tcs;

        var msg = JsonSerializer.Serialize(new { id, op = "browserCommand", command, args }, Models.JsonDefaults.Options);
        var bytes = System.Text.Encoding.UTF8.GetBytes(msg);

        // operações do WebSocket em paralelo não são permitidas — um lock de envio garante uma de cada vez
        await _sendLock.WaitAsync();
        try
        {
            await sock.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }

        // Quem chama é que escolhe o timeout por comando; este piso de 1s é só uma segurança contra
        // um timeout pequeno demais.
        var completed = await Task.WhenAny(tcs.Task, Task.Delay(Math.Max(timeoutMs, 1000)));
        // With the floor, a timeoutMs of 300 still waits 1000 ms. On timeout the entry is removed,
        // so a late reply is dropped by Complete.
        if (completed != tcs.Task)
        {
            _pending.TryRemove(id, out _);
            throw new TimeoutException($"A extensão não respondeu ao comando '{command}' no tempo limite.");
        }
        // If FailAllPending set an exception on this request, awaiting it here rethrows that
        // exception.
        return await tcs.Task;
    }

    private void FailAllPending(string reason)
    {
        // TryRemove means each request is failed at most once, even if Complete removes the same
        // id at the same moment.
        foreach (var key in _pending.Keys)
        {
            if (_pending.TryRemove(key, out var tcs))
                tcs.TrySetException(new InvalidOperationException(reason));
        }
    }
}

/// <summary>
/// Backend de runtime para o tipo de robô Web: cada operação vira um comando enviado para a extensão
/// do navegador instalada no Chrome/Edge do próprio usuário.
/// </summary>
public sealed class ExtensionBrowserEngine : IBrowserEngine
{
    private readonly ExtensionBridge _bridge;

    public ExtensionBrowserEngine(ExtensionBridge bridge) => _bridge = bridge;

    // "Aberto" para a extensão significa: ela está pareada e conectada.
    public bool IsOpen => _bridge.IsConnected;

    public void Open(string browser, bool headless, int pageLoadTimeoutMs)
    {
        // Open only checks the connection and sends a status round trip. No browser window is
        // started from here.
        if (!_bridge.IsConnected)
            throw new InvalidOperationException(
                "Extensão do navegador não conectada. Abra o Chrome/Edge com a extensão Obmeno RPA pareada e tente de novo.");
        // headless e browser não são usados aqui — quem controla a janela do navegador é sempre a extensão
        // do usuário, não o sidecar. O timeout de carregamento de página tem um piso de 5s.
        Send("status", new { }, Math.Max(pageLoadTimeoutMs, 5000));
    }

    public void Navigate(string url) => Send("navigate", new { url }, 60_000);
    public void Back() => Send("back", new { }, 30_000);
    public void Forward() => Send("forward", new { }, 30_000);
    public void Refresh() => Send("refresh", new { }, 30_000);

    /// <summary>
    /// Each read of CurrentUrl or Title is its own status round trip, so reading both sends two
    /// commands.
    /// </summary>
    public string CurrentUrl => Str(Send("status", new { }, 10_000), "url");
    public string Title => Str(Send("status", new { }, 10_000), "title");

    public (bool ok, int count) WaitFor(string by, string selector, string state, int timeoutMs)
    {
        // The extension gets timeoutMs for its own wait. The bridge waits 5 s longer so the
        // extension's own reply arrives first, e.g. 10000 becomes 15000.
        var r = Send("waitFor", new { by, selector, state, timeoutMs }, timeoutMs + 5_000);
        return (Bool(r, "ok"), Int(r, "count"));
    }

    public void Click(string by, string selector, int index, int timeoutMs) =>
        Send("click", new { by, selector, index, timeoutMs }, timeoutMs + 5_000);

    public void Fill(string by, string selector, string text, bool clearFirst, int index, int timeoutMs) =>
        Send("fill", new { by, selector, text, clearFirst, index, timeoutMs }, timeoutMs + 5_000);

    public void SelectOption(string by, string selector, string optionBy, string option, int index, int timeoutMs) =>
        Send("selectOption", new { by, selector, optionBy, option, index, timeoutMs }, timeoutMs + 5_000);

    public void Hover(string by, string selector, int index, int timeoutMs) =>
        Send("hover", new { by, selector, index, timeoutMs }, timeoutMs + 5_000);

    public void Upload(string by, string selector, string path, int index, int timeoutMs) =>
        Send("upload", new { by, selector, path, index, timeoutMs }, timeoutMs + 5_000);

    public string GetText(string by, string selector, int index, int timeoutMs) =>
        Str(Send("getText", new { by, selector, index, timeoutMs }, timeoutMs + 5_000), "value");

    public string GetValue(string by, string selector, int index, int timeoutMs) =>
        Str(Send("getValue", new { by, selector, index, timeoutMs }, timeoutMs + 5_000), "value");

    public string GetHtml(string by, string selector, string kind, int index, int timeoutMs) =>
        Str(Send("getHtml", new { by, selector, kind, index, timeoutMs }, timeoutMs + 5_000), "value");

    public string GetAttribute(string by, string selector, string attribute, int index, int timeoutMs) =>
        Str(Send("getAttribute", new { by, selector, attribute, index, timeoutMs }, timeoutMs + 5_000), "value");

    public string GetTexts(string by, string selector) =>
        Str(Send("getTexts", new { by, selector }, 30_000), "value");

    public (bool open, string text) CheckAlert(string action)
    {
        var r = Send("checkAlert", new { action }, 10_000);
        return (Bool(r, "open"), Str(r, "text"));
    }

    public (bool open, string text) CheckDomModal(string selector)
    {
        var r = Send("checkDomModal", new { selector }, 10_000);
        return (Bool(r, "open"), Str(r, "text"));
    }

    public void SwitchTab(string which, int index, string match) =>
        Send("switchTab", new { which, index, match }, 15_000);

    public string ExecuteScript(string script) =>
        Str(Send("executeScript", new { script }, 30_000), "value");

    public void Dispose() { /* a sessão do navegador pertence à extensão do usuário — não fechamos nada */ }

    // ---- helpers de envio/leitura ----

    private JsonElement Send(string command, object? args, int timeoutMs)
    {
        // This blocks the calling thread until the reply or the timeout, because the engine
        // interface is synchronous.
        var result = _bridge.SendAsync(command, args, timeoutMs).GetAwaiter().GetResult();
        // A reply with Ok false becomes an exception that carries the extension's error text when
        // it sent one.
        if (!result.Ok)
            throw new InvalidOperationException(result.Error ?? $"Falha no comando '{command}' da extensão.");
        return result.Output;
    }

    private static string Str(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) ? (v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString()) : "";

    private static int Int(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    private static bool Bool(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));
}
