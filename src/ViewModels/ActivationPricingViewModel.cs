using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    public partial class ActivationPricingViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool selected1 = true;

        [ObservableProperty]
        private bool selected2;

        [ObservableProperty]
        private bool selected3;

        private readonly INavigationService _navigationService;
        public ActivationPricingViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        [RelayCommand]
        async Task NavigateToHome()
        {
            _navigationService.Navigate(new MainViewModel(_navigationService));
        }

        [RelayCommand]
        async Task NavigateToEmail()
        {
            // Checks run in order, so if more than one flag were true the last one wins, e.g.
            // Selected1 and Selected3 give role 3.
            if (Selected1)
            {
                Singleton.Role = 1;
            }
            if (Selected2)
            {
                Singleton.Role = 2;
            }

            if (Selected3)
            {
                Singleton.Role = 3;
            }

            // Role must be set before leaving, since the pay screen reads it in its constructor.
            _navigationService.Navigate(new ActivationEmailViewModel(_navigationService));
        }

        [RelayCommand]
        async Task NavigateToActivation()
        {
            _navigationService.Navigate(new ActivationViewModel(_navigationService));
        }
    }
}
