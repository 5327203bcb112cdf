using System.Text.Json;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Tests;

public class DesktopStepsTests
{
    // Without Windows the window lookup cannot run: each desktop step must fail with that cause,
    // never answer as if it had looked (checkApp "false", a wait that times out).
    [Theory]
    [InlineData("typeInto", """{"text":"{{credential:erp.senha}}"}""")]
    [InlineData("checkApp", """{"saveTo":"aberto"}""")]
    [InlineData("waitWindow", """{"state":"disappear"}""")]
    [InlineData("setWindowBounds", """{"width":800}""")]
    public void DesktopStepFailsWithTheRealCause(string type, string param)
    {
        var cause = Assert.ThrowsAny<Exception>(() => TopLevelWindows.Enumerate()).Message;
        var host = new AutomationHost();
        var locator = new ElementLocator(host);
        var resolver = new PlaceholderResolver(new CredentialProvider());
        var exec = new StepExecutor(host, locator, resolver, new ScreenshotService(), HighlightOverlay.StartOnOwnThread(), new ExtensionBridge());
        var step = new StepModel
        {
            Id = "s1", Type = type, TimeoutMs = 2000, Params = JsonDocument.Parse(param).RootElement,
            Selector = new SelectorModel { Window = new SelectorWindow { Title = "Bloco de notas" } },
        };
        var context = new Dictionary<string, object?>();

        var result = exec.Execute(step, context);

        Assert.False(result.Ok);
        Assert.StartsWith(cause, result.Error);
        Assert.False(context.ContainsKey("aberto"));
    }
}
