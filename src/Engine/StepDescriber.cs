using System.Reflection;
using System.Text;
using System.Text.Json;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Descreve um passo de forma legível para o log da execução. Só <b>exibição</b> — nunca
/// entra em decisão de execução — e por isso pode falhar e simplesmente não descrever.
///
/// Contrato: o <c>label</c> do passo vem à frente; o que o Studio não traz é sintetizado
/// daqui. O <c>label</c> passa por <see cref="Limpar"/> antes de ir para o log.
/// </summary>
public static class StepDescriber
{
    private const int MaxValor = 60;
    private const string Oculto = "«oculto»";

    public static string Describe(
        StepModel step,
        IReadOnlyDictionary<string, object> ctx,
        PlaceholderResolver resolver,
        StepResultModel result)
    {
        string? sintetizado = null;
        // Any exception while building the summary is swallowed and the summary stays null, so
        // describing a step can never fail the step; the line then falls back to the label or the
        // type name.
        try { sintetizado = Montar(step, ctx, resolver, result); } catch { /* descrição nunca derruba o passo */ }

        // label sempre à frente do sintetizado: ele é o que a pessoa escolheu ver no log.
        var label = Limpar(step.Label);
        // A label that is blank or only whitespace counts as absent here, because Limpar returns
        // null for it.
        if (label is null) return sintetizado ?? Tipo(step.Type);
        // With both present the output is "label: summary". For example, the label "Login" and the
        // summary "clicou em \"OK\"" give "Login: clicou em \"OK\"".
        return sintetizado is null ? label : $"{label}: {sintetizado}";
    }

