using System.Drawing;
using System.Windows.Forms;
using RpaStudio.Sidecar.Engine;

namespace RpaStudio.Sidecar.Tests;

public class OcrTests
{
    [Fact]
    public void ReadsWordsThatAFormShowsOnTheScreen()
    {
        var locator = new ElementLocator(new AutomationHost());
        Assert.True(locator.OcrAvailable);
        string text = "";
        var ui = new Thread(() =>
        {
            using var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(40, 40, 520, 120),
                BackColor = Color.White,
                TopMost = true,
            };
            form.Controls.Add(new Label
            {
                Text = "Pedido aprovado",
                Font = new Font(FontFamily.GenericSansSerif, 28),
                ForeColor = Color.Black,
                AutoSize = true,
                Location = new Point(10, 20),
            });
            form.Shown += (_, _) =>
            {
                Application.DoEvents();
                Thread.Sleep(300);
                text = locator.OcrScreenRegionText(new Rectangle(40, 40, 520, 120));
                form.Close();
            };
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(60_000));
        Assert.Contains("Pedido aprovado", text);
    }
}
