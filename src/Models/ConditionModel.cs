namespace RpaStudio.Sidecar.Models;

/// <summary>
/// Condição de um `if`/`while`: operador sobre <c>Left</c>/<c>Right</c> ou, para condições de
/// janela, a janela/título a procurar.
/// </summary>
public sealed class ConditionModel
{
    public string? Kind { get; set; }
    public string Left { get; set; } = "";
    /// <summary>
    /// With no operator given, the condition compares with "eq".
    /// </summary>
    public string Op { get; set; } = "eq";
    public string? Right { get; set; }

    public SelectorWindow? Window { get; set; }
    public string? Title { get; set; }
    public string? Match { get; set; }
}
