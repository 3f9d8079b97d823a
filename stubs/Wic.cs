// Stand-in for the package WIC.DotNet and Windows' Imaging Component, which these machines lack:
// only the members that ImageProcessing.SaveHeic calls. The decoder reads a BMP through
// System.Drawing, and the frame's Commit encodes HEIC by running Debian's heif-enc (package
// libheif-examples), since Magick.NET reads HEIC but cannot write it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace WIC;

public enum ContainerFormat { Heif }

public enum WICBitmapEncoderCacheOption { WICBitmapEncoderNoCache }

public enum WICDecodeOptions { WICDecodeMetadataCacheOnDemand }

public interface IWICBitmapFrameDecode
{
    Bitmap Bitmap { get; }
}

public interface IWICBitmapDecoder
{
    IWICBitmapFrameDecode GetFrame(int index);
}

public static class StreamExtensions
{
    /// <summary>There is no COM here: the encoder writes to the .NET stream itself.</summary>
    public static Stream AsCOMStream(this Stream stream) => stream;
}

public class WICImagingFactory
{
    public WICBitmapEncoder CreateEncoder(ContainerFormat format) => new WICBitmapEncoder();

    public IWICBitmapDecoder CreateDecoderFromStream(Stream stream, WICDecodeOptions options) =>
        new BmpDecoder(new Bitmap(stream));

    private class BmpDecoder : IWICBitmapDecoder, IWICBitmapFrameDecode
    {
        public Bitmap Bitmap { get; }

        public BmpDecoder(Bitmap bitmap) => Bitmap = bitmap;

        // A BMP holds a single frame.
        public IWICBitmapFrameDecode GetFrame(int index) => this;
    }
}

public class WICBitmapEncoder
{
    private Stream _output;

    public void Initialize(Stream output, WICBitmapEncoderCacheOption cacheOption) => _output = output;

    /// <summary>
    /// The property bag holds encoder options: ImageQuality from 0 to 1 and Lossless. None set means
    /// heif-enc's defaults.
    /// </summary>
    public WICBitmapFrameEncode CreateNewFrame(out IDictionary<string, object> propertyBag)
    {
        propertyBag = new Dictionary<string, object>();
        return new WICBitmapFrameEncode(_output);
    }

    /// <summary>The frame's Commit has already written the file.</summary>
    public void Commit() => _output.Flush();
}

public class WICBitmapFrameEncode
{
    private readonly Stream _output;
    private Bitmap _source;
    private IDictionary<string, object> _options;

    public WICBitmapFrameEncode(Stream output) => _output = output;

    public void Initialize(IDictionary<string, object> propertyBag) => _options = propertyBag;

    /// <summary>
    /// The source is copied, as its decoder's stream may close before Commit. A null rect, the
    /// only one SaveHeic passes, means the whole image.
    /// </summary>
    public void WriteSource(IWICBitmapFrameDecode source, Rectangle? rect)
    {
        _source = new Bitmap(source.Bitmap);
    }

    public void Commit()
    {
        string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        string output = Path.ChangeExtension(input, ".heic");
        try
        {
            _source.Save(input, System.Drawing.Imaging.ImageFormat.Png);
            // Lossless needs full chroma and RGB samples as well as -L, or colours still change.
            string options = _options.TryGetValue("Lossless", out object lossless) && (bool)lossless
                ? "-L -p chroma=444 --matrix_coefficients=0"
                : _options.TryGetValue("ImageQuality", out object quality) ? $"-q {Math.Round((float)quality * 100)}" : "";
            var startInfo = new ProcessStartInfo("heif-enc", $"{options} \"{input}\" -o \"{output}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(startInfo);
            string printed = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"heif-enc failed: {printed}");

            using var encoded = File.OpenRead(output);
            encoded.CopyTo(_output);
        }
        finally
        {
            File.Delete(input);
            File.Delete(output);
        }
    }
}
