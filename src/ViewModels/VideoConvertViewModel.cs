/*
 * Converts a batch of video files to one chosen container format with FFmpeg and writes the
 * results into a folder the user picks, reporting progress to the view. Convert starts
 * SaveFireAndForgetAsync, which checks that a format and a folder are set, resets the counters on
 * the UI thread, and runs ProcessVideosAsync on the thread pool before navigating home. For each
 * file, a new CancellationTokenSource replaces the shared _cts, and an unawaited ProcessFileAsync
 * loop copies Singleton.Progress into ProgressPercent until that token is cancelled. Progress goes
 * up by one after each file that converts without throwing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;
using Avalonia.Threading;
using System.Threading;
using PDFtoImage;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using SkiaSharp;
using WatermarkDesktop.Services;

namespace WatermarkDesktop.ViewModels;

public partial class VideoConvertViewModel : ViewModelBase
{
    /// <summary>
    /// Used to replace the current view in GoHome and NavigateToActivation, and after a batch
    /// finishes.
    /// </summary>
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Source paths given at construction; their count becomes Max when a batch starts.
    /// </summary>
    private List<string> _files = new();

    /// <summary>
    /// Passed to FFmpegHelper.ConvertVideo for every file in the batch.
    /// </summary>
    [ObservableProperty] private string copyright = "";

    /// <summary>
    /// Counts finished files against Max, e.g. 2 of 5 once two conversions have returned.
    /// </summary>
    [ObservableProperty] private int progress;
    [ObservableProperty] private int max;

    [ObservableProperty] private string buttonName = "Apply watermarks";

    [ObservableProperty] private bool progressVisibility;
    [ObservableProperty] private bool isActivated = Singleton.IsActivated;

    [ObservableProperty] private bool isConverting;

    [ObservableProperty] private bool isButtonEnabled = true;

    [ObservableProperty] private string endDate = Singleton.EndDate;

    [ObservableProperty] private int quality = 100;

    [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;
    /// <summary>
    /// Percentage for the current file, filled by the poll loop and clamped to 0..100.
    /// </summary>
    [ObservableProperty] private double progressPercent = 0;
    /// <summary>
    /// Stays empty until PickFolder succeeds, and an empty value makes Convert do nothing.
    /// </summary>
    [ObservableProperty] private string selectedFolder = string.Empty;



    [ObservableProperty] private ObservableCollection<string> formats = new()
    {
        "Mp4",
        "Avi",
        "Mkv",
        "Mov",
        "Wmv",
        "Flv",
        "Webm",
        "Mpeg",
        "Mpg",
        "Ogv"
    };

    [ObservableProperty] private string selectedFormat = "Mp4";
    private int currentIndex = 0;
    private CancellationTokenSource _cts = new();

    public VideoConvertViewModel(INavigationService navigationService,List<string> files)
    {
        _navigationService = navigationService;
        _files = files;
    }

    [RelayCommand]
    private async Task AddCopyright()
    {
        // Each call adds another prefix, so two clicks give "© © text".
        Copyright = "© " + this.Copyright;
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

    async Task ProcessFileAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Rounds to two decimals and then clamps, e.g. 101.456 becomes 101.46 and then
                    // 100, and -3 becomes 0.
                    ProgressPercent = Math.Clamp(Math.Round(Singleton.Progress, 2), 0, 100);
                });

                // The delay does not take the token, so the loop can run up to half a second after
                // cancellation.
                await Task.Delay(500);
            };
        }
        catch
        {

        }
    }

    [RelayCommand]
    private void Convert()
    {
        // Not awaited, so the command returns at once and any failure is handled inside the called
        // method.
        SaveFireAndForgetAsync();
    }

    private async Task SaveFireAndForgetAsync()
    {
        try
        {
            // Returns before any UI state changes, but the finally block still runs and cancels
            // _cts.
            if (string.IsNullOrEmpty(SelectedFormat) || string.IsNullOrEmpty(SelectedFolder))
            {
                return;
            }

            // Max and Progress are reset on the UI thread before any worker increments Progress.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Max = _files.Count;
                Progress = 0;
                IsConverting = true;
                ProgressVisibility = true;
            });

            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            // Task.Run keeps the FFmpeg work off the UI thread for the whole batch.
            await Task.Run(() => ProcessVideosAsync(_cts.Token));

            // The progress view stays up for a second after the last file before navigation
            // replaces it.
            await Task.Delay(1000);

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
            Dispatcher.UIThread.Post(() =>
            {
                IsConverting = false;
                ProgressVisibility = false;
            });
            // The last file's poll loop stops with the batch.
            _cts.Cancel();
        }
    }



    private async Task ProcessVideosAsync(CancellationToken token)
    {
        foreach (var source in _files)
        {
            string path = FFmpegLocator.FFmpeg;
            try
            {
                // Stops the previous file's poll loop before this file gets its own.
                _cts.Cancel();
                _cts.Dispose();

                _cts = new CancellationTokenSource();
                // Not awaited on purpose; the poll loop runs alongside the conversion until the
                // next file or the end of the batch cancels it.
                ProcessFileAsync(_cts.Token);

                // An empty SelectedFormat falls back to the source file's own extension,
                // lower-cased, e.g. "clip.MOV" keeps ".mov".
                var fileExtension = string.IsNullOrEmpty(SelectedFormat) ? "." + source.Split(".").Last().ToLower() : "." + SelectedFormat.ToLower();
                // Uses the text before the first dot of the file name, so "my.clip.mov" with Mp4
                // selected becomes "my.mp4" in SelectedFolder.
                string outputPath = Path.Combine(SelectedFolder, Path.GetFileName(source).Split(".").First() + fileExtension);
                // Awaited, so files convert one at a time and in list order.
                await FFmpegHelper.ConvertVideo(path, source, outputPath, this.Copyright, 23);
                // This line is skipped when the conversion throws, so failed files leave Progress
                // below Max.
                currentIndex++;
                // Post is used because this code runs on a thread-pool thread.
                Dispatcher.UIThread.Post(() => Progress++);
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Matching is case-sensitive, and any unlisted name, "png" included, falls back to Jpeg, just
    /// like "Jpg".
    /// </summary>
    private SKEncodedImageFormat GetFormat(string type)
    {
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
            _ => SKEncodedImageFormat.Jpeg
        };
    }

    [RelayCommand]
    async Task PickFolder()
    {
        try
        {
            // topLevel is null unless the app runs with a classic desktop lifetime that has a main
            // window.
            var topLevel = TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);

            // Start async operation to open the dialog.
             var files = await topLevel?.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
             {
               Title = "Select save folder",
               AllowMultiple = false
             });

            // With AllowMultiple false there is at most one entry, and if the dialog is cancelled
            // the empty list makes Last throw, so the catch leaves SelectedFolder unchanged.
            var path = files.Last().TryGetLocalPath();

            this.SelectedFolder = path;
                
        }
        catch
        {

        }
    }
}
