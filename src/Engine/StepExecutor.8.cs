using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Engine;

// SKELETON (flow, orchestrator and browser handlers): to be written.
public sealed partial class StepExecutor
{
    private StepResultModel ExecForEach(StepModel step, Dictionary<string, object?> context) => throw new NotImplementedException();
    private StepResultModel ExecRunSequence(StepModel step, Dictionary<string, object?> context) => throw new NotImplementedException();
    private Task<StepResultModel> ExecSendLog(StepModel step, Dictionary<string, object?> context) => throw new NotImplementedException();
    private Task<StepResultModel> ExecSendEmail(StepModel step, Dictionary<string, object?> context) => throw new NotImplementedException();
    private Task<StepResultModel> ExecGetAsset(StepModel step, Dictionary<string, object?> context) => throw new NotImplementedException();
    private Task<StepResultModel> ExecSendScreenshot(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private StepResultModel ExecOpenBrowser(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private StepResultModel ExecCloseBrowser(StepModel step) => throw new NotImplementedException();
    private StepResultModel ExecNavigate(StepModel step, Dictionary<string, object?> context) => throw new NotImplementedException();
    private StepResultModel ExecBrowserNavigate(StepModel step) => throw new NotImplementedException();
    private StepResultModel ExecBrowserStatus(StepModel step, Dictionary<string, object?> context) => throw new NotImplementedException();
    private StepResultModel ExecCheckPage(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private StepResultModel ExecClickElement(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
    private StepResultModel ExecFillField(StepModel step, Dictionary<string, object?> context, int timeout) => throw new NotImplementedException();
}
