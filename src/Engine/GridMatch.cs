namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// O casamento de uma leitura OCR com o valor esperado, por tipo de campo (texto, número, dígitos, dinheiro).
/// </summary>
public static class GridMatch
{
    /// <summary>
    /// O desfecho de uma comparação.
    /// </summary>
    public enum Outcome { No, Yes, Partial }

    /// <summary>
    /// Compara a leitura com o valor esperado conforme o tipo: número e dígitos pelos dígitos, dinheiro pelo
    /// valor, texto pela forma canônica contida na leitura.
    /// </summary>
    public static Outcome Compare(string read, string value, string? kind)
    {
        switch (kind ?? "text")
        {
            case "number":
            case "digits":
                // Leading zeros are ignored, so "007" matches "7". An expected value without
                // digits is never a match, even when the read has none either.
                return Digits(read) == Digits(value) && Digits(value).Length > 0 ? Outcome.Yes : Outcome.No;
            case "money":
                return Money(read, value);
            default:
                // The read may hold extra text around the expected value. An expected value that
                // is empty after canonicalization is never a match.
                return OcrMatch.Canon(read).Contains(OcrMatch.Canon(value), StringComparison.Ordinal) && OcrMatch.Canon(value).Length > 0
                    ? Outcome.Yes : Outcome.No;
        }
    }

    /// <summary>
    /// O OCR leu um número que difere do esperado só em um ou dois dígitos confundíveis, na mesma posição e com
    /// o mesmo tamanho. Só vale para os tipos número e dígitos.
    /// </summary>
    public static bool LooksLikeOcrError(string read, string value, string? kind)
    {
        kind ??= "text";
        if (kind != "number" && kind != "digits") return false;

        var dr = Digits(read);
        var de = Digits(value);                        // Digits já tira os zeros à esquerda dos dois lados
        // Lengths are compared after zero trimming. Example: read "1837" against expected "1337"
        // differs only in the confusable pair 8/3, so it counts.
        if (dr.Length == 0 || de.Length == 0 || dr.Length != de.Length || dr == de) return false;

        var diferentes = 0;
        for (var k = 0; k < dr.Length; k++)
        {
            if (dr[k] == de[k]) continue;
            if (!DigitConfusable(dr[k], de[k])) return false;
            if (++diferentes > 2) return false;
        }

        return diferentes >= 1;
    }

    /// <summary>Dígitos trocados como confundíveis por leitura óptica.</summary>
    private static bool DigitConfusable(char a, char b)
    {
        // The table lists each pair smaller digit first, so the order of the arguments does not
        // matter.
        if (a > b) (a, b) = (b, a);                    // ordena o par para não depender de qual lado é qual
        return (a, b) is ('3', '8') or ('3', '9')
            or ('0', '6') or ('0', '8')
            or ('1', '7')
            or ('4', '9') or ('5', '9') or ('6', '8');
    }

