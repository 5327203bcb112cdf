/*
 * Runs the step handlers for list and combo selection, file-dialog lookup, menu paths, coordinate
 * mouse input, variables, date and number arithmetic, logging, alerts and flow control. UI
 * handlers find a window and then an element through _locator, try to focus them, and then try UI
 * Automation patterns in a fixed order before falling back to a mouse click. Text parameters go
 * through _resolver.Resolve with the shared context dictionary. Variable and calc steps write
 * their results back into that same dictionary, so later steps can read them. If, loop and
 * sequence steps run their children through RunBranch, which calls Execute on each child and stops
 * on an EndFlow result or on a failure that is not handled.
 */
using System.Globalization;
using System.Text.Json;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Executa steps de UI Automation (menu, combo, clique por coordenada, espera).</summary>
public sealed partial class StepExecutor
{
    // ----- seleção de itens em lista / combo box -----

    private StepResultModel ExecSelectItem(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector == null) return Fail(step.Id, "Seletor ausente");
        // The window lookup is capped at 3000 ms, so a missing window does not use up the step
        // timeout. The window may be null here, because the element search below does not depend
        // on it.
        var window = _locator.FindWindow(step.Selector.Window, Math.Min(timeout, 3000));
        try { window?.Focus(); } catch { /* best-effort */ }

        // The element search gets the full step timeout, unlike the capped window lookup above.
        var el = _locator.Find(step.Selector, timeout);
        if (el == null) return Fail(step.Id, "Elemento (lista/combo) não encontrado");
        try { el.Focus(); } catch { /* best-effort */ }

        // Only the literal "index" switches to positional selection; any other value, or none,
        // selects by text.
        var by = GetParamString(step, "by") ?? "text";
        if (by == "index")
        {
            // A missing index parameter selects the first item (0).
            var idx = GetParamInt(step, "index") ?? 0;
            return TrySelectByIndex(el, idx, out var err)
                ? Ok(step.Id, idx.ToString())
                : Fail(step.Id, err ?? $"Não foi possível selecionar o índice {idx}");
        }

