/*
 * Builds a FlowExecutor the way the program wires its services. Flows are written as JSON with '
 * for " and run with their results materialized, and Set builds a setVariable step.
 */
using System.Text.Json;
using RpaStudio.Sidecar.Engine;
using RpaStudio.Sidecar.Models;
using RpaStudio.Sidecar.Ui;

namespace RpaStudio.Sidecar.Tests;

/// <summary>Builds the executors as the program does and runs flows written as JSON with ' for ".</summary>
static class Harness
{
    public static FlowExecutor Flow(HighlightOverlay overlay, ExtensionBridge? bridge = null)
    {
        var host = new AutomationHost();
        var locator = new ElementLocator(host);
        var resolver = new PlaceholderResolver(new CredentialProvider());
        // Without a bridge, a fresh ExtensionBridge that never gets a socket is used.
        var exec = new StepExecutor(host, locator, resolver, new ScreenshotService(), overlay, bridge ?? new ExtensionBridge());
        return new FlowExecutor(exec);
    }

    /// <summary>
    /// Every apostrophe becomes a quote, so test values cannot contain one.
    /// </summary>
    public static JsonElement Json(string text) => JsonDocument.Parse(text.Replace('\'', '"')).RootElement;

    public static List<StepResultModel> Run(this FlowExecutor flow, string steps, Dictionary<string, object?> context) =>
        flow.Execute(FlowJson.ParseSteps(Json(steps)), context).ToList();

    public static string Set(string name, string value) =>
        "{'id':'set-" + name + "','type':'setVariable','params':{'name':'" + name + "','value':'" + value + "'}}";
}
