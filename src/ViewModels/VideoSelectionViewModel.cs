/*
 * Backs a video-selection screen whose commands switch screens through the injected navigation
 * service. They go back to the main or activation view, or forward to a selected-videos view with
 * a list of local file paths. Those paths come from an Avalonia file picker opened on the desktop
 * main window, or from a list passed straight to a command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class VideoSelectionViewModel : ViewModelBase
{
    private readonly INavigationService navigationService;

    public VideoSelectionViewModel(INavigationService _navigationService)
    {
        navigationService = _navigationService;
    }

    /// <summary>
    /// These three activation values are read from Singleton when the view model is constructed.
    /// </summary>
    [ObservableProperty]
    private bool isNotActivated = Singleton.IsNotActivated;

    [ObservableProperty]
    private string endDate = Singleton.EndDate;

    [ObservableProperty]
    private bool isActivated = Singleton.IsActivated;

    [RelayCommand]
    private async Task NavigateToMain()

    {
        navigationService.Navigate(new MainViewModel(navigationService));

    }


    [RelayCommand]
    private async Task SelectVideos()
    {
        // The picker needs a TopLevel, found here through the main window of the classic desktop
        // lifetime.
        var topLevel = TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);

        // Patterns, Apple type identifiers and MIME types are all given, so each platform's picker
        // can filter in the form it understands.
        var filePickerFilter = new FilePickerFileType("Video")
        {
            Patterns = new[] { "*.mp4", "*.avi", "*.mov", "*.mkv", "*.wmv", "*.flv", "*.mpeg" },
            AppleUniformTypeIdentifiers = new[] { "public.movie", "public.mpeg-4" },
            MimeTypes = new[] { "video/*" }
        };

        var result = await topLevel?.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select videos",
            AllowMultiple = true,
            FileTypeFilter = new List<FilePickerFileType> { filePickerFilter }
        });

        // When no file was picked, the current screen stays.
        if (result.Count > 0)
        {
            
            var selectedFiles = result.Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath)).ToList();
            navigationService.Navigate(new SelectedVideosViewModel(navigationService, selectedFiles));
        }
    }

    [RelayCommand]
    private async Task NavigateToActivation()

    {
          navigationService.Navigate(new ActivationViewModel(navigationService));

    }
    [RelayCommand]
    private async Task NavigateToSelectedVideos(List<string> files)
    {
        // As with the picker, an empty list leaves the current screen in place.
        if(files.Count > 0)
        {
            navigationService.Navigate(new SelectedVideosViewModel(navigationService, files));
        }
    }
}
