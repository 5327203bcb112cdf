using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Reconhece quando o Windows recusou tela/entrada porque a sessão não tem desktop interativo
/// (bloqueada, RDP desconectado, serviço sem desktop).
/// </summary>
public static class InteractiveDesktop
{
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidHandle = 6;
    private const int ErrorRequiresInteractiveWindowStation = 1459;
    private const int EAccessDenied = unchecked((int)0x80070005);

    public static bool IsDesktopAccessDenied(Exception ex)
    {
        // The cause is often wrapped (TargetInvocation, Aggregate), so the whole chain is checked.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is Win32Exception w && w.NativeErrorCode is ErrorAccessDenied or ErrorInvalidHandle or ErrorRequiresInteractiveWindowStation)
                return true;
            if (e is ExternalException x && x.ErrorCode == EAccessDenied)
                return true;
        }
        return false;
    }

    /// <summary>Texto curto de um print que não pôde ser tirado.</summary>
    public static string Describe(Exception ex) => IsDesktopAccessDenied(ex)
        ? "o Windows negou a captura da tela (sessão bloqueada, RDP desconectado ou sem desktop interativo)"
        : ex.Message;
}
