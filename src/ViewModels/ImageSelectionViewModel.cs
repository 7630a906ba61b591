/*
 * Start screen for picking photos: a file picker collects local paths and hands them to a
 * selected-images view model, while other commands navigate home or to activation. Licence flags
 * are copied from Singleton once, when the view model is built.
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

public partial class ImageSelectionViewModel : ViewModelBase
{
    /// <summary>
    /// The image types the pickers offer: what Magick.NET reads, and PDF (first page).
    /// </summary>
    public static readonly FilePickerFileType ImageFileType = new("Images")
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp", "*.tif", "*.tiff", "*.heic", "*.heif", "*.avif", "*.ico", "*.tga", "*.pdf" },
        AppleUniformTypeIdentifiers = new[] { "public.image", "com.adobe.pdf" },
        MimeTypes = new[] { "image/*", "application/pdf" }
    };

    private readonly INavigationService navigationService;

    public ImageSelectionViewModel(INavigationService _navigationService)
    {
        navigationService = _navigationService;
    }

    /// <summary>
    /// These initial values are read from Singleton at construction; nothing here refreshes them
    /// later.
    /// </summary>
    [ObservableProperty]
    private bool isTrial = Singleton.IsNotActivated;

    [ObservableProperty]
    private string licenseText = Singleton.EndDate;

    [ObservableProperty]
    private bool isPremium = Singleton.IsActivated;

    [RelayCommand]
    private async Task NavigateToHome()
    {
        // Each navigation builds a fresh view model sharing the same navigation service.
        navigationService.Navigate(new MainViewModel(navigationService));
    }

    [RelayCommand]
    private async Task SelectImages()
    {
        // The picker is anchored to the main window of the classic desktop lifetime.
        var topLevel = TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);

        // Multiple selection is allowed, limited to the types listed in ImageFileType.
        var result = await topLevel?.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select images",
            AllowMultiple = true,
            FileTypeFilter = new List<FilePickerFileType> { ImageFileType }
        });

        // A cancelled picker gives an empty list, and nothing is navigated to.
        if (result.Count > 0)
        {
            // Files without a local path are dropped; if none remain, the next call does nothing.
            var selectedFiles = result.Select(o => o.TryGetLocalPath()).Where(o => o != null).ToList();
            await NavigateToSelectedImages(selectedFiles);
        }
    }

    [RelayCommand]
    private async Task ActivatePremium()
    {
        navigationService.Navigate(new ActivationViewModel(navigationService));
    }

    /// <summary>
    /// Also exposed as a command taking the list, so paths can be passed in directly.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToSelectedImages(List<string> files)
    {
        // An empty list is ignored, so the selected-images screen never opens with no files.
        if (files.Count > 0)
        {
            navigationService.Navigate(new SelectedImagesViewModel(navigationService, files));
        }
    }
}
