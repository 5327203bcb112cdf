namespace RpaStudio.Sidecar.Engine;

/// <summary>Perfil de leitura: o completo lê todas as variantes; o rápido só inverte sob suspeita.</summary>
public enum OcrProfile { Thorough, Fast }

/// <summary>Como uma região é lida por OCR (ver <see cref="ElementLocator.ReadRegion"/>).</summary>
public sealed class OcrReadOptions
{
    /// <summary>Margem padrão, em pixels, somada em volta da região.</summary>
    public const int DefaultPadding = 2;

    /// <summary>Para que serve a leitura (aparece no trace)</summary>
    public string Purpose { get; init; } = "";
    /// <summary>Valor esperado, quando há; escolhe a variante mais parecida</summary>
    public string? Expected { get; init; }
    /// <summary>Pixels somados em cada lado da região antes da captura</summary>
    public int Padding { get; init; } = DefaultPadding;
    /// <summary>Campo sigiloso: o trace mascara o texto e a imagem</summary>
    public bool Sensitive { get; init; }
    /// <summary>Lê só a variante invertida (texto claro sobre fundo escuro)</summary>
    public bool Invert { get; init; }
    public OcrProfile Profile { get; init; } = OcrProfile.Thorough;
}
