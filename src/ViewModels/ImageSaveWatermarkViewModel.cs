/*
 * Estimates the output size of a batch of watermarked images or PDFs, then renders and saves the
 * batch. The constructor takes a tuple of source paths, per-file item lists and the preview's
 * maximum height and width. Changing Quality or SelectedType restarts SetSizeAsync. That method
 * races an in-memory render of every file (SetApproxSize) against a seven-second delay, and falls
 * back to summing the source file sizes. Save needs SelectedFolder, set through PickFolder. It
 * runs ProcessImagesAsync on a worker thread, which writes each result, can append the first
 * file's marks to an encrypted template list, and then returns to MainViewModel.
 */
using AsyncImageLoader;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using MsBox.Avalonia.ViewModels;
using PdfSharp;
using PdfSharp.Pdf;
using PDFtoImage;
using SkiaSharp;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WatermarkDesktop.AdditionalWindows;
using WatermarkDesktop.Enums;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;
using PdfRectangle = PdfSharp.Pdf.PdfRectangle;
using SKSize = SkiaSharp.SKSize;
using Alignment = WatermarkDesktop.Models.HorizontalWatermarkAlignment;

namespace WatermarkDesktop.ViewModels
{
    public partial class ImageSaveWatermarkViewModel : ViewModelBase
    {
        /// <summary>
        /// Used for every page change here: home after a save or an error, home on request, and the
        /// activation page.
        /// </summary>
        private readonly INavigationService _navigationService;

        [ObservableProperty]
        private long totalSize;

        /// <summary>
        /// Shared by successive runs of SetSizeAsync. Each new run cancels the previous token, so
        /// an older estimate stops at its next per-file check instead of racing the new one.
        /// </summary>
        CancellationTokenSource _cts;

        /// <summary>
        /// Fallback estimate: adds the byte length of every source file and shows it in megabytes.
        /// Nothing is awaited, so it runs synchronously. FileInfo.Length throws for a path that no
        /// longer exists.
        /// </summary>
        private async Task SetFiles()
        {
            var files = Tuple.Item1;

            long size = 0;   // IMPORTANT: 0, not 0f

            foreach (var file in files)
            {
                var info = new FileInfo(file);
                size += info.Length;
            }

            // Example: three sources of 1,048,576 bytes each give 3,145,728 bytes, 3 after both
            // divisions, shown as "Apprx. 3 MB".
            FilesSize = $"Apprx. {Math.Round((size / 1024.00 / 1024.00), 2)} MB";
        }

