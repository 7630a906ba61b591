/*
 * Backs the video watermark editor by keeping one CustomItemModel per video file, each holding the
 * ItemModels drawn on that file, with the first entry as the main one whose marks the others
 * follow. The constructor builds that list from the given files, selects the first entry, then
 * calls SetFonts and SetTemplates. SyncItemModels takes two paths. It fills the second path's
 * entry from the main entry unless that entry is manual, and flags the first path's entry as
 * manual once its main tiles differ from the main entry's. SyncBeforeSaving hands the main marks
 * to unflagged entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Helpers;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    public partial class VideoWatermarkViewModel : ViewModelBase
    {
        private INavigationService _navigationService;
        private ImageInfo _imageInfo;
        public bool isTiling { get; set; }

        public bool isTemplating { get; set; } = false;
        #region observable
        /// <summary>
        /// Each [ObservableProperty] field gets a generated PascalCase public property that raises
        /// PropertyChanged when set; code here writes those properties, not the fields.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TFont> fonts = [];

        [ObservableProperty]
        private ObservableCollection<TFont> cyryllicFonts = [];

        [ObservableProperty]
        private ObservableCollection<TFont> actualFonts = [];

        /// <summary>
        /// These three read Singleton once, when the view model is created; later changes to
        /// Singleton reach them only if something sets the properties.
        /// </summary>
        [ObservableProperty]
        private bool isActivated = Singleton.IsActivated;

        [ObservableProperty]
        private string endDate = Singleton.EndDate;

        [ObservableProperty]
        private bool isNotActivated = Singleton.IsNotActivated;

        [ObservableProperty]
        private bool isTemplatePopupOpen;

        [ObservableProperty]
        private bool isSavedPopupOpen;

        [ObservableProperty]
        private bool hasSaved;

        [ObservableProperty]
        private bool hasNoSaved;

        [ObservableProperty]
        private string mainPath;

        /// <summary>
        /// The constructor fills FilePaths and LeftFilePaths as two separate collections over the
        /// same TPhoto objects, so adding or removing in one leaves the other as it was.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TPhoto> filePaths = [];

        [ObservableProperty]
        private ObservableCollection<TPhoto> leftFilePaths = [];

        [ObservableProperty]
        private ObservableCollection<string> tileTypes =
        [
            "No tile",
            "Straight",
            "Diagonal"
        ];

        [ObservableProperty]
        private bool isEditOpen;

        [ObservableProperty]
        private bool isPhoto;

        [ObservableProperty]
        private bool isText;

        [ObservableProperty]
        private bool isColor;

        [ObservableProperty]
        private bool isSaved;

        [ObservableProperty]
        private bool isShadowColor;

        [ObservableProperty]
        private float popupOpacity;

        [ObservableProperty]
        private ObservableCollection<CustomItemModel> allWatermarks = [];

        [ObservableProperty]
        private ObservableCollection<List<ItemModel>> templates = [];

        [ObservableProperty]
        private ObservableCollection<List<ItemModel>> startTemplates = [];

        [ObservableProperty]
        private ObservableCollection<List<ItemModel>> savedTemplates = [];

        [ObservableProperty]
        private ItemModel selectedModel;

        [ObservableProperty]
        private float spaceSize = 0.01f;

        /// <summary>
        /// -1 selects none of the three TileTypes entries, whose indices run 0 to 2.
        /// </summary>
        [ObservableProperty]
        private int tileIndex = -1;

        [ObservableProperty]
        private bool templateVisibility = true;

        [ObservableProperty]
        private bool mainVisibility;

        [ObservableProperty]
        private bool isBoldVisible = true;

        [ObservableProperty]
        private bool isItalicVisible = true;

        [ObservableProperty]
        private bool isFontChanged;

        [ObservableProperty]
        private CustomItemModel selectedPhoto;

        /// <summary>
        /// A new collection over the brushes in Gradient.Gradients; adding or removing here leaves
        /// Gradient.Gradients unchanged.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<LinearGradientBrush> gradients = new(Gradient.Gradients);

        #endregion
        const int TilingThrottleMs = 30;
        bool _tilingPending;
        bool _tilingRunning;
        bool _textDirty;
        public VideoWatermarkViewModel(INavigationService navigationService, List<TPhoto> files)
        {
            _navigationService = navigationService;
            // Subscribed before any property is set below, so the handler also receives the
            // FilePaths, AllWatermarks and SelectedPhoto changes.
            this.PropertyChanged += SpaceSizePropertyChanged;
            FilePaths = new(files);
            LeftFilePaths = new(files);
            try
            {
                SetMain();
                // One entry per file, in file order, so AllWatermarks.First() is the main entry
                // that both sync commands copy from.
                AllWatermarks = new(FilePaths.Select(o => new CustomItemModel()
                {
                    FilePath = o.FilePath
                }));
                // With an empty file list First() throws here; the empty catch leaves
                // AllWatermarks empty and SelectedPhoto null, and SetFonts and SetTemplates still
                // run.
                SelectedPhoto = AllWatermarks.First();
            }
            catch
            {
            }
            SetFonts();
            SetTemplates();
        }

        [RelayCommand]
        async Task SyncItemModels(Tuple<string, string> tuple)
        {
            if (AllWatermarks.Count < 1)
            {
                return;
            }
            // Item2 names the entry to fill and select; Item1 names the entry that may be flagged
            // manual.
            var currentFileName = tuple.Item2;
            var newFileName = tuple.Item1;
            var first = (CustomItemModel)null;
            var newFirst = (CustomItemModel)null;
            var current = (CustomItemModel)null;

            // Single pass: find first, newFirst, and current
            foreach (var watermark in AllWatermarks)
            {
                if (first == null)
                {
                    first = watermark;
                }

                if (watermark.FilePath == currentFileName)
                {
                    current = watermark;
                }

                // The first entry is excluded, so naming the main file in Item1 leaves newFirst
                // null unless another entry shares its path.
                if (newFirst == null && watermark.FilePath == newFileName && !ReferenceEquals(watermark, first))
                {
                    newFirst = watermark;
                }

                // The loop stops once all three are found; until then a later entry with Item2's
                // path replaces current.
                if (first != null && current != null && newFirst != null)
                {
                    break;
                }
            }

            if (current == null)
            {
                return;
            }

            // A video only looked at has its marks laid out on its own picture: where they stand is not compared.
            if (newFirst != null && ItemModel.AreItemModelListsAlike([.. first!.Models.Where(o => o.IsMainTile)], [.. newFirst.Models.Where(o => o.IsMainTile)])) newFirst = null;
            // Example: entries A, B, C and tuple (B, C) give first A, newFirst B, current C; if
            // B's main tiles are neither alike nor identical to A's, B becomes manual and both
            // syncs then leave its marks alone.
            if (newFirst != null && !newFirst.IsManual && !ItemModel.AreItemModelListsIdentical([.. first!.Models.Where(o => o.IsMainTile)], [.. newFirst!.Models.Where(o => o.IsMainTile)]))
            {
                newFirst.IsManual = true;
            }

            // A manual entry keeps its own marks; any other gets models built by CopyFast from the
            // main entry's.
            if (!current.IsManual)
            {
                var models = first!.Models.Select(o => ItemModel.CopyFast(o, "")).ToList();
                // Only main tiles belonging to a tile group are hooked to
                // SelectedModelPropertyChanged.
                foreach (var model in models.Where(o => o.TileGroup > 0 && o.IsMainTile))
                {
                    model.PropertyChanged += SelectedModelPropertyChanged;
                }

                current.Models = new ObservableCollection<ItemModel>(models);
                // TakenModels records the main tiles as they were when this entry was filled;
                // SyncBeforeSaving compares against it to see whether the main marks changed
                // since.
                current.TakenModels = first.Models.Where(o => o.IsMainTile).Select(o => ItemModel.CopyFast(o, "")).ToList();
            }
            SelectedPhoto = current;
            // SelectedModel is null when the entry has no models, and that case goes to OpenText.
            SelectedModel = current.Models.FirstOrDefault();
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
        async Task SyncBeforeSaving() // sync all non-manual watermarks with main
        {
            if (AllWatermarks.Count < 1) return;

            var mainModel = AllWatermarks.First();
            var currentFileName = SelectedPhoto.FilePath;

            // The main entry and manual entries are skipped.
            foreach (var watermark in AllWatermarks.Where(o => !o.IsManual && o.FilePath != mainModel.FilePath))
            {
                if (currentFileName == watermark.FilePath)
                {
                    // The selected file takes the main marks only when they are identical to its
                    // own; otherwise it stays as it is.
                    if (ItemModel.AreItemModelListsIdentical(watermark.Models, mainModel.Models))
                    {
                        // The new collection holds the main entry's own ItemModel objects, so a
                        // change to a mark's properties shows in both entries.
                        watermark.Models = new ObservableCollection<ItemModel>(mainModel.Models);
                        // Those stand where they were placed on the first video: place them on this one. No mark stays
                        // selected, whose tiles the view, measuring them anew, would lay out again on this picture.
                        await ChangeSize(_imageInfo);
                        SelectedModel = null;
                    }
                }
                else
                {
                    // One shown since the main file's marks last changed keeps them as laid out on its own picture.
                    if (watermark.TakenModels != null && ItemModel.AreItemModelListsIdentical(watermark.TakenModels, [.. mainModel.Models.Where(o => o.IsMainTile)])) continue;
                    // Shares the main entry's ItemModel objects in a new collection, as for the
                    // selected file above.
                    watermark.Models = new ObservableCollection<ItemModel>(mainModel.Models);
                }
            }
        }

        [RelayCommand]
        async Task NavigateToActivation()
        {
            // Builds a fresh ActivationViewModel that uses this view model's navigation service.
            _navigationService.Navigate(new ActivationViewModel(_navigationService));
        }

        /// <summary>
        /// Points MainPath at the first file's cached path, leaving it unset when there are no
        /// files.
        /// </summary>
        async void SetMain()
        {
            // An exception would leave this async void method past the constructor's catch, so an
            // empty list is passed over here and throws at AllWatermarks.First() instead.
            if (FilePaths.Count > 0)
                MainPath = FilePaths[0].CachedFilePath;
        }
    }
}
