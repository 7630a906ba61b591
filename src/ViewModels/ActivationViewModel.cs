/*
 * Activates the program with a user-entered key. Activate sends Key and the MAC address from
 * Singleton to WatermarkWorker. On success it sets the shared activation flags, confirms with a
 * message box and returns to the main screen. The other commands only navigate to the main,
 * pricing and restore screens.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    public partial class ActivationViewModel : ViewModelBase
    {
        [ObservableProperty]
        string key = string.Empty;

        private readonly INavigationService _navigationService;
        public ActivationViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        [RelayCommand]
        async Task Home()
        {
            _navigationService.Navigate(new MainViewModel(_navigationService));
        }

        [RelayCommand]
        async Task NavigateToBuy()
        {
            _navigationService.Navigate(new ActivationPricingViewModel(_navigationService));
        }

        [RelayCommand]
        async Task NavigateToRestore()
        {
            _navigationService.Navigate(new RestoreViewModel(_navigationService));
        }

        [RelayCommand]
        async Task Activate()
        {
            // The address is sent together with the key, so the activation request carries this
            // machine's identity.
            var currentMacAddress = Singleton.GetMacAddress();

            var isCorrectCode = await WatermarkWorker.Activate(Key, currentMacAddress);
            if (isCorrectCode)
            {
                // The two flags are always set as an opposite pair, and both branches set both.
                Singleton.IsActivated = true;
                Singleton.IsNotActivated = false;

                var _messageBox = MessageBoxManager.GetMessageBoxStandard("Success", $"Code is activated", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None);
                await _messageBox.ShowAsync();

                // Navigation waits until the user closes the success box.
                _navigationService.Navigate(new MainViewModel(_navigationService));
            }
            else
            {
                // A rejected key clears activation in Singleton even if it was set earlier, shows
                // no message, and leaves the user on this screen.
                Singleton.IsActivated = false;
                Singleton.IsNotActivated = true;
            }


        }

    }
}
