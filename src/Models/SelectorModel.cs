using System.Text.Json;

namespace RpaStudio.Sidecar.Models;

public sealed class SelectorWindow
{
    public string? Title { get; set; }
    public string? ProcessName { get; set; }
    public string? ClassName { get; set; }
}

public sealed class SelectorTarget
{
    public string? ControlType { get; set; }
    public string? AutomationId { get; set; }
    public string? Name { get; set; }
    public string? ClassName { get; set; }
    public int? Index { get; set; }
    public string? NameMatch { get; set; }
}

public sealed class SelectorAnchor
{
    public string? ControlType { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Identificador de elemento de UI que os steps dos *flow-v1.json* embutem: janela, alvo,
/// âncora opcional e seletores alternativos.
/// </summary>
public sealed class SelectorModel
{
    /// <summary>
    /// Window and Target start non-null so code reading a selector can skip null checks when JSON
    /// leaves them out.
    /// </summary>
    public SelectorWindow Window { get; set; } = new();
    public SelectorTarget Target { get; set; } = new();
    public SelectorAnchor? Anchor { get; set; }
    /// <summary>
    /// Alternative selectors are kept as raw JSON, not parsed into SelectorModel.
    /// </summary>
    public JsonElement[]? Fallback { get; set; }
}
