using RpaStudio.Sidecar.Models;

namespace RpaStudio.Sidecar.Engine;

public sealed class HttpRequestExecutor
{
    private readonly PlaceholderResolver _resolver;

    public HttpRequestExecutor(PlaceholderResolver resolver) => _resolver = resolver;

    public Task<(bool success, object? output, string? error)> ExecuteAsync(StepModel step, Dictionary<string, object?> context, int timeoutMs)
        => throw new NotImplementedException();
}
