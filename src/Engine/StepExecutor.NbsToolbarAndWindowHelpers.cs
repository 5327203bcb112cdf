/*
 * Part of the step executor that clicks a button in a chosen window and supplies window, mouse,
 * text and focus helpers for other steps. ExecNbsClickToolbar picks the window by title or takes
 * the foreground one, brings it to the front, and then tries three things in order: a click at a
 * window-relative offset, then a UI Automation button matched by label or by 1-based position,
 * then an OCR text match through the locator. Buttons are ordered by OrderByGeometry and labelled
 * by BtnLabel in both ExecNbsClickToolbar and ClickButtonByName, so names and indexes resolve the
 * same way in each. Several helpers catch automation exceptions and report failure as null, false
 * or an empty string instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Input;
using UiPoint = System.Drawing.Point;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Executes a single step (JSON) and returns a <see cref="StepResultModel"/>.</summary>
public sealed partial class StepExecutor
{
    /// <summary>
    /// Case-insensitive key aliases mapped to virtual-key names, with several aliases sharing one
    /// target. For example, "esc" and "escape" both give "ESCAPE", "alt" gives "MENU", and "pgdn"
    /// gives "NEXT".
    /// </summary>
    private static readonly Dictionary<string, string> ShortcutKeyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = "CONTROL", ["control"] = "CONTROL", ["alt"] = "MENU", ["shift"] = "SHIFT",
        ["win"] = "LWIN", ["meta"] = "LWIN", ["cmd"] = "LWIN",
        ["enter"] = "RETURN", ["return"] = "RETURN", ["esc"] = "ESCAPE", ["escape"] = "ESCAPE",
        ["tab"] = "TAB", ["space"] = "SPACE", ["spacebar"] = "SPACE", ["back"] = "BACK", ["backspace"] = "BACK",
        ["del"] = "DELETE", ["delete"] = "DELETE", ["ins"] = "INSERT", ["insert"] = "INSERT",
        ["home"] = "HOME", ["end"] = "END", ["pageup"] = "PRIOR", ["pgup"] = "PRIOR",
        ["pagedown"] = "NEXT", ["pgdn"] = "NEXT",
        ["up"] = "UP", ["down"] = "DOWN", ["left"] = "LEFT", ["right"] = "RIGHT",
    };

    /// <summary>Clica num botão/opção do NBS ShortCut.</summary>
    /// <param name="step">parâmetros: <c>buttonName</c> (texto visível), <c>buttonIndex</c> (1 = o primeiro), <c>double</c></param>
    private StepResultModel ExecNbsClickToolbar(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        // Each text parameter is resolved against the context and trimmed. A missing parameter
        // becomes an empty string, and the checks below treat an empty string as "not given".
        string barTitle = _resolver.Resolve(GetParamString(step, "windowTitle") ?? "", context).Trim();
        string name = _resolver.Resolve(GetParamString(step, "buttonName") ?? "", context).Trim();
        int? idx = GetParamInt(step, "buttonIndex");
        string ocr = _resolver.Resolve(GetParamString(step, "ocrText") ?? "", context).Trim();
        int? offX = GetParamInt(step, "offsetX");
        int? offY = GetParamInt(step, "offsetY");
        // Offset mode needs both offsetX and offsetY. If only one is given, it is ignored.
        bool pelaPosicao = offX is not null && offY is not null;
        bool dbl = GetParamBool(step, "double");
        // A negative pressMs is clamped to 0, and PointClick also caps the hold at 1000 ms.
        int pressMs = Math.Max(0, GetParamInt(step, "pressMs") ?? 0); // segura o botão do mouse por N ms

        // At least one way to pick the target is required. A buttonIndex of 0 passes this check
        // but never matches a button, so it ends in the "foi pedido o 0º" failure.
        if (name.Length == 0 && idx is null && ocr.Length == 0 && !pelaPosicao)
            return Fail(step.Id, "Informe o nome do botão, a posição, o texto (OCR) ou o deslocamento (offset)");

        FlaUI.Core.AutomationElements.AutomationElement? window;
        string scopeLabel;
        if (barTitle.Length > 0)
        {
            // FindWindow waits up to the step timeout. A failure lists the open windows to help
            // diagnose the title.
            window = _locator.FindWindow(new SelectorWindow { Title = barTitle }, timeout);
            scopeLabel = $"\"{barTitle}\"";
            if (window is null)
                return Fail(step.Id, $"Janela {scopeLabel} não encontrada." + JanelasAbertas());
        }
        else
        {
            // With no title given, the root of the current foreground window is the scope.
            window = ForegroundWindowElement();
            scopeLabel = "em primeiro plano";
            if (window is null) return Fail(step.Id, "Nenhuma janela em primeiro plano");
        }

        // Everything after this works on the top-level hwnd, which must be brought to the front
        // within 3000 ms.
        IntPtr hwnd = TopLevelWindows.RootHwndOf(window);
        if (hwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(hwnd, 3000))
            return Fail(step.Id, $"Não foi possível trazer a janela {scopeLabel} para primeiro plano");

        // Offset and OCR both depend on screen geometry, so a maximized window is restored first.
        // A button click uses the element's own clickable point and skips this step.
        if (pelaPosicao || ocr.Length > 0)
            RestoreIfMaximized(hwnd);

        // Deslocamento (offsetX/offsetY): relativo ao canto superior esquerdo da janela.
        if (pelaPosicao)
        {
            if (!NativeMethods.GetWindowRect(hwnd, out var r))
                return Fail(step.Id, $"Não foi possível medir a janela {scopeLabel} para o deslocamento");
            // Example: with the window rect at Left=100, Top=50 and offset (20,30), the click
            // lands at screen point (120,80).
            var pt = new UiPoint(r.Left + offX!.Value, r.Top + offY!.Value);
            // If the point is covered by another window, the step fails instead of clicking a
            // different app.
            if (!PointBelongsToWindow(pt, hwnd, out string motivo))
                return Fail(step.Id, $"O ponto ({offX},{offY}) não pertence à janela {scopeLabel}: {motivo}. "
                    + "Clicar aí acionaria o app errado, então o passo parou. Causa mais comum: a janela normalizada não cabe na tela da sessão do robô e o lado direito dela fica sob a barra do NBS ShortCut, que é sempre-por-cima e encostada à direita — aumente a resolução da sessão ou ancore a janela mais à esquerda no setWindowBounds.");
            // Offset mode always returns here, so name, index and OCR are ignored when both
            // offsets are set.
            try { PointClick(pt, dbl, pressMs); return Ok(step.Id, "(offset)"); }
            catch (Exception e) { return Fail(step.Id, $"Falha ao clicar por deslocamento: {e.Message}"); }
        }

        // Ordenação por geometria (top→left): `Descendants` vem em ordem de árvore.
        AutomationElement[] botões;
        // If reading the tree fails, the list is left empty, and the flow falls through to OCR or
        // to the not-found messages.
        try { botões = OrderByGeometry(window.FindAllDescendants(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Button))); }
        catch { botões = []; }

        AutomationElement? alvo = null;
        if (botões.Length > 0)
        {
            if (name.Length > 0)
            {
                // A name match takes precedence. MatchItem returns a negative value when no label
                // matches.
                int i = NbsUi.MatchItem(name, botões.Select(BtnLabel).ToArray());
                if (i >= 0) alvo = botões[i];
            }
            // The index is used only when no name matched, and only within 1..count. For example,
            // with 5 buttons, index 6 selects nothing.
            if (alvo is null && idx is { } n && n >= 1 && n <= botões.Length) alvo = botões[n - 1];
        }

        if (alvo is not null)
        {
            // Once a button is chosen, a click error is reported directly and OCR is not tried.
            try { PointClick(alvo.GetClickablePoint(), dbl, pressMs); return Ok(step.Id); }
            catch (Exception e) { return Fail(step.Id, $"Falha ao clicar no botão: {e.Message}"); }
        }

        // OCR runs only when no automation button was chosen. Its scope is rebuilt from the
        // window's title, process and class.
        if (ocr.Length > 0 && ClickByOcr(WindowScopeOf(window), ocr, dbl)) return Ok(step.Id, "(ocr)");

        // The failure message follows the same priority as the search: name first, then index, and
        // the OCR-only message last.
        string sufixoOcr = ocr.Length > 0 ? " — e o OCR também não achou o texto" : "";
        if (name.Length > 0) return Fail(step.Id, $"Botão \"{name}\" não encontrado na janela {scopeLabel} ({botões.Length} botões na árvore){sufixoOcr}");
        if (idx is { } pedido) return Fail(step.Id, $"A janela {scopeLabel} tem {botões.Length} botões; foi pedido o {pedido}º{sufixoOcr}");
        return Fail(step.Id, $"Texto \"{ocr}\" não encontrado por OCR na janela {scopeLabel}");
    }

    /// <summary>Restaura a janela se estiver maximizada.</summary>
    private static void RestoreIfMaximized(nint hwnd)
    {
        // The window is restored and paused for only when it is currently maximized.
        if (hwnd != IntPtr.Zero && NativeMethods.IsZoomed(hwnd))
        {
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
            Thread.Sleep(180); // deixa a janela refazer o layout no tamanho restaurado
        }
    }

    // pressMs > 0 (clique simples): segura o botão esquerdo por até 1 s antes de soltar.
    private static void PointClick(UiPoint pt, bool dbl, int pressMs)
    {
        // The hold path applies only to single clicks; a double click ignores pressMs. For
        // example, pressMs=2500 holds the button for 1000 ms.
        if (pressMs > 0 && !dbl)
        {
            Mouse.Position = pt;
            Thread.Sleep(40);
            Mouse.Down(FlaUI.Core.Input.MouseButton.Left);
            Thread.Sleep(Math.Min(pressMs, 1000));
            Mouse.Up(FlaUI.Core.Input.MouseButton.Left);
            return;
        }
        if (dbl) Mouse.DoubleClick(pt, FlaUI.Core.Input.MouseButton.Left);
        else Mouse.Click(pt, FlaUI.Core.Input.MouseButton.Left);
    }

    /// <summary>
    /// Falls back to the centre of the bounding box. For example, X=10, Y=20, W=30, H=11 gives
    /// (25,25) with integer division. A zero-size box or an exception gives null.
    /// </summary>
    private static UiPoint? ClickPointOf(AutomationElement el)
    {
        try { return el.GetClickablePoint(); } catch { /* sem ClickablePoint → tenta o centro */ }
        try
        {
            var b = el.BoundingRectangle;
            return b.Width > 0 && b.Height > 0 ? new UiPoint(b.X + b.Width / 2, b.Y + b.Height / 2) : null;
        }
        catch { return null; }
    }

    /// <summary>Ordena por posição (top→left), base do índice 1-based dos botões.</summary>
    private static AutomationElement[] OrderByGeometry(IEnumerable<AutomationElement> els) =>
        els.OrderBy(e => { try { return e.BoundingRectangle.Top; } catch { return int.MaxValue; } })
           .ThenBy(e => { try { return e.BoundingRectangle.Left; } catch { return int.MaxValue; } }).ToArray();

    /// <summary>
    /// A zero root hwnd means there is no foreground window, and the method returns null.
    /// </summary>
    private AutomationElement? ForegroundWindowElement()
    {
        nint hwnd = TopLevelWindows.ForegroundRoot();
        return hwnd != IntPtr.Zero ? TopLevelWindows.FromHwnd(_host, hwnd) : null;
    }

    /// <summary>Seletor da janela de topo que contém o elemento (título, processo e classe).</summary>
    private SelectorWindow? WindowScopeOf(AutomationElement el)
    {
        try
        {
            // Any failure, including a null Describe, yields null, which makes ClickByOcr and
            // WindowContainsText return false.
            nint hwnd = TopLevelWindows.RootHwndOf(el);
            TopLevelWindow? info = TopLevelWindows.Describe(hwnd);
            if (info is null) return null;
            string title = TopLevelWindows.TitleOfHwnd(hwnd);
            // An empty title becomes null, so the selector does not demand an empty title.
            return new SelectorWindow { Title = title.Length > 0 ? title : null, ProcessName = info.ProcessName, ClassName = info.ClassName };
        }
        catch { return null; }
    }

    /// <summary>Remove do alvo um AutomationId puramente numérico (volátil entre execuções).</summary>
    private static SelectorModel StripVolatileAutomationId(SelectorModel sel)
    {
        string? automationId = sel.Target?.AutomationId;
        // Only IDs that parse as a long, such as "12345" or "-7", are removed. Any other input is
        // returned as the same instance.
        if (string.IsNullOrWhiteSpace(automationId) || !long.TryParse(automationId, out _)) return sel;
        // The new selector keeps every target field except AutomationId, and carries over Window,
        // Anchor and Fallback.
        return new SelectorModel
        {
            Window = sel.Window,
            Target = new SelectorTarget
            {
                ControlType = sel.Target!.ControlType,
                Name = sel.Target.Name,
                ClassName = sel.Target.ClassName,
                Index = sel.Target.Index,
            },
            Anchor = sel.Anchor,
            Fallback = sel.Fallback,
        };
    }

    /// <summary>
    /// Uses the same ordering and matching as the name path of ExecNbsClickToolbar, but always
    /// performs a plain single left click. Any exception returns false.
    /// </summary>
    private static bool ClickButtonByName(AutomationElement win, string name)
    {
        try
        {
            AutomationElement[] botões = OrderByGeometry(win.FindAllDescendants(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Button)));
            if (botões.Length == 0) return false;
            int i = NbsUi.MatchItem(name, botões.Select(BtnLabel).ToArray());
            if (i < 0) return false;
            Mouse.Click(botões[i].GetClickablePoint(), FlaUI.Core.Input.MouseButton.Left);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Rótulo do botão: o Name ou, sem ele, o HelpText.</summary>
    private static string BtnLabel(AutomationElement b)
    {
        // The label is Name when it is not blank, otherwise HelpText, otherwise "". A read error
        // on either property falls through to the next option.
        try
        {
            string? label = b.Name;
            if (!string.IsNullOrWhiteSpace(label)) return label;
        }
        catch { }
        try { return b.Properties.HelpText.ValueOrDefault ?? ""; }
        catch { return ""; }
    }

    private bool ClickByOcr(SelectorWindow? scope, string text, bool dbl = false)
    {
        // A null scope, which WindowScopeOf returns on failure, or blank text means no click.
        if (scope is null || string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            // The selector carries only the window scope and a single OCR fallback entry, which
            // FindFallbackPoint turns into a screen point.
            var sel = new SelectorModel
            {
                Window = scope,
                Fallback = new[] { JsonSerializer.SerializeToElement(new { strategy = "ocr", text }) },
            };
            UiPoint? pt = _locator.FindFallbackPoint(sel);
            if (pt is null) return false;
            // Unlike PointClick, this path has no press-and-hold.
            if (dbl) Mouse.DoubleClick(pt.Value, FlaUI.Core.Input.MouseButton.Left);
            else Mouse.Click(pt.Value, FlaUI.Core.Input.MouseButton.Left);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Procura o texto nos nomes/valores da árvore da janela e, se não achar, por OCR.</summary>
    private bool WindowContainsText(SelectorWindow? scope, string text)
    {
        // A null or empty scope returns false before any search is made.
        if (scope is null || IsEmptyWindow(scope)) return false;
        // Both the needle and each candidate are normalized, so matching compares normalized
        // forms. Text that normalizes to empty is never searched.
        string alvo = NbsUi.Normalize(text);
        if (alvo.Length == 0) return false;

        // The window lookup waits a fixed 500 ms. If the window is not found, the search goes
        // straight to OCR.
        AutomationElement? win = _locator.FindWindow(scope, 500);
        if (win is not null)
        {
            try
            {
                // Each element is checked by Name, then by Value pattern. An error on one element
                // skips only that element.
                foreach (AutomationElement el in win.FindAllDescendants())
                {
                    try
                    {
                        string? nome = el.Name;
                        if (!string.IsNullOrEmpty(nome) && NbsUi.Normalize(nome).Contains(alvo)) return true;
                        if (el.Patterns.Value.IsSupported)
                        {
                            string? valor = el.Patterns.Value.Pattern.Value.ValueOrDefault;
                            if (!string.IsNullOrEmpty(valor) && NbsUi.Normalize(valor).Contains(alvo)) return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // OCR runs whenever the tree search found nothing, including when the window itself was
        // not found.
        try { return NbsUi.Normalize(_locator.OcrRegionText(scope)).Contains(alvo); }
        catch { return false; }
    }

    /// <summary>Move/redimensiona a janela; coordenadas não informadas mantêm as atuais.</summary>
    private static string? MoveAndResizeWindow(nint hwnd, bool hasGeometry, int? x, int? y, int? width, int? height)
    {
        // Returns null on success or when there is nothing to do, and an error message otherwise.
        // Example: rect (10,20)-(810,620) with only width=1000 gives a move to (10,20) at size
        // 1000x600.
        if (!hasGeometry) return null;
        if (!NativeMethods.GetWindowRect(hwnd, out var r)) return "Não foi possível medir a janela";
        int left = x ?? r.Left, top = y ?? r.Top;
        int w = width ?? r.Right - r.Left, h = height ?? r.Bottom - r.Top;
        if (!NativeMethods.MoveWindow(hwnd, left, top, w, h, true))
            return "Não foi possível mover/redimensionar a janela (a janela pode ter tamanho fixo)";
        // Short pause after a successful move, before callers read the window again.
        Thread.Sleep(120);
        return null;
    }

    /// <summary>Geometria da janela no formato "(x,y) LxA".</summary>
    private static string JanelaConferida(NativeMethods.RECT after) =>
        $"({after.Left},{after.Top}) {after.Right - after.Left}x{after.Bottom - after.Top}";

    /// <summary>Digita caractere a caractere, com pausa entre eles.</summary>
    private void TypeCharByCharPaced(string s, int? charDelayMs)
    {
        foreach (char ch in s)
        {
            // Each character is typed on its own, with the pause applied after every character,
            // including the last. charDelayMs must be non-null.
            Keyboard.Type(ch.ToString());
            Thread.Sleep(charDelayMs!.Value);
        }
    }

    /// <summary>Valor numérico (formato brasileiro) do campo com foco.</summary>
    private decimal? ReadFocusedNumber()
    {
        AutomationElement? foco;
        // If the focused element cannot be read, the result is null instead of an exception.
        try { foco = _host.Automation.FocusedElement(); }
        catch { foco = null; }
        if (foco is null) return null;
        return ParseBrNumber(ReadValue(foco));
    }

    /// <summary>Anota o estado do foco real: presente/ausente, habilitado e somente-leitura.</summary>
    private void AppendRealFocus(StringBuilder focoRealPorTentativa, nint winHwnd)
    {
        // Adds one comma-separated entry per call, such as "presente/habilitado/editavel" or
        // "AUSENTE/?/?".
        if (focoRealPorTentativa.Length > 0) focoRealPorTentativa.Append(", ");
        // Presence comes from the real focused hwnd for the window, while the enabled and
        // read-only flags come from the UI Automation focused element. Either flag shows "?" when
        // unknown.
        bool presente = RealFocusedHwnd(winHwnd) != IntPtr.Zero;
        AutomationElement? foco;
        try { foco = _host.Automation.FocusedElement(); }
        catch { foco = null; }
        bool? habilitado = foco is null ? null : ReadEnabled(foco);
        bool? somenteLeitura = foco is null ? null : ReadReadOnly(foco);
        focoRealPorTentativa.Append(presente ? "presente" : "AUSENTE");
        focoRealPorTentativa.Append('/');
        focoRealPorTentativa.Append(habilitado is null ? "?" : habilitado.Value ? "habilitado" : "DESABILITADO");
        focoRealPorTentativa.Append('/');
        focoRealPorTentativa.Append(somenteLeitura is null ? "?" : somenteLeitura.Value ? "SOMENTE-LEITURA" : "editavel");
    }

    /// <summary>Texto após o último "-" do display do combo.</summary>
    internal static string ExtrairColunaDisplay(string display)
    {
        // Splits at the last dash. For example, "12 - Cliente A" gives "Cliente A" and "A-B-C"
        // gives "C". Text without a dash gives "".
        int i = display.LastIndexOf('-');
        if (i < 0) return "";
        return display[(i + 1)..].Trim();
    }
}
