/*
 * Runs a browser flow end to end. It writes a small HTML page to the temp folder and starts a
 * Sidecar and a Node script that gets the sidecar's extension port through its environment. It
 * then polls status until extensionConnected is true, sends one runFlow request and checks each
 * step's result.
 */
using System.Diagnostics;
using System.Text.Json;

namespace RpaStudio.Sidecar.Tests;

/// <summary>Flows through the sidecar process against the stand-ins in stubs/, started as the README says.</summary>
public class StandInTests
{
    private static readonly string Root = FindRoot();

    /// <summary>
    /// Climbs parent folders from the test output directory until one contains stubs, giving the
    /// root that Node uses as its working directory.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// BeginOutputReadLine drains the redirected stdout so the child never blocks on a full pipe;
    /// with no handler attached, the lines are dropped.
    /// </summary>
    private static Process Node(string args, IDictionary<string, string> env)
    {
        var psi = new ProcessStartInfo("node", args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Root };
        // Adds to the inherited environment, replacing any variable with the same name.
        foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var p = Process.Start(psi)!;
        p.BeginOutputReadLine();
        return p;
    }

    /// <summary>
    /// Uses request id 1 and returns the result of each element Until(1) yields, in order; the test
    /// indexes these by step.
    /// </summary>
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
        var extension = Node("--experimental-websocket stubs/extension/extension.js", new Dictionary<string, string> { ["RPA_EXTENSION_PORT"] = s.ExtensionPort.ToString() });
        try
        {
            // Polls every 500 ms for up to 60 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                s.Send("""{"id":2,"op":"status"}""");
                if (s.Until(2).Last().GetProperty("result").GetProperty("extensionConnected").GetBoolean()) break;
                Assert.True(DateTime.UtcNow < deadline, "a extensão não conectou");
                Thread.Sleep(500);
            }
            var url = new Uri(page).AbsoluteUri;
            // In this $$$ string only {{{url}}} interpolates; {{nome}} stays literal, to be filled
            // from the variables object as Maria.
            var results = Run(s, $$$"""
                {"steps":[
                  {"id":"abre","type":"openBrowser","params":{}},
                  {"id":"vai","type":"navigate","params":{"url":"{{{url}}}"}},
                  {"id":"preenche","type":"fillField","params":{"selector":"#nome","text":"{{nome}}"}},
                  {"id":"clica","type":"clickElement","params":{"selector":"#ok"}},
                  {"id":"le","type":"getElementText","params":{"selector":"#saida","saveTo":"saida"}},
                  {"id":"falta","type":"getElementText","timeoutMs":1500,"params":{"selector":"#nada"}}]}
                """, """{"nome":"Maria"}""");
            // The sixth step targets #nada, which the page lacks, with a 1500 ms timeout, so only
            // the first five must succeed.
            Assert.All(results.Take(5), r => Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString()));
            // results[4] is the read of #saida after the click wrote the greeting there.
            Assert.Equal("Olá, Maria", results[4].GetProperty("output").GetString());
            // The extension's own error, not the bridge's timeout, reaches the step.
            Assert.StartsWith("locator.innerText: Timeout", results[5].GetProperty("error").GetString());
        }
        finally { extension.Kill(); }
    }
}
