using FlaUI.UIA3;

namespace RpaStudio.Sidecar.Engine;

public sealed class AutomationHost : IDisposable
{
    private UIA3Automation? _automation;

    /// <summary>
    /// Created on first use, so the sidecar starts even where UI Automation is absent.
    /// </summary>
    public UIA3Automation Automation => _automation ??= new UIA3Automation();

    /// <summary>
    /// Disposing the host ends the UIA session; elements taken from it should not be used
    /// afterwards.
    /// </summary>
    public void Dispose() => _automation?.Dispose();
}
