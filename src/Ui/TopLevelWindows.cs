using System.Diagnostics;
using System.Text;
using FlaUI.Core.AutomationElements;
using RpaStudio.Sidecar.Engine;

namespace RpaStudio.Sidecar.Ui;

/// <summary>
/// Refs cruas de janela (HWND) para os caminhos PIDLESS: enumerar janelas de nível superior
/// do desktop, listar processos por HWND da janela (e não por PID, que falha para apps
/// publicados em outro pool/desktop de sessão), e achar a janela-raiz de um elemento para as
/// ações passarem <c>hwnd</c> em vez de <c>pid</c>.
/// </summary>
public static class TopLevelWindows
{
    /// <summary>
    /// Classes de janelas de shell/sistema que NUNCA são alvo de automação (logon, shell, IME,
    /// toast...). A listagem ignora essas.
    /// </summary>
    private static readonly HashSet<string> ShellClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "Windows.UI.Core.CoreWindow", "MsgrIMEWindowClass", "SysShadow",
        "TaskListThumbnailWnd", "ForegroundStaging", "MultitaskingViewFrame",
        "Windows.Internal.Shell.TabProxyWindow", "EdgeUiInputTopWndClass",
    };

    /// <summary>Janelas visíveis de nível superior do desktop inteiro (uma passada EnumWindows).</summary>
    public static List<TopLevelWindow> Enumerate()
    {
        var result = new List<TopLevelWindow>();
        // The callback runs once per top-level window; returning true keeps EnumWindows going, so
        // one bad window never cuts the list short.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            try
            {
                var d = Describe(hwnd);
                if (d != null) result.Add(d);
            }
            catch
            {
                /* janela some entre EnumWindows e GetWindowText —
                   inofensivo, segue a enumeração */
            }
            // Always true: the scan is never stopped early, even after a failure on one window.
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>Descreve um hwnd se ele for uma janela visível de nível superior; senão null.</summary>
    public static TopLevelWindow? Describe(IntPtr hwnd)
    {
        // Checks run cheapest first, so process lookup only happens for windows that passed every
        // filter.
        if (!NativeMethods.IsWindowVisible(hwnd)) return null;

        // Janelas "cloaked" (DWMWA_CLOAKED != 0): IsWindowVisible reporta true, mas a janela
        // não está realmente na tela.
        if (IsCloaked(hwnd)) return null;

        // Só janelas top-level reais: o ancestral raiz tem de ser a própria hwnd.
        if (NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOT) != hwnd) return null;

        if (!NativeMethods.GetWindowRect(hwnd, out var rect)) return null;
        // Zero or negative width/height means nothing is drawn, e.g. a 0×0 helper window, so it is
        // skipped.
        if (rect.Right - rect.Left <= 0 || rect.Bottom - rect.Top <= 0) return null;

        var className = GetText(sb => NativeMethods.GetClassName(hwnd, sb, sb.Capacity));
        // Class name is read before the process lookup so shell windows are dropped without
        // opening their process.
        if (ShellClasses.Contains(className)) return null;

        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        // A pid of 0 means the window has no owning process left, so it cannot be listed by
        // process.
        if (pid == 0) return null;
        string procName;
        try { procName = Process.GetProcessById((int)pid).ProcessName; }
        catch { return null; } // processo termina no meio do enumerate.

        return new TopLevelWindow
        {
            Hwnd = hwnd,
            Title = GetText(sb => NativeMethods.GetWindowText(hwnd, sb, sb.Capacity)),
            ClassName = className,
            ProcessId = (int)pid,
            ProcessName = procName,
        };
    }

    /// <summary>
    /// DWM cloaking — janelas que continuam "visíveis" para Win32 embora não estejam na tela.
    /// Se DwmGetWindowAttribute falhar, a janela é tratada como não-cloaked.
    /// </summary>
    private static bool IsCloaked(IntPtr hwnd)
    {
        try
        {
            // Only a successful call (HRESULT 0) with a non-zero value counts as cloaked; any
            // failure reads as not cloaked.
            return NativeMethods.DwmGetWindowAttribute(
                       hwnd, NativeMethods.DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0
                   && cloaked != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Título atual de uma janela por hwnd (Win32). Vazio se a janela não existe mais.
    /// </summary>
    public static string TitleOfHwnd(IntPtr hwnd) =>
        hwnd == IntPtr.Zero ? "" : GetText(sb => NativeMethods.GetWindowText(hwnd, sb, sb.Capacity));

    private static string GetText(Func<StringBuilder, int> read)
    {
        // Text is capped at 512 characters; longer titles or class names come back cut short.
        var sb = new StringBuilder(512);
        // A zero return means no text or a failed read, and both give an empty string rather than
        // null.
        return read(sb) > 0 ? sb.ToString() : "";
    }

    /// <summary>
    /// Janela-raiz (top-level) de qualquer elemento UIA: percorre o NativeWindowHandle seguindo
    /// os pais até achar uma hwnd não-zero e devolve o ancestral GA_ROOT dela.
    /// </summary>
    public static IntPtr RootHwndOf(AutomationElement element)
    {
        AutomationElement? cur = element;
        // Walks up the UIA parents because child elements often report a zero NativeWindowHandle.
        while (cur != null)
        {
            try
            {
                var h = cur.Properties.NativeWindowHandle.ValueOrDefault;
                if (h != IntPtr.Zero)
                {
                    var root = NativeMethods.GetAncestor(h, NativeMethods.GA_ROOT);
                    // If GetAncestor fails, the element's own hwnd is returned instead, so a
                    // non-zero handle found is never lost.
                    return root != IntPtr.Zero ? root : h;
                }
            }
            catch
            {
                // Elemento morto (processo/janela fechou no meio): sobe pelo .Parent UIA.
            }

            // A failing Parent means the tree is gone; there is nothing left to climb, so zero is
            // returned.
            try { cur = cur.Parent; }
            catch { return IntPtr.Zero; }
        }
        return IntPtr.Zero;
    }

    /// <summary>Raiz UIA da janela de um elemento (caminho Find-as-root PIDLESS).</summary>
    public static AutomationElement? RootOf(AutomationElement element)
    {
        var h = RootHwndOf(element);
        if (h == IntPtr.Zero) return null;
        try { return element.Automation.FromHandle(h); }
        catch { return null; }
    }

    /// <summary>Elemento UIA da janela dona de um hwnd (raiz do find via sessão UIA).</summary>
    public static AutomationElement? FromHwnd(AutomationHost host, IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        try { return host.Automation.FromHandle(hwnd); }
        catch { return null; }
    }

    /// <summary>
    /// Raiz top-level da janela em primeiro plano no desktop atual (ancestral GA_ROOT),
    /// ou <see cref="IntPtr.Zero"/> se não houver janela.
    /// </summary>
    public static IntPtr ForegroundRoot()
    {
        var fg = NativeMethods.GetForegroundWindow();
        if (fg == IntPtr.Zero) return IntPtr.Zero;
        var root = NativeMethods.GetAncestor(fg, NativeMethods.GA_ROOT);
        // Falls back to the foreground hwnd itself when GetAncestor gives zero, so callers always
        // compare against a non-zero handle.
        return root == IntPtr.Zero ? fg : root;
    }

    /// <summary>True se a janela top-level que contém a foreground é exatamente <paramref name="hwnd"/>.</summary>
    public static bool IsForeground(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && ForegroundRoot() == hwnd;

    /// <summary>
    /// Prepara o desktop para foco programático sem UI humana:
    /// <c>SPI_SETFOREGROUNDLOCKTIMEOUT = 0</c> desativa o "foreground lock" do Windows.
    /// Silencioso se indisponível.
    /// </summary>
    public static void PrepareUnattendedForeground()
    {
        try
        {
            NativeMethods.SystemParametersInfo(
                NativeMethods.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, IntPtr.Zero, NativeMethods.SPIF_SENDCHANGE);
        }
        catch
        {
            /* ignora: best-effort, não bloqueia a automação. */
        }
    }

    /// <summary>
    /// Traz a janela para o primeiro plano, tentando até <paramref name="timeoutMs"/>.
    /// SetForegroundWindow sozinho falha quando o caller não detém o foreground lock, por isso
    /// a sequência: restore + SetForegroundWindow + <see cref="NativeMethods.AttachThreadInput"/>
    /// + ALT-tap + <see cref="NativeMethods.SwitchToThisWindow"/> + minimizar/restaurar uma vez.
    /// </summary>
    public static bool BringToFront(IntPtr hwnd, int timeoutMs = 3000)
    {
        // Also rejects handles of windows already destroyed, before any input is sent.
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) return false;

        // A minimized window is restored first, since it cannot become foreground while iconic.
        if (NativeMethods.IsIconic(hwnd))
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);

        // The minimize/restore trick runs at most once per call, so the window does not flash on
        // every retry.
        bool restoreTried = false;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Each technique is tried in order from least to most intrusive, checking after each, and
        // the first success returns.
        do
        {
            if (IsForeground(hwnd)) return true;

            NativeMethods.SetForegroundWindow(hwnd);
            if (IsForeground(hwnd)) return true;

            TryWithAttachedInput(hwnd);
            if (IsForeground(hwnd)) return true;

            // ALT-tap: libera o foreground-lock para o processo que recebeu a input.
            NativeMethods.keybd_event(NativeMethods.VK_MENU, 0, 0, UIntPtr.Zero);
            // The key-up must follow the key-down, otherwise ALT would stay held for the user and
            // the target.
            NativeMethods.keybd_event(NativeMethods.VK_MENU, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
            NativeMethods.SetForegroundWindow(hwnd);
            NativeMethods.BringWindowToTop(hwnd);
            if (IsForeground(hwnd)) return true;

            NativeMethods.SwitchToThisWindow(hwnd, true);
            if (IsForeground(hwnd)) return true;

            if (!restoreTried)
            {
                restoreTried = true;
                NativeMethods.ShowWindow(hwnd, NativeMethods.SW_MINIMIZE);
                NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
                if (IsForeground(hwnd)) return true;
            }

            // Short pause before the next round lets the window manager settle; the loop always
            // runs at least once.
            Thread.Sleep(120);
        }
        while (DateTime.UtcNow < deadline);

        // A final check after the deadline catches a switch that landed during the last sleep.
        return IsForeground(hwnd);
    }

    /// <summary>
    /// Anexa a fila de input do foreground à thread da janela alvo para SetForegroundWindow
    /// funcionar quando o caller é console/background.
    /// Sempre desanexa em finally — leak de AttachThreadInput serializa input no processo.
    /// </summary>
    private static void TryWithAttachedInput(IntPtr hwnd)
    {
        var targetThread = NativeMethods.GetWindowThreadProcessId(hwnd, out _);
        var sidecarThread = NativeMethods.GetCurrentThreadId();
        // A thread id of 0 means the window is gone, so there is nothing to attach to.
        if (targetThread == 0) return;

        var fg = NativeMethods.GetForegroundWindow();
        var fgThread = fg != IntPtr.Zero
            ? NativeMethods.GetWindowThreadProcessId(fg, out _)
            : 0u;

        // Attaching a thread to itself is not allowed, so our own thread is skipped; the flag
        // records whether the attach really happened.
        var attachedFg = fgThread != 0 && fgThread != sidecarThread
                         && NativeMethods.AttachThreadInput(sidecarThread, fgThread, true);
        // The target is not attached again if it shares the foreground's thread, already covered
        // above.
        var attachedTarget = targetThread != sidecarThread && targetThread != fgThread
                             && NativeMethods.AttachThreadInput(sidecarThread, targetThread, true);

        try
        {
            NativeMethods.BringWindowToTop(hwnd);
            NativeMethods.SetForegroundWindow(hwnd);
        }
        finally
        {
            // Only attachments that succeeded are undone, each with the same thread pair used to
            // attach.
            if (attachedFg) NativeMethods.AttachThreadInput(sidecarThread, fgThread, false);
            if (attachedTarget) NativeMethods.AttachThreadInput(sidecarThread, targetThread, false);
        }
    }
}
