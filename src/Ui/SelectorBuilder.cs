using System.Diagnostics;
using FlaUI.Core.AutomationElements;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Ui;

/// <summary>
/// Monta o seletor de um elemento capturado de modo que <see cref="ElementLocator.Find"/> o resolva de
/// volta para o mesmo elemento.
/// </summary>
public static class SelectorBuilder
{
    /// <summary>Título, processo e classe da janela de topo do elemento.</summary>
    public static SelectorWindow WindowFromElement(AutomationElement element)
    {
        var info = TopLevelWindows.Describe(TopLevelWindows.RootHwndOf(element));
        if (info != null)
            return new SelectorWindow { Title = NullIfBlank(info.Title) ?? NullIfBlank(SafeName(element)), ProcessName = info.ProcessName, ClassName = NullIfBlank(info.ClassName) };
        // Without a visible top-level hwnd the element itself describes the window.
        string? process = null;
        try { process = Process.GetProcessById(element.Properties.ProcessId.ValueOrDefault).ProcessName; } catch { }
        return new SelectorWindow { Title = NullIfBlank(SafeName(element)), ProcessName = process, ClassName = NullIfBlank(element.ClassName) };
    }

    /// <summary>
    /// Seletor do elemento dentro de <paramref name="root"/> (null = a janela de topo do elemento). O
    /// AutomationId só fica quando o primeiro com esse id é o próprio elemento; senão vale
    /// tipo/nome/classe, com Index quando vários casam.
    /// </summary>
    public static SelectorModel FromElement(AutomationElement element, AutomationElement? root)
    {
        var scope = root ?? TopLevelWindows.RootOf(element) ?? element;
        var target = new SelectorTarget
        {
            ControlType = element.ControlType.ToString(),
            AutomationId = NullIfBlank(element.Properties.AutomationId.ValueOrDefault),
            Name = NullIfBlank(SafeName(element)),
            ClassName = NullIfBlank(element.ClassName),
        };
        var all = scope.FindAllDescendants();
        if (target.AutomationId != null && all.FirstOrDefault(e => e.Properties.AutomationId.ValueOrDefault == target.AutomationId)?.Equals(element) == true)
            return new SelectorModel { Window = WindowFromElement(scope), Target = target };

        target.AutomationId = null;
        var matches = all.Where(e => ElementLocator.MatchesTarget(e, target)).ToList();
        if (matches.Count > 1)
            target.Index = Math.Max(0, matches.FindIndex(e => e.Equals(element)));
        return new SelectorModel { Window = WindowFromElement(scope), Target = target };
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static string SafeName(AutomationElement el)
    {
        try { return el.Name ?? ""; } catch { return ""; }
    }
}
