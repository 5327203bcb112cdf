/*
 * Runs one automation step at a time against Windows desktop UI, the clipboard, the keyboard and
 * mouse and other services, returning a StepResultModel for each. Execute wraps every step with
 * optional delays before and after, an OCR trace bracket whose records become the result's Ocr
 * when the handler left it null, and a fallback readable Detail. ExecuteInner picks a handler by
 * the step's Type string and turns any thrown exception into a failed result, so handlers may
 * throw freely. Handlers share the caller's context dictionary: they resolve placeholders from it
 * and write outputs under the name given in the saveTo parameter. Desktop handlers find the
 * window, try to focus it, locate the element, and prefer UI Automation patterns before simulated
 * mouse input.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Input;
using FlaUI.Core.WindowsAPI;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

public sealed partial class StepExecutor
{
    private readonly AutomationHost _host;
    private readonly ElementLocator _locator;
    private readonly PlaceholderResolver _resolver;
    private readonly ScreenshotService _screenshots;
    /// <summary>
    /// Built in the constructor from the same host and locator, so window conditions search windows
    /// the same way the step handlers do.
    /// </summary>
    private readonly WindowConditionEvaluator _windowConditions;
    private readonly HttpRequestExecutor _http;
    private readonly OrchestratorClient _orchestrator;
    private readonly ExtensionBridge _bridge;
    private IBrowserEngine? _browser;
    /// <summary>
    /// Named sequences, replaced as a whole by SetSequences; starts empty so lookups before that
    /// call find nothing.
    /// </summary>
    private Dictionary<string, SequenceModel> _sequences = new();
    private readonly HashSet<string> _seqStack = new();
    private string? _lookupAmbiguity;

    /// <summary>
    /// The window-condition evaluator, HTTP executor and orchestrator client are created here
    /// rather than passed in; the overlay is not kept but bound to UiThread, the helper the
    /// clipboard methods below run their work through.
    /// </summary>
    public StepExecutor(AutomationHost host, ElementLocator locator, PlaceholderResolver resolver, ScreenshotService screenshots, HighlightOverlay overlay, ExtensionBridge? bridge = null)
    {
        _host = host;
        _locator = locator;
        _resolver = resolver;
        _screenshots = screenshots;
        _windowConditions = new WindowConditionEvaluator(host, locator);
        _http = new HttpRequestExecutor(resolver);
        _orchestrator = new OrchestratorClient();
        _bridge = bridge!;
        UiThread.Bind(overlay);
    }

    /// <summary>
    /// Public entry point to the private condition evaluator, for callers outside this class that
    /// must test a condition without running a step.
    /// </summary>
    public bool EvaluateConditionPublic(ConditionModel cond, Dictionary<string, object?> context) => EvaluateCondition(cond, context);
    /// <summary>
    /// Stores the caller's dictionary by reference, so later changes the caller makes to it are
    /// seen here.
    /// </summary>
    public void SetSequences(Dictionary<string, SequenceModel> sequences) => _sequences = sequences;

    public StepResultModel Execute(StepModel step, Dictionary<string, object?> context)
    {
        // A null, zero or negative delay is skipped; a positive one blocks the calling thread for
        // that many milliseconds, even for an unknown step type.
        if (step.DelayBeforeMs is { } db && db > 0)
            Thread.Sleep(db);

        // OcrTrace.End sits in finally so the trace is always closed and its records collected,
        // even if ExecuteInner throws.
        OcrTrace.Begin(step.Id);
        StepResultModel result;
        List<OcrReadRecord> ocrTrace;
        try { result = ExecuteInner(step, context); }
        finally { ocrTrace = OcrTrace.End(); }
        // A handler that set Ocr itself keeps its own value; only a null Ocr is filled with the
        // collected trace.
        if (result.Ocr is null)
            result.Ocr = ocrTrace;

        // The after-delay runs whether the step succeeded or failed.
        if (step.DelayAfterMs is { } da && da > 0)
            Thread.Sleep(da);

        // Descrição curta do que o passo faz com os valores reais, para o diário de execução.
        result.Detail ??= StepDescriber.Describe(step, context, _resolver, result);
        return result;
    }

    private StepResultModel ExecuteInner(StepModel step, Dictionary<string, object?> context)
    {
        // A null TimeoutMs becomes 30 000 ms; zero or negative values pass through unchanged to
        // the handlers.
        var timeout = step.TimeoutMs.GetValueOrDefault(30_000);
        try
        {
            // Type matching is exact and case-sensitive, and an unknown type becomes a failed
            // result instead of an exception. Async handlers are blocked on with
            // GetAwaiter().GetResult(), so their exceptions arrive unwrapped in the catch below
            // rather than as AggregateException.
            return step.Type switch
            {
                "openApp" => ExecOpenApp(step, context),
                "closeApp" => ExecCloseApp(step, timeout),
                "focusWindow" => ExecFocusWindow(step, timeout),
                "click" => ExecClick(step, timeout),
                "typeInto" => ExecTypeInto(step, context, timeout),
                "getText" => ExecGetText(step, context, timeout),
                "checkUncheck" => ExecCheckUncheck(step, context, timeout),
                "checkElement" => ExecCheckElement(step, context, timeout),
                "getClipboard" => ExecGetClipboard(step, context),
                "pasteClipboard" => ExecPasteClipboard(step, context),
                "keyboardShortcut" => ExecKeyboardShortcut(step, context),
                "selectItem" => ExecSelectItem(step, context, timeout),
                "selectFile" => ExecSelectFile(step, context, timeout),
                "selectMenuItem" => ExecSelectMenuItem(step, context, timeout),
                "clickPoint" => ExecClickPoint(step),
                "typeText" => ExecTypeText(step, context),
                "mouseDrag" => ExecMouseDrag(step),
                "screenshot" => ExecScreenshot(step, context),
                "setVariable" => ExecSetVariable(step, context),
                "dateCalc" => ExecDateCalc(step, context),
                "numberCalc" => ExecNumberCalc(step, context),
                "defineVariables" => ExecDefineVariables(step, context),
                "multipleAssign" => ExecMultipleAssign(step, context),
                "delay" => ExecDelay(step),
                "log" => ExecLog(step, context),
                "alert" => ExecAlert(step, context),
                "httpRequest" => ExecHttpRequest(step, context, timeout).GetAwaiter().GetResult(),
                "end" => ExecEnd(step, context),
                "if" => ExecIf(step, context),
                "loop" => ExecLoop(step, context),
                "sequence" => ExecSequence(step, context),
                "forEach" => ExecForEach(step, context),
                "runSequence" => ExecRunSequence(step, context),
                "checkAppState" => ExecCheckAppState(step, timeout),
                "checkApp" => ExecCheckApp(step, context),
                "checkWindowFocused" => ExecCheckWindowFocused(step, context),
                "waitWindow" => ExecWaitWindow(step, context, timeout),
                "setWindowBounds" => ExecSetWindowBounds(step, context, timeout),
                "nbsEnsureReady" => ExecNbsEnsureReady(step, context, timeout),
                "nbsOpenModule" => ExecNbsOpenModule(step, context, timeout),
                "nbsSelectCompany" => ExecNbsSelectCompany(step, context, timeout),
                "nbsClickToolbar" => ExecNbsClickToolbar(step, context, timeout),
                "nbsFillAndWait" => ExecNbsFillAndWait(step, context, timeout),
                "nbsDismissDialogs" => ExecNbsDismissDialogs(step, context),
                "nbsSelectLookup" => ExecNbsSelectLookup(step, context, timeout),
                "nbsWaitFieldFilled" => ExecNbsWaitFieldFilled(step, context, timeout),
                "nbsGridCell" => ExecNbsGridCell(step, context, timeout),
                "nbsTypeField" => ExecNbsTypeField(step, context, timeout),
                "nbsReadField" => ExecNbsReadField(step, context, timeout),
                "nbsFindGridRow" => ExecNbsFindGridRow(step, context, timeout),
                "sendLog" => ExecSendLog(step, context).GetAwaiter().GetResult(),
                "sendEmail" => ExecSendEmail(step, context).GetAwaiter().GetResult(),
                "getAsset" => ExecGetAsset(step, context).GetAwaiter().GetResult(),
                "sendScreenshot" => ExecSendScreenshot(step, context, timeout).GetAwaiter().GetResult(),
                "openBrowser" => ExecOpenBrowser(step, context, timeout),
                "closeBrowser" => ExecCloseBrowser(step),
                "navigate" => ExecNavigate(step, context),
                "browserNavigate" => ExecBrowserNavigate(step),
                "browserStatus" => ExecBrowserStatus(step, context),
                "checkPage" => ExecCheckPage(step, context, timeout),
                "clickElement" => ExecClickElement(step, context, timeout),
                "fillField" => ExecFillField(step, context, timeout),
                "selectDropdown" => ExecSelectDropdown(step, context, timeout),
                "hoverElement" => ExecHoverElement(step, context, timeout),
                "uploadFile" => ExecUploadFile(step, context, timeout),
                "findElement" => ExecFindElement(step, context, timeout),
                "getElementText" => ExecGetElementText(step, context, timeout),
                "getElementValue" => ExecGetElementValue(step, context, timeout),
                "getElementHtml" => ExecGetElementHtml(step, context, timeout),
                "getElementAttribute" => ExecGetElementAttribute(step, context, timeout),
                "checkModal" => ExecCheckModal(step, context),
                "switchTab" => ExecSwitchTab(step, context),
                "executeScript" => ExecExecuteScript(step, context),
                _ => Fail(step.Id, "Tipo de passo desconhecido: " + step.Type)
            };
        }
        catch (Exception ex)
        {
            // When the failure comes from Windows denying screen or input access, the message says
            // the robot session is locked, disconnected or has no interactive desktop; any other
            // exception keeps its own message.
            return Fail(step.Id, InteractiveDesktop.IsDesktopAccessDenied(ex)
                ? $"o Windows negou tela/entrada nesta sessão ({ex.Message}) — a sessão do robô está bloqueada, com o RDP desconectado ou sem desktop interativo"
                : ex.Message);
        }
    }

    /// <summary>
    /// Placeholders in the path are always resolved, while args are resolved only when not blank.
    /// </summary>
    private StepResultModel ExecOpenApp(StepModel step, Dictionary<string, object?> context)
    {
        var path = GetParamString(step, "path");
        path = _resolver.Resolve(path, context);
        var args = GetParamString(step, "args");
        if (!string.IsNullOrWhiteSpace(args))
            args = _resolver.Resolve(args, context);
        // Checked after resolution, so a path whose placeholders resolve to blank also fails here.
        if (string.IsNullOrWhiteSpace(path))
            return Fail(step.Id, "Caminho do aplicativo vazio");
        // Shell execution lets the path be any file the shell can open with its associated
        // program; the Process handle is disposed at once, so the step does not wait for the
        // program or watch it.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Arguments = args ?? "" })?.Dispose();
        // Fixed settle pause: 2000 ms for paths IsLikelyUwpPath flags, 800 ms otherwise; nothing
        // checks that a window actually appeared.
        Thread.Sleep(IsLikelyUwpPath(path) ? 2000 : 800);
        return Ok(step.Id);
    }

    /// <summary>
    /// Tries three ways in order: BringToFront on the top-level handle within 3000 ms, then UI
    /// Automation Focus, then a foreground check, so the step succeeds as soon as one confirms the
    /// window is active.
    /// </summary>
    private StepResultModel ExecFocusWindow(StepModel step, int timeout)
    {
        if (step.Selector is null)
            return Fail(step.Id, "Seletor ausente");
        var window = _locator.FindWindow(step.Selector.Window, timeout);
        if (window is null)
            return Fail(step.Id, "Janela não encontrada");
        // Resolves the top-level handle that owns the found element; it may be IntPtr.Zero, which
        // the later branch handles.
        var hwnd = TopLevelWindows.RootHwndOf(window);
        if (TopLevelWindows.BringToFront(hwnd, 3000))
            return Ok(step.Id);
        // A Focus exception ends the step as a failure with the exception text, instead of going
        // to the generic catch in ExecuteInner.
        try { window.Focus(); }
        catch (Exception ex) { return Fail(step.Id, "Janela encontrada, mas não foi possível colocá-la em foco: " + ex.Message); }
        // Sem hwnd, confiar no Focus().
        if (hwnd == IntPtr.Zero)
            return Ok(step.Id);
        // Focus returning without error is not enough when a handle exists; the window must really
        // be in the foreground.
        if (TopLevelWindows.IsForeground(hwnd))
            return Ok(step.Id);
        // Nenhuma janela em primeiro plano normalmente significa sessão bloqueada ou desconectada.
        var noFg = NativeMethods.GetForegroundWindow() == IntPtr.Zero;
        return Fail(step.Id, noFg
            ? "Janela encontrada, mas não foi possível trazê-la para primeiro plano: a sessão do Windows está bloqueada ou desconectada (o robô precisa de uma sessão ativa para controlar a tela)"
            : "Janela encontrada, mas não foi possível trazê-la para primeiro plano");
    }

    private StepResultModel ExecCloseApp(StepModel step, int timeout)
    {
        if (step.Selector is null)
            return Fail(step.Id, "Seletor ausente");
        var window = _locator.FindWindow(step.Selector.Window, timeout);
        if (window is null)
            return Fail(step.Id, "Janela não encontrada para fechar");

        // When true, a failed graceful close escalates to killing the window's process.
        var force = GetParamBool(step, "force");

        try
        {
            // Prefers the Window wrapper's Close, then the Window pattern; if neither applies
            // nothing is sent, and the recheck below decides the outcome.
            var asWin = window.AsWindow();
            if (asWin is not null)
                asWin.Close();
            else if (window.Patterns.Window.IsSupported)
                window.Patterns.Window.Pattern.Close();

            // Waits 400 ms, then searches again for at most 500 ms; only when the window is gone
            // does the close count as successful.
            Thread.Sleep(400);
            if (_locator.FindWindow(step.Selector.Window, 500) is null)
                return Ok(step.Id);
        }
        catch
        {
            // ignora e tenta force se permitido
        }

        if (!force)
            return Fail(step.Id, "Não foi possível fechar a janela (use force para encerrar o processo)");

        try
        {
            // The process id is read from the UI Automation element; a zero id skips the kill and
            // falls through to the final failure.
            var pid = window.Properties.ProcessId.ValueOrDefault;
            if (pid > 0)
            {
                // Kills the whole process tree, so child processes end with it, then waits 400 ms
                // without checking that the window closed.
                Process.GetProcessById(pid).Kill(entireProcessTree: true);
                Thread.Sleep(400);
                return Ok(step.Id);
            }
        }
        catch (Exception ex)
        {
            return Fail(step.Id, "Falha ao forçar encerramento: " + ex.Message);
        }

        return Fail(step.Id, "Não foi possível encerrar o processo");
    }

    private async Task<StepResultModel> ExecHttpRequest(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        // Because timeout is already 30 000 when TimeoutMs is null, this works out to TimeoutMs
        // when set, for example 5000, and 30 000 otherwise.
        var httpTimeout = step.TimeoutMs ?? Math.Max(timeout, 30_000);
        var (success, output, error) = await _http.ExecuteAsync(step, context, httpTimeout);
        if (success)
            return Ok(step.Id, output);
        // A failed request keeps whatever output came back and uses a generic error text only when
        // the executor gave none.
        return new StepResultModel { StepId = step.Id, Ok = false, Output = output, Error = error ?? "Erro HTTP" };
    }

    private StepResultModel ExecClick(StepModel step, int timeout)
    {
        if (step.Selector is null)
            return Fail(step.Id, "Seletor ausente");

        // Window lookup is capped at 3 s and its focus errors are swallowed; a missing window does
        // not stop the click.
        var window = _locator.FindWindow(step.Selector.Window, Math.Min(timeout, 3000));
        try { window?.Focus(); } catch { }

        var button = GetParamString(step, "button") ?? "left";
        var isDouble = GetParamBool(step, "double");

        // The element search gets the full step timeout.
        var element = _locator.Find(step.Selector, timeout);
        if (element is null)
        {
            // With no element, a fallback point taken from the selector is clicked. Double always
            // means a left double click, right means right click, and any other button value is
            // treated as left. The output marks that the fallback was used.
            var fallback = _locator.FindFallbackPoint(step.Selector);
            if (fallback is null)
                return Fail(step.Id, "Elemento não encontrado");
            if (isDouble)
                Mouse.DoubleClick(fallback.Value, MouseButton.Left);
            else if (button == "right")
                Mouse.RightClick(fallback.Value);
            else
                Mouse.Click(fallback.Value, MouseButton.Left);
            return Ok(step.Id, "(fallback)");
        }

        try { element.Focus(); } catch { }

        // Only a plain single left click tries the Invoke pattern; unsupported or failing Invoke
        // falls through to a real mouse click on the element.
        if (button == "left" && !isDouble)
        {
            try
            {
                if (element.Patterns.Invoke.IsSupported)
                {
                    element.Patterns.Invoke.Pattern.Invoke();
                    return Ok(step.Id);
                }
            }
            catch { }
        }

        // GetClickablePoint may throw when the element has no clickable point; ExecuteInner turns
        // that into a failure.
        var point = element.GetClickablePoint();
        if (isDouble)
            Mouse.DoubleClick(point, MouseButton.Left);
        else if (button == "right")
            Mouse.RightClick(point);
        else
            Mouse.Click(point, MouseButton.Left);

        return Ok(step.Id);
    }

    /// <summary>
    /// Case-insensitive substring test on the path, used only to pick the longer wait in
    /// ExecOpenApp.
    /// </summary>
    private static bool IsLikelyUwpPath(string path) =>
        path.Contains(@"System32\calc.exe", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase);

    private StepResultModel ExecGetText(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector is null)
            return Fail(step.Id, "Seletor ausente");
        var saveTo = GetParamString(step, "saveTo") ?? "";

        var element = _locator.Find(step.Selector, timeout);
        if (element is null)
        {
            // With no element, OCR of the selector's window region is the fallback; blank OCR text
            // counts as element not found.
            var ocr = _locator.OcrRegionText(step.Selector.Window);
            if (!string.IsNullOrWhiteSpace(ocr))
            {
                if (!string.IsNullOrWhiteSpace(saveTo)) context[saveTo] = ocr;
                return Ok(step.Id, ocr);
            }
            return Fail(step.Id, "Elemento não encontrado");
        }

        var text = "";
        try
        {
            // Value pattern first, then the Name property if the value is null or empty;
            // whitespace-only values are kept as read.
            if (element.Patterns.Value.IsSupported)
                text = element.Patterns.Value.Pattern.Value.Value ?? "";
        }
        catch { }

        if (string.IsNullOrEmpty(text))
        {
            try { text = element.Name ?? ""; }
            catch { }
        }

        // An empty text still succeeds and is saved, so later steps cannot tell an empty field
        // from a missing value.
        if (!string.IsNullOrWhiteSpace(saveTo)) context[saveTo] = text;
        return Ok(step.Id, text);
    }

    // Lê (acao: read) ou altera (acao: check|uncheck|toggle) o estado marcado/desmarcado de um
    // checkbox, switch ou radio button. Após a alteração, relê o estado. Grava o estado final em
    // saveTo (true/false; "indeterminate" sem estado lógico).
    private StepResultModel ExecCheckUncheck(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector is null)
            return Fail(step.Id, "Seletor ausente");
        // Lookup capped at 3 s with focus errors ignored, so the toggle acts on the foreground
        // window when it can.
        var window = _locator.FindWindow(step.Selector.Window, Math.Min(timeout, 3000));
        try { window?.Focus(); } catch { }

        var element = _locator.Find(step.Selector, timeout);
        if (element is null)
            return Fail(step.Id, "Elemento não encontrado");

        var action = GetParamString(step, "action") ?? "check";     // check | uncheck | toggle | read
        var saveTo = GetParamString(step, "saveTo") ?? "";

        var current = ReadToggleState(element);                      // null = sem estado lógico ajustável
        bool? final;
        if (action == "read")
        {
            final = current;
        }
        else
        {
            // Toggle treats an unreadable or indeterminate state as unchecked, so null gives
            // desired true; any action other than uncheck, toggle or read means check.
            bool desired = action switch
            {
                "uncheck" => false,
                "toggle" => !(current ?? false),
                _ => true                                            // "check" (e desconhecida = check)
            };
            try
            {
                // Skips the write when the state already matches; a null current never equals
                // desired, so it always writes.
                if (current != desired)
                    SetToggle(element, desired);
            }
            catch (Exception ex)
            {
                return Fail(step.Id, "Falha ao alterar o checkbox: " + ex.Message);
            }
            // Short pause so the control can update before its state is read again.
            Thread.Sleep(120);
            var after = ReadToggleState(element);
            final = after ?? desired;                                // sem estado legível, assume o desejado
        }

        // Saved and returned as the strings true, false or indeterminate, never as a bool.
        var text = final is null ? "indeterminate" : (final.Value ? "true" : "false");
        if (!string.IsNullOrWhiteSpace(saveTo))
            context[saveTo] = text;
        return Ok(step.Id, text);
    }

    // Lê o estado lógico atual: null = sem estado ajustável. Prioridade: Toggle pattern e, se não
    // suportado, CheckBox nativo.
    private static bool? ReadToggleState(AutomationElement el)
    {
        try
        {
            if (el.Patterns.Toggle.IsSupported)
                return el.Patterns.Toggle.Pattern.ToggleState.Value switch
                {
                    ToggleState.On => true,
                    ToggleState.Off => false,
                    _ => null
                };
        }
        catch { }
        // Fallback when the Toggle pattern is unsupported or fails; IsChecked may itself be null
        // for a three-state box.
        try { return el.AsCheckBox().IsChecked; } catch { }
        return null;
    }

    // Define o estado lógico desejado: CheckBox via IsChecked, Toggle pattern via Toggle ou, se
    // nenhum dos dois funcionar, um clique.
    private static void SetToggle(AutomationElement el, bool desired)
    {
        // Sets the target value directly; any exception moves on to the next method.
        try { el.AsCheckBox().IsChecked = desired; return; } catch { }
        try
        {
            if (el.Patterns.Toggle.IsSupported)
            {
                // Toggle advances the state one step instead of setting desired, so the result
                // depends on the starting state; ExecCheckUncheck rereads afterwards.
                el.Patterns.Toggle.Pattern.Toggle();
                return;
            }
        }
        catch { }
        // Last resort; an exception here goes to the try in ExecCheckUncheck and becomes a failed
        // step.
        el.Click();
    }

    // Verifica o estado de um controle (habilitado, desabilitado, somente leitura, editável ou
    // selecionado). "editável" = habilitado e não somente leitura. Grava true/false/indeterminate
    // em saveTo.
    private StepResultModel ExecCheckElement(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector is null)
            return Fail(step.Id, "Seletor ausente");
        var element = _locator.Find(step.Selector, timeout);
        if (element is null)
            return Fail(step.Id, "Elemento não encontrado");

        // Trimmed and lowercased, so Enabled or " readonly " also match; empty or unknown checks
        // fall to the default branch.
        var check = (GetParamString(step, "check") ?? "").Trim().ToLowerInvariant();
        var state = check switch
        {
            "enabled" => ReadEnabled(element),
            "disabled" => ReadEnabled(element) is { } en ? !en : null,
            "readonly" => ReadReadOnly(element),
            "editable" => ReadEditable(element),
            _ => ReadToggleState(element) ?? ReadSelectionState(element)    // "selected" (+ defensivo: marcado legado)
        };
        var text = state is null ? "indeterminate" : (state.Value ? "true" : "false");
        var saveTo = GetParamString(step, "saveTo") ?? "";
        if (!string.IsNullOrWhiteSpace(saveTo))
            context[saveTo] = text;
        return Ok(step.Id, text);
    }

    private static bool? ReadEnabled(AutomationElement el)
    {
        try { return el.Properties.IsEnabled.ValueOrDefault; } catch { return null; }
    }

    // Somente leitura via Value pattern; null se o padrão não for suportado.
    private static bool? ReadReadOnly(AutomationElement el)
    {
        // Any exception or an unsupported Value pattern gives null.
        try { if (el.Patterns.Value.IsSupported) return el.Patterns.Value.Pattern.IsReadOnly.ValueOrDefault; }
        catch { }
        return null;
    }

    // "Editável" = habilitado e não somente leitura (desabilitado ou readonly => false).
    private static bool? ReadEditable(AutomationElement el)
    {
        var enabled = ReadEnabled(el);
        if (enabled == false) return false;                       // desabilitado é o estado mais definitivo
        var readOnly = ReadReadOnly(el);
        if (readOnly == true) return false;                       // somente leitura: existe mas não aceita edição
        // Reached only when neither reading is false for enabled or true for read-only; unknown
        // values default to editable, so null and null give true.
        return enabled.GetValueOrDefault(true) && !readOnly.GetValueOrDefault();
    }

    private static bool? ReadSelectionState(AutomationElement el)
    {
        try
        {
            // SelectionItem pattern first, then the RadioButton view; null when both fail.
            if (el.Patterns.SelectionItem.IsSupported)
                return el.Patterns.SelectionItem.Pattern.IsSelected.Value;
        }
        catch { }
        try { return el.AsRadioButton().IsChecked; } catch { }
        return null;
    }

    // Lê o texto da área de transferência do Windows e grava em saveTo. A área de
    // transferência é global do sistema, não por aplicativo. Sem texto, grava vazio e segue.
    private StepResultModel ExecGetClipboard(StepModel step, Dictionary<string, object?> context)
    {
        string text = "";
        Exception? err = null;
        // The read runs through UiThread, since WinForms Clipboard calls need an STA thread. The
        // exception is captured into err instead of thrown, and checked once Run returns.
        UiThread.Run(() =>
        {
            // Non-text content such as an image reads as an empty string, not an error.
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch (Exception ex) { err = ex; }
        });
        if (err is not null)
            return Fail(step.Id, "Falha ao ler a área de transferência: " + err.Message);
        var saveTo = GetParamString(step, "saveTo") ?? "";
        if (!string.IsNullOrWhiteSpace(saveTo))
            context[saveTo] = text;
        return Ok(step.Id, text);
    }

    // Área de transferência na thread dedicada de UI. Leitura tolerante: falha vira string vazia,
    // não erro.
    internal static string ReadClipboardText()
    {
        string text = "";
        UiThread.Run(() =>
        {
            // Any failure leaves text empty, so callers cannot tell an error from an empty
            // clipboard.
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { }
        });
        return text;
    }

    // Esvazia a área de transferência do Windows. Falhas viram no-op.
    internal static void ClearClipboard()
    {
        // Runs through UiThread for the same STA reason as the reads; errors are ignored.
        UiThread.Run(() => { try { Clipboard.Clear(); } catch { } });
    }

    // Captura a tela inteira do Windows em base64. Grava em saveTo e acumula a lista no
    // contexto "screenshots" (JSON). Falhas viram StepResult.Ok = false com mensagem clara.
    private StepResultModel ExecScreenshot(StepModel step, Dictionary<string, object?> context)
    {
        string base64;
        try
        {
            // A capture failure returns at once, leaving saveTo and the screenshots list
            // unchanged.
            base64 = _screenshots.CaptureScreenBase64();
        }
        catch (Exception ex)
        {
            return Fail(step.Id, "Falha ao capturar a tela: " + ex.Message);
        }
        var saveTo = GetParamString(step, "saveTo") ?? "";
        if (!string.IsNullOrWhiteSpace(saveTo))
            context[saveTo] = base64;
        // Every capture is added to the JSON array in the screenshots context value, even when
        // saveTo is blank.
        context["screenshots"] = AppendToJsonArray(GetContextString(context, "screenshots"), base64);
        // Lista de janelas abertas.
        context["JANELAS_ABERTAS"] = ListaDeJanelas();
        return Ok(step.Id, base64);
    }

    /// <summary>
    /// Parses the current value as a JSON array and appends the item. Blank, invalid or non-array
    /// JSON is dropped and the list starts fresh. Non-string elements are kept as their raw JSON
    /// text and written back as strings, so ["a",1] plus b becomes ["a","1","b"].
    /// </summary>
    private static string AppendToJsonArray(string? current, string item)
    {
        var list = new List<string>();
        if (!string.IsNullOrWhiteSpace(current))
        {
            try
            {
                using var doc = JsonDocument.Parse(current);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    foreach (var el in doc.RootElement.EnumerateArray())
                        list.Add(el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "") : el.GetRawText());
            }
            catch { }
        }
        list.Add(item);
        return JsonSerializer.Serialize(list);
    }

    private StepResultModel ExecKeyboardShortcut(StepModel step, Dictionary<string, object?> context)
    {
        var keys = GetParamString(step, "keys") ?? "";
        // Placeholders are resolved before splitting, so a variable can hold the whole
        // combination.
        keys = _resolver.Resolve(keys, context).Trim();
        if (keys.Length == 0)
            return Fail(step.Id, "Combinação de teclas vazia");

        // Splits on plus and drops empty pieces, so the plus key cannot be written literally:
        // Ctrl++ yields only Ctrl.
        var parts = keys.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        var resolved = new List<VirtualKeyShort>(parts.Length);
        foreach (var part in parts)
        {
            // Any unrecognised piece fails the whole step before a single key is sent.
            if (!TryResolveKey(part, out var key))
                return Fail(step.Id, $"Tecla não reconhecida: '{part}'");
            resolved.Add(key);
        }
        // Reached when the text holds only separators, for example a lone plus.
        if (resolved.Count == 0)
            return Fail(step.Id, "Nenhuma tecla válida na combinação");

        // All keys are sent as one simultaneous combination, in the order they were written.
        Keyboard.TypeSimultaneously(resolved.ToArray());
        return Ok(step.Id, keys);
    }

    private static bool TryResolveKey(string token, out VirtualKeyShort key)
    {
        token = token.Trim();
        string enumName;
        // Checks in order: the shortcut map, a single letter as KEY_ plus its uppercase, a single
        // digit as KEY_ plus the digit, F1 to F24, then the uppercased token as an enum name. For
        // example f5 becomes F5 and a becomes KEY_A, while F25 fails the range test and is tried
        // as the name F25.
        if (ShortcutKeyMap.TryGetValue(token, out var mapped))
            enumName = mapped;
        else if (token.Length == 1 && char.IsLetter(token[0]))
            enumName = "KEY_" + char.ToUpperInvariant(token[0]);
        else if (token.Length == 1 && char.IsDigit(token[0]))
            enumName = "KEY_" + token;
        else if (token.Length is >= 2 and <= 3 && (token[0] == 'F' || token[0] == 'f') && int.TryParse(token.AsSpan(1), out var fn) && fn is >= 1 and <= 24)
            enumName = "F" + fn;
        else
            enumName = token.ToUpperInvariant(); // demais teclas mapeiam por nome de enum

        // Case-insensitive parse; Enum.TryParse also accepts numeric text, so a token like 13 is
        // taken as that raw key code.
        return Enum.TryParse<VirtualKeyShort>(enumName, ignoreCase: true, out key);
    }
}
