namespace RpaStudio.Sidecar.Ui;

/// <summary>Janela de nível superior descrita por hwnd (ver <see cref="TopLevelWindows.Describe"/>).</summary>
public sealed class TopLevelWindow
{
    public nint Hwnd { get; set; }
    public string Title { get; set; } = "";
    public string ClassName { get; set; } = "";
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
}
