using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Registro de uma leitura por OCR, para o relatório técnico.
/// O ROI PNG raw fica aqui in-run e não é serializado. O dump opcional em disco
/// (variável de ambiente RPA_OCR_DUMP_DIR) é a exceção explícita de diagnóstico:
/// só existe sob opt-in de ambiente.</summary>
public sealed class OcrReadRecord
{
    public string Purpose { get; set; } = "";
    public string Source  { get; set; } = "ocr";

    public string? Expected { get; set; }
    public string  Region { get; set; } = "";
    public string  Text { get; set; } = "";
    public string  Winner { get; set; } = "";
    public List<OcrVariantRead> Variants { get; set; } = new();
    public double? Score  { get; set; }
    public string? Decision { get; set; }
    public string? RoiRef { get; set; }
    public int     Ms { get; set; }
    public bool    Sensitive { get; set; }

    [JsonIgnore] public byte[]? RawPng { get; set; }
}

/// <summary>Trilha de leituras do OCR por passo: o executor abre o escopo em volta do comando
/// (Begin), cada leitura é registrada via Record, e o escopo é colhido no fim (End).</summary>
public static class OcrTrace
{
    /// <summary>
    /// Read once at type initialization. The directory is created up front, and if that fails the
    /// dump stays off.
    /// </summary>
    public static string? DumpDir { get; set; } = LerDumpDirDoAmbiente();

    private static string? LerDumpDirDoAmbiente()
    {
        var dir = Environment.GetEnvironmentVariable("RPA_OCR_DUMP_DIR");
        if (string.IsNullOrWhiteSpace(dir)) return null;
        try { Directory.CreateDirectory(dir); return dir; }
        catch { return null; }
    }

    /// <summary>
    /// Begin, End, Record and Annotate all take this lock, so the stack and its lists are only
    /// touched under it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Nested scopes: an inner Begin pushes on top, and Record and Annotate always target the top.
    /// </summary>
    private static readonly Stack<(string? StepId, List<OcrReadRecord> Reads)> Pilha = new();
    /// <summary>
    /// Shared by all scopes so dump names get a unique increasing prefix: 7 → "0007", 12345 →
    /// "12345".
    /// </summary>
    private static int _seq;

    public static void Begin(string? stepId)
    {
        lock (Gate) Pilha.Push((stepId, new List<OcrReadRecord>()));
    }

    /// <summary>Fecha o escopo mais recente e devolve o que foi lido (null = nada registrado)</summary>
    public static List<OcrReadRecord>? End()
    {
        lock (Gate)
        {
            // End without a matching Begin returns null instead of throwing.
            if (Pilha.Count == 0) return null;
            var (_, reads) = Pilha.Pop();
            // An empty scope is reported as null, the same as no scope.
            return reads.Count == 0 ? null : reads;
        }
    }

    private const string MascaraSensivel = "«oculto»";

    /// <summary>Registra uma leitura no escopo mais recente (mascarando campo sensível)</summary>
    public static void Record(OcrReadRecord rec)
    {
        lock (Gate)
        {
            // A read outside any scope is still dumped under step "-", but it is kept in no list.
            var stepId = Pilha.Count > 0 ? Pilha.Peek().StepId : "-";
            // Masking runs before Dump and before the record is stored, so neither the disk files
            // nor the collected list hold the sensitive text or image.
            if (rec.Sensitive)
            {
                rec.Text = MascaraSensivel;
                // A null Expected stays null, so the report still shows whether a value was
                // expected.
                rec.Expected = rec.Expected == null ? null : MascaraSensivel;
                rec.Variants = rec.Variants.Select(v => v with { Text = MascaraSensivel }).ToList();
                rec.RawPng = null;
            }
            Dump(stepId, rec);
            if (Pilha.Count > 0) Pilha.Peek().Reads.Add(rec);
        }
    }

    /// <summary>Atualiza a leitura mais recente do escopo com score/decisão.</summary>
    public static void Annotate(double? score, string? decision, string? expected = null)
    {
        lock (Gate)
        {
            if (Pilha.Count == 0) return;
            var reads = Pilha.Peek().Reads;
            if (reads.Count == 0) return;
            // Only the last read of the top scope is annotated.
            var rec = reads[^1];
            rec.Score = score;
            rec.Decision = decision;
            if (expected != null && !rec.Sensitive) rec.Expected = expected;
            // RoiRef is set only when a PNG was dumped; then the JSON beside it is rewritten with
            // score and decision. Reads dumped without a PNG keep their first JSON.
            if (rec.RoiRef != null)
                EscreverJson(rec, Path.ChangeExtension(rec.RoiRef, ".json"), Pilha.Peek().StepId);
        }
    }

    /// <summary>
    /// Decision starts as "read" if the screen was captured, "fail" otherwise; Annotate can replace
    /// it later.
    /// </summary>
    public static OcrReadRecord FromResult(OcrReadResult r, OcrReadOptions o, int ms) => new()
    {
        Purpose = o.Purpose, Source = "ocr",
        Region = $"{r.Region.X},{r.Region.Y},{r.Region.Width},{r.Region.Height}",
        Text = r.Text, Winner = r.Winner,
        Variants = r.Variants.ToList(),
        Expected = o.Expected,
        Decision = r.Captured ? "read" : "fail",
        Ms = ms, Sensitive = o.Sensitive, RawPng = r.RawPng
    };

    private static void Dump(string? stepId, OcrReadRecord rec)
    {
        var dir = DumpDir;
        if (dir == null) return;
        try
        {
            var n = Interlocked.Increment(ref _seq);
            // Example: sequence 7, step "login 1", purpose "cpf" → "0007_login_1_cpf".
            var baseName = $"{n:0000}_{Sanitize(stepId)}_{Sanitize(rec.Purpose)}";
            var path = Path.Combine(dir, baseName + ".png");
            if (rec.RawPng != null && !rec.Sensitive)
            {
                File.WriteAllBytes(path, rec.RawPng);
                rec.RoiRef = path;
            }
            EscreverJson(rec, Path.Combine(dir, baseName + ".json"), stepId);
        }
        catch { /* dump de diagnóstico nunca derruba a execução */ }
    }

    private static void EscreverJson(OcrReadRecord rec, string path, string? stepId)
    {
        try
        {
            // This anonymous shape is the JSON layout. RawPng is never in it, and roi holds only
            // the file name, relative to the dump folder.
            var o = new
            {
                stepId, rec.Purpose, rec.Source, rec.Region, rec.Text, rec.Winner,
                rec.Variants, rec.Expected, rec.Score, rec.Decision, rec.Ms, rec.Sensitive,
                roi = rec.RoiRef is null ? null : Path.GetFileName(rec.RoiRef)
            };
            File.WriteAllText(path, JsonSerializer.Serialize(o, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                // nomes de variáveis podem chegar em pt-BR acentuado
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
        }
        catch { /* dump de diagnóstico nunca derruba a execução */ }
    }

    private static string Sanitize(string? s)
    {
        // Keeps letters, digits and '-', turns everything else into '_', then cuts to 40 chars;
        // null gives "". E.g. "a.b c" → "a_b_c".
        var t = new string((s ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
        return t.Length > 40 ? t.Substring(0, 40) : t;
    }
}
