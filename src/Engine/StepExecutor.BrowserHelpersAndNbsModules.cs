using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Input;
using FlaUI.Core.Tools;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Interpreta e executa um passo operacional. Nada aqui anda por sorte:
/// achou o elemento e ele obedeceu, o passo só passa depois da nova tela/estado ser reconhecida.
/// Toda falha termina em Falha com screenshot.
/// </summary>
public sealed partial class StepExecutor
{
    // ------------------------------------------------------------------ navegador web

    private StepResultModel ExecSelectDropdown(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var (by, sel, idx) = GetBrowserTarget(step, context);
        if (string.IsNullOrWhiteSpace(sel)) return Fail(step.Id, "Seletor vazio");
        var optionBy = GetParamString(step, "optionBy") ?? "text";
        var option = _resolver.Resolve(GetParamString(step, "option") ?? "", context);
        try { _browser!.SelectOption(by, sel, optionBy, option, idx, timeout); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id, option);
    }

    private StepResultModel ExecHoverElement(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var (by, sel, idx) = GetBrowserTarget(step, context);
        if (string.IsNullOrWhiteSpace(sel)) return Fail(step.Id, "Seletor vazio");
        try { _browser!.Hover(by, sel, idx, timeout); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id);
    }

    private StepResultModel ExecUploadFile(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var (by, sel, idx) = GetBrowserTarget(step, context);
        if (string.IsNullOrWhiteSpace(sel)) return Fail(step.Id, "Seletor vazio");
        var path = _resolver.Resolve(GetParamString(step, "path") ?? "", context);
        if (string.IsNullOrWhiteSpace(path)) return Fail(step.Id, "Caminho do arquivo vazio");
        try { _browser!.Upload(by, sel, path, idx, timeout); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id, path);
    }

    private StepResultModel ExecFindElement(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var (by, sel, idx) = GetBrowserTarget(step, context);
        if (string.IsNullOrWhiteSpace(sel)) return Fail(step.Id, "Seletor vazio");
        var state = GetParamString(step, "state") ?? "present";
        // A WaitFor timeout is not a failure here: count 0 is reported as exists "false" and the
        // step still passes.
        var (_, n) = _browser!.WaitFor(by, sel, state, timeout);
        var exists = n > 0 ? "true" : "false";
        SaveVar(context, GetParamString(step, "saveExistsTo"), exists);
        SaveVar(context, GetParamString(step, "saveCountTo"), n.ToString());
        var saveTextsTo = GetParamString(step, "saveTextsTo");
        var texts = "[]";
        if (!string.IsNullOrWhiteSpace(saveTextsTo))
        {
            // Texts are read without the wait or index, over all matches found now.
            texts = _browser.GetTexts(by, sel);
            context[saveTextsTo] = texts;
        }
        return Ok(step.Id, new { exists, count = n.ToString(), texts });
    }

    private StepResultModel ExecGetElementText(StepModel step, Dictionary<string, object?> context, int timeout)
        => GetElementInto(step, context, timeout, (by, sel, i) => _browser!.GetText(by, sel, i, timeout));

    private StepResultModel ExecGetElementValue(StepModel step, Dictionary<string, object?> context, int timeout)
        => GetElementInto(step, context, timeout, (by, sel, i) => _browser!.GetValue(by, sel, i, timeout));

    private StepResultModel ExecGetElementHtml(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var kind = GetParamString(step, "kind") ?? "outer";
        return GetElementInto(step, context, timeout, (by, sel, i) => _browser!.GetHtml(by, sel, kind, i, timeout));
    }

    private StepResultModel ExecGetElementAttribute(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var attribute = _resolver.Resolve(GetParamString(step, "attribute") ?? "", context);
        if (string.IsNullOrWhiteSpace(attribute)) return Fail(step.Id, "Nome do atributo vazio");
        return GetElementInto(step, context, timeout, (by, sel, i) => _browser!.GetAttribute(by, sel, attribute, i, timeout));
    }

