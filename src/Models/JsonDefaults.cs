using System.Text.Json;
using System.Text.Json.Serialization;

namespace RpaStudio.Sidecar.Models;

public static class JsonDefaults
{
    /// <summary>
    /// Opções canônicas de (des)serialização: camelCase, null omitido na escrita.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