    private static string? Montar(StepModel step, IReadOnlyDictionary<string, object> ctx, PlaceholderResolver resolver, StepResultModel result)
    {
        // Every parameter read through lp is resolved against the context, hidden if it holds a
        // credential, and flattened to a single line.
        string? lp(string chave) => Valor(Bruto(step, chave), ctx, resolver); // lp = leitura de Param já resolvida e a salvo de segredo
        var alvo = Alvo(step);

        return step.Type switch
        {
            // ── Aplicativo / janela ────────────────────────────────────────────
            "openApp" => $"abriu {Aspas(NomeDoArquivo(lp("path")))}",
            "focusWindow" => $"focou a janela {Aspas(alvo)}",
            "closeApp" => $"fechou {Aspas(alvo)}",
            "checkApp" => $"conferiu se {Aspas(alvo)} está aberto{Achou(result)}",
            "checkWindowFocused" => $"conferiu se {Aspas(alvo)} está em foco{Achou(result)}",
            "waitWindow" => $"esperou a janela {Aspas(alvo)} {(lp("state") switch { "focused" => "focar", "disappear" => "sumir", _ => "aparecer" })}",
            "setWindowBounds" => $"ajustou a janela {Aspas(alvo)} ({lp("state") ?? "normal"})",

            // ── NBS ────────────────────────────────────────────────────────────
            "nbsEnsureReady" => "garantiu o NBS aberto e logado" + Sufixo(" como ", Aspas(lp("usuario"))),
            "nbsOpenModule" => $"abriu o módulo {Aspas(lp("module"))}",
            "nbsSelectCompany" => $"selecionou empresa=[{lp("empresa")}]" + Sufixo(" filial=[", lp("filial"), "]"),
            "nbsClickToolbar" => $"clicou na toolbar {Aspas((lp("buttonName") ?? lp("ocrText") ?? Sufixo("botão ", lp("buttonIndex"), "")))}",
            "nbsFillAndWait" => $"digitou {Campo(alvo, lp("text"))} e esperou carregar",
            "nbsDismissDialogs" => "fechou os avisos abertos do NBS",
            "nbsSelectLookup" => $"escolheu {Campo(lp("label") ?? alvo, lp("value"))}",
            "nbsWaitFieldFilled" => $"esperou {Aspas(alvo)} preencher{Leu(result)}",
            "nbsGridCell" => lp("action") == "read"
                ? $"leu a célula da grade (linha {lp("row") ?? "?"}, coluna {lp("col") ?? "?"}){Leu(result)}"
                : $"preencheu a célula da grade (linha {lp("row") ?? "?"}, coluna {lp("col") ?? "?"})=[{lp("value")}]",
            "nbsTypeField" => $"digitou [{lp("text")}] no campo em ({lp("offsetX")}, {lp("offsetY")})",
            "nbsReadField" => $"leu por OCR a região ({lp("offsetX")}, {lp("offsetY")}){Leu(result)}",
            "nbsFindGridRow" => $"procurou a linha da grade{Leu(result)}",

            // ── Ações genéricas contra a UIA ───────────────────────────────────
            "click" => $"{(Bool(step, "double") ? "deu duplo clique em" : Bruto(step, "button") == "right" ? "clicou com o botão direito em" : "clicou em")} {Aspas(alvo)}",
            "typeInto" => $"digitou {Campo(alvo, lp("text"))}",
            "typeText" => $"digitou [{lp("text")}] no campo em foco",
            "checkUncheck" => $"{(lp("action") switch { "uncheck" => "desmarcou", "toggle" => "alternou", "read" => "leu", _ => "marcou" })} {Aspas(alvo)}{Leu(result)}",
            "keyboardShortcut" => $"teclou {lp("keys")}",
            "pasteClipboard" => $"colou da área de transferência",
            "selectItem" => $"escolheu {Campo(alvo, lp("value") ?? lp("index"))}",
            "selectFile" => $"informou o arquivo {Aspas(lp("path"))}",
            "selectMenuItem" => $"navegou o menu {Aspas(lp("path"))}",
            "clickPoint" => $"clicou em ({lp("x")}, {lp("y")})",
            "mouseDrag" => $"arrastou de ({lp("fromX")}, {lp("fromY")}) até ({lp("toX")}, {lp("toY")})",
            "getText" or "getClipboard" => $"leu {(step.Type == "getClipboard" ? "a área de transferência" : Aspas(alvo))}{Salvou(step, result, ctx, resolver)}",
            "checkElement" => $"leu o estado de {Aspas(alvo)}{Salvou(step, result, ctx, resolver)}",
            "screenshot" => "capturou a tela",

            // ── Variáveis ──────────────────────────────────────────────────────
            "setVariable" => Campo(lp("name"), lp("value")),
            "defineVariables" or "multipleAssign" => $"definiu {Variaveis(step, ctx, resolver)}",

            // ── API ────────────────────────────────────────────────────────────
            "httpRequest" => $"{(lp("method") ?? "GET").ToUpperInvariant()} {lp("url")}{Sufixo(" → ", Status(result))}",

            // ── Controle de fluxo ──────────────────────────────────────────────
            "if" => $"avaliou {Condicao(step.Condition, ctx, resolver)}",
            "loop" => step.WhileCondition is not null
                ? $"repetiu enquanto {Condicao(step.WhileCondition, ctx, resolver)}"
                : $"repetiu {lp("times") ?? "?"}×",
            "forEach" => $"percorreu {Aspas(Limpar(Bruto(step, "items")))} em {Aspas(lp("itemVar"))}",
            "runSequence" => $"executou a sub-rotina {Aspas(lp("sequenceId"))}",

            // ── Espera específica ──────────────────────────────────────────────
            "checkAppState" => $"esperou {Aspas(alvo)} {(lp("state") == "disappear" ? "sumir" : "aparecer")}",
            "delay" => $"esperou {lp("ms")} ms",

            // ── Sistema / Orquestrador ─────────────────────────────────────────
            "log" => lp("message"),
            "alert" => $"avisou na tela: {lp("message")}",
            "end" => $"encerrou o item como {lp("status") ?? "success"}" + Sufixo(": ", lp("message")),
            "sendLog" => $"enviou log ({lp("level") ?? "info"}) ao orquestrador",
            "sendEmail" => $"pediu e-mail para {lp("to")}" + Sufixo(": ", lp("subject")),
            "getAsset" => $"pegou {Aspas(lp("name"))} do cofre → {lp("saveTo")}",
            "sendScreenshot" => $"mandou o print ao orquestrador" + Sufixo(": ", lp("note")),

            // ── Navegador ──────────────────────────────────────────────────────
            "openBrowser" => $"abriu o navegador" + Sufixo(" em ", lp("url")),
            "closeBrowser" => "fechou o navegador",
            "navigate" => $"navegou para {lp("url")}",
            "browserNavigate" => lp("action") switch { "back" => "voltou uma página", "forward" => "avançou uma página", _ => "recarregou a página" },
            "browserStatus" => "leu o estado do navegador",
            "checkPage" => $"conferiu {lp("check") ?? "url"} da página" + Sufixo(" contra ", Aspas(lp("value"))) + Achou(result),
            "clickElement" => $"clicou em {Aspas(lp("selector"))}",
            "fillField" => $"preencheu {Campo(lp("selector"), lp("text"))}",
            "selectDropdown" => $"escolheu {Campo(lp("selector"), lp("option"))}",
            "hoverElement" => $"passou o mouse em {Aspas(lp("selector"))}",
            "uploadFile" => $"enviou {Aspas(NomeDoArquivo(lp("path")))} em {Aspas(lp("selector"))}",
            "findElement" => $"procurou {Aspas(lp("selector"))}{Achou(result)}",
            "getElementValue" or "getElementText" or "getElementHtml" => $"leu {Aspas(lp("selector"))}{Salvou(step, result, ctx, resolver)}",
            "getElementAttribute" => $"leu {lp("attribute")} de {Aspas(lp("selector"))}{Salvou(step, result, ctx, resolver)}",
            "checkModal" => $"conferiu se há modal aberto{Achou(result)}",
            "switchTab" => $"trocou de aba ({lp("which") ?? "index"})",
            "executeScript" => "executou script na página",

            _ => null, // desconhecido fica com o label do rótulo ou com o nome do tipo
        };
    }

