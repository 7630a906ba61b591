using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using ImageMagick.ImageOptimizers;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Reflection.PortableExecutable;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using WatermarkDesktop.Dialogs;
using WatermarkDesktop.Extension;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;


namespace WatermarkDesktop.ViewModels
{
    public partial class SaveResizeViewModel : ViewModelBase
    {
        private readonly INavigationService _navigationService;
        [ObservableProperty] private string metadata;
        [ObservableProperty] private string artist;
        [ObservableProperty] private string buttonName = "Apply resize";
        /// <summary>
        /// Read from Singleton once, when the view model is created; later changes to Singleton are
        /// not seen here.
        /// </summary>
        [ObservableProperty] private bool isActivated = Singleton.IsActivated;
        [ObservableProperty] private bool canResize = true;
        [ObservableProperty] private string endDate = Singleton.EndDate;
        /// <summary>
        /// The resize targets come from the constructor, but the width, height and percentage modes
        /// overwrite these per file. They act as working values rather than fixed settings.
        /// </summary>
        double _width;
        double _height;
        double _percentage;
        List<string> _files = new List<string>();
        [ObservableProperty] private int progress;
        [ObservableProperty] private int totalCount;
        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private int quality = 100;
        [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;
        string _resizeType = string.Empty;
        [ObservableProperty] private string selectedFolder = string.Empty;
        [ObservableProperty] private bool isWorking;
        [ObservableProperty] private ObservableCollection<string> types = new ObservableCollection<string>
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
    "Pdf",
};
        [ObservableProperty] private string selectedType = string.Empty;
        [ObservableProperty] private bool showArtist = true;
        [ObservableProperty] private bool showMetadata = true;
        /// <summary>
        /// Keeps the caller's list reference rather than a copy. resizeType must match one of the
        /// four mode strings tested in ProcessResizeAsync.
        /// </summary>
        public SaveResizeViewModel(INavigationService navigationService, List<string> files, double width, double height, double percentage, string resizeType)
        {
            _navigationService = navigationService;
            _files = files;
            _width = width;
            _height = height;
            _percentage = percentage;
            _resizeType = resizeType;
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
            return;
        }
        [RelayCommand]
        void Resize()
        {
            // Discards the task so the command returns at once; SaveFireAndForgetAsync handles its
            // own exceptions and UI state.
            _ = SaveFireAndForgetAsync();
        }
        private async Task SaveFireAndForgetAsync()
        {
            try
            {
                // With no folder picked nothing runs, but the finally block still posts, so the
                // button text becomes "Save".
                if (string.IsNullOrEmpty(SelectedFolder))
                    return;

                // The UI-bound state is set on the UI thread before the background work starts,
                // which disables the button and hides the text fields during the run.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    TotalCount = _files.Count;
                    Progress = 0;
                    ButtonName = "Running...";
                    CanResize = false;
                    IsBusy = true;
                    ShowArtist = false;
                    ShowMetadata = false;
                });

                await Task.Run(() => ProcessResizeAsync());
                // A file that was not read or written leaves Progress below TotalCount: the user is told,
                // and the screen stays instead of going home as if every file were saved.
                if (Progress < TotalCount)
                {
                    Libraries.MessengerBox.Show($"{TotalCount - Progress} of {TotalCount} files could not be saved.", "Error");
                    return;
                }

