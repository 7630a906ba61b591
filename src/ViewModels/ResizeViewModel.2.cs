using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using WatermarkDesktop.Models;
using WatermarkDesktop.Utils.Helpers;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using ImageMagick;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Views;
using SixLabors.ImageSharp.Formats.Webp;
using WatermarkDesktop.WattermarkFunctions;

namespace  WatermarkDesktop.ViewModels
{
    public partial class ResizeViewModel : ViewModelBase<Bitmap>
    {
        [ObservableProperty]
        private ObservableCollection<TPhoto> _filePaths;

        [ObservableProperty]
        private ObservableCollection<TPhoto> _leftFilePaths = new ObservableCollection<TPhoto>();

        [RelayCommand]
        public async Task RemovePhoto(TPhoto? path)
        {
            // A null selection is ignored.
            if (path == null) return;

            // Moves the photo from the left list back into the list that gets processed.
            LeftFilePaths.Remove(path);
            FilePaths.Add(path);
        }

        [ObservableProperty]
        private bool _isRes;

        [ObservableProperty]
        private double _heightValue;

        [ObservableProperty]
        private double _widthValue;

        [ObservableProperty]
        private string _mainPath;

        [ObservableProperty]
        private bool _isNoRes;

        [ObservableProperty]
        private string _selectedType;

        [ObservableProperty]
        private ObservableCollection<string> _types = new();

        [ObservableProperty]
        private bool _isWidth;

        [ObservableProperty]
        private string _width;

        [ObservableProperty]
        private bool _isHeight;

        [ObservableProperty]
        private string _height;

        [ObservableProperty]
        private bool _isPercentage;

        [ObservableProperty]
        private double _percentage;

        [RelayCommand]
        public async Task GoToResize()
        {
            // Only this branch computes a new size; the other branch keeps each photo at its own
            // dimensions.
            if (IsNoRes)
            {
                if(IsWidth)
                {
                    WidthValue = Convert.ToDouble(Width);
                    // Height follows the first photo's aspect ratio; e.g. width 800 for a
                    // 4000x3000 photo gives 800 * 0.75 = 600.
                    HeightValue = WidthValue * (FilePaths.ElementAt(0).Height / (double)FilePaths.ElementAt(0).Width);
                } 
                else if(IsHeight)
                {
                    HeightValue = Convert.ToDouble(Height);
                    // Width follows the first photo's aspect ratio; e.g. height 600 for a
                    // 4000x3000 photo gives 800.
                    WidthValue = (FilePaths.ElementAt(0).Width / (double)FilePaths.ElementAt(0).Height) * HeightValue;
                }
                else
                {
                    // A percentage of the first photo, truncated toward zero; e.g. 50% of
                    // 4000x3000 gives 2000x1500.
                    WidthValue = (int)(Convert.ToDouble(FilePaths.ElementAt(0).Width) * (Percentage / 100));
                    HeightValue = (int)(Convert.ToDouble(FilePaths.ElementAt(0).Height) * (Percentage / 100));
                }

                // Every photo gets the size worked out from the first one, so photos with other
                // proportions are not resized to their own ratio.
                for (int i = 0; i < FilePaths.Count; i++)
                {
                    try
                    {
                        // Only the last file is called with true, marking the end of the batch.
                        if (i + 1 == FilePaths.Count)
                        {
                            await MoveFile(FilePaths.ElementAt(i), MainPath, WidthValue, HeightValue, SelectedType, true);
                        }
                        else
                        {
                            await MoveFile(FilePaths.ElementAt(i), MainPath, WidthValue, HeightValue, SelectedType, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing file is logged and the rest of the batch continues.
                        Info.Log.Error(ex.Message);
                    }
                }
            }
            else
            {
                for (int i = 0; i < FilePaths.Count; i++)
                {
                    if (i + 1 == FilePaths.Count)
                    {
                        // Errors in this branch are not caught, so one failure stops the remaining
                        // files.
                        await MoveFile(FilePaths.ElementAt(i), MainPath, FilePaths.ElementAt(i).Width, FilePaths.ElementAt(i).Height, SelectedType, true);
                    }
                    else
                    {
                        await MoveFile(FilePaths.ElementAt(i), MainPath, FilePaths.ElementAt(i).Width, FilePaths.ElementAt(i).Height, SelectedType, false);
                    }
                }
            }
        }
    }
}
