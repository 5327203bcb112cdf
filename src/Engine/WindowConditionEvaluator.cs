using System.Text.RegularExpressions;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

/// <summary>Condições de janela do if/while: aberta, em foco, ou com o título esperado.</summary>
public sealed class WindowConditionEvaluator
{
    private const int FindTimeoutMs = 1000;

    private readonly AutomationHost _host;
    private readonly ElementLocator _locator;

    public WindowConditionEvaluator(AutomationHost host, ElementLocator locator)
    {
        _host = host;
        _locator = locator;
    }

    public bool Evaluate(ConditionModel cond)
    {
        switch (cond.Kind)
        {
            case "windowOpen":
                return cond.Window != null && _locator.FindWindow(cond.Window, FindTimeoutMs) != null;
            case "windowFocused":
            {
                var w = cond.Window != null ? _locator.FindWindow(cond.Window, FindTimeoutMs) : null;
                return w != null && TopLevelWindows.IsForeground(TopLevelWindows.RootHwndOf(w));
            }
            case "windowTitle":
            {
                // Without a window in the condition, the title read is the one of the window in front.
                var hwnd = cond.Window != null
                    ? (_locator.FindWindow(cond.Window, FindTimeoutMs) is { } w ? TopLevelWindows.RootHwndOf(w) : IntPtr.Zero)
                    : TopLevelWindows.ForegroundRoot();
                if (hwnd == IntPtr.Zero) return false;
                var title = TopLevelWindows.TitleOfHwnd(hwnd);
                if (title.Length == 0) title = TopLevelWindows.FromHwnd(_host, hwnd)?.Name ?? "";
                return TitleMatches(title, cond.Title ?? "", cond.Match);
            }
            default:
                return false;
        }
    }

    /// <summary>Compara o título conforme o modo: equals, startsWith, regex ou (padrão) contains.</summary>
    private static bool TitleMatches(string title, string expected, string? match) => match switch
    {
        "equals" => string.Equals(title, expected, StringComparison.OrdinalIgnoreCase),
        "startsWith" => title.StartsWith(expected, StringComparison.OrdinalIgnoreCase),
        "regex" => expected.Length > 0 && Regex.IsMatch(title, expected, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)),
        _ => title.Contains(expected, StringComparison.OrdinalIgnoreCase),
    };
}
