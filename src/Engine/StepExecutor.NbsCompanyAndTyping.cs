using System.Drawing;
using System.Text;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Input;
using FlaUI.Core.WindowsAPI;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

public sealed partial class StepExecutor
{
    // ---------------------------------------------------------------------
    //  Grupo NBS — seleção de empresa e filial
    // ---------------------------------------------------------------------

    /// <summary>
    /// Escolhe empresa e filial na tela de seleção do NBS (combos de consulta dentro dos grupos "Empresa"
    /// e "Filial"). Digita o código; se o combo não resolver, procura rolando a lista. A empresa é
    /// conferida por OCR, pois o combo não expõe o texto; depois a tela é confirmada.
    /// </summary>
    private StepResultModel ExecNbsSelectCompany(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
        int Remaining() => Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
        var empresa = _resolver.Resolve(GetParamString(step, "empresa") ?? "", context).Trim();
        var filial = _resolver.Resolve(GetParamString(step, "filial") ?? "", context).Trim();
        if (empresa.Length == 0) return Fail(step.Id, "Informe o código da empresa a selecionar");
        // Set when a combo settles on an item that only resembles the value asked for; cleared here
        // so a note left by an earlier step never reaches this output.
        _lookupAmbiguity = null;

        // The selection screen opens by itself after the login or a module, so the foreground
        // window is polled until it shows the Empresa group.
        AutomationElement? win = null, empField = null;
        if (!WindowWaiter.WaitUntil(() =>
            {
                win = ForegroundWindowElement();
                empField = win is null ? null : FindLookupInGroup(win, "Empresa");
                return empField is not null;
            }, Remaining(), 300))
            return Fail(step.Id, "Tela de seleção de empresa do NBS não encontrada em primeiro plano (grupo \"Empresa\" com o combo)." + JanelasAbertas());
        var winHwnd = TopLevelWindows.RootHwndOf(win!);
        if (winHwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(winHwnd, 3000))
            return Fail(step.Id, "Não foi possível trazer a tela de seleção de empresa para primeiro plano");

        // ——— empresa ———
        if (!TypeIntoLookup(empField!, empresa, winHwnd, VirtualKeyShort.TAB))
            return Fail(step.Id, "A tela de seleção de empresa perdeu o primeiro plano ao preencher a empresa");
        if (!ConfereEmpresaPorOcr(empField!, empresa, out var codigo, out var leitura)
            && !(SelectInLookupByScrolling(win!, empField!, winHwnd, empresa, out _, 120, true)
                 && ConfereEmpresaPorOcr(empField!, empresa, out codigo, out leitura)))
            return Fail(step.Id, $"A empresa não confere: esperado \"{empresa}\", lido \"{codigo}\" (leitura do campo: \"{leitura}\")");

        // ——— filial ———
        var filialLida = "";
        if (filial.Length > 0)
        {
            var filField = FindLookupInGroup(win!, "Filial");
            if (filField is null) return Fail(step.Id, "Combo da filial não encontrado (grupo \"Filial\")");
            // The filial list is reloaded for the chosen empresa when the Empresa field is left; the
            // Tab that confirmed it lands in Filial once the app has done so. Not landing is not an
            // error: TypeIntoLookup focuses the field itself.
            WindowWaiter.WaitUntil(() => EstaFocado(filField), Math.Min(3000, Remaining()), 150);
            if (!TypeIntoLookup(filField, filial, winHwnd, VirtualKeyShort.TAB))
                return Fail(step.Id, "A tela de seleção de empresa perdeu o primeiro plano ao preencher a filial");
            filialLida = LookupShown(filField, "filial", filial);
            if (NbsUi.MatchItem(filial, [filialLida]) >= 0) NoteLookupAmbiguity(filial, filialLida);
            else if (SelectInLookupByScrolling(win!, filField, winHwnd, filial, out var escolhida, 120, true)) filialLida = escolhida;
            else return Fail(step.Id, $"A filial não confere: esperado \"{filial}\", lido \"{filialLida}\", e ela não apareceu rolando a lista");
        }

        // ——— confirmar ———
        // A selection dialog closes on confirmation; groups that sit on a form without a confirm
        // button have nothing to confirm.
        if (ClickButtonByName(win!, "Confirmar") || ClickButtonByName(win!, "OK"))
        {
            if (!WindowWaiter.WaitUntil(() => !NativeMethods.IsWindow(winHwnd) || !NativeMethods.IsWindowVisible(winHwnd), Remaining(), 250))
                return Fail(step.Id, "A tela de seleção de empresa não fechou depois de confirmar");
        }

        // The combo shows the filial as "MARCA - NOME".
        var nome = ExtrairColunaDisplay(filialLida);
        var marca = MarcaDaFilial(filialLida);
        var saida = $"empresa {codigo}"
            + (filial.Length == 0 ? "" : $" · filial \"{(nome.Length > 0 ? nome : filialLida)}\"" + (marca.Length > 0 ? $" (marca {marca})" : ""))
            + (_lookupAmbiguity is null ? "" : " — atenção: " + _lookupAmbiguity);
        return Ok(step.Id, saida);
    }

