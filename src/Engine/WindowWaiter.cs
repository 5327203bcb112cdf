namespace RpaStudio.Sidecar.Engine;

/// <summary>Espera uma condição de tela (janela abriu, barra apareceu...) consultando em intervalos.</summary>
public static class WindowWaiter
{
    /// <summary>
    /// true assim que <paramref name="condition"/> vale; false no prazo. A condição é consultada ao
    /// menos uma vez, mesmo com prazo zero.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, int timeoutMs, int pollMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            if (condition()) return true;
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0) return false;
            Thread.Sleep(Math.Max(1, Math.Min(pollMs, left)));
        }
    }
}
