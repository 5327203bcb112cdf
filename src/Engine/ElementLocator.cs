using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.Core.Tools;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Resolves a SelectorModel against the UIA tree.
/// Find: window -> automationId -> name/controlType/className -> anchor -> target
///       -> retried until the timeout.
/// </summary>
public sealed class ElementLocator
{
    private readonly AutomationHost _host;
    private readonly OcrService _ocr = new();

    public ElementLocator(AutomationHost host) => _host = host;

    public AutomationElement? Find(SelectorModel selector, int timeoutMs = 10000)
    {
        var window = FindWindow(selector.Window, timeoutMs);
        if (window is null)
            return null;

        // The timeout is spent twice: FindWindow can use up to timeoutMs, and then this loop
        // starts a fresh window of the same length. The worst case is therefore about twice
        // timeoutMs.
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        AutomationElement? found = null;
        while (DateTime.UtcNow < until && found is null)
        {
            foreach (var root in GetSearchRoots(window, selector.Window))
            {
                found = FindInWindow(root, selector);
                if (found is not null)
                    break;
            }

            // The 200 ms pause is skipped after a hit, so a successful search returns at once.
            if (found is null)
                Thread.Sleep(200);
        }
        return found;
    }

    private List<AutomationElement> GetSearchRoots(AutomationElement window, SelectorWindow sw)
    {
        var roots = new List<AutomationElement>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(AutomationElement? el)
        {
            if (el is null) return;
            string k;
            // The key is pid, HWND and name, so the same window reached by different routes is
            // searched only once. If reading a property throws, the element is added without
            // deduplication.
            try { k = $"{el.Properties.ProcessId.ValueOrDefault}:{el.Properties.NativeWindowHandle.ValueOrDefault}:{el.Name}"; }
            catch { roots.Add(el); return; }
            if (seen.Add(k)) roots.Add(el);
        }
        Add(window);
        try
        { Add(window.FindFirstDescendant(cf => cf.ByClassName("Windows.UI.Core.CoreWindow"))); } catch { }
        // frames de processo Store/UWP auxiliares (diálogos internos)
        try { foreach (var f in window.FindAllDescendants(cf => cf.ByControlType(ControlType.Window))) { if (!f.Equals(window)) Add(f); } } catch { }
        if (IsApplicationFrame(sw))
        {
            try
            {
                foreach (var f in _host.Automation.GetDesktop().FindAllChildren(cf => cf.ByControlType(ControlType.Window)))
                {
                    // Only desktop windows that match the selector and belong to CalculatorApp or
                    // ApplicationFrameHost are added as extra roots. Elements that fail are
                    // skipped.
                    try { if (!MatchesWindow(f, sw)) continue; var pid = f.Properties.ProcessId.ValueOrDefault; if (pid > 0) { var proc = Process.GetProcessById(pid); if (proc.ProcessName.Equals("CalculatorApp", StringComparison.OrdinalIgnoreCase) || proc.ProcessName.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase)) Add(f); } } catch { }
                }
            }
            catch { }
        }
        return roots;
    }

    private static bool IsApplicationFrame(SelectorWindow sw)
        => (sw.ProcessName?.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase) ?? false)
        || (sw.ClassName?.Equals("ApplicationFrameWindow", StringComparison.OrdinalIgnoreCase) ?? false);

    public AutomationElement? FindWindow(SelectorWindow sw, int timeoutMs = 3000)
    {
        AutomationElement? found = null;
        Retry.WhileTrue(() =>
        {
            foreach (var c in CandidateWindows())
            {
                try
                {
                    if (MatchesWindow(sw, c.Title, c.ProcessName, c.ClassName))
                    {
                        found = c.Element;
                        // Returning false ends Retry.WhileTrue. The first matching candidate wins,
                        // in CandidateWindows order.
                        return false;
                    }
                }
                catch { }
            }
            return true;
        }, TimeSpan.FromMilliseconds(timeoutMs), TimeSpan.FromMilliseconds(200));
        return found;
    }

    /// All top-level windows we can reach for matching: direct UIA children
    /// of the desktop plus every top-level HWND not already seen. Some packaged
    /// apps expose Win32 top-level windows that are not exposed as UIA direct
    /// children, so HWND enumeration is the broader fallback.
    private IEnumerable<WindowCandidate> CandidateWindows()
    {
        // De-duplica por HWND raiz — UM candidato por HWND, nunca por nome
        // (nomes podem repetir entre janelas distintas).
        var seenHwnds = new HashSet<nint>();
        var candidates = new List<WindowCandidate>();

        try
        {
            foreach (var w in _host.Automation.GetDesktop().FindAllChildren(cf => cf.ByControlType(ControlType.Window)))
            {
                try
                {
                    var rootHwnd = TopLevelWindows.RootHwndOf(w);
                    // The root HWND is recorded so the HWND enumeration below does not add the
                    // same window a second time.
                    if (rootHwnd != IntPtr.Zero) seenHwnds.Add(rootHwnd);
                    candidates.Add(new WindowCandidate(w, ResolveTitle(rootHwnd, w), ProcessNameOf(w), w.ClassName ?? ""));
                }
                catch { }
            }
        }
        catch { }

        // Toda janela de topo por HWND ainda não vista é candidata própria,
        // não apenas a vista da árvore UIA.
        foreach (var tw in TopLevelWindows.Enumerate())
        {
            if (!seenHwnds.Add(tw.Hwnd)) continue;
            var owner = TopLevelWindows.FromHwnd(_host, tw.Hwnd);
            if (owner is null) continue;
            // When the HWND has a blank title, the UIA name is used instead.
            var title = !string.IsNullOrWhiteSpace(tw.Title) ? tw.Title : SafeName(owner);
            candidates.Add(new WindowCandidate(owner, title, tw.ProcessName, tw.ClassName));
        }
        return candidates;
    }

    private static string ResolveTitle(nint hwnd, AutomationElement el)
    {
        var t = TopLevelWindows.TitleOfHwnd(hwnd);
        return string.IsNullOrWhiteSpace(t) ? SafeName(el) : t!;
    }

    private static string SafeName(AutomationElement el)
    {
        try { return el.Name ?? ""; } catch { return ""; }
    }

    private static string ProcessNameOf(AutomationElement el)
    {
        try { var pid = el.Properties.ProcessId.ValueOrDefault; if (pid > 0) return Process.GetProcessById(pid).ProcessName; } catch { }
        return "";
    }

    public AutomationElement? FindWindowByHandle(nint handle)
    {
        if (handle == IntPtr.Zero) return null;
        try { return _host.Automation.FromHandle(handle); } catch { return null; }
    }

    private sealed record WindowCandidate(AutomationElement Element, string Title, string ProcessName, string ClassName);

    public static bool MatchesWindow(SelectorWindow sw, string title, string processName, string className)
    {
        // Each selector field that is set must match; blank fields are ignored. The process name
        // must match in full, ignoring case.
        if (!string.IsNullOrWhiteSpace(sw.ProcessName) && !processName.Equals(sw.ProcessName, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(sw.Title))
        {
            // "*" is a wildcard and the whole title must match. "Note*" matches "Notepad" but not
            // "My Notepad". Without "*", a substring match is enough.
            if (sw.Title.Contains('*'))
            {
                var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(sw.Title).Replace("\\*", ".*") + "$";
                if (!System.Text.RegularExpressions.Regex.IsMatch(title, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
            }
            else if (!title.Contains(sw.Title, StringComparison.OrdinalIgnoreCase)) return false;
        }
        if (!string.IsNullOrWhiteSpace(sw.ClassName) && !string.Equals(className, sw.ClassName, StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    public static bool MatchesWindow(AutomationElement w, SelectorWindow sw)
        => MatchesWindow(sw, ResolveTitle(TopLevelWindows.RootHwndOf(w), w), ProcessNameOf(w), w.ClassName ?? "");

    private AutomationElement? FindInWindow(AutomationElement window, SelectorModel selector)
    {
        var t = selector.Target;

        // 1. stable automationId wins
        if (!string.IsNullOrWhiteSpace(t.AutomationId))
        {
            var byId = window.FindFirstDescendant(cf => cf.ByAutomationId(t.AutomationId));
            if (byId is not null)
                return byId;
        }

        // 2. target-specific search filtered by name/controlType
        //    name_match exact (default) or contains.
        if (!string.IsNullOrWhiteSpace(t.Name) || !string.IsNullOrWhiteSpace(t.ControlType) || !string.IsNullOrWhiteSpace(t.ClassName))
        {
            // MatchesTarget compares these fields; the AutomationId, already missed above, counts
            // only when it is the sole field.
            var matches = window.FindAllDescendants().Where(el => MatchesTarget(el, t)).ToList();
            if (matches.Count > 0)
            {
                // Index selects among the matches in document order. A null or out-of-range index
                // falls back to the first match.
                var idx = t.Index ?? 0;
                return idx >= 0 && idx < matches.Count ? matches[idx] : matches[0];
            }
        }

        // 3. anchor/relative: find the anchor, then descend for the match
        if (selector.Anchor is not null && !string.IsNullOrWhiteSpace(selector.Anchor.Name))
        {
            var anchor = window.FindAllDescendants().FirstOrDefault(el =>
            {
                try
                {
                    if (el.Name != selector.Anchor.Name) return false;
                    return string.IsNullOrWhiteSpace(selector.Anchor.ControlType)
                        || el.ControlType.ToString() == selector.Anchor.ControlType;
                }
                catch { return false; }
            });
            if (anchor is not null)
            {
                // The search runs over the anchor's siblings' subtrees through its parent, so the
                // anchor and target can sit side by side. It uses the window when the anchor has
                // no parent.
                foreach (var el in (anchor.Parent ?? window).FindAllDescendants())
                {
                    if (MatchesTarget(el, t)) return el;
                }
            }
        }

        return null;
    }

    internal static bool MatchesTarget(AutomationElement el, SelectorTarget t)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(t.AutomationId) && string.IsNullOrWhiteSpace(t.Name) && string.IsNullOrWhiteSpace(t.ControlType) && string.IsNullOrWhiteSpace(t.ClassName))
                return el.Properties.AutomationId.ValueOrDefault == t.AutomationId;
            if (!string.IsNullOrWhiteSpace(t.Name))
            {
                var name = el.Name ?? "";
                if (string.Equals(t.NameMatch, "contains", StringComparison.OrdinalIgnoreCase))
                {
                    // The contains mode compares normalized strings. Exact mode compares the raw
                    // name and is case-sensitive.
                    if (!NbsUi.Normalize(name).Contains(NbsUi.Normalize(t.Name))) return false;
                }
                else if (name != t.Name)
                    return false;
            }
            if (!string.IsNullOrWhiteSpace(t.ControlType) && el.ControlType.ToString() != t.ControlType)
                return false;
            if (!string.IsNullOrWhiteSpace(t.ClassName) && !string.Equals(el.ClassName, t.ClassName, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool OcrAvailable => _ocr.Available;

    /// <summary>
    /// Fallback envelope: strategies in declared order.
    /// Returns a screen point to click, or null when nothing matched.
    /// </summary>
    public Point? FindFallbackPoint(SelectorModel selector)
    {
        if (selector.Fallback is null || selector.Fallback.Length == 0)
            return null;

        var region = ResolveRegion(selector.Window);
        // The window region is captured once, and every strategy searches that same capture.
        using var screen = CaptureRegion(region);
        if (screen is null)
            return null;

        // Strategies are tried in declared order and the first hit wins. An entry without a
        // strategy, or one that throws, is skipped.
        foreach (var fb in selector.Fallback)
        {
            try
            {
                if (!fb.TryGetProperty("strategy", out var strategyEl))
                    continue;
                var strategy = strategyEl.GetString();

                if (strategy == "image" && fb.TryGetProperty("imageRef", out var imgRef))
                {
                    using var needle = LoadImage(imgRef.GetString());
                    if (needle is null) continue;
                    var match = ImageMatcher.Find(screen, needle);
                    if (match is not null)
                        return new Point(region.X + match.Value.X, region.Y + match.Value.Y);
                }
                else if (strategy == "ocr" && fb.TryGetProperty("text", out var textEl))
                {
                    var hit = FindTextCenter(screen, textEl.GetString() ?? "");
                    if (hit is not null)
                        return new Point(region.X + hit.Value.X, region.Y + hit.Value.Y);
                }
            }
            catch { }
        }
        return null;
    }

    public string OcrLanguage => _ocr.Language;

    /// <summary>OCR da região da janela inteira.</summary>
    public string OcrRegionText(SelectorWindow window)
        => ReadRegion(ResolveRegion(window), new OcrReadOptions { Purpose = "windowText", Padding = 0 }).Text;

    /// <summary>OCR of a window-relative region.</summary>
    public string OcrRegionText(SelectorWindow window, Rectangle relative)
        => OcrRegionText(window, relative, new OcrReadOptions { Purpose = "readField" }).Text;

    /// <summary>Full OCR read of a window-relative region.</summary>
    public OcrReadResult OcrRegionText(SelectorWindow window, Rectangle relative, OcrReadOptions options)
    {
        var region = ResolveRegion(window);
        return ReadRegion(new Rectangle(region.X + relative.X, region.Y + relative.Y, relative.Width, relative.Height), options);
    }

    public string OcrScreenRegionText(Rectangle abs)
        => ReadRegion(abs, new OcrReadOptions { Padding = 0 }).Text;

    /// <summary>
    /// Every OCR word in window-relative coordinates, in the same space as the
    /// drawn region (the up3 scale is undone before returning).
    ///
    /// Reads BOTH the normal rendering and its inverted twin at up3 and keeps
    /// the words of both passes: a single pass can return nothing on a dark
    /// header inside a light grid.
    /// </summary>
    public IReadOnlyList<OcrWord> OcrWordsInRegion(SelectorWindow window, Rectangle relative)
    {
        var region = ResolveRegion(window);
        var abs = new Rectangle(region.X + relative.X, region.Y + relative.Y, relative.Width, relative.Height);
        using var bmp = CaptureRegion(abs);
        if (bmp is null)
            return [];

        var acc = new List<OcrWord>();
        foreach (var name in new[] { "up3", "up3-inv" })
        {
            try
            {
                using var prepared = OcrPreprocess.Build(bmp, name);
                var words = _ocr.Recognize(prepared).Words;
                // The up3 variants are three times larger, so boxes are divided by 3 to return to
                // capture pixels. Words from both passes are kept, so the same word can appear
                // twice.
                foreach (var w in words)
                    acc.Add(new OcrWord(w.Text, w.X / 3.0, w.Y / 3.0,
                        w.Width / 3.0, w.Height / 3.0));
            }
            catch
            {
            }
        }
        return acc;
    }

    public string OcrScreenRegionTextInvertido(Rectangle abs)
        => ReadRegion(abs, new OcrReadOptions { Padding = 0, Invert = true }).Text;

    /// <summary>
    /// The single READER: reads preprocessing variants, picks the winner by a
    /// content measure, keeps a small raw PNG and records the read in the OCR trace.
    /// </summary>
    public OcrReadResult ReadRegion(Rectangle region, OcrReadOptions options)
    {
        var sw = Stopwatch.StartNew();
        // Expand the capture by the padding on every side.
        var abs = Rectangle.Inflate(region, options.Padding, options.Padding);
        var result = ReadRegionBody(abs, options);
        OcrTrace.Record(OcrTrace.FromResult(result, options, (int)sw.ElapsedMilliseconds));
        return result;
    }

    private OcrReadResult ReadRegionBody(Rectangle region, OcrReadOptions options)
    {
        using var bmp = CaptureRegion(region);
        if (bmp is null)
            return new OcrReadResult { Region = region };

        var acc = new List<OcrVariantRead>();
        // At 64x400 pixels or more the capture is read unscaled ("raw"). Smaller captures go
        // through the three-times upscale.
        bool hiResFace = bmp.Height >= 64 && bmp.Width >= 400;
        var normalName = hiResFace ? "raw" : "up3";
        var invName = hiResFace ? "raw-inv" : "up3-inv";

        string text;
        string winner;

        if (options.Invert)
        {
            text = Reconhecer(bmp, invName, acc);
            winner = invName;
        }
        else if (hiResFace)
        {
            text = Reconhecer(bmp, normalName, acc);
            winner = normalName;
        }
        else if (options.Profile == OcrProfile.Fast)
        {
            text = Reconhecer(bmp, normalName, acc);
            winner = normalName;

            // Inverter só quando há sinal de suspeita.
            if (Anomalias(text) > 0 || (!string.IsNullOrWhiteSpace(options.Expected) && OcrMatch.OcrSimilarity(text, options.Expected!) < 0.85))
            {
                Reconhecer(bmp, invName, acc);
                var escolhida = EscolherLeitura(acc, options.Expected);
                text = escolhida.Text;
                winner = escolhida.Winner;
            }
        }
        else
        {
            foreach (var name in new[] { "cell-up3", normalName, "cell-up3-inv", invName })
                Reconhecer(bmp, name, acc);
            var escolhida = EscolherLeitura(acc, options.Expected);
            text = escolhida.Text;
            winner = escolhida.Winner;
        }

        // Any profile that ends with blank text gets one more inverted pass. This is skipped when
        // Invert was asked for, because that pass was already the inverted one.
        if (string.IsNullOrWhiteSpace(text) && !options.Invert)
        {
            text = Reconhecer(bmp, invName, acc);
            winner = invName;
        }

        return new OcrReadResult { Text = text, Winner = winner, Variants = acc, RawPng = ToPng(bmp), Region = region };
    }

    /// <summary>
    /// Escolha da melhor leitura entre variantes. Com expected: via
    /// OcrMatch.OcrSimilarity. Sem: a candidata "cell-*" manda sobre a variante
    /// crua correspondente, salvo quando a crua a reproduz com mais texto; depois
    /// pontua por Anomalias.
    /// </summary>
    public static (string Text, string Winner) EscolherLeitura(List<OcrVariantRead> variants, string? expected)
    {
        // Reads that are only whitespace are ignored. When none remain, the result is empty text
        // under the first variant's name, or "" when there were no variants at all.
        var resultados = variants.Where(v => !string.IsNullOrWhiteSpace(v.Text)).Select(v => (v.Name, Text: v.Text.Trim())).ToList();
        if (resultados.Count == 0)
            return ("", variants.Count > 0 ? variants[0].Name : "");

        if (!string.IsNullOrWhiteSpace(expected))
        {
            var melhor = resultados.OrderByDescending(c => OcrMatch.OcrSimilarity(c.Text, expected!)).First();
            return (melhor.Text, melhor.Name);
        }

        // Medida determinística sem expected: a candidata "cell-*" manda se a
        // variante crua não a reproduz com MAIS texto (ela pode cortar - e.g. perde o
        // digito da frente); nesse caso a crua fica e a "cell-*" sai.
        var descartadas = new HashSet<string>();
        // A "cell-X" read competes with its plain "X" twin. If cell is shorter and contained in,
        // or at least 0.80 similar to, the plain read, cell is taken as truncated and dropped. If
        // the two differ in any other way, the plain read is dropped. Example: cell "234" against
        // plain "1234" drops the cell read "234".
        foreach (var cand in resultados.Where(c => c.Name.StartsWith("cell-", StringComparison.Ordinal)))
        {
            var cruName = cand.Name["cell-".Length..];
            var cru = resultados.FirstOrDefault(c => c.Name == cruName);
            if (cru.Name is null) continue;   // sem variante de paridade crua para comparar
            var candCanon = OcrMatch.Canon(cand.Text);
            var cruCanon = OcrMatch.Canon(cru.Text);
            bool truncada = candCanon.Length < cruCanon.Length
                && (cruCanon.Contains(candCanon, StringComparison.Ordinal) || OcrMatch.CharSimilarity(candCanon, cruCanon) >= 0.80);
            if (truncada) descartadas.Add(cand.Name);
            else if (candCanon != cruCanon) descartadas.Add(cruName);
        }
        var elegiveis = resultados.Where(c => !descartadas.Contains(c.Name)).ToList();
        // If every read was discarded, all non-empty reads compete again, so a winner always
        // exists once any text was read.
        if (elegiveis.Count == 0) elegiveis = resultados;

        // menos marcas de OCR partido (glifos que parecem palavras dentro de palavra) primeiro;
        // empate: a mais cheia (preserva um dígito inicial real); empate: variante mais barata.
        var winner = elegiveis
            .Select((c, i) => (c, i, a: Anomalias(c.Text)))
            .OrderBy(x => x.a)
            .ThenByDescending(x => x.c.Text.Length)
            .ThenBy(x => x.i)
            .First().c;
        return (winner.Text, winner.Name);
    }

    /// <summary>
    /// Mede marcas claras de OCR partido (glifos que parecem palavras dentro de
    /// palavra, p.ex. "remUH{eração", "acnQos", "17. Pixoes").
    /// </summary>
    public static int Anomalias(string s)
    {
        int n = 0;
        foreach (var tok in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A token with at least two capitals, some lowercase and no more lowercase than
            // capitals scores one per lowercase letter. "UH{" inside a word is an example. Any
            // token mixing digits and letters also scores one.
            int up = tok.Count(char.IsUpper), lo = tok.Count(char.IsLower);
            if (up >= 2 && lo > 0 && up >= lo) n += lo;
            if (tok.Any(char.IsDigit) && tok.Any(char.IsLetter)) n++;
        }
        // A digit, then a space, then a letter counts as a split read. "17. Pixoes" does not count
        // here because '.' follows the digit.
        for (int i = 1; i < s.Length - 1; i++)
            if (s[i] == ' ' && char.IsDigit(s[i - 1]) && char.IsLetterOrDigit(s[i + 1]) && !char.IsDigit(s[i + 1])) n++;
        // Every symbol outside the allowed punctuation set adds one, so "{" in "remUH{eração"
        // counts.
        n += s.Count(ch => !char.IsLetterOrDigit(ch) && !" ,./-:()%&\"+*".Contains(ch));
        return n;
    }

    private string Reconhecer(Bitmap bmp, string name, List<OcrVariantRead> acc)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var prepared = OcrPreprocess.Build(bmp, name);
            var text = _ocr.Recognize(prepared).Text ?? "";
            acc.Add(new OcrVariantRead(name, text, (int)sw.ElapsedMilliseconds));
            return text;
        }
        catch
        {
            acc.Add(new OcrVariantRead(name, "", (int)sw.ElapsedMilliseconds));
            return "";
        }
    }

    /// <summary>Evidence thumbnail: small PNG, null for large captures.</summary>
    private static byte[]? ToPng(Bitmap bmp)
    {
        // Thumbnails are only kept up to 120,000 pixels, for example 400x300. The long cast stops
        // the product from overflowing.
        if ((long)bmp.Width * bmp.Height > 120_000)
            return null;
        try
        {
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Center of a text match, honoring real word boxes.</summary>
    private Point? FindTextCenter(Bitmap bmp, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var words = _ocr.Recognize(bmp).Words;
        var needle = text.Trim();

        // single-word match first (real geometry, not pixel search)
        foreach (var w in words)
        {
            // A single word containing the needle returns its box center. Containment means "OK"
            // also matches "OKAY".
            if (w.Text.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return new Point((int)(w.X + w.Width / 2), (int)(w.Y + w.Height / 2));
        }

        // multi-word needle: consecutive words on the same line
        if (!needle.Contains(' ')) return null;
        var compressed = needle.Replace(" ", "");
        for (int i = 0; i < words.Count; i++)
        {
            double lineY = words[i].Y;
            // Words with no height get a 12-pixel line tolerance.
            double lineH = words[i].Height <= 0 ? 12 : words[i].Height;

            // grow the run rightwards until it matches or the line ends
            var run = "";
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = 0, y1 = 0;
            // A run is at most 8 words long and stops at the first word more than one line height
            // away from the first word's top.
            for (int j = i; j < words.Count && j < i + 8; j++)
            {
                var w = words[j];
                if (Math.Abs(w.Y - lineY) > lineH) break; // a different line
                run += w.Text;
                x0 = Math.Min(x0, w.X); y0 = Math.Min(y0, w.Y);
                x1 = Math.Max(x1, w.X + w.Width); y1 = Math.Max(y1, w.Y + w.Height);
                if (run.Replace(" ", "").Contains(compressed, StringComparison.OrdinalIgnoreCase))
                    return new Point((int)((x0 + x1) / 2), (int)((y0 + y1) / 2));
            }
        }
        return null;
    }

    private Rectangle ResolveRegion(SelectorWindow window)
    {
        try
        {
            var w = FindWindow(window, 2000);
            if (w is not null)
            {
                var r = w.BoundingRectangle;
                if (r.Width > 0 && r.Height > 0)
                    return r;
            }
        }
        catch { }
        // When the window cannot be found or has no size, the primary screen is used. Relative
        // regions are then offset from the screen origin.
        return System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
    }

    private static Bitmap? CaptureRegion(Rectangle region)
    {
        Bitmap? bmp = null;
        try
        {
            // An empty or negative size returns null instead of throwing.
            if (region.Width <= 0 || region.Height <= 0)
                return null;
            bmp = new Bitmap(region.Width, region.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(region.X, region.Y, 0, 0, region.Size);
            return bmp;
        }
        catch
        {
            bmp?.Dispose();
            return null;
        }
    }

    /// <summary>imageRef: file path or base64.</summary>
    private static Bitmap? LoadImage(string? imageRef)
    {
        if (string.IsNullOrWhiteSpace(imageRef))
            return null;
        try
        {
            if (File.Exists(imageRef))
                return new Bitmap(imageRef);

            var b64 = imageRef;
            var comma = b64.IndexOf(',');
            // A data URI prefix is stripped up to the first comma. Anything that is not an
            // existing file path is decoded as plain base64.
            if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                b64 = b64[(comma + 1)..];
            var bytes = Convert.FromBase64String(b64);
            // GDI+ reads the stream for the Bitmap's whole lifetime, so it is left open. Callers
            // dispose the Bitmap.
            return new Bitmap(new MemoryStream(bytes));
        }
        catch
        {
            return null;
        }
    }
}
