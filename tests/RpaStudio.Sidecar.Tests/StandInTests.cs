using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace RpaStudio.Sidecar.Tests;

/// <summary>Flows through the sidecar process against the stand-ins in stubs/, started as the README says.</summary>
public class StandInTests
{
    private static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private static Process Node(string args, ConcurrentQueue<string> output, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo("node", args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Root };
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
        p.BeginOutputReadLine();
        return p;
    }

    private static List<JsonElement> Run(Sidecar s, string flow, string variables = "{}")
    {
        // One request per line: the flow written over several lines is joined first.
        s.Send($$"""{"id":1,"op":"runFlow","flow":{{flow.Replace("\n", "")}},"variables":{{variables}}}""");
        return s.Until(1).Select(l => l.GetProperty("result")).ToList();
    }

    [Fact]
    public void ABrowserFlowRunsOnChromiumThroughTheExtension()
    {
        var page = Path.Combine(Path.GetTempPath(), "rpa-standin-page.html");
        File.WriteAllText(page, """
            <html><head><title>Cadastro</title></head><body>
            <input id="nome"><button id="ok" onclick="document.getElementById('saida').textContent = 'Olá, ' + document.getElementById('nome').value">OK</button>
            <div id="saida">vazio</div></body></html>
            """);
        using var s = new Sidecar().Ready();
        var extension = Node("--experimental-websocket stubs/extension/extension.js", new ConcurrentQueue<string>(),
            new Dictionary<string, string> { ["RPA_EXTENSION_PORT"] = s.ExtensionPort.ToString() });
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                s.Send("""{"id":2,"op":"status"}""");
                if (s.Until(2).Last().GetProperty("result").GetProperty("extensionConnected").GetBoolean()) break;
                Assert.True(DateTime.UtcNow < deadline, "a extensão não conectou");
                Thread.Sleep(500);
            }
            var url = new Uri(page).AbsoluteUri;
            var results = Run(s, $$$"""
                {"steps":[
                  {"id":"abre","type":"openBrowser","params":{}},
                  {"id":"vai","type":"navigate","params":{"url":"{{{url}}}"}},
                  {"id":"preenche","type":"fillField","params":{"selector":"#nome","text":"{{nome}}"}},
                  {"id":"clica","type":"clickElement","params":{"selector":"#ok"}},
                  {"id":"le","type":"getElementText","params":{"selector":"#saida","saveTo":"saida"}}]}
                """, """{"nome":"Maria"}""");
            Assert.All(results.Take(5), r => Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString()));
            Assert.Equal("Olá, Maria", results[4].GetProperty("output").GetString());
        }
        finally { extension.Kill(); }
    }

    [Fact]
    public void SendLogAndGetAssetReachTheOrchestrator()
    {
        var port = LocalServer.FreePort();
        var calls = new ConcurrentQueue<string>();
        var orchestrator = Node($"stubs/orchestrator/server.js stubs/orchestrator/assets.example.json --port {port} --token T", calls);
        try
        {
            using var s = new Sidecar(new Dictionary<string, string>
            {
                ["RPA_ORCHESTRATOR_URL"] = $"http://127.0.0.1:{port}",
                ["RPA_ORCHESTRATOR_TOKEN"] = "T",
            }).Ready();
            var asset = File.ReadAllText(Path.Combine(Root, "stubs/orchestrator/assets.example.json"));
            using var assets = JsonDocument.Parse(asset);
            var (name, field, value) = assets.RootElement.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.Object)
                .Select(p => p.Value.EnumerateObject().Select(f => (p.Name, f.Name, f.Value.GetString()!)).First()).First();

            var results = Run(s, $$$"""
                {"steps":[
                  {"id":"log","type":"sendLog","params":{"level":"info","message":"item {{itemId}} começou"}},
                  {"id":"cofre","type":"getAsset","params":{"name":"{{{name}}}","field":"{{{field}}}","saveTo":"segredo"}},
                  {"id":"confere","type":"if","condition":{"left":"{{segredo}}","op":"eq","right":"{{credential:{{{name}}}.{{{field}}}}}"},
                   "else":[{"id":"erro","type":"end","params":{"status":"error","message":"valor diferente"}}]}]}
                """, """{"jobId":"job-7","itemId":"42"}""");
            Assert.All(results.Take(3), r => Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString()));
            Assert.DoesNotContain(value, results[1].ToString());
            Assert.False(results[3].GetProperty("failed").GetBoolean());

            Thread.Sleep(300);
            Assert.Contains(calls, c => c.Contains("job-7") && c.Contains("item 42 começou"));
            Assert.Contains(calls, c => c.Contains(name) && c.Contains(field));
        }
        finally { orchestrator.Kill(); }
    }
}