    // ---------------------------------------------------------------------
    //  Grupo NBS — digitar e esperar o app processar
    // ---------------------------------------------------------------------

    /// <summary>
    /// Digita no campo do seletor, confirma com Tab e espera o NBS processar: o Delphi só tira o foco do
    /// campo depois de rodar a validação/carga da saída dele. Um aviso aberto no lugar é falha.
    /// </summary>
    private StepResultModel ExecNbsFillAndWait(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector is null) return Fail(step.Id, "Seletor ausente");
        var raw = GetParamString(step, "text") ?? "";
        var text = _resolver.Resolve(raw, context);
        var sensitive = _resolver.ContainsCredential(raw);

        // The lookup is capped at 5 s so most of the timeout remains for the app to process.
        var el = _locator.Find(StripVolatileAutomationId(step.Selector), Math.Min(timeout, 5000));
        if (el is null) return Fail(step.Id, "Campo não encontrado");
        var mask = sensitive ? el : null;
        var hwnd = TopLevelWindows.RootHwndOf(el);
        if (hwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(hwnd, 3000))
            return Fail(step.Id, "Não foi possível trazer a janela do campo para primeiro plano");

        FocusControl(el);
        if (!EstaFocado(el))
            return Fail(step.Id, "O foco não caiu no campo — digitação abortada", mask);
        SelectFieldText();
        Keyboard.Type(text);
        if (!TopLevelWindows.IsForeground(hwnd))
            return Fail(step.Id, "A janela perdeu o primeiro plano durante a digitação", mask);
        Keyboard.Type(VirtualKeyShort.TAB);

