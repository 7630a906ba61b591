/*
 * Moves images through PNG as a common format. ConvertToTempPng renders the first PDF page with
 * PDFtoImage, or reads any other file with ImageMagick, and writes a temporary PNG. ConvertFromPng
 * and CompressImage turn an image into a chosen format, optionally adding EXIF tags and a quality.
 * ApplyOverlayToPdf draws a PNG over every rendered PDF page and rebuilds the PDF from those
 * images with iText. The first three methods report failure by returning null, while
 * ApplyOverlayToPdf throws.
 */
using ImageMagick;
using PDFtoImage;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WatermarkDesktop.Models;

public static class ImageConverter
{
    public static async Task<string?> ConvertToTempPng(string sourcePath)
    {
        // The extension is lowercased, so ".PDF" also takes the PDF branch.
        string extension = Path.GetExtension(sourcePath).ToLower();
        // The catch below deletes this path, so a failed conversion leaves no PNG at it.
        string tempPngPath = Path.GetTempFileName() + ".png";

        try
        {
            if (extension == ".pdf")
            {
                System.Drawing.SizeF pdfSize;
                // Only the first page's size is read, and only page 0 is rendered below.
                using (var sizeStream = File.OpenRead(sourcePath))
                    pdfSize = PDFtoImage.Conversion.GetPageSizes(sizeStream).First();

                float widthPt = pdfSize.Width;   // width in pt
                float heightPt = pdfSize.Height; // height in pt

                // Points become pixels at 150 DPI with 72 pt per inch. For example, a 595 × 842 pt
                // page gives 595 / 72 × 150 = 1239.6 → 1240 px and 842 / 72 × 150 = 1754.2 → 1754
                // px.
                int widthPx = (int)Math.Round(widthPt / 72.0 * 150);
                int heightPx = (int)Math.Round(heightPt / 72.0 * 150);

                using var stream = File.OpenRead(sourcePath);
                using var bitmap = PDFtoImage.Conversion.ToImage(stream, 0, options: new PDFtoImage.RenderOptions(
                    Dpi: 150,
                    Width: widthPx,
                    Height: heightPx));

                // An empty render returns null before anything is written to the temp path.
                if (bitmap == null || bitmap.Width == 0)
                    return null;

                using var output = File.OpenWrite(tempPngPath);
                bitmap.Encode(output, SKEncodedImageFormat.Png, 100);

                return tempPngPath;
            }

            var settings = new MagickReadSettings();

            using var img = new MagickImage(sourcePath, settings);
            // AutoOrient rotates the pixels to match the EXIF orientation, so the PNG appears
            // upright without relying on that tag.
            img.AutoOrient();

            img.Format = MagickFormat.Png;
            img.Write(tempPngPath);

            return tempPngPath;
        }
        catch (Exception)
        {
            // This runs whether or not the PNG was written, because File.Delete does not throw for
            // a missing file.
            File.Delete(tempPngPath);
            return null; // если не смогли конвертировать
        }
    }

    /// <summary>
    /// Uppercases only the first character using the current culture. Null or empty strings are
    /// returned unchanged.
    /// </summary>
    public static string Capitalize(this string str)
    {
        return string.IsNullOrEmpty(str) ? str : char.ToUpper(str[0]) + str.Substring(1);
    }

    /// <summary>
    /// Each tag left null is not touched in the image's EXIF profile.
    /// </summary>
    public record ConvertOptions
    {
        public string? Artist { get; init; }
        public string? Software { get; init; }
        public string? Copyright { get; init; }
        // The lossy quality (1-100) of the written file; null keeps ImageMagick's default.
        public int? Quality { get; init; }
    }

