/*
 * Main menu view model. Construction deletes the temp directory and starts an activation check
 * that mirrors its result into both Singleton and the bound flags. Each tool command stores an
 * ActionType code in Singleton before navigating to the matching screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Model;
using WatermarkDesktop.Models;
using AppPaths = WatermarkDesktop.Models.AppPaths;

namespace WatermarkDesktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;

    /// <summary>
    /// The temp directory is removed recursively on every construction before Load starts. Load is
    /// async void, so the constructor returns before the check finishes.
    /// </summary>
    public MainViewModel(INavigationService navigationService)
    {
        _navigationService = navigationService;

        if (Directory.Exists(AppPaths.TempDirectory))
        {
            Directory.Delete(AppPaths.TempDirectory, true);
        }

        Load();
    }

    #region PROPERTIES
    [ObservableProperty]
    private bool isButtonActive = true;

    /// <summary>
    /// These flags start from the Singleton values at construction time, and RunCheck later
    /// overwrites both sides.
    /// </summary>
    [ObservableProperty]
    private bool isNotActivated = Singleton.IsNotActivated;

    [ObservableProperty]
    private bool isActivated = Singleton.IsActivated;

    [ObservableProperty]
    private string endDate = Singleton.EndDate;

    [ObservableProperty]
    private bool isShowing;

    #endregion
    #region COMMANDS
    [RelayCommand]
    private async Task OpenWatermark()
    {
        // Codes 1 to 3 lead to HomeViewModel and codes 4 and 5 to ImageSelectionViewModel. The
        // code is set before the target is constructed.
        Singleton.ActionType = 1;
        _navigationService.Navigate(new HomeViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task OpenCompress()
    {

        Singleton.ActionType = 2;
        _navigationService.Navigate(new HomeViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task OpenConvert()
    {
        Singleton.ActionType = 3;
        _navigationService.Navigate(new HomeViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task OpenResize()
    {
        Singleton.ActionType = 4;
        _navigationService.Navigate(new ImageSelectionViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task OpenCrop()
    {
        Singleton.ActionType = 5;
        _navigationService.Navigate(new ImageSelectionViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task NavigateActivation()
    {
        _navigationService.Navigate(new ActivationViewModel(_navigationService));

    }

    /// <summary>
    /// Opens the mail link through the shell's default handler; any failure to start it is ignored.
    /// </summary>
    [RelayCommand]
    private async Task NavigateContact()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = $"mailto:support@photomark.example", UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Flips IsShowing on each invocation.
    /// </summary>
    [RelayCommand]
    private async Task Toggle()
    {
        IsShowing = !IsShowing;

    }

    [RelayCommand]
    private async Task OpenWebsite()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = $"https://photomark.example", UseShellExecute = true });
        }
        catch { }
    }
    #endregion
    #region METHODS

    /// <summary>
    /// IsChecked becomes true whether the check succeeds or throws, so it means the check has
    /// finished, not that it passed.
    /// </summary>
    private async void Load()
    {
        try
        {
            await RunCheck();
            Singleton.IsChecked = true;
        }
        catch
        {
            Singleton.IsChecked = true;
        }

    }

    private async Task RunCheck()
    {
        // The machine's MAC address is sent to WatermarkWorker.Check, and a true result counts as
        // activated.
        var result = await WatermarkWorker.Check(Singleton.GetMacAddress());

        // Both Singleton and the bound properties are set, so the view and the shared state agree;
        // EndDate is reread from Singleton in either branch.
        if (result)
        {
            Singleton.IsActivated = true;
            Singleton.IsNotActivated = false;
            IsNotActivated = false;
            IsActivated = true;
            EndDate = Singleton.EndDate;
            return;
        }

        Singleton.IsActivated = false;
        Singleton.IsNotActivated = true;
        IsNotActivated = true;
        IsActivated = false;
        EndDate = Singleton.EndDate;
        return;
    }

    #endregion
}
