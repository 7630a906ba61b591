/*
 * Keeps the list of video files chosen for a processing step and builds a preview frame for each
 * one. Files come in from the constructor, the file picker or a drop, and each becomes one TPhoto
 * added to both FilePaths and VisibleFilePaths. SetPreview extracts frames through FFmpegHelper
 * into temporary JPEG files and sets CachedFilePath. NextStep passes the list to the view model
 * chosen by Singleton.ActionType. A DispatcherTimer copies Singleton.EndDate into EndDate once a
 * second.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class SelectedVideosViewModel : ViewModelBase
{
    /// <summary>
    /// These are read from Singleton once, when the view model is built; only EndDate is refreshed
    /// afterwards, by the timer.
    /// </summary>
    [ObservableProperty]
    private bool isActivated = Singleton.IsActivated;

    [ObservableProperty]
    private bool isNotActivated = Singleton.IsNotActivated;

    [ObservableProperty]
    private string endDate = Singleton.EndDate;

    /// <summary>
    /// Holds every selected file; RemoveVideo removes from both this collection and
    /// VisibleFilePaths.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TPhoto> filePaths = new();

    [ObservableProperty]
    private ObservableCollection<TPhoto> visibleFilePaths = new();

    private readonly DispatcherTimer timer;

    public INavigationService _navigationService { get; }

    public SelectedVideosViewModel(INavigationService navigationService, List<string> files)
    {
        _navigationService = navigationService;

        // 确保临时目录存在
        Directory.CreateDirectory(AppPaths.TempDirectory);

        // The null-forgiving operator only silences the warning, so a null list throws here.
        foreach (var file in files!)
        {
            var photo = new TPhoto
            {
                FilePath = file,
                IsVisible = false,
            };

            FilePaths.Add(photo);// 添加到原始集合（所有文件）
        }

        // The copy holds the same TPhoto instances, so a CachedFilePath set through either
        // collection shows in both. SetPreview below is not awaited, so the constructor returns
        // while frames are still being extracted.
        VisibleFilePaths = new ObservableCollection<TPhoto>(FilePaths);

        // 后台设置预览图。
        SetPreview(FilePaths.Select(o => o.FilePath).ToList());

        // The timer runs on the UI dispatcher, so UpdateText can set the observable EndDate
        // directly.
        timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromSeconds(1); // 每秒更新一次
        timer.Tick += UpdateText!;
        timer.Start();
    }

    [RelayCommand]
    private async Task NavigateToMain()
    {
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }

    /// <summary>
    /// Yields items alternately from the front and the back until the ends meet. For example, a, b,
    /// c, d, e gives a, e, b, d, c. An empty list yields nothing, because right starts at -1.
    /// </summary>
    private static IEnumerable<string> FromBothEnds(IReadOnlyList<string> files)
    {
        for (int left = 0, right = files.Count - 1; left <= right; left++, right--)
        {
            if (left == right)
            {
                yield return files[left];
            }
            else
            {
                yield return files[left];   // 左端（第一张）
                yield return files[right];  // 右端（最后一张）
            }
        }
    }

    private async Task SetPreview(List<string> files)
    {
        var previewFiles = FromBothEnds(files).ToList();

        // Eight or more processors allow 4 extractions at once, six or seven allow 3, and anything
        // fewer allows 2. The semaphore enforces this limit.
        var parallelism = Environment.ProcessorCount >= 8 ? 4 : Environment.ProcessorCount >= 6 ? 3 : 2;
        var semaphore = new SemaphoreSlim(parallelism);

        var tasks = previewFiles.Select(async file =>
        {
            await semaphore.WaitAsync();
            try
            {
                // The item is looked up by path when its turn comes, so a video removed in the
                // meantime is skipped. An item that already has a cached frame, such as one set by
                // LoadPreview, is not extracted again.
                var item = VisibleFilePaths.FirstOrDefault(x => x.FilePath == file);
                if (item == null) return;
                if (item.CachedFilePath == null)
                {
                    var data = await FFmpegHelper.ExtractPreviewImageToMemoryFast(file);
                    if (data != null)
                    {
                        // The file write and the property changes are marshalled to the UI thread,
                        // so the bound items change there and not on a worker thread.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var tempFile = AppPaths.TempFile(Path.GetFileName(file) + ".jpg");
                            File.WriteAllBytes(tempFile, data);
                            item.CachedFilePath = tempFile;

                            var fp = FilePaths.FirstOrDefault(x => x.FilePath == file);
                            if (fp != null)
                                fp.CachedFilePath = tempFile;
                        });
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Both indices are inclusive positions in both collections, and an index past either count
    /// throws. The items are processed one at a time. Unlike SetPreview, this method extracts and
    /// overwrites even when a frame is already cached.
    /// </summary>
    public async Task LoadPreview(int startIndex, int lastIndex)
    {
        for (int i = startIndex; i <= lastIndex; i++)
        {
            var item = FilePaths[i];

            var visibleItem = VisibleFilePaths[i];

            var data = await FFmpegHelper.ExtractPreviewImageToMemoryFast(item.FilePath);
            // A video with no frame to take keeps no preview, and the rest of the range still gets theirs.
            if (data == null) continue;

            var tempFile = AppPaths.TempFile(Path.GetFileName(item.FilePath) + ".jpg");
            File.WriteAllBytes(tempFile, data);
            VisibleFilePaths[i].CachedFilePath = tempFile;
            FilePaths[i].CachedFilePath = tempFile;
        }
    }

    [RelayCommand]
    private async Task NavigateToActivation()
    {
        _navigationService.Navigate(new ActivationViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task RemoveVideo(TPhoto photo)
    {
        FilePaths.Remove(photo);
        VisibleFilePaths.Remove(photo);
    }

    [RelayCommand]
    private async Task ClearAll()
    {
        // Both collections are replaced with new instances, so each generated property raises its
        // change notification.
        FilePaths = new ObservableCollection<TPhoto>();
        VisibleFilePaths = new ObservableCollection<TPhoto>();
    }

    [RelayCommand]
    private async Task NextStep()
    {
        // With no files selected, the command does nothing.
        if (FilePaths.Count == 0)
            return;

        // After the box is closed, execution goes on to the navigation below.
        if (Singleton.IsChecked == false)
        {
            await MessageBoxManager
              .GetMessageBoxStandard("Error", "Waiting on activation check", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None ,Avalonia.Controls.WindowStartupLocation.CenterScreen)
              .ShowAsync();
        }

        // 视频打印水印
        if (Singleton.ActionType == 1)
        {
            // Type 1 receives the TPhoto objects, while types 2 and 3 receive only the paths. Any
            // other ActionType value navigates nowhere.
            _navigationService.Navigate(new VideoWatermarkViewModel(_navigationService, FilePaths.ToList()!));
        }

        // 视频压缩
        if (Singleton.ActionType == 2)
        {
            _navigationService.Navigate(new VideoCompressViewModel(_navigationService, FilePaths.Select(o=> o.FilePath).ToList()));
        }

        // 视频转换
        if (Singleton.ActionType == 3)
        {
            _navigationService.Navigate(new VideoConvertViewModel(_navigationService, FilePaths.Select(o => o.FilePath).ToList()));
        }
    }

    [RelayCommand]
    private async Task PickMoreVideos()
    {
        // The picker is attached to the main window of the classic desktop lifetime.
        var topLevel = TopLevel.GetTopLevel((Avalonia.Application.Current!.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);

        var videoFileType = new FilePickerFileType("Video")
        {
            Patterns = new[] { "*.mp4", "*.avi", "*.mov", "*.mkv", "*.wmv", "*.flv", "*.mpeg" },
            AppleUniformTypeIdentifiers = new[] { "public.movie", "public.mpeg-4" },
            MimeTypes = new[] { "video/*" }
        };

        var files = await topLevel?.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select videos",
            AllowMultiple = true,
            FileTypeFilter = new List<FilePickerFileType> { videoFileType }
        })!;

        if (files.Count > 0)
        {
            // Each picked item's URI is turned into a local path with escaped characters decoded,
            // so it matches paths stored in FilePaths.
            var paths = files.Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath)).ToList();
            // Paths already in FilePaths are dropped, so picking the same video again does not add
            // it twice.
            var pathsFilter = paths.Where(o => !FilePaths.Select(f => f.FilePath).Contains(o)).ToList();

            foreach (var file in pathsFilter)
            {
                var photo = new TPhoto
                {
                    FilePath = file,
                    IsVisible = false,
                };

                FilePaths.Add(photo);     // 原始集合，保存所有路径
                VisibleFilePaths.Add(photo);  // 显示集合
            }

            if (files.Count > 0)
            {
                // Previews are started only for the newly added paths and are not awaited.
                SetPreview(pathsFilter);
            }
        }
    }

    [RelayCommand]
    private async Task PickMoreVideosViaDrop(List<string> files)
    {
        if (files.Count > 0)
        {
            // Dropped paths are compared as given, with no URI conversion, against the paths
            // already held.
            var pathsFilter = files.Where(o => !FilePaths.Select(f => f.FilePath).Contains(o)).ToList();

            foreach (var file in pathsFilter)
            {
                var photo = new TPhoto
                {
                    FilePath = file,
                    IsVisible = false,
                };

                FilePaths.Add(photo);     // 原始集合，保存所有路径
                VisibleFilePaths.Add(photo);  // 显示集合
            }

            if (files.Count > 0)
            {
                SetPreview(pathsFilter);
            }
        }
    }

    /// <summary>
    /// Runs on each timer tick.
    /// </summary>
    private void UpdateText(object sender, EventArgs e)
    {
        EndDate = Singleton.EndDate;
    }
}
