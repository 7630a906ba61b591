using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AsyncImageLoader;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using WatermarkDesktop.Models;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Views;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace WatermarkDesktop.ViewModels

{
    public partial class VideoWatermarkViewModel : ViewModelBase
    {

        public static string gsPath = "";
        public static string ghostscriptDllDirectory = "";

        /// <summary>
        /// Seeds Templates with one tile holding two default items, so Templates[0][0] exists
        /// before any template is chosen.
        /// </summary>
        public VideoWatermarkViewModel()
        {

            var models = new List<ItemModel>();
            models.Add(new ItemModel());
            models.Add(new ItemModel());

            Templates = [models];
            StartTemplates = Templates;

            // Clones the current culture and forces "." as the decimal separator, so numbers parse
            // and print the same whatever the user's locale is.
            CultureInfo culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ".";

            // Sets the defaults for threads created later as well as the current thread, so async
            // continuations on new threads use the same number format.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;

            var stream = AssetLoader.Open(new Uri("avares://WatermarkDesktop/JSON/Templates.json"));
            var watermarks = System.Text.Json.JsonSerializer.Deserialize<List<List<ItemModel>>>(stream);

            // A null deserialization result becomes an empty collection rather than a null
            // SavedTemplates.
            SavedTemplates = new ObservableCollection<List<ItemModel>>(watermarks ?? []);

            InitializeGradients();

            IsSaved = true;

            InitializeAsync();
        }

        [ObservableProperty]
        ObservableCollection<List<ItemModel>> templates = new();
        [ObservableProperty]
        ObservableCollection<List<ItemModel>> startTemplates = new();
        [ObservableProperty]
        ObservableCollection<List<ItemModel>> savedTemplates = new();
        [ObservableProperty]
        bool isEditOpen = false;
        [ObservableProperty]
        bool isPhoto = false;
        [ObservableProperty]
        bool isText = false;
        [ObservableProperty]
        bool isColor = false;
        [ObservableProperty]
        bool isSaved;
        [ObservableProperty]
        bool isShadowColor = false;
        [ObservableProperty]
        float popupOpacity = 1f;
        [ObservableProperty]
        ItemModel? selectedModel;
        [ObservableProperty]
        float spaceSize;
        [ObservableProperty]
        int tileIndex = -1;
        [ObservableProperty]
        bool templateVisibility = false;
        [ObservableProperty]
        bool mainVisibility = true;
        [ObservableProperty]
        bool isFontChanged;
        [ObservableProperty]
        bool isBoldVisible;
        [ObservableProperty]
        bool isItalicVisible;
        [ObservableProperty]
        CustomItemModel? selectedPhoto;
        [ObservableProperty]
        ObservableCollection<LinearGradientBrush> gradients;


        /// <summary>
        /// Item1 of locations is never read; only Item2 is opened as an asset URI.
        /// </summary>
        [RelayCommand]
        async Task SyncItemModels(Tuple<string, string> locations)
        {

            // Pending font changes are offered for saving first, because the saved list is
            // replaced after this point.
            if (IsFontChanged)
            {
                var message = MessageBoxManager.GetMessageBoxStandard(GetResourceString("Message"), GetResourceString("WantToSaveFontChanges"), ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon.Info);
                var result = await message.ShowWindowDialogAsync(ProgramForItself.ViewModel.MainWindow);
                if (result == ButtonResult.Ok)
                    await SetFontForTiling();
            }

            IsFontChanged = false;

            IsEditOpen = false;

            var stream = AssetLoader.Open(new Uri(locations.Item2));

            var watermarks = await System.Text.Json.JsonSerializer.DeserializeAsync<List<List<ItemModel>>>(stream);

            SavedTemplates = new ObservableCollection<List<ItemModel>>(watermarks ?? []);
        }


        [RelayCommand]
        async Task SyncBeforeSaving()
        {
            StartTemplates = Templates;
        }


        [RelayCommand]
        async Task NavigateToActivation()
        {
            await WindowManager.NavigateToActivationPage(true, this);
        }

        [RelayCommand]
        async Task SetFontForTiling()
        {
            // Falls back to the first item of the current tile; TileIndex must be a valid index
            // here or this throws.
            SelectedModel ??= Templates[TileIndex][0];

            var result = await FilesManager.GetTextFromTTF(SelectedModel.Content, SelectedModel.Weight, SelectedModel.Italic);

            // On success the Message carries the font path, so it is stored as both FontPath and
            // FontFamily.
            if (result.Success)
            {
                Templates[TileIndex][0].FontPath = result.Message;
                Templates[TileIndex][0].FontFamily = result.Message;
                var temp = Templates[TileIndex];
                // Setting the slot to null and back raises a replace notification so bound views
                // redraw the tile; changing the item's properties alone may not.
                Templates[TileIndex] = null;
                Templates[TileIndex] = temp;
            }

            // The message is shown whether or not the call succeeded.
            await this.OpenInfoWindowAsync(result.Message, GetResourceString("Warning"));

        }

        [RelayCommand]
        async Task RemoveWatemark()
        {
            // -1 means no tile is selected; the other commands that index Templates[TileIndex]
            // expect a value of 0 or more.
            TileIndex = -1;
            TemplateVisibility = false;
        }

        [RelayCommand]
        async Task SelectionEffectChanged()
        {
            var index = -1;

            for (int i = 0; i < Templates.Count(); i++)
            {
                if (Templates[i][0].IsColorForShadow)
                {

                    index = i;
                    break;
                }
            }

            var newTemp = Templates;
            // Assigning null and then the same instance forces a property-changed notification;
            // assigning the same reference alone would not raise one.
            Templates = null;
            Templates = newTemp;
        }

        [RelayCommand]
        async Task MakeBold()
        {

            SelectedModel ??= Templates[TileIndex][0];

            IsBoldVisible = !IsBoldVisible;

        }

        [RelayCommand]
        async Task MakeItalic()
        {
            SelectedModel ??= Templates[TileIndex][0];

            IsItalicVisible = !IsItalicVisible;
        }

        [RelayCommand]
        async Task MakeUnderline()
        {

        }

        [RelayCommand]
        static async Task PopupKeyDown()
        {

        }


        [RelayCommand]
        async Task RemoveSelectedModels()
        {
            // The bounds check guards the RemoveAt below; an empty tile list at TileIndex would
            // still throw.
            if (Templates == null || TileIndex < 0 || TileIndex >= Templates.Count)
                return;

            // The inner lists are copied, so the removal does not change lists that StartTemplates
            // may share, since it can point to the same collection.
            var templatesCopy = new List<List<ItemModel>>();

            foreach (var list in Templates)
            {
                templatesCopy.Add(new List<ItemModel>(list));
            }

            // Only the first item of the selected tile is removed.
            templatesCopy[TileIndex].RemoveAt(0);

            // The null step makes sure bindings see a fresh collection and rebuild.
            Templates = null;
            Templates = new ObservableCollection<List<ItemModel>>(templatesCopy);
        }


        [RelayCommand]
        async Task SetSelectedModel(ItemModel temp)
        {
            SelectedModel = temp;
        }

        [RelayCommand]
        async Task OpenColor()
        {
            IsEditOpen = true;
            IsColor = true;
        }

        [RelayCommand]
        async Task OpenText()
        {
            IsEditOpen = true;
            IsText = true;
        }

        [RelayCommand]
        async Task OpenPhoto()
        {
            IsEditOpen = true;
            IsPhoto = true;
        }

        [RelayCommand]
        async Task OpenSaved()
        {
            IsEditOpen = true;
        }

        [RelayCommand]
        async Task ApplyColorToAll()
        {
            if (Templates == null)
                return;

            foreach (var list in Templates)
            {
                foreach (var model in list)
                {
                    // SelectedModel must be set before this runs; its colour goes to every item in
                    // every tile, including itself.
                    model.Color = SelectedModel!.Color;
                }
            }
        }

        [RelayCommand]
        async Task SaveSize(ImageInfo info)
        {
            // Width and height are truncated to whole pixels.
            Templates[TileIndex][0].ImageWidth = (int)info.Width;
            Templates[TileIndex][0].ImageHeight = (int)info.Height;

            var temp = Templates[TileIndex];
            Templates[TileIndex] = null;
            Templates[TileIndex] = temp;
        }

        [RelayCommand]
        async Task ChangeSize(ImageInfo info)
        {
            SelectedModel ??= Templates[TileIndex][0];

            // orgSize is not used further in this method.
            var orgSize = await FilesManager.GetImageScale(SelectedModel.Content);

            SelectedModel.ImageHeight = (int)info.Height;
            SelectedModel.ImageWidth = (int)info.Width;;

            var temp = Templates[TileIndex];
            Templates[TileIndex] = null;
            Templates[TileIndex] = temp;
        }


        [RelayCommand]
        async Task ChangeHeight(double value)
        {
            SelectedModel ??= Templates[TileIndex][0];

            var orgSize = await FilesManager.GetImageScale(SelectedModel.Content);

            // Keeps the original aspect ratio and applies value to the shorter side. For example,
            // a 400x200 source with value 100 gives a height of 100 and a width of 200.
            if (orgSize.X > orgSize.Y)
            {
                var ratio = orgSize.X / orgSize.Y;
                // These properties are changed in place without replacing the tile, so views
                // redraw only if ItemModel raises change notifications itself.
                SelectedModel.ImageHeight = (int)value;
                SelectedModel.ImageWidth = (int)(value * ratio);
            }
            else
            {
                var ratio = orgSize.Y / orgSize.X;
                SelectedModel.ImageWidth = (int)value;
                SelectedModel.ImageHeight = (int)(value * ratio);
            }
        }


        [RelayCommand]
        async Task SetFontFamily()
        {
            SelectedModel ??= Templates[TileIndex][0];

            // Only marks the font as changed; SyncItemModels later asks whether to apply it.
            IsFontChanged = true;
        }

        [RelayCommand]
        async Task SetFontFamilyForTemplate(ItemModel model)
        {
            SelectedModel = model;

            await this.OpenFontWindowAsync();
        }
    }
}
