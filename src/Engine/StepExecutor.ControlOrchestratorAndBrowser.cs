using System.Text.Json;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Passos de controle (forEach, sub-rotina), do orquestrador e do navegador.</summary>
public sealed partial class StepExecutor
{
    // ----- controle -----

    private StepResultModel ExecForEach(StepModel step, Dictionary<string, object?> context)
    {
        var itemVar = (GetParamString(step, "itemVar") ?? "").Trim();
        if (itemVar.Length == 0) return Fail(step.Id, "itemVar ausente: o item da vez não teria onde ser gravado");
        var raw = _resolver.Resolve(GetParamString(step, "items") ?? "", context).Trim();

        JsonDocument? doc = null;
        try { doc = JsonDocument.Parse(raw); } catch (JsonException) { }
        var items = new List<string>();
        using (doc)
        {
            if (doc?.RootElement.ValueKind != JsonValueKind.Array) return Fail(step.Id, $"items não é uma lista JSON: \"{raw}\"");
            // String items are stored unquoted; objects, numbers and the rest as their JSON text, so
            // {{item.campo}} can still navigate them.
            foreach (var el in doc.RootElement.EnumerateArray())
                items.Add(el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.GetRawText());
        }

        foreach (var item in items)
        {
            context[itemVar] = item;
            // Like the loop, a failure or end from the body stops the iteration and becomes this
            // step's result.
            var r = RunBranch(step.Body, context);
            if (r != null) return r;
        }
        return Ok(step.Id);
    }

    private StepResultModel ExecRunSequence(StepModel step, Dictionary<string, object?> context)
    {
        var id = _resolver.Resolve(GetParamString(step, "sequenceId") ?? "", context).Trim();
        if (id.Length == 0) return Fail(step.Id, "sequenceId ausente");
        if (!_sequences.TryGetValue(id, out var seq)) return Fail(step.Id, $"Sub-rotina \"{id}\" não encontrada no fluxo");
        // A sequence that calls itself, directly or through another one, would never end.
        if (_seqStack.Contains(id))
            return Fail(step.Id, $"Sub-rotina \"{(seq.Name.Length > 0 ? seq.Name : id)}\" já está em execução: chamada recursiva interrompida");

        // The args become ordinary context variables, so the body reads them as {{param}}.
        if (step.Params.ValueKind == JsonValueKind.Object && step.Params.TryGetProperty("args", out var args)
            && args.ValueKind == JsonValueKind.Object)
            foreach (var a in args.EnumerateObject())
                context[a.Name] = _resolver.Resolve(a.Value.ValueKind == JsonValueKind.String ? a.Value.GetString() ?? "" : a.Value.GetRawText(), context);

        _seqStack.Add(id);
        try { return RunBranch(seq.Body, context) ?? Ok(step.Id); }
        finally { _seqStack.Remove(id); }
    }

    // ----- orquestrador -----

    private const string SemJob = "jobId ausente: este passo só funciona numa execução disparada pelo orquestrador";

    private static string? ItemId(Dictionary<string, object?> context) =>
        GetContextString(context, "itemId") is { Length: > 0 } s ? s : null;

    private async Task<StepResultModel> ExecSendLog(StepModel step, Dictionary<string, object?> context)
    {
        var jobId = GetContextString(context, "jobId");
        if (jobId.Length == 0) return Fail(step.Id, SemJob);
        var level = (GetParamString(step, "level") ?? "").Trim();
        var message = _resolver.Resolve(GetParamString(step, "message") ?? "", context);
        var (ok, error) = await _orchestrator.SendLogAsync(jobId, ItemId(context), level.Length > 0 ? level : "info", message, step.Id);
        return ok ? Ok(step.Id) : Fail(step.Id, "Falha ao enviar o log ao orquestrador: " + error);
    }

    private async Task<StepResultModel> ExecSendEmail(StepModel step, Dictionary<string, object?> context)
    {
        string P(string key) => _resolver.Resolve(GetParamString(step, key) ?? "", context).Trim();
        var to = P("to");
        if (to.Length == 0) return Fail(step.Id, "Destinatário do e-mail vazio");
        // The e-mail goes through the orchestrator's own route, not a job path, so it is sent even
        // outside a job (jobId then empty).
        var (ok, error) = await _orchestrator.SendEmailAsync(GetContextString(context, "jobId"), to, P("cc"), P("subject"),
            _resolver.Resolve(GetParamString(step, "body") ?? "", context), P("dedupeKey"));
        return ok ? Ok(step.Id, to) : Fail(step.Id, "Falha ao pedir o e-mail ao orquestrador: " + error);
    }

