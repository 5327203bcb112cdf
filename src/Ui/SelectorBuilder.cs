using FlaUI.Core.AutomationElements;
using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Ui;

public static class SelectorBuilder
{
    public static SelectorWindow WindowFromElement(AutomationElement element) => throw new NotImplementedException();
    public static SelectorModel FromElement(AutomationElement element, AutomationElement? root) => throw new NotImplementedException();
}
