/*
 * Drives the restore screen. RestoreCodes awaits WatermarkWorker.Restore with the Email value,
 * shows a success box, then navigates to a fresh MainViewModel. NavigateToHome1 does that
 * navigation directly.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class RestoreViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    
    /// <summary>
    /// Read once when the instance is created, so later changes to Singleton.IsNotActivated are not
    /// reflected here.
    /// </summary>
    [ObservableProperty] private bool isNotActivated = Singleton.IsNotActivated;

    public RestoreViewModel(INavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    /// <summary>
    /// The view's Home button runs this through NavigateToHomeCommand (RestoreViewModel.Email.cs).
    /// </summary>
    [RelayCommand]
    private async Task NavigateToHome1()
    {
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task RestoreCodes()
    {
        await WatermarkWorker.Restore(Email);

        // Reached only after Restore completes; if it throws, no message or navigation happens.
        await MessageBoxManager
            .GetMessageBoxStandard("Success", "Codes were sent to the provided email")
            .ShowAsync();
        
        // Passes the same navigation service on, so the main screen can keep navigating.
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }
}
