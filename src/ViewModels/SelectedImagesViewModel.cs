using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using MsBox.Avalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class SelectedImagesViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool isUserOnTrial = Singleton.IsNotActivated;

    [ObservableProperty]
    private string totalFiles = Singleton.EndDate;

    [ObservableProperty]
    private string filesToUploadText;

    [ObservableProperty]
    private ObservableCollection<TPhoto> filePaths = new();

    [ObservableProperty]
    private ObservableCollection<TPhoto> visibleFilePaths = new();

    private readonly DispatcherTimer timer;

    public INavigationService _navigationService { get; }

    public SelectedImagesViewModel(INavigationService navigationService, List<string> files)
    {
        _navigationService = navigationService;

        foreach (var file in files)
        {
            FilePaths.Add(new TPhoto { FilePath = file, IsVisible = false });
        }

        // Holds the same TPhoto instances, so a thumbnail set through either list shows in both.
        VisibleFilePaths = new ObservableCollection<TPhoto>(FilePaths);
        FilesToUploadText = FilePaths.Count.ToString();

        // Thumbnails are made in the background.
        SetPreview(FilePaths.ToList());

        timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += UpdateText!;
        timer.Start();
    }

    /// <summary>
    /// Makes (once) a JPEG thumbnail toWidth pixels wide of the image or of a PDF's first page, in
    /// AppPaths.TempDirectory, and returns its path; null when the file cannot be read. The name
    /// comes from the file's path, size, time and the width, so a changed file gets a new one.
    /// </summary>
    public static string? EnsureThumbnail(string path, uint toWidth, int toQuality)
    {
        string? tempPng = null;
        try
        {
            var info = new FileInfo(path);
            var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{toWidth}")));
            var thumbnail = AppPaths.TempFile($"thumb_{key}.jpg");
            if (File.Exists(thumbnail))
                return thumbnail;

            // PDFs (and anything else Magick cannot read directly) go through a temporary PNG.
            if (info.Extension.ToLowerInvariant() == ".pdf")
                tempPng = ImageConverter.ConvertToTempPng(path).GetAwaiter().GetResult();

            using var image = new MagickImage(tempPng ?? path);
            image.AutoOrient();
            image.Thumbnail(new MagickGeometry(toWidth, 0) { Greater = true });
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaAction.Remove);
            image.Quality = (uint)toQuality;
            image.Format = MagickFormat.Jpeg;

            // Written under another name first, so a thumbnail made twice at once is never read half-written.
            var part = thumbnail + "." + Guid.NewGuid().ToString("N");
            image.Write(part);
            File.Move(part, thumbnail, true);
            return thumbnail;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (tempPng != null)
                File.Delete(tempPng);
        }
    }

    private async Task SetPreview(List<TPhoto> photos)
    {
        await Parallel.ForEachAsync(photos, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) }, async (photo, _) =>
        {
            if (photo.CachedFilePath != null)
                return;
            var thumbnail = EnsureThumbnail(photo.FilePath, 300, 80);
            if (thumbnail != null)
                await Dispatcher.UIThread.InvokeAsync(() => photo.CachedFilePath = thumbnail);
        });
    }

    /// <summary>
    /// Loads the thumbnails of the items from startIndex to lastIndex (inclusive) that have none yet.
    /// </summary>
    public async Task LoadPreview(int startIndex, int lastIndex)
    {
        var photos = new List<TPhoto>();
        for (int i = startIndex; i <= lastIndex && i < VisibleFilePaths.Count; i++)
            photos.Add(VisibleFilePaths[i]);
        await SetPreview(photos);
    }

    private void UpdateCount()
    {
        FilesToUploadText = FilePaths.Count.ToString();
    }

    [RelayCommand]
    private async Task GoHome()
    {
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task GoToPricing()
    {
        _navigationService.Navigate(new ActivationPricingViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task ClearPhoto(TPhoto photo)
    {
        // Removed from both lists, so they keep lining up by index.
        FilePaths.Remove(photo);
        VisibleFilePaths.Remove(photo);
        UpdateCount();
    }

    [RelayCommand]
    private async Task ClearAllPhotos()
    {
        FilePaths = new ObservableCollection<TPhoto>();
        VisibleFilePaths = new ObservableCollection<TPhoto>();
        UpdateCount();
    }

    [RelayCommand]
    private async Task NavigateToWatermarkEditor()
    {
        if (FilePaths.Count == 0)
            return;

        // The message box only informs; it does not return, so navigation still goes ahead.
        if (Singleton.IsChecked == false)
        {
            await MessageBoxManager
              .GetMessageBoxStandard("Error", "Waiting on activation check", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, Avalonia.Controls.WindowStartupLocation.CenterScreen)
              .ShowAsync();
        }

        var paths = FilePaths.Select(o => o.FilePath).ToList();

        // The tool chosen on the main screen.
        if (Singleton.ActionType == 1)
            _navigationService.Navigate(new ImageWatermarkViewModel(_navigationService, FilePaths.ToList()));
        if (Singleton.ActionType == 2)
            _navigationService.Navigate(new CompressViewModel(_navigationService, paths));
        if (Singleton.ActionType == 3)
            _navigationService.Navigate(new ConvertViewModel(_navigationService, paths));
        if (Singleton.ActionType == 4)
            _navigationService.Navigate(new ResizeViewModel(_navigationService, FilePaths.ToList()));
        if (Singleton.ActionType == 5)
            _navigationService.Navigate(new CropViewModel(_navigationService, FilePaths.ToList()));
    }

    [RelayCommand]
    private async Task PickMorePhotos()
    {
        var topLevel = TopLevel.GetTopLevel((Application.Current!.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);

        var files = await topLevel?.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select images",
            AllowMultiple = true,
            FileTypeFilter = new List<FilePickerFileType> { ImageSelectionViewModel.ImageFileType }
        })!;

        await PickMorePhotosViaDrop(files.Select(o => o.TryGetLocalPath()).Where(o => o != null).ToList());
    }

    [RelayCommand]
    private async Task PickMorePhotosViaDrop(List<string> files)
    {
        // Paths already in the list are skipped.
        var added = files.Where(o => !FilePaths.Any(f => f.FilePath == o))
                         .Select(o => new TPhoto { FilePath = o, IsVisible = false })
                         .ToList();

        foreach (var photo in added)
        {
            FilePaths.Add(photo);
            VisibleFilePaths.Add(photo);
        }

        UpdateCount();
        SetPreview(added);
    }

    private void UpdateText(object sender, EventArgs e)
    {
        // Polled every second, so the shown licence text follows Singleton.EndDate.
        TotalFiles = Singleton.EndDate;
    }
}
