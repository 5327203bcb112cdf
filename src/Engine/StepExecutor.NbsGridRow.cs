/*
 * Finds a row in an on-screen grid by reading fixed pixel strips per column with OCR, and holds
 * small UI Automation helpers for lookup fields. The grid step parses columns and match criteria
 * from the step parameters, brings the window forward and checks that each column strip on the
 * first row is visible and not covered. It can then probe below the calibrated first row to shift
 * the scan, and reads rows at a fixed step until the row limit or two empty rows in a row. Results
 * go into the shared context dictionary under the names the step gives. The remaining helpers
 * locate lookup controls by group box or by a nearby label, read a field's box by OCR (direct,
 * then inverted for the company check) and test focus, value and class name.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.WindowsAPI;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Executa fluxos passo-a-passo sobre uma sessão já conectada.</summary>
public sealed partial class StepExecutor
{
    // Tipo "nbsFindGridRow": acha a linha de uma grade por OCR de coluna.
    private StepResultModel ExecNbsFindGridRow(StepModel step, Dictionary<string, object> context, int timeout)
    {
        // The title goes through the resolver, so it may hold context variables; an empty title
        // falls back to the foreground window. height is the strip height in pixels read per cell,
        // rows caps the scan and probeDepth is the height of the probe strip.
        var windowTitle = _resolver.Resolve(GetParamString(step, "windowTitle") ?? "", context).Trim();
        var height = GetParamInt(step, "height") ?? 14;
        var firstRowY = GetParamInt(step, "firstRowY");
        var rowHeight = GetParamInt(step, "rowHeight");
        var rows = GetParamInt(step, "rows") ?? 10;
        var probe = GetParamBoolOr(step, "probe", true);
        var probeDepth = GetParamInt(step, "probeDepth") ?? 140;
        // firstRowY and rowHeight have no defaults, because every row's y is derived from them; a
        // zero or negative step is refused.
        if (firstRowY is null || rowHeight is null || rowHeight <= 0)
            return Fail(step.Id, "Informe firstRowY e rowHeight (posição da primeira linha e passo entre linhas)");

        // Offsets and the first-row y are relative to the window's top-left corner: the pre-flight
        // adds them to the window rectangle, and OCR reads them inside the window scope.
        var columns = new List<(string Name, int OffsetX, int Width, string? SaveTo)>();
        if (step.Params.ValueKind == JsonValueKind.Object && step.Params.TryGetProperty("columns", out var cols)
            && cols.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in cols.EnumerateArray())
            {
                var cn = c.TryGetProperty("name", out var cnv) ? cnv.GetString() ?? "" : "";
                // A missing or non-integer offsetX becomes -1 and a missing width becomes 0, so
                // such an entry is dropped without error at the Add below; a blank saveTo becomes
                // null and that column is never written to the context.
                var offset = c.TryGetProperty("offsetX", out var ov) && ov.TryGetInt32(out var ov2) ? ov2 : -1;
                var width = c.TryGetProperty("width", out var wv) && wv.TryGetInt32(out var wv2) ? wv2 : 0;
                var saveTo = c.TryGetProperty("saveTo", out var svv) ? svv.GetString() : null;
                if (cn.Length > 0 && offset >= 0 && width > 0) columns.Add((cn, offset, width, string.IsNullOrWhiteSpace(saveTo) ? null : saveTo));
            }
        }
        if (columns.Count == 0) return Fail(step.Id, "Informe ao menos uma coluna em columns (name, offsetX, width)");

        // An entry without a column is skipped, but a column not declared in columns fails the
        // whole step. A value that resolves to empty is dropped, so an empty variable disables its
        // criterion instead of requiring an empty cell. kind defaults to "text".
        var criteria = new List<(string Column, string Value, string Kind)>();
        if (step.Params.TryGetProperty("match", out var match) && match.ValueKind == JsonValueKind.Array)
            foreach (var m in match.EnumerateArray())
            {
                var column = m.TryGetProperty("column", out var cv) ? cv.GetString() ?? "" : "";
                var mv = _resolver.Resolve(m.TryGetProperty("value", out var vv) ? vv.GetString() ?? "" : "", context).Trim();
                var kind = m.TryGetProperty("kind", out var kv) ? kv.GetString() ?? "text" : "text";
                if (column.Length == 0) continue;
                if (columns.All(c => c.Name != column))
                    return Fail(step.Id, $"Critério de match cita a coluna \"{column}\", que não está em columns");
                if (mv.Length > 0) criteria.Add((column, mv, kind));
            }

        // Valor e tipo do critério que cita a coluna; (null, null) quando nenhum cita.
        (string? Value, string? Kind) CriterionOf(string columnName)
        {
            // If two criteria cite the same column, only the first is used here.
            foreach (var entry in criteria)
                if (entry.Column == columnName) return (entry.Value, entry.Kind);
            return (null, null);
        }

        // Output variable names; an empty name means that output is not written.
        var countSaveTo = GetParamString(step, "countSaveTo") ?? "";
        var readSaveTo = GetParamString(step, "readSaveTo") ?? "";
        var rowSaveTo = GetParamString(step, "rowSaveTo") ?? "";
        var detailSaveTo = GetParamString(step, "detailSaveTo") ?? "";

        var win = windowTitle.Length > 0
            ? _locator.FindWindow(new SelectorWindow { Title = windowTitle }, timeout)
            : ForegroundWindowElement();
        if (win is null) return Fail(step.Id, "Janela da grade não encontrada." + JanelasAbertas());
        // OCR reads screen pixels, so the top-level window must be found and raised above the
        // others, or the step fails.
        var hwnd = TopLevelWindows.RootHwndOf(win);
        if (hwnd == IntPtr.Zero || !TopLevelWindows.BringToFront(hwnd)) return Fail(step.Id, "Não foi possível trazer a janela da grade para primeiro plano");
        // Done before GetWindowRect, so the rectangle read below is the one after restoring.
        RestoreIfMaximized(hwnd);
        var scope = WindowScopeOf(win);
        if (scope is null) return Fail(step.Id, "Não foi possível identificar a janela");

        // Pré-voo de CALIBRAÇÃO: cada coluna (offset+largura) na linha 1 (firstRowY+height)
        // tem de ficar dentro da janela e da tela visível; senão o OCR leria outra coisa.
        if (NativeMethods.GetWindowRect(hwnd, out var wr))
        {
            // Example: window at (100,50), column offsetX 200 and width 80, firstRowY 120 and
            // height 14 give the screen strip (300,170) of size 80x14.
            var normRect = Rectangle.FromLTRB(wr.Left, wr.Top, wr.Right, wr.Bottom);
            var screen = NbsBar.ScreenBounds();
            foreach (var col in columns)
            {
                var colRect = new Rectangle(wr.Left + col.OffsetX, wr.Top + firstRowY.Value, col.Width, height);
                // A null result means the strip fits inside the window and the screen; otherwise
                // it is the reason text used in the failure message.
                var motivo = GridGeometry.MotivoForaDaTela(colRect, normRect, screen);
                if (motivo is null)
                {
                    // Amostra também por JANELA: o ponto pode cair sobre outra janela
                    // que está por cima da coluna.
                    var cy = colRect.Top + colRect.Height / 2;
                    // Three points on the middle line of the strip are tested: 2 px in from the
                    // left, the center and 2 px in from the right. The first point owned by
                    // another window gives the reason.
                    foreach (var px in new[] { colRect.Left + 2, colRect.Left + colRect.Width / 2, colRect.Right - 2 })
                        if (!PointBelongsToWindow(new Point(px, cy), hwnd, out var motivoPonto))
                        { motivo = $"o ponto lido {motivoPonto}"; break; }
                }
                if (motivo is null) continue;
                var detalhe = $"A coluna \"{col.Name}\" ({col.OffsetX}..{col.OffsetX + col.Width} da janela) não dá para ler: {motivo}. "
                    + $"Tela da sessão {screen.Width}x{screen.Height}; janela ({normRect.Left},{normRect.Top}) {normRect.Width}x{normRect.Height}. "
                    + "Causa mais comum: a sessão RDP do robô ficou mais estreita que 1280 px e a barra do NBS ShortCut (sempre-por-cima, encostada à direita) cobre o lado direito da janela normalizada — reconecte o RDP com 1280x1024 ou mais";
                // On failure every output variable is overwritten (cells empty, counts "0"), so
                // later steps never see values left over from an earlier run. The detail variable
                // gets the explanation. If GetWindowRect fails, the whole pre-flight is skipped.
                foreach (var coluna in columns) if (coluna.SaveTo is not null) context[coluna.SaveTo] = "";
                if (countSaveTo.Length > 0) context[countSaveTo] = "0";
                if (readSaveTo.Length > 0) context[readSaveTo] = "0";
                if (rowSaveTo.Length > 0) context[rowSaveTo] = "";
                if (detailSaveTo.Length > 0) context[detailSaveTo] = "grade NÃO lida — " + detalhe;
                return Fail(step.Id, detalhe + ".");
            }
        }

        // Para a varredura: a primeira coluna com critério, senão a primeira coluna.
        var anchor = criteria.Count > 0
            ? columns.First(c => c.Name == criteria[0].Column) : columns[0];

        // Antes de varrer, OCR no anchor abaixo do firstRowY: se a 1ª linha estiver em
        // outro lugar, desloca a primeira leitura. Grade alinhada dá deslocamento 0.
        var effFirst = firstRowY.Value;
        int gridShift = 0;
        // The probe reads words in a probeDepth-high strip of the anchor column starting at
        // firstRowY. A word counts as a row-1 candidate only if it does not compare as No against
        // the anchor's criterion, so with no criterion on the anchor the predicate is always
        // false. Example: firstRowY 120 and a shift of 18 make the scan start at y=138.
        if (probe && probeDepth > height)
        {
            var esperadoChave = CriterionOf(anchor.Name);
            var words = _locator.OcrWordsInRegion(scope, new Rectangle(anchor.OffsetX, firstRowY.Value, anchor.Width, probeDepth));
            gridShift = GridGeometry.DeslocamentoDaLinha1(
                words.Select(w => (w.Text, w.Y)),
                texto => !string.IsNullOrEmpty(esperadoChave.Value)
                         && GridMatch.Compare(texto, esperadoChave.Value, esperadoChave.Kind) != GridMatch.Outcome.No,
                height, probeDepth);
            effFirst = firstRowY.Value + gridShift;
        }

        // readCount counts rows with any text; emptyStreak counts consecutive rows where every
        // column came back empty, and two in a row end the scan early.
        int readCount = 0, emptyStreak = 0;
        var matches = new List<(int Line, Dictionary<string, string> Cells, bool Partial, List<string> Unreadable)>();
        var trace = new StringBuilder();
        for (int line = 0; line < rows; line++)
        {
            int y = effFirst + line * rowHeight.Value;
            // Uma leitura OCR por coluna — a primeira com critério aproveita o texto já lido.
            var cells = new Dictionary<string, string>();
            // The anchor is read with its criterion value as the OCR expectation. When it has
            // text, other columns are read only when a criterion needs them or when the row
            // matches. When it is empty, every column is read to tell an empty row from a row with
            // a blank anchor cell.
            var (ck, ct) = CriterionOf(anchor.Name);
            var first = ReadGridColumn(scope, anchor, y, height, ck, ct);
            cells[anchor.Name] = first;
            if (first.Length == 0)
            {
                foreach (var col in columns)
                    if (!cells.ContainsKey(col.Name))
                    {
                        var (k, t) = CriterionOf(col.Name);
                        cells[col.Name] = ReadGridColumn(scope, col, y, height, k, t);
                    }
                // A row counts as empty only when all columns are empty; a blank anchor with text
                // elsewhere still counts as read.
                if (cells.Values.All(t => t.Length == 0))
                {
                    trace.Append($" linha {line + 1}: vazia (todas as colunas);");
                    if (++emptyStreak >= 2) break;
                    continue;
                }
            }
            emptyStreak = 0;
            readCount++;

            bool all = true, anyPartial = false;
            int totalScore = 0;
            var unreadable = new List<string>();
            foreach (var crit in criteria)
            {
                var col = columns.First(c => c.Name == crit.Column);
                if (!cells.TryGetValue(col.Name, out var actual))
                {
                    actual = ReadGridColumn(scope, col, y, height, crit.Value, crit.Kind);
                    cells[col.Name] = actual;
                }
                // An empty cell makes the criterion unreadable rather than a rejection, so it
                // neither fails the row nor adds to the score.
                if (actual.Length == 0) { unreadable.Add(col.Name); OcrTrace.Annotate(null, "ilegivel", crit.Value); continue; }
                var outcome = GridMatch.Compare(actual, crit.Value, crit.Kind);
                // Rejeição com cara de erro de OCR (ex.: célula estreita lendo a vizinha)
                // conta como coluna ilegível, não como "não casa".
                if (outcome == GridMatch.Outcome.No && GridMatch.LooksLikeOcrError(actual, crit.Value, crit.Kind))
                {
                    unreadable.Add(col.Name);
                    OcrTrace.Annotate(null, "ilegivel", crit.Value);
                    continue;
                }
                OcrTrace.Annotate(null,
                                  outcome is GridMatch.Outcome.Partial ? "partial"
                                  : outcome is GridMatch.Outcome.No ? "reject" : "match",
                                  crit.Value);
                // Any No rejects the row; a Match or Partial adds one to totalScore.
                if (outcome is GridMatch.Outcome.No) all = false;
                else
                {
                    if (outcome is GridMatch.Outcome.Partial) anyPartial = true;
                    totalScore++;
                }
            }
            // Coluna ilegível NÃO derruba a linha se as outras colunas decidem; a linha
            // fica marcada como parcial e as células lidas vão para o contexto.
            if (all && criteria.Count > 0 && totalScore == 0)
            {
                // Nenhum critério legível: a linha não pode ser escolhida.
                all = false;
            }
            if (unreadable.Count > 0) anyPartial = true;
            // One trace entry per row lists each cell read, the unreadable columns and a check
            // mark on a match; it feeds both the detail variable and the message.
            trace.Append($" linha {line + 1}: {string.Join(" | ", cells.Select(kv => $"{kv.Key}=[{kv.Value}]"))}{(unreadable.Count > 0 ? $" (ilegível: {string.Join(", ", unreadable)})" : "")}{(all ? " ✓" : "")};");

            if (all)
            {
                // Only matching rows pay for reading the remaining columns, read without an
                // expected value, so every saveTo has a cell.
                foreach (var col in columns)
                    if (!cells.ContainsKey(col.Name)) cells[col.Name] = ReadGridColumn(scope, col, y, height);
                matches.Add((line + 1, cells, anyPartial, unreadable));
            }
        }

        // The first match, the lowest row, wins. With no match, FirstOrDefault gives the default
        // tuple whose Cells is null, so cell outputs and rowSaveTo become "" and the step still
        // returns Ok.
        var best = matches.FirstOrDefault();
        foreach (var col in columns)
            if (col.SaveTo is not null) context[col.SaveTo] = best.Cells is not null && best.Cells.TryGetValue(col.Name, out var v) ? v : "";
        if (countSaveTo.Length > 0) context[countSaveTo] = matches.Count.ToString();
        if (readSaveTo.Length > 0) context[readSaveTo] = readCount.ToString();
        if (rowSaveTo.Length > 0) context[rowSaveTo] = best.Cells is not null ? best.Line.ToString() : "";
        // Grade lida abaixo da calibração: o deslocamento aplicado vai na mensagem
        // para o fluxo corrigir firstRowY.
        var driftNote = gridShift <= 0 ? ""
            : $" [grade {gridShift}px ABAIXO do calibrado: linha 1 lida em y={effFirst}, o fluxo diz {firstRowY.Value} — corrija firstRowY]";
        // When nothing was read, emptyStreak is 1 or 2 here; Math.Max keeps the text at least "1"
        // when rows is 0 or less and the loop never ran.
        if (detailSaveTo.Length > 0)
            context[detailSaveTo] = readCount == 0
                ? $"nenhuma linha lida — TODAS as colunas das {Math.Max(emptyStreak, 1)} primeira(s) linha(s) saíram vazias "
                  + $"(grade sem linhas, ou fora da calibração: primeira linha em y={effFirst}, passo {rowHeight}px; "
                  + $"a varredura de {probeDepth}px abaixo de y={firstRowY} {(probe ? "não achou texto nenhum" : "estava desligada")})"
                : trace.ToString().Trim() + driftNote;
        var criteriaText = criteria.Count == 0
            ? "sem critério"
            : string.Join(" + ", criteria.Select(c => $"{c.Column}={c.Value}"));
        // An unreadable column takes precedence over the partial-value note in the suffix for the
        // chosen row.
        var via = best.Unreadable is { Count: > 0 }
            ? $" (ilegível: {string.Join(", ", best.Unreadable)} — casou pelos demais critérios)"
            : best.Partial ? " (valor conferido só na parte inteira)" : "";
        // Example: 1 match out of 7 rows read with criterion Placa=ABC gives "1 de 7 linha(s)
        // casaram (Placa=ABC) — linha 3", followed by the drift note and the trace.
        var msg = $"{matches.Count} de {readCount} linha(s) casaram ({criteriaText})"
            + (best.Cells is null ? "" : $" — linha {best.Line}{via}")
            + driftNote
            + (readCount == 0 ? "" : " ·" + trace);
        return Ok(step.Id, msg);
    }

    /// <summary>
    /// Takes the first TGroupBox whose normalized name contains the normalized label, then the
    /// first descendant of it whose class contains "lookupcombo" or "dblookup". Per-element
    /// exceptions count as no match, and any other exception gives null.
    /// </summary>
    private static AutomationElement? FindLookupInGroup(AutomationElement win, string groupLabel)
    {
        try
        {
            var group = win.FindAllDescendants(cf => cf.ByClassName("TGroupBox"))
                .FirstOrDefault(g => { try { return NbsUi.Normalize(g.Name ?? "").Contains(NbsUi.Normalize(groupLabel)); } catch { return false; } });
            if (group is null) return null;
            return group.FindAllDescendants().FirstOrDefault(d =>
            {
                try
                {
                    var c = NbsUi.Normalize(d.ClassName ?? "");
                    return c.Contains("lookupcombo") || c.Contains("dblookup");
                }
                catch { return false; }
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Lê o código do campo seletor por OCR na região do próprio campo.
    /// <paramref name="expected"/> é repassado ao OCR como valor esperado.
    /// </summary>
    private string OcrLookupText(AutomationElement field, string purpose = "lookup", string? expected = null)
    {
        try
        {
            // The element's screen bounding rectangle is read with padding 2 and the Fast profile;
            // a zero-size box or any exception gives "".
            var b = field.BoundingRectangle;
            if (b.Width <= 0 || b.Height <= 0) return "";
            return _locator.ReadRegion(new Rectangle(b.X, b.Y, b.Width, b.Height),
                new OcrReadOptions { Purpose = purpose, Expected = expected, Padding = 2, Profile = OcrProfile.Fast }).Text.Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Leitura do MESMO campo com a imagem invertida: texto claro sobre campo escuro.
    /// </summary>
    private string OcrLookupTextInvertido(AutomationElement field, string purpose = "lookupInv", string? expected = null)
    {
        try
        {
            // Same region as the direct read, but with Invert set and no Profile, so the options'
            // default profile applies.
            var b = field.BoundingRectangle;
            if (b.Width <= 0 || b.Height <= 0) return "";
            return _locator.ReadRegion(new Rectangle(b.X, b.Y, b.Width, b.Height),
                new OcrReadOptions { Purpose = purpose, Expected = expected, Padding = 2, Invert = true }).Text.Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Confere a empresa do seletor lendo a caixa do campo Empresa por OCR. Tenta a leitura
    /// invertida quando a direta não traz o código (ver
    /// <see cref="OcrLookupTextInvertido"/>).
    /// Devolve o código lido e a leitura (inclusive a quebrada).
    /// </summary>
    private bool ConfereEmpresaPorOcr(AutomationElement empField, string empresa, out string codigoLido, out string leitura)
    {
        // The direct read is tried first, and the inverted read (plus a console log of both texts)
        // happens only when its leading digits differ from the expected code.
        var txt = OcrLookupText(empField, "empresaCode", expected: empresa);
        var empLida = OcrMatch.LeadingDigits(txt);
        OcrTrace.Annotate(null, empLida == empresa ? "match" : "reject");
        if (empLida == empresa) { codigoLido = empLida; leitura = txt; return true; }

        var txtInv = OcrLookupTextInvertido(empField, "empresaCode", expected: empresa);
        var empLidaInv = OcrMatch.LeadingDigits(txtInv);
        OcrTrace.Annotate(null, empLidaInv == empresa ? "match" : "reject");
        Console.WriteLine($"[nbsSelectCompany] conferência Empresa esperando \"{empresa}\": direta=\"{txt}\", invertida=\"{txtInv}\"");
        if (empLidaInv == empresa) { codigoLido = empLidaInv; leitura = txtInv; return true; }

        // On failure the code comes from the inverted read if it produced digits, else from the
        // direct one; leitura keeps the longer raw text of the two.
        codigoLido = empLidaInv.Length > 0 ? empLidaInv : empLida;
        leitura = txtInv.Length > txt.Length ? txtInv : txt;
        return false;
    }

    /// <summary>
    /// Marca da filial: o texto antes de " - " no nome da filial vindo do seletor.
    /// </summary>
    private static string MarcaDaFilial(string filialNome)
    {
        // i <= 0 covers both a missing separator (-1) and one at the very start (0), and both give
        // "". Example: "ABC - Centro" gives "ABC".
        var i = filialNome.IndexOf(" - ", StringComparison.Ordinal);
        return i <= 0 ? "" : filialNome[..i].Trim();
    }

    private bool EstaFocado(AutomationElement el, bool seFalhar = false)
    {
        try
        {
            // True when the focused element is el itself, or when its box lies inside el's box,
            // such as an inner edit of a combo; seFalhar is what an exception returns.
            var focused = _host.Automation.FocusedElement();
            if (focused is null) return false;
            if (focused.Equals(el)) return true;
            var a = el.BoundingRectangle;
            var f = focused.BoundingRectangle;
            return a.Width > 0 && f.Width > 0 && a.Contains(f);
        }
        catch { return seFalhar; }
    }

    private static string ReadValue(AutomationElement el)
    {
        // The Value pattern is preferred; without it, or on error, the Name is used, and "" if
        // that fails too.
        try { if (el.Patterns.Value.IsSupported) return el.Patterns.Value.Pattern.Value.ValueOrDefault ?? ""; } catch { }
        try { return el.Name ?? ""; } catch { return ""; }
    }

    private static bool IsLookupControl(AutomationElement el)
    {
        try
        {
            var c = NbsUi.Normalize(el.ClassName ?? "");
            // Matches classes containing "lookupcombo" or "dbcombobox", a different second term
            // from the group-box search above.
            return c.Contains("lookupcombo") || c.Contains("dbcombobox");
        }
        catch { return false; }
    }

    /// <summary>
    /// A target is empty when it is null or when every text field is blank and Index is null.
    /// </summary>
    private static bool IsEmptyTarget(SelectorTarget? t) =>
        t is null || (string.IsNullOrWhiteSpace(t.ControlType) && string.IsNullOrWhiteSpace(t.AutomationId)
                      && string.IsNullOrWhiteSpace(t.Name) && string.IsNullOrWhiteSpace(t.ClassName) && t.Index is null);

    /// <summary>
    /// Every label whose normalized name contains the needle is paired with every target. A target
    /// on the label's row (starting at or right of the label, vertical centers within one label
    /// height) scores its horizontal distance. A target below scores 100000 plus vertical and
    /// horizontal distance, so any same-row target beats any target below. Targets above are
    /// skipped, the lowest score wins and ties keep the first found. Example: a label at (10,100)
    /// 20 high and a target at (120,98) 24 high both center at y=110, so the score is 110.
    /// </summary>
    private static AutomationElement? FindControlByLabel(AutomationElement win, string label, Func<AutomationElement, bool> isTarget)
    {
        var needle = NbsUi.Normalize(label);
        if (needle.Length == 0) return null;
        List<AutomationElement> all;
        try { all = win.FindAllDescendants().ToList(); } catch { return null; }
        var labels = all.Where(e => { try { var n = NbsUi.Normalize(e.Name ?? ""); return n.Length > 0 && n.Contains(needle); } catch { return false; } }).ToList();
        var targets = all.Where(e => { try { return isTarget(e); } catch { return false; } }).ToList();
        if (labels.Count == 0 || targets.Count == 0) return null;
        AutomationElement? best = null;
        double bestScore = double.MaxValue;
        foreach (var l in labels)
        {
            Rectangle lb;
            try { lb = l.BoundingRectangle; } catch { continue; }
            var ly = lb.Y + lb.Height / 2.0;
            foreach (var t in targets)
            {
                Rectangle tr;
                try { tr = t.BoundingRectangle; } catch { continue; }
                var ty = tr.Y + tr.Height / 2.0;
                double score;
                if (tr.X >= lb.X && Math.Abs(ty - ly) <= lb.Height) score = tr.X - lb.X;
                else if (tr.Y >= lb.Y) score = 100000 + (tr.Y - lb.Y) + Math.Abs(tr.X - lb.X);
                else continue;
                if (score < bestScore) { bestScore = score; best = t; }
            }
        }
        return best;
    }

}