        /// <summary>
        /// Runs the rendered estimate with a time cap. If the estimate has not replaced the
        /// placeholder text by the time control returns, the quicker file-size sum is shown
        /// instead.
        /// </summary>
        private async Task SetSizeAsync()
        {
            try
            {
                // This exact text doubles as a marker: the check after the race compares FilesSize
                // against it to learn whether the estimate produced a figure.
                FilesSize = $"Calculating apprx. size...";
                // Stops any estimate still running from an earlier Quality or SelectedType change
                // before a new token is made.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();

                var token = _cts.Token;
                // The estimate runs on the thread pool and sets FilesSize from there once all
                // files are encoded.
                var computeTask = Task.Run(() => SetApproxSize(_cts.Token), _cts.Token);
                // Seven seconds is the longest the user waits before the fallback figure appears.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(7));

                // The task that WhenAny returns is not inspected; the marker-text check below
                // decides which figure is shown.
                var completedTask = await Task.WhenAny(computeTask, timeoutTask);

                // Cancel computation if still running
                _cts.Cancel();

                // Still equal when the estimate timed out, was cancelled, or ended in its own
                // catch. In each of those cases the plain sum of the source sizes is shown.
                if (FilesSize == $"Calculating apprx. size...")
                {
                    await SetFiles();
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Renders every source in memory with the first file's marks and adds up the encoded byte
        /// counts; nothing is written to disk. Unlike the save, it decodes each source directly,
        /// draws every visible item rather than only main tiles, and draws no tile repeats. A
        /// cancelled token surfaces as an exception that the final catch absorbs.
        /// </summary>
        private async Task SetApproxSize(CancellationToken token)
        {
            try
            {
                // Any quality above 80 is used as 85; for example, 100 becomes 85 and 70 stays 70.
                // The save applies the same cap.
                int finalQuality = Quality > 80 ? 85 : Quality;
                var paths = Tuple.Item1;
                var items = Tuple.Item2.First().Models.ToList();
                double maxHeightRes = Tuple.Item3;
                double maxWidthRes = Tuple.Item4;
                SKEncodedImageFormat format = GetFormat();
                // The first path's size sets the starting scale, so the path list must not be
                // empty.
                var dimensions = GetImageDimensions(paths[0]);
                float ratioHeight = 0;
                float ratioWidth = 0;

                // Scale from preview pixels to real pixels. A photo 3000 tall with a preview
                // height of 600 gives 5. A photo no taller than the preview gives 1, so marks are
                // never shrunk below their preview size.
                if (dimensions.Height > maxHeightRes)
                {
                    ratioHeight = dimensions.Height / (float)maxHeightRes;
                }
                else
                {
                    ratioHeight = 1;
                }

                (int Width, int Height) previousDimensions = (0, 0);
                // Accumulates every encoded size with no overflow limit, however many or large the
                // files are.
                BigInteger processedBytes = 0;

                foreach (var path in paths)
                {
                    // Cancellation is checked once per file, so a file already being rendered is
                    // finished before a cancel takes effect.
                    token.ThrowIfCancellationRequested();

                    string files = Path.GetFileName(path);
                    files = files.Split(".")[0];

                    using var inputStream = File.OpenRead(path);
                    using var bitmap = SKBitmap.Decode(inputStream);
                    using var surface = SKSurface.Create(new SKImageInfo(bitmap.Width, bitmap.Height));
                    var canvas = surface.Canvas;
                    canvas.DrawBitmap(bitmap, 0, 0);

                    // The first file only records its size. Each later file rescales ratioHeight
                    // by its height over the previous file's height. For example, a ratio of 5 at
                    // 3000 tall followed by a 1500-tall file gives 2.5.
                    if (previousDimensions.Width == 0 && previousDimensions.Height == 0)
                    {
                        previousDimensions = GetImageDimensions(path);
                    }
                    else
                    {
                        var a = GetImageDimensions(path);
                        ratioWidth *= a.Width / previousDimensions.Width;
                        ratioHeight *= ((float)a.Height / (float)previousDimensions.Height);
                        previousDimensions = a;
                    }
                    // Snapshot of the current file's scale, used for text size and for offsets
                    // from the right and bottom edges.
                    float ratioH = ratioHeight;

                    // Each visible item is drawn between a Save and a Restore, so its translation
                    // and rotation do not carry over to the next item.
                    foreach (var item in items.Where(o => o.IsTileVisible))
                    {
                        canvas.Save();
                        // Clips to the bitmap bounds, so a mark that crosses the edge is cut off
                        // rather than enlarging anything.
                        canvas.ClipRect(new SKRect(0, 0, bitmap.Width, bitmap.Height), SKClipOperation.Intersect, antialias: true);
                        if (item.IsText)
                        {
                            int widthh = dimensions.Width;
                            int heightt = dimensions.Height;
                            float xTextt = 0;
                            // Every alignment except Right measures from the left edge. For
                            // example, XBorder 0.05 on a 2000-wide bitmap gives x = 100. Right
                            // alignment subtracts both the border and the item width scaled by
                            // ratioH from the full width.
                            if (item.HAlignment != HorizontalWatermarkAlignment.Right)
                            {
                                xTextt = (float)((float)item.XBorder * bitmap.Width);
                            }
                            else
                            {
                                xTextt = (float)(bitmap.Width - ((float)item.XBorder * bitmap.Width) - ((float)item.Width * ratioH));
                            }

                            float yTextt = 0;
                            // Every alignment except Bottom measures from the top. Bottom
                            // subtracts a share of the border and of the scaled size from the full
                            // height.
                            if (item.VAlignment != VerticalWatermarkAlignment.Bottom)
                            {
                                yTextt = (float)(item.YBorder * bitmap.Height);
                            }
                            else
                            {
                                yTextt = (float)(bitmap.Height - (item.YBorder * bitmap.Height * 0.8f) - (item.Size * ratioH * 0.9f));
                            }
                            // The font asset is chosen by the font's name and the part of
                            // FontFamily after its last slash.
                            var path1 = AppPaths.FontAsset(item.Font.Name, item.FontFamily.Split("/").Last());
                            Typeface font = new(item.Font.Path);
                            var glyph = font.GlyphTypeface;
                            // If Avalonia's glyph typeface lacks a glyph for any character of the
                            // text, the fallback asset for the same family is used. When
                            // GlyphTypeface is null, the first choice is kept.
                            if ((glyph != null) && !item.Text.All(s => glyph.CharacterToGlyphMap.ContainsGlyph(s)))
                            {
                                path1 = AppPaths.FallbackFontAsset(item.FontFamily.Split("/").Last());
                            }
                            using SKTypeface typeface = SKTypeface.FromFile(AppPaths.FontFile(path1));
                            // Transparency runs from 0 to 1 and becomes an alpha byte. The cast
                            // truncates, so 0.5 gives 127, not 128.
                            byte TransparencyE = (byte)(item.Transparency * 255);
                            SKColor textColor = new SKColor(item.Color.R, item.Color.G, item.Color.B);

                            // Text size follows the photo's scale; italic is imitated by a
                            // horizontal skew of -0.25 rather than an italic face.
                            var paint = new SKPaint
                            {
                                Color = textColor.WithAlpha(TransparencyE),
                                IsAntialias = true,
                                TextSize = item.Size * ratioH,
                                Typeface = typeface,
                                FakeBoldText = item.IsBold,
                                TextSkewX = item.IsItalic ? -0.25f : 0
                            };

                            // Width and cap height are measured so that the text can be centred on
                            // the rotation point.
                            float textWidth = paint.MeasureText(item.Text);
                            float textHeight = paint.FontMetrics.CapHeight;

                            // The origin moves to the centre of the text box before rotating, so
                            // the text turns about its own centre. The draws below are offset by
                            // half the width to match.
                            canvas.Translate(xTextt + textWidth / 2, yTextt + textHeight / 2);
                            canvas.RotateDegrees((float)item.Rotation);

                            if (item.IsUnderline)
                            {
                                textWidth = paint.MeasureText(item.Text);
                                // The underline sits below the centred baseline by a tenth of the
                                // scaled text size. Its stroke is 5 pixels when bold and 2
                                // otherwise.
                                float underlineY = textHeight / 2 + item.Size * ratioHeight * 0.1f;
                                canvas.DrawLine(-textWidth / 2, underlineY, textWidth / 2, underlineY,
                                    new SKPaint { Color = textColor.WithAlpha(TransparencyE), StrokeWidth = item.IsBold ? 5 : 2 });
                            }

                            // The baseline at half the cap height puts the capitals' vertical
                            // middle on the origin.
                            canvas.DrawText(item.Text, -textWidth / 2, textHeight / 2, paint);
                        }
                        else if (item.IsGradientSelected)
                        {
                            int width = dimensions.Width;
                            int height = dimensions.Height;

                            float xTextG = 0;
                            if (item.HAlignment != HorizontalWatermarkAlignment.Right)
                            {
                                xTextG = (float)(item.XBorder * bitmap.Width);
                            }
                            else
                            {
                                xTextG = (float)(bitmap.Width - (item.XBorder * bitmap.Width) - (item.Width * ratioH));
                            }

                            float yTextG = 0;
                            if (item.VAlignment != VerticalWatermarkAlignment.Bottom)
                            {
                                yTextG = (float)(item.YBorder * bitmap.Height);
                            }
                            else
                            {
                                yTextG = (float)(bitmap.Height - (item.YBorder * bitmap.Height * 0.8f) - (item.Size * ratioH * 0.9f));
                            }
                            using SKTypeface typeface = SKTypeface.FromFile(AppPaths.FontFile(AppPaths.FontAsset(item.Font.Name, item.FontFamily.Split("/").Last())));
                            byte Transparency = (byte)(item.Transparency * 255);

                            SKColor textColor = new SKColor(item.Color.R, item.Color.G, item.Color.B);

                            // Vertical linear gradient in the rotated local space, from y = 0 to a
                            // quarter of the item height. For example, Height 80 spans 20 units.
                            // Only the first and last stops are used, each with the item's alpha,
                            // and Clamp holds the end colours beyond that span.
                            SKShader GradientShader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0),
            new SKPoint(0, (float)(item.Height / 4F)),
            new[]
            {
                new SKColor(((GradientBrush)item.SelectedGradient).GradientStops.First().Color.R,
                ((GradientBrush)item.SelectedGradient).GradientStops.First().Color.G,
                ((GradientBrush)item.SelectedGradient).GradientStops.First().Color.B,
                Transparency),
                new SKColor(((GradientBrush)item.SelectedGradient).GradientStops.Last().Color.R,
                ((GradientBrush)item.SelectedGradient).GradientStops.Last().Color.G,
                ((GradientBrush)item.SelectedGradient).GradientStops.Last().Color.B,
                Transparency)
            },
            new[] { 0f, 1f },
            SKShaderTileMode.Clamp);

                            var paint = new SKPaint
                            {
                                Shader = GradientShader,
                                IsAntialias = true,
                                TextSize = item.Size * ratioH,
                                Typeface = typeface,
                                FakeBoldText = item.IsBold,
                                TextSkewX = item.IsItalic ? -0.25f : 0
                            };

                            float textWidth = paint.MeasureText(item.Text);
                            float textHeight = paint.FontMetrics.CapHeight;

                            canvas.Translate(xTextG + textWidth / 2, yTextG + textHeight / 2);
                            canvas.RotateDegrees((float)item.Rotation);

                            if (item.IsUnderline)
                            {
                                textWidth = paint.MeasureText(item.Text);
                                float underlineY = textHeight / 2 + item.Size * ratioH * 0.1f;
                                canvas.DrawLine(-textWidth / 2, underlineY, textWidth / 2, underlineY,
                                    new SKPaint { Color = textColor.WithAlpha(Transparency), StrokeWidth = item.IsBold ? 5 : 2 });
                            }

                            canvas.DrawText(item.Text, -textWidth / 2, textHeight / 2, paint);
                            canvas.Restore();
                        }
                        else if (item.IsImage)
                        {
                            using var inputStreamF = File.OpenRead(item.ImagePath);
                            using var bitmapF = SKBitmap.Decode(inputStreamF);

                            var dimens = GetImageDimensions(path);

                            float iHeight = item.Size * (dimens.Height / (float)maxHeightRes);
                            float iWidth = (float)(item.Width * (dimens.Height / (float)maxHeightRes));

                            // The float sizes are truncated to whole pixels before the
                            // high-quality resize.
                            var resizedBitmap = bitmapF.Resize(new SKImageInfo((int)iWidth, (int)iHeight), SKFilterQuality.High);

                            canvas.Save();
                            float xImage = 0;
                            if (item.HAlignment != HorizontalWatermarkAlignment.Right)
                            {
                                xImage = (float)(item.XBorder * bitmap.Width);
                            }
                            else
                            {
                                xImage = (float)(bitmap.Width - (item.XBorder * bitmap.Width) - (iWidth));
                            }

                            float yImage = 0;
                            if (item.VAlignment != VerticalWatermarkAlignment.Bottom)
                            {
                                yImage = (float)(item.YBorder * bitmap.Height);
                            }
                            else
                            {
                                yImage = (float)(bitmap.Height - (item.YBorder * bitmap.Height) - (iHeight));
                            }

                            // Rotates about the image's centre, as for text, so the draw below is
                            // offset by half the width and half the height.
                            canvas.Translate(xImage + iWidth / 2, yImage + iHeight / 2);
                            canvas.RotateDegrees((float)item.Rotation);

                            byte imageAlpha = (byte)(item.Transparency * 255);
                            // The paint's white colour carries only the alpha, which fades the
                            // whole bitmap by the item's transparency.
                            canvas.DrawBitmap(resizedBitmap, new SKPoint(-iWidth / 2, -iHeight / 2),
                                new SKPaint { Color = SKColors.White.WithAlpha(imageAlpha), IsAntialias = true });
                            canvas.Restore();
                        }

                        canvas.Restore();
                    }

                    using SKImage image = surface.Snapshot();

                    // With no type selected, the encoder is chosen from the source's own extension
                    // with its first letter capitalised. For example, "photo.png" becomes "Png"
                    // and so Png. A name GetFormat does not know, such as "Jpeg", gets its
                    // default, Jpeg.
                    if (SelectedType == null)
                    {
                        string ext = path.Split(".").Last();
                        ext = char.ToUpper(ext[0]) + ext.Substring(1);

                        format = GetFormat(ext);

                        using var dataF = image.Encode(format, finalQuality);
                        processedBytes += dataF.Size;
                    }
                    else if (SelectedType == "Png" || SelectedType == "Jpeg" || SelectedType == "Jpg")
                    {
                        using var dataF = image.Encode(format, finalQuality);
                        processedBytes += dataF.Size;
                    }
                    else
                    {
                        using var dataB = image.Encode(SKEncodedImageFormat.Png, finalQuality);
                        processedBytes += dataB.Size;
                    }
                }

                // Example: 5,242,880 encoded bytes divide to exactly 5 and show as "Apprx. 5 MB".
                FilesSize = $"Apprx. {Math.Round((double)processedBytes / 1024.00 / 1024.00, 2)} MB";
            }
            catch (Exception e) { };
        }

        /// <summary>
        /// Shown until the first change of Quality or SelectedType starts an estimate.
        /// </summary>
        [ObservableProperty] private string filesSize = $"Apprx. - MB";

        [ObservableProperty] private string metadata = "";
        [ObservableProperty] private string artist = "";
        [ObservableProperty] private string software = "";

        /// <summary>
        /// Both are hidden when a save starts and are not shown again on this page, which navigates
        /// away afterwards.
        /// </summary>
        [ObservableProperty] private bool showArtist = true;
        [ObservableProperty] private bool showMetadata = true;
        [ObservableProperty] private string buttonName = "Apply watermarks";

        /// <summary>
        /// Activation state is copied from Singleton once, when the view model is built.
        /// </summary>
        [ObservableProperty] private bool isActivated = Singleton.IsActivated;
        [ObservableProperty] private bool canSave = true;
        [ObservableProperty] private string endDate = Singleton.EndDate;

        /// <summary>
        /// Holds the source paths, the per-file item lists, the preview's maximum height and the
        /// preview's maximum width. The height is what watermark sizes are scaled against.
        /// The estimate does so; the save scales each photo from that photo's own PreviewHeight.
        /// </summary>
        private System.Tuple<List<string>, List<CustomItemModel>, double, double> Tuple { get; set; }

        /// <summary>
        /// Starts at 100, but every encode uses at most 85.
        /// </summary>
        [ObservableProperty] private int quality = 100;

        [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;


        /// <summary>
        /// TotalCount is the number of source paths and matches the single Progress step each
        /// processed file adds. The handler is attached here, yet no estimate runs until Quality or
        /// SelectedType changes.
        /// </summary>
        public ImageSaveWatermarkViewModel(INavigationService navigationService, System.Tuple<List<string>, List<CustomItemModel>, double, double> tuple)
        {
            _navigationService = navigationService;

            Tuple = tuple;

            TotalCount = tuple.Item1.Count;

            this.PropertyChanged += ChangeProperty;
        }

        /// <summary>
        /// Only Quality and SelectedType restart the estimate. The handler is async void, so the UI
        /// change that raised it does not wait for the estimate.
        /// </summary>
        private async void ChangeProperty(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Quality) || e.PropertyName == nameof(SelectedType))
            {
                await this.SetSizeAsync();
            }
        }

