namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Resolve credenciais por nome e campo: primeiro o store local de demonstração, depois o
/// cache em memória e, por fim, o Orchestrator (se configurado).
/// </summary>
public sealed class CredentialProvider
{
    private readonly Dictionary<string, Dictionary<string, string>> _store =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["demo"] = new(StringComparer.OrdinalIgnoreCase) { ["user"] = "usuario", ["pass"] = "<DEMO_PASSWORD>" },
        };

    /// <summary>Cliente do Orchestrator consultado quando o store local não tem a credencial.</summary>
    private readonly OrchestratorClient _orchestrator = new();

    /// <summary>Cache in-memory da resposta do Orchestrator (uma credencial pode aparecer em vários steps).</summary>
    private readonly Dictionary<string, string> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Store local, depois cache, depois Orchestrator. Qualquer falha de lookup/transporte
    /// devolve false.
    /// </summary>
    public bool TryResolve(string credentialName, string field, out string? value)
    {
        // Initialized because out parameters must be set on every path, including the early false
        // returns.
        value = "";
        // 1) estático: demo local
        if (_store.TryGetValue(credentialName, out var fields) && fields.TryGetValue(field, out value))
            return true;

        // 2) cache volatil do Orchestrator
        var cacheKey = credentialName + "|" + field;
        if (_cache.TryGetValue(cacheKey, out value)) return true;

        // 3) lookup no Orchestrator.
        if (!_orchestrator.IsConfigured) return false;
        try
        {
            // Blocks on the async call; the caller's thread waits for the network reply.
            var (found, v, _) = _orchestrator.GetAssetAsync(credentialName, field).GetAwaiter().GetResult();
            // A missing asset or a null value is not cached, so a later call asks the Orchestrator
            // again.
            if (!found || v is null) return false;
            _cache[cacheKey] = v;
            value = v;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