        // The value is resolved against the context so it can refer to variables. If it resolves
        // to empty, the step fails before any item search.
        var value = _resolver.Resolve(GetParamString(step, "value") ?? "", context);
        if (string.IsNullOrEmpty(value)) return Fail(step.Id, "Valor do item vazio");
        return TrySelectByText(el, value, out var textError)
            ? Ok(step.Id, value)
            : Fail(step.Id, textError ?? $"Item \"{value}\" não encontrado na lista");
    }

    private static bool IsCombo(AutomationElement el)
    {
        // Any exception while reading ControlType counts as "not a combo", so the caller takes the
        // generic list path.
        try { return el.ControlType == ControlType.ComboBox; } catch { return false; }
    }

    private static bool TrySelectByIndex(AutomationElement el, int idx, out string? error)
    {
        error = null;
        if (IsCombo(el))
        {
            try
            {
                var cb = el.AsComboBox();
                // The combo is expanded before Items is read. If collapsing fails afterwards, the
                // selection still counts as a success.
                cb.Expand();
                var items = cb.Items;
                // With three items, only indexes 0 to 2 pass; -1 or 3 gives an out-of-range error
                // instead of an exception.
                if (idx < 0 || idx >= items.Length) { error = "Índice fora do intervalo"; return false; }
                items[idx].Select();
                try { cb.Collapse(); } catch { /* best-effort */ }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        try // lista genérica
        {
            // For non-combo lists the index counts every descendant that supports SelectionItem,
            // in tree order, not only direct children. Nested selectable elements therefore shift
            // the numbering, and index 2 means the third such descendant found anywhere below the
            // list.
            var items = el.FindAllDescendants().Where(IsSelectable).ToArray();
            if (idx < 0 || idx >= items.Length) { error = "Índice fora do intervalo"; return false; }
            SelectItemElement(items[idx]);
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    private static bool IsSelectable(AutomationElement el)
    {
        // An exception while querying the pattern counts as unsupported, so the element is left
        // out of the indexed list.
        try { return el.Patterns.SelectionItem.IsSupported; } catch { return false; }
    }

    /// <summary>Seleciona um item de lista (SelectionItemPattern), com fallback para Invoke/clique.</summary>
    private static void SelectItemElement(AutomationElement el)
    {
        // The order is SelectionItem.Select, then Invoke, then a physical click. Only the click is
        // unguarded, so its exception reaches TrySelectByIndex, which turns it into the error
        // text.
        try { if (el.Patterns.SelectionItem.IsSupported) { el.Patterns.SelectionItem.Pattern.Select(); return; } }
        catch { /* tenta próximo */ }
        try { if (el.Patterns.Invoke.IsSupported) { el.Patterns.Invoke.Pattern.Invoke(); return; } }
        catch { /* tenta próximo */ }
        el.Click();
    }

    /// <summary>Match exato/contém, comparando tanto o Text do combo item quanto o Name do elemento.</summary>
    private static bool ItemTextEquals(ComboBoxItem item, string value)
    {
        // Name is compared only when reading Text throws. If Text is readable but differs, the
        // result is false and Name is not checked.
        try { return string.Equals(item.Text, value, StringComparison.OrdinalIgnoreCase); }
        catch
        {
            try { return string.Equals(item.Name, value, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }

    private static bool ItemTextContains(ComboBoxItem item, string value)
    {
        // A null Text is treated as empty. An empty value would match every item, since
        // Contains("") is true.
        try { return (item.Text ?? "").Contains(value, StringComparison.OrdinalIgnoreCase); }
        catch
        {
            try { return (item.Name ?? "").Contains(value, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }

    // ----- diálogo de arquivo (Abrir/Salvar/"Escolher orientador") -----

    private static string SafeName(AutomationElement el)
    {
        // A failed Name read yields "", which never contains a non-empty search text.
        try { return el.Name ?? ""; } catch { return ""; }
    }

    /// <summary>Acha a janela do diálogo comum do Windows (classe "#32770") que tem o campo de nome de arquivo.</summary>
    private (AutomationElement dialog, AutomationElement edit)? FindFileDialogWithEdit()
    {
        try
        {
            // Candidates are the desktop's top-level windows first, then the direct Window
            // children of each one. A failure while reading one window's children adds nothing for
            // it and does not stop the scan.
            var desktop = _host.Automation.GetDesktop();
            var tops = desktop.FindAllChildren(cf => cf.ByControlType(ControlType.Window));
            // A dialog owned by an application window is listed as a child of that window.
            var candidates = tops.Concat(tops.SelectMany(w =>
            {
                try { return w.FindAllChildren(cf => cf.ByControlType(ControlType.Window)); }
                catch { return []; }
            }));
            foreach (var c in candidates)
            {
                try
                {
                    // "#32770" is the standard Windows dialog class.
                    if (!string.Equals(c.ClassName, "#32770", StringComparison.OrdinalIgnoreCase)) continue;
                    var edit = FindFileNameEdit(c);
                    if (edit != null) return (c, edit);
                }
                catch { /* continua */ }
            }
        }
        catch { /* best-effort */ }
        return null;
    }

    /// <summary>Acha o campo "Nome do arquivo" dentro do diálogo: primeiro como um Edit com Name contendo
    /// "Nome do arquivo"/"File name"; senão como um ComboBox rotulado com esse texto que contenha um Edit.</summary>
    private static AutomationElement? FindFileNameEdit(AutomationElement dialog)
    {
        try
        {
            // There are three tiers: an Edit whose name mentions the file name, then the Edit
            // inside a combo with that label, then any Edit at all.
            var all = dialog.FindAllDescendants(cf => cf.ByControlType(ControlType.Edit));
            var direct = all.FirstOrDefault(e => NameContains(e, "Nome do arquivo") || NameContains(e, "File name"));
            if (direct != null) return direct;

            // Alguns diálogos têm o rótulo "Nome do arquivo:" num combo cujo filho é o Edit.
            var combos = dialog.FindAllDescendants(cf => cf.ByControlType(ControlType.ComboBox));
            foreach (var c in combos)
            {
                if (NameContains(c, "Nome do arquivo") || NameContains(c, "File name"))
                {
                    var inner = c.FindFirstDescendant(cf => cf.ByControlType(ControlType.Edit));
                    if (inner != null) return inner;
                }
            }
            // Because of this last tier, FindFileDialogWithEdit accepts any "#32770" dialog that
            // contains at least one Edit.
            return all.FirstOrDefault(); // último recurso: o primeiro Edit do diálogo.
        }
        catch { return null; }
    }

    private static bool NameContains(AutomationElement el, string text)
    {
        return SafeName(el).Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// There are two passes over the labels, in the given order: first exact names, then substring
    /// matches, with '&amp;' removed on both sides. For example, with labels ["Salvar","Sim"] and
    /// buttons "Sim" and "Salvar como", the exact pass returns "Sim" before the substring pass
    /// could match "Salvar como".
    /// </summary>
    private static AutomationElement? FindButton(AutomationElement root, string[] labels)
    {
        try
        {
            var buttons = root.FindAllDescendants(cf => cf.ByControlType(ControlType.Button));
            foreach (var l in labels)
            {
                var clean = l.Replace("&", "");
                var exact = buttons.FirstOrDefault(b => string.Equals(SafeName(b).Replace("&", ""), clean, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;
            }
            foreach (var l in labels)
            {
                var clean = l.Replace("&", "");
                var contains = buttons.FirstOrDefault(b => SafeName(b).Replace("&", "").Contains(clean, StringComparison.OrdinalIgnoreCase));
                if (contains != null) return contains;
            }
        }
        catch { /* best-effort */ }
        return null;
    }

    private static void InvokeOrClick(AutomationElement el)
    {
        // Invoke is used when the element supports it. Otherwise, or if Invoke throws, the element
        // is clicked.
        try { if (el.Patterns.Invoke.IsSupported) { el.Patterns.Invoke.Pattern.Invoke(); return; } }
        catch { /* tenta clique */ }
        el.Click();
    }

    // ----- menu -----

    private StepResultModel ExecSelectMenuItem(StepModel step, Dictionary<string, object?> context, int timeout)
    {
        if (step.Selector == null) return Fail(step.Id, "Seletor ausente");
        // Unlike item selection, a menu step waits the full timeout for its window and fails if
        // none is found.
        var window = _locator.FindWindow(step.Selector.Window, timeout);
        if (window == null) return Fail(step.Id, "Janela não encontrada");
        try { window.Focus(); } catch { /* best-effort */ }

        var path = _resolver.Resolve(GetParamString(step, "path") ?? "", context);
        // The path is split on '>', '›' or '/', trimmed, and empty pieces are dropped. "Arquivo >
        // Exportar / PDF" becomes ["Arquivo","Exportar","PDF"].
        var parts = path.Split(new[] { '>', '›', '/' }).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0) return Fail(step.Id, "Caminho do menu vazio");

        AutomationElement current = window;
        for (var i = 0; i < parts.Length; i++)
        {
            var label = parts[i];
            // Each level gets its own deadline of min(timeout, 5000) ms. A three-level path can
            // therefore wait up to about 15 s in total.
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Min(timeout, 5000));
            AutomationElement? item = null;
            while (DateTime.UtcNow < deadline && item == null)
            {
                // The search starts under the last expanded item, then covers the whole window,
                // then the desktop's top-level menus and windows. That reaches submenus that
                // appear outside the window's subtree. Between attempts the search sleeps for 150
                // ms.
                item = FindMenuItem(current, label) ?? FindMenuItem(window, label) ?? FindMenuItemOnDesktop(label);
                if (item == null) Thread.Sleep(150);
            }
            if (item == null) return Fail(step.Id, $"Item de menu \"{label}\" não encontrado");

            // Only the last label is invoked. Each earlier item is expanded and becomes the search
            // root for the next label.
            if (i == parts.Length - 1) InvokeMenuItem(item);
            else
            {
                ExpandMenuItem(item);
                current = item;
            }
            // The pause after each action gives the next menu level time to appear before the next
            // search.
            Thread.Sleep(150);
        }
        return Ok(step.Id, path);
    }

    /// <summary>Nome do item do menu com o atalho removido (padrão do Windows é "Sair\tAlt+F4").</summary>
    private static bool MenuNameMatches(AutomationElement el, string label)
    {
        // "&Sair\tAlt+F4" becomes "Sair" after the '&' and the tab-separated shortcut are removed.
        // Because substring matches count, the label "Salvar" also matches "Salvar como", and
        // FindMenuItem returns the first match in descendant order.
        var name = SafeName(el).Replace("&", "").Trim();
        var tabIdx = name.IndexOf('\t');
        if (tabIdx >= 0) name = name[..tabIdx].Trim();
        var want = label.Replace("&", "").Trim();
        return string.Equals(name, want, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(want, StringComparison.OrdinalIgnoreCase)
            || name.Contains(want, StringComparison.OrdinalIgnoreCase);
    }

    private static AutomationElement? FindMenuItem(AutomationElement root, string label)
    {
        try
        {
            // Any exception returns null, which ExecSelectMenuItem treats as "not found yet" and
            // keeps polling.
            var items = root.FindAllDescendants(cf => cf.ByControlType(ControlType.MenuItem));
            return items.FirstOrDefault(mi => MenuNameMatches(mi, label));
        }
        catch { return null; }
    }

    private AutomationElement? FindMenuItemOnDesktop(string label)
    {
        try
        {
            var desktop = _host.Automation.GetDesktop();
            // Only direct desktop children whose type is Menu or Window are searched. A child that
            // throws is skipped.
            var windows = desktop.FindAllChildren();
            foreach (var w in windows)
            {
                try
                {
                    if (w.ControlType != ControlType.Menu && w.ControlType != ControlType.Window) continue;
                    var found = FindMenuItem(w, label);
                    if (found != null) return found;
                }
                catch { /* continua */ }
            }
        }
        catch { /* continua */ }
        return null;
    }

    private static void ExpandMenuItem(AutomationElement item)
    {
        try
        {
            // For intermediate levels, Expand is tried before Invoke, so a submenu opens.
            // InvokeMenuItem reverses these two so that the leaf runs its command.
            if (item.Patterns.ExpandCollapse.IsSupported) { item.Patterns.ExpandCollapse.Pattern.Expand(); return; }
        }
        catch { /* tenta invoke */ }
        try
        {
            if (item.Patterns.Invoke.IsSupported) { item.Patterns.Invoke.Pattern.Invoke(); return; }
        }
        catch { /* tenta clique */ }
        item.Click();
    }

    private static void InvokeMenuItem(AutomationElement item)
    {
        try
        {
            // The leaf prefers Invoke, then ExpandCollapse, then a click. A click exception
            // propagates to the step.
            if (item.Patterns.Invoke.IsSupported) { item.Patterns.Invoke.Pattern.Invoke(); return; }
        }
        catch { /* tenta expand/click */ }
        try
        {
            if (item.Patterns.ExpandCollapse.IsSupported) { item.Patterns.ExpandCollapse.Pattern.Expand(); return; }
        }
        catch { /* tenta clique */ }
        item.Click();
    }

    // ----- clique por coordenada -----

    private StepResultModel ExecClickPoint(StepModel step)
    {
        // A missing or non-numeric coordinate becomes 0.
        var x = GetParamIntLoose(step, "x");
        var y = GetParamIntLoose(step, "y");
        var button = GetParamString(step, "button") ?? "left";
        var doubleClick = GetParamBool(step, "double");

        var pt = new System.Drawing.Point(x, y);
        // A double click takes precedence and uses the left button. "right" applies only to single
        // clicks, and any other button value clicks with the left button.
        if (doubleClick) FlaUI.Core.Input.Mouse.DoubleClick(pt, FlaUI.Core.Input.MouseButton.Left);
        else if (button == "right") FlaUI.Core.Input.Mouse.RightClick(pt);
        else FlaUI.Core.Input.Mouse.Click(pt, FlaUI.Core.Input.MouseButton.Left);
        return Ok(step.Id, $"{x},{y}");
    }

    private StepResultModel ExecMouseDrag(StepModel step)
    {
        var from = new System.Drawing.Point(GetParamIntLoose(step, "fromX"), GetParamIntLoose(step, "fromY"));
        var to = new System.Drawing.Point(GetParamIntLoose(step, "toX"), GetParamIntLoose(step, "toY"));
        // The drag runs in this order: move, press, move, release, with 40 ms pauses between. The
        // pointer jumps straight to the target without intermediate moves.
        FlaUI.Core.Input.Mouse.Position = from;
        Thread.Sleep(40);
        FlaUI.Core.Input.Mouse.Down(FlaUI.Core.Input.MouseButton.Left);
        Thread.Sleep(40);
        FlaUI.Core.Input.Mouse.Position = to;
        Thread.Sleep(40);
        FlaUI.Core.Input.Mouse.Up(FlaUI.Core.Input.MouseButton.Left);
        return Ok(step.Id, $"{from.X},{from.Y}->{to.X},{to.Y}");
    }

    /// <summary>
    /// Accepts any JSON number and rounds fractions with Math.Round's default to-even rule, so 12.5
    /// gives 12 and 13.5 gives 14. Strings such as "12", missing keys and non-object params give 0.
    /// </summary>
    private static int GetParamIntLoose(StepModel step, string key)
    {
        if (step.Params.ValueKind != JsonValueKind.Object) return 0;
        if (!step.Params.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number) return 0;
        if (v.TryGetInt32(out var i)) return i;
        return v.TryGetDouble(out var d) ? (int)Math.Round(d) : 0;
    }

    // ----- variável e espera -----

    private StepResultModel ExecSetVariable(StepModel step, Dictionary<string, object?> context)
    {
        // A blank name skips the write but still returns Ok. The stored value is the resolved
        // string.
        var name = GetParamString(step, "name") ?? "";
        var raw = GetParamString(step, "value") ?? "";
        var value = _resolver.Resolve(raw, context);
        if (!string.IsNullOrWhiteSpace(name)) context[name] = value;
        return Ok(step.Id);
    }

    // ----- matemática simples -----

    private StepResultModel ExecDateCalc(StepModel step, Dictionary<string, object?> context)
    {
        var saveTo = (GetParamString(step, "saveTo") ?? "").Trim();
        // Without saveTo the step fails before parsing anything, since the result would have
        // nowhere to go.
        if (saveTo.Length == 0) return Fail(step.Id, "saveTo ausente: a data calculada não teria onde ser gravada");

        var raw = _resolver.Resolve(GetParamString(step, "value") ?? "", context).Trim();
        var inputFormat = (GetParamString(step, "inputFormat") ?? "").Trim();
        // Both formats default to "ddMMyyyy", and parsing uses the invariant culture. An empty
        // value uses today's date instead of parsing.
        if (inputFormat.Length == 0) inputFormat = "ddMMyyyy";
        var outputFormat = (GetParamString(step, "outputFormat") ?? "").Trim();
        if (outputFormat.Length == 0) outputFormat = "ddMMyyyy";

        DateTime baseline;
        if (raw.Length == 0) baseline = DateTime.Today;
        else if (!DateTime.TryParseExact(raw, inputFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out baseline))
            return Fail(step.Id, $"Data \"{raw}\" não casa com o formato de entrada \"{inputFormat}\"");

        string result;
        try
        {
            // addDays defaults to 0, and a negative value subtracts days. An out-of-range result
            // or an invalid output format throws, and that is reported as a step failure.
            result = baseline.AddDays(GetParamInt(step, "addDays") ?? 0).ToString(outputFormat, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            return Fail(step.Id, $"Não deu para calcular a data ({outputFormat}): {ex.Message}");
        }
        context[saveTo] = result;
        return Ok(step.Id, result);
    }

    private StepResultModel ExecNumberCalc(StepModel step, Dictionary<string, object?> context)
    {
        var saveTo = (GetParamString(step, "saveTo") ?? "").Trim();
        if (saveTo.Length == 0) return Fail(step.Id, "saveTo ausente: o número calculado não teria onde ser gravado");

        var raw = _resolver.Resolve(GetParamString(step, "value") ?? "", context).Trim();
        // The value is parsed leniently by ParseBrNumber, and null means no digits were usable.
        var a = ParseBrNumber(raw);
        if (a == null) return Fail(step.Id, $"Valor \"{raw}\" não é um número");

        // decimals defaults to 2 and is clamped to 0–6. The separator defaults to ",", and an
        // empty separator is allowed.
        var decimals = Math.Clamp(GetParamInt(step, "decimals") ?? 2, 0, 6);
        var sep = GetParamString(step, "decimalSeparator") ?? ",";

        decimal value = a.Value;
        var op = (GetParamString(step, "op") ?? "").Trim();
        if (op.Length > 0)
        {
            // The operand is read only when op is set. Without op, the value is just rounded and
            // reformatted.
            var rawB = _resolver.Resolve(GetParamString(step, "operand") ?? "", context).Trim();
            var b = ParseBrNumber(rawB);
            if (b == null) return Fail(step.Id, $"Segundo número \"{rawB}\" não é um número");
            switch (op)
            {
                case "add": value = a.Value + b.Value; break;
                case "sub": value = a.Value - b.Value; break;
                case "mul": value = a.Value * b.Value; break;
                case "div":
                    if (b.Value == 0m) return Fail(step.Id, "Divisão por zero");
                    value = a.Value / b.Value;
                    break;
                default: return Fail(step.Id, $"Operação desconhecida: {op}");
            }
        }

        // Rounding is away from zero, so 2.345 with 2 decimals gives 2.35 and -2.345 gives -2.35.
        var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // The absolute value is formatted and the sign added back from rounded. For example,
        // -0.004 with 2 decimals rounds to zero and prints as "0,00", not "-0,00".
        var abs = Math.Abs(rounded).ToString("F" + decimals, CultureInfo.InvariantCulture);
        var dot = abs.IndexOf('.');
        var intPart = dot < 0 ? abs : abs[..dot];
        var fracPart = dot < 0 ? "" : abs[(dot + 1)..];
        var signPrefix = rounded < 0m ? "-" : "";

        string result;
        // With 0 decimals the result is the integer part alone, with no separator.
        if (decimals == 0) result = signPrefix + intPart;
        else if (sep.Length == 0)
        {
            // With an empty separator the digits are joined and leading zeros dropped: 12.5 with 2
            // decimals gives "1250", 0.05 gives "5", and zero gives "0".
            var digits = (intPart + fracPart).TrimStart('0');
            result = digits.Length == 0 ? "0" : signPrefix + digits;
        }
        else result = signPrefix + intPart + sep + fracPart;

        context[saveTo] = result;
        return Ok(step.Id, result);
    }

    /// <summary>Interpreta "3.204,50"/"3204,50"/"3204.5"/"3204" como decimal; aceita ',' ou '.' como separador decimal. Caracteres que não são dígitos, ',', '.' ou '-' são ignorados.</summary>
    private static decimal? ParseBrNumber(string raw)
    {
        var digits = new System.Text.StringBuilder();
        // Every other character, including spaces and currency symbols, is discarded before the
        // separators are analysed.
        foreach (var c in raw ?? "")
            if (char.IsDigit(c) || c == ',' || c == '.' || c == '-') digits.Append(c);

        var s = digits.ToString();
        if (s.Length == 0) return null;

        // The number is negative only if the first kept character is '-'. All '-' are then
        // removed, so "5-3" reads as 53.
        var negative = s.StartsWith('-');
        s = s.Replace("-", "");
        if (s.Length == 0) return null;

        // Com ',' e '.' presentes, o último é o decimal; com um só tipo, ele só é decimal se aparecer uma única vez.
        var lastComma = s.LastIndexOf(',');
        var lastDot = s.LastIndexOf('.');
        char decimalSep = '\0';
        // Examples: "3.204,50" has both separators and the comma is last, so it gives 3204.50.
        // "3.204" has a single dot, read as decimal, so it gives 3.204. "1.234.567" repeats the
        // dot, so there is no decimal separator and it gives 1234567.
        if (lastComma >= 0 && lastDot >= 0) decimalSep = lastComma > lastDot ? ',' : '.';
        else if (lastComma >= 0) decimalSep = s.IndexOf(',') == lastComma ? ',' : '\0';
        else if (lastDot >= 0) decimalSep = s.IndexOf('.') == lastDot ? '.' : '\0';

        var intPartStr = s;
        var fracPartStr = "";
        if (decimalSep != '\0')
        {
            intPartStr = s[..s.LastIndexOf(decimalSep)];
            fracPartStr = s[(s.LastIndexOf(decimalSep) + 1)..];
        }

        intPartStr = intPartStr.Replace(",", "").Replace(".", "");
        fracPartStr = fracPartStr.Replace(",", "").Replace(".", "");

        if (intPartStr.Length == 0 && fracPartStr.Length == 0) return null;

        // Empty sides are padded, so ",5" gives 0.5 and "5," gives 5.0.
        var canonical = (intPartStr.Length == 0 ? "0" : intPartStr) + "." + (fracPartStr.Length == 0 ? "0" : fracPartStr);
        // A value beyond decimal's range fails TryParse and is returned as null.
        if (!decimal.TryParse(canonical, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
            return null;
        return negative ? -parsed : parsed;
    }

    private StepResultModel ExecDefineVariables(StepModel step, Dictionary<string, object?> context)
    {
        // Params must be an object whose "assignments" property is an array. Otherwise nothing is
        // assigned.
        if (step.Params.ValueKind != JsonValueKind.Object
            || !step.Params.TryGetProperty("assignments", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return Fail(step.Id, "assignments ausente");
        }

        // Assignments run in order, and each value is resolved against the context as already
        // updated. A later entry can therefore use a variable set by an earlier one.
        foreach (var a in list.EnumerateArray())
        {
            var name = a.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            var raw = a.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
            if (!string.IsNullOrWhiteSpace(name))
                context[name] = _resolver.Resolve(raw, context);
        }
        return Ok(step.Id);
    }

    private StepResultModel ExecMultipleAssign(StepModel step, Dictionary<string, object?> context)
    {
        // Mesmo comportamento de defineVariables.
        return ExecDefineVariables(step, context);
    }

    private StepResultModel ExecDelay(StepModel step)
    {
        // The delay defaults to 1000 ms, and negative values are clamped to 0.
        var ms = GetParamInt(step, "ms") ?? 1000;
        Thread.Sleep(Math.Max(0, ms));
        return Ok(step.Id);
    }

    private StepResultModel ExecLog(StepModel step, Dictionary<string, object?> context)
    {
        // The check uses the unresolved template, not the resolved text. A suppressed message
        // still returns Ok.
        var msg = _resolver.Resolve(GetParamString(step, "message") ?? "", context);
        // Evita vazar senha em stdout.
        if (GetParamString(step, "message")?.Contains("credential:", StringComparison.OrdinalIgnoreCase) != true)
            Console.WriteLine("[log] " + msg);
        return Ok(step.Id);
    }

    private StepResultModel ExecEnd(StepModel step, Dictionary<string, object?> context)
    {
        // Any status other than "error" (case-insensitive) counts as success.
        var status = (GetParamString(step, "status") ?? "success").Trim();
        var msg = _resolver.Resolve(GetParamString(step, "message") ?? "", context).Trim();

        if (string.Equals(status, "error", StringComparison.OrdinalIgnoreCase))
            return Fail(step.Id, msg.Length > 0 ? msg : "Fluxo encerrado com erro");

        var ok = Ok(step.Id, msg.Length > 0 ? msg : null);
        // EndFlow makes RunBranch return this result at once, which ends every enclosing branch.
        ok.EndFlow = true;
        return ok;
    }

    private StepResultModel ExecAlert(StepModel step, Dictionary<string, object?> context)
    {
        var msg = _resolver.Resolve(GetParamString(step, "message") ?? "", context);
        try
        {
            // An exception while showing the message box is reported as a failure of this step.
            UiThread.Run(() =>
                System.Windows.Forms.MessageBox.Show(msg, "Obmeno RPA", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information));
        }
        catch (Exception ex)
        {
            return Fail(step.Id, "Falha ao exibir alerta: " + ex.Message);
        }
        return Ok(step.Id);
    }

    // ----- controle -----

    private StepResultModel? RunBranch(IEnumerable<StepModel>? children, Dictionary<string, object?> context)
    {
        // Returns null when the branch finishes without a stopping result. A non-null result is
        // the one the enclosing step should return.
        if (children == null) return null;
        foreach (var child in children)
        {
            var r = Execute(child, context);
            // An EndFlow result is returned straight away, with no fallback.
            if (r.EndFlow) return r;
            // Failures from children marked ContinueOnError are skipped.
            if (!r.Ok && child.ContinueOnError != true)
            {
                // Fallback do filho: só roda em erro genuíno (é ignorado com continueOnError)
                // e nunca para o "end", que encerra o fluxo com seu próprio status/mensagem.
                if (child.Fallback is { Count: > 0 } fallback && child.Type != "end")
                {
                    // The fallback runs recursively. If it stops with a result, that result is
                    // returned; otherwise execution continues with the next sibling, as though the
                    // failed child had succeeded.
                    var fallbackResult = RunBranch(fallback, context);
                    if (fallbackResult != null) return fallbackResult;
                    continue;
                }
                return r;
            }
        }
        return null;
    }

    private StepResultModel ExecIf(StepModel step, Dictionary<string, object?> context)
    {
        var cond = step.Condition;
        if (cond == null) return Fail(step.Id, "Condição ausente");
        var ok = EvaluateCondition(cond, context);
        // A missing Else list makes RunBranch return null, so the if step simply returns Ok.
        var branch = ok ? step.Then : step.Else;
        return RunBranch(branch, context) ?? Ok(step.Id);
    }

    private StepResultModel ExecLoop(StepModel step, Dictionary<string, object?> context)
    {
        // times defaults to 1, and zero or a negative value runs no iterations.
        var times = GetParamInt(step, "times") ?? 1;
        for (var i = 0; i < times; i++)
        {
            // WhileCondition is checked before each iteration. It can end the loop early but never
            // runs more than times iterations.
            if (step.WhileCondition != null && !EvaluateCondition(step.WhileCondition, context)) break;
            var r = RunBranch(step.Body, context);
            // A stopping result from the body ends the loop and is passed up to the caller.
            if (r != null) return r;
        }
        return Ok(step.Id);
    }

    private StepResultModel ExecSequence(StepModel step, Dictionary<string, object?> context)
    {
        // A sequence returns the first stopping result from its body, or Ok when the body runs
        // through.
        return RunBranch(step.Body, context) ?? Ok(step.Id);
    }
}
