/*
 * Runs real OCR on the screen. A borderless topmost form shows a large label on its own STA
 * thread, and the test reads the label's screen rectangle until the words appear or 30 seconds
 * pass. The form is closed through BeginInvoke on its own thread, and that thread is joined before
 * the text is asserted.
 */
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
        Form? form = null;
        var region = Rectangle.Empty;
        // Set from the Shown handler, so the test thread waits until region holds the label's
        // screen position.
        using var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(40, 40, 520, 120),
                BackColor = Color.White,
                TopMost = true,
            };
            var label = new Label
            {
                Text = "Pedido aprovado",
                Font = new Font(FontFamily.GenericSansSerif, 28),
                ForeColor = Color.Black,
                AutoSize = true,
                Location = new Point(10, 20),
            };
            form.Controls.Add(label);
            form.Shown += (_, _) =>
            {
                // Only the label's own rectangle is read: Mono may leave the rest of the form unpainted.
                region = label.RectangleToScreen(label.ClientRectangle);
                shown.Set();
            };
            Application.Run(form);
        });
        // Windows Forms needs a single-threaded apartment for the message loop that
        // Application.Run starts.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.Wait(60_000));
        // Read until the painted label shows, or the deadline.
        var text = "";
        WindowWaiter.WaitUntil(() => (text = locator.OcrScreenRegionText(region)).Contains("Pedido aprovado"), 30_000, 200);
        form!.BeginInvoke(new Action(form.Close));
        Assert.True(ui.Join(60_000));
        Assert.Contains("Pedido aprovado", text);
    }
}
