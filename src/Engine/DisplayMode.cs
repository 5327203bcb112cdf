namespace RpaStudio.Sidecar.Engine;

/// <summary>One screen mode. <see cref="ToString"/> renders the canonical
/// <c>WxH@HzHz/Bpp</c> form (e.g. <c>1920x1080@60Hz/32bpp</c>).</summary>
public sealed record DisplayMode(int Width, int Height, int Bpp, int Hz)
{
    /// <summary>
    /// Text order swaps Bpp and Hz: (1920,1080,32,60) gives "1920x1080@60Hz/32bpp".
    /// </summary>
    public override string ToString() => $"{Width}x{Height}@{Hz}Hz/{Bpp}bpp";
}