    /// <summary>
    /// Os dígitos de um texto, trocando as letras que o OCR confunde com dígitos e sem os zeros à esquerda
    /// ("0" quando só havia zeros).
    /// </summary>
    public static string Digits(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s ?? "")
        {
            // Only uppercase B maps to 8 here, while OcrMoneyGlyphs also maps E, b and e.
            var c = ch switch
            {
                'O' or 'o' => '0',
                'S' or 's' => '5',
                'I' or 'l' or '|' => '1',
                'B' => '8',
                _ => ch
            };
            if (char.IsDigit(c)) sb.Append(c);
        }
        var outDigits = sb.ToString().TrimStart('0');
        // "000" gives "0", while a text without any digit gives "".
        return outDigits.Length == 0 && sb.Length > 0 ? "0" : outDigits;
    }

    /// <summary>Desfecho: Sim, Nao, ou Parcial quando a leitura perdeu so os centavos do valor esperado.</summary>
    public static Outcome Money(string read, string value)
    {
        var esperado = ParseMoney(value, out var temCentsExp);   // o que o robô espera
        var lido = ParseMoney(read, out var temCentsLe);         // o que a janela mostra
        if (esperado is null || lido is null) return Outcome.No;
        // iguais até meio centavo
        if (Math.Abs(esperado.Value - lido.Value) < 0.005m) return Outcome.Yes;
        // a leitura veio sem centavos e a parte inteira bate com a do valor esperado
        if (!temCentsLe && temCentsExp && decimal.Truncate(esperado.Value) == lido.Value) return Outcome.Partial;
        return Outcome.No;
    }

    /// <summary>
    /// <c>true</c> quando a leitura normalizada contém o esperado; para um esperado numérico, também quando
    /// os dois valem o mesmo como dinheiro.
    /// </summary>
    public static bool FieldContains(string read, string expect)
    {
        var x = NbsUi.Normalize(expect ?? "");
        // An expected value that is empty after normalizing always counts as contained.
        if (x.Length == 0) return true;
        if (NbsUi.Normalize(read ?? "").Contains(x, StringComparison.Ordinal)) return true;
        // Valor numérico: compara como dinheiro
        return LooksNumeric(expect ?? "") && Money(read ?? "", expect ?? "") == Outcome.Yes;
    }

    /// <summary>Só os centavos faltam no extrato — a única divergência que se pode deixar passar sem medo.</summary>
    public static bool OnlyCentsMissing(string read, string expect)
        => LooksNumeric(expect ?? "") && Money(read ?? "", expect ?? "") == Outcome.Partial;

    public static bool LooksNumeric(string s)
    {
        var t = (s ?? "").Trim();
        // Any other character makes the text non-numeric, so "R$ 10" fails here because of "R$".
        return t.Length > 0 && t.Any(char.IsDigit) && t.All(ch => char.IsDigit(ch) || ch is ',' or '.' or '-' or ' ');
    }

    /// <summary>
    /// Troca pelas cifras as letras que a leitura óptica confunde com dígitos em um valor monetário.
    /// </summary>
    private static string OcrMoneyGlyphs(string s)
    {
        var sb = new System.Text.StringBuilder((s ?? "").Length);
        foreach (var ch in s ?? "")
        {
            sb.Append(ch switch
            {
                'O' or 'o' => '0',
                'S' or 's' => '5',
                'I' or 'l' or '|' => '1',
                'B' or 'E' or 'b' or 'e' => '8',
                _ => ch
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// Valor monetário em decimal, com vírgula ou ponto como separador: só dois dígitos depois do último
    /// separador contam como centavos; o resto é parte inteira. null se não houver número. hasCents diz se
    /// havia centavos.
    /// </summary>
    public static decimal? ParseMoney(string? s, out bool hasCents)
    {
        hasCents = false;
        // After the glyph swap, only digits, commas, dots and minus are kept. Currency symbols and
        // spaces are dropped.
        var raw = new string(OcrMoneyGlyphs(s ?? "").Where(ch => char.IsDigit(ch) || ch is ',' or '.' or '-').ToArray());
        if (raw.Length == 0) return null;
        var lastSep = Math.Max(raw.LastIndexOf(','), raw.LastIndexOf('.'));
        string intPart, fracPart = "";
        // Only exactly two digits count as cents: "1.234" is 1234, and "12,5" is 125.
        if (lastSep >= 0 && raw.Length - lastSep - 1 == 2)       // dois digitos depois do separador: centavos
        {
            intPart = raw[..lastSep]; fracPart = raw[(lastSep + 1)..];
            hasCents = true;
        }
        else intPart = raw;                                      // separador de milhar ou nenhum centavo
        // This strips every other separator and any minus from the integer part.
        intPart = new string(intPart.Where(char.IsDigit).ToArray());
        if (intPart.Length == 0) intPart = "0";
        // Invariant culture makes "." the decimal point whatever the machine culture. The sign
        // comes only from a leading "-" in the original text.
        return decimal.TryParse(intPart + (fracPart.Length > 0 ? "." + fracPart : ""),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? ((s ?? "").TrimStart().StartsWith('-') ? -v : v) : null;
    }
}
