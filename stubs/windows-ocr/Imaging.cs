// Stand-in for Windows.Graphics.Imaging as OcrService uses it: a decoded image kept as PNG bytes,
// with its pixel format and alpha mode.
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Premultiplied, Straight }

    public sealed class SoftwareBitmap
    {
        internal SoftwareBitmap(byte[] png, BitmapPixelFormat format, BitmapAlphaMode alpha)
        {
            Png = png;
            BitmapPixelFormat = format;
            BitmapAlphaMode = alpha;
        }

        /// <summary>The pixels, encoded as PNG for the recognizer.</summary>
        internal byte[] Png { get; }

        public BitmapPixelFormat BitmapPixelFormat { get; }
        public BitmapAlphaMode BitmapAlphaMode { get; }

        /// <summary>PNG keeps the pixels as they are; only the declared format changes.</summary>
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format, BitmapAlphaMode alpha) =>
            new(source.Png, format, alpha);
    }

    public sealed class BitmapDecoder
    {
        private readonly byte[] _data;

        private BitmapDecoder(byte[] data) => _data = data;

        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            var ms = new MemoryStream();
            stream.Buffer.CopyTo(ms);
            return Task.FromResult(new BitmapDecoder(ms.ToArray()));
        }

        /// <summary>Decodes the image (any format System.Drawing reads) and re-encodes it as 32-bit PNG.</summary>
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            using var input = new MemoryStream(_data);
            using var image = Image.FromStream(input);
            using var bmp = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            using var output = new MemoryStream();
            bmp.Save(output, ImageFormat.Png);
            return Task.FromResult(new SoftwareBitmap(output.ToArray(), BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight));
        }
    }
}
