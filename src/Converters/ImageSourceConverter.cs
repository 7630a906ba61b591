/*
 * Turns a file path from a binding into an Avalonia Bitmap for preview. PDFs go through
 * PDFtoImage: the first page's size is read, a pixel size at 150 DPI is derived from it, and page
 * 0 is rendered to a SkiaSharp bitmap that is re-encoded as PNG. Every other file is loaded with
 * Magick.NET, converted from CMYK to sRGB, turned upright and written into memory as an 8-bit BMP.
 * Any failure yields null, so the bound image stays empty, and the conversion works in one
 * direction only.
 */
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using ImageMagick;
using PDFtoImage;
using SixLabors.ImageSharp;
using SkiaSharp;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WatermarkDesktop.Converters
{
    public class ImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and empty paths return null without touching the file system.
            if (value == null || (string)value == string.Empty) return null;

            string imagePath = (string)value;
            // Lower-casing makes the check match ".PDF" as well as ".pdf"; every other extension
            // is left to Magick.NET.
            string extension = Path.GetExtension(imagePath).ToLowerInvariant();

            try
            {
                // Handle PDFs
                if (extension == ".pdf")
                {
                    try
                    {
                        System.Drawing.SizeF pageSize;
                        using (var fs = File.OpenRead(imagePath))
                        {
                            // Only the first page's size is used because only page 0 is rendered
                            // below; First throws on a document with no pages, and the inner catch
                            // turns that into null.
                            var sizes = Conversion.GetPageSizes(fs);
                            pageSize = sizes.First();
                        }

                        // Calculate target dimensions for 150 DPI
                        var targetWidth = (int)Math.Round(pageSize.Width / 72.0 * 150.0);
                        // PDF sizes are in points, 72 to the inch, so a 612 × 792 pt Letter page
                        // becomes 1275 × 1650 pixels.
                        var targetHeight = (int)Math.Round(pageSize.Height / 72.0 * 150.0);

                        // Create options with explicit target dimensions
                        var options = new RenderOptions(
                            150,
                            targetWidth,
                            targetHeight,
                            false,
                            false,
                            false,
                            PDFtoImage.PdfRotation.Rotate0,
                            PDFtoImage.PdfAntiAliasing.All);

                        // The file is opened a second time because the first stream was disposed
                        // after the size query.
                        using (var pdfStream = File.OpenRead(imagePath))
                        using (SKBitmap bitmap = Conversion.ToImage(pdfStream, page: 0, password: null, options: options))
                        {
                            // A null or zero-width render counts as a failed preview.
                            if (bitmap == null || bitmap.Width == 0)
                                return null;

                            using (var memoryStream = new MemoryStream())
                            {
                                bitmap.Encode(memoryStream, SKEncodedImageFormat.Png, 100);
                                // Rewinding is required because the Bitmap constructor reads from
                                // the current position, which after Encode is the end of the
                                // stream.
                                memoryStream.Position = 0;
                                return new Bitmap(memoryStream);
                            }
                        }
                    }
                    catch
                    {
                        return null;
                    }
                }

                // Handle other image formats
                using (var image = new MagickImage(imagePath))
                {
                    // Only CMYK sources are converted; images in any other colour space keep it.
                    if (image.ColorSpace == ColorSpace.CMYK)
                    {
                        image.ColorSpace = ColorSpace.sRGB;
                    }

                    // AutoOrient applies the orientation stored in the image, so a rotated photo
                    // displays upright.
                    image.AutoOrient();

                    using (var memoryStream = new MemoryStream())
                    {
                        // The copy in memory is written as BMP whatever the source format was, so
                        // Avalonia always receives the same format.
                        image.Format = MagickFormat.Bmp;
                        // A 16-bit source would be written as a BMP that Avalonia cannot decode.
                        image.Depth = 8;
                        image.Write(memoryStream);
                        memoryStream.Position = 0;
                        return new Bitmap(memoryStream);
                    }
                }
            }
            catch
            {
                // Files that are unreadable or unsupported, failing in Magick.NET or in Avalonia's
                // decoder, end as null rather than as a binding error.
                return null;
            }
        }

        /// <summary>
        /// Images are never turned back into paths, so this direction always returns null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
