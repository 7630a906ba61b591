/*
 * Validates the email the user entered, asks Check.SendAsyncLicense to send any license bought
 * with it, and reports the result in a message box. An empty, malformed or unmatched address stops
 * early with an error.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Utils.Helpers;
using WatermarkDesktop.Views;

namespace WatermarkDesktop.ViewModels;

public partial class RestoreViewModel : ViewModelBase
{
    [RelayCommand]
    public async Task NavigateToHome()
    {
        NavigateToHome1();
    }

    [ObservableProperty]
    private string _email;

    [RelayCommand]
    public async Task Restore()
    {
        if (string.IsNullOrEmpty(Email))
        {
            Notify("Error", "Please fill the box");
            return;
        }

        if (Regex.IsMatch(Email, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,3})+)$"))
        {
            var emailTo = Email;
            // False means no purchase was found, and no success message follows.
            if (!await Check.SendAsyncLicense(emailTo)) { Notify("Error", "No purchases were found for this email"); return; }
            Notify("Info", "Your license has been sent successfully!");
        }
        else
        {
            Notify("Error", "Email Address Invalid !!");
        }
    }

    /// <summary>
    /// Tells the user the outcome in a message box; the command goes on without waiting for it.
    /// </summary>
    private void Notify(string title, string text)
    {
        MessageBoxManager.GetMessageBoxStandard(title, text).ShowAsync();
    }
}
