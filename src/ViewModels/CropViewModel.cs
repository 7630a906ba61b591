/*
 * Backs a crop screen for a set of photos: it keeps every photo, a filtered subset for the side
 * list, and one CropModel per file holding that file's pixel size and crop settings. The
 * constructor starts an unawaited start-up that shows the first photo, then measures each file off
 * the UI thread and adds its model, while a polling task selects the first model once one exists.
 * Picking more photos appends them to both lists, builds their models in the background from the
 * first model's borders, and loads thumbnails in parallel. The remaining commands remove a photo
 * with its model, change the selected model's ratio or corner radius, or filter the side list by
 * file name.
 */
using Avalonia;
using Avalonia.Controls.Notifications;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class CropViewModel : ViewModelBase
{

    /// <summary>
    /// Handed on to each view model this one navigates to.
    /// </summary>
    public readonly INavigationService _navigationService;
    [ObservableProperty]
    private ObservableCollection<TPhoto> filePaths = new();
    [ObservableProperty]
    private ObservableCollection<TPhoto> leftFilePaths = new();
    [ObservableProperty]
    private string mainPath;
    [ObservableProperty]
    private ObservableCollection<CropModel> cropModels = new();
    [ObservableProperty]
    private CropModel selectedModel;
    [ObservableProperty]
    private string currentPath = string.Empty;
    [ObservableProperty] private bool isButtonActive = true;
    /// <summary>
    /// These three copy Singleton's values once, when the view model is created.
    /// </summary>
    [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;
    [ObservableProperty] private bool isActivated = Singleton.IsActivated;
    [ObservableProperty] private string endDate = Singleton.EndDate;

    
    /// <summary>
    /// Tries a SkiaSharp decode first; a null decode result also lands in the catch, because
    /// reading Width then throws. The fallback blocks on a PNG conversion, reads that file with
    /// Avalonia, and deletes it in the finally block even if reading fails.
    /// </summary>
    public (int width, int height) GetImageDimensions(string imagePath)
    {
        try
        {
            using var stream = File.OpenRead(imagePath);
            using var skBitmap = SkiaSharp.SKBitmap.Decode(stream);
            return (skBitmap.Width, skBitmap.Height);
        }
        catch
        {
            var tempPath = ImageConverter.ConvertToTempPng(imagePath).GetAwaiter().GetResult();
            try
            {
                using var bmp = new Bitmap(tempPath);
                // Size is a double pair, so the cast truncates any fraction.
                return ((int)bmp.Size.Width, (int)bmp.Size.Height);
            }
            finally
            {
                File.Delete(tempPath);
            }
        }
    }
    public CropViewModel(INavigationService navigationService, List<TPhoto> files)
    {
        _navigationService = navigationService;
        FilePaths = new(files);
        LeftFilePaths = new(files);
        // Started without being awaited, so the constructor returns at once and exceptions from
        // start-up are not observed here.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // With no photos, MainPath stays unset and no models are built.
        if (FilePaths == null || FilePaths.Count == 0)
            return;

        await WaitForFirstImageAsync();
        await BuildCropModelsAsync();
    }

    private async Task WaitForFirstImageAsync()
    {
        var first = FilePaths.FirstOrDefault();

        // The first photo's path is set on the UI thread, where its bindings live.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            MainPath = first.FilePath!;
            CurrentPath = first.FilePath;
        });
    }

    private async Task BuildCropModelsAsync()
    {
        var allFiles = FilePaths
            .Select(x => x.FilePath!)
            .ToList();

        // Polls every 250 ms, alongside the loop below, and ends only once CropModels has an
        // entry, which it then selects.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(250);

                bool modelReady = false;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (CropModels.Count > 0)
                    {
                        SelectedModel = CropModels[0];
                        modelReady = true;
                    }
                });

                if (modelReady)
                    break;
            }
        });

        // Files are measured one after another, each on the thread pool, so models are added in
        // file order.
        foreach (var file in allFiles)
        {
            var model = await Task.Run(() =>
            {
                (int width, int height) = GetImageDimensions(file);
                // A new crop starts as the whole image.
                return new CropModel
                {
                    CropHeight = height,
                    CropWidth = width,
                    Width = width,
                    Height = height,
                    Path = file
                };
            });

            CropModels.Add(model);
        }
    }

    [RelayCommand]
    private async Task GoToHome()
    {
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task PickMorePhotos()
    {
        // Needs a classic desktop lifetime with a main window; otherwise the null-forgiving chain
        // throws.
        var topLevel = Avalonia.Controls.TopLevel.GetTopLevel((Avalonia.Application.Current.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime)?.MainWindow)!.StorageProvider;

        var files = await topLevel.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select Images",
            AllowMultiple = true,
            FileTypeFilter =
            [
                Avalonia.Platform.Storage.FilePickerFileTypes.ImageAll
            ]
        });

        if (files.Count == 0)
            return;

        // Turns each picked URI into an unescaped local path and drops paths already in FilePaths.
        // Duplicates within one pick are not removed.
        var newFiles = files
            .Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath))
            .Where(path => !FilePaths.Any(f => f.FilePath == path))
            .ToList();

        if (newFiles.Count == 0)
            return;

        // Lets the thumbnail callbacks find the photo created for a path; a path picked twice
        // keeps only its last photo here.
        var photoMap = new Dictionary<string, TPhoto>();

        // Captured before the background work starts, so new crops copy the borders the first
        // model had at pick time; with no model yet they keep full-image defaults.
        var templateCrop = CropModels.FirstOrDefault();

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var file in newFiles)
            {
                var photo = new TPhoto
                {
                    FilePath = file,
                    ImageSource = null,
                    IsVisible = false
                };

                FilePaths.Add(photo);
                LeftFilePaths.Add(photo);

                photoMap[file] = photo;
            }
        });

        // Models are built one at a time and added at Background priority, so a new photo cannot
        // be removed until its model arrives.
        _ = Task.Run(async () =>
        {
            foreach (var file in newFiles)
            {
                var model = await Task.Run(() =>
                {
                    (int width, int height) = GetImageDimensions(file);

                    var crop = new CropModel
                    {
                        CropHeight = height,
                        CropWidth = width,
                        Width = width,
                        Height = height,
                        Path = file
                    };

                    if (templateCrop is not null)
                    {
                        crop.XBorder1 = templateCrop.XBorder1;
                        crop.YBorder1 = templateCrop.YBorder1;
                        crop.XBorder2 = templateCrop.XBorder2;
                        crop.YBorder2 = templateCrop.YBorder2;
                    }

                    return crop;
                });

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    CropModels.Add(model);
                }, DispatcherPriority.Background);
            }
        });

        // Thumbnails are made concurrently with the models. Worker count is half the cores but at
        // least 2, for example 12 cores gives 6 and 2 cores gives 2.
        _ = Parallel.ForEachAsync(
            newFiles,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2)
            },
            async (file, _) =>
            {
                // A null result leaves the photo without a cached thumbnail.
                var bitmap = SelectedImagesViewModel.EnsureThumbnail(file, toWidth: 192, toQuality: 50);

                if (bitmap is null)
                    return;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (photoMap.TryGetValue(file, out var photo))
                    {
                        photo.CachedFilePath = bitmap;
                    }
                }, DispatcherPriority.Background);
            });
    }

    [RelayCommand]
    private async Task ShowDeleteButton(TPhoto photo)
    {
        // Any exception from setting the flag is swallowed.
        try
        {
            photo.IsVisible = true;
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task HideDeleteButton(TPhoto photo)
    {
        try
        {
            photo.IsVisible = false;
        }
        catch
        {
            // ignore
        }
    }

    [RelayCommand]
    private async Task NavigateSelection()
    {
        _navigationService.Navigate(new ImageSelectionViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task RemovePhoto(TPhoto photo)
    {
        // First throws if the photo is no longer in FilePaths, and the lookup for its CropModel
        // below throws the same way. A picture whose model is still being built cannot be removed
        // yet.
        // So the photo stays in both lists, with no exception, until its model is there.
        if (!CropModels.Any(p => p.Path == photo.FilePath))
            return;
        var photoIndex = FilePaths.First(p => p.FilePath == photo.FilePath);
        FilePaths.Remove(photoIndex);
        LeftFilePaths.Remove(photoIndex);
        var photoPath = CropModels.First(p => p.Path == photo.FilePath);
        // Cleared before removal, so the selection never refers to a model that is gone from
        // CropModels.
        SelectedModel = null!;
        CropModels.Remove(photoPath);
        // Falls back to the first photo of the possibly filtered side list; if that list is empty,
        // MainPath and the selection below both end up null.
        MainPath = LeftFilePaths.FirstOrDefault()?.FilePath!;
        // The photo now shown gets its model selected, so the ratio, circle and corner buttons act on it.
        SelectedModel = CropModels.FirstOrDefault(p => p.Path == MainPath)!;

    }

    [RelayCommand]
    private async Task UpdateCrop(string index)
    {
        // Maps the strings "1" to "9" to ratio strings; any other value leaves CropSize unchanged.
        // SelectedModel must be set, which is not yet the case before the polling task selects a
        // model.
        if (index == "1") SelectedModel.CropSize = "1:1";
        if (index == "2") SelectedModel.CropSize = "3:2";
        if (index == "3") SelectedModel.CropSize = "2:3";
        if (index == "4") SelectedModel.CropSize = "4:3";
        if (index == "5") SelectedModel.CropSize = "3:3";
        if (index == "6") SelectedModel.CropSize = "16:9";
        if (index == "7") SelectedModel.CropSize = "6:9";
        if (index == "8") SelectedModel.CropSize = "16:10";
        if (index == "9") SelectedModel.CropSize = "10:16";

    }
    
    [RelayCommand]
    private async Task SetCornerRadius(double cr)
    {
        // Uses the one value cr for the corner radius, on the selected model only, which must be
        // set.
        SelectedModel.CornerRadius = new(cr);
    }

    [RelayCommand]
    private async Task FilterFiles(string text)
    {
        // Matches on the text after the last "/", with a case-sensitive Contains, so a path
        // without "/" is matched as a whole and an empty text keeps every photo. The collection is
        // replaced rather than edited.
        LeftFilePaths = new(FilePaths.Where(o => o.FilePath!.Split("/").Last().Contains(text)));
    }
}
