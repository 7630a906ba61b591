/*
 * Holds the state of a resize screen: the chosen photos, a resize mode and a target width, height
 * or percentage, which GoToResize hands on to SaveResizeViewModel. FilePaths is the full selection
 * and LeftFilePaths the list on show; both hold the same TPhoto objects, and LeftFilePaths is
 * rebuilt on removal or filtering. The constructor hooks SelectionChanged to the object's own
 * PropertyChanged. Picking a mode then flips the visibility flags, and changing Percentage
 * recomputes WidthValue and HeightValue from the pixel size of the image at MainPath. Width and
 * Height are text mirrors that push any parseable input into WidthValue and HeightValue.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.IO;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Avalonia.Controls.ApplicationLifetimes;
using WatermarkDesktop.Models;
using WatermarkDesktop.Interfaces;
using System.Collections.ObjectModel;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace WatermarkDesktop.ViewModels
{
    public partial class ResizeViewModel : ViewModelBase
    {
        private readonly INavigationService _navigationService;


        /// <summary>
        /// Returns true when the path is not yet in FilePaths, so PickMorePhotos can use it as a
        /// Where filter to drop photos that are already selected.
        /// </summary>
        private bool StringContainsText(string o)
        {
            return !FilePaths.Select(f => f.FilePath).Contains(o);
        }

        [ObservableProperty]
        private ObservableCollection<TPhoto> filePaths = new ObservableCollection<TPhoto>();

        [ObservableProperty]
        private ObservableCollection<TPhoto> leftFilePaths = new ObservableCollection<TPhoto>();

        [ObservableProperty]
        private string mainPath;

        [ObservableProperty]
        private double widthValue = 800;

        [ObservableProperty]
        private double heightValue = 800;

        [ObservableProperty]
        private double percentage = 100;

        [ObservableProperty]
        private bool isRes = true;

        [ObservableProperty]
        private bool isNoRes = false;

        [ObservableProperty]
        private bool isWidth = true;

        [ObservableProperty]
        private bool isHeight = false;

        [ObservableProperty]
        private bool isPercentage = false;

        /// <summary>
        /// These strings must match the literals compared in SelectionChanged exactly, or choosing
        /// an entry changes no flags.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> types = new ObservableCollection<string> { "Exact width", "Exact height", "Exact width and height", "Percentage" };

        [ObservableProperty]
        private string selectedType = "Exact width";

        [ObservableProperty]
        private bool isButtonActive = true;

        /// <summary>
        /// Read once from Singleton when the view model is built, so later changes there do not
        /// show here.
        /// </summary>
        [ObservableProperty]
        private bool isNotActivated = Singleton.IsNotActivated;

        [ObservableProperty]
        private bool isActivated = Singleton.IsActivated;

        [ObservableProperty]
        private string endDate = Singleton.EndDate;

        private string _height = "0";

        private string _width = "800";

        /// <summary>
        /// The setter always stores the text, but only text that double.TryParse accepts under the
        /// current culture reaches HeightValue. Input such as "abc" keeps the last valid number.
        /// </summary>
        public string Height
        {
            get => _height;
            set
            {
                SetProperty(ref _height, value);
                if (double.TryParse(value, out double res))
                {
                    HeightValue = res;
                }
            }
        }

        public string Width
        {
            get => _width;
            set
            {
                SetProperty(ref _width, value);
                if (double.TryParse(value, out double res))
                {
                    WidthValue = res;
                }
            }
        }

        /// <summary>
        /// MainPath comes from the first photo. An empty list makes FilePaths[0] throw
        /// ArgumentOutOfRangeException, which the empty catch absorbs and leaves MainPath null.
        /// </summary>
        public ResizeViewModel(INavigationService navigationService, List<TPhoto> files)
        {
            _navigationService = navigationService;
            FilePaths = new ObservableCollection<TPhoto>(files);
            LeftFilePaths = new ObservableCollection<TPhoto>(files);
            try
            {
                MainPath = FilePaths[0].FilePath;
            }
            catch
            {
            }
            // Subscribed before Width and Height are set, so those assignments also raise the
            // handler, which ignores every name but SelectedType and Percentage.
            PropertyChanged += SelectionChanged;

            Width = 800.ToString();
            WidthValue = 800;
            // The height box shows the 800 that HeightValue passes on, as the width box does.
            Height = 800.ToString();
        }

        private async void SelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each mode sets all five flags. IsNoRes is true only for "Exact width and height",
            // where both boxes show. A value outside Types leaves the flags unchanged.
            if (e.PropertyName == "SelectedType")
            {
                if (SelectedType == "Exact width")
                {
                    IsWidth = true;
                    IsHeight = false;
                    IsPercentage = false;
                    IsRes = true;
                    IsNoRes = false;
                }
                if (SelectedType == "Exact height")
                {
                    IsWidth = false;
                    IsHeight = true;
                    IsPercentage = false;
                    IsRes = true;
                    IsNoRes = false;
                }
                if (SelectedType == "Exact width and height")
                {
                    IsWidth = true;
                    IsHeight = true;
                    IsPercentage = false;
                    IsRes = false;
                    IsNoRes = true;
                }
                if (SelectedType == "Percentage")
                {
                    IsRes = true;
                    IsNoRes = false;
                    IsWidth = false;
                    IsHeight = false;
                    IsPercentage = true;
                }
            }
            if (e.PropertyName == "Percentage")
            {
                // The image is first converted to a temporary PNG so Avalonia's Bitmap can read
                // its size. For example, a 1920×1080 image at Percentage 50 gives WidthValue 960
                // and HeightValue 540.
                string tmpPath = await ImageConverter.ConvertToTempPng(MainPath);
                if (tmpPath == null)
                {
                    return;
                }
                try
                {
                    using var bmp = new Avalonia.Media.Imaging.Bitmap(tmpPath);
                    WidthValue = bmp.Size.Width * (double)Percentage / 100;
                    HeightValue = bmp.Size.Height * (double)Percentage / 100;
                }
                finally
                {
                    // Runs in finally so the temporary PNG is removed even when loading the bitmap
                    // throws.
                    File.Delete(tmpPath);
                }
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
            var topLevel = TopLevel.GetTopLevel((Avalonia.Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Images",
                AllowMultiple = true,
                FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
            });
            if (files.Count > 0)
            {
                // Each picked item's path is turned into a local file path and then unescaped, so
                // a space stored as %20 is compared against existing paths as a real space.
                var newFiles = files.Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath)).ToList();
                newFiles = newFiles.Where(StringContainsText).ToList();
                // Placeholders are added on the UI thread before any thumbnail exists, and each
                // TPhoto goes into both collections.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    foreach (var file in newFiles)
                    {
                        var newPhoto = new TPhoto { FilePath = file, ImageSource = null ,IsVisible=false};
                        FilePaths.Add(newPhoto);
                        LeftFilePaths.Add(newPhoto);
                    }
                });

                // Runs at least two thumbnail jobs at once, or half the processor count when that
                // is larger: 8 cores gives 4, and 2 cores gives 2.
                await System.Threading.Tasks.Parallel.ForEachAsync(
                    newFiles,
                    new System.Threading.Tasks.ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2)
                    },
                    async (file, _) =>
                    {
                        var bitmap = SelectedImagesViewModel.EnsureThumbnail(file, 192u, 50);
                        if (bitmap == null) return;

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Looks the photo up again by path, because it may have been removed
                            // or filtered out of LeftFilePaths while the thumbnail was being
                            // built; in that case nothing is written.
                            var tPhotos = LeftFilePaths.FirstOrDefault(x => x.FilePath == file);
                            if (tPhotos != null) tPhotos.CachedFilePath = bitmap;
                        });
                    });
            }
        }
        [RelayCommand]
        private async Task ShowDeleteButton(TPhoto photo)
        {
            // The empty catch absorbs the NullReferenceException that a null photo would raise.
            try { photo.IsVisible = true; } catch { }
        }

        [RelayCommand]
        private async Task HideDeleteButton(TPhoto photo)
        {
            try { photo.IsVisible = false; } catch { }
        }

        [RelayCommand]
        private async Task NavigateSelection()
        {
            _navigationService.Navigate(new ImageSelectionViewModel(_navigationService));
        }

        [RelayCommand]
        private async Task RemovePhoto(TPhoto photo)
        {
            // First throws InvalidOperationException when no photo has a matching path.
            var selectedPhoto = FilePaths.First(p => p.FilePath == photo.FilePath);
            FilePaths.Remove(selectedPhoto);
            // A new collection replaces the old one, and it shows at most the first 50 remaining
            // photos. For example, 60 remaining gives 50 on show.
            LeftFilePaths=new ObservableCollection<TPhoto>();
            if (FilePaths.Count > 50)
            {
                foreach(var p in FilePaths.Take(50))
                {
                    LeftFilePaths.Add(p);
                }
            }
            else
            {
                foreach(var p in FilePaths)
                {
                    LeftFilePaths.Add(p);
                }
            }
            try
            {
                // ElementAt(0) throws on an empty list, so removing the last photo ends in the
                // catch, which sets MainPath to null.
                MainPath = FilePaths?.ElementAt(0)?.FilePath;
            }
            catch
            {
                MainPath = null;
            }
        }

        [RelayCommand]
        private async Task GoToResize()
        {
            // Width, height and percentage are all passed whatever the mode, and SelectedType
            // tells the next screen which of them apply.
            _navigationService.Navigate(new SaveResizeViewModel(_navigationService, FilePaths.Select(o => o.FilePath).ToList(), WidthValue, HeightValue, Percentage, SelectedType));
        }

        [RelayCommand]
        private async Task FilterFiles(string text)
        {
            // The match is case-sensitive: "IMG" finds "IMG_01.jpg" but not "img_01.jpg". An empty
            // text matches every photo, so it restores the full list.
            LeftFilePaths=new ObservableCollection<TPhoto>(FilePaths.Where(o => Path.GetFileName(o.FilePath).Contains(text)));
            return;
        }
    }
}
