using System;
using System.Drawing;
using System.IO;
using ImageMagick;
using MileVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Makes the test images in a folder of their own, deleted afterwards.</summary>
public class TestImages : IDisposable
{
    static TestImages() => Program.LoadMagickNativeLibrary();

    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    /// <summary>Random pixels from a fixed seed, which no encoder can shrink much.</summary>
    public static Bitmap NoisyBitmap(int width, int height)
    {
        var random = new Random(1);
        var bitmap = new Bitmap(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
        return bitmap;
    }

    /// <summary>Writes noise in the format that the name's extension gives.</summary>
    public string Noisy(string name, int width, int height)
    {
        string path = Path.Combine(Folder, name);
        using var bitmap = NoisyBitmap(width, height);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        using var image = new MagickImage(stream.ToArray());
        image.Write(path);
        return path;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
