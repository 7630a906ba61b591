/*
 * Shows the plan name and price for the role chosen on the pricing screen. On Pay it asks
 * WatermarkWorker for a payment address and opens it with the system. Email is copied from
 * Singleton when the object is built, so it holds what the email screen stored before navigating
 * here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    public partial class ActivationPayViewModel : ViewModelBase
    {
        [ObservableProperty]
        string text  = "";

        [ObservableProperty]
        string price = "";

        [ObservableProperty]
        string email = Singleton.Email;

        private readonly INavigationService _navigationService;
        public ActivationPayViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;

            // Roles 1, 2 and 3 each map to one plan; any other value leaves Text and Price empty.
            if (Singleton.Role == 1)
            {
                Text = "Basic plan";
                Price = "$4.99/month";
            }

            if (Singleton.Role == 2)
            {
                Text = "Annual plan";
                Price = "$8.99/year";
            }

            if (Singleton.Role == 3) 
            {
                Text = "Lifetime";
                Price = "$19.99";

            }
        }

        [RelayCommand]
        async Task NavigateToHome()
        {
            _navigationService.Navigate(new MainViewModel(_navigationService));
        }
        [RelayCommand]
        async Task GoBack()
        {
            // Going back builds a fresh email screen whose IsHit is false, so a code has to be
            // sent again.
            _navigationService.Navigate(new ActivationEmailViewModel(_navigationService));
        }

        [RelayCommand]
        async Task Pay()
        {
            // Role is sent as its decimal text, e.g. 2 becomes "2".
            var url = await WatermarkWorker.Pay(email, Singleton.Role.ToString());
            // An empty address means the server gave no payment link (e.g. unpaid): there is nothing to open.
            if (string.IsNullOrEmpty(url)) return;
            // UseShellExecute set to true lets the operating system open the address with its
            // default handler, such as a browser, instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }
}
