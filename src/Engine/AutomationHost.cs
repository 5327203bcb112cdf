using FlaUI.UIA3;

namespace RpaStudio.Sidecar.Engine;

public sealed class AutomationHost : IDisposable
{
    public UIA3Automation Automation { get; } = new();

    /// <summary>
    /// Disposing the host ends the UIA session; elements taken from it should not be used
    /// afterwards.
    /// </summary>
    public void Dispose() => Automation.Dispose();
}
