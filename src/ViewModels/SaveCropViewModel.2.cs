using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Components;
using Microsoft.Win32;
using WatermarkDesktop.Messages;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Utils.Helpers;
using WatermarkDesktop.Views;
using WatermarkDesktop.WattermarkFunctions;
using Point = SixLabors.ImageSharp.Point;
using System.Net.Sockets;
using System.Windows;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WatermarkDesktop.ViewModels
{
    public partial class SaveCropViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool _isNotActivated;

        [RelayCommand]
        public async Task NavigateToActivation()
        {
            NavigateActivation();
        }

        [ObservableProperty]
        private bool _isActivated;

        [ObservableProperty]
        private string _endDate;

        [ObservableProperty]
        private string _selectedFolder;

        [ObservableProperty]
        private int _quality;

        [ObservableProperty]
        private string _selectedType;
    }
}