    private async Task<StepResultModel> ExecGetAsset(StepModel step, Dictionary<string, object?> context)
    {
        var name = _resolver.Resolve(GetParamString(step, "name") ?? "", context).Trim();
        if (name.Length == 0) return Fail(step.Id, "Nome do asset vazio");
        var saveTo = (GetParamString(step, "saveTo") ?? "").Trim();
        if (saveTo.Length == 0) return Fail(step.Id, "saveTo ausente: o valor do asset não teria onde ser gravado");
        var field = _resolver.Resolve(GetParamString(step, "field") ?? "", context).Trim();
        var (ok, value, error) = await _orchestrator.GetAssetAsync(name, field.Length > 0 ? field : null);
        if (!ok) return Fail(step.Id, $"Falha ao obter o asset \"{name}\": {error}");
        // Assets are often secrets: the value goes only to the variable, never to the output.
        context[saveTo] = value ?? "";
        return Ok(step.Id);
    }

    private async Task<StepResultModel> ExecSendScreenshot(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var jobId = GetContextString(context, "jobId");
        if (jobId.Length == 0) return Fail(step.Id, SemJob);
        var note = _resolver.Resolve(GetParamString(step, "note") ?? "", context).Trim();
        string base64;
        try { base64 = _screenshots.CaptureScreenBase64(); }
        catch (Exception ex) { return Fail(step.Id, "Falha ao capturar a tela: " + InteractiveDesktop.Describe(ex)); }
        var (ok, error) = await _orchestrator.SendScreenshotAsync(jobId, ItemId(context), step.Id, note.Length > 0 ? note : null,
            base64, Math.Max(1, timeout / 1000));
        return ok ? Ok(step.Id) : Fail(step.Id, "Falha ao enviar o print ao orquestrador: " + error);
    }

    // ----- navegador -----

    private StepResultModel ExecOpenBrowser(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var browser = GetParamString(step, "browser") ?? "chrome";
        var url = _resolver.Resolve(GetParamString(step, "url") ?? "", context).Trim();
        _browser ??= new ExtensionBrowserEngine(_bridge);
        try
        {
            _browser.Open(browser, GetParamBool(step, "headless"), timeout);
            if (url.Length > 0) _browser.Navigate(url);
        }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id, url.Length > 0 ? url : null);
    }

    private StepResultModel ExecCloseBrowser(StepModel step)
    {
        DisposeBrowser();
        return Ok(step.Id);
    }

    private StepResultModel ExecNavigate(StepModel step, Dictionary<string, object?> context)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var url = _resolver.Resolve(GetParamString(step, "url") ?? "", context).Trim();
        if (url.Length == 0) return Fail(step.Id, "URL vazia");
        try { _browser!.Navigate(url); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id, url);
    }

    private StepResultModel ExecBrowserNavigate(StepModel step)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var action = GetParamString(step, "action") ?? "refresh";
        try
        {
            switch (action)
            {
                case "back": _browser!.Back(); break;
                case "forward": _browser!.Forward(); break;
                case "refresh": _browser!.Refresh(); break;
                default: return Fail(step.Id, $"Ação de navegação desconhecida: {action}");
            }
        }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id, action);
    }

    private StepResultModel ExecBrowserStatus(StepModel step, Dictionary<string, object?> context)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        string url, title;
        try { url = _browser!.CurrentUrl; title = _browser.Title; }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id, new { url, title });
    }

    private StepResultModel ExecCheckPage(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var check = (GetParamString(step, "check") ?? "url").Trim().ToLowerInvariant();
        var value = _resolver.Resolve(GetParamString(step, "value") ?? "", context);
        if (check is not ("url" or "title" or "text")) return Fail(step.Id, $"Verificação desconhecida: {check} (use url, title ou text)");
        if (value.Length == 0) return Fail(step.Id, "Valor a conferir vazio");
        string actual;
        try
        {
            // For text, the visible text of the whole page is read once: a check answers now, it
            // does not wait for the text to appear.
            actual = check == "url" ? _browser!.CurrentUrl
                : check == "title" ? _browser!.Title
                : _browser!.GetText("css", "body", 0, timeout);
        }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        var found = actual.Contains(value, StringComparison.OrdinalIgnoreCase) ? "true" : "false";
        SaveVar(context, GetParamString(step, "saveTo"), found);
        return Ok(step.Id, found);
    }

    private StepResultModel ExecClickElement(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var (by, sel, idx) = GetBrowserTarget(step, context);
        if (string.IsNullOrWhiteSpace(sel)) return Fail(step.Id, "Seletor vazio");
        try { _browser!.Click(by, sel, idx, timeout); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id);
    }

    private StepResultModel ExecFillField(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var (by, sel, idx) = GetBrowserTarget(step, context);
        if (string.IsNullOrWhiteSpace(sel)) return Fail(step.Id, "Seletor vazio");
        // The text is not echoed in the output: it may come from a credential.
        var text = _resolver.Resolve(GetParamString(step, "text") ?? "", context);
        try { _browser!.Fill(by, sel, text, GetParamBoolOr(step, "clearFirst", true), idx, timeout); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id);
    }
}
