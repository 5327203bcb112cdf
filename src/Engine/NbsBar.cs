using System.Drawing;
using System.Windows.Forms;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Onde a barra do NBS ficou depois de acoplada, com o relato para o log do passo.</summary>
public sealed record NbsBarPlacement(string Relato);

/// <summary>A barra NBSShortCut (sempre-por-cima) encostada à direita da área útil da tela.</summary>
public static class NbsBar
{
    /// <summary>Limites da tela principal da sessão.</summary>
    public static Rectangle ScreenBounds() => Screen.PrimaryScreen!.Bounds;

    /// <summary>
    /// Encosta a barra na borda direita da área útil (sem a barra de tarefas), mantendo o tamanho.
    /// null quando a barra não está aberta ou não pôde ser medida/movida.
    /// </summary>
    public static NbsBarPlacement? EnsureDockedRight()
    {
        try
        {
            var scope = NbsUi.BarWindow();
            var bar = TopLevelWindows.Enumerate()
                .FirstOrDefault(w => ElementLocator.MatchesWindow(scope, w.Title, w.ProcessName, w.ClassName));
            if (bar is null || !NativeMethods.GetWindowRect(bar.Hwnd, out var r)) return null;

            var area = Screen.PrimaryScreen!.WorkingArea;
            int w = r.Right - r.Left, h = Math.Min(r.Bottom - r.Top, area.Height);
            var alvo = new Rectangle(area.Right - w, area.Top, w, h);
            if (r.Left == alvo.Left && r.Top == alvo.Top && r.Bottom - r.Top == h)
                return new NbsBarPlacement($"barra do NBS já encostada à direita ({alvo.Left},{alvo.Top}) {w}x{h}");
            if (!NativeMethods.MoveWindow(bar.Hwnd, alvo.Left, alvo.Top, w, h, true)) return null;
            return new NbsBarPlacement($"barra do NBS encostada à direita ({alvo.Left},{alvo.Top}) {w}x{h}");
        }
        catch { return null; }
    }
}
