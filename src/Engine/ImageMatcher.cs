using System.Drawing;

namespace RpaStudio.Sidecar.Engine;

public static class ImageMatcher
{
    public static Point? Find(Bitmap haystack, Bitmap needle) => throw new NotImplementedException();
}
