using Avalonia.Media;
using System;
using System.Collections.Generic;
using WatermarkDesktop.Models;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfSharp.Drawing;
using PDFtoImage;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using ImageMagick.Drawing;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using SkiaSharp;
using Image = SixLabors.ImageSharp.Image;
using CustomColor = Avalonia.Media.Color;
using Avalonia.Platform;
using WatermarkDesktop.Views;
using WatermarkDesktop;

namespace WatermarkDesktop.ViewModels;

public partial class ImageWatermarkViewModel : ViewModelBase
{
    [ObservableProperty]
    private ObservableCollection<List<ItemModel>> startTemplates = new();
    [ObservableProperty]
    public ObservableCollection<List<ItemModel>> savedTemplates = new();
    [ObservableProperty]
    private bool isPhoto;
    [ObservableProperty]
    private bool isText;
    [ObservableProperty]
    private bool isColor;
    [ObservableProperty]
    private bool isShadowColor;
    [ObservableProperty]
    private bool isSaved;

    [ObservableProperty] private float popupOpacity;
    [ObservableProperty] private bool isEditOpen;
    [ObservableProperty] private ItemModel selectedModel;
    [ObservableProperty] private float spaceSize;
    [ObservableProperty] private int tileIndex;
    [ObservableProperty] private bool templateVisibility;
    [ObservableProperty] private bool mainVisibility;
    [ObservableProperty] private bool isFontChanged;
    [ObservableProperty] private bool isBoldVisible;
    [ObservableProperty] private bool isItalicVisible;
    [ObservableProperty] private ObservableCollection<LinearGradientBrush> gradients;
    [ObservableProperty] private bool changingImage;


    [RelayCommand]
    public async Task SyncItemModels(Tuple<string, string> tuple)
    {
        if (File.Exists(tuple.Item1))
        {
            List<ItemModel> imageModels = new();

            // Photo and logo items begin with different fixed sizes; the preview size begins equal
            // to the item size.
            if (IsPhoto == false)
            {
                imageModels.Add(new ItemModel
                {
                    Name = "Image",
                    Height = 126,
                    Width = 147,
                    PreviewWidth = 147,
                    PreviewHeight = 126,
                    IsPhoto = false,
                });
            }
            else
            {
                imageModels.Add(new ItemModel
                {
                    Name = "Image",
                    Height = 559,
                    Width = 290,
                    PreviewWidth = 290,
                    PreviewHeight = 559,
                    IsPhoto = true,
                });
            }

            // Every model takes the picked path and text from the tuple; FileName is the last path
            // segment, taken through DirectoryInfo.
            foreach (var im in imageModels)
            {
                im.Path = tuple.Item1;
                im.Text = tuple.Item2;

                var imagePath = tuple.Item1;

                im.Path = imagePath;

                im.FileName = new DirectoryInfo(im.Path).Name;
            }
            // The file picker panel is hidden before the collections are replaced, so it does not
            // cover the editor while it opens.
            App.LeftDialogGrid.IsVisible = false;
            MainModels.Clear();
            ItemModels.Clear();
            foreach (var imageModel in imageModels)
                MainModels.Add(imageModel);
            SyncMainModelsToItemModels();

            // The width is set before navigation so the editor opens at this width.
            WidthChange(350);

            // Called after the item models are filled, so the main area shows the new image rather
            // than an empty editor.
            await NavigateToActivation();

            if (IsPhoto == false)
            {
                // The same value is used for both horizontal and vertical tile spacing in the
                // layout below.
                SpaceSize = 225;

                string cyrillicText =
                    "Elneren Ассистент. " + UserFolder.UserName +
                    " назначен Вам ассистентом в системе мониторинга производства.";

                // The tiled preview is built on the UI thread because it reads the first main
                // model's bitmap and assigns App.RightImage, which the view binds to.
                await Dispatcher.UIThread.InvokeAsync(new Action(() =>
                {
                    var font = new Font(GetFontFamily(new ItemModel()), 25).WithStyle(SKFontStyle.Bold);
                    // MainModels was filled just above with one item, so First() cannot throw
                    // here; the cast assumes that item's Bitmap holds an SKBitmap.
                    var mainrightBorder = (SKBitmap)MainModels.First().Bitmap;
                    var watermarkLayout = new WatermarkLayout(mainrightBorder, cyrillicText, font, true, 255, SKColors.Black,
                        0, SpaceSize, SpaceSize, 0, true);
                    watermarkLayout.Start();
                    Bitmap savedBitmap;
                    // The Skia result is encoded and read back through a stream to produce an
                    // Avalonia Bitmap; the stream is disposed once the Bitmap has been built.
                    using (var memoryStream = new MemoryStream(watermarkLayout.Bitmap.Encode().ToArray()))
                        savedBitmap = new Bitmap(memoryStream);
                    App.RightImage = savedBitmap;
                }));
            }
        }
    }

