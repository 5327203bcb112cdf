using System;
using System.Collections.Generic;
using System.Linq;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Input;
using FlaUI.Core.WindowsAPI;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

public sealed partial class StepExecutor
{
    // ---------------------------------------------------------------------
    //  Grupo NBS — combo de consulta
    //
    //  Digita o valor no combo e confere se ele resolveu para o esperado
    //  (`expectResolved`, ou o próprio valor). Com `navigate`, procura o
    //  valor (ou o `fallback`) rolando a lista do combo.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Preenche e CONFERE um combo de consulta do NBS.
    /// A conferência compara o valor do campo com o esperado de forma
    /// normalizada, nos dois sentidos.
    /// </summary>
    private StepResultModel ExecNbsSelectLookup(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var value = _resolver.Resolve(GetParamString(step, "value") ?? "", context).Trim();
        if (value.Length == 0) return Fail(step.Id, "Informe o valor a selecionar no combo");

        var windowTitle = _resolver.Resolve(GetParamString(step, "windowTitle") ?? "", context).Trim();
        var label = _resolver.Resolve(GetParamString(step, "label") ?? "", context).Trim();
        // Any setting other than "Enter" confirms with Tab.
        var confirm = GetParamString(step, "confirm") == "Enter" ? VirtualKeyShort.RETURN : VirtualKeyShort.TAB;
        var expect = _resolver.Resolve(GetParamString(step, "expectResolved") ?? "", context).Trim();
        // With no explicit expected text, the typed value itself must appear.
        if (expect.Length == 0) expect = value;

        // 1) A janela certa e em primeiro plano — sem isso as teclas vão para
        //    a janela errada.
        var winEl = windowTitle.Length > 0
            ? _locator.FindWindow(new SelectorWindow { Title = windowTitle }, timeout)
            : ForegroundWindowElement();
        if (winEl is null) return Fail(step.Id, "Janela do combo não encontrada." + JanelasAbertas());
        var winHwnd = TopLevelWindows.RootHwndOf(winEl);
        if (winHwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(winHwnd, 3000))
            return Fail(step.Id, "Não foi possível trazer a janela do combo para primeiro plano");

        // 2) O campo: primeiro pelo seletor gravado na captura; se não casar,
        //    pelo RÓTULO do campo na janela.
        AutomationElement? lookup = null;
        // The capture selector is preferred; its volatile automation id is stripped because it
        // changes between sessions.
        if (step.Selector is not null && !IsEmptyTarget(step.Selector.Target))
            lookup = _locator.Find(StripVolatileAutomationId(step.Selector), timeout);
        if (lookup is null && label.Length > 0)
            lookup = FindControlByLabel(winEl, label, IsLookupControl);
        if (lookup is null)
            return Fail(step.Id, label.Length > 0
                ? $"Combo \"{label}\" não encontrado na janela"
                : "Combo não encontrado (informe o rótulo ou capture o seletor)");

        // Navegação: procura o valor (e depois o fallback) rolando a lista.
        if (GetParamBool(step, "navigate"))
        {
            var fallback = _resolver.Resolve(GetParamString(step, "fallback") ?? "", context).Trim();
            foreach (var candidate in new[] { value, fallback })
            {
                // The value is tried before the fallback; an empty fallback is skipped. The
                // reported text prefers what the list actually showed.
                if (candidate.Length != 0 && SelectInLookupByScrolling(winEl, lookup, winHwnd, candidate, out var selected, 120, true))
                    return Ok(step.Id, selected.Length > 0 ? selected : candidate);
            }
            return Fail(step.Id, fallback.Length > 0
                ? $"Não achei \"{value}\" nem \"{fallback}\" rolando a lista do combo"
                : $"Não achei \"{value}\" rolando a lista do combo");
        }

        // 3) Digita primeiro, confere depois; até duas tentativas.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Retyped on each attempt, since the first confirm key may land before the lookup
            // resolves.
            if (!TypeIntoLookup(lookup, value, winHwnd, confirm))
                return Fail(step.Id, "A janela perdeu o primeiro plano ao preencher o combo");

            var shown = ReadValue(lookup);
            var shownNorm = NbsUi.Normalize(shown);
            var expectNorm = NbsUi.Normalize(expect);
            // An empty read counts as success: the combo may not expose its text, so only a
            // non-empty reading that disagrees in both directions fails. Both sides are normalized
            // first, so "Sao Paulo" and "SÃO PAULO - SP" match either way round.
            if (shown.Length == 0 || shownNorm.Contains(expectNorm) || (shownNorm.Length > 0 && expectNorm.Contains(shownNorm)))
                return Ok(step.Id, shown.Length > 0 ? shown : value);
        }