        // While the app is busy the focus stays in the field (or the UIA query fails); a message box
        // takes the foreground, so it never counts as processed.
        var processed = WindowWaiter.WaitUntil(() =>
        {
            if (!TopLevelWindows.IsForeground(hwnd)) return false;
            try { return _host.Automation.FocusedElement() is not null && !EstaFocado(el, seFalhar: true); }
            catch { return false; }
        }, timeout, 250);
        if (!processed)
        {
            var aviso = TopLevelWindows.IsForeground(hwnd) ? null : TopLevelWindows.Describe(TopLevelWindows.ForegroundRoot());
            return Fail(step.Id, aviso is not null
                ? $"O NBS abriu a janela \"{aviso.Title}\" ({aviso.ProcessName}) em vez de concluir o campo"
                : "O NBS não terminou de processar o campo dentro do tempo limite (o foco não saiu dele)", mask);
        }
        if (sensitive) return Ok(step.Id, "«oculto»");
        var shown = ReadValue(el).Trim();
        return Ok(step.Id, shown.Length > 0 ? shown : text);
    }

    // ---------------------------------------------------------------------
    //  Grupo NBS — célula de grade
    // ---------------------------------------------------------------------

    /// <summary>
    /// Lê ou preenche uma célula da grade do seletor pelo teclado: vai à primeira linha e coluna
    /// (Ctrl+Home, Home), anda <c>row</c>-1 linhas e <c>col</c>-1 colunas e abre o editor da célula (F2).
    /// Ler: o valor do editor (UIA, senão OCR do próprio editor). Escrever: digita, confere e sai da
    /// célula com Tab, o que grava o valor no registro.
    /// </summary>
    private StepResultModel ExecNbsGridCell(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector is null) return Fail(step.Id, "Seletor da grade ausente");
        var action = GetParamString(step, "action") ?? "";
        if (action is not ("read" or "write")) return Fail(step.Id, $"Ação \"{action}\" desconhecida: use read ou write");
        // row and col pass through the resolver, so the row found by nbsFindGridRow can be used.
        if (!int.TryParse(_resolver.Resolve(GetParamString(step, "row") ?? "", context).Trim(), out var row) || row < 1
            || !int.TryParse(_resolver.Resolve(GetParamString(step, "col") ?? "", context).Trim(), out var col) || col < 1)
            return Fail(step.Id, "Informe row e col como números a partir de 1 (1 = primeira linha/coluna)");
        var value = _resolver.Resolve(GetParamString(step, "value") ?? "", context);

        var grid = _locator.Find(StripVolatileAutomationId(step.Selector), timeout);
        if (grid is null) return Fail(step.Id, "Grade não encontrada");
        var hwnd = TopLevelWindows.RootHwndOf(grid);
        if (hwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(hwnd, 3000))
            return Fail(step.Id, "Não foi possível trazer a janela da grade para primeiro plano");
        FocusControl(grid);
        if (!EstaFocado(grid)) return Fail(step.Id, "O foco não caiu na grade");

        // In a Delphi DB grid Ctrl+Home goes to the first record and Home to the first column.
        Keyboard.TypeSimultaneously(VirtualKeyShort.CONTROL, VirtualKeyShort.HOME);
        Keyboard.Type(VirtualKeyShort.HOME);
        for (var i = 1; i < row; i++) Keyboard.Type(VirtualKeyShort.DOWN);
        for (var i = 1; i < col; i++) Keyboard.Type(VirtualKeyShort.RIGHT);
        Keyboard.Type(VirtualKeyShort.F2);
        Thread.Sleep(200);
        if (!TopLevelWindows.IsForeground(hwnd))
            return Fail(step.Id, "A janela da grade perdeu o primeiro plano");

        // The cell editor is a small control over the cell; focus still on the whole grid means F2
        // opened nothing.
        AutomationElement? editor;
        try { editor = _host.Automation.FocusedElement(); } catch { editor = null; }
        if (editor is null || editor.BoundingRectangle.Height <= 0 || editor.BoundingRectangle.Height >= grid.BoundingRectangle.Height)
            return Fail(step.Id, $"A célula (linha {row}, coluna {col}) não abriu para edição (F2) — a grade pode ser somente leitura");

        if (action == "write")
        {
            SelectFieldText();
            if (value.Length == 0) Keyboard.Type(VirtualKeyShort.DELETE);
            else Keyboard.Type(value);
            var typed = ReadValue(editor).Trim();
            // An editor that does not expose its text cannot disprove the value.
            if (typed.Length > 0 && value.Length > 0 && !GridMatch.FieldContains(typed, value))
            {
                Keyboard.Type(VirtualKeyShort.ESCAPE);   // desfaz a célula em vez de gravar o errado
                return Fail(step.Id, $"A célula (linha {row}, coluna {col}) não ficou com \"{value}\" (lido \"{typed}\")");
            }
            Keyboard.Type(VirtualKeyShort.TAB);
            return Ok(step.Id, typed.Length > 0 ? typed : value);
        }

        var text = ReadValue(editor).Trim();
        if (text.Length == 0) text = OcrLookupText(editor, "gridCell");
        // The cell was not changed, so Escape only closes the editor.
        Keyboard.Type(VirtualKeyShort.ESCAPE);
        SaveVar(context, GetParamString(step, "saveTo"), text);
        return Ok(step.Id, text);
    }

    // ---------------------------------------------------------------------
    //  Grupo NBS — digitar num campo pela posição na janela
    // ---------------------------------------------------------------------

    /// <summary>
    /// Clica no ponto (offsetX, offsetY) da janela, confere que o foco REAL caiu num campo ali, digita
    /// caractere a caractere e confere o valor: número pelo valor, texto sem acentos. Até duas tentativas;
    /// a falha relata o estado do foco real em cada uma.
    /// </summary>
    private StepResultModel ExecNbsTypeField(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        var windowTitle = _resolver.Resolve(GetParamString(step, "windowTitle") ?? "", context).Trim();
        var offsetX = GetParamInt(step, "offsetX");
        var offsetY = GetParamInt(step, "offsetY");
        if (offsetX is null || offsetY is null)
            return Fail(step.Id, "Informe offsetX e offsetY (posição do campo na janela)");
        var raw = GetParamString(step, "text") ?? "";
        var text = _resolver.Resolve(raw, context);
        var sensitive = _resolver.ContainsCredential(raw);

        var winEl = windowTitle.Length > 0
            ? _locator.FindWindow(new SelectorWindow { Title = windowTitle }, timeout)
            : ForegroundWindowElement();
        if (winEl is null) return Fail(step.Id, "Janela do campo não encontrada." + JanelasAbertas());
        var winHwnd = TopLevelWindows.RootHwndOf(winEl);
        if (winHwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(winHwnd, 3000))
            return Fail(step.Id, "Não foi possível trazer a janela do campo para primeiro plano");
        // The offsets were measured on the restored window.
        RestoreIfMaximized(winHwnd);
        if (!NativeMethods.GetWindowRect(winHwnd, out var r))
            return Fail(step.Id, "Não foi possível medir a janela");
        var pt = new Point(r.Left + offsetX.Value, r.Top + offsetY.Value);
        if (!PointBelongsToWindow(pt, winHwnd, out var motivo))
            return Fail(step.Id, $"O ponto ({offsetX},{offsetY}) não pertence à janela: {motivo} — digitar aí acionaria o app errado");

        // A number is compared by value, since the field may reformat it ("1500" shows "1.500,00").
        var numero = GridMatch.LooksNumeric(text) ? ParseBrNumber(text) : null;
        var focoReal = new StringBuilder();
        AutomationElement? campo = null;
        var problema = "";
        for (var tentativa = 0; tentativa < 2; tentativa++)
        {
            Mouse.Click(pt, MouseButton.Left);
            // UIA focus on a single control at the point, and the Win32 focus inside this window.
            if (!WindowWaiter.WaitUntil(() => FocusLandedAt(pt, r)
                    && NativeMethods.GetAncestor(RealFocusedHwnd(winHwnd), NativeMethods.GA_ROOT) == winHwnd, 1500, 100))
            {
                problema = "o foco não caiu num campo de entrada no ponto";
                AppendRealFocus(focoReal, winHwnd);
                continue;
            }
            SelectFieldText();
            TypeCharByCharPaced(text, 40);
            try { campo = _host.Automation.FocusedElement(); } catch { campo = null; }
            if (!TopLevelWindows.IsForeground(winHwnd))
                return Fail(step.Id, "A janela perdeu o primeiro plano durante a digitação", sensitive ? campo : null);

            var lido = campo is null ? "" : ReadValue(campo).Trim();
            // An empty reading cannot disprove: the control may not expose its text.
            if (lido.Length == 0
                || (numero is not null ? ReadFocusedNumber() == numero
                    : AsciiFold(lido).IndexOf(AsciiFold(text), StringComparison.OrdinalIgnoreCase) >= 0))
                return Ok(step.Id, sensitive ? "«oculto»" : lido.Length > 0 ? lido : text);
            problema = sensitive ? "o campo não ficou com o valor digitado" : $"o campo mostra \"{lido}\" em vez de \"{text}\"";
            AppendRealFocus(focoReal, winHwnd);
        }
        return Fail(step.Id, $"Não consegui digitar no campo em ({offsetX},{offsetY}): {problema} (foco real por tentativa: {focoReal})",
            sensitive ? campo : null);
    }

    // ---------------------------------------------------------------------
    //  Grupo NBS — auxiliares de leitura e digitação
    // ---------------------------------------------------------------------

    /// <summary>
    /// Lê por OCR uma célula da coluna: o retângulo (OffsetX, y, Width, height) relativo à janela.
    /// <paramref name="expected"/> ajuda o OCR a escolher a variante; <paramref name="kind"/> é só a regra
    /// de comparação do chamador, a leitura não depende dela.
    /// </summary>
    private string ReadGridColumn(SelectorWindow scope, (string Name, int OffsetX, int Width, string? SaveTo) column, int y, int height, string? expected = null, string? kind = null)
        => _locator.OcrRegionText(scope, new Rectangle(column.OffsetX, y, column.Width, height),
            new OcrReadOptions { Purpose = column.Name, Expected = expected }).Text.Trim();

    /// <summary>
    /// Digita num campo mascarado: clica nele, confere que o foco caiu ali e digita. false quando o foco
    /// não caiu no campo ou a janela saiu do primeiro plano.
    /// </summary>
    private bool TypeIntoMaskedField(nint hwnd, NativeMethods.RECT windowRect, AutomationElement field, string text)
    {
        var pt = ClickPointOf(field);
        if (pt is null || !TopLevelWindows.IsForeground(hwnd)) return false;
        Mouse.Click(pt.Value, MouseButton.Left);
        if (!WindowWaiter.WaitUntil(() => FocusLandedAt(pt.Value, windowRect), 1500, 100)) return false;
        // Checked again right before typing: a password must never land in another window.
        if (!TopLevelWindows.IsForeground(hwnd)) return false;
        SelectFieldText();
        Keyboard.Type(text);
        Thread.Sleep(100);
        return TopLevelWindows.IsForeground(hwnd);
    }

    /// <summary>
    /// Foca o combo, seleciona o texto, digita o valor e confirma com <paramref name="confirmKey"/>.
    /// false se a janela não está (ou deixou de estar) em primeiro plano.
    /// </summary>
    private bool TypeIntoLookup(AutomationElement lookup, string value, nint winHwnd, VirtualKeyShort confirmKey)
    {
        if (!TopLevelWindows.IsForeground(winHwnd)) return false;
        FocusControl(lookup);
        SelectFieldText();
        Keyboard.Type(value);
        Thread.Sleep(200);   // a busca incremental do combo acompanha a digitação
        if (!TopLevelWindows.IsForeground(winHwnd)) return false;
        Keyboard.Type(confirmKey);
        Thread.Sleep(400);   // o combo resolve o valor ao sair
        return TopLevelWindows.IsForeground(winHwnd);
    }

    /// <summary>
    /// Procura <paramref name="candidate"/> na lista do combo: abre a lista, vai ao topo (opcional) e desce
    /// um item por vez lendo o valor exibido, até casar (<see cref="NbsUi.MatchItem"/>) ou até
    /// <paramref name="maxSteps"/> passos. Casou: confirma com Enter, e <paramref name="selected"/> é o que
    /// o combo mostrou.
    /// </summary>
    private bool SelectInLookupByScrolling(AutomationElement win, AutomationElement lookup, nint winHwnd, string candidate, out string selected, int maxSteps, bool fromTop)
    {
        selected = "";
        if (!TopLevelWindows.IsForeground(winHwnd)) return false;
        FocusControl(lookup);
        Keyboard.TypeSimultaneously(VirtualKeyShort.ALT, VirtualKeyShort.DOWN);
        Thread.Sleep(300);
        if (fromTop)
        {
            Keyboard.TypeSimultaneously(VirtualKeyShort.CONTROL, VirtualKeyShort.HOME);
            Thread.Sleep(200);
        }

        string? previous = null;
        var repeats = 0;
        for (var i = 0; i <= maxSteps; i++)
        {
            // The dropped list does not take the foreground, so losing it means another window came up.
            if (!TopLevelWindows.IsForeground(winHwnd)) return false;
            var shown = LookupShown(lookup, "lookupScroll", candidate);
            if (shown.Length > 0 && NbsUi.MatchItem(candidate, [shown]) >= 0)
            {
                NoteLookupAmbiguity(candidate, shown);
                Keyboard.Type(VirtualKeyShort.RETURN);
                Thread.Sleep(300);
                selected = shown;
                return true;
            }
            // The same reading after two Down presses in a row means the end of the list.
            if (shown == previous) { if (++repeats >= 2) break; }
            else repeats = 0;
            previous = shown;
            Keyboard.Type(VirtualKeyShort.DOWN);
            Thread.Sleep(150);
        }
        Keyboard.Type(VirtualKeyShort.ESCAPE);   // fecha a lista sem escolher
        return false;
    }

    /// <summary>
    /// Anota em <c>_lookupAmbiguity</c> um casamento que não é igual a nenhuma das partes "A - B" do item:
    /// outro item parecido pode ser o certo.
    /// </summary>
    private void NoteLookupAmbiguity(string candidate, string shown)
    {
        if (!shown.Split(new[] { " - " }, StringSplitOptions.None).Any(p => NbsUi.Normalize(p) == NbsUi.Normalize(candidate)))
            _lookupAmbiguity = $"\"{candidate}\" casou com \"{shown}\" sem ser igual — confira se não há outro item parecido na lista";
    }

    /// <summary>Texto que o combo mostra: pela UIA e, se ela não expõe, por OCR do campo.</summary>
    private string LookupShown(AutomationElement lookup, string purpose, string expected)
    {
        var shown = ReadValue(lookup).Trim();
        return shown.Length > 0 ? shown : OcrLookupText(lookup, purpose, expected);
    }

    /// <summary>Foca o controle pela UIA e, se o foco não vier, clica nele.</summary>
    private void FocusControl(AutomationElement el)
    {
        try { el.Focus(); } catch { }
        if (!EstaFocado(el) && ClickPointOf(el) is { } pt) Mouse.Click(pt, MouseButton.Left);
        Thread.Sleep(150);
    }

    /// <summary>Seleciona todo o texto do campo com foco (Home, Shift+End): a digitação substitui.</summary>
    private static void SelectFieldText()
    {
        Keyboard.Type(VirtualKeyShort.HOME);
        Keyboard.TypeSimultaneously(VirtualKeyShort.SHIFT, VirtualKeyShort.END);
    }
}