    [RelayCommand]
    public async Task SyncBeforeSaving()
    {
        await MessageBoxManager.GetMessageBoxStandard(Texts.Changed, Texts.IsChangedMessege, ButtonEnum.YesNo)
            .ShowAsync();
    }

    [RelayCommand]
    public async Task NavigateToActivation()
    {
        // Two-step cycle: the first call only reveals the main area; later calls toggle between
        // the template list and the main area, so the main area is never hidden from here.
        if (MainVisibility == false)
        {
            MainVisibility = true;
            TemplateVisibility = false;
            return;
        }

        // Reached only when the main area is already visible, so opening templates keeps the main
        // area shown underneath.
        if (TemplateVisibility == false)
            TemplateVisibility = true;
        else if (TemplateVisibility == true)
        {
            MainVisibility = true;
            TemplateVisibility = false;
            return;
        }
    }


    [RelayCommand]
    public async Task SetFontForTiling()
    {
        // Bold plus italic has to be checked first, since the single-style branches after it would
        // also match.
        if (IsItalicVisible == true && IsBoldVisible == true)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.ItalicBold;
            IsFontChanged = true;
        }
        else if (IsItalicVisible == true)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.Italic;
            IsFontChanged = true;
        }
        else if (IsBoldVisible == true)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.Bold;
            IsFontChanged = true;
        }
        else if (IsItalicVisible == false && IsBoldVisible == false)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.Regular;
            IsFontChanged = true;
        }
    }

    /// <summary>
    /// Same mapping as SetFontForTiling, but IsFontChanged is not raised, so resize commands can
    /// reapply the style without signalling a font change.
    /// </summary>
    [RelayCommand]
    private async Task SetFontForTilingNew()
    {
        if (IsItalicVisible == true && IsBoldVisible == true)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.ItalicBold;
        }
        else if (IsItalicVisible == true)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.Italic;
        }
        else if (IsBoldVisible == true)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.Bold;
        }
        else if (IsItalicVisible == false && IsBoldVisible == false)
        {
            MainModel.ButtonsSelectionEnum = ButtonsSelectionEnum.Regular;
        }
    }



    [RelayCommand]
    public async Task RemoveWatemark()
    {
        // With nothing to delete, the editor resets with no confirmation; this is the same reset
        // the Yes branch below performs.
        if (MainModels.Count == 0)
        {
            await Dispatcher.UIThread.InvokeAsync(new Action(() =>
            {
                IsEditOpen = false;
                TemplateVisibility = false;
                MainVisibility = false;

                MainModels.Clear();
                ItemModels.Clear();

                ChangingImage = false;
                var leftDialogGrid = App.LeftDialogGrid;
                leftDialogGrid.IsVisible = true;
            }));

            return;
        }

        var messageBoxCustomParams = new MessageBoxCustomParams
        {
            ButtonDefinitions = new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = Texts.YesButtonText, IsDefault = true },
                new ButtonDefinition { Name = Texts.NoButtonText, IsCancel = true },
            },
            ContentTitle = Texts.DeletingTitle,
            ContentMessage = Texts.DeletingAllWatermarksMessage,
            WindowIcon = App.NotificationImage,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        var customMsgBox = MessageBoxManager
            .GetMessageBoxCustom(messageBoxCustomParams);

        var result = await customMsgBox.ShowWindowDialogAsync(App.MainWindow);
        // The dialog returns the name of the clicked button, so it is compared with the button
        // text; closing the window without a choice matches neither button and changes nothing.
        if (result == Texts.YesButtonText)
        {
            await Dispatcher.UIThread.InvokeAsync(new Action(() =>
            {
                IsEditOpen = false;
                TemplateVisibility = false;
                MainVisibility = false;

                MainModels.Clear();
                ItemModels.Clear();

                ChangingImage = false;
                var leftDialogGrid = App.LeftDialogGrid;
                leftDialogGrid.IsVisible = true;
            }));
        }
    }

    [RelayCommand]
    public async Task SelectionEffectChanged()
    {
        var messageBoxCustomParams = new MessageBoxCustomParams
        {
            ButtonDefinitions = new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = Texts.YesButtonText, IsDefault = true },
                new ButtonDefinition { Name = Texts.NoButtonText, IsCancel = true },
            },
            ContentTitle = Texts.RepeatedPassword,
            ContentMessage = Texts.PasswordsSelected,
        };

        // Any exception from the dialog or the PDF path is swallowed, so this command never
        // reports an error.
        try
        {
            var customMsgBox = MessageBoxManager
                .GetMessageBoxCustom(messageBoxCustomParams);

            var result = await customMsgBox.ShowWindowDialogAsync(App.MainWindow);
            if (result == Texts.YesButtonText)
            {
                await Dispatcher.UIThread.InvokeAsync(new Action(() =>
                {
                    ChangingImage = false;
                    var leftDialogGrid = App.LeftDialogGrid;
                    leftDialogGrid.IsVisible = true;

                    ItemModels.Clear();
                    MainModels.Clear();
                }));
            }
            else if (result == Texts.NoButtonText)
            {
                // Answering No moves to the PDF path rather than closing the editor.
                await OpenPdfFunctionality();
            }
        }
        catch
        {
            
        }
    }

    [RelayCommand] 
    public async Task MakeBold()
    {
        // The style toggles act only while TileIndex is -1; in any other tile mode they do
        // nothing.
        if (TileIndex == -1)
        {
            await Dispatcher.UIThread.InvokeAsync(new Action(() =>
                  IsBoldVisible = !IsBoldVisible));
        }
    }

    [RelayCommand]
    public async Task MakeItalic()
    {
        if (TileIndex == -1)
        {
            await Dispatcher.UIThread.InvokeAsync(new Action(() =>
                  IsItalicVisible = !IsItalicVisible));
        }
    }

    [RelayCommand]
    public async Task MakeUnderline()
    {
        if (TileIndex == -1)
        {
            // Underline is stored on the selected model, whereas bold and italic are view-model
            // flags later merged by SetFontForTiling.
            await Dispatcher.UIThread.InvokeAsync(new Action(() =>
                  SelectedModel.Underline = !SelectedModel.Underline));
        }
    }

    [RelayCommand]
    public async Task PopupKeyDown()
    {
        await Dispatcher.UIThread.InvokeAsync(new Action(() =>
        {
            PopupOpacity = 1;
        }));
    }

    [RelayCommand]
    public async Task RemoveSelectedModels()
    {
        await Dispatcher.UIThread.InvokeAsync(new Action(() =>
        {
            if (App.LeftDialogGrid.IsVisible == false)
            {
                // With fewer than two items, removing one would leave none, so the whole editor
                // closes and the picker appears again in place of an empty list.
                if (MainModels.Count < 2)
                {
                    IsEditOpen = false;

                    MainModels.Clear();

                    ChangingImage = false;
                    var leftDialogGrid = App.LeftDialogGrid;
                    leftDialogGrid.IsVisible = true;
                }
                else
                {
                    if (SelectedModel is not null)
                    {
                        // The collection is rebuilt from a copy instead of edited in place, so
                        // bindings receive a Clear followed by Adds.
                        ObservableCollection<ItemModel> items = new(MainModels);

                        items.Remove(SelectedModel);
                        
                        MainModels.Clear();
                        foreach (var item in items)
                            MainModels.Add(item);
                        // After at least one removal the list still holds items, so the first one
                        // becomes selected to keep SelectedModel pointing at a live item.
                        if (MainModels.Count != 0)
                        {
                            SelectedModel = MainModels.First();
                        }
                        else
                        {
                            SelectedModel = null;
                        }
                    }
                }
            }
        }));
    }

    [RelayCommand]
    public async Task SetSelectedModel(ItemModel model)
    {
        SelectedModel = model;
    }

    [RelayCommand] 
    public async Task OpenColor()
    {
        await Dispatcher.UIThread.InvokeAsync(new Action(() =>
        {
            IsEditOpen = true;
            TemplateVisibility = false;
            IsColor = true;
            IsText = false;
            IsShadowColor = false;
        }));
    }

    [RelayCommand]

    public async Task OpenText()
    {
        await Dispatcher.UIThread.InvokeAsync(new Action(() =>
        {
            IsEditOpen = true;
            TemplateVisibility = false;
            IsColor = false;
            IsText = true;
            IsShadowColor = false;
        }));
    }

    [RelayCommand]
    public async Task OpenPhoto()
    {
        TemplateVisibility = false;

        List<ItemModel> imageModels = new();

        imageModels.Add(new ItemModel
        {
            Name = "Image",
            Height = 126,
            Width = 147,
            PreviewWidth = 147,
            PreviewHeight = 126,
            IsPhoto = false
        });

        await Dispatcher.UIThread.InvokeAsync(new Action(() =>
        {
            foreach (var im in imageModels)
            {
                // The logo path is taken from the application base directory.
                im.Path = AppContext.BaseDirectory + Files.LogoFile;

                FilePath = Path.GetFileNameWithoutExtension(im.Path) + " подпись для сотрудника";
                var imagePath = im.Path;
                Text = FilePath + ".svg";

                im.Path = imagePath;

                im.FileName = new DirectoryInfo(im.Path).Name;
                im.Height = 126;
                im.Width = 147;
            }

            MainModels.Clear();
            ItemModels.Clear();
            foreach (var imageModel in imageModels)
                MainModels.Add(imageModel);
            SyncMainModelsToItemModels();

            SpaceSize = 225;

            string cyrillicText =
                "Elneren Ассистент. " + UserFolder.UserName +
                " назначен Вам ассистентом в системе мониторинга производства.";


            var font = new Font(GetFontFamily(new ItemModel()), 25).WithStyle(SKFontStyle.Bold);
            var mainrightBorder = (SKBitmap)MainModels.First().Bitmap;

            var watermarkLayout = new WatermarkLayout(mainrightBorder, cyrillicText, font, true, 255, SKColors.Black,
                0, SpaceSize, SpaceSize, 0, true);

            watermarkLayout.Start();

            // A failure to encode or decode the preview is swallowed, so RightImage keeps its
            // earlier value.
            try
            {
                using var memoryStream = new MemoryStream(watermarkLayout.Bitmap.Encode().ToArray());
                var savedBitmap = new Bitmap(memoryStream);
                App.RightImage = savedBitmap;
            }
            catch
            {
            }
        }));
    }

    [RelayCommand]
    public async Task OpenSaved()
    {
        // The collections are cleared before the template view opens, so templates never appear
        // over a stale edit.
        ItemModels.Clear();
        MainModels.Clear();
        IsSaved = false;

        await Dispatcher.UIThread.InvokeAsync(new Action(() =>
        {
            IsEditOpen = false;
            MainVisibility = false;
            TemplateVisibility = true;
        }));
    }

    [RelayCommand]
    public async Task ApplyColorToAll()
    {
        if (MainModels.Count > 0)
        {
            await Dispatcher.UIThread.InvokeAsync(new Action(() =>
            {
                foreach (var mod in MainModels)
                {
                    var rgbColor = IsShadowColor ? mod.ShadowColor : mod.TextColor;
                    UpdateColorText(rgbColor.R, rgbColor.G, rgbColor.B);
                }
            }));
        }
    }


    [RelayCommand]
    public async Task SaveSize(ImageInfo imageInfo)
    {
        foreach (var mainModel in MainModels)
        {
            // SaveSize adds the change to the current size, so a repeated call grows it again,
            // e.g. width 147 with +10 gives 157 and then 167; ChangeSize always measures from the
            // start size, so it never accumulates.
            mainModel.Height = mainModel.Height + imageInfo.ImageHeightChange;
            mainModel.Width = mainModel.Width + imageInfo.ImageWidthChange;
        }

        await SetFontForTilingNew();
    }

    [RelayCommand]
    public async Task ChangeSize(ImageInfo imageInfo)
    {
        foreach (var mainModel in MainModels)
        {
            // Every main model receives the same size, e.g. start 147 + change 20 = 167 for all
            // items, whatever sizes they had before.
            mainModel.Height = imageInfo.ImageHeightStart + imageInfo.ImageHeightChange;
            mainModel.Width = imageInfo.ImageWidthStart + imageInfo.ImageWidthChange;
        }

        await SetFontForTilingNew();
    }

    [RelayCommand]
    public async Task ChangeSizeForDefault(ImageInfo imageInfo)
    {
        foreach (var mainModel in MainModels)
        {
            mainModel.Height = imageInfo.ImageHeightStart;
            mainModel.Width = imageInfo.ImageWidthStart;
        }
    }

    [RelayCommand]
    public async Task ChangeHeight(double height)
    {
        IsFontChanged = false;
    }

    [RelayCommand]
    public async Task SetFontFamily()
    {
        // With no item models this returns even in the branch that handles main models.
        if (ItemModels.Count == 0) return;
        // Per-tile fonts apply only while the editor is open and a tile is chosen; otherwise the
        // font goes to every main model.
        if (IsEditOpen && TileIndex != -1)
        {
            foreach (var im in ItemModels)
            {
                SetFontForTile(im);
                // IsFontChanged is set inside the loop, once for each model, after that model's
                // font has been updated.
                await Dispatcher.UIThread.InvokeAsync(new Action(() => { IsFontChanged = true; }));
            }
        }
        else
        {
            foreach (var main in MainModels)
            {
                SetFontForTilingAllImages(main);
                await Dispatcher.UIThread.InvokeAsync(new Action(() => { IsFontChanged = true; }));
            }
        }
    }

    [RelayCommand]
    public async Task SetFontFamilyForTemplate(ItemModel model)
    {
        if (IsEditOpen && TileIndex != -1)
        {
            SetFontForTile(model);
            await Dispatcher.UIThread.InvokeAsync(new Action(() => { IsFontChanged = true; }));
        }
        else
        {
            SetFontForTilingAllImages(model);
            await Dispatcher.UIThread.InvokeAsync(new Action(() => { IsFontChanged = true; }));
        }
    }
}
