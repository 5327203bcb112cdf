/*
 * Drives the built sidecar as a child process over its line protocol. Sidecar writes one JSON
 * request per line to stdin and collects the JSON lines from stdout. ProgramTests checks flow
 * runs, stopping and bad requests end to end. Replies carry the request id, and events streamed
 * during a run carry that id plus an "event" field, so Until can tell them apart.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RpaStudio.Sidecar.Tests;

/// <summary>The sidecar as the README starts it: `mono RpaStudio.Sidecar.exe`, one JSON object per line.</summary>
public sealed class Sidecar : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Filled by the output handler on the reader thread and drained by Next on the test thread.
    /// </summary>
    private readonly BlockingCollection<JsonElement> _lines = new();

    public int ExtensionPort { get; } = LocalServer.FreePort();

    public Sidecar(IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RpaStudio.Sidecar.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        psi.EnvironmentVariables["RPA_EXTENSION_PORT"] = ExtensionPort.ToString();
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) =>
        {
            // Log lines start with '['; protocol lines with '{'.
            if (e.Data is { } l && l.StartsWith("{")) _lines.Add(JsonDocument.Parse(l).RootElement.Clone());
        };
        _process.BeginOutputReadLine();
    }

    /// <summary>Waits until the process answers, so what follows runs on a started sidecar.</summary>
    public Sidecar Ready()
    {
        Send("{\"id\":-1,\"op\":\"status\"}");
        // The id -1 keeps this status check apart from the ids the tests use.
        Until(-1);
        return this;
    }

    public void Send(string json)
    {
        _process.StandardInput.WriteLine(json);
        _process.StandardInput.Flush();
    }

    public JsonElement Next(int timeoutMs = 60_000) =>
        _lines.TryTake(out var line, timeoutMs) ? line : throw new TimeoutException("o sidecar não respondeu");

    /// <summary>Every line up to the reply (not an event) with this id.</summary>
    public List<JsonElement> Until(int id)
    {
        var got = new List<JsonElement>();
        while (true)
        {
            var line = Next();
            got.Add(line);
            // A line with no id, or with another id, is kept and the wait goes on; Next throws if
            // 60 s pass with no line.
            if (line.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.GetInt32() == id && !line.TryGetProperty("event", out _))
                return got;
        }
    }

    public void Dispose()
    {
        // Asks the process to exit and waits up to 5 s, ignoring any failure here; a process that
        // is still running is then killed.
        try { Send("{\"id\":0,\"op\":\"exit\"}"); _process.WaitForExit(5000); } catch { }
        if (!_process.HasExited) _process.Kill();
    }
}

public class ProgramTests
{
    [Fact]
    public void RunFlowStreamsOneEventPerStepThenItsResult()
    {
        using var s = new Sidecar();
        // v is "41" and x takes it; y = x + 1 comes back as "42,00". The end step with status
        // error stops the flow, so d never runs.
        s.Send("""{"id":1,"op":"runFlow","flow":{"steps":[{"id":"a","type":"setVariable","params":{"name":"x","value":"{{v}}"}},{"id":"b","type":"numberCalc","params":{"value":"{{x}}","op":"add","operand":"1","saveTo":"y"}},{"id":"c","type":"end","params":{"status":"error","message":"parou em {{y}}"}},{"id":"d","type":"log","params":{"message":"nunca"}}]},"variables":{"v":"41"}}""");
        var lines = s.Until(1);
        Assert.Equal(new[] { "a", "b", "c" }, lines.Take(3).Select(l => l.GetProperty("result").GetProperty("stepId").GetString()));
        Assert.Equal("42,00", lines[1].GetProperty("result").GetProperty("output").GetString());
        Assert.Equal("parou em 42,00", lines[2].GetProperty("result").GetProperty("error").GetString());
        // The fourth line is the run's reply, marked failed by the end step rather than stopped.
        var result = lines[3].GetProperty("result");
        Assert.True(result.GetProperty("failed").GetBoolean());
        Assert.False(result.GetProperty("stopped").GetBoolean());
    }

    [Fact]
    public void StopEndsARunningFlowBeforeItsNextStep()
    {
        using var s = new Sidecar().Ready();
        s.Send("""{"id":1,"op":"runFlow","flow":{"steps":[{"id":"a","type":"log","params":{"message":"a"}},{"id":"b","type":"delay","params":{"ms":3000}},{"id":"c","type":"log","params":{"message":"c"}}]}}""");
        // Sent after the first step answered: whether b has started or not, c never runs.
        s.Next();
        s.Send("""{"id":2,"op":"stop"}""");
        var lines = s.Until(1);
        Assert.DoesNotContain("c", lines.Where(l => l.TryGetProperty("event", out _)).Select(l => l.GetProperty("result").GetProperty("stepId").GetString()));
        Assert.True(lines.Last().GetProperty("result").GetProperty("stopped").GetBoolean());
    }

    [Fact]
    public void BadRequestsAnswerNotOkAndTheProcessGoesOn()
    {
        using var s = new Sidecar();
        s.Send("isto não é json");
        // Uses Next rather than Until, since the reply to a line that isn't JSON can't echo an id.
        var bad = s.Next();
        Assert.False(bad.GetProperty("ok").GetBoolean());
        s.Send("""{"id":7,"op":"voar"}""");
        var unknown = s.Next();
        Assert.Equal(7, unknown.GetProperty("id").GetInt32());
        Assert.Contains("voar", unknown.GetProperty("error").GetString());

        s.Send("""{"id":8,"op":"evaluateCondition","condition":{"left":"{{a}}","op":"gt","right":"2"},"variables":{"a":"5"}}""");
        // {{a}} resolves to 5, and 5 > 2, so the result is true.
        Assert.True(s.Until(8).Last().GetProperty("result").GetBoolean());
        s.Send("""{"id":9,"op":"status"}""");
        var status = s.Until(9).Last().GetProperty("result");
        Assert.True(status.GetProperty("ocrAvailable").GetBoolean());
        Assert.False(status.GetProperty("extensionConnected").GetBoolean());
    }
}
