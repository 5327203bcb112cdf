/*
 * Checks that when the top-level window enumeration throws, a checkApp step run through
 * StepExecutor reports failure with an error that starts with that exception's message, and stores
 * nothing under its saveTo key.
 */
using System.Text.Json;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Tests;

public class DesktopStepsTests
{
    // Without Windows the window lookup cannot run: a desktop step must fail with that cause,
    // never answer as if it had looked (checkApp "false").
    [Fact]
    public void DesktopStepFailsWithTheRealCause()
    {
        // The expected cause comes from calling the lookup itself, so the assertion holds whatever
        // message the platform gives.
        var cause = Assert.ThrowsAny<Exception>(() => TopLevelWindows.Enumerate()).Message;
        var host = new AutomationHost();
        var locator = new ElementLocator(host);
        var resolver = new PlaceholderResolver(new CredentialProvider());
        var exec = new StepExecutor(host, locator, resolver, new ScreenshotService(), HighlightOverlay.StartOnOwnThread(), new ExtensionBridge());
        var step = new StepModel
        {
            Id = "s1", Type = "checkApp", TimeoutMs = 2000, Params = JsonDocument.Parse("""{"saveTo":"aberto"}""").RootElement,
            Selector = new SelectorModel { Window = new SelectorWindow { Title = "Bloco de notas" } },
        };
        var context = new Dictionary<string, object?>();

        var result = exec.Execute(step, context);

        Assert.False(result.Ok);
        Assert.StartsWith(cause, result.Error);
        // saveTo names the context key, so its absence shows that no answer was recorded.
        Assert.False(context.ContainsKey("aberto"));
    }
}
