/*
 * Runs a batch conversion screen: bindable properties hold the output type, target folder, quality
 * and metadata text, and the files given to the constructor are written out in that type with
 * Magick.NET. Convert starts SaveFireAndForgetAsync without awaiting it. That method sets the busy
 * state on the UI thread, runs ProcessImagesAsync on a worker thread, then restores the button.
 * PDF inputs are rendered through PDFtoImage and a temporary PNG before the same Magick.NET write,
 * while other inputs are read directly. After the loop, ExifUpdater gets the written files with
 * their sources, and the view switches to HomeViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class ConvertViewModel : ViewModelBase
{
    /// <summary>
    /// Used by the commands and at the end of processing to switch screens; every new view model
    /// created here is handed this same service.
    /// </summary>
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Incremented on the UI thread once per written output, so a file that fails does not advance
    /// it and the count can end below TotalCount.
    /// </summary>
    [ObservableProperty] private int progress;

    [ObservableProperty] private int totalCount;

    [ObservableProperty] private bool isConverting;

    [ObservableProperty] private string buttonName = "Apply watermarks";

    /// <summary>
    /// Read from Singleton once, when the instance is built; later changes in Singleton do not
    /// reach these three properties.
    /// </summary>
    [ObservableProperty] private bool isActivated = Singleton.IsActivated;

    [ObservableProperty] private bool canConvert = true;

    [ObservableProperty] private string endDate = Singleton.EndDate;

    /// <summary>
    /// ProcessImagesAsync caps this value: anything above 80 becomes 85, so 100 gives 85 while 70
    /// stays 70.
    /// </summary>
    [ObservableProperty] private int quality = 100;

    [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;

    /// <summary>
    /// Holds the caller's list object itself, which is iterated during a run.
    /// </summary>
    private List<string> _files = new List<string>();

    [ObservableProperty] private string selectedFolder = string.Empty;

    [ObservableProperty] private bool isWorking;

    /// <summary>
    /// Each entry must match a case in the format switches in ProcessImagesAsync; there, any other
    /// name throws NotSupportedException and the file is skipped.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> types = new ObservableCollection<string>
    {
        "Avif", "Bmp", "Gif", "Ico", "Jpeg", "Png", "Tga", "Tiff", "Webp", "Pdf"
    };

    /// <summary>
    /// Compared case-sensitively in the switches, and lower-cased for the output extension, so
    /// "Jpeg" produces ".jpeg".
    /// </summary>
    [ObservableProperty] private string selectedType = "Jpeg";

    [ObservableProperty] private bool showArtist = true;

    [ObservableProperty] private bool showMetadata = true;

    [ObservableProperty] private string metadata = "";

    [ObservableProperty] private string artist = "";

    public ConvertViewModel(INavigationService navigationService, List<string> files)
    {
        _navigationService = navigationService;
        _files = files;
    }

    [RelayCommand]
    private async Task NavigateToActivation()
    {
        _navigationService.Navigate(new ActivationViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task GoHome()
    {
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }

    [RelayCommand]
    private void Convert()
    {
        // The task is not awaited: the command returns at once while the work continues, and
        // exceptions are caught inside the method.
        SaveFireAndForgetAsync();
    }

    private async Task SaveFireAndForgetAsync()
    {
        try
        {
            // SelectedFolder is null or empty until PickFolder succeeds, so nothing runs and the
            // UI is left unchanged.
            if (string.IsNullOrEmpty(SelectedType) || string.IsNullOrEmpty(SelectedFolder))
            {
                return;
            }

            // Bound properties change on the UI thread before work starts; ShowArtist and
            // ShowMetadata are hidden here and are not set back afterwards.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ButtonName = "Running...";
                CanConvert = false;
                IsConverting = true;
                ShowArtist = false;
                ShowMetadata = false;
                Progress = 0;
                TotalCount = _files.Count;
            });
            // Decoding and encoding happen on a pool thread; each progress step is marshalled back
            // through the dispatcher.
            await Task.Run(ProcessImagesAsync);

            // By this point ProcessImagesAsync has already navigated to HomeViewModel.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ButtonName = "Save";
                CanConvert = true;
                IsConverting = false;
            });
        }
        catch (Exception)
        {
        }
    }


    private async Task ProcessImagesAsync()
    {
        var skiaFormat = GetFormat(SelectedType);
        var finalResults = new List<string>();
        var finalSources = new List<string>();
        // Example: Quality 90 gives 85, and Quality 40 stays 40.
        int finalQuality = Quality > 80 ? 85 : Quality;
        // TotalCount is set again from the worker thread; it matches the value already set on the UI
        // thread before the run.
        TotalCount = _files.Count;

        foreach (var filePath in _files)
        {
            try
            {
                // Lower-casing lets ".PDF" take the PDF branch as well.
                var ext = Path.GetExtension(filePath).ToLower();

                if (ext == ".pdf")
                {
                    int pageIndex = 0;
                    try
                    {
                        using (var pageStream = File.OpenRead(filePath))
                        {
                            // Renders page 0 with these render options into a SkiaSharp bitmap.
                            var bitmap = PDFtoImage.Conversion.ToImage(pageStream, 0, options: new PDFtoImage.RenderOptions(
                                Dpi: 150,
                                Width: 2480,
                                Height: 3508
                            ));
                            if (bitmap == null || bitmap.Width == 0) break;

                            var baseName = Path.GetFileNameWithoutExtension(filePath);
                            var ft = SelectedType.ToLower();
                            // A suffix is added only for pages after the first; an index of 1
                            // would give "_page2".
                            var pageSuffix = pageIndex > 0 ? $"_page{pageIndex + 1}" : "";
                            var outputPath = Path.Combine(SelectedFolder, baseName + pageSuffix + "." + ft);

                            // Only one alternative name is tried: with "scan.png" present, the
                            // output becomes "scan_converted.png".
                            if (File.Exists(outputPath))
                            {
                                outputPath = Path.Combine(SelectedFolder, baseName + pageSuffix + "_converted." + ft);
                            }

                            // PDFtoImage returns a single SKBitmap — write it to temp PNG then convert via Magick.NET
                            var tempPng = Path.GetTempFileName() + ".png";
                            try
                            {
                                // The using closes the stream before Magick.NET opens the same
                                // file to read it.
                                using (var tempStream = File.OpenWrite(tempPng))
                                {
                                    bitmap.Encode(tempStream, SkiaSharp.SKEncodedImageFormat.Png, 100);
                                }

                                using var magickImage = new MagickImage(tempPng);
                                // Only the capped quality applies on this path; the WebP override
                                // to 95 exists only in the non-PDF path below.
                                magickImage.Quality = (uint)finalQuality;
                                magickImage.Format = SelectedType switch
                                {
                                    "Jpeg" or "Jpg" => MagickFormat.Jpg,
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
                                    _ => throw new NotSupportedException($"Format {SelectedType} is not supported.")
                                };
                                // Greater limits the resize to images larger than 256 on a side;
                                // smaller ones keep their size.
                                if (magickImage.Format == MagickFormat.Ico) magickImage.Resize(new MagickGeometry(256, 256) { Greater = true });
                                magickImage.Write(outputPath);
                                finalResults.Add(outputPath);
                                finalSources.Add(filePath);
                                await Dispatcher.UIThread.InvokeAsync(() => Progress++);
                            }
                            finally
                            {
                                // Runs even when the write throws, so the bitmap is released and
                                // the temporary PNG removed in either case.
                                bitmap.Dispose();
                                File.Delete(tempPng);
                            }
                        }
                        pageIndex++;
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    continue;
                }

                var settings = new MagickReadSettings();
                if (ext == ".eps" || ext == ".pdf")
                {
                    // EPS input is rasterised at 300 density when read.
                    settings.Density = new Density(300);
                }

                using (var image = new MagickImage(filePath, settings))
                {
                    // Auto-orient and quality
                    image.AutoOrient();
                    image.Quality = (uint)finalQuality;

                    // Determine format and file path
                    var baseName = Path.GetFileNameWithoutExtension(filePath);
                    var fileType = SelectedType.ToLower();
                    var outputPath = Path.Combine(SelectedFolder, baseName + "." + fileType);

                    if (File.Exists(outputPath))
                    {
                        outputPath = Path.Combine(SelectedFolder, baseName + "_converted." + fileType);
                    }

                    // Map SelectedType string to MagickFormat
                    image.Format = SelectedType switch
                    {
                        "Jpeg" or "Jpg" => MagickFormat.Jpg,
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
                        _ => throw new NotSupportedException($"Format {SelectedType} is not supported.")
                    };

                    // WebP ignores the capped quality: Quality 50 still writes at 95.
                    if (SelectedType == "Webp")
                    {
                        image.Quality = 95;
                    }

                    // An icon holds at most 256 pixels a side (a byte each in its directory; readers refuse a larger one, the
                    // icon writer one over 512): a larger picture is scaled down to that, its aspect kept.
                    if (image.Format == MagickFormat.Ico) image.Resize(new MagickGeometry(256, 256) { Greater = true });
                    // Format has been set above, so the encoding follows SelectedType rather than
                    // the extension in outputPath.
                    image.Write(outputPath);

                    finalResults.Add(outputPath);
                    finalSources.Add(filePath);
                    // Both lists grow together, so each output keeps its source at the same index
                    // for ExifUpdater.
                    await Dispatcher.UIThread.InvokeAsync(() => Progress++);
                }
            }
            catch (Exception)
            {
            }
        }

        // Metadata is written only to files that were actually produced, each paired with its own
        // source in finalSources.
        ExifUpdater.UpdateExifData(finalResults, finalSources, Metadata, Artist, "");
        // This runs on the worker thread started by Task.Run, because no UI context is captured
        // there.
        _navigationService.Navigate(new HomeViewModel(_navigationService));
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
    }

    /// <summary>
    /// Maps a type name to a SkiaSharp format. "Jpeg", the default selection, and names with no
    /// case here such as "Tiff" all fall to the default Jpeg.
    /// </summary>
    private SkiaSharp.SKEncodedImageFormat GetFormat(string type)
    {
        switch (type)
        {
            case "Gif":
                return SkiaSharp.SKEncodedImageFormat.Gif;

            case "Heif":
                return SkiaSharp.SKEncodedImageFormat.Heif;

            case "Ico":
                return SkiaSharp.SKEncodedImageFormat.Ico;

            case "Jpg":
                return SkiaSharp.SKEncodedImageFormat.Jpeg;

            case "Ktx":
                return SkiaSharp.SKEncodedImageFormat.Ktx;

            case "Pkm":
                return SkiaSharp.SKEncodedImageFormat.Pkm;

            case "Png":
                return SkiaSharp.SKEncodedImageFormat.Png;

            case "Wbmp":
                return SkiaSharp.SKEncodedImageFormat.Wbmp;

            case "Webp":
                return SkiaSharp.SKEncodedImageFormat.Webp;

            case "Astc":
                return SkiaSharp.SKEncodedImageFormat.Astc;

            case "Avif":
                return SkiaSharp.SKEncodedImageFormat.Avif;

            case "Bmp":
                return SkiaSharp.SKEncodedImageFormat.Bmp;

            case "Dng":
                return SkiaSharp.SKEncodedImageFormat.Dng;

            default:
                return SkiaSharp.SKEncodedImageFormat.Jpeg;
        }
    }

    [RelayCommand]
    private async Task PickFolder()
    {
        try
        {
            // Finds the top level from the desktop main window; under any other lifetime the cast
            // yields null and the await below throws, which the catch absorbs.
            Avalonia.Controls.TopLevel? topLevel = Avalonia.Controls.TopLevel.GetTopLevel((Application.Current!.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);
            var folder = await topLevel?.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select save folder",
                AllowMultiple = false
            });
            // A cancelled picker gives an empty list, so Last throws and SelectedFolder stays as
            // it was. A non-local folder can give a null path, which the check in
            // SaveFireAndForgetAsync then treats as no folder.
            var folderPath = folder.Last().TryGetLocalPath();
            SelectedFolder = folderPath;
        }
        catch
        {
            // ignored
        }
    }
}