    /// <summary>
    /// Valor de um Param já resolvido, limpo para uma linha e <b>salvo de segredo</b>.
    /// </summary>
    private static string? Valor(string? bruto, IReadOnlyDictionary<string, object> ctx, PlaceholderResolver resolver)
    {
        if (string.IsNullOrEmpty(bruto)) return null;
        // The credential check runs on the raw text before resolving, so a placeholder that points
        // at a credential is hidden and its resolved value never reaches the log.
        if (resolver.ContainsCredential(bruto)) return Oculto;
        return Limpar(resolver.Resolve(bruto, ctx));
    }

    /// <summary>
    /// Strings are returned unquoted. Numbers, booleans and objects come back as their raw JSON
    /// text, and JSON null counts as absent. Params that are not an object yield null for every
    /// key.
    /// </summary>
    private static string? Bruto(StepModel step, string chave) =>
        step.Params.ValueKind == JsonValueKind.Object && step.Params.TryGetProperty(chave, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => v.ToString(),
            }
            : null;

    /// <summary>
    /// Both the JSON literal true and the string "true" count, matched exactly and
    /// case-sensitively. Anything else is false.
    /// </summary>
    private static bool Bool(StepModel step, string chave) =>
        step.Params.ValueKind == JsonValueKind.Object
        && step.Params.TryGetProperty(chave, out var v)
        && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));

    /// <summary>Linha única: sem quebra, sem controle, num só espaço, no máximo <see cref="MaxValor"/>.</summary>
    private static string? Limpar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var sb = new StringBuilder(s.Length);
        var ultimoEraEspaco = false;
        foreach (var c in s.Trim())
        {
            // Each run of whitespace or control characters, including newlines and tabs, collapses
            // into one space. "a\r\n\tb" becomes "a b".
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                if (!ultimoEraEspaco) { sb.Append(' '); ultimoEraEspaco = true; }
            }
            else
            {
                sb.Append(c);
                ultimoEraEspaco = false;
            }
        }
        // Trimming again is needed because a leading or trailing control character that Trim did
        // not remove would leave a space at the edge. If nothing printable remains, null is
        // returned, so callers treat the value as absent.
        var limpo = sb.ToString().Trim();
        if (limpo.Length == 0) return null;
        // The text is cut at MaxValor characters and an ellipsis is added. For example, a
        // 75-character value becomes the first 60 characters plus "…", which is 61 characters in
        // all.
        return limpo.Length > MaxValor ? limpo[..MaxValor] + "…" : limpo;
    }

    /// <summary>Nome, id ou tipo do alvo do seletor, na preferência do que a pessoa reconhece.</summary>
    private static string? Alvo(StepModel step)
    {
        // The order runs from the name people recognize most to the least specific: name,
        // automation id, control type, then window title. Blank values are skipped.
        var target = step.Selector?.Target;
        return Limpar(target?.Name) ?? Limpar(target?.AutomationId) ?? Limpar(target?.ControlType)
            ?? Limpar(step.Selector?.Window?.Title);
    }

    // ── Montagem de frases ────────────────────────────────────────────────────

    private static string Campo(string? nome, string? valor) =>
        nome is not null ? $"{nome}=[{valor}]" : $"[{valor}]";

    /// <summary>
    /// Null passes through, so quoting a missing value yields an empty interpolation instead of a
    /// pair of quotes.
    /// </summary>
    private static string? Aspas(string? s) => s is null ? null : $"\"{s}\"";

    /// <summary>
    /// The whole suffix, prefix and closing text included, disappears when the middle part is null
    /// or empty, so optional parts leave no dangling " como " or " → ".
    /// </summary>
    private static string Sufixo(string antes, string? meio, string depois = "") =>
        string.IsNullOrEmpty(meio) ? "" : $"{antes}{meio}{depois}";

    private static string? NomeDoArquivo(string? caminho)
    {
        if (string.IsNullOrEmpty(caminho)) return null;
        // Both separators are accepted so that Windows and URL-style paths work. If the path ends
        // in a separator, the whole path is kept rather than showing an empty name.
        var i = caminho.LastIndexOfAny(['\\', '/']);
        return i >= 0 && i < caminho.Length - 1 ? caminho[(i + 1)..] : caminho;
    }

    /// <summary>
    /// A boolean output, or the exact strings "true" and "false", becomes "sim" or "não". Any other
    /// output adds nothing.
    /// </summary>
    private static string Achou(StepResultModel result) =>
        result.Output is bool b ? $" → {(b ? "sim" : "não")}"
            : result.Output is string s && (s == "true" || s == "false") ? $" → {(s == "true" ? "sim" : "não")}"
            : "";

    /// <summary>
    /// Only string outputs are shown. Other output types add nothing to the line.
    /// </summary>
    private static string Leu(StepResultModel result) =>
        Limpar(result.Output as string) is { } s ? $"=[{s}]" : "";

    /// <summary>
    /// O que um passo que <i>lê</i> entrega: o <b>valor lido</b> e, se houver, a variável em
    /// que foi guardado. Preferimos o que de fato voltou no <c>Output</c> — é o que o passo
    /// entregou — e só caímos no contexto quando o passo ainda não devolveu nada.
    /// </summary>
    private static string Salvou(StepModel step, StepResultModel result, IReadOnlyDictionary<string, object> ctx, PlaceholderResolver resolver)
    {
        var saveTo = Limpar(Bruto(step, "saveTo"));
        // The step's own string output is preferred. The context is read only when the output is
        // not a non-blank string and a saveTo name exists, and the lookup uses the cleaned
        // variable name.
        var valor = Limpar(result.Output as string) ?? (saveTo is not null && ctx.TryGetValue(saveTo, out var v) ? Limpar(v?.ToString()) : null);
        // Without saveTo, only the value read is shown, or nothing at all. With saveTo, the arrow
        // and the name always appear, even when no value is known yet. An example is " → x=[]".
        if (saveTo is null) return valor is null ? "" : $"=[{valor}]";
        return $" → {Campo(saveTo, valor)}";
    }

    /// <summary>
    /// Status reportado pelo resultado: propriedade <c>status</c> ou <c>Status</c> do <c>Output</c>.
    /// </summary>
    private static string? Status(StepResultModel result) =>
        (result.Output?.GetType().GetProperty("status")
            ?? result.Output?.GetType().GetProperty("Status"))
            ?.GetValue(result.Output)?.ToString();

    /// <summary>
    /// Resume o bloco de definir variáveis sem despejar a lista inteira no log: no máximo
    /// quatro atribuições, cada valor resolvido e a salvo de segredo.
    /// </summary>
    private static string Variaveis(StepModel step, IReadOnlyDictionary<string, object> ctx, PlaceholderResolver resolver)
    {
        if (step.Params.ValueKind != JsonValueKind.Object
            || !step.Params.TryGetProperty("assignments", out var itens)
            || itens.ValueKind != JsonValueKind.Array)
            return "variáveis";

        var nomes = new List<string>();
        foreach (var item in itens.EnumerateArray())
        {
            var nome = item.TryGetProperty("name", out var n) ? n.GetString() : null;
            // Entries with no name or a blank name are skipped and do not count toward the limit
            // of four.
            if (string.IsNullOrWhiteSpace(nome)) continue;
            // A fifth named assignment adds an ellipsis entry and stops the loop. This gives at most
            // five list entries, so long blocks stay short in the log.
            if (nomes.Count == 4) { nomes.Add("…"); break; }
            // String values are read unquoted and other JSON kinds as raw text. Each value then
            // goes through Valor, so credentials are hidden and placeholders are resolved.
            var bruto = item.TryGetProperty("value", out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString() : null;
            nomes.Add(Campo(nome, Valor(bruto, ctx, resolver)));
        }
        return nomes.Count == 0 ? "variáveis" : string.Join(", ", nomes);
    }

    /// <summary>Lado esquerdo, operador e direito.</summary>
    private static string Condicao(ConditionModel? c, IReadOnlyDictionary<string, object> ctx, PlaceholderResolver resolver)
    {
        if (c is null) return "a condição";

        // If resolving the left side gives nothing, the raw left text is shown instead, and "?" is
        // shown only when the left side is empty. The right side stays null when missing, which is
        // how unary operators such as "empty" print with no right operand.
        var esquerdo = Valor(c.Left, ctx, resolver) ?? Limpar(c.Left) ?? "?";
        var direito = Valor(c.Right, ctx, resolver);

        // Any unknown or missing operator, including "eq", is shown as "=".
        var op = c.Op switch
        {
            "neq" => "≠", "contains" => "contém", "notContains" => "não contém",
            "gt" => ">", "gte" => "≥", "lt" => "<", "lte" => "≤",
            "empty" => "está vazio", "notEmpty" => "não está vazio",
            _ => "=",
        };
        return direito is null ? $"[{esquerdo}] {op}" : $"[{esquerdo}] {op} [{direito}]";
    }

    /// <summary>
    /// Nome do tipo do passo, ou "passo" quando o tipo vem vazio.
    /// </summary>
    private static string Tipo(string tipo) => !string.IsNullOrWhiteSpace(tipo) ? tipo : "passo";
}
