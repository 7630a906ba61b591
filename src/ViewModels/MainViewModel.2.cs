using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WatermarkDesktop.Components;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Messages;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Utils.Helpers;
using WatermarkDesktop.Views;
using static WatermarkDesktop.ViewModels.MainViewModel;

namespace WatermarkDesktop.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        [RelayCommand]
        public async Task OpenSite()
        {
            Check.OpenSite();
        }

        public bool IsNotActivated { get; set; } = !Info.IsActivated;

        [RelayCommand]
        public async Task NavigateToActivation()
        {
            NavigateActivation();
        }

        [RelayCommand]
        public async Task OpenWatermark()
        {
            // Each tool gets a brand-new MainWindowViewModel, which also replaces the static
            // NavigationService.Instance.
            var watermarkVM = new MainWindowViewModel();
            watermarkVM._navigationService.GoTo<ImageWatermarkViewModel>();
            // Swapping the window's DataContext is what actually switches the screen.
            Constants.MainVM.Wind.DataContext = watermarkVM;
        }

        [RelayCommand]
        public async Task OpenCrop()
        {
            var mainWindowViewModel = new MainWindowViewModel();
            mainWindowViewModel._navigationService.GoTo<CropWatermarkViewModel>();
            Constants.MainVM.Wind.DataContext = mainWindowViewModel;
        }

        [RelayCommand]
        public async Task OpenCompress()
        {
            CompressWatermarkViewModel compressWatermarkVM = new();

            var mainWindowViewModel = new MainWindowViewModel();
            mainWindowViewModel._navigationService.GoTo<CompressWatermarkViewModel>();
            Constants.MainVM.Wind.DataContext = mainWindowViewModel;
        }

        [RelayCommand]
        public async Task OpenConvert()
        {
            var convertWatermarkVM = new ConvertWatermarkViewModel();
            var mainWindowViewModel = new MainWindowViewModel();
            mainWindowViewModel._navigationService.GoTo<ConvertWatermarkViewModel>();
            Constants.MainVM.Wind.DataContext = mainWindowViewModel;
        }

        [RelayCommand]
        public async Task OpenResize()
        {
            var resizeWatermarkVM = new ResizeViewModel();
            var mainWindowViewModel = new MainWindowViewModel();
            mainWindowViewModel._navigationService.GoTo<ResizeViewModel>();
            Constants.MainVM.Wind.DataContext = mainWindowViewModel;
        }

        [ObservableProperty]
        public bool _isShowing;

        [RelayCommand]
        public async Task Copy()
        {
            var text = Ann.Text;
            await TopLevel.GetTopLevel(Constants.MainVM.Wind).Clipboard.SetTextAsync(text);
            // The copied-notice flag is shown for two seconds and then cleared, without blocking
            // the command.
            await Task.Run(async () =>
            {
                IsShowing = true;
                await Task.Delay(2000);
                IsShowing = false;
            });
        }

        [RelayCommand]
        public async Task Show()
        {
            DevelopMessageBox.Show();
        }
    }
}
