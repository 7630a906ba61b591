using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;
using Color = SixLabors.ImageSharp.Color;
using FontStyle = Avalonia.Media.FontStyle;
using IImage = SixLabors.ImageSharp.IImage;
using Image = SixLabors.ImageSharp.Image;
using Point = SixLabors.ImageSharp.Point;

namespace WatermarkDesktop.ViewModels;

public partial class VideoCompressViewModel : ViewModelBase
{

    [ObservableProperty] private string buttonName = "Apply watermarks";
    [ObservableProperty] private int processedCount;
    [ObservableProperty] private int totalCount;
    /// <summary>
    /// IsActivated, EndDate and IsNotActivated are read from Singleton once, when this view model
    /// is created, and are not refreshed afterwards.
    /// </summary>
    [ObservableProperty] private bool isActivated = Singleton.IsActivated;
    [ObservableProperty] private bool canCompress = true;
    [ObservableProperty] private string endDate = Singleton.EndDate;
    [ObservableProperty] private bool progressVisibility;
    [ObservableProperty] private int quality = 100;
    [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;
    [ObservableProperty] private string outputFolder = string.Empty;
    [ObservableProperty] private bool isProcessing;
    [ObservableProperty] private string copyright = "";
    /// <summary>
    /// The chosen entry is lower-cased and used as the output file extension, so "Webm" produces
    /// ".webm".
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> formats = new() { "Mp4", "Avi", "Mkv", "Mov", "Wmv", "Flv", "Webm", "Mpeg", "Mpg", "Ogv" };
    /// <summary>
    /// CompressVideosAsync turns each of these labels into the numeric level passed to the encoder.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> compressOptions = new() { "No compress", "High", "Medium", "Low" };
    [ObservableProperty] private string selectedFormat = "";
    [ObservableProperty] private string selectedCompress = "No compress";
    [ObservableProperty] private double progressPercent;
    
    private readonly INavigationService _navigationService;
    private CancellationTokenSource _cts = new();
    private int currentIndex;
    private List<string> _files = new List<string>();
    /// <summary>
    /// Keeps the caller's list object itself, so changes made to that list before Compress runs
    /// change which files are processed.
    /// </summary>
    public VideoCompressViewModel(INavigationService navigationService, List<string> files)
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

    /// <summary>
    /// Runs until its token is cancelled: Task.Delay then throws, and the empty catch ends the
    /// loop.
    /// </summary>
    private async Task ProcessFileAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // For example, a progress of 103.456 rounds to 103.46 and is clamped to 100,
                    // so the bar never leaves the 0 to 100 range.
                    ProgressPercent = Math.Clamp(Math.Round(Singleton.Progress, 2), 0d, 100d);
                });
                await Task.Delay(500, token);
            }
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void Compress()
    {
        // The task is discarded; SaveFireAndForgetAsync catches its own exceptions, so the command
        // returns at once.
        _ = SaveFireAndForgetAsync();
    }

    private async Task SaveFireAndForgetAsync()
    {
        try
        {
            // With no folder chosen nothing runs, but the finally block still posts the flag
            // reset.
            if (string.IsNullOrEmpty(OutputFolder)) return;

            // Prepare UI
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Counters and flags are set on the UI thread before any encoding starts, so the
                // view shows 0 of N first.
                TotalCount = _files.Count;
                ProcessedCount = 0;
                IsProcessing = true;
                ProgressVisibility = true;
            });

            // The previous run's source is disposed before it is replaced, so each run gets a new
            // token.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            await Task.Run(() => CompressVideosAsync(_cts.Token));
            await Task.Delay(1000); // give UI a little time
            // Navigation must run on the UI thread, so it is posted after a one-second pause that
            // lets the last progress update appear.
            Dispatcher.UIThread.Post(() => _navigationService.Navigate(new MainViewModel(_navigationService)));
        }
        catch (Exception ex)
        {
        }
        finally
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsProcessing = false;
                ProgressVisibility = false;
            });
        }
    }
    private async Task CompressVideosAsync(CancellationToken _cts)
    {
        foreach (var file in _files)
        {
            var ffmpeg = FFmpegLocator.FFmpeg;
            // The poller is handed this file's own token, cancelled once the file is done.
            using var poll = new CancellationTokenSource();
            _cts = poll.Token;
            try
            {
                ProcessFileAsync(_cts);
                // Unknown labels keep 23; for example "Medium" gives 22 and "No compress" gives
                // 18.
                int contsant = 23;
                if (SelectedCompress == "No compress") contsant = 18;
                if (SelectedCompress == "High") contsant = 25;
                if (SelectedCompress == "Medium") contsant = 22;
                if (SelectedCompress == "Low") contsant = 20;
                // With no format chosen the source extension is kept: "clip.MOV" gives ".mov".
                var extention = string.IsNullOrEmpty(SelectedFormat)
                    ? "." + file.Split(".").Last().ToLower()
                    : "." + SelectedFormat.ToLower();
                // Only the text before the first dot of the file name is kept, so "clip.final.mov"
                // is written as "clip" plus the extension, for example "clip.mp4".
                var output = Path.Combine(OutputFolder, Path.GetFileName(file).Split(".").First() + extention);
                string copyright = "";
                if (string.IsNullOrEmpty(Copyright))
                {
                    copyright = FFmpegHelper.GetCopyrightOrEmpty(file);
                }
                else
                {
                    copyright = Copyright;
                }
                await FFmpegHelper.Compress(ffmpeg, file, output, contsant,copyright);
                
                // Only reached when the encode returns. A failed file is skipped silently, so
                // ProcessedCount can end below TotalCount.
                currentIndex++;
                Dispatcher.UIThread.Post(() => ProcessedCount++);
            }
            catch (Exception ex)
            {
            }
            // Runs after both success and failure, stopping this file's poller before the next
            // file starts its own.
            poll.Cancel();
        }
    }
    private SKEncodedImageFormat GetFormat(string type)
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
    private async Task PickFolder()
    {
        try
        {
            var folder = await TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)!
                .MainWindow)!
                .StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Select save folder",
                    AllowMultiple = false
                });

            // With AllowMultiple false the list holds at most one folder; if it is empty, Last
            // throws and the empty catch leaves OutputFolder unchanged.
            var path = folder.Last().TryGetLocalPath();

            // A null path is stored as is, and SaveFireAndForgetAsync then returns early because
            // IsNullOrEmpty is true.
            OutputFolder = path;
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task AddCopyright()
    {
        Copyright = "© " + Copyright;
    }
}
