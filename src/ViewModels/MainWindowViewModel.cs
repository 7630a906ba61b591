/*
 * Root window view model that holds the navigation service and shows the main menu as soon as it
 * is constructed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WatermarkDesktop.Interfaces;

namespace WatermarkDesktop.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        public INavigationService _navigationService { get; }

        public MainWindowViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
            _navigationService.Navigate(new MainViewModel(_navigationService));
        }
    }
}
