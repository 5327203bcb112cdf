using System.Drawing;
using System.Drawing.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Uma palavra reconhecida pelo OCR, com a geometria da caixa</summary>
public sealed record OcrWord(string Text, double X, double Y, double Width, double Height);

/// <summary>Resultado do reconhecimento: texto completo e palavras com geometria</summary>
public sealed class OcrOutcome
{
    public string Text { get; init; } = "";
    public IReadOnlyList<OcrWord> Words { get; init; } = Array.Empty<OcrWord>();
}

/// <summary>
/// OCR nativo do Windows (Windows.Media.Ocr — o mesmo motor do Snipping Tool). Sem NuGet extra nem
/// dependência de nuvem: o motor vem da instalação do idioma no Windows (Windows 11 já costuma ter
/// pt-BR/en-US). Consome bitmaps System.Drawing (capturas do sidecar) convertendo para SoftwareBitmap.
/// </summary>
public sealed class OcrService
{
    /// <summary>
    /// Stays null when no language yields an engine; every public member checks this and degrades
    /// instead of throwing.
    /// </summary>
    private readonly OcrEngine? _engine;

    public OcrService()
    {
        // Any WinRT failure during setup leaves the service unavailable rather than failing
        // construction.
        try
        {
            // padrão: os idiomas do perfil do usuário (Windows 11 instala o do Windows — tipicamente pt-BR)
            _engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (_engine == null)
            {
                // Tried in this order, and the first tag that is supported and creates an engine
                // wins, so the order sets the preference.
                foreach (var tag in new[] { "pt-BR", "pt", "en-US", "en" })
                {
                    try
                    {
                        var lang = new Language(tag);
                        if (!OcrEngine.IsLanguageSupported(lang)) continue;
                        _engine = OcrEngine.TryCreateFromLanguage(lang);
                        if (_engine != null) break;
                    }
                    catch { /* idioma indisponível */ }
                }
            }
        }
        catch { _engine = null; }
    }

    /// <summary>True se há um motor de OCR disponível (idioma instalado no Windows)</summary>
    public bool Available => _engine != null;

    /// <summary>Tag do idioma efetivamente usado (diagnóstico)</summary>
    public string? Language
    {
        get
        {
            // Reading the recognizer language can throw; diagnostics then get null.
            try { return _engine?.RecognizerLanguage?.LanguageTag; }
            catch { return null; }
        }
    }

    /// <summary>Reconhece o texto e as palavras de um bitmap (PNG do sidecar). Falha => outcome vazio.</summary>
    public OcrOutcome Recognize(Bitmap bmp)
    {
        if (_engine == null) return new OcrOutcome();
        try
        {
            var sb = ToSoftwareBitmap(bmp);
            // Blocks the calling thread until recognition ends; callers are synchronous.
            var result = _engine.RecognizeAsync(sb).GetAwaiter().GetResult();
            var words = new List<OcrWord>();
            // coordenadas do Windows.Media.Ocr são relativas ao bitmap reconhecido; como passamos o bitmap já
            // recortado na região, voltam relativas à região.
            foreach (var line in result.Lines)
                foreach (var w in line.Words)
                    words.Add(new OcrWord(w.Text, w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height));
            // A null text becomes "", so callers never see null. Words keep line order, then word
            // order inside each line.
            return new OcrOutcome { Text = result.Text ?? "", Words = words };
        }
        catch { return new OcrOutcome(); }
    }

    /// <summary>Bitmap System.Drawing → SoftwareBitmap BGRA8 premultiplied (formato do OCR)</summary>
    private static SoftwareBitmap ToSoftwareBitmap(Bitmap bmp)
    {
        // PNG em memória → BitmapDecoder → SoftwareBitmap (decode oficial, lida com todos os pixel formats)
        byte[] png;
        using (var ms = new MemoryStream())
        {
            // Re-encoding as PNG lets BitmapDecoder handle whatever pixel format the source bitmap
            // had.
            bmp.Save(ms, ImageFormat.Png);
            png = ms.ToArray();
        }
        var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(png);
            writer.StoreAsync().GetAwaiter().GetResult();
            writer.FlushAsync().GetAwaiter().GetResult();
            // Detaching keeps the stream open when the writer is disposed; otherwise disposing the
            // writer would close it before decoding.
            writer.DetachStream();
        }
        // Writing leaves the position at the end; the decoder must start at byte 0.
        stream.Seek(0);
        var decoder = BitmapDecoder.CreateAsync(stream).GetAwaiter().GetResult();
        var sb = decoder.GetSoftwareBitmapAsync().GetAwaiter().GetResult();
        // Anything not BGRA8, or BGRA8 with straight alpha, is converted to BGRA8 premultiplied;
        // BGRA8 with premultiplied or ignored alpha passes as is.
        if (sb.BitmapPixelFormat != BitmapPixelFormat.Bgra8 || sb.BitmapAlphaMode == BitmapAlphaMode.Straight)
            sb = SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        return sb;
    }
}
