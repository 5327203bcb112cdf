using System.Drawing;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Busca de uma imagem (needle) dentro de uma captura (haystack), em tons de cinza.</summary>
public static class ImageMatcher
{
    /// <summary>
    /// Maximum mean difference, as a fraction of the needle's own contrast (its mean deviation
    /// from its mean): a needle of dark text on white still scores far above this on a blank area.
    /// </summary>
    private const double Threshold = 0.25;
    private const int Candidates = 12;
    private const int Kept = 100;

    /// <summary>Centro do melhor casamento, em pixels da captura; null se a imagem não aparece ou não cabe.</summary>
    public static Point? Find(Bitmap haystack, Bitmap needle)
    {
        int hw = haystack.Width, hh = haystack.Height, nw = needle.Width, nh = needle.Height;
        if (nw == 0 || nh == 0 || nw > hw || nh > hh) return null;
        var hay = Gray(haystack);
        var ndl = Gray(needle);

        // Coarse pass on both images shrunk by f (the needle keeps at least 4 pixels a side), then
        // the best few coarse spots are refined at full size in the f-pixel box around each.
        var f = 1;
        while (f < 8 && Math.Min(nw, nh) / (f * 2) >= 4) f *= 2;
        var candidates = new List<Point>();
        if (f == 1)
            candidates.Add(Point.Empty);
        else
        {
            var ch = Shrink(hay, hw, hh, f, out var cw, out var chh);
            var cn = Shrink(ndl, nw, nh, f, out var cnw, out var cnh);
            // Only the best few coarse spots matter, so a spot stops adding up once it is worse than
            // all of the kept ones; the nearby spots of one match are then folded into one candidate.
            var kept = new List<(double S, Point P)>();
            for (var y = 0; y + cnh <= chh; y++)
                for (var x = 0; x + cnw <= cw; x++)
                {
                    var s = Sad(ch, cw, cn, cnw, cnh, x, y, kept.Count < Kept ? double.MaxValue : kept[Kept - 1].S);
                    if (kept.Count == Kept && s >= kept[Kept - 1].S) continue;
                    var pos = kept.FindIndex(k => k.S > s);
                    kept.Insert(pos < 0 ? kept.Count : pos, (s, new Point(x * f, y * f)));
                    if (kept.Count > Kept) kept.RemoveAt(Kept);
                }
            foreach (var (_, p) in kept)
            {
                if (candidates.Any(c => Math.Abs(c.X - p.X) <= f && Math.Abs(c.Y - p.Y) <= f)) continue;
                candidates.Add(p);
                if (candidates.Count == Candidates) break;
            }
        }

        var reach = f == 1 ? int.MaxValue / 2 : f;
        var best = double.MaxValue;
        var at = Point.Empty;
        foreach (var c in candidates)
            for (var y = Math.Max(0, c.Y - reach); y <= Math.Min(hh - nh, c.Y + reach); y++)
                for (var x = Math.Max(0, c.X - reach); x <= Math.Min(hw - nw, c.X + reach); x++)
                {
                    var s = Sad(hay, hw, ndl, nw, nh, x, y, best);
                    if (s < best) { best = s; at = new Point(x, y); }
                }

        var mean = ndl.Average(v => (double)v);
        var contrast = Math.Max(8.0, ndl.Average(v => Math.Abs(v - mean)));
        if (best / (nw * nh) / contrast > Threshold) return null;
        return new Point(at.X + nw / 2, at.Y + nh / 2);
    }

    /// <summary>Soma das diferenças absolutas da agulha em (x, y); para ao passar de limit.</summary>
    private static double Sad(float[] hay, int hw, float[] ndl, int nw, int nh, int x, int y, double limit)
    {
        double sum = 0;
        for (var j = 0; j < nh; j++)
        {
            int h = (y + j) * hw + x, n = j * nw;
            var row = 0f;
            for (var i = 0; i < nw; i++)
            {
                var d = hay[h + i] - ndl[n + i];
                row += d < 0 ? -d : d;
            }
            sum += row;
            if (sum >= limit) return sum;
        }
        return sum;
    }

    private static float[] Gray(Bitmap bmp)
    {
        var px = OcrPreprocess.Pixels(bmp);
        var g = new float[px.Length];
        for (var i = 0; i < px.Length; i++)
            g[i] = 0.299f * ((px[i] >> 16) & 255) + 0.587f * ((px[i] >> 8) & 255) + 0.114f * (px[i] & 255);
        return g;
    }

    /// <summary>Média de cada bloco f×f (a sobra da borda fica de fora).</summary>
    private static float[] Shrink(float[] src, int w, int h, int f, out int dw, out int dh)
    {
        dw = w / f; dh = h / f;
        var dst = new float[dw * dh];
        for (var y = 0; y < dh * f; y++)
            for (var x = 0; x < dw * f; x++)
                dst[y / f * dw + x / f] += src[y * w + x];
        for (var i = 0; i < dst.Length; i++) dst[i] /= f * f;
        return dst;
    }
}
