using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Ui;

/// <summary>
/// Despacha trabalho para a thread da UI WinForms do overlay, quando há um ligado. Sem
/// overlay roda inline na thread do caller.
/// </summary>
public static class UiThread
{
    /// <summary>
    /// Null until Bind is called; while null, every Run executes inline on the caller's thread.
    /// </summary>
    private static HighlightOverlay? _overlay;

    public static void Bind(HighlightOverlay overlay) => _overlay = overlay;

    /// <summary>Executa <paramref name="action"/> na thread do overlay (bloqueia até concluir).</summary>
    public static void Run(Action action)
    {
        // A local copy is read once so a Bind on another thread mid-call cannot change which
        // overlay is used.
        var overlay = _overlay;
        if (overlay is null)
        {
            action();
            return;
        }

        // Invoke blocks the caller until the action finishes on the UI thread, and exceptions flow
        // back to the caller.
        if (overlay.InvokeRequired)
            overlay.Invoke(action);
        else
            action();
    }
}
