/*
 * Sets up the navigation for the main window and opens it on the main screen, which the window
 * shows through CurrentView.
 */
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Messages;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Views;

namespace WatermarkDesktop.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        public ViewModelBase CurrentView => _navigationService.CurrentView;

        public MainWindowViewModel()
        {
            // The factory ignores the view it is asked for and always builds a MainViewModel.
            _navigationService = new NavigationService(view => new MainViewModel());
            // This is published before GoTo because the MainViewModel parameterless constructor
            // reads NavigationService.Instance.
            NavigationService.Instance = _navigationService;

            _navigationService.GoTo<MainViewModel>();
        }
    }
}