        /// <summary>
        /// Save returns without doing anything while this is empty.
        /// </summary>
        [ObservableProperty] string selectedFolder = string.Empty;

        [RelayCommand]
        private async Task NavigateToActivation()
        {
            // Replaces this page with the activation page and keeps the same navigation service.
            _navigationService.Navigate(new ActivationViewModel(_navigationService));
        }

        /// <summary>
        /// Raised by one on the UI thread after each file has been written.
        /// </summary>
        [ObservableProperty] private int progress;
        [ObservableProperty] private int totalCount;
        [ObservableProperty] private bool progressVisibility = false;
        [ObservableProperty] private bool isWorking = false;

        /// <summary>
        /// Returns pixel size. For a PDF this is the first page's size at 150 DPI; for example, A4
        /// at 595 by 842 points becomes 1240 by 1754. Other files are opened with Magick. The
        /// extension test ignores case.
        /// </summary>
        public (int Width, int Height) GetImageDimensions(string imagePath)
        {
            if (Path.GetExtension(imagePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                SizeF pdfDimensions;

                using (var fs = File.OpenRead(imagePath))
                {
                    // GetPageSizes returns sizes in points (1/72 inch)
                    var pageSizes = PDFtoImage.Conversion.GetPageSizes(fs);
                    // LINQ's First throws on a PDF that reports no pages.
                    pdfDimensions = pageSizes.First(); // first page
                }

                // Convert points -> pixels at 150 DPI
                int width = (int)Math.Round((pdfDimensions.Width / 72.0) * 150);
                int height = (int)Math.Round((pdfDimensions.Height / 72.0) * 150);

                return (width, height);
            }

            using var image = new MagickImage(imagePath);
            return ((int)image.Width, (int)image.Height);
        }

        /// <summary>
        /// When true, the first file's marks are appended to the encrypted template file after the
        /// batch.
        /// </summary>
        [ObservableProperty] private bool saveAsTemplate = false;

        /// <summary>
        /// Maps SelectedType to a Skia encoder by exact, case-sensitive name. Any name missing from
        /// the cases, such as "Jpeg", "Tiff", "Pdf" or an empty string, gives Jpeg.
        /// </summary>
        SKEncodedImageFormat GetFormat()
        {
            switch (SelectedType)
            {
                case "Gif":
                    return SKEncodedImageFormat.Gif;
                case "Heif":
                    return SKEncodedImageFormat.Heif;
                case "Ico":
                    return SKEncodedImageFormat.Ico;
                case "Jpg":
                    return SKEncodedImageFormat.Jpeg;
                case "Ktx":
                    return SKEncodedImageFormat.Ktx;
                case "Pkm":
                    return SKEncodedImageFormat.Pkm;
                case "Png":
                    return SKEncodedImageFormat.Png;
                case "Wbmp":
                    return SKEncodedImageFormat.Wbmp;
                case "Webp":
                    return SKEncodedImageFormat.Webp;
                case "Astc":
                    return SKEncodedImageFormat.Astc;
                case "Avif":
                    return SKEncodedImageFormat.Avif;
                case "Bmp":
                    return SKEncodedImageFormat.Bmp;
                case "Dng":
                    return SKEncodedImageFormat.Dng;
                default:
                    return SKEncodedImageFormat.Jpeg;
            }
        }

        /// <summary>
        /// Same mapping for a given name; the estimate calls it with a capitalised file extension.
        /// </summary>
        SKEncodedImageFormat GetFormat(string type)
        {
            switch (type)
            {
                case "Gif":
                    return SKEncodedImageFormat.Gif;
                case "Heif":
                    return SKEncodedImageFormat.Heif;
                case "Ico":
                    return SKEncodedImageFormat.Ico;
                case "Jpg":
                    return SKEncodedImageFormat.Jpeg;
                case "Ktx":
                    return SKEncodedImageFormat.Ktx;
                case "Pkm":
                    return SKEncodedImageFormat.Pkm;
                case "Png":
                    return SKEncodedImageFormat.Png;
                case "Wbmp":
                    return SKEncodedImageFormat.Wbmp;
                case "Webp":
                    return SKEncodedImageFormat.Webp;
                case "Astc":
                    return SKEncodedImageFormat.Astc;
                case "Avif":
                    return SKEncodedImageFormat.Avif;
                case "Bmp":
                    return SKEncodedImageFormat.Bmp;
                case "Dng":
                    return SKEncodedImageFormat.Dng;
                default:
                    return SKEncodedImageFormat.Jpeg;
            }
        }

        [RelayCommand]
        private async Task GoHome()
        {
            // Leaves this page for a fresh main page.
            _navigationService.Navigate(new MainViewModel(_navigationService));
        }

        /// <summary>
        /// Output names offered to the user. ProcessImagesAsync also checks a source's own
        /// extension against this list when no type is selected.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> types = new ObservableCollection<string>()
        {
            "Avif",
            "Bmp",
            "Gif",
            "Heic",
            "Heif",
            "Ico",
            "Jpeg",
            "Png",
            "Tga",
            "Tiff",
            "Webp",
            "Pdf"
        };
        [ObservableProperty] private string selectedType = string.Empty;

        [RelayCommand]
        private void Save()
        {
            try
            {
                _ = SaveFireAndForgetAsync();
            }
            catch (Exception e)
            {
                _navigationService.Navigate(new MainViewModel(_navigationService));
            }
        }

        private async Task SaveFireAndForgetAsync()
        {
            try
            {
                // With no folder chosen, the method returns before touching any UI state.
                if (string.IsNullOrEmpty(SelectedFolder))
                    return;

                // Locks the controls on the UI thread before any file is touched.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ButtonName = "Running...";
                    CanSave = false;
                    ShowArtist = false;
                    ShowMetadata = false;
                    IsWorking = true;
                    ProgressVisibility = true;
                });

                // All rendering and file writes run on the thread pool. Progress updates and brush
                // reads are dispatched back to the UI thread.
                await Task.Run(ProcessImagesAsync);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsWorking = false;
                });
                // A one-second pause after IsWorking clears, before this page is left.
                await Task.Delay(1000);
                _navigationService.Navigate(new MainViewModel(_navigationService));
            }
            catch (Exception e)
            {
                try
                {
                    // Any failure overwrites error_log.txt with the message and the inner message,
                    // then goes home. If the log cannot be written, the inner catch still goes
                    // home.
                    await File.WriteAllTextAsync(AppPaths.DataFile("error_log.txt"), $"Error: {e.Message}\nInner: {e.InnerException?.Message}");
                    _navigationService.Navigate(new MainViewModel(_navigationService));
                }
                catch
                {
                    _navigationService.Navigate(new MainViewModel(_navigationService));
                }
            }
        }

        /// <summary>
        /// Handles each path in turn: rasterises it, works out its scale, draws the main marks and
        /// their tile repeats, and saves the overlay as a temporary PNG. That PNG is then converted
        /// to the chosen format or laid over the original PDF. Each source needs a CustomItemModel
        /// whose FilePath equals the path; otherwise First throws and the whole save ends in the
        /// caller's catch.
        /// </summary>
        private async Task ProcessImagesAsync()
        {
            List<string> paths = Tuple.Item1;
            // One CustomItemModel per source file, looked up by FilePath inside the loop.
            List<CustomItemModel> items = Tuple.Item2.ToList();
            double maxHeightRes = Tuple.Item3;
            double maxWidthRes = Tuple.Item4;
            SKEncodedImageFormat format = GetFormat();
            var dimensions = GetImageDimensions(paths[0]);
            float ratioHeight = 0;
            float ratioWidth = 0;

            if (dimensions.Height > maxHeightRes)
            {
                ratioHeight = dimensions.Height / (float)maxHeightRes;
            }
            else
            {
                ratioHeight = 1;
            }

            (int Width, int Height) previousDimensions = (0, 0);

            int finalQuality = Quality > 80 ? 85 : Quality;

            foreach (var path in paths)
            {
                // A PDF is recognised by ".pdf" anywhere in the path, matched with case.
                bool isPdf = path.Contains(".pdf");
                // The source is rasterised to a temporary PNG, and its decoded size sets the
                // canvas size. For a PDF, that canvas size is used even when only the overlay is
                // drawn.
                string tempPng = await ImageConverter.ConvertToTempPng(path);

                string files = Path.GetFileName(path);
                files = files.Split(".")[0];

                using var inputStream = File.OpenRead(tempPng);
                using var bitmap = SKBitmap.Decode(inputStream);
                using var surface = SKSurface.Create(new SKImageInfo(bitmap.Width, bitmap.Height));
                var canvas = surface.Canvas;

                // For PDFs the page itself is not drawn. The surface holds only the watermarks,
                // which are laid over the original PDF later.
                // Only the "pdf" output does that; for any other format the page is drawn below.
                if (!isPdf)
                    canvas.DrawBitmap(bitmap, 0, 0);

                // Same height-ratio tracking as the estimate, but the assignment after the
                // existing comment replaces ratioHeight for every file.
                if (previousDimensions.Width == 0 && previousDimensions.Height == 0)
                {
                    previousDimensions = GetImageDimensions(path);
                }
                else
                {
                    var a = GetImageDimensions(path);
                    ratioWidth *= a.Width / previousDimensions.Width;
                    ratioHeight *= ((float)a.Height / (float)previousDimensions.Height);
                    previousDimensions = a;
                }
                // Each photo is scaled from its own preview height, not from the first photo's.
                maxHeightRes = items.First(o => o.FilePath == path).PreviewHeight;
                // Example: a photo 4000 tall whose preview was 500 tall gives 8. Text size, the
                // right and bottom offsets and the underline gap all use this factor.
                ratioHeight = previousDimensions.Height / (float)maxHeightRes;

                float ratioH = ratioHeight;
                // Touches only the first file's marks, and only when the photo's height equals its
                // preview height.
                if (items.First().FilePath == path)
                {
                    foreach (var item in items.First(o => o.FilePath == path).Models)
                    {
                        if (ratioH == 1)
                        {
                            item.Size *= previousDimensions.Height / (float)maxHeightRes;
                        }
                    }
                }

                // Only a null selection takes the branch below; an empty selection gives an empty
                // string and skips it.
                var forma = SelectedType?.ToLower();
                if (forma == null)
                {
                    // The extension without its dot, lowercased; for example, ".PNG" gives "png".
                    // If that name is in Types it becomes the output format; otherwise "jpg" is
                    // used.
                    string ext1 = Path.GetExtension(path).Split(".")[1].ToLower();

                    if (Types.Any(x => ext1 == x.ToLower()))
                    {
                        forma = ext1.ToLower();
                    }
                    else
                    {
                        forma = "jpg";
                    }
                }
                // A PDF saved as anything but PDF gets its page drawn now, so the raster output
                // shows the page as well as the marks.
                if (isPdf && forma != "pdf")
                    canvas.DrawBitmap(bitmap, 0, 0);

                // Only visible main tiles are drawn here. The copies that make up a tile group are
                // drawn again by the loops below, not one by one.
                var mainItems = items.First(o => o.FilePath == path).Models.Where(o => o.IsTileVisible && o.IsMainTile);
                // A tiled mark steps by its tiles' borders, as the editor laid them out on this photo.
                (double, double) Steps(ItemModel main, double x, double y) => ItemModel.TileSteps(items.First(o => o.FilePath == path).Models, main, x, y);
                foreach (var item in mainItems)
                {
                    canvas.Save();
                    canvas.ClipRect(new SKRect(0, 0, bitmap.Width, bitmap.Height), SKClipOperation.Intersect, antialias: true);

                    // Here only Left measures from the left edge; Center and Right both measure
                    // from the right. The gradient and image branches differ: they treat
                    // everything but Right as left-measured.
                    if (item.IsText)
                    {
                        int widthh = dimensions.Width;
                        int heightt = dimensions.Height;
                        float xTextt = 0;
                        if (item.HAlignment == Alignment.Left)
                        {
                            xTextt = (float)((float)item.XBorder * bitmap.Width);
                        }
                        else
                        {
                            xTextt = (float)(bitmap.Width - ((float)item.XBorder * bitmap.Width) - ((float)item.Width * ratioH));
                        }

                        float yTextt = 0;
                        if (item.VAlignment != VerticalWatermarkAlignment.Bottom)
                        {
                            yTextt = (float)(item.YBorder * bitmap.Height);
                        }
                        else
                        {
                            // Example: height 2000, YBorder 0.05, Size 40 and ratioH 4 give 2000 -
                            // 100 - 160 = 1740.
                            yTextt = (float)(bitmap.Height - (item.YBorder * bitmap.Height) - (item.Size * ratioH));
                        }
                        var path1 = $@"{AppPaths.FontAsset(item.Font.Name, item.FontFamily.Split("/").Last())}";
                        Typeface font = new(item.Font.Path);
                        var glyph = font.GlyphTypeface;

                        using SKTypeface typeface = SKTypeface.FromFile(AppPaths.FontFile(path1));
                        byte TransparencyE = (byte)(item.Transparency * 255);
                        SKColor textColor = new SKColor(item.Color.R, item.Color.G, item.Color.B);

                        // A TileGroup of zero or below means a single mark. Otherwise the mark is
                        // drawn at its anchor and then repeated over the page.
                        if (item.TileGroup <= 0)
                        {
                            ImageHelper.DrawWatermarkText(
                                canvas, item.Text, xTextt, yTextt, (float)item.Rotation, typeface,
                                item.Size * ratioH, textColor,
                                TransparencyE,
                                item.IsBold, item.IsItalic, item.IsUnderline,
                                item.IsBold ? 5 : 2,
                                item.Size * ratioHeight * 0.1f, bitmap.Height,
                                new SKColor(item.ShadowColor.R, item.ShadowColor.G, item.ShadowColor.B),
                                (float)item.BlurRadius,
                                item.BlurRadius * 0.5f,
                                item.BlurRadius * 0.5f,
                                (float)item.ShadowOpacity);
                        }
                        else
                        {
                            ImageHelper.DrawWatermarkText(
                                canvas, item.Text, xTextt, yTextt, (float)item.Rotation, typeface,
                                item.Size * ratioH, textColor,
                                TransparencyE,
                                item.IsBold, item.IsItalic, item.IsUnderline,
                                item.IsBold ? 5 : 2,
                                item.Size * ratioHeight * 0.1f, bitmap.Height,
                                new SKColor(item.ShadowColor.R, item.ShadowColor.G, item.ShadowColor.B),
                                (float)item.BlurRadius,
                                item.BlurRadius * 0.5f,
                                item.BlurRadius * 0.5f,
                                (float)item.ShadowOpacity);

                            // Counts completed rows, so diagonal tiling can shift every second
                            // row.
                            int ptr = 0;

                            // Calculate bounding box dimensions
                            double angleRad = item.Rotation * Math.PI / 180.0;
                            double cos = Math.Abs(Math.Cos(angleRad));
                            double sin = Math.Abs(Math.Sin(angleRad));

                            double bboxWidth = Singleton.TextWidth * cos + Singleton.TextHeight * sin;
                            double bboxHeight = Singleton.TextWidth * sin + Singleton.TextHeight * cos;

                            // Normalize to page size + Singleton.TileSpace

                            double spacingY = (bboxWidth / bitmap.Width) + Singleton.TileSpace;
                            double spacingX = (bboxHeight / bitmap.Height) + Singleton.TileSpace;
                            (spacingY, spacingX) = Steps(item, spacingY, spacingX);

                            // In this branch only, PDF steps are widened by 15 percent.
                            if (isPdf)
                            {
                                spacingY *= 1.15;
                                spacingX *= 1.15;
                            }

                            // The first row starts one step right of the anchor, which has already
                            // been drawn. Later rows restart from XBorder or from the shifted
                            // start.
                            double xx = item.XBorder + spacingY;
                            double yy = item.YBorder;

                            // Rows and columns continue until the fraction passes 1.1, so tiles up
                            // to a tenth of the page beyond the edge are drawn and then clipped.
                            // For example, XBorder 0.05 with a step of 0.2 draws at 0.25, 0.45,
                            // 0.65, 0.85 and 1.05 on the first row.
                            while (yy < 1 + 0.1)
                            {
                                while (xx < 1 + 0.1)
                                {
                                    float xp = (float)xx * bitmap.Width;
                                    float yp = (float)yy * bitmap.Height;

                                    ImageHelper.DrawWatermarkText(canvas, item.Text, xp, yp, (float)item.Rotation,
                                        typeface, item.Size * ratioH, textColor,
                                        TransparencyE, item.IsBold,
                                        item.IsItalic, item.IsUnderline,
                                        item.IsBold ? 5 : 2,
                                        item.Size * ratioHeight * 0.1f, bitmap.Height,
                                        new SKColor(item.ShadowColor.R, item.ShadowColor.G, item.ShadowColor.B),
                                        (float)item.BlurRadius,
                                        item.BlurRadius * 0.5f,
                                        item.BlurRadius * 0.5f,
                                        (float)item.ShadowOpacity);

                                    xx += spacingY;
                                }
                                ptr += 1;
                                // ptr is 1 after the first row, so the second, fourth and later
                                // even rows are the shifted ones. With XBorder 0.05, a step of 0.2
                                // and TileSpace 0.04, they start at 0.05 - 0.1 - 0.02 = -0.07.
                                if (item.IsDiagonal && ptr % 2 == 1)
                                {
                                    xx = item.XBorder - spacingY / 2; // Back to left with some margin
                                    xx -= Singleton.TileSpace / 2; // and by half the gap more: the editor shifts these rows by half the mark's width alone
                                }
                                else
                                {
                                    xx = item.XBorder;
                                }
                                yy += spacingX;
                            }
                        }

                        canvas.Restore();
                    }
                    else if (item.IsGradientSelected)
                    {
                        int width = dimensions.Width;
                        int height = dimensions.Height;

                        float xTextG = 0;
                        if (item.HAlignment != HorizontalWatermarkAlignment.Right)
                        {
                            xTextG = (float)(item.XBorder * bitmap.Width);
                        }
                        else
                        {
                            xTextG = (float)(bitmap.Width - (item.XBorder * bitmap.Width) - (item.Width * ratioH));
                        }

                        float yTextG = 0;
                        if (item.VAlignment != VerticalWatermarkAlignment.Bottom)
                        {
                            yTextG = (float)(item.YBorder * bitmap.Height);
                        }
                        else
                        {
                            yTextG = (float)(bitmap.Height - (item.YBorder * bitmap.Height) - (item.Size * ratioH));
                        }
                        using SKTypeface typeface = SKTypeface.FromFile(AppPaths.FontFile(AppPaths.FontAsset(item.Font.Name, item.FontFamily.Split("/").Last())));
                        byte Transparency = (byte)(item.Transparency * 255);

                        SKColor textColor = new SKColor(item.Color.R, item.Color.G, item.Color.B);

                        // Invoke blocks the worker until the UI thread has built the colour array.
                        SKShader GradientShader = SKShader.CreateLinearGradient(
        new SKPoint(0, 0),
        new SKPoint(0, (float)(item.Height / 4F)),
        // The brush belongs to the UI thread; this save runs on a worker thread.
        Dispatcher.UIThread.Invoke(() => new[]
        {
                new SKColor(((GradientBrush)item.SelectedGradient).GradientStops.First().Color.R,
                ((GradientBrush)item.SelectedGradient).GradientStops.First().Color.G,
                ((GradientBrush)item.SelectedGradient).GradientStops.First().Color.B,
                Transparency),
                new SKColor(((GradientBrush)item.SelectedGradient).GradientStops.Last().Color.R,
                ((GradientBrush)item.SelectedGradient).GradientStops.Last().Color.G,
                ((GradientBrush)item.SelectedGradient).GradientStops.Last().Color.B,
                Transparency)
        }),
        new[] { 0f, 1f },
        SKShaderTileMode.Clamp);

                        if (item.TileGroup <= 0)
                        {
                            ImageHelper.DrawWatermarkText(canvas, item.Text, xTextG,
                                                                                yTextG,
                                                                                (float)item.Rotation,
                                                                                typeface,
                                                                                item.Size * ratioH,
                                                                                GradientShader,
                                                                                Transparency,
                            item.IsBold, item.IsItalic, item.IsUnderline,
                            item.IsBold ? 5 : 2,
                            item.Size * ratioHeight * 0.1f, bitmap.Height,
                            new SKColor(item.ShadowColor.R,
                            item.ShadowColor.G,
                            item.ShadowColor.B,
                            (byte)(item.ShadowOpacity * 255)),
                            (float)item.BlurRadius,
                            item.BlurRadius * 0.5f,
                            item.BlurRadius * 0.5f,
                            (float)item.ShadowOpacity);
                        }
                        else
                        {
                            ImageHelper.DrawWatermarkText(canvas, item.Text, xTextG,
                                                                                yTextG,
                                                                                (float)item.Rotation,
                                                                                typeface,
                                                                                item.Size * ratioH,
                                                                                GradientShader,
                                                                                Transparency,
                            item.IsBold, item.IsItalic, item.IsUnderline,
                            item.IsBold ? 5 : 2,
                            item.Size * ratioHeight * 0.1f, bitmap.Height,
                            new SKColor(item.ShadowColor.R,
                            item.ShadowColor.G,
                            item.ShadowColor.B,
                            (byte)(item.ShadowOpacity * 255)),
                            (float)item.BlurRadius,
                            item.BlurRadius * 0.5f,
                            item.BlurRadius * 0.5f,
                            (float)item.ShadowOpacity);

                            int pt = 0;

                            // Calculate bounding box dimensions
                            double angleRad = item.Rotation * Math.PI / 180.0;
                            double cos = Math.Abs(Math.Cos(angleRad));
                            double sin = Math.Abs(Math.Sin(angleRad));

                            double bboxWidth = Singleton.TextWidth * cos + Singleton.TextHeight * sin;
                            double bboxHeight = Singleton.TextWidth * sin + Singleton.TextHeight * cos;

                            // Normalize to page size + Singleton.TileSpace

                            double spacingY = (bboxWidth / bitmap.Width) + Singleton.TileSpace;
                            double spacingX = (bboxHeight / bitmap.Height) + Singleton.TileSpace;
                            (spacingY, spacingX) = Steps(item, spacingY, spacingX);

                            double xx = item.XBorder + spacingY;
                            double yy = item.YBorder;

                            while (yy < 1 + 0.1)
                            {
                                while (xx < 1 + 0.1)
                                {
                                    float x = (float)xx * bitmap.Width;
                                    float y = (float)yy * bitmap.Height;
                                    // The alpha is worked out again here and equals Transparency.
                                    ImageHelper.DrawWatermarkText(canvas, item.Text, x, y, (float)item.Rotation, typeface,
                                        item.Size * ratioH,
                                        GradientShader,
                                        (byte)(item.Transparency * 255),
                                        item.IsBold, item.IsItalic, item.IsUnderline,
                            item.IsBold ? 5 : 2,
                            item.Size * ratioHeight * 0.1f, bitmap.Height,
                            new SKColor(item.ShadowColor.R,
                            item.ShadowColor.G,
                            item.ShadowColor.B,
                            (byte)(item.ShadowOpacity * 255)),
                            (float)item.BlurRadius,
                            item.BlurRadius * 0.5f,
                            item.BlurRadius * 0.5f,
                            (float)item.ShadowOpacity);
                                    xx += spacingY;
                                }
                                pt += 1;
                                if (item.IsDiagonal && (pt % 2 == 1))
                                {
                                    xx = item.XBorder - (spacingY / 2); // Back to left with some margin
                                    xx -= Singleton.TileSpace / 2; // and by half the gap more: the editor shifts these rows by half the mark's width alone
                                }
                                else
                                {
                                    xx = item.XBorder;
                                }
                                yy += spacingX;
                            }
                        }
                        canvas.Restore();
                    }
                    else if (item.IsImage)
                    {
                        using var inputStreamF = File.OpenRead(item.ImagePath);
                        using var bitmapF = SKBitmap.Decode(inputStreamF);

                        var dimens = GetImageDimensions(path);

                        // Example: Size 60 and Width 90 on a 3000-tall source whose preview is 600
                        // tall give 300 by 450 pixels.
                        float iHeight = item.Size * (dimens.Height / (float)maxHeightRes);
                        float iWidth = (float)(item.Width * (dimens.Height / (float)maxHeightRes));

                        var resizedBitmap = bitmapF.Resize(new SKImageInfo((int)iWidth, (int)iHeight), SKFilterQuality.High);

                        canvas.Save();

                        float xImage = 0;
                        if (item.HAlignment != HorizontalWatermarkAlignment.Right)
                        {
                            xImage = (float)(item.XBorder * bitmap.Width);
                        }
                        else
                        {
                            xImage = (float)(bitmap.Width - (item.XBorder * bitmap.Width) - (iWidth));
                        }

                        float yImage = 0;
                        if (item.VAlignment != VerticalWatermarkAlignment.Bottom)
                        {
                            yImage = (float)(item.YBorder * bitmap.Height);
                        }
                        else
                        {
                            yImage = (float)(bitmap.Height - (item.YBorder * bitmap.Height) - (iHeight));
                        }

                        if (item.TileGroup <= 0)
                        {
                            // DrawWatermarkImage takes the top-left position, size, rotation and
                            // transparency; it does not use the canvas translation that text marks
                            // use.
                            ImageHelper.DrawWatermarkImage(canvas, resizedBitmap, xImage, yImage, iWidth, iHeight, item.Rotation, item.Transparency);
                        }
                        else
                        {
                            ImageHelper.DrawWatermarkImage(canvas, resizedBitmap, xImage, yImage, iWidth, iHeight, item.Rotation, item.Transparency);

                            int ptr = 0;

                            // Calculate bounding box dimensions
                            double angleRad = item.Rotation * Math.PI / 180.0;
                            double cos = Math.Abs(Math.Cos(angleRad));
                            double sin = Math.Abs(Math.Sin(angleRad));

                            // Image tiles step by the image's own rotated box rather than the
                            // shared text size; for example, 500 by 300 at 90 degrees gives a box
                            // of 300 by 500.
                            double bboxWidth = iWidth * cos + iHeight * sin;
                            double bboxHeight = iWidth * sin + iHeight * cos;

                            // Normalize to page size + Singleton.TileSpace

                            double spacingY = (bboxWidth / bitmap.Width) + Singleton.TileSpace;
                            double spacingX = (bboxHeight / bitmap.Height) + Singleton.TileSpace;
                            (spacingY, spacingX) = Steps(item, spacingY, spacingX);

                            double xx = item.XBorder + spacingY;
                            double yy = item.YBorder;

                            while (yy < 1 + 0.1)
                            {
                                while (xx < 1 + 0.1)
                                {
                                    float xp = (float)xx * bitmap.Width;
                                    float yp = (float)yy * bitmap.Height;

                                    ImageHelper.DrawWatermarkImage(canvas, resizedBitmap,
                                    xp, yp,
                                    iWidth, iHeight,
                                    item.Rotation, item.Transparency);
                                    xx += spacingY;
                                }
                                ptr += 1;
                                if (item.IsDiagonal && ptr % 2 == 1)
                                {
                                    xx = item.XBorder - spacingY / 2; // Back to left with some margin
                                    xx -= Singleton.TileSpace / 2; // and by half the gap more: the editor shifts these rows by half the mark's width alone
                                }
                                else
                                {
                                    xx = item.XBorder;
                                }
                                yy += spacingX;
                            }
                        }
                    }

                    canvas.Restore();
                }

                using SKImage image = surface.Snapshot();
                // Each file's overlay or full render goes to its own temporary PNG, the input for
                // either conversion below.
                string temp = Path.GetTempFileName() + ".png";
                using (var data = image.Encode(SKEncodedImageFormat.Png, finalQuality))
                using (var fs = File.OpenWrite(temp))
                {
                    data.SaveTo(fs);
                }

                if (forma != "pdf")
                {
                    // Named after the source in the chosen folder. If that name exists, one
                    // alternative with "_w" is used; no further names are tried.
                    string outputPath = $"{SelectedFolder}/{Path.GetFileNameWithoutExtension(path)}.{forma}";
                    if (Path.Exists(outputPath))
                    {
                        outputPath = $"{SelectedFolder}/{Path.GetFileNameWithoutExtension(path)}_w.{forma}";
                    }
                    // Quality is capped as above; the three text fields come straight from the
                    // page's inputs.
                    var convOptions = new ImageConverter.ConvertOptions()
                    {
                        Quality = finalQuality,
                        Copyright = Metadata,
                        Artist = Artist,
                        Software = Software
                    };

                    ImageConverter.ConvertFromPng(temp, outputPath, forma, convOptions);
                }
                else
                {
                    string outputPath = $"{SelectedFolder}/{Path.GetFileNameWithoutExtension(path)}.{forma}";
                    if (Path.Exists(outputPath))
                    {
                        outputPath = $"{SelectedFolder}/{Path.GetFileNameWithoutExtension(path)}_w.{forma}";
                    }

                    // The overlay is laid over the original PDF, not its raster, so the page
                    // content keeps its original form.
                    ImageConverter.ApplyOverlayToPdf(path, temp, outputPath);
                }

                // Progress changes on the UI thread once per finished file.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    Progress += 1;
                });
            }

            if (SaveAsTemplate)
            {
                // The template file is created empty if missing, so the reader below always opens
                // a file.
                string path = AppPaths.SavedTemplates;

                if (!File.Exists(path))
                {
                    File.Create(path).Close();
                }

                // Only the first file's marks become a template.
                var templateItems = Tuple.Item2.First().Models;

                foreach (var picture in templateItems.Where(o => o.IsImage).ToList())
                {
                    // Image marks embed their picture as Base64 and drop the font path. These
                    // changes are made on the live models the page still holds.
                    picture.Base64Photo = ImageHelper.SaveImageToJson(picture.ImagePath);
                    picture.Font.Path = null;
                }
                var saveItems = templateItems
                    .Where(o => (o.TileGroup < 0 || o.IsMainTile) && !o.IsWatermarkCopyright)
                    .Select(o => new CompactItemModel(o))
                    .ToList();

                string preJson = string.Empty;

                // The file holds one encrypted JSON list of templates, each a list of compact
                // items. An empty file starts a new list.
                using (var streamReader = new StreamReader(AppPaths.SavedTemplates))
                {
                    string jsonString = streamReader.ReadToEnd();
                    List<List<CompactItemModel>> itemsToSave;

                    if (!string.IsNullOrEmpty(jsonString))
                    {
                        jsonString = Cipher.Decrypt(jsonString, Singleton.FileKey);
                        itemsToSave = System.Text.Json.JsonSerializer.Deserialize<List<List<CompactItemModel>>>(jsonString);
                    }
                    else
                    {
                        itemsToSave = new List<List<CompactItemModel>>();
                    }

                    itemsToSave.Add(saveItems);

                    // Without activation at most three templates are kept. Adding a fourth to
                    // three drops the oldest, and only one is removed per save.
                    if (itemsToSave.Count > 3 && !Singleton.IsActivated) itemsToSave = itemsToSave.Skip(1).ToList();

                    preJson = JsonSerializer.Serialize(itemsToSave);
                    preJson = Cipher.Encrypt(preJson, Singleton.FileKey);
                }

                // The template file is emptied, then rewritten with the re-encrypted list.
                File.WriteAllText(AppPaths.SavedTemplates, string.Empty);

                using (var streamWriter = new StreamWriter(AppPaths.SavedTemplates))
                {
                    streamWriter.Write(preJson);
                }
            }

            // After every save, whatever SaveAsTemplate says, the current first-file marks are
            // written to the settings file as plain JSON, with the same filter as the templates.
            using (StreamWriter streamWriter = new StreamWriter(AppPaths.SavedTemplateSettings))
            {
                string json = JsonSerializer.Serialize(
                            Tuple.Item2.First().Models
                                .Where(o => (o.TileGroup < 0 || o.IsMainTile) && !o.IsWatermarkCopyright)
                                .Select(o => new CompactItemModel(o)).ToList());
                streamWriter.Write(json);

            }
        }

        [RelayCommand]
        private async Task PickFolder()
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);

                var folders = await topLevel?.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Select save folder",
                    AllowMultiple = false
                });

                SelectedFolder = folders.Last().TryGetLocalPath();
            }
            catch
            {
            }
        }

        [RelayCommand]
        private async Task AddCopyright(string t)
        {
            if (t == "1")
            {
                Metadata = "© " + Metadata;
            }
            if (t == "2")
            {
                Artist = "© " + Artist;
            }
            if (t == "3")
            {
                Software = "© " + Software;
            }
        }
    }
}
