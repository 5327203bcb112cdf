// Stand-in for Windows.Media.Ocr, the Windows OCR engine that OcrService calls. Recognition is
// handed to the tesseract command (Debian: tesseract-ocr, tesseract-ocr-por) and its TSV output
// is read back into lines and words with their boxes. Language tags map pt → por, en → eng.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect box)
        {
            Text = text;
            BoundingRect = box;
        }

        public string Text { get; }
        public Rect BoundingRect { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;

        public IReadOnlyList<OcrWord> Words { get; }
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

        public IReadOnlyList<OcrLine> Lines { get; }
        public string Text => string.Join(" ", Lines.Select(l => l.Text));
    }

    public sealed class OcrEngine
    {
        private static readonly Lazy<HashSet<string>> Installed = new(ListInstalledLanguages);

        private readonly string _tesseractLanguage;

        private OcrEngine(Language language, string tesseractLanguage)
        {
            RecognizerLanguage = language;
            _tesseractLanguage = tesseractLanguage;
        }

        public Language RecognizerLanguage { get; }

        /// <summary>The user's UI language, when tesseract has data for it; otherwise null.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            // Windows tries each language in the user profile's language list in turn, but this
            // stub looks only at CurrentUICulture, so a supported language further down that list
            // never yields an engine here.
            var tag = CultureInfo.CurrentUICulture.Name;
            return string.IsNullOrEmpty(tag) ? null : TryCreateFromLanguage(new Language(tag));
        }

        /// <summary>
        /// Only tags whose primary subtag is pt or en can be supported in this stub, and only when
        /// tesseract lists por or eng; Windows instead checks whichever OCR language packs are
        /// installed on the device.
        /// </summary>
        public static bool IsLanguageSupported(Language language) =>
            TesseractCode(language.LanguageTag) is { } code && Installed.Value.Contains(code);

        public static OcrEngine? TryCreateFromLanguage(Language language) =>
            IsLanguageSupported(language) ? new OcrEngine(language, TesseractCode(language.LanguageTag)!) : null;

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() => Recognize(bitmap.Png));

        private static string? TesseractCode(string tag) =>
            tag.Split('-')[0].ToLowerInvariant() switch
            {
                "pt" => "por",
                "en" => "eng",
                _ => null,
            };

        private OcrResult Recognize(byte[] png)
        {
            var file = Path.Combine(Path.GetTempPath(), "rpa-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, png);
            try
            {
                var tsv = Run($"\"{file}\" stdout -l {_tesseractLanguage} --dpi 96 tsv");
                return ParseTsv(tsv);
            }
            finally
            {
                try { File.Delete(file); } catch { }
            }
        }

        /// <summary>
        /// Word rows (level 5) grouped by page, block, paragraph and line, in the order tesseract
        /// wrote them.
        /// </summary>
        internal static OcrResult ParseTsv(string tsv)
        {
            var lines = new List<OcrLine>();
            var words = new List<OcrWord>();
            string? lineKey = null;
            foreach (var row in tsv.Split('\n'))
            {
                var f = row.TrimEnd('\r').Split('\t');
                if (f.Length < 12 || f[0] != "5") continue;
                var text = f[11].Trim();
                if (text.Length == 0) continue;
                var key = $"{f[1]}.{f[2]}.{f[3]}.{f[4]}";
                if (key != lineKey && words.Count > 0)
                {
                    lines.Add(new OcrLine(words));
                    words = new List<OcrWord>();
                }
                lineKey = key;
                words.Add(new OcrWord(text, new Rect(Num(f[6]), Num(f[7]), Num(f[8]), Num(f[9]))));
            }
            if (words.Count > 0) lines.Add(new OcrLine(words));
            return new OcrResult(lines);
        }

        private static double Num(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        private static HashSet<string> ListInstalledLanguages()
        {
            try
            {
                // The first line is a header ("List of available languages ..."); the rest are codes.
                return new HashSet<string>(Run("--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0));
            }
            catch { return new HashSet<string>(); }
        }

        private static string Run(string arguments)
        {
            var psi = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + err.Result.Trim());
            return output;
        }
    }
}
