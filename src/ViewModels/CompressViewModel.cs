using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using MsBox.Avalonia;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class CompressViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    [ObservableProperty]
    private string buttonName = "Apply watermarks";
    /// <summary>
    /// Copied from Singleton once when the view model is built, so later changes to Singleton do
    /// not show here.
    /// </summary>
    [ObservableProperty]
    private bool isActivated = Singleton.IsActivated;
    [ObservableProperty]
    private bool canCompress = true;
    [ObservableProperty]
    private string endDate = Singleton.EndDate;
    [ObservableProperty]
    private int progress;
    [ObservableProperty]
    private int totalCount;
    [ObservableProperty]
    private bool isProcessing;
    /// <summary>
    /// Both the estimate and the save map any value above 80 to 85, so the default of 100 encodes
    /// at 85.
    /// </summary>
    [ObservableProperty]
    private int quality = 100;
    [ObservableProperty]
    private bool isNotActivated = Singleton.IsNotActivated;
    [ObservableProperty]
    private string selectedFolder = string.Empty;
    [ObservableProperty]
    private bool isWorking;
    /// <summary>
    /// The chosen entry becomes SelectedType, which is lowercased for the output extension and
    /// passed to GetFormat; Jpeg, Tga, Tiff and Pdf have no case there and resolve to the Jpeg
    /// fallback.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> types = new ObservableCollection<string>
    {
        "Avif",
        "Bmp",
        "Gif",
        "Ico",
        "Jpeg",
        "Png",
        "Tga",
        "Tiff",
        "Webp",
        "Pdf"
    };
    /// <summary>
    /// The constructor replaces this list with the caller's list, keeping it by reference.
    /// </summary>
    private List<string> _files = new List<string>();
    [ObservableProperty]
    private string selectedType = "Jpeg";
    [ObservableProperty]
    private string filesSize = "Apprx. - MB";
    [ObservableProperty]
    private bool showArtist = true;
    [ObservableProperty]
    private bool showMetadata = true;

    [ObservableProperty]
    private string metadata = "";
    [ObservableProperty]
    private string artist = "";
    /// <summary>
    /// Belongs to the latest size estimate; each new estimate cancels the previous source before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource _cts;

    public CompressViewModel(INavigationService navigationService, List<string> files)
    {
        _navigationService = navigationService;
        _files = files;
        // Listening to its own PropertyChanged lets edits to Quality and SelectedType trigger an
        // estimate; other names are ignored, so setting FilesSize does not loop back.
        this.PropertyChanged += ChangeProperty;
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

    private async Task SetSizeAsync()
    {
        try
        {
            FilesSize = "Calculating apprx. size...";
            // Cancelling only stops a Task.Run that has not started yet, since SetApproxSize never
            // checks its token; a run already under way finishes and writes FilesSize.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            await Task.Run(() => SetApproxSize(_cts.Token), _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Reached when the estimate was cancelled before it started, and falls back to the
            // summed sizes of the original files, skipping unreadable ones; two files of 1048576
            // bytes show Apprx. 2 MB.
            Int128 totalSize = 0;
            foreach (var file in _files)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    totalSize += fileInfo.Length;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            FilesSize = $"Apprx. {Math.Round(((double)totalSize / 1024 / 1024), 2)} MB";
        }
    }

    /// <summary>
    /// Runs as an event handler, so whoever raised the change does not wait for the estimate.
    /// </summary>
    private async void ChangeProperty(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is ("Quality") || e.PropertyName is ("SelectedType"))
            await SetSizeAsync();
    }
    private async Task SetApproxSize(CancellationToken token)
    {
        if (string.IsNullOrEmpty(SelectedType))
            return;
        Int128 totalEstimatedSize = 0;
        var format = GetFormat(SelectedType);

        // Same clamp as the save: 90 becomes 85, while 80 and below pass through unchanged.
        int qualityToUse = Quality > 80 ? 85 : Quality;

        foreach (var file in _files)
        {
            try
            {
                // Load original image
                using var fs = File.OpenRead(file);
                // Decode returns null for data SkiaSharp cannot read, and such files add nothing
                // to the total.
                using var bitmap = SKBitmap.Decode(fs);
                if (bitmap == null)
                    continue;
                using var skImage = SKImage.FromBitmap(bitmap);

                // Encode and measure bytes-only
                int useQ = SelectedType == "Webp" ? 95 : qualityToUse;
                using var data = skImage.Encode(format, useQ);
                // Only the encoded byte count is kept; nothing is written to disk during the
                // estimate.
                totalEstimatedSize += data.Size;
            }
            catch (Exception)
            {
                // skip unsupported or corrupt
            }
        }
        // Report in MB
        FilesSize = $"Apprx. {Math.Round((double)totalEstimatedSize / 1024d / 1024d, 2)} MB";
    }
    /// <summary>
    /// The task is discarded so the command returns at once; SaveFireAndForgetAsync catches its own
    /// errors.
    /// </summary>
    [RelayCommand]
    private void Compress()
    {
        // Kick off background work
        _ = SaveFireAndForgetAsync();
    }
    private async Task SaveFireAndForgetAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(SelectedType) || string.IsNullOrEmpty(SelectedFolder))
                return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Set on the UI thread before work starts, so the progress range and disabled
                // button show first.
                TotalCount = _files.Count;
                Progress = 0;
                ButtonName = "Running...";
                CanCompress = false;
                IsProcessing = true;
                ShowArtist = false;
                ShowMetadata = false;
            });
            // Per-file errors are swallowed inside, so this completes once every file has been
            // tried.
            await Task.Run(ProcessCompressionAsync);
            // Keeps the final progress visible briefly before the view is replaced.
            await Task.Delay(1000);
            Dispatcher.UIThread.Post(() =>
            {
                _navigationService.Navigate(new MainViewModel(_navigationService));
            });

        }
        catch (Exception)
        {

            return;
        }
        finally
        {
            // Also runs after the early return above, so the button text becomes Save even when
            // nothing was processed; ShowArtist and ShowMetadata are not restored here.
            Dispatcher.UIThread.Post(() =>
            {
                ButtonName = "Save";
                CanCompress = true;
                IsProcessing = false;
            });
        }
    }
    /// <summary>
    /// Files are handled one at a time in list order, and a failing file is skipped, leaving only a
    /// lower Progress count.
    /// </summary>
    private async Task ProcessCompressionAsync()
    {
        var skFormat = GetFormat(SelectedType);

        var outputFiles = new List<string>();
        var finalQuality = Quality > 80 ? 85 : Quality;

        foreach (var file in _files)
        {
            try
            {
                var outputFileName = Path.GetFileNameWithoutExtension(file);

                // Build output path
                var pathOut = SelectedType.ToString().ToLower();
                // Keeps the input base name and uses the lowercased type as extension, so
                // photo.png with Jpeg selected becomes photo.jpeg in the chosen folder.
                var outputPath = Path.Combine(
                    SelectedFolder,
                    outputFileName + "." + pathOut
                );

                // Ensure no name collision
                if (File.Exists(outputPath))
                    outputPath = Path.Combine(
                        SelectedFolder,
                        outputFileName + "_compressed." + pathOut
                    );
                // Stays null when Magick.NET cannot open the file or finds no EXIF profile; the
                // tags then fall back to empty text.
                IExifProfile? exif = null;
                try
                {
                    using var img = new MagickImage(file);
                    exif = img.GetExifProfile();
                }
                catch
                {
                }
                // Read existing EXIF (copyright + author tags)
                string? existingCopyright = null;
                string? existingAuthor = null;
                string? existingSoftware = null;

                if (exif != null)
                {
                    existingCopyright = exif.GetValue(ExifTag.Copyright)?.Value ?? string.Empty;
                    existingAuthor = exif.GetValue(ExifTag.Artist)?.Value ?? string.Empty ;
                    existingSoftware = exif.GetValue(ExifTag.Software)?.Value ?? string.Empty;
                }
                var finalCopyright = string.IsNullOrWhiteSpace(Metadata) ? existingCopyright ?? string.Empty : Metadata;
                var finalAuthor = string.IsNullOrWhiteSpace(Artist) ? existingAuthor ?? string.Empty : Artist;

                // Save with the metadata
                ImageConverter.CompressImage(
                    inputPath: file,
                    outputPath: outputPath,
                    selectedType: SelectedType,
                    options: new ImageConverter.CompressOptions
                    {
                        Quality = finalQuality,
                        Copyright = finalCopyright,
                        Artist = finalAuthor,
                        Software = String.Empty
                    }
                );
                // Update progress
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Incremented once per successfully written file, so Progress can end below
                    // TotalCount when files fail.
                    Progress++;
                });


            }
            catch (Exception)
            {
                // skip on any error
            }
        }
    }
    [RelayCommand]
    private async Task AddCopyright(string t)
    {
        // Each call prepends again, so pressing twice gives "© © text".
        if (t == "1")
            Metadata = "© " + Metadata;
        if (t == "2")
            Artist = "© " + Artist;
    }


    private SKEncodedImageFormat GetFormat(string type)
    {
        // Matching is case-sensitive, so any name without an exact case, such as "jpg", uses Jpeg.
        return type switch
        {
            "Gif" => SKEncodedImageFormat.Gif,
            "Heif" => SKEncodedImageFormat.Heif,
            "Ico" => SKEncodedImageFormat.Ico,
            "Jpg" => SKEncodedImageFormat.Jpeg,
            "Ktx" => SKEncodedImageFormat.Ktx,
            "Pkm" => SKEncodedImageFormat.Pkm,
            "Png" => SKEncodedImageFormat.Png,
            "Wbmp" => SKEncodedImageFormat.Wbmp,
            "Webp" => SKEncodedImageFormat.Webp,
            "Astc" => SKEncodedImageFormat.Astc,
            "Avif" => SKEncodedImageFormat.Avif,
            "Bmp" => SKEncodedImageFormat.Bmp,
            "Dng" => SKEncodedImageFormat.Dng,
            _ => SKEncodedImageFormat.Jpeg    // fallback
        };
    }
    [RelayCommand]
    private async Task PickFolder()
    {
        try
        {
            // Only a classic desktop lifetime yields a window; otherwise GetTopLevel returns null,
            // awaiting the null task throws, and the catch leaves SelectedFolder unchanged.
            var window = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;
            var topLevel = TopLevel.GetTopLevel(window);



            // Open the folder picker
            var result = await topLevel?.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select save folder",
                AllowMultiple = false
            });

            // Takes the local path of the last picked folder. Cancelling
            // the picker gives an empty result, Last throws, and the folder stays as it was.
            var path = result
                        .Last()!
                        .TryGetLocalPath();


            // TryGetLocalPath returns null for a folder without a local path; SelectedFolder then
            // becomes null and saving returns early.
            SelectedFolder = path;
        }
        catch
        {

        }

    }

}