                // The one-second pause keeps the finished progress visible before the screen
                // changes.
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
                    ButtonName = "Save";
                    CanResize = true;
                    IsBusy = false;
                    // (the fields come back for another try, when a failed file keeps the screen)
                    ShowArtist = true;
                    ShowMetadata = true;
                });
            }
        }
        private async Task ProcessResizeAsync()
        {
            // Caps quality: any value above 80 becomes 85, so 100 gives 85, while 70 stays 70.
            int finalQuality = Quality > 80 ? 85 : Quality;

            TotalCount = _files.Count;
            foreach (var path in _files)
            {
                try
                {
                    string original = path;
                    // Every input goes through a temporary PNG first, so Skia only ever decodes
                    // PNG data here.
                    string tempPath = await ImageConverter.ConvertToTempPng(path);
                    using var fs = File.OpenRead(tempPath);
                    using var src = SKBitmap.Decode(fs);
                    // A file Skia cannot decode is skipped without touching Progress, so Progress
                    // can end below TotalCount.
                    if (src == null)
                        continue;

                    SKBitmap resized = null;
                    // The resize modes are tested in turn. Worked example for exact width: a
                    // 4000x3000 source with _width 800 gives ratio 5 and _height 600, keeping the
                    // aspect ratio.
                    if (_resizeType == "Exact width")
                    {
                        double ratio = (double)src.Width / _width;
                        _height = src.Height / ratio;
                        resized = src.Resize(new SKImageInfo((int)_width, (int)_height),
                            SKFilterQuality.High);
                    }
                    if (_resizeType == "Exact height")
                    {
                        // Mirrors exact width: _height stays fixed and _width is recomputed from
                        // each source, e.g. 3000 tall to 600 gives ratio 5 and width 800.
                        double ratio = (double)src.Height / _height;
                        _width = src.Width / ratio;
                        resized = src.Resize(new SKImageInfo((int)_width, (int)_height),
                            SKFilterQuality.High);
                    }
                    if (_resizeType == "Exact width and height")
                    {
                        resized = src.Resize(new SKImageInfo((int)_width, (int)_height),
                            SKFilterQuality.High);
                    }
                    if (_resizeType == "Percentage")
                    {
                        // At 25 percent a 4000x3000 source becomes 1000x750; the int casts below
                        // truncate any fraction.
                        _width = src.Width * ((double)_percentage / 100d);
                        _height = src.Height * ((double)_percentage / 100d);
                        resized = src.Resize(new SKImageInfo((int)_width, (int)_height),
                            SKFilterQuality.High);
                    }
                    using (var img = SKImage.FromBitmap(resized))
                    {
                        // The resized pixels are written to a second temporary PNG, which the
                        // converter then turns into the target format.
                        string outTempPath = Path.GetTempFileName() + ".png";

                        using (var encoded = img.Encode(SKEncodedImageFormat.Png, finalQuality))
                        using (var outFs = File.OpenWrite(outTempPath))
                        {
                            encoded.SaveTo(outFs);
                        }

                        IExifProfile profile = null;
                        try
                        {
                            // Reads EXIF from the untouched original, because the temporary PNGs
                            // are not expected to hold it. A read failure just leaves profile
                            // null.
                            using var image = new MagickImage(original);
                            profile = image.GetExifProfile();
                        }
                        catch { }
                        string existingCopyright = null;
                        string existingArtist = null;

                        if (profile != null)
                        {
                            existingCopyright = profile.GetValue(ExifTag.Copyright)?.Value;
                            existingArtist = profile.GetValue(ExifTag.Artist)?.Value;
                        }

                        // Text the user typed wins; if blank, the original's EXIF value is kept;
                        // if that is missing too, the value is empty. Artist follows the same
                        // order.
                        string finalCopyright = string.IsNullOrWhiteSpace(Metadata)
                            ? existingCopyright ?? string.Empty
                            : Metadata;

                        string finalArtist = string.IsNullOrWhiteSpace(Artist)
                            ? existingArtist ?? string.Empty
                            : Artist;

                        string baseName = Path.GetFileNameWithoutExtension(path);
                        // The chosen output type names the extension, e.g. "photo.Webp"; with no
                        // type chosen, the original's extension is passed through Capitalize.
                        string ext = !string.IsNullOrEmpty(SelectedType)
                            ? SelectedType
                            : ImageConverter.Capitalize(Path.GetExtension(original).TrimStart('.'));

                        string targetPath = Path.Combine(SelectedFolder, baseName + "." + ext);
                        // An existing file is not overwritten; the name gets a "_resized" suffix
                        // instead, e.g. "photo_resized.Webp".
                        if (File.Exists(targetPath))
                            targetPath = Path.Combine(SelectedFolder, baseName + "_resized." + ext);

                        // ConvertFromPng returns null for a file it could not write; it is not counted.
                        string written =
                            ImageConverter.ConvertFromPng(outTempPath, targetPath, ext, new ImageConverter.ConvertOptions
                        {
                            Quality = finalQuality,
                            Copyright = finalCopyright,
                            Artist = finalArtist,
                            Software = ""
                        });
                        if (written == null)
                            continue;
                        
                        // The counter is raised on the UI thread, since it is bound to the view.
                        await Dispatcher.UIThread.InvokeAsync(async () => Progress++);
                    }
                }
                catch (Exception)
                {

                }
            }
        }
        /// <summary>
        /// Maps a type name to a Skia encoder format. "Jpg" maps explicitly, and any name not
        /// listed, including "Jpeg" and "Tiff", falls through to Jpeg.
        /// </summary>
        private SKEncodedImageFormat GetFormat(string type) => type switch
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

        [RelayCommand]
        async Task PickFolder()
        {
            try
            {
                // The folder picker needs the TopLevel of the desktop main window. Without a
                // classic desktop lifetime it is null and nothing happens.
                var topLevel = Avalonia.Controls.TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);
                if (topLevel != null)
                {
                    var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = "Select save folder",
                        AllowMultiple = false,
                    });
                    // If the picker is cancelled the result is empty, Last throws, the catch
                    // swallows it, and SelectedFolder stays as it was.
                    string s = result.Last().TryGetLocalPath();
                    SelectedFolder = s;
                }
            }
            catch
            {
            }
        }
        [RelayCommand]
        async Task AddCopyright(string t)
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
    }
}
