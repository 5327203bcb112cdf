/*
 * Builds synthetic bitmaps and checks ImageMatcher.Find and OcrPreprocess.Build against known
 * pixels. The matcher test paints a cluttered haystack and cuts a needle out of it, then expects
 * the needle's centre back; a look-alike crop and a swapped call must both give null. The
 * preprocessing theory samples one source pixel per check to test scaling, inversion and border
 * removal for each variant.
 */
using System.Drawing;
using System.Drawing.Imaging;
using RpaStudio.Sidecar.Engine;

namespace RpaStudio.Sidecar.Tests;

public class ImagingTests
{
    [Fact]
    public void ImageMatcherFindsACutOutNeedleAndNotAnAbsentOne()
    {
        using var hay = new Bitmap(1280, 1024, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(hay))
        using (var font = new Font(FontFamily.GenericSansSerif, 11))
        {
            g.Clear(Color.White);
            // The fixed seed keeps the clutter the same on every run, so the expected point cannot
            // drift.
            var rnd = new Random(7);
            for (var i = 0; i < 60; i++)
                g.FillRectangle(new SolidBrush(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256))), rnd.Next(1200), rnd.Next(980), 20 + rnd.Next(60), 10 + rnd.Next(30));
            for (var i = 0; i < 40; i++)
                g.DrawString($"Salvar {i}", font, Brushes.Black, rnd.Next(1180), rnd.Next(1000));
            g.DrawString("Confirmar", font, Brushes.Black, 701, 513);
        }
        using var needle = hay.Clone(new Rectangle(698, 511, 80, 22), PixelFormat.Format32bppArgb);
        using var absent = new Bitmap(80, 22, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(absent))
        using (var font = new Font(FontFamily.GenericSansSerif, 11))
        {
            g.Clear(Color.White);
            g.DrawString("Cancelar", font, Brushes.Black, 3, 2);
        }

        // The needle spans x 698..777 and y 511..532, so its centre is 698+80/2=738 and
        // 511+22/2=522.
        Assert.Equal(new Point(738, 522), ImageMatcher.Find(hay, needle));
        Assert.Null(ImageMatcher.Find(hay, absent));
        // A needle larger than the haystack can't fit anywhere.
        Assert.Null(ImageMatcher.Find(needle, hay));
    }

    [Theory]
    [InlineData("raw", 1, true, false, true)]
    [InlineData("raw-inv", 1, false, true, false)]
    [InlineData("up3", 3, true, false, true)]
    [InlineData("up3-inv", 3, false, true, false)]
    [InlineData("cell-up3", 3, false, false, true)]      // the grid lines of the border are gone
    [InlineData("cell-up3-inv", 3, true, true, false)]
    public void OcrPreprocessScalesInvertsAndClearsCellBorders(string variant, int scale, bool edgeDark, bool bgDark, bool textDark)
    {
        // A 30x12 white cell with a one-pixel dark grid line around it and a dark block for the text.
        using var src = new Bitmap(30, 12, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(src))
        {
            g.Clear(Color.White);
            g.DrawRectangle(Pens.DimGray, 0, 0, 29, 11);
            g.FillRectangle(Brushes.Black, 10, 4, 8, 4);
        }
        using var bmp = OcrPreprocess.Build(src, variant);
        // Samples the middle of the block that one source pixel becomes: at scale 3, source (0,5)
        // reads output (1,16); at scale 1 it reads the pixel itself.
        bool Dark(int x, int y) => bmp.GetPixel(x * scale + scale / 2, y * scale + scale / 2).GetBrightness() < 0.5;
        Assert.Equal(new Size(30 * scale, 12 * scale), bmp.Size);
        // (0,5) lies on the left grid line and (15,11) on the bottom one, and both must agree for
        // the border to count as dark.
        Assert.Equal(edgeDark, Dark(0, 5) && Dark(15, 11));
        Assert.Equal(bgDark, Dark(4, 5));
        Assert.Equal(textDark, Dark(14, 6));
    }

    [Fact]
    public void OcrPreprocessRefusesAnUnknownVariant()
    {
        using var src = new Bitmap(30, 12, PixelFormat.Format32bppArgb);
        Assert.Throws<ArgumentException>(() => OcrPreprocess.Build(src, "up4"));
    }
}
