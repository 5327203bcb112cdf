// Stand-in for the Windows Runtime types that OcrService uses (Windows.Foundation,
// Windows.Globalization, Windows.Storage.Streams): the called members only, so the sidecar
// builds and runs off Windows. Recognition itself is in Ocr.cs.
namespace Windows.Foundation
{
    /// <summary>Retângulo em pixels da imagem reconhecida.</summary>
    public readonly struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}

namespace Windows.Globalization
{
    /// <summary>Idioma identificado pela tag BCP-47 (ex.: "pt-BR").</summary>
    public sealed class Language
    {
        public Language(string languageTag) => LanguageTag = languageTag;

        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>Fluxo em memória com posição, como o do WinRT.</summary>
    public sealed class InMemoryRandomAccessStream
    {
        internal MemoryStream Buffer { get; } = new();

        public void Seek(ulong position) => Buffer.Position = (long)position;
    }

    /// <summary>Escreve bytes no fluxo; ao ser descartado fecha o fluxo, salvo depois de DetachStream.</summary>
    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream? _stream;

        public DataWriter(InMemoryRandomAccessStream stream) => _stream = stream;

        public void WriteBytes(byte[] value) => Stream.Buffer.Write(value, 0, value.Length);

        public Task<uint> StoreAsync() => Task.FromResult((uint)Stream.Buffer.Length);

        public Task<bool> FlushAsync()
        {
            Stream.Buffer.Flush();
            return Task.FromResult(true);
        }

        public InMemoryRandomAccessStream DetachStream()
        {
            var s = Stream;
            _stream = null;
            return s;
        }

        public void Dispose()
        {
            _stream?.Buffer.Dispose();
            _stream = null;
        }

        private InMemoryRandomAccessStream Stream =>
            _stream ?? throw new ObjectDisposedException(nameof(DataWriter));
    }
}