    private StepResultModel GetElementInto(StepModel step, Dictionary<string, object?> context, int timeout, Func<string, string, int, string> read)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var (by, sel, idx) = GetBrowserTarget(step, context);
        if (string.IsNullOrWhiteSpace(sel)) return Fail(step.Id, "Seletor vazio");
        string value;
        try { value = read(by, sel, idx); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }

        var saveTo = GetParamString(step, "saveTo") ?? "";
        if (!string.IsNullOrWhiteSpace(saveTo))
            context[saveTo] = value;

        return Ok(step.Id, value);
    }

    private StepResultModel ExecCheckModal(StepModel step, Dictionary<string, object?> context)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        bool exists;
        string text;
        if ((GetParamString(step, "kind") ?? "alert") == "element")
        {
            var selector = _resolver.Resolve(GetParamString(step, "selector") ?? "", context);
            if (string.IsNullOrWhiteSpace(selector)) return Fail(step.Id, "Seletor do modal vazio");
            (exists, text) = _browser!.CheckDomModal(selector);
        }
        else
        {
            var action = GetParamString(step, "action") ?? "none";
            (exists, text) = _browser!.CheckAlert(action);
        }
        var existsStr = exists ? "true" : "false";
        SaveVar(context, GetParamString(step, "saveTo"), existsStr);
        SaveVar(context, GetParamString(step, "saveTextTo"), text);
        return Ok(step.Id, new { exists = existsStr, text });
    }

    private StepResultModel ExecSwitchTab(StepModel step, Dictionary<string, object?> context)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var which = GetParamString(step, "which") ?? "index";
        var index = GetParamInt(step, "index") ?? 0;
        var match = _resolver.Resolve(GetParamString(step, "match") ?? "", context);
        try { _browser!.SwitchTab(which, index, match); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }
        return Ok(step.Id, which);
    }

    private StepResultModel ExecExecuteScript(StepModel step, Dictionary<string, object?> context)
    {
        if (BrowserNotOpen(step) is { } notOpen) return notOpen;
        var script = _resolver.Resolve(GetParamString(step, "script") ?? "", context);
        if (string.IsNullOrWhiteSpace(script)) return Fail(step.Id, "Script vazio");
        string result;
        try { result = _browser!.ExecuteScript(script); }
        catch (Exception ex) { return Fail(step.Id, ex.Message); }

        var saveTo = GetParamString(step, "saveTo");
        if (!string.IsNullOrWhiteSpace(saveTo))
            context[saveTo] = result;

        return Ok(step.Id, result);
    }

    private (string by, string sel, int idx) GetBrowserTarget(StepModel step, Dictionary<string, object?> context)
    {
        var by = GetParamString(step, "by") ?? "css";
        var sel = _resolver.Resolve(GetParamString(step, "selector") ?? "", context);
        var idx = GetParamInt(step, "index") ?? 0;
        return (by, sel, idx);
    }

    private StepResultModel? BrowserNotOpen(StepModel step)
    {
        // Every browser step checks this first, so none of them reaches _browser while it is null
        // or closed.
        if (_browser != null && _browser.IsOpen) return null;
        return Fail(step.Id, "Navegador não está aberto. Use 'Abrir navegador' antes.");
    }

    private static void SaveVar(Dictionary<string, object?> context, string? name, string value)
    {
        if (!string.IsNullOrWhiteSpace(name)) context[name] = value;
    }

    /// <summary>Encerra o navegador, caso a execução tenha aberto um — nada pode ficar rodando depois do stop.</summary>
    public void DisposeBrowser()
    {
        // Errors while closing are ignored and the field is always cleared, so a later step sees
        // the browser as not open.
        try { _browser?.Dispose(); } catch { }
        _browser = null;
    }

    // ------------------------------------------------------------------ contexto / condições

    private static string GetContextString(Dictionary<string, object?> context, string key)
    {
        if (!context.TryGetValue(key, out var v) || v == null) return "";
        return v.ToString() ?? "";
    }

    private bool EvaluateCondition(ConditionModel cond, Dictionary<string, object?> context)
    {
        var kind = cond.Kind ?? "value";
        if (kind is "windowOpen" or "windowFocused" or "windowTitle")
            return _windowConditions.Evaluate(cond);

        var left = _resolver.Resolve(cond.Left, context);
        var right = cond.Right != null ? _resolver.Resolve(cond.Right, context) : "";

        return cond.Op switch
        {
            "eq" => left == right,
            "neq" => left != right,
            "contains" => left.Contains(right, StringComparison.OrdinalIgnoreCase),
            "matches" => MatchesRegex(left, right),
            "exists" => context.ContainsKey(left.Trim('{', '}')) || !string.IsNullOrEmpty(left),
            "gt" => double.TryParse(left, out var a) && double.TryParse(right, out var b) && a > b,
            "lt" => double.TryParse(left, out var c) && double.TryParse(right, out var d) && c < d,
            _ => false,
        };
    }

    /// <summary>
    /// Casa o padrão REGEX <paramref name="pattern"/> em <paramref name="input"/>, já resolvidos os placeholders
    /// do passo. Padrão inválido ou estourado de tempo é tratado como não-casa, nunca como exceção —
    /// a condição vira falsa e o chamador decide.
    /// </summary>
    private static bool MatchesRegex(string input, string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return false;
        try
        {
            return System.Text.RegularExpressions.Regex.IsMatch(
                input, pattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(2));
        }
        catch
        {
            return false;
        }
    }

    // ------------------------------------------------------------------ resultados

    private StepResultModel Ok(string stepId, object? output = null) => new()
    {
        StepId = stepId,
        Ok = true,
        Output = output,
    };

    private StepResultModel Fail(string stepId, string error, AutomationElement? mask = null)
    {
        // nunca é o print que derruba o passo — o Fail já é o caminho de erro, e uma exceção aqui
        // trocaria a mensagem real da falha pela do print
        string? shot = null, shotFailure = null;
        // mask is passed through to the capture; the capture's own error text is appended so the
        // real failure message is kept first.
        try { shot = _screenshots.CaptureScreen(stepId, mask); }
        catch (Exception ex) { shotFailure = InteractiveDesktop.Describe(ex); }

        return new StepResultModel
        {
            StepId = stepId,
            Ok = false,
            Error = shotFailure == null ? error : $"{error} — sem print: {shotFailure}",
            ScreenshotRef = shot,
        };
    }

    private static string? GetParamString(StepModel step, string key)
    {
        if (step.Params.ValueKind != JsonValueKind.Object) return null;
        if (!step.Params.TryGetProperty(key, out var el)) return null;
        // Non-string JSON values come back as their raw JSON text, e.g. 5 becomes "5" and true
        // becomes "True".
        return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
    }

    private static int? GetParamInt(StepModel step, string key)
    {
        if (step.Params.ValueKind != JsonValueKind.Object) return null;
        if (!step.Params.TryGetProperty(key, out var el)) return null;
        // Strings like "5" or numbers outside Int32 give null, so callers fall back to their
        // default.
        if (el.TryGetInt32(out var n)) return n;
        return null;
    }

    private static bool GetParamBool(StepModel step, string key)
    {
        if (step.Params.ValueKind != JsonValueKind.Object) return false;
        if (!step.Params.TryGetProperty(key, out var el)) return false;
        // Only JSON true or the exact string "true" count; "True" or 1 are false.
        return el.ValueKind == JsonValueKind.True || (el.ValueKind == JsonValueKind.String && el.GetString() == "true");
    }

    /// <summary>Como <see cref="GetParamBool"/>, mas devolve <paramref name="defaultValue"/> quando o parâmetro
    /// não vem marcado no arquivo (ex.: um passo salvo antes de o campo existir na UI) — para esses parâmetros
    /// cujo "ligado" é o comportamento esperado por padrão.</summary>
    private static bool GetParamBoolOr(StepModel step, string key, bool defaultValue)
    {
        if (step.Params.ValueKind != JsonValueKind.Object) return defaultValue;
        if (!step.Params.TryGetProperty(key, out var el)) return defaultValue;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => el.GetString() == "true",
            _ => defaultValue,
        };
    }

    // ================================================================== NBS

    /// <summary>
    /// Garante o NBS pronto: se a barra já está aberta, não faz nada.
    /// Senão abre o executável (quando nem a barra nem o login estão à vista) e, se aparecer o login,
    /// preenche os dois campos mascarados (<c>TOvcPictureField</c>, em ordem de posição: 1º = usuário,
    /// 2º = senha), confirma e espera a barra.
    /// </summary>
    private StepResultModel ExecNbsEnsureReady(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
        // Clamped to at least 1 ms so a spent deadline still gives the waits a positive timeout
        // instead of zero or a negative value.
        int Remaining() => Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);

        // já pronto: barra à vista
        if (NbsUi.FindBar(_locator, 1500) != null)
            return Ok(step.Id, "já aberto e logado");

        var login = NbsUi.FindLogin(_locator, 1000);
        if (login == null)
        {
            var path = _resolver.Resolve(GetParamString(step, "path") ?? "", context).Trim();
            if (path.Length == 0) path = NbsUi.DefaultExePath;
            if (!File.Exists(path))
                return Fail(step.Id, $"Executável do NBS não encontrado: {path}");

            // Shell execute = o mesmo "abrir" do Explorador
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { return Fail(step.Id, $"Não foi possível iniciar o NBS: {ex.Message}"); }

            AutomationElement? bar = null;
            // The same lambda assigns both bar and login, so whichever screen appears first
            // decides the path: bar ends the step as opened without login, login falls through to
            // typing credentials.
            if (!WindowWaiter.WaitUntil(() => (bar = NbsUi.FindBar(_locator, 400)) != null || (login = NbsUi.FindLogin(_locator, 400)) != null,
                    Remaining(), 250))
                return Fail(step.Id, "O NBS não abriu (nem login, nem barra) dentro do tempo limite");
            if (bar != null)
                return Ok(step.Id, "aberto (sem pedir login)");
        }

        var usuario = _resolver.Resolve(GetParamString(step, "usuario") ?? "", context);
        var senha = _resolver.Resolve(GetParamString(step, "senha") ?? "", context);
        if (usuario.Length == 0 || senha.Length == 0)
            return Fail(step.Id, "O NBS pediu login, mas usuário/senha não foram informados no passo");

        // ——— login: a digitação tem de ir para a janela do NBS, NUNCA para onde o foco estiver ———
        var hwnd = TopLevelWindows.RootHwndOf(login);
        // Typing is aborted unless the login window's root handle resolves and comes to the
        // foreground, so keystrokes never land in whatever window had focus.
        if (hwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(hwnd, 3000))
            return Fail(step.Id, "Não foi possível trazer a tela de login do NBS para primeiro plano — digitação abortada");
        // The window rectangle is measured once here and passed to both field typings.
        if (!NativeMethods.GetWindowRect(hwnd, out var wr))
            return Fail(step.Id, "Não foi possível medir a tela de login do NBS");

        // os campos mascarados, em ordem de geometria: 1º = usuário, 2º = senha
        var fields = OrderByGeometry(login.FindAllDescendants(cf => cf.ByClassName("TOvcPictureField")));
        // Only the first two fields by geometry are used; a third field is ignored, fewer than two
        // fails the step.
        if (fields.Length < 2)
            return Fail(step.Id, $"Tela de login do NBS inesperada: esperava 2 campos mascarados (Usuário/Senha), encontrei {fields.Length}");

        if (!TypeIntoMaskedField(hwnd, wr, fields[0], usuario))
            return Fail(step.Id, "Não consegui digitar o usuário na tela de login do NBS (o foco não caiu no campo)");
        if (!TypeIntoMaskedField(hwnd, wr, fields[1], senha))
            return Fail(step.Id, "Não consegui digitar a senha na tela de login do NBS (o foco não caiu no campo)");
        // Checked again after typing because the login window can lose the foreground between the
        // two fields; confirming then could act on another app.
        if (!TopLevelWindows.IsForeground(hwnd))
            return Fail(step.Id, "A tela de login do NBS perdeu o primeiro plano — login não confirmado para não agir no app errado");

        // ——— confirmar ———
        if (!ClickLoginConfirm(login))
            return Fail(step.Id, "Não encontrei o botão Confirmar da tela de login do NBS");

        // Login recusado = a própria tela continua aberta sem barra: falha franca com a causa.
        if (!WindowWaiter.WaitUntil(() => NbsUi.FindBar(_locator, 400) != null,
                Remaining(), 250))
            return Fail(step.Id, NbsUi.FindLogin(_locator, 500) != null
                ? "O NBS recusou o login (confira usuário e senha no cofre de credenciais)"
                : "A barra do NBS não apareceu após o login dentro do tempo limite");

        return Ok(step.Id, "aberto e logado");
    }

    /// <summary>
    /// Abre um módulo do NBS pela barra. Se a janela esperada já está aberta, é reusada (nunca duplicada).
    /// Senão clica na categoria (quando informada), localiza o ícone do módulo por OCR — rolando a lista
    /// se preciso — e espera a janela esperada aparecer.
    /// </summary>
    private StepResultModel ExecNbsOpenModule(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
        // Clamped to at least 1 ms so a spent deadline still gives the waits a positive timeout
        // instead of zero or a negative value.
        int Remaining() => Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
        var module = _resolver.Resolve(GetParamString(step, "module") ?? "", context).Trim();
        if (module.Length == 0) return Fail(step.Id, "Informe o nome do módulo (como aparece na barra)");

        var category = _resolver.Resolve(GetParamString(step, "category") ?? "", context).Trim();
        var expectTitle = _resolver.Resolve(GetParamString(step, "expectTitle") ?? "", context).Trim();
        var expectProcess = _resolver.Resolve(GetParamString(step, "expectProcess") ?? "", context).Trim();
        var expected = expectTitle.Length > 0 || expectProcess.Length > 0
            ? new SelectorWindow
            {
                Title = expectTitle.Length > 0 ? expectTitle : null,
                ProcessName = expectProcess.Length > 0 ? expectProcess : null,
            }
            : null;

        // o módulo JÁ está aberto → mostra, foca, pronto (sem busca, sem duplicata)
        if (expected != null)
        {
            // Title and process are tried together first; only if that fails and a process was
            // given is the process tried alone, so a changed title still reuses the open window.
            var opened = _locator.FindWindow(expected, 500);
            if (opened == null && expectProcess.Length > 0)
                opened = _locator.FindWindow(new SelectorWindow { ProcessName = expectProcess }, 500); // processo ignora o título
            if (opened != null)
            {
                // Focus defaults to on when the step file has no value for it.
                if (GetParamBoolOr(step, "focus", true)) TopLevelWindows.BringToFront(TopLevelWindows.RootHwndOf(opened));
                DismissNbsInfoDialogs(300);
                return Ok(step.Id, "módulo já aberto (reusado)");
            }
        }

        var bar = NbsUi.FindBar(_locator);
        if (bar == null)
            return Fail(step.Id, "NBS não está aberto — use \"NBS — Abrir e logar\" antes");
        // acopla a barra à direita e a traz para frente
        var hwndBar = TopLevelWindows.RootHwndOf(bar);
        // Docking runs before the OCR so the bar sits in a known place; a null placement only
        // drops the layout note from the output.
        var placement = NbsBar.EnsureDockedRight();
        var layoutAnnex = placement == null ? "" : " · " + placement.Relato;
        TopLevelWindows.BringToFront(hwndBar);

        // o OCR fica escopado à janela da barra
        var barScope = NbsUi.BarWindow();

        // ——— clique na categoria ———
        Point? catClickAt = null;
        if (category.Length > 0)
        {
            var ci = NbsUi.CategoryIndex(category);
            if (ci < 0)
                return Fail(step.Id, $"Categoria \"{category}\" não é conhecida. Use uma de: {string.Join(", ", NbsUi.Categories)}");
            // Category buttons are ordered by geometry so the index from NbsUi.CategoryIndex maps
            // to the on-screen order; a bar with fewer buttons than the index fails.
            var cats = OrderByGeometry(bar.FindAllDescendants(cf => cf.ByClassName(NbsUi.CategoryButtonClass)));
            if (ci >= cats.Length)
                return Fail(step.Id, $"Categoria \"{category}\" fora do alcance: a barra tem {cats.Length} categorias");
            catClickAt = ClickPointOf(cats[ci]);
            if (catClickAt == null)
                return Fail(step.Id, $"Não foi possível localizar o ponto de clique da categoria \"{category}\"");
            Mouse.Click(catClickAt.Value);
            // Pause so the category list finishes switching before OCR reads the icons.
            Thread.Sleep(800);
        }

        var done = FindModuleIconAndClick(bar, barScope, module);
        // não achou com a categoria armada: reclica a categoria e procura de novo
        if (!done && catClickAt.HasValue)
        {
            Mouse.Click(catClickAt.Value);
            Thread.Sleep(800);
            done = FindModuleIconAndClick(bar, barScope, module);
        }
        if (!done)
            return Fail(step.Id, $"Módulo \"{module}\" não encontrado na barra (por OCR), nem rolando a lista até o fim. Confira o nome exato do ícone{(category.Length > 0 ? $" na categoria \"{category}\"." : " — talvez falte informar a Categoria.")}");

        if (expected == null)
        {
            // sem expectativa de janela não há o que reconhecer; só dispensa os avisos do app
            DismissNbsInfoDialogs(1500);
            return Ok(step.Id, module + layoutAnnex);
        }

        // espera a janela esperada; se ela tarda, o ícone é clicado de novo a cada 8 s
        var clicks = 1;
        var nextClickAt = DateTime.UtcNow.AddSeconds(8);
        if (!WindowWaiter.WaitUntil(() =>
            {
                if (_locator.FindWindow(expected, 300) != null) return true;
                if (clicks < 3 && DateTime.UtcNow >= nextClickAt)
                {
                    if (ClickByOcr(barScope, module, false)) clicks++;
                    // The next retry time is pushed back even when OCR failed, so a missing label
                    // does not trigger a retry on every poll.
                    nextClickAt = DateTime.UtcNow.AddSeconds(8);
                }
                return false;
            }, Remaining(), 250))
            return Fail(step.Id, $"O módulo \"{module}\" não abriu a janela esperada dentro do tempo limite");

        // Dialogs are dismissed before focusing so a notice does not sit in front of the module
        // window.
        DismissNbsInfoDialogs(600);
        if (GetParamBoolOr(step, "focus", true))
        {
            var window = _locator.FindWindow(expected, 1000);
            var hwndWindow = window != null ? TopLevelWindows.RootHwndOf(window) : IntPtr.Zero;
            if (hwndWindow != IntPtr.Zero) TopLevelWindows.BringToFront(hwndWindow);
        }

        return Ok(step.Id, module + layoutAnnex);
    }

    /// <summary>
    /// Localiza o ícone do módulo na barra pelo rótulo (OCR) e clica. Se não está à vista, leva a lista
    /// ao topo e desce 2 entalhes por vez, até 20 passos, procurando o rótulo a cada passo.
    /// </summary>
    private bool FindModuleIconAndClick(AutomationElement bar, SelectorWindow barScope, string module)
    {
        if (ClickByOcr(barScope, module, false)) return true;

        var moldura = bar.FindFirstDescendant(cf => cf.ByClassName(NbsUi.ModuleListClass));
        if (moldura == null) return false;
        var at = ClickPointOf(moldura);
        if (at == null) return false;

        // 25 notches up first so the search always starts from the top of the list, wherever it
        // was left.
        ScrollAt(at.Value, NbsUi.ModuleListPageNotches, up: true);
        // 20 rounds of 2 notches cover about 40 notches below the top; the final check after the
        // loop reads the state after the last scroll.
        for (int i = 0; i < NbsUi.ModuleListMaxScrolls; i++)
        {
            if (ClickByOcr(barScope, module, false)) return true;
            ScrollAt(at.Value, 2, up: false);
        }
        return ClickByOcr(barScope, module, false);
    }

    /// <summary>
    /// Posiciona o mouse sobre o ponto e rola a roda <paramref name="notches"/> entalhes, para cima ou para baixo.
    /// </summary>
    private static void ScrollAt(Point at, int notches, bool up)
    {
        try
        {
            Mouse.MoveTo(at);
            Thread.Sleep(80);
            for (int i = 0; i < notches; i++)
            {
                Mouse.Scroll(up ? 1 : -1);
                Thread.Sleep(120);
            }
            // Errors in mouse movement are swallowed; a failed scroll just leaves the next OCR
            // check to miss.
            Thread.Sleep(200); // o controle recalcula os itens depois das mensagens de rolagem
        }
        catch { }
    }

    /// <summary>
    /// Dispensa os diálogos de aviso do NBS (janelas #32770 de processo NBS*), clicando OK/Sim/Continuar/Fechar.
    /// Opcionalmente limitado por trechos de título e por um texto contido no diálogo.
    /// Devolve quantos foram dispensados.
    /// </summary>
    private int DismissNbsInfoDialogs(int graceMs, string[]? titles = null, string? contains = null)
    {
        if (graceMs > 0) Thread.Sleep(graceMs);
        int n = 0;
        foreach (var w in TopLevelWindows.Enumerate())
        {
            // #32770 is the standard Windows dialog class; only dialogs from processes whose name
            // contains "nbs" are touched.
            if (w.ClassName != "#32770") continue;
            if (!w.ProcessName.Contains("nbs", StringComparison.OrdinalIgnoreCase)) continue;
            // Title filters are compared after NbsUi.Normalize on both sides, so any one fragment
            // matching is enough.
            if (titles != null && titles.Length > 0 && !titles.Any(t => NbsUi.Normalize(w.Title).Contains(NbsUi.Normalize(t))))
                continue;
            if (!string.IsNullOrWhiteSpace(contains)
                && !WindowContainsText(new SelectorWindow { Title = w.Title.Length > 0 ? w.Title : null, ProcessName = w.ProcessName, ClassName = w.ClassName }, contains))
                continue;
            try
            {
                var el = TopLevelWindows.FromHwnd(_host, w.Hwnd);
                // Only the first button whose normalized label is ok, sim, yes, continuar or
                // fechar is invoked; a dialog with none of these is left open and not counted.
                var ok = el?.FindAllDescendants(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Button))
                    .FirstOrDefault(b => { var l = NbsUi.Normalize(BtnLabel(b)); return l is "ok" or "sim" or "yes" or "continuar" or "fechar"; });
                if (ok != null) { ok.Patterns.Invoke.Pattern.Invoke(); n++; }
            }
            catch { }
        }
        return n;
    }

    private StepResultModel ExecNbsDismissDialogs(StepModel step, Dictionary<string, object?> context)
    {
        var graceMs = GetParamInt(step, "timeoutMs") ?? 2000;
        var titles = _resolver.Resolve(GetParamString(step, "titles") ?? "", context).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        var contains = _resolver.Resolve(GetParamString(step, "contains") ?? "", context).Trim();
        var mustFind = GetParamBool(step, "mustFind");
        // At least 200 ms of polling, even if timeoutMs is 0 or negative.
        var end = DateTime.UtcNow.AddMilliseconds(Math.Max(200, graceMs));
        int n = 0;
        while (true)
        {
            n += DismissNbsInfoDialogs(0, titles.Length > 0 ? titles : null, contains.Length > 0 ? contains : null);
            // With mustFind the loop stops at the first dismissal; without it, it keeps sweeping
            // until the deadline and sums every dismissal.
            if ((mustFind && n > 0) || DateTime.UtcNow >= end) break;
            Thread.Sleep(250);
        }
        if (mustFind && n == 0)
            return Fail(step.Id, "Nenhum diálogo de aviso do NBS para dispensar dentro do tempo limite");
        return Ok(step.Id, n.ToString());
    }
}