        return Fail(step.Id, $"O combo não resolveu para \"{expect}\" (valor lido: \"{ReadValue(lookup)}\")");
    }

    // ---------------------------------------------------------------------
    //  Grupo NBS — espera um campo ficar preenchido
    // ---------------------------------------------------------------------

    /// <summary>
    /// Espera um campo ficar preenchido com um valor que CONTENHA o texto dado
    /// (comparação normalizada) — ou com qualquer valor, se nenhum texto for
    /// dado — e grava o valor em <c>saveTo</c>. Falha no tempo limite.
    /// </summary>
    private StepResultModel ExecNbsWaitFieldFilled(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector is null) return Fail(step.Id, "Seletor ausente");
        // The element lookup is capped at 5 s so most of the timeout remains for waiting on the
        // value itself.
        var el = _locator.Find(StripVolatileAutomationId(step.Selector), timeoutMs: Math.Min(timeout, 5000));
        if (el is null) return Fail(step.Id, "Campo não encontrado");

        var contains = _resolver.Resolve(GetParamString(step, "contains") ?? "", context).Trim();
        var needle = NbsUi.Normalize(contains);
        var last = "";
        var met = WindowWaiter.WaitUntil(() =>
        {
            last = ReadValue(el);
            // With no text given, any non-blank value satisfies the wait.
            return needle.Length > 0
                ? NbsUi.Normalize(last).Contains(needle)
                : last.Trim().Length > 0;
        }, timeoutMs: timeout, pollMs: 250);

        var saveTo = GetParamString(step, "saveTo");
        // Saved before the timeout check, so a failed wait still leaves the last reading in the
        // context for later steps.
        if (!string.IsNullOrWhiteSpace(saveTo)) context[saveTo] = last;

        if (!met)
            return Fail(step.Id, contains.Length > 0
                ? $"O campo não passou a conter \"{contains}\" dentro do tempo limite"
                : "O campo não ficou preenchido dentro do tempo limite");

        return Ok(step.Id, last);
    }
    // ---------------------------------------------------------------------
    //  Foco real — em outro processo o GetFocus() devolve zero
    // ---------------------------------------------------------------------

    /// <summary>
    /// O controle da janela que tem o FOCO DE ENTRADA de verdade (GetFocus).
    /// GetFocus é por thread: chamado de outra thread devolve zero. Por isso
    /// faz o AttachThreadInput e desfaz logo em seguida.
    /// </summary>
    private static IntPtr RealFocusedHwnd(IntPtr winHwnd)
    {
        var target = NativeMethods.GetWindowThreadProcessId(winHwnd, out _);
        if (target == 0) return IntPtr.Zero;
        var mine = NativeMethods.GetCurrentThreadId();
        // Same thread: GetFocus already answers for this queue, and attaching a thread to itself
        // would fail.
        if (target == mine) return NativeMethods.GetFocus();

        // If the attach fails there is no way to read the other thread's focus, so zero is
        // returned rather than a guess.
        if (!NativeMethods.AttachThreadInput(mine, target, true)) return IntPtr.Zero;
        try { return NativeMethods.GetFocus(); }
        finally { NativeMethods.AttachThreadInput(mine, target, false); }
    }

    /// <summary>
    /// Dobra para a forma canônica: decompõe os acentuados e arranca as marcas.
    /// </summary>
    private static string AsciiFold(string s)
    {
        var decomposed = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // Recomposes what remains, so a letter whose mark could not be dropped stays one
        // character. Example: "ção" decomposes to c, cedilla, a, tilde, o and comes back as "cao".
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// O ponto que o clique vai acertar está mesmo na janela alvo? Se não
    /// estiver, <paramref name="motivo"/> diz por quê.
    /// </summary>
    private bool PointBelongsToWindow(System.Drawing.Point pt, IntPtr winHwnd, out string motivo)
    {
        motivo = "";
        try
        {
            if (!NativeMethods.GetWindowRect(winHwnd, out var r))
                return true;                                    // sem retângulo: não invalida o clique
            if (pt.X < r.Left || pt.X >= r.Right || pt.Y < r.Top || pt.Y >= r.Bottom)
            {
                motivo = $"caiu fora do retângulo dela ({r.Left},{r.Top} até {r.Right},{r.Bottom})";
                return false;
            }

            var el = _host.Automation.FromPoint(pt);
            if (el is null) return true;                      // nada medido aponta fora
            var owner = TopLevelWindows.RootHwndOf(el);
            // Zero owner means the hit element could not be tied to a top-level window, which is
            // treated as unknown, not as covered.
            if (owner == IntPtr.Zero || owner == winHwnd) return true;

            var ownerWindow = TopLevelWindows.Describe(owner);
            motivo = ownerWindow is null
                ? "está coberto por outra janela"
                : $"está coberto pela janela \"{ownerWindow.Title}\" ({ownerWindow.ProcessName})";
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// Resumo das janelas abertas agora — vai direto no erro quando uma janela
    /// não pôde ser encontrada.
    /// </summary>
    private string JanelasAbertas()
    {
        try
        {
            var lista = ListaDeJanelas();
            return lista.Length == 0 ? " Nenhuma janela com título estava aberta." : " Abertas no momento: " + lista + ".";
        }
        catch { return ""; }
    }

    internal string ListaDeJanelas()
    {
        try
        {
            return string.Join(" · ",
                WindowEnumerator.ListOpenWindows(_host)
                    .Where(w => !string.IsNullOrWhiteSpace(w.Title))
                    .Select(w => $"\"{w.Title}\" ({w.ProcessName})")
                    .Take(12));
        }
        catch { return ""; }
    }

    /// <summary>
    /// O foco REAL do sistema caiu num campo de entrada no ponto dado?
    /// Controle único passa; o painel inteiro do formulário, não.
    /// </summary>
    private bool FocusLandedAt(System.Drawing.Point pt, NativeMethods.RECT winRect)
    {
        try
        {
            var el = _host.Automation.FocusedElement();
            if (el is null) return false;
            var b = el.BoundingRectangle;
            if (b.Width <= 0 || b.Height <= 0) return false;
            if (!b.Contains(pt.X, pt.Y)) return false;
            // Max with 1 keeps the width comparison meaningful if the rectangle comes back empty
            // or inverted.
            var winWidth = Math.Max(1, winRect.Right - winRect.Left);
            // A focused element as tall as 80 px or as wide as the whole window is taken to be the
            // form panel, not a field. Example: a window 800 wide accepts a 300×22 edit box but
            // not a 800×22 strip.
            return b.Height <= 80 && b.Width < winWidth;   // controle único, não o painel
        }
        catch { return false; }
    }

    // ---------------------------------------------------------------------
    //  Grupo NBS — login do Sistema NBS
    // ---------------------------------------------------------------------

    /// <summary>
    /// Confirma o login pelo ÚLTIMO botão de imagem (TfcImageBtn) da janela,
    /// invocando o padrão do controle; se o Invoke falhar, clica fisicamente
    /// no mesmo botão. true se um dos dois funcionou.
    /// </summary>
    private static bool ClickLoginConfirm(AutomationElement login)
    {
        var candidates = OrderByGeometry(
            login.FindAllDescendants(cf => cf.ByClassName("TfcImageBtn")));
        if (candidates.Length == 0) return false;
        // Buttons are sorted by position, so the last one is the bottom-right button, taken as the
        // confirm button.
        var btn = candidates[^1];          // mais baixo/à direita: o confirmar
        try { btn.Patterns.Invoke.Pattern.Invoke(); return true; }
        catch { }
        // Reached only when Invoke threw; the physical click targets the same button.
        var pt = ClickPointOf(btn);
        if (pt is null) return false;
        try { Mouse.Click(pt.Value, MouseButton.Left); return true; }
        catch { return false; }
    }
    // ---------------------------------------------------------------------
    //  Grupo NBS — leitura de campos

    /// <summary>
    /// Lê um campo do NBS e (opcional) exige que contenha um trecho esperado.
    /// Lê primeiro pela UIA no centro da região; se nada vier (ou com
    /// mode = "ocr"), faz OCR da região do campo na janela.
    /// </summary>
    private StepResultModel ExecNbsReadField(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var windowTitle = _resolver.Resolve(GetParamString(step, "windowTitle") ?? "", context).Trim();
        var offsetX = GetParamInt(step, "offsetX");
        var offsetY = GetParamInt(step, "offsetY");
        var width = GetParamInt(step, "width");
        // Height defaults to 24, a single text line; the other three region values have no default
        // and are required.
        var height = GetParamInt(step, "height") ?? 24;
        if (offsetX is null || offsetY is null || width is null)
            return Fail(step.Id, "Informe offsetX, offsetY e width (região do campo na janela)");

        var expectRaw = GetParamString(step, "expect") ?? "";
        var expect = _resolver.Resolve(expectRaw, context).Trim();
        var saveTo = GetParamString(step, "saveTo") ?? "";
        // Campo sigiloso (senha): marca a leitura como sensível no trace.
        var sensitive = expectRaw.Contains("{{credential:", StringComparison.OrdinalIgnoreCase);
        var mode = (GetParamString(step, "mode") ?? "auto").Trim();

        var winEl = windowTitle.Length > 0
            ? _locator.FindWindow(new SelectorWindow { Title = windowTitle }, timeout)
            : ForegroundWindowElement();
        if (winEl is null) return Fail(step.Id, "Janela do campo não encontrada." + JanelasAbertas());
        var winHwnd = TopLevelWindows.RootHwndOf(winEl);
        if (winHwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(winHwnd, 3000))
            return Fail(step.Id, "Não foi possível trazer a janela do campo para primeiro plano");
        // The offsets are measured against the restored window, so a maximized window would shift
        // the region.
        RestoreIfMaximized(winHwnd);

        if (!NativeMethods.GetWindowRect(winHwnd, out var r))
            return Fail(step.Id, "Não foi possível medir a janela");

        var modoOcr = string.Equals(mode, "ocr", StringComparison.OrdinalIgnoreCase);   // modo de OCR solicitado
        var lido = "";
        if (!modoOcr)
        {
            try
            {
                // UIA is probed at the centre of the region. Example: offsetX 100, width 60 on a
                // window at Left 200 probes x = 330.
                var x = r.Left + offsetX.Value + width.Value / 2;
                var y = r.Top + offsetY.Value + height / 2;
                var el = _host.Automation.FromPoint(new System.Drawing.Point(x, y));
                if (el is not null
                    && TopLevelWindows.RootHwndOf(el) == winHwnd)
                {
                    lido = ReadValue(el).Trim();
                    if (lido.Length == 0)
                    {
                        // Labels and some read-only controls expose their text only through Name.
                        try { lido = (el.Name ?? "").Trim(); }
                        catch { /* sem nome, segue OCR */ }
                    }
                    if (lido.Length > 0)
                    {
                        OcrTrace.Record(new OcrReadRecord
                        {
                            Purpose = "readField",
                            Source = "uia",
                            Region = $"{r.Left + offsetX.Value},{r.Top + offsetY.Value},{width.Value},{height}",
                            Text = lido,
                            Expected = expect.Length > 0 ? expect : null,
                            Decision = "read",
                            Sensitive = sensitive,
                        });
                    }
                }
            }
            catch { /* sem UIA aqui: cai no OCR da região */ }
        }
        if (lido.Length == 0)
        {
            var screen = WindowScopeOf(winEl);
            if (screen is null) return Fail(step.Id, "Não foi possível identificar a janela");
            // The OCR rectangle is relative to the window, unlike the screen point used for UIA.
            var rect = new System.Drawing.Rectangle(offsetX.Value, offsetY.Value, width.Value, height);
            lido = _locator.OcrRegionText(screen, rect, new OcrReadOptions
            {
                Purpose = "readField",
                Expected = expect.Length > 0 ? expect : null,
                Sensitive = sensitive,
            }).Text.Trim();
        }
        // The reading is stored even when it fails the comparison below.
        if (saveTo.Length > 0) context[saveTo] = lido;

        if (expect.Length > 0 && !GridMatch.FieldContains(lido, expect))
        {
            // The rejection is recorded only when an expected text was checked; with none, the
            // read is simply returned.
            OcrTrace.Annotate(null, decision: "reject");
            // Quando só os centavos faltam, a mensagem aponta a leitura como suspeita.
            var dicaCentavos = GridMatch.OnlyCentsMissing(lido, expect)
                ? " (a parte inteira bate; o OCR pode ter comido os centavos — confira a região do campo)"
                : "";
            return Fail(step.Id, $"Campo não confere: esperado conter \"{expect}\", lido \"{lido}\"{dicaCentavos}");
        }
        if (expect.Length > 0) OcrTrace.Annotate(null, decision: "match");
        return Ok(step.Id, lido);
    }
}
