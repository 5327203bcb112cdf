using System.Drawing;

namespace RpaStudio.Sidecar.Engine;

/// <summary>
/// Uma variante processada do mesmo PNG capturado, com o texto e o tempo que veio dela.
/// </summary>
public sealed record OcrVariantRead(string Name, string Text, int Ms);

/// <summary>
/// Resultado estruturado de uma leitura por OCR: a captura acontece uma vez, o reconhecimento
/// roda em cada variante e uma delas é a ganhadora.
/// </summary>
public sealed class OcrReadResult
{
    /// <summary>Texto do ganhador; "" se nada foi lido</summary>
    public string Text { get; init; } = "";
    /// <summary>Nome da variante ganhadora; "" se nada.</summary>
    public string Winner { get; init; } = "";
    /// <summary>Resultados por variante, para o diagnóstico.</summary>
    public IReadOnlyList<OcrVariantRead> Variants { get; init; } = Array.Empty<OcrVariantRead>();
    /// <summary>PNG RAW da captura (antes de qualquer variante); null se a tela não foi capturada</summary>
    public byte[]? RawPng { get; init; }
    /// <summary>Região lida, em coordenadas da tela</summary>
    public Rectangle Region { get; init; }
    /// <summary>Verdadeiro se a tela foi capturada (o texto pode mesmo assim vir vazio)</summary>
    public bool Captured => RawPng != null;
}
