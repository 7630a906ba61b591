using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using static WatermarkDesktop.Models.Enums;

namespace WatermarkDesktop.ViewModels;

public partial class SaveCropViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;

    [ObservableProperty] private string metadata;
    [ObservableProperty] private string buttonName = "Apply crop";
    [ObservableProperty] private string artist;
    /// <summary>
    /// These flags and the end date are copied from Singleton once, when the instance is built, and
    /// are not refreshed afterwards.
    /// </summary>
    [ObservableProperty] private bool isActivated = Singleton.IsActivated;
    [ObservableProperty] private bool canApply = true;
    [ObservableProperty] private string endDate = Singleton.EndDate;
    [ObservableProperty] private int progress;
    [ObservableProperty] private int totalCount;
    /// <summary>
    /// Requested quality. ProcessCropAsync lowers anything above 80 to 85 before using it.
    /// </summary>
    [ObservableProperty] private int quality = 100;
    [ObservableProperty] private bool isProcessing;
    [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;
    [ObservableProperty] private string selectedFolder = string.Empty;
    [ObservableProperty] private bool showArtist = true;
    [ObservableProperty] private bool showMetadata = true;
    [ObservableProperty] private bool isWorking = false;
    /// <summary>
    /// Images handed in by the constructor. Each entry carries its path, border fractions, circle
    /// flag and output size.
    /// </summary>
    private List<CropModel> _files = new();

    /// <summary>
    /// Choices come from CommonImageFormats member names. The chosen entry becomes SelectedType,
    /// which ProcessCropAsync uses verbatim as the output extension and format name.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> types = new()
    {
        nameof(CommonImageFormats.Avif),
        nameof(CommonImageFormats.Bmp),
        nameof(CommonImageFormats.Gif),
        nameof(CommonImageFormats.Ico),
        nameof(CommonImageFormats.Jpeg),
        nameof(CommonImageFormats.Png),
        nameof(CommonImageFormats.Tga),
        nameof(CommonImageFormats.Tiff),
        nameof(CommonImageFormats.Webp),
        nameof(CommonImageFormats.Pdf)
    };

    [ObservableProperty] private string selectedType = string.Empty;

    public SaveCropViewModel(INavigationService navigationService, List<CropModel> files)
    {
        _navigationService = navigationService;
        _files = files;
    }


    /// <summary>
    /// The parameter selects the field: "1" prefixes Metadata, "2" prefixes Artist, and any other
    /// value does nothing. Repeated calls add another prefix each time, and a null field becomes
    /// just "© ".
    /// </summary>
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
    }

    [RelayCommand]
    private async Task NavigateToActivation()
    {
        _navigationService.Navigate(new ActivationViewModel(_navigationService));
    }


    /// <summary>
    /// The borders are fractions of the source size, not percents, since they are multiplied by
    /// width and height. The source is cut, optionally masked to a circle, then scaled to
    /// WantedWidth/WantedHeight, falling back to CropWidth/CropHeight.
    /// </summary>
    public static SKBitmap Crop(CropModel model,
        SKBitmap source,
        double left, // %
        double top, // %
        double right, // %
        double bottom, // %
        bool isCircle = false)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        int w = source.Width;
        int h = source.Height;

        int outWidth = (int)(model.WantedWidth ?? model.CropWidth);
        int outHeight = (int)(model.WantedHeight ?? model.CropHeight);

        // Example: width 1000, left 0.1, right 0.2 gives cropX 100 and cropW 1000 - 300 = 700.
        int cropX = (int)Math.Round(left * w);
        int cropY = (int)Math.Round(top * h);
        int cropW = (int)Math.Round((w - (left + right) * w));
        int cropH = (int)Math.Round((h - (top + bottom) * h));

        // The clamps keep the rectangle inside the source and at least 1×1 pixel, even when the
        // borders overlap or sum past 1.
        cropX = Math.Clamp(cropX, 0, w - 1);
        cropY = Math.Clamp(cropY, 0, h - 1);
        cropW = Math.Clamp(cropW, 1, w - cropX);
        cropH = Math.Clamp(cropH, 1, h - cropY);

        var croppedOriginal = new SKBitmap(cropW, cropH, source.ColorType, source.AlphaType);
        using (var canvas = new SKCanvas(croppedOriginal))
        {
            var src = new SKRectI(cropX, cropY, cropX + cropW, cropY + cropH);
            var dst = new SKRectI(0, 0, cropW, cropH);
            canvas.DrawBitmap(source, src, dst);
        }

        // 2. Применяем круговую маску (если нужно)
        SKBitmap processed = null;
        // The mask is a circle of radius half the shorter side, centred in the crop. Pixels
        // outside it stay transparent, so a 400×300 crop keeps a 300‑pixel-wide disc.
        if (isCircle)
        {
            processed = new SKBitmap(croppedOriginal.Width, croppedOriginal.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(processed))
            using (var paint = new SKPaint { IsAntialias = true })
            {
                canvas.Clear(SKColors.Transparent);

                // Круговой клип
                var path = new SKPath();
                float radius = Math.Min(croppedOriginal.Width, croppedOriginal.Height) / 2f;
                path.AddCircle(croppedOriginal.Width / 2f, croppedOriginal.Height / 2f, radius);
                canvas.ClipPath(path, SKClipOperation.Intersect, true);

                // Рисуем оригинальный кроп
                canvas.DrawBitmap(croppedOriginal, 0, 0, paint);
            }
        }

        // If the crop already has the output size, it is returned as is and no scaling happens.
        var bitmapToResize = isCircle ? processed : croppedOriginal;

        // 3. Ресайзим до outWidth/outHeight
        if (bitmapToResize.Width == outWidth && bitmapToResize.Height == outHeight)
            return bitmapToResize;

        // The whole bitmap is drawn into the target rectangle, so it is stretched when the aspect
        // ratios differ rather than letterboxed.
        var resized = new SKBitmap(outWidth, outHeight, bitmapToResize.ColorType, bitmapToResize.AlphaType);
        using (var canvas = new SKCanvas(resized))
        using (var paint = new SKPaint
        {
            IsAntialias = true,
            FilterQuality = SKFilterQuality.High
        })
        {
            canvas.Clear(SKColors.Transparent);
            var src = new SKRectI(0, 0, bitmapToResize.Width, bitmapToResize.Height);
            var dst = new SKRectI(0, 0, outWidth, outHeight);
            canvas.DrawBitmap(bitmapToResize, src, dst, paint);
        }

        // 4. Очистка (если processed не возвращается напрямую)
        if (!ReferenceEquals(bitmapToResize, resized))
            bitmapToResize.Dispose();

        return resized;
    }

    [RelayCommand]
    private async Task GoHome()
    {
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }

    [RelayCommand]
    private void ApplyCrop()
    {
        _ = SaveFireAndForgetAsync();   // не await‑им – короткий путь для UI‑потока
    }

    private async Task SaveFireAndForgetAsync()
    {
        try
        {
            // ① UI‑обновление с запуском
            if (String.IsNullOrEmpty(SelectedFolder))
            {
                // Returning here still runs the finally block, so the button text changes to
                // "Save" even though nothing ran.
                return;
            }
            // Controls are locked on the UI thread before the worker starts, so the batch cannot
            // be started twice or have its text fields edited mid-run.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                TotalCount = _files.Count;
                Progress = 0;
                ButtonName = "Running...";
                CanApply = false;
                IsProcessing = true;
                ShowArtist = false;
                ShowMetadata = false;
            });

            // ② Основная работа
            await Task.Run(async () => await ProcessCropAsync());   // весь цикл, включая UI‑части

            // ③ Обновление после завершения

            await Task.Delay(1000);
            // Navigation happens only after the batch finished without an exception escaping,
            // following a one-second pause.
            Dispatcher.UIThread.Post(() =>
            {
                _navigationService.Navigate(new MainViewModel(_navigationService));
            });
		}

        catch (Exception)
        {

        }
        finally
        {
            // ④ Восстановление UI
            Dispatcher.UIThread.Post(() =>
            {
                // This runs on every path, including an early return or a swallowed exception, to
                // re-enable the button.
                ButtonName = "Save";
                CanApply = true;
                IsProcessing = false;
            });
        }
    }

    private async Task ProcessCropAsync()
    {
        // Quality is capped: 100 becomes 85, while 70 stays 70.
        SKEncodedImageFormat format = GetFormat(SelectedType);
        int finalQuality = Quality > 80 ? 85 : Quality;
        TotalCount = _files.Count;
        foreach (var file in _files)
        {
            try
            {
                var original = file;

                // Every source goes through a temporary PNG first, so Skia only ever decodes PNG
                // data here.
                var input = await ImageConverter.ConvertToTempPng(file.Path);
                using var stream = File.OpenRead(input);
                using var bitmap = SKBitmap.Decode(stream);

                var resized = Crop(
                    file,
                    bitmap,
                    file.XBorder1, file.YBorder1, file.XBorder2, file.YBorder2, file.IsCircle);

                var tempPng = Path.GetTempFileName() + ".png";
                using (var outputData = resized.Encode(SKEncodedImageFormat.Png, finalQuality))
                using (var output = File.OpenWrite(tempPng))
                {
                    outputData.SaveTo(output);
                }

                IExifProfile exifProfile = null;

                try
                {
                    // EXIF is read from the original file, not the temporary PNG. Any read failure
                    // leaves the profile null and the file is still processed.
                    using var orig = new MagickImage(original.Path);
                    exifProfile = orig.GetExifProfile();
                }
                catch { }

                string artistS = null;
                string copyrightS = null;
                if (exifProfile != null)
                {

                    copyrightS = exifProfile.GetValue(ExifTag.Copyright)?.Value;
                    artistS = exifProfile.GetValue(ExifTag.Artist)?.Value;
                }

                // Non-blank user text wins. Otherwise the source's EXIF value is used, or an empty
                // string when there is none.
                string Copyright = string.IsNullOrWhiteSpace(Metadata) ? copyrightS ?? string.Empty : Metadata;
                string artistValue = string.IsNullOrWhiteSpace(Artist) ? artistS ?? string.Empty : Artist;




                var nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(file.Path);
                // With no type selected, the source's extension is kept, passed through
                // ImageConverter.Capitalize.
                var ext = (!string.IsNullOrEmpty(SelectedType))
                    ? SelectedType
                    : ImageConverter.Capitalize(System.IO.Path.GetExtension(original.Path).TrimStart('.'));
                var finalPath = System.IO.Path.Combine(SelectedFolder, nameWithoutExt + "." + ext);


                // An existing file is not overwritten on the first try; the name gets a "_resized"
                // suffix, so photo.Png becomes photo_resized.Png.
                if (File.Exists(finalPath))
                {
                    finalPath = System.IO.Path.Combine(SelectedFolder, nameWithoutExt + "_resized." + ext);
                }

                ImageConverter.ConvertFromPng(tempPng, finalPath, ext, new ImageConverter.ConvertOptions
                {
                    Quality = finalQuality,
                    Copyright = Copyright ?? "",
                    Artist = artistValue ?? "",
                    Software = "",
                });




                // Progress counts only files that were saved. A file that throws is skipped
                // without a step, so Progress can end below TotalCount.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    Progress++;
                });
            }
            catch (Exception)
            {
                // Any failure for one file drops just that file, and the loop moves on to the
                // next.
                continue;
            }
        }
    }


    /// <summary>
    /// Maps a type name to a Skia format. Names without a case, including "Jpeg", "Tga", "Tiff",
    /// "Pdf" and the empty string, fall through to Jpeg.
    /// </summary>
    private SKEncodedImageFormat GetFormat(string type)
    {
        switch (type)
        {
            case "Bmp":
                return SKEncodedImageFormat.Bmp;

            case "Gif":
                return SKEncodedImageFormat.Gif;

            case "Ico":
                return SKEncodedImageFormat.Ico;

            case "Jpg":
                return SKEncodedImageFormat.Jpeg;

            case "Png":
                return SKEncodedImageFormat.Png;

            case "Wbmp":
                return SKEncodedImageFormat.Wbmp;

            case "Webp":
                return SKEncodedImageFormat.Webp;

            case "Pkm":
                return SKEncodedImageFormat.Pkm;

            case "Ktx":
                return SKEncodedImageFormat.Ktx;

            case "Astc":
                return SKEncodedImageFormat.Astc;

            case "Dng":
                return SKEncodedImageFormat.Dng;

            case "Heif":
                return SKEncodedImageFormat.Heif;

            case "Avif":
                return SKEncodedImageFormat.Avif;

            default:
                return SKEncodedImageFormat.Jpeg;
        }
    }



    [RelayCommand]
    private async Task PickFolder()
    {
        try
        {
            // The window is looked up through the classic desktop lifetime. In any other lifetime
            // topLevel is null, and awaiting the null result throws into the empty catch.
            var topLevel = TopLevel.GetTopLevel((Avalonia.Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);
            var workingFolder = await topLevel?.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select save folder",
                AllowMultiple = false
            });

            // Last() throws when the picker is cancelled with nothing chosen, which the catch
            // absorbs, leaving SelectedFolder unchanged. A folder with no local path sets it to
            // null, which SaveFireAndForgetAsync then treats as unset.
            var selected = workingFolder.Last().TryGetLocalPath();


            SelectedFolder = selected;
        }
        catch
        {
        }
    }
}
