namespace RpaStudio.Sidecar.Engine;

/// <summary>Comparação de leituras OCR com o texto esperado, na forma canônica.</summary>
public static class OcrMatch
{
    /// <summary>Forma canônica: sem acento, minúscula, só letras e dígitos ("Peças - 01" → "pecas01").</summary>
    public static string Canon(string s)
        => new(NbsUi.Normalize(s ?? "").Where(char.IsLetterOrDigit).ToArray());

    /// <summary>1 - distância de Levenshtein / tamanho do maior; dois textos vazios valem 1.</summary>
    public static double CharSimilarity(string a, string b)
    {
        a ??= ""; b ??= "";
        var max = Math.Max(a.Length, b.Length);
        if (max == 0) return 1;
        // Two rolling rows of the edit-distance table are enough.
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return 1.0 - (double)prev[b.Length] / max;
    }

    /// <summary>
    /// Quanto a leitura se parece com o esperado, nas formas canônicas: 1 quando a leitura contém o esperado;
    /// senão a melhor semelhança entre o esperado e a leitura inteira ou um trecho dela do mesmo tamanho.
    /// </summary>
    public static double OcrSimilarity(string read, string expected)
    {
        var r = Canon(read);
        var e = Canon(expected);
        if (e.Length == 0) return r.Length == 0 ? 1 : 0;
        if (r.Contains(e, StringComparison.Ordinal)) return 1;
        // Text around the value ("Cod. 1284 - X" for "1234") must not drown one misread digit, so
        // every stretch of the read as long as the value is scored too.
        var best = CharSimilarity(r, e);
        for (var i = 0; i + e.Length <= r.Length; i++)
            best = Math.Max(best, CharSimilarity(r.Substring(i, e.Length), e));
        return best;
    }

    /// <summary>Os dígitos do começo do texto, depois dos espaços ("001 - EMPRESA X" → "001"); "" se não há.</summary>
    public static string LeadingDigits(string s)
    {
        var t = (s ?? "").TrimStart();
        var n = 0;
        while (n < t.Length && t[n] is >= '0' and <= '9') n++;
        return t[..n];
    }
}
