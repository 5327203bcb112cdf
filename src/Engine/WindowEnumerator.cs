using System.Diagnostics;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Lista janelas abertas (para o wizard de seletor). Enumera janelas de nível superior do
/// desktop inteiro (Win32 <c>EnumWindows</c>) e resolve cada título sob demanda; sem título
/// Win32, cai no Name UIA da janela. Também abre apps e localiza a janela deles.
/// </summary>
public static class WindowEnumerator
{
    /// <summary>
    /// Process names of the studio and this helper, so its own windows never show up as targets.
    /// </summary>
    private static readonly HashSet<string> Excluded =
        new(StringComparer.OrdinalIgnoreCase) { "electron", "rpa-studio-desktop", "RpaStudio.Sidecar", "sidecar" };

    public static List<WindowInfoModel> ListOpenWindows(AutomationHost host)
    {
        var list = new List<WindowInfoModel>();
        foreach (var w in TopLevelWindows.Enumerate())
        {
            var title = ResolveTitle(host, w);
            // Blank titles are dropped, and a window with the same title and process as one
            // already listed counts as a duplicate.
            if (string.IsNullOrWhiteSpace(title) || Excluded.Contains(w.ProcessName)
                || list.Any(x => x.Title == title && x.ProcessName == w.ProcessName)) continue;
            list.Add(new WindowInfoModel
            {
                Title = title,
                ProcessName = w.ProcessName,
                ClassName = w.ClassName,
                ProcessId = w.ProcessId
            });
        }
        // The list is sorted by title only; equal titles keep enumeration order.
        return list.OrderBy(x => x.Title).ToList();
    }

    /// <summary>
    /// Título de uma janela top-level Win32; cai no Name da sessão UIA
    /// se o título Win32 vier vazio.
    /// </summary>
    public static string ResolveTitle(AutomationHost host, TopLevelWindow w)
    {
        if (!string.IsNullOrWhiteSpace(w.Title)) return w.Title;
        // Used only when the Win32 title is blank; any UIA failure gives an empty string, which
        // the caller then skips.
        try { return TopLevelWindows.FromHwnd(host, w.Hwnd)?.Name ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Abre um app pelo path de executável e devolve a janela dele: título principal do
    /// processo, frame UWP (ApplicationFrameHost) ou janela top-level com a PID iniciada.
    /// Se nada aparecer, devolve o nome do processo como título.
    /// </summary>
    public static WindowInfoModel LaunchApp(AutomationHost host, string path, string? args = null)
    {
        var psi = new ProcessStartInfo(path) { UseShellExecute = true, Arguments = args ?? "" };
        // With shell execute, Start can return null when no new process is created; that is
        // reported as a failure to start.
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Não foi possível iniciar: {path}");
        // Waits at most 5 s. A process with no message loop, or one already gone (a launcher that
        // hands over to the ApplicationFrameHost), throws here; the frame search below covers it.
        try { proc.WaitForInputIdle(5000); }
        catch (InvalidOperationException) { }

        // Espera até ~6s (24 × 250 ms) a janela aparecer. Apps UWP entregam o frame na
        // ApplicationFrameHost, por isso a busca também pelo título esperado do frame.
        var exeName = Path.GetFileNameWithoutExtension(path);
        for (var i = 0; i < 24; i++)
        {
            try
            {
                // Refresh is needed, otherwise MainWindowTitle keeps the value cached on first
                // read.
                proc.Refresh();
                var title = proc.MainWindowTitle;
                if (!string.IsNullOrWhiteSpace(title))
                    return new WindowInfoModel { Title = title, ProcessName = proc.ProcessName, ProcessId = proc.Id };
            }
            catch { /* processo ainda não expôs janela */ }

            // The UWP frame is checked each round because the started process may not own the
            // visible window.
            var uwp = TryFindUwpFrame(host, exeName);
            if (uwp is not null) return uwp;

            var byPid = TryFindByProcessId(host, proc);
            if (byPid is not null) return byPid;

            Thread.Sleep(250);
        }

        // After the wait, one last frame search; failing that, the process name (the file's own name
        // once the process is gone) stands in as the title.
        var name = proc.HasExited ? exeName : proc.ProcessName;
        return TryFindUwpFrame(host, exeName) ?? new WindowInfoModel
        {
            Title = name,
            ProcessName = name,
            ProcessId = proc.Id
        };
    }

    /// <summary>
    /// Primeira janela top-level com título do processo iniciado (por PID).
    /// </summary>
    private static WindowInfoModel? TryFindByProcessId(AutomationHost host, Process proc)
    {
        foreach (var w in TopLevelWindows.Enumerate())
        {
            // Only windows of the exact started process id match; windows of child processes are
            // not found here.
            if (w.ProcessId != proc.Id) continue;
            var title = ResolveTitle(host, w);
            if (!string.IsNullOrWhiteSpace(title))
                return new WindowInfoModel { Title = title, ProcessName = w.ProcessName, ClassName = w.ClassName, ProcessId = w.ProcessId };
        }
        return null;
    }

    private static WindowInfoModel? TryFindUwpFrame(AutomationHost host, string exeHint)
    {
        var titleHints = ResolveUwpTitleHints(exeHint);
        // Only direct children of the desktop are scanned, i.e. top-level windows.
        foreach (var elem in host.Automation.GetDesktop().FindAllChildren(cf => cf.ByControlType(ControlType.Window)))
        {
            try
            {
                var title = elem.Name ?? "";
                if (string.IsNullOrWhiteSpace(title)) continue;
                var pid = elem.Properties.ProcessId.ValueOrDefault;
                if (pid <= 0) continue;
                var proc = Process.GetProcessById(pid);
                // Only frames hosted by ApplicationFrameHost are accepted; other windows are
                // skipped even on a title match.
                if (!proc.ProcessName.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase)) continue;

                // With no hints any titled frame matches, so the first frame found is returned.
                if (titleHints.Count > 0
                    && !titleHints.Any(h => title.Contains(h, StringComparison.OrdinalIgnoreCase)))
                    continue;

                return new WindowInfoModel
                {
                    Title = title,
                    ProcessName = proc.ProcessName,
                    ClassName = elem.ClassName,
                    ProcessId = pid
                };
            }
            catch { /* elemento morreu no meio da iteração */ }
        }
        return null;
    }

    private static List<string> ResolveUwpTitleHints(string exeHint)
    {
        if (string.IsNullOrWhiteSpace(exeHint)) return [];
        // Known executables map to their window titles in Portuguese and English; any other name
        // is used as its own hint.
        return exeHint.ToLowerInvariant() switch
        {
            "calc" => ["Calculadora", "Calculator"],
            "notepad" => ["Bloco de Notas", "Notepad"],
            "mspaint" => ["Paint", "Pintura"],
            _ => [exeHint]
        };
    }
}
