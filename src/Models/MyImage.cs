using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.Security.Policy;
using MagickImage = ImageMagick.MagickImage;

namespace WatermarkDesktop.Models;

/// <summary>
/// A reference image container that allows modifications
/// </summary>
public partial class MyImage : ObservableObject
{
    /// <summary>
    /// The image to use as a base
    /// </summary>
    public readonly Image Base;

    private MagickImage originalMagickImage;

    private MagickImage baseMagickImage;



    public string Name { get; set; } = "";
    /// <summary>
    /// The source file path
    /// </summary>
    public string Source { get; set; } = "";



    /// <summary>
    /// The current display source
    /// </summary>
    public string Output { get; set; } = "";

    [ObservableProperty]
    public string outputPath = null;


    /// <summary>
    /// The current display source
    /// </summary>
    public string ExportOutput { get; set; } = "";

    [ObservableProperty]
    public string exportPath = null;

    /// <summary>
    /// Same test as the guard in LoadMoreFirstImages, so this is true exactly when another step of
    /// 8 would be taken.
    /// </summary>
    public bool CanLoadMore => Images.Count > displayCount + 8;

    public bool ShouldExport = false;

    /// <summary>
    /// The collection of images
    /// </summary>
    [ObservableProperty]
    public IReadOnlyList<Bitmap> images=null;

    private int displayCount = 0;

    public MyImage(IReadOnlyList<Bitmap> images, Image image,MagickImage baseMagickImage, int downSizeLevel, int quality,WatermarkDesktop.ViewModels.ImageWatermarkViewModel watermarkViewModel)
    {
        Base = image;
        this.baseMagickImage = new MagickImage(baseMagickImage);
        // Built from the working copy at construction, so it keeps the starting state while
        // baseMagickImage changes.
        this.originalMagickImage = new MagickImage(this.baseMagickImage);
        // Starts at 5 and grows by 8. With 20 images: 5, then 13, then stops because 21 is not
        // below 20.
        this.displayCount = 5;
        Images = images;
        this.DeleteCommand = watermarkViewModel.RemovePhotoCommand;

    }   

    public void LoadMoreFirstImages()
    {
        if (displayCount + 8 < Images.Count)
        {
            displayCount += 8;
            // Both are raised so bindings re-read after the count grows.
            OnPropertyChanged(nameof(Images));
            OnPropertyChanged(nameof(CanLoadMore));

        }
    }

    public System.Windows.Input.ICommand DeleteCommand { get; set; }

}
