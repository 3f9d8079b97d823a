using System;
using System.IO;
using ImageMagick;
using ImageMagick.Factories;
using Xunit;

public class ImageProcessingTests : IClassFixture<TestImages>
{
    private readonly TestImages images;

    public ImageProcessingTests(TestImages images) => this.images = images;

    [Fact]
    public void TargetSizeAcceptsOnlyProbesWithinItsBytes()
    {
        using var bitmap = TestImages.NoisyBitmap(64, 64);
        using var image = new ImageProcessing(bitmap);
        using var full = new MemoryStream();
        image.Save(full, ImageProcessing.ImageFormat.Png);
        int kilobytesDown = (int)(full.Length / 1024);
        Assert.NotEqual(0, full.Length % 1024);

        Assert.Equal(1.0, image.CalculateResizeRatio(kilobytesDown + 1, ImageProcessing.ImageFormat.Png));
        Assert.True(image.CalculateResizeRatio(kilobytesDown, ImageProcessing.ImageFormat.Png) < 1.0);
    }

    [Fact]
    public void RemovedTransparencyIsWhiteWhateverTheFileBackground()
    {
        string path = Path.Combine(images.Folder, "clear.png");
        using (var source = new MagickImage(MagickColors.Transparent, 8, 8))
        {
            source.BackgroundColor = MagickColors.Black;
            source.Write(path, MagickFormat.Png);
        }
        using (var read = new MagickImage(path))
            Assert.Equal(MagickColors.Black, read.BackgroundColor);

        Assert.Equal(MagickColors.White, FirstPixelAfterReading(path, false));
        Assert.Equal(0, FirstPixelAfterReading(path, true).A);
    }

    private static IMagickColor<byte> FirstPixelAfterReading(string path, bool isMaintainTransparency)
    {
        using var image = new ImageProcessing(path, isMaintainTransparency);
        using var stream = new MemoryStream();
        image.Save(stream, ImageProcessing.ImageFormat.Png);
        using var saved = new MagickImage(stream.ToArray());
        return saved.GetPixels().GetPixel(0, 0).ToColor();
    }

    [Fact]
    public void WebPReadsBackAsTheKindItWasSavedAs()
    {
        using var bitmap = TestImages.NoisyBitmap(16, 16);
        using var image = new ImageProcessing(bitmap);
        foreach (var format in new[] { ImageProcessing.ImageFormat.WebPLossless, ImageProcessing.ImageFormat.WebPLossy })
        {
            string path = Path.Combine(images.Folder, format + ".webp");
            using (var output = File.Create(path))
                image.Save(output, format);
            using var read = new ImageProcessing(path, true);
            Assert.Equal(format, read.Format);
        }
    }

    [Fact]
    public void HeicIsWrittenAtTheSameSizeWithItsQualityOrLosslessAndQualityIsBounded()
    {
        using var bitmap = TestImages.NoisyBitmap(40, 30);
        using var image = new ImageProcessing(bitmap);
        using var saved = SavedHeic(image, ImageProcessing.ImageFormat.HeicLossy, 90);
        Assert.Equal(MagickFormat.Heic, saved.Format);
        Assert.Equal((40u, 30u), (saved.Width, saved.Height));

        using var source = new MagickFactory().Image.Create(bitmap);
        double lossy = saved.Compare(source, ErrorMetric.RootMeanSquared);
        using var low = SavedHeic(image, ImageProcessing.ImageFormat.HeicLossy, 10);
        using var lossless = SavedHeic(image, ImageProcessing.ImageFormat.HeicLossless, 0);
        Assert.True(low.Compare(source, ErrorMetric.RootMeanSquared) > lossy);
        Assert.True(lossless.Compare(source, ErrorMetric.RootMeanSquared) < lossy);

        Assert.Throws<ArgumentOutOfRangeException>(() => image.Save(new MemoryStream(), ImageProcessing.ImageFormat.HeicLossy, 101));
    }

    private static MagickImage SavedHeic(ImageProcessing image, ImageProcessing.ImageFormat format, uint quality)
    {
        using var stream = new MemoryStream();
        image.Save(stream, format, quality);
        return new MagickImage(stream.ToArray());
    }
}
