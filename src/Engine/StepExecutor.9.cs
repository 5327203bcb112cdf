using FlaUI.Core.AutomationElements;
using FlaUI.Core.WindowsAPI;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Engine;

// SKELETON (NBS handlers): to be written.
public sealed partial class StepExecutor
{
    private StepResultModel ExecNbsSelectCompany(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private StepResultModel ExecNbsFillAndWait(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private StepResultModel ExecNbsGridCell(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private StepResultModel ExecNbsTypeField(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private string ReadGridColumn(SelectorWindow scope, (string Name, int OffsetX, int Width, string? SaveTo) column, int y, int height, string? expected = null, string? kind = null) => throw new NotImplementedException();
    private bool TypeIntoMaskedField(nint hwnd, NativeMethods.RECT windowRect, AutomationElement field, string text) => throw new NotImplementedException();
    private bool TypeIntoLookup(AutomationElement lookup, string value, nint winHwnd, VirtualKeyShort confirmKey) => throw new NotImplementedException();
    private bool SelectInLookupByScrolling(AutomationElement win, AutomationElement lookup, nint winHwnd, string candidate, out string selected, int maxSteps, bool fromTop) => throw new NotImplementedException();
}
