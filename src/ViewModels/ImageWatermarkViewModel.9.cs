using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using ImageMagick;
using Microsoft.Win32;
using SixLabors.ImageSharp;
using WatermarkDesktop.Messages;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using WatermarkDesktop.Utils;
using WatermarkDesktop.Utils.Interfaces;
using WatermarkDesktop.ViewModels;
using AllAnchors = WatermarkDesktop.Utils.AllAnchors;
using IImage = SixLabors.ImageSharp.IImage;
using Image = SixLabors.ImageSharp.Image;
using Color = Avalonia.Media.Color;
using SixLabors.ImageSharp.PixelFormats;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SixLabors.ImageSharp.Advanced;
using System.Drawing;
using System.Linq.Expressions;
using System.Net.Mail;
using AsyncImageLoader.Loaders;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using WatermarkDesktop.Attributes;
using WatermarkDesktop.Utils.Helpers;
using WatermarkDesktop.Views;
using Point = SixLabors.ImageSharp.Point;
using Size = System.Drawing.Size;
using Avalonia.Controls.Primitives;
using WatermarkDesktop.WattermarkFunctions;
using WatermarkDesktop.Components;
using static WatermarkDesktop.ViewModels.MainViewModel;
using Avalonia.Animation;
using Avalonia.Animation.Easings;

namespace WatermarkDesktop.ViewModels;

public partial class ImageWatermarkViewModel : ViewModelBase<Bitmap>
{
    [ObservableProperty]
    private bool _isPhoto;

    [ObservableProperty]
    private bool _isColor;

    [ObservableProperty]
    private bool _isShadowColor;

    [ObservableProperty]
    private bool _isSaved;

    #region Start Templates

    [ObservableProperty]
    private bool _isTemplatePopupOpen = false;

    [ObservableProperty]
    private float _popupOpacity;

    /// <summary>
    /// Dims the background at half opacity while the template popup is open and clears it when the
    /// popup closes.
    /// </summary>
    partial void OnIsTemplatePopupOpenChanged(bool value)
    {
        if (value)
        {
            PopupOpacity = 0.5f;
        }
        else
        {
            PopupOpacity = 0;
        }
    }

    [RelayCommand]
    public async Task OpenTemplates()
    {
        IsTemplatePopupOpen = true;
        // The preview templates are generated from one bottom-right sample image shipped as a
        // resource.
        var fileBytes = ResourceHelper.GetResourceBytes(Position.BottomRight.GetDescription(), ResourceType.StartTemplate);
        // The image is disposed at the end of the method, so GetItems must finish using it before
        // returning.
        using var image = new MagickImage(fileBytes);
        var items = GetItems(image);
        StartTemplates = new ObservableCollection<List<ItemModel>>(items);
    }

    [ObservableProperty]
    private ObservableCollection<List<ItemModel>> _startTemplates = new();

    #endregion
    #region Save Templates
    
    [ObservableProperty]
    public bool _isSavedPopupOpen = false;

    [ObservableProperty]
    public bool _hasNoSaved;

    [RelayCommand]
    public async Task OpenSavedTemplates()
    {
        IsSavedPopupOpen = true;
        // HasSaved is always the inverse of HasNoSaved and is only brought back into line when the
        // popup opens.
        HasSaved = !HasNoSaved;
        if (HasSaved)
        {
            // Saved templates are loaded only when some exist, so an empty store leaves the
            // previous list shown.
            var _items = SaveImage.GetImages(300, Position.BottomRight.GetDescription());
            SavedTemplates = new ObservableCollection<List<ItemModel>>(_items);
        }
    }

    [ObservableProperty]
    private bool _hasSaved;

    

    [ObservableProperty]
    private ObservableCollection<List<ItemModel>> _savedTemplates = new();

    #endregion
    #region Edit Templates

    [ObservableProperty]
    private bool _isEditOpen;

    #endregion
}
