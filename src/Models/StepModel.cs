using System.Text.Json;

namespace RpaStudio.Sidecar.Models;

/// <summary>Step do *flow-v1.json* conforme a projeção do sidecar.</summary>
public sealed class StepModel
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Label { get; set; }
    public int? TimeoutMs { get; set; }
    public int? DelayBeforeMs { get; set; }
    public int? DelayAfterMs { get; set; }
    /// <summary>
    /// Set to true or false by the flow parser, never left null there.
    /// </summary>
    public bool? ContinueOnError { get; set; }
    public SelectorModel? Selector { get; set; }
    public JsonElement Params { get; set; }
    /// <summary>Condição do if.</summary>
    public ConditionModel? Condition { get; set; }
    /// <summary>Condição do while.</summary>
    public ConditionModel? WhileCondition { get; set; }
    /// <summary>Ramo-então do if.</summary>
    public List<StepModel>? Then { get; set; }
    /// <summary>Ramo-senão do if.</summary>
    public List<StepModel>? Else { get; set; }
    /// <summary>Corpo do while/foreach/try</summary>
    public List<StepModel>? Body { get; set; }
    /// <summary>Fallback do try (catch).</summary>
    public List<StepModel>? Fallback { get; set; }
}

public sealed class SequenceModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Params { get; set; } = [];
    public List<StepModel> Body { get; set; } = [];
}

public sealed class StepResultModel
{
    public string StepId { get; set; } = "";
    public bool Ok { get; set; }
    public object? Output { get; set; }
    public string? Error { get; set; }
    public string? ScreenshotRef { get; set; }
    /// <summary>Encerra o flow: o chamador não executa o próximo step.</summary>
    public bool EndFlow { get; set; }
    /// <summary>
    /// Detalhe do passo que o runtime registra no log (ex.: o item falho em vez do título
    /// da janela).
    /// </summary>
    public string? Detail { get; set; }
    /// <summary>
    /// Leituras de OCR capturadas durante o passo.
    /// </summary>
    public List<RpaStudio.Sidecar.Engine.OcrReadRecord>? Ocr { get; set; }
}

/// <summary>Janela de nível superior aberta no momento (lista do wizard do seletor).</summary>
public sealed class WindowInfoModel
{
    public string Title { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string? ClassName { get; set; }
    public int ProcessId { get; set; }
}

/// <summary>
/// Retângulo em coordenadas de tela (px).
/// </summary>
public sealed class RectModel
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}

/// <summary>Nó da árvore de controles.</summary>
public sealed class UiTreeNodeModel
{
    public string ControlType { get; set; } = "";
    public string? Name { get; set; }
    public string? AutomationId { get; set; }
    public string? ClassName { get; set; }
    public RectModel? Rect { get; set; }
    public List<UiTreeNodeModel>? Children { get; set; }
}

/// <summary>Contexto de UI (janelas, janela focada, árvore e captura de tela).</summary>
public sealed class ContextSnapshotModel
{
    public List<WindowInfoModel> Windows { get; set; } = [];
    public WindowInfoModel? FocusedWindow { get; set; }
    public UiTreeNodeModel? Tree { get; set; }
    public string? ScreenshotBase64 { get; set; }
}
