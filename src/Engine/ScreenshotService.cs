using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using FlaUI.Core.AutomationElements;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Captura da tela principal: base64 JPEG para o fluxo e PNG em disco para o passo que falhou.</summary>
public sealed class ScreenshotService
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "rpa-screenshots");

    public string CaptureScreenBase64()
    {
        using var bmp = Capture();
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>Grava o print do passo (com o elemento <paramref name="mask"/> coberto) e devolve o caminho.</summary>
    public string? CaptureScreen(string stepId, AutomationElement? mask)
    {
        var bounds = Screen.PrimaryScreen.Bounds;
        using var bmp = Capture();
        if (mask != null)
        {
            // The mask is usually a password field: it is painted over so the secret never reaches disk.
            var r = mask.BoundingRectangle;
            using var g = Graphics.FromImage(bmp);
            g.FillRectangle(Brushes.Black, r.X - bounds.X, r.Y - bounds.Y, r.Width, r.Height);
        }
        Directory.CreateDirectory(Folder);
        var name = new string(stepId.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        var path = Path.Combine(Folder, $"{name}_{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    private static Bitmap Capture()
    {
        var bounds = Screen.PrimaryScreen.Bounds;
        var bmp = new Bitmap(bounds.Width, bounds.Height);
        try
        {
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            return bmp;
        }
        catch
        {
            bmp.Dispose();
            throw;
        }
    }
}
