using System.Drawing;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Cálculos de geometria da varredura de grade: onde a linha 1 dos dados começa e se a célula ou a janela
/// cabem na tela.
/// </summary>
public static class GridGeometry
{
    /// <summary>Folga, em pixels, descontada da posição da âncora da linha 1.</summary>
    private const int FolgaDoRecorte = 2;

    /// <summary>
    /// Motivo de recusar a leitura de uma célula que cairia fora da janela ou da tela, ou null se ela cai dentro
    /// dos dois.
    /// </summary>
    public static string? MotivoForaDaTela(Rectangle celula, Rectangle janela, Rectangle tela)
    {
        // Contains needs the whole cell inside, so a cell partly outside is refused. The window is
        // checked first, so that message wins when both fail.
        if (!janela.Contains(celula))
            return $"a célula cai fora da janela ({janela.Left},{janela.Top} até {janela.Right},{janela.Bottom})";
        if (!tela.Contains(celula))
            return $"a célula cai fora da tela da sessão ({tela.Width}x{tela.Height}) — a janela não coube na tela";
        return null;
    }

    /// <summary>
    /// Quanto o grid precisa rolar para a linha 1 ficar no topo, medido na leitura: a posição da palavra mais acima
    /// que casa com o esperado (ou, se nenhuma casa, a mais acima de todas), arredondada para baixo e menos a folga
    /// do recorte. Zero quando não há palavras, quando o deslocamento não passa de meia célula ou quando a linha
    /// deslocada não caberia inteira na área lida.
    /// </summary>
    public static int DeslocamentoDaLinha1(IEnumerable<(string TextNorm, double CentroY)> palavras,
        Func<string, bool> casaOEsperado, int alturaDaCelula, int profundidadeLida)
    {
        // The words are materialized once because the list is scanned up to twice.
        var lista = palavras as IList<(string TextNorm, double CentroY)> ?? palavras.ToList();
        if (lista.Count == 0) return 0;

        double? ancora = null;
        foreach (var (tn, cy) in lista)
            if (casaOEsperado(tn) && (ancora is null || cy < ancora.Value))
                ancora = cy;
        // When no word matches the expected value, the topmost word of any kind becomes the
        // anchor.
        if (ancora is null)
            foreach (var (_, cy) in lista)
                if (ancora is null || cy < ancora.Value) ancora = cy;

        // Example: anchor 37.6 floors to 37, minus 2 gives 35. With cell 20 (half 10) and depth
        // 60, 35+20=55 fits, so 35 is returned.
        var desconto = (int)Math.Floor(ancora!.Value) - FolgaDoRecorte;
        // The half cell uses integer division: a cell of 21 gives 10.
        if (desconto <= alturaDaCelula / 2) return 0;        // até meia célula: não rola

        // a linha deslocada não caberia inteira na área lida: não rola
        if (desconto + alturaDaCelula > profundidadeLida) return 0;

        return desconto;
    }

    /// <summary>
    /// Motivo de uma janela que não cabe na área útil da tela, ou null quando cabe.
    /// </summary>
    public static string? MotivoNaoCabe(Rectangle janela, Rectangle areaUtil)
    {
        if (areaUtil.Contains(janela)) return null;

        // These are negative when the window is inside on that side, and only positive overflow is
        // reported.
        var queimaDireita = janela.Right - areaUtil.Right;
        var queimaBaixo = janela.Bottom - areaUtil.Bottom;
        var onde = new List<string>();
        // Overflow past the left or top edge is named but not measured in pixels.
        if (janela.Left < areaUtil.Left || janela.Top < areaUtil.Top) onde.Add("começa antes do canto da tela");
        if (queimaDireita > 0) onde.Add($"passa {queimaDireita} px da borda direita");
        if (queimaBaixo > 0) onde.Add($"passa {queimaBaixo} px da borda inferior (área útil, sem a barra de tarefas)");
        return $"a janela ({janela.Left},{janela.Top}) {janela.Width}x{janela.Height} não cabe na tela da sessão " +
               $"({areaUtil.Width}x{areaUtil.Height} úteis): {string.Join("; ", onde)}";
    }
}
