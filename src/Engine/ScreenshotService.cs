using FlaUI.Core.AutomationElements;

namespace RpaStudio.Sidecar.Engine;

public sealed class ScreenshotService
{
    public string CaptureScreenBase64() => throw new NotImplementedException();
    public string? CaptureScreen(string stepId, AutomationElement? mask) => throw new NotImplementedException();
}