    /// <summary>
    /// Returns outputPath on success. Any exception, including an unsupported format name, is
    /// caught and turned into null.
    /// </summary>
    public static string? ConvertFromPng(
        string pngPath,
        string outputPath,
        string selectedType,
        ConvertOptions? options = null)
    {
        // Both the EXIF check and the format switch below ignore case.
        bool supportsExif = new[] { "Jpeg", "Jpg", "Tiff", "Webp", "Heic", "Heif", "Avif" }
            .Contains(selectedType, StringComparer.OrdinalIgnoreCase);

        try
        {
            using MagickImage image = new(pngPath);

            if (supportsExif && options is not null)
            {
                // Reusing the existing profile keeps tags that the options don't set.
                var profile = image.GetExifProfile() ?? new ExifProfile();

                if (options.Artist is not null)
                    profile.SetValue(ExifTag.Artist, options.Artist);
                if (options.Software is not null)
                    profile.SetValue(ExifTag.Software, options.Software);
                if (options.Copyright is not null)
                    profile.SetValue(ExifTag.Copyright, options.Copyright);

                image.SetProfile(profile);
            }

            // The type name is matched ignoring case. A name outside this list throws, which the
            // catch turns into a null result.
            image.Format = selectedType.ToLowerInvariant() switch
            {
                "jpeg" or "jpg" => MagickFormat.Jpeg,
                "png" => MagickFormat.Png,
                "webp" => MagickFormat.WebP,
                "bmp" => MagickFormat.Bmp,
                "gif" => MagickFormat.Gif,
                "ico" => MagickFormat.Ico,
                "tiff" => MagickFormat.Tiff,
                "tga" => MagickFormat.Tga,
                "heic" => MagickFormat.Heic,
                "heif" => MagickFormat.Heif,
                "avif" => MagickFormat.Avif,
                "pdf" => MagickFormat.Pdf,
                _ => throw new NotSupportedException($"Format {selectedType} is not supported.")
            };
            // PNG is lossless and reads a quality as its zlib level and filter, so it keeps the default.
            if (options?.Quality is int quality && image.Format != MagickFormat.Png)
                image.Quality = (uint)quality;

            image.Write(outputPath);
            return outputPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Quality defaults to 85 when a caller builds options without setting it.
    /// </summary>
    public record CompressOptions
    {
        public int Quality { get; init; } = 85;
        public string? Artist { get; init; }
        public string? Software { get; init; }
        public string? Copyright { get; init; }
    }

    public static string? CompressImage(
        string inputPath,
        string outputPath,
        string selectedType,
        CompressOptions? options = null)
    {
        // Unlike ConvertFromPng, this check and the format switch below are case-sensitive, so the
        // type must be spelled like "Jpeg". An input of "jpeg" throws in the switch and the method
        // returns null.
        bool supportsExif = new[] { "Jpeg", "Jpg", "Tiff", "Webp", "Heic", "Heif", "Avif" }
            .Contains(selectedType);
        // Quality is applied only to these formats. Png, Bmp, Gif, Ico, Tga and Pdf keep
        // ImageMagick's default.
        bool supportsQuality = new[] { "Jpeg", "Jpg", "Webp", "Heic", "Heif", "Avif", "Tiff" }
            .Contains(selectedType);

        try
        {
            using MagickImage image = new(inputPath);

            if (supportsExif && options is not null)
            {
                var profile = image.GetExifProfile() ?? new ImageMagick.ExifProfile();

                if (options.Artist is not null)
                    profile.SetValue(ExifTag.Artist, options.Artist);
                if (options.Software is not null)
                    profile.SetValue(ExifTag.Software, options.Software);
                if (options.Copyright is not null)
                    profile.SetValue(ExifTag.Copyright, options.Copyright);

                image.SetProfile(profile);
            }

            if (supportsQuality && options is not null)
            {
                // Out-of-range values are pulled into 1–100. For example, 0 becomes 1 and 150
                // becomes 100.
                image.Quality = (uint)Math.Clamp(options.Quality, 1, 100);
            }

            image.Format = selectedType switch
            {
                "Jpeg" or "Jpg" => MagickFormat.Jpeg,
                "Png" => MagickFormat.Png,
                "Webp" => MagickFormat.WebP,
                "Bmp" => MagickFormat.Bmp,
                "Gif" => MagickFormat.Gif,
                "Ico" => MagickFormat.Ico,
                "Tiff" => MagickFormat.Tiff,
                "Tga" => MagickFormat.Tga,
                "Heic" => MagickFormat.Heic,
                "Heif" => MagickFormat.Heif,
                "Avif" => MagickFormat.Avif,
                "Pdf" => MagickFormat.Pdf,
                _ => throw new NotSupportedException($"Format {selectedType} is not supported.")
            };

            // Resample rescales the pixels from the image's current density to 30 DPI. For
            // example, a 3000 px wide image at 300 DPI becomes 3000 × 30 / 300 = 300 px wide. The
            // defines that follow take effect at Write.
            if (image.Format == MagickFormat.Pdf)
            {
                image.Resample(30, 30);
                image.Settings.SetDefine("pdf:use-cropbox", "true");
                image.Settings.SetDefine("compress", "jpeg");
                image.Settings.SetDefine("jpeg:dct-method", "float");
            }

            image.Write(outputPath);
            return outputPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Each page is rendered at 150 DPI, the overlay is drawn on top at its own size from the
    /// top-left corner, and the result is saved as a temp PNG. Those images then become the pages
    /// of a new PDF. The overlay is not scaled, so it lines up only when it was made at the
    /// rendered page size.
    /// </summary>
    public static void ApplyOverlayToPdf(string pdfPath, string overlayPngPath, string outputPath)
    {
        // PDF page size uses 72pt per inch.
        const int targetDpi = 150;

        // The messages say the overlay PNG could not be loaded, the PDF has no pages, and a
        // numbered page could not be rendered.
        using var overlay = SKBitmap.Decode(overlayPngPath)
            ?? throw new InvalidOperationException("Не вдалося завантажити overlay PNG.");

        int pageCount;
        // Each read opens its own stream, because every PDFtoImage call here is given a fresh
        // stream.
        using (var s = File.OpenRead(pdfPath))
            pageCount = PDFtoImage.Conversion.GetPageCount(s);

        if (pageCount == 0)
            throw new InvalidOperationException("PDF не містить сторінок.");

        var tempPages = new List<string>();
        try
        {
            System.Drawing.SizeF pdfSize;
            using (var stream = File.OpenRead(pdfPath))
                pdfSize = PDFtoImage.Conversion.GetPageSizes(stream).First();

            float widthPt = pdfSize.Width;
            float heightPt = pdfSize.Height;

            int widthPx = (int)Math.Round(widthPt / 72.0 * targetDpi);
            int heightPx = (int)Math.Round(heightPt / 72.0 * targetDpi);

            for (int p = 0; p < pageCount; p++)
            {
                using var stream = File.OpenRead(pdfPath);
                using var pageBitmap = PDFtoImage.Conversion.ToImage(stream, p, options: new PDFtoImage.RenderOptions(
                    Dpi: targetDpi,
                    Width: widthPx,
                    Height: heightPx));

                if (pageBitmap == null || pageBitmap.Width == 0)
                    throw new InvalidOperationException($"Не вдалося відрендерити сторінку {p + 1}.");

                // The surface matches the forced render size, so the page fills it exactly.
                var info = new SKImageInfo(widthPx, heightPx);
                using var surface = SKSurface.Create(info);
                var canvas = surface.Canvas;

                // The overlay is drawn after the page so that it covers the page content.
                canvas.DrawBitmap(pageBitmap, 0, 0);
                canvas.DrawBitmap(overlay, 0, 0);
                canvas.Flush();

                using var image = surface.Snapshot();
                using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                // A GUID name keeps page files from colliding between pages and between runs.
                var page = Path.Combine(Path.GetTempPath(), $"page_{Guid.NewGuid():N}.png");
                using (var fs = File.OpenWrite(page))
                    encoded.SaveTo(fs);
                tempPages.Add(page);
            }

            // The writer and document are disposed when the try block ends, which finishes the
            // output file before the finally deletes the page PNGs.
            using var writer = new iText.Kernel.Pdf.PdfWriter(outputPath);
            using var document = new iText.Kernel.Pdf.PdfDocument(writer);
            var pageSize = new iText.Kernel.Geom.PageSize(widthPt, heightPt);

            for (int p = 0; p < tempPages.Count; p++)
            {
                var page = document.AddNewPage(pageSize);
                var imageData = iText.IO.Image.ImageDataFactory.Create(tempPages[p]);
                // Each image is fitted to the full page rectangle in points. For example, a 1240 ×
                // 1754 px render fills a 595 × 842 pt page, giving back the 150 DPI density.
                new iText.Kernel.Pdf.Canvas.PdfCanvas(page).AddImageFittedIntoRectangle(
                    imageData,
                    new iText.Kernel.Geom.Rectangle(0, 0, widthPt, heightPt),
                    false);
            }
        }
        finally
        {
            foreach (var f in tempPages)
            {
                // Delete errors are swallowed so that cleanup never replaces an exception thrown
                // earlier in the try.
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            }
        }
    }

}
