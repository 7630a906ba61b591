/*
 * Runs a two-step email check. While IsHit is false, SendCode asks WatermarkWorker to mail a code
 * to Email, then sets IsHit and turns the button into "Verify email". Once IsHit is true, SendCode
 * checks Email and Code instead, and on success stores Email in Singleton and moves on to the
 * payment screen. StartResendCodeTimer reuses SendCode and then locks the resend button for 30
 * seconds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    public partial class ActivationEmailViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string sendCodeButtonText = "Send code to a provided email";

        [ObservableProperty]
        private string button2Text = "Send code again";

        [ObservableProperty]
        private bool isButtonEnabled;

        [ObservableProperty]
        private bool isHit;

        [ObservableProperty]
        string email = string.Empty;

        [ObservableProperty]
        string code = string.Empty;
        private readonly INavigationService _navigationService;
        public ActivationEmailViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        [RelayCommand]
        async Task GoHome()
        {

            _navigationService.Navigate(new MainViewModel(_navigationService));
        }

        [RelayCommand]
        async Task SendCode()
        {
            // IsHit starts false, so the first press sends a code and every later press verifies.
            if (IsHit)
            {
                var result = await WatermarkWorker.VerifyEmail(Email, Code);

                if (!result)
                {
                    // On a false result the user stays here with the entered email and code, and
                    // IsHit stays true, so the next press verifies again.
                    var _messageBox = MessageBoxManager.GetMessageBoxStandard("Error", "Code is invalid", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None);
                    await _messageBox.ShowAsync();
                    return;
                }

                // Email must be stored before navigating, because ActivationPayViewModel copies
                // Singleton.Email in its field initializer.
                Singleton.Email = Email;

                _navigationService.Navigate(new ActivationPayViewModel(_navigationService));
            }
            else
            {
                // The flags change only after the awaited send completes; if the send throws,
                // IsHit stays false and the button keeps its text.
                await WatermarkWorker.SendCode(Email);
                IsButtonEnabled = true;
                SendCodeButtonText = "Verify email";
                IsHit = true;
            }
        }

        [RelayCommand]
        public async Task StartResendCodeTimer()
        {
            // The lockout starts only after SendCode returns, including after any error box it
            // shows has been closed.
            await SendCode();

            IsButtonEnabled = false;
            // The countdown runs from 30 to 1 and the label is updated each second, e.g. "Send
            // code again 0:30" and then "0:05", since the 00 format pads single digits.
            for (int seconds = 30; seconds > 0; seconds--)
            {
                Button2Text = $"Send code again 0:{seconds:00}";
                await Task.Delay(1000); // Wait for 1 second
            }
            Button2Text = "Send code again";
            IsButtonEnabled = true;
        }
    }
}
