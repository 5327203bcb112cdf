/*
 * Checks the geometry and OCR-choice rules. GridGeometry explains why a cell or window falls off
 * the screen and how far to shift the first grid row. ElementLocator picks one read among the OCR
 * variants and counts the marks of a broken read. OcrTrace records a session's reads and masks the
 * sensitive ones. The helpers return null or zero when nothing is wrong, so the cases pin down
 * both the message and the silent path.
 */
using System.Drawing;
using RpaStudio.Sidecar.Engine;

namespace RpaStudio.Sidecar.Tests;

public class OcrRuleTests
{
    [Theory]
    [InlineData(1100, null)]
    [InlineData(990, "a célula cai fora da janela (1000,0 até 1600,400)")]
    [InlineData(1250, "a célula cai fora da tela da sessão (1280x1024) — a janela não coube na tela")]
    public void MotivoForaDaTelaChecksWindowThenScreen(int x, string? expected)
        => Assert.Equal(expected, GridGeometry.MotivoForaDaTela(new Rectangle(x, 10, 50, 20),
            new Rectangle(1000, 0, 600, 400), new Rectangle(0, 0, 1280, 1024)));

    [Theory]
    [InlineData("", 20, 60, 0)]
    [InlineData("x:37.6", 20, 60, 35)]
    [InlineData("a:10|x:37.6|x:50", 20, 60, 35)]   // the topmost matching word, not the topmost word
    [InlineData("b:50|a:37.6", 20, 60, 35)]        // no match: the topmost word
    [InlineData("x:12.9", 20, 60, 0)]              // up to half a cell
    [InlineData("x:37.6", 20, 54, 0)]              // the shifted row would not fit
    public void DeslocamentoDaLinha1(string words, int cell, int depth, int expected)
    {
        // Each word is "text:y", and y is parsed with the invariant culture so that "37.6" reads
        // the same under any locale.
        var list = words.Split(['|'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => (w.Split(':')[0], double.Parse(w.Split(':')[1], System.Globalization.CultureInfo.InvariantCulture)));
        Assert.Equal(expected, GridGeometry.DeslocamentoDaLinha1(list, t => t == "x", cell, depth));
    }

    [Theory]
    [InlineData(0, 0, 1280, 984, null, null)]
    [InlineData(100, 100, 1300, 1000, "passa 120 px da borda direita; passa 116 px da borda inferior", "começa antes")]
    [InlineData(-5, 0, 100, 100, "começa antes do canto da tela", "passa")]
    public void MotivoNaoCabeNamesEachOverflow(int x, int y, int w, int h, string? has, string? hasNot)
    {
        var motivo = GridGeometry.MotivoNaoCabe(new Rectangle(x, y, w, h), new Rectangle(0, 0, 1280, 984));
        if (has is null) { Assert.Null(motivo); return; }
        Assert.Contains(has, motivo);
        Assert.DoesNotContain(hasNot!, motivo);
    }

    [Theory]
    [InlineData("", null, "", "")]
    [InlineData("up3= |up3-inv=", null, "up3", "")]
    [InlineData("cell-up3=1284|up3=1234", "1234", "up3", "1234")]
    [InlineData("cell-up3=234|up3=1234", null, "up3", "1234")]           // cell is the truncated-looking twin: cell dropped
    [InlineData("cell-up3=ABCD|up3=1234", null, "cell-up3", "ABCD")]     // otherwise different: plain dropped
    [InlineData("cell-up3=Total|up3=total", null, "cell-up3", "Total")]  // same canon: the first wins the tie
    [InlineData("up3=remUH{eração|up3-inv=remuneração", null, "up3-inv", "remuneração")]
    [InlineData("up3=234|up3-inv= 1234 ", null, "up3-inv", "1234")]       // fuller read wins a tie
    public void EscolherLeitura(string variants, string? expected, string winner, string text)
    {
        // Each entry is "name=text"; the call returns the chosen text, trimmed, together with the
        // winning variant's name.
        var list = variants.Split(['|'], StringSplitOptions.RemoveEmptyEntries)
            .Select(v => new OcrVariantRead(v.Split('=')[0], v.Split('=')[1], 1)).ToList();
        Assert.Equal((text, winner), ElementLocator.EscolherLeitura(list, expected));
    }

    [Theory]
    [InlineData("Pedido aprovado", 0)]
    [InlineData("remUH{eração", 1)]
    [InlineData("ABc", 1)]
    [InlineData("A1", 1)]
    [InlineData("17. Pixoes", 0)]
    [InlineData("17 Pixoes", 1)]
    [InlineData("CPFe 12 a", 2)]
    [InlineData("Total: R$ 10,00", 1)]
    public void AnomaliasCountsBrokenReadMarks(string s, int expected) => Assert.Equal(expected, ElementLocator.Anomalias(s));

    [Fact]
    public void OcrTraceMasksSensitiveReads()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ocr-trace-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // DumpDir is static, so the old value is kept here and put back in finally, and the temp
        // folder is removed there too.
        var before = OcrTrace.DumpDir;
        OcrTrace.DumpDir = dir;
        try
        {
            var result = new OcrReadResult
            {
                Text = "segredo", Winner = "up3", RawPng = [1, 2, 3], Region = new Rectangle(1, 2, 3, 4),
                Variants = [new OcrVariantRead("up3", "segredo", 5), new OcrVariantRead("up3-inv", "segred0", 5)],
            };
            OcrTrace.Begin("s1");
            OcrTrace.Record(OcrTrace.FromResult(result, new OcrReadOptions { Purpose = "senha", Expected = "segredo", Sensitive = true }, 7));
            OcrTrace.Record(OcrTrace.FromResult(result, new OcrReadOptions { Purpose = "nome" }, 7));
            // End hands back the session's reads, and a second End with no Begin in between gives
            // null.
            var reads = OcrTrace.End()!;
            Assert.Null(OcrTrace.End());

            Assert.Equal(2, reads.Count);
            var s = reads[0];
            // A sensitive read has its text, its expected value and every variant's text masked,
            // and it keeps no image.
            Assert.Equal(("«oculto»", "«oculto»"), (s.Text, s.Expected));
            Assert.All(s.Variants, v => Assert.Equal("«oculto»", v.Text));
            Assert.Null(s.RawPng);
            Assert.Equal(("segredo", (string?)null), (reads[1].Text, reads[1].Expected));
            Assert.NotNull(reads[1].RawPng);
            // On disk only the plain read leaves its image, and no file holds the secret of the other.
            Assert.Single(Directory.GetFiles(dir, "*.png"));
            var senha = Directory.GetFiles(dir, "*senha.json").Single();
            Assert.DoesNotContain("segred", File.ReadAllText(senha));
        }
        finally
        {
            OcrTrace.DumpDir = before;
            Directory.Delete(dir, true);
        }
    }
}
