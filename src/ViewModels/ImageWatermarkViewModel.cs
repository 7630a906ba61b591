/*
 * Runs the watermark editor for a batch of photos. It keeps one CustomItemModel per photo, in file
 * order, and treats the first one as the reference layout. The constructor builds that list, shows
 * the first photo and loads fonts and templates. It also registers for preset-colour messages.
 * SyncItemModels runs when the shown photo changes: it copies the first photo's marks onto photos
 * that have not been edited by hand, and marks a photo as manual once its main-tile marks differ
 * from the first's. SyncBeforeSaving spreads the first photo's marks the same way before saving. A
 * background loop fills in thumbnail paths, reading FilePaths under a one-permit semaphore.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ImageMagick;
using MsBox.Avalonia;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Net.Mail;
using WatermarkDesktop.Controls.ColorPicker.Models;
using WatermarkDesktop.CustomBitmapExtensions;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using WatermarkDesktop.Views;

namespace WatermarkDesktop.ViewModels;

public partial class ImageWatermarkViewModel : ViewModelBase
{
        /// <summary>
        /// The constructor keeps this service, and NavigateToActivation hands the same instance to
        /// the activation view model.
        /// </summary>
        private INavigationService _navigationService;
        /// <summary>
        /// ChangeSize receives this in SyncBeforeSaving when the selected photo takes over the
        /// first photo's marks.
        /// </summary>
        private ImageInfo _imageInfo;
        #region observable properties
        [ObservableProperty]
        private bool isTemplatePopupOpen;

        [ObservableProperty]
        private bool isSavedPopupOpen;

        [ObservableProperty]
        private bool hasSaved = false;

        [ObservableProperty]
        private bool hasNoSaved = true;

        [ObservableProperty]
        private ObservableCollection<TFont> fonts = new ObservableCollection<TFont>();

        [ObservableProperty]
        private ObservableCollection<TFont> cyryllicFonts = new ObservableCollection<TFont>();

        [ObservableProperty]
        private ObservableCollection<TFont> actualFonts = new ObservableCollection<TFont>();

        [ObservableProperty]
        private bool isActivated = Singleton.IsActivated;

        [ObservableProperty]
        private string endDate = Singleton.EndDate;

        [ObservableProperty]
        private bool isNotActivated = Singleton.IsNotActivated;

        [ObservableProperty]
        private string mainPath;

        [ObservableProperty]
        private ObservableCollection<TPhoto> filePaths = new ObservableCollection<TPhoto>();

        [ObservableProperty]
        private ObservableCollection<TPhoto> leftFilePaths = new ObservableCollection<TPhoto>();

        [ObservableProperty]
        private CustomItemModel selectedPhoto;

        [ObservableProperty]
        private ObservableCollection<string> tileTypes = ["No tile", "Straight", "Diagonal"];

        [ObservableProperty]
        private bool isPhoto;

        [ObservableProperty]
        private bool isText;

        [ObservableProperty]
        private bool isColor = false;

        [ObservableProperty]
        private bool isShadowColor = false;

        [ObservableProperty]
        private bool isSaved = false;

        [ObservableProperty]
        private float popupOpacity;

        [ObservableProperty]
        private ObservableCollection<CustomItemModel> allWatermarks = new ObservableCollection<CustomItemModel>();

        [ObservableProperty]
        private ObservableCollection<List<ItemModel>> templates = new ObservableCollection<List<ItemModel>>();

        [ObservableProperty]
        private ObservableCollection<List<ItemModel>> startTemplates = new ObservableCollection<List<ItemModel>>();

        [ObservableProperty]
        private ObservableCollection<List<ItemModel>> savedTemplates = new ObservableCollection<List<ItemModel>>();

        [ObservableProperty]
        private float spaceSize = 0.01f;

        /// <summary>
        /// -1 lies outside TileTypes' three indices, so no tile type is chosen at the start.
        /// </summary>
        [ObservableProperty]
        private int tileIndex = -1;

        [ObservableProperty]
        private bool isEditOpen = false;

        [ObservableProperty]
        private bool changingImage = false;

        [ObservableProperty]
        private bool templateVisibility = true;

        [ObservableProperty]
        private ItemModel selectedModel;

        [ObservableProperty]
        private bool mainVisibility;

        [ObservableProperty]
        private bool isBoldVisible = true;

        [ObservableProperty]
        private bool isItalicVisible = true;

        [ObservableProperty]
        private ObservableCollection<LinearGradientBrush> gradients = new ObservableCollection<LinearGradientBrush>(Gradient.Gradients);

        [ObservableProperty]
        private bool isFontChanged;

        private bool cyryllic = false;

        /// <summary>
        /// SyncItemModels waits in steps of this many milliseconds.
        /// </summary>
        private const int TilingThrottleMs = 30;
        private bool _tilingPending;
        private bool _tilingRunning;
        private bool _textDirty;

        #endregion

        #region properties
        public bool isTiling { get; set; }

        public bool isTemplating { get; set; }

        public bool isCreatingTiling { get; set; }
        #endregion

        #region styling

        /// <summary>
        /// The thumbnail loop keeps running until this token source is cancelled.
        /// </summary>
        private CancellationTokenSource _thumbCts = new();
        /// <summary>
        /// This semaphore has a single permit and guards the loader's search through FilePaths.
        /// </summary>
        private SemaphoreSlim _loaderSemaphore = new(1, 1);

        #endregion
        public ImageWatermarkViewModel(INavigationService navigationService, List<TPhoto> files)
        {
                _navigationService = navigationService;
                // The handler is attached before the assignments below, so it already receives the
                // change notifications they raise.
                PropertyChanged += SpaceSizePropertyChanged;
                // FilePaths and LeftFilePaths start with the same files in the same order. The
                // loader later finds the matching LeftFilePaths entry by FilePath.
                FilePaths = new ObservableCollection<TPhoto>(files);
                LeftFilePaths = new ObservableCollection<TPhoto>(files);



                // With an empty file list, FilePaths[0] throws and the catch swallows it.
                // MainPath, AllWatermarks and SelectedPhoto then keep their defaults, and both
                // Sync commands return at once because AllWatermarks is empty.
                try
                {
                    MainPath = FilePaths[0].FilePath;
                    // Watermarks follow photo order, so AllWatermarks[0] belongs to the first
                    // photo. Both Sync commands use that entry as the source layout.
                    AllWatermarks = new ObservableCollection<CustomItemModel>(
                        FilePaths.Select(o => new CustomItemModel() { FilePath = o.FilePath }
                        ));

                    SelectedPhoto = AllWatermarks.First();
                }
                catch
                {
                }

                SetFonts();
                SetTemplates();
                // A preset swatch colours the shadow while its panel is open, otherwise the text, and switches its gradient off.
                WeakReferenceMessenger.Default.Register<PredefinedColorMessage>(this, (r, m) =>
                {
                    if (SelectedModel is null || SelectedModel.IsImage) return;
                    if (IsShadowColor) { SelectedModel.ShadowColor = m.Rgb; return; }
                    SelectedModel.Color = m.Rgb;
                    SelectedModel.IsGradientSelected = false;
                    SelectedModel.IsText = true;
                });
        }

        private void StartThumbnailLoader()
        {
                // This runs off the UI thread until _thumbCts is cancelled. It picks one photo
                // without a thumbnail at a time and polls every 50 ms when none is left.
                _ = Task.Run(async () =>
                {
                    while (!_thumbCts.IsCancellationRequested)
                    {
                        TPhoto? file = null;

                        await _loaderSemaphore.WaitAsync();
                        try
                        {
                            // The search runs while the semaphore is held, and the permit is
                            // released before the slow thumbnail work begins.
                            file = FilePaths.FirstOrDefault(x => x.CachedFilePath == null);
                        }
                        finally
                        {
                            _loaderSemaphore.Release();
                        }

                        if (file is null)
                        {
                            await Task.Delay(50);
                            continue;
                        }

                        // Thumbnails are requested at 192 with 50 as the second setting. A null
                        // result shows the photo's own file instead, so the loop goes on to the next.
                        var bitmap = SelectedImagesViewModel.EnsureThumbnail(file.FilePath, 192, 50);
                        bitmap ??= file.FilePath;
                        if (bitmap is { })
                        {
                            // LeftFilePaths is a separate collection, so its entry is found by
                            // path and updated too; if no entry matches, only the FilePaths item
                            // is updated.
                            var leftItem = LeftFilePaths.FirstOrDefault(x => x.FilePath == file.FilePath);

                            // The loop awaits this UI-thread update before it searches again. That
                            // way the photo it just handled already has a CachedFilePath and is
                            // not picked a second time.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                file.CachedFilePath = bitmap;

                                if (leftItem != null)
                                {
                                    leftItem.CachedFilePath = bitmap;
                                }
                            });
                        }
                    }
                });
        }

        [RelayCommand]
        private async Task SyncItemModels(Tuple<string, string> tuple)
        {
                if (AllWatermarks.Count < 1)
                {
                    return;
                }

                // A tiling pass clears the shown mark's group while it waits: its marks are compared and copied after.
                while (_tilingWaits > 0) await Task.Delay(TilingThrottleMs);
                var oldPath = tuple.Item2;
                var newPath = tuple.Item1;

                CustomItemModel? first = null;
                CustomItemModel? newItem = null;
                CustomItemModel? selectedItem = null;

                foreach (var item in AllWatermarks)
                {
                    if (first is null)
                        first = item;

                    if (item.FilePath == oldPath)
                        selectedItem = item;

                    // The item != first test keeps the first photo from ever being flagged manual
                    // here, while it can still be the one selected.
                    if (newItem is null && item.FilePath == newPath && item != first)
                        newItem = item;

                    // The scan stops early once all three items are found. Otherwise it runs to
                    // the end, and a path that does not match leaves its item null.
                    if (first is not null && selectedItem is not null && newItem is not null)
                        break;
                }

                // When the old path matches no watermark, nothing changes and the shown photo
                // stays the same.
                if (selectedItem == null)
                {
                    return;
                }

                if (newItem != null && !newItem.IsManual)
                {
                    var listA =
                        first.Models.Where(o => o.IsMainTile == true);
                    var listB =
                        newItem.Models.Where(o => o.IsMainTile == true);

                    bool identical = ItemModel.AreItemModelListsIdentical(listA.ToList(), listB.ToList());
                    // Only looked at, its marks stand on its own picture: where they stand is not compared.
                    identical = identical || ItemModel.AreItemModelListsAlike(listA.ToList(), listB.ToList());

                    if (!identical)
                    {
                        newItem.IsManual = true;
                    }
                }

                if (!selectedItem.IsManual)
                {
                    // Each of the first photo's marks goes through CopyFast before it lands in a
                    // new collection for the selected photo.
                    var newModels = first.Models.Select(o => ItemModel.CopyFast(o, "")).ToList();

                    // Only the main tile of each tile group numbered above zero gets
                    // SelectedModelPropertyChanged attached.
                    foreach (var item in newModels.Where(o => o.TileGroup > 0 && o.IsMainTile == true))
                    {
                        item.PropertyChanged += SelectedModelPropertyChanged;
                    }

                    selectedItem.Models = new ObservableCollection<ItemModel>(newModels);
                    // This keeps a snapshot of the first photo's main-tile marks as they were when
                    // copied. SyncBeforeSaving compares against it to leave this photo's own
                    // layout alone.
                    selectedItem.TakenModels = first.Models.Where(o => o.IsMainTile).Select(o => ItemModel.CopyFast(o, "")).ToList();
                }

                SelectedPhoto = selectedItem;

                // A photo with no marks gives null here, and the else branch then opens the text
                // panel.
                SelectedModel = SelectedPhoto.Models.FirstOrDefault();

                if (SelectedModel?.IsImage ?? false)
                {
                    await OpenPhoto();
                }
                else
                {
                    await OpenText();
                }
        }

        [RelayCommand]
        private async Task SyncBeforeSaving()
        {
            if (AllWatermarks.Count < 1)
            {
                return;
            }

            var first = AllWatermarks.First();

            string selectedPath = SelectedPhoto.FilePath;

            // Manual photos and the first photo are skipped. Every other photo either takes the
            // first photo's marks or keeps its own.
            foreach (var item in AllWatermarks.Where(o => o.IsManual == false && o.FilePath != first.FilePath))
            {
                // this is selectedItem; do not touch IsManual
                if (selectedPath == item.FilePath)
                {

                    // compare selectedItem to the first one, if identical - change selectedItem models to first one
                    bool identical = ItemModel.AreItemModelListsIdentical(item.Models, first.Models);

                    if (identical)
                    {
                        //don't set IsManual to true
                        item.Models = new ObservableCollection<ItemModel>(first.Models);
                        // Those stand where they were placed on the first photo: place them on this one.
                        await ChangeSize(_imageInfo);
                    }

                    continue;
                }
                else
                {
                    //in any other case not selected and IsManual = false
                    // One shown since the first photo's marks last changed keeps them as laid out on its own picture.
                    if (item.TakenModels != null && ItemModel.AreItemModelListsIdentical(item.TakenModels, [.. first.Models.Where(o => o.IsMainTile)])) continue;
                    // Example: if B was shown, its TakenModels matches A's current main tiles, and
                    // B is not selected, then B keeps its marks. If A's marks have changed since,
                    // B takes A's marks, sharing the same objects.
                    item.Models = new ObservableCollection<ItemModel>(first.Models);
                }
            }
        }

        [RelayCommand]
        private async Task NavigateToActivation()
        {
                // The method awaits nothing and finishes as soon as Navigate returns, passing the
                // shared navigation service on to the new view model.
                _navigationService.Navigate(new ActivationViewModel(_navigationService));

        }
}
