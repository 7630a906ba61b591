/*
 * Holds three plan-choice flags bound to the view, with Basic preselected. BuyPremium turns the
 * chosen flag into a numeric role in Singleton and then opens email verification.
 * ActivationPayViewModel later reads that role to pick the plan text and to send it with the
 * payment request.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    public partial class ActivationPricingViewModel : ViewModelBase
    {
        /// <summary>
        /// Because Basic starts selected, BuyPremium sets a role even if the user changes nothing.
        /// </summary>
        [ObservableProperty]
        private bool isBasicPlanSelected = true;

        [ObservableProperty]
        private bool isAnnualPlanSelected;

        [ObservableProperty]
        private bool isLifetimePlanSelected;

        private readonly INavigationService _navigationService;
        public ActivationPricingViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        [RelayCommand]
        async Task GoHome()
        {
            _navigationService.Navigate(new MainViewModel(_navigationService));
        }

        [RelayCommand]
        async Task BuyPremium()
        {
            // Checks run in order, so if more than one flag were true the last one wins, e.g.
            // IsBasicPlanSelected and IsLifetimePlanSelected give role 3.
            if (IsBasicPlanSelected)
            {
                Singleton.Role = 1;
            }
            if (IsAnnualPlanSelected)
            {
                Singleton.Role = 2;
            }

            if (IsLifetimePlanSelected)
            {
                Singleton.Role = 3;
            }

            // If no flag is true, Singleton.Role keeps whatever value it held before, and
            // navigation still happens.
            _navigationService.Navigate(new ActivationEmailViewModel(_navigationService));
        }

        [RelayCommand]
        async Task NavigateToActivation()
        {
            // This returns to key entry without changing the stored role.
            _navigationService.Navigate(new ActivationViewModel(_navigationService));
        }
    }
}
