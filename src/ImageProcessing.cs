/*
 * Wraps one GDI+ bitmap, either loaded through Magick.NET with its source format recorded or
 * copied from another bitmap, and re-encodes it: PNG, JPEG and WebP go through Magick.NET, HEIC
 * through the Windows Imaging Component. Save first settles a quality value and then dispatches by
 * format. CalculateResizeRatio repeatedly resizes and saves throwaway copies to find a scale that
 * meets a byte budget. Format-name strings are normalized before being mapped to formats and
 * extensions. A static, reusable preview window shows a scaled thumbnail with format, file size
 * and dimensions, and InitializePreview supplies the owner that new preview windows receive.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ImageMagick;
using ImageMagick.Factories;
using System.Drawing.Imaging;
using System.IO;
using WIC;
using Dark.Net;
using MileVex;

public class ImageProcessing : IDisposable
{
    public enum ImageFormat { Png, Jpeg, WebPLossless, WebPLossy, HeicLossless, HeicLossy }
    /// <summary>
    /// Owned by this instance: Resize replaces it and Dispose releases it.
    /// </summary>
    private Bitmap _bitmap;
    /// <summary>
    /// Set from the decoded file; the Bitmap constructor leaves it at the enum default Png.
    /// GetImageFormat and GetOutputExtension fall back to it.
    /// </summary>
    public ImageFormat Format;

    /// <summary>
    /// One preview window shared by every call; ShowPreview recreates it when it is null or
    /// disposed.
    /// </summary>
    private static ImagePreviewForm previewForm;
    private const int PreviewWidth = 300;  // プレビューサイズ
    private const int PreviewHeight = 200;
    private static Form ownerForm;  // テーマ適用のために必要
    public int Width => _bitmap.Width;
    public int Height => _bitmap.Height;
    public ImageProcessing(string filePath, bool isMaintainTransparency)
    {
        using var image = new MagickImage(filePath);

        // フォーマットを判定
        switch (image.Format)  // MagickFormatからImageFormatに変換
        {
            case MagickFormat.Png:
                Format = ImageFormat.Png;
                break;
            case MagickFormat.Jpeg:
                Format = ImageFormat.Jpeg;
                break;
            case MagickFormat.WebP:
                // A decoded quality of exactly 100 is taken as lossless; any other value, e.g. 90,
                // counts as lossy.
                Format = image.Quality == 100 ? ImageFormat.WebPLossless : ImageFormat.WebPLossy;
                break;
            case MagickFormat.Heic:
                Format = image.Quality == 100 ? ImageFormat.HeicLossless : ImageFormat.HeicLossy;
                break;
            default:
                throw new NotSupportedException($"未対応のフォーマット: {image.Format}");
        }

        if (!isMaintainTransparency)
        {
            // Setting the background before removing alpha makes formerly transparent areas come
            // out white.
            image.BackgroundColor = new MagickColor("white");
            image.Alpha(AlphaOption.Remove);  // 透明度を削除
        }

        using var converted = image.ToBitmap();
        // Copying into a new Bitmap lets the converted bitmap be disposed at the end of the
        // constructor while this instance keeps its own copy.
        _bitmap = new Bitmap(converted);
    }

    public ImageProcessing(Bitmap bmp)
    {
        // Copies the caller's bitmap, so the caller keeps ownership of the original.
        _bitmap = new Bitmap(bmp);
    }

    /// <summary>
    /// A quality of 0 means "use the format default".
    /// </summary>
    public void Save(Stream outputStream, ImageFormat format, uint quality = 0)
    {
        // 出力フォーマットに応じて品質を決定
        switch (format)
        {
            case ImageFormat.Png:
                // PNG and the lossless formats ignore the caller's quality, e.g. Save(s, Png, 50)
                // still encodes with 95.
                quality = 95;
                break;
            case ImageFormat.WebPLossless:
            case ImageFormat.HeicLossless:
                quality = 100;
                break;
            // JPEG with 0 becomes 80 and lossy WebP/HEIC with 0 becomes 75; any non-zero value,
            // e.g. 90, passes through unchanged.
            case ImageFormat.Jpeg:
                if (quality == 0) quality = 80;
                break;
            case ImageFormat.WebPLossy:
            case ImageFormat.HeicLossy:
                if (quality == 0) quality = 75;
                break;
        }

        switch (format)
        {
            case ImageFormat.Png:
            case ImageFormat.Jpeg:
            case ImageFormat.WebPLossless:
            case ImageFormat.WebPLossy:
                SaveWithMagick(outputStream, format, quality);
                break;

            case ImageFormat.HeicLossless:
            case ImageFormat.HeicLossy:
                SaveHeic(outputStream, format == ImageFormat.HeicLossless, quality);
                break;
            default:
                throw new ArgumentException("Unsupported image format", nameof(format));

        }
    }
    private void SaveWithMagick(Stream outputStream, ImageFormat format, uint quality)
    {
        using var source = new MagickFactory().Image.Create(_bitmap);
        using var image = new MagickImage(source);
        image.Quality = quality;

        MagickFormat magickFormat;
        switch (format)
        {
            case ImageFormat.Png:
                magickFormat = MagickFormat.Png;
                // パレット化を無効にするための設定
                image.Settings.SetDefine(MagickFormat.Png, "compression-level", "9");
                image.Settings.SetDefine(MagickFormat.Png, "compression-strategy", "4");  // Filtered
                image.SetAttribute("png:exclude-chunks", "tEXt,cHRM,pHYs");  // チャンク削減
                break;
            case ImageFormat.Jpeg:
                magickFormat = MagickFormat.Jpeg;
                image.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", "4:2:0");  // 色差サンプリング
                image.Alpha(AlphaOption.Remove);  // JPGの場合は透過を削除
                break;
            case ImageFormat.WebPLossless:
            case ImageFormat.WebPLossy:
                magickFormat = MagickFormat.WebP;
                // A single WebP encoder serves both variants; this define selects the mode.
                image.Settings.SetDefine(MagickFormat.WebP, "lossless",
                    format == ImageFormat.WebPLossless ? "true" : "false");
                if (format == ImageFormat.WebPLossy)
                {
                    image.Settings.SetDefine(MagickFormat.WebP, "method", "4");  // 品質優先の圧縮方式
                }
                break;
            default:
                throw new ArgumentException("Unsupported format for Magick.NET", nameof(format));
        }

        image.Write(outputStream, magickFormat);
    }


    private void SaveHeic(Stream outputStream, bool isLossless, uint quality)
    {
        if (_bitmap == null)
        {
            throw new InvalidOperationException("Bitmap is not initialized");
        }

        // Quality is later scaled to the 0–1 range of the WIC property, e.g. 75 becomes 0.75.
        if (quality > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(quality), "Quality must be between 0 and 100");
        }

        var factory = new WICImagingFactory();
        var encoder = factory.CreateEncoder(ContainerFormat.Heif);

        encoder.Initialize(outputStream.AsCOMStream(), WICBitmapEncoderCacheOption.WICBitmapEncoderNoCache);

        // Encoder options have to be in the property bag before the frame is initialized with it.
        var frame = encoder.CreateNewFrame(out var propertyBag);
        propertyBag["ImageQuality"] = quality / 100f;
        propertyBag["Lossless"] = isLossless;

        frame.Initialize(propertyBag);

        using (var memoryStream = new MemoryStream())
        {
            // The bitmap is round-tripped through an in-memory BMP so WIC can decode it into a
            // frame source; the memory stream stays open until WriteSource has consumed the
            // decoded frame.
            _bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
            memoryStream.Position = 0;

            IWICBitmapDecoder decoder = factory.CreateDecoderFromStream(
                memoryStream,
                WICDecodeOptions.WICDecodeMetadataCacheOnDemand);

            frame.WriteSource(decoder.GetFrame(0), null);
        }

        // The frame is committed before the encoder; together they finish writing the HEIC data to
        // the output stream.
        frame.Commit();

        encoder.Commit();
    }

    public void Resize(int width, int height)
    {
        // Same size returns early and leaves the existing bitmap untouched.
        if (_bitmap.Width == width && _bitmap.Height == height)
            return;

        Bitmap resizedImage = new Bitmap(width, height);

        using (Graphics g = Graphics.FromImage(resizedImage))
        {
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.DrawImage(_bitmap, 0, 0, width, height);
        }

        // Releases the old bitmap only after it has been drawn into the new one; the field then
        // points at the replacement.
        Dispose();
        _bitmap = resizedImage;
    }
    /// <summary>
    /// Binary search over the scale factor in [0.1, 1.0]. Each trial resizes a copy, encodes it at
    /// default quality into a SizeCalculatingStream and compares its Length with the budget,
    /// narrowing toward the largest factor that fits targetSizeKB.
    /// </summary>
    public double CalculateResizeRatio(int targetSizeKB, ImageFormat format)
    {
        double minRatio = 0.1;  // 最小縮小率を0.1に設定
        double maxRatio = 1.0;
        double trialRatio = maxRatio;
        double largestFittingRatio = minRatio;
        int iterationLimit = 8;
        double convergenceThreshold = 0.05;

        // Stops after 8 trials or once the range is narrower than 0.05. If full size fits on the
        // first trial, both bounds become 1.0 and 1.0 is returned. If nothing fits, the trials run
        // 1.0, 0.55, 0.325, 0.2125, 0.156, 0.128 and the result is the untested floor 0.1.
        for (int i = 0; i < iterationLimit; i++)
        {
            using (var stream = new SizeCalculatingStream())
            {
                int newWidth = (int)(_bitmap.Width * trialRatio);
                int newHeight = (int)(_bitmap.Height * trialRatio);

                // Each trial works on a copy, so _bitmap itself is never resized here.
                using (var tempProcessor = FromBitmap(_bitmap))
                {
                    tempProcessor.Resize(newWidth, newHeight);
                    tempProcessor.Save(stream, format, 0);
                }

                // The KB budget is multiplied in long arithmetic so large targets cannot overflow
                // int.
                if (stream.Length <= targetSizeKB * 1024L)
                {
                    largestFittingRatio = trialRatio;
                    minRatio = trialRatio;
                    // A fit raises the lower bound and tries the midpoint toward the upper bound,
                    // e.g. a fit at 0.55 with max 1.0 next tries 0.775.
                    trialRatio = (trialRatio + maxRatio) / 2;
                }
                else
                {
                    // A miss lowers the upper bound, e.g. a miss at 1.0 with min 0.1 next tries
                    // 0.55.
                    maxRatio = trialRatio;
                    trialRatio = (minRatio + trialRatio) / 2;
                }

                if (maxRatio - minRatio < convergenceThreshold)
                    break;
            }
        }

        return largestFittingRatio;
    }

    public void Dispose()
    {
        // Resize also calls this to release the bitmap it is about to replace.
        _bitmap?.Dispose();
    }

    public static ImageProcessing FromBitmap(Bitmap bitmap)
    {
        return new ImageProcessing(bitmap);
    }

    public ImageFormat GetImageFormat(string fileType)
    {
        // Case, spaces and tabs are ignored, so "WebP (Lossless)" matches "webp(lossless)";
        // unrecognized names fall back to the source Format.
        switch (fileType.ToLower().Replace(" ", "").Replace("\t", ""))
        {
            case "png":
                return ImageFormat.Png;
            case "jpeg":
                return ImageFormat.Jpeg;
            case "webp(lossless)":
                return ImageFormat.WebPLossless;
            case "webp(lossy)":
                return ImageFormat.WebPLossy;
            case "heic(lossless)":
                return ImageFormat.HeicLossless;
            case "heic(lossy)":
                return ImageFormat.HeicLossy;
            default:
                return Format;
        }
    }

    public string GetOutputExtension(string fileType)
    {
        // Uses the same normalization as GetImageFormat; the fallback maps the source Format to
        // its extension, and JPEG maps to .jpg on both paths.
        switch (fileType.ToLower().Replace(" ", "").Replace("\t", ""))
        {
            case "png":
                return ".png";
            case "jpeg":
                return ".jpg";
            case "webp(lossless)":
            case "webp(lossy)":
                return ".webp";
            case "heic(lossless)":
            case "heic(lossy)":
                return ".heic";
            default:
                switch (Format)
                {
                    case ImageFormat.Png:
                        return ".png";
                    case ImageFormat.Jpeg:
                        return ".jpg";
                    case ImageFormat.WebPLossless:
                    case ImageFormat.WebPLossy:
                        return ".webp";
                    case ImageFormat.HeicLossless:
                    case ImageFormat.HeicLossy:
                        return ".heic";
                    default:
                        throw new NotSupportedException();
                }
        }
    }

    // プレビューの初期化
    public static void InitializePreview(Form owner)
    {
        // ShowPreview uses this as the owner only when it has to create a new preview window.
        ownerForm = owner;
    }

    public static void ShowPreview(string filePath, Point screenLocation)
    {
        // Missing or zero-length files are ignored, leaving any open preview as it is.
        if (!File.Exists(filePath))
            return;

        FileInfo fileInfo = new FileInfo(filePath);
        if (fileInfo.Length == 0)
            return;

        try
        {
            if (previewForm == null || previewForm.IsDisposed)
            {
                previewForm = new ImagePreviewForm(ownerForm);
                
                // The window frame follows the system theme, while ApplyTheme below recolors the
                // contents on every call.
                DarkNet.Instance.SetWindowThemeForms(previewForm, Theme.Auto);
            }

            // テーマの設定
            previewForm.ApplyTheme(DarkNet.Instance.EffectiveCurrentProcessThemeIsDark);

            // Passing true keeps transparency, so the thumbnail is not flattened onto white.
            using (var imageProcessor = new ImageProcessing(filePath, true))
            {
                // Fits the image inside 300x200 and keeps its aspect ratio: 1200x300 gives
                // min(0.25, 0.667) = 0.25, so 300x75, and a 150x100 image is enlarged by 2 to
                // 300x200.
                double ratio = Math.Min((double)PreviewWidth / imageProcessor.Width,
                                      (double)PreviewHeight / imageProcessor.Height);
                int previewWidth = (int)(imageProcessor.Width * ratio);
                int previewHeight = (int)(imageProcessor.Height * ratio);

                // The preview window takes over this bitmap and disposes it when the next preview
                // replaces it.
                Bitmap preview = new Bitmap(previewWidth, previewHeight);
                using (Graphics g = Graphics.FromImage(preview))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(imageProcessor._bitmap, 0, 0, previewWidth, previewHeight);
                }

                string previewText = $"{Path.GetFileName(filePath)}\n" +
                                   $"形式: {GetFormatDisplayName(imageProcessor.Format)}\n" +
                                   $"サイズ: {FormatFileSize(fileInfo.Length)}\n" +
                                   $"寸法: {imageProcessor.Width} x {imageProcessor.Height}";

                previewForm.ShowPreview(previewText, preview, screenLocation);
            }
        }
        catch (Exception)
        {
            // Any failure, such as an unsupported format, hides the preview instead of
            // propagating.
            HidePreview();
        }
    }

    public static void HidePreview()
    {
        previewForm?.Hide();
    }

    public static void CleanupPreview()
    {
        // The field is also nulled so that a later ShowPreview creates a fresh window.
        if (previewForm != null && !previewForm.IsDisposed)
        {
            previewForm.Dispose();
            previewForm = null;
        }
    }

    public static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        decimal size = bytes;
        // Divides by 1024 while the next unit would round to at least 1, so 600 bytes (0.586
        // rounds to 1) shows as "0.6KB" and 500 bytes (0.49 rounds to 0) stays "500.0B".
        while (Math.Round(size / 1024) >= 1)
        {
            size /= 1024;
            order++;
        }
        return string.Format("{0:n1}{1}", size, sizes[order]);
    }

    public static string GetFormatDisplayName(ImageFormat format)
    {
        switch (format)
        {
            case ImageFormat.Png:
                return "PNG";
            case ImageFormat.Jpeg:
                return "JPEG";
            case ImageFormat.WebPLossless:
                return "WebP (ロスレス)";
            case ImageFormat.WebPLossy:
                return "WebP (非可逆)";
            case ImageFormat.HeicLossless:
                return "HEIC (ロスレス)";
            case ImageFormat.HeicLossy:
                return "HEIC (非可逆)";
            default:
                return "不明な形式";
        }
    }
}
