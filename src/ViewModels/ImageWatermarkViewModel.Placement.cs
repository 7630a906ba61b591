/*
 * Keeps watermark items in place on the photo shown as its on-screen bounds change, and runs the
 * editor's commands that add, tile and remove items and photos. SaveSize turns each item's
 * position into border fractions measured from its nearest edge and picks its alignment.
 * ChangeSize and ChangeSizeForDefault turn those fractions back into positions for new bounds, so
 * bounds should be saved before they change. Tiling fills a group with 512 copies of the selected
 * item and has UpdateTiling lay them out. Shared state is _imageInfo, the last bounds seen, along
 * with the isTemplating and isTiling flags that the placement commands check.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;


namespace WatermarkDesktop.ViewModels;

public partial class ImageWatermarkViewModel : ViewModelBase
{
    /// <summary>
    /// Records where each item sits as fractions of the image and picks an alignment. Example: info
    /// XPos 50 and Width 1000, with an item at XPos 750 and width 100. The offset is 700, so
    /// XBorder is 0.7. That is above 0.5, so an untiled item is measured from the right instead:
    /// (50+1000-(50+700+100))/1000 = 0.2, with Right alignment. The method returns at once while a
    /// template is being applied, so the borders that template carries are not overwritten.
    /// </summary>
    [RelayCommand]
    private async Task SaveSize(ImageInfo info)
    {
        if(isTemplating) return;
        // The bounds are kept so that commands that get no bounds of their own (CreateText,
        // CreateImage, NavigateToOutput and the alignment toggles) reuse the last ones seen.
        _imageInfo = info;
        foreach (ItemModel item in SelectedPhoto.Models)
        {
            // The item's offset from the image's top-left corner, in the view's units.
            var result = new System.Drawing.PointF((float)(item.XPos - info.XPos), (float)(item.YPos - info.YPos));
            item.XBorder = result.X / info.Width;
            item.YBorder = result.Y / info.Height;
            if (item.HAlignment != HorizontalWatermarkAlignment.Center)
            {
                // Only untiled items (TileGroup below 1) switch to Right. Tiled copies past the
                // middle keep a left border.
                if (item.XBorder > 0.5 && item.TileGroup < 1)
                {
                    item.XBorder = (info.XPos + info.Width - (info.XPos + result.X + item.Width)) / info.Width;
                    item.HAlignment = HorizontalWatermarkAlignment.Right;
                }
                else
                {
                    item.HAlignment = HorizontalWatermarkAlignment.Left;
                }
                
            }
            else
            {
                // A centred item's border is where its left edge falls when centred. For example,
                // width 100 on an image 1000 wide gives 0.45.
                item.XBorder = 0.5 - (item.Width / 2) / info.Width;
            }
            if(item.VAlignment != VerticalWatermarkAlignment.Center)
            {
                if (item.YBorder > 0.5 && item.TileGroup < 1)
                {
                    // The vertical extent here is the item's Size, not its Height, so the bottom
                    // border is measured from the bottom of that Size.
                    item.YBorder = (info.YPos + info.Height - (info.YPos + result.Y + item.Size)) / info.Height;
                    item.VAlignment = VerticalWatermarkAlignment.Bottom;
                }
                else
                {
                    item.YBorder = result.Y / info.Height;
                    item.VAlignment = VerticalWatermarkAlignment.Top;
                }
                
            }
            else
            {
                item.YBorder = 0.5 - (item.Height / 2) / info.Height;
            }
            // The two buttons sit 100 and 200 units left of the item's right edge, and the button
            // row sits at the item's bottom edge.
            item.XPosButton1 = item.XPos + item.Width - 100;
            item.XPosButton2 = item.XPos + item.Width - 200;
            item.YPosButton = item.YPos + item.Height;
        }
    }
    /// <summary>
    /// The reverse of SaveSize: it places each item from its borders on the new bounds. Example:
    /// info XPos 60 and Width 800, with a right-aligned item, XBorder 0.2 and width 100. XPos
    /// becomes 60+800-160-100 = 600. An axis whose Freeze flag is set keeps its current position.
    /// </summary>
    [RelayCommand]
    private async Task ChangeSize(ImageInfo info)
    {
        if (isTemplating) return;
        // The bounds are stored here as well, so a later SaveSize without bounds uses these.
        _imageInfo = info;
        foreach (ItemModel item in SelectedPhoto.Models)
        {
            if (item.FreezeX == false)
            {
                if(item.HAlignment == HorizontalWatermarkAlignment.Left)
                {
                    item.XPos = info.XPos + (item.XBorder) * info.Width;
                }
                else if(item.HAlignment == HorizontalWatermarkAlignment.Center)
                {
                    // Centred items ignore XBorder and are centred again from the current widths.
                    // This way a changed item width still stays centred.
                    item.XPos = info.XPos + ((info.Width / 2) - item.Width / 2);
                }
                else
                {
                    item.XPos = info.XPos + info.Width - (item.XBorder) * info.Width - item.Width;
                }
            }
            if (item.FreezeY == false)
            {
                
                // Centre-aligned items also place their top at YBorder times the height. SaveSize
                // set that border to the centred fraction, so for example a 100-high item on a
                // 1000-high image lands at 450.
                if(item.VAlignment == VerticalWatermarkAlignment.Top || item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + (item.YBorder) * info.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + ((info.Height / 2) - (item.Height / 2));
                }
                else
                {
                    item.YPos = info.YPos + info.Height - (item.YBorder) * info.Height - item.Size;
                }
            }
        }
    }
    /// <summary>
    /// The same mapping as ChangeSize, but only for items outside a tile group (TileGroup 0 or
    /// below). It ignores the Freeze flags and always centres Center items from their heights
    /// instead of their borders.
    /// </summary>
    [RelayCommand]
    private async Task ChangeSizeForDefault(ImageInfo info) //for tiles 0, to left right top bottom
    {
        if (isTemplating) return;
        _imageInfo = info;
        foreach (ItemModel item in SelectedPhoto.Models)
        {
            if (item.TileGroup <= 0)
            { 
                if (item.HAlignment == HorizontalWatermarkAlignment.Left)
                {
                    item.XPos = info.XPos + (item.XBorder) * info.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center)
                {
                    item.XPos = info.XPos + ((info.Width / 2) - item.Width / 2);
                }
                else
                {
                    item.XPos = info.XPos + info.Width - (item.XBorder) * info.Width - item.Width;
                }
                if (item.VAlignment == VerticalWatermarkAlignment.Top)
                {
                    item.YPos = info.YPos + (item.YBorder) * info.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + ((info.Height / 2) - (item.Height / 2));
                }
                else
                {
                    item.YPos = info.YPos + info.Height - (item.YBorder) * info.Height - item.Size;
                }
            }
           
        }
    }
    [RelayCommand]
    private async Task ChangeHeight(double coff)
    {
    }
    /// <summary>
    /// Once fonts are configured and a fixed 1.3 s wait has passed, the selected model's handler is
    /// removed and added again. This keeps exactly one subscription, however often the command
    /// runs. Any exception, such as a null SelectedModel, is swallowed.
    /// </summary>
    [RelayCommand]
    private async Task SetFontFamily()
    {
        await ConfiguringFonts();

        await Task.Delay(1300);
        try
        {
            SelectedModel.PropertyChanged -= SelectedModelPropertyChanged;
            SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
        }
        catch
        {
        }
    }
    /// <summary>
    /// Same re-subscription as SetFontFamily, but for a given template item and without configuring
    /// fonts.
    /// </summary>
    [RelayCommand]
    private async Task SetFontFamilyForTemplate(ItemModel model)
    {
        await Task.Delay(1300);
        try
        {
            model.PropertyChanged -= SelectedModelPropertyChanged;
            model.PropertyChanged += SelectedModelPropertyChanged;
        }
        catch
        {
        }
    }



    /// <summary>
    /// The tuple carries the image bounds and a layout index: 0 turns tiling off, 1 lays out
    /// straight, and 2 lays out diagonally. If the selected item already has a group and no
    /// template is being applied, that group is only laid out again. Otherwise a new group is made
    /// from the shared counter.
    /// </summary>
    [RelayCommand]
    private async Task CreateTiling(Tuple<ImageInfo, int> tuple)
    {

        try
        {
            SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
        }
        catch
        {

        }
        ImageInfo info = tuple.Item1;
        _imageInfo = info;
        int index = tuple.Item2;
        double width = info.Width;
        double height = info.Height;
        if (SelectedModel.TileGroup > 0 && isTemplating == false)
        {
            // isTiling stays set while the existing group is laid out and placed, and is cleared
            // afterwards.
            isTiling = true;
            // Straight and Diagonal switch here too, so later rebuilds keep the chosen layout.
            SelectedModel.IsDiagonal = index != 1;
            await UpdateTiling(width, height, index);
            await ChangeSize(info);
            isTiling = false;
        }
        else
        {
            // Each new tiling takes the next id from the shared counter, so it does not reuse the
            // previous group's id.
            Singleton.TileId++;
            SelectedModel.TileGroup = Singleton.TileId;
            if (index == 0)
            {
                int tile = SelectedModel.TileGroup;
                // Items from every other tile group are removed, so only the selected item's group
                // stays tiled. For index 0, the item is then marked untiled with -1 and no layout
                // is run.
                var list = SelectedPhoto.Models.Where(x => x.TileGroup != tile && x.TileGroup > 0).ToList();
                foreach (var item in list)
                {
                    SelectedPhoto.Models.Remove(item);
                }
                SelectedModel.TileGroup = -1;
                return;
            }
            else if (index == 1 || index == 2)
            {
                isCreatingTiling = true;
                int tile = SelectedModel.TileGroup;
                var list = SelectedPhoto.Models.Where(x => x.TileGroup != tile && x.TileGroup > 0).ToList();
                foreach (var item in list)
                {
                    SelectedPhoto.Models.Remove(item);
                }
                SelectedModel.TileGroup = -1;
                SelectedModel.TileGroup = Singleton.TileId;
                SelectedModel.IsDiagonal = index != 1;
                // Makes 512 copies of the selected item. Each copy shares the group id and layout
                // index and gets its own TileId from 0 to 511. isCreatingTiling marks the span in
                // which the copies are added.
                for (int i = 0; i < 512; i++)
                {
                    ItemModel item = new ItemModel(SelectedModel);
                    item.TileGroup = Singleton.TileId;
                    item.TileId = i;
                    item.TileIndex = index;
                    SelectedPhoto.Models.Add(item);
                }
                isCreatingTiling = false;
            }
            // The order matters: item widths are measured first, then the group is laid out, then
            // ChangeSize places everything from its borders on the given bounds.
            await SetWidthForPhotos();
            await UpdateTiling(width, height, index);
            // When a template is applied, isTemplating must be cleared first. ChangeSize returns
            // at once while it is set, and the tiles would stay unplaced.
            if (isTemplating)
            {
                
                isTemplating = false;
                await ChangeSize(info);
                isTiling = false;
            }
            else
            {
                await ChangeSize(info);
                isTiling = false;
                
            }
            
        }
    }
    /// <summary>
    /// This overload tiles a plain list of template items, not the selected photo. The list must
    /// hold its tiled main tile (templates store it with its TileGroup above 0), the sample the
    /// copies are made from; otherwise firstItemSample is null and the next line
    /// throws.
    /// </summary>
    private async Task CreateTiling(List<ItemModel> items, int index, double width, double height)
    {
        // The sample takes the new group id before any copies are made, so every copy takes that
        // id too.
        Singleton.TileId++;
        ItemModel firstItemSample = items.FirstOrDefault(x => x.TileGroup > 0 && x.IsMainTile);
        firstItemSample.TileGroup = Singleton.TileId;
        if (index == 0)
        {
            // For index 0, tiled items whose TileIndex differs from the first tiled item's are
            // removed, and the list is left without a layout.
            int tile = items.FirstOrDefault(x => x.TileGroup > 0).TileIndex;
            var list = items.Where(x => x.TileIndex != tile && x.TileGroup > 0).ToList();
            foreach (var item in list)
            {
                items.Remove(item);
            }
            return;
        }
        else if (index == 1 || index == 2)
        {
            // Tiled items outside the first tiled item's group are removed before the 512 new
            // copies of the sample are added.
            int tile = items.FirstOrDefault(x => x.TileGroup > 0).TileGroup;
            var list = items.Where(x => x.TileGroup != tile && x.TileGroup > 0).ToList();
            foreach (var item in list)
            {
                items.Remove(item);
            }
            for (int i = 0; i < 512; i++)
            {
                ItemModel item = new ItemModel(firstItemSample);
                item.TileGroup = Singleton.TileId;
                item.TileId = i;
                items.Add(item);
            }
        }
        await SetWidthForPhotos();
        await UpdateTilingForTemplate(items, width, height, index);
        // Places every item in a fixed box 175 wide and 100 high instead of on a photo. Left and
        // centre use the border from the left or top edge, while right and bottom measure from the
        // far edge. Example: a right-aligned item with XBorder 0.2 and width 30 gets 175-35-30 =
        // 110.
        foreach (var item in items)
        {
            if (item.HAlignment == HorizontalWatermarkAlignment.Left || item.HAlignment == HorizontalWatermarkAlignment.Center)
            {
                item.XPos = item.XBorder * 175;
            }
            else
            {
                item.XPos = 175- item.XBorder * 175 - item.Width;
            }
            if (item.VAlignment == VerticalWatermarkAlignment.Top || item.VAlignment == VerticalWatermarkAlignment.Center)
            {
                item.YPos = item.YBorder * 100;
            }
            else
            {
                item.YPos = 100 - item.YBorder * 100 - item.Size;
            }

        }
        // isTiling is cleared here even though this overload never sets it, so any earlier tiling
        // flag ends when a template list is tiled.
        isTiling = false;
    }

    /// <summary>
    /// Flips the selected model's Switcher and, 100 ms later, flips it back. The final value is
    /// unchanged, and only the two changes in between are seen. With no model selected it does
    /// nothing, and any exception is swallowed.
    /// </summary>
    private async Task UpdateImages()
    {
        try
        {
            if (SelectedModel == null) return;
            SelectedModel.Switcher = !SelectedModel.Switcher;
            await Task.Delay(100);
            SelectedModel.Switcher = !SelectedModel.Switcher;
        }
        catch { }
    }
    // Counts the calls waiting below with the group cleared. A call made then (a spacing change
    // during a drag) leaves the layout to them, since they read the spacing after their wait.
    private int _tilingWaits;
    /// <summary>
    /// The group is set to 0 through one refresh, restored through a second, and only then is
    /// CreateTiledItem asked to lay out the tiles.
    /// </summary>
    public async Task UpdateTiling(double width, double height, int index, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
    {
        int groupId = SelectedModel.TileGroup;
        // A call made while another call waits with the group cleared would read 0 and restore 0,
        // losing the group. Instead it leaves the layout to the waiting call.
        if (groupId == 0 && _tilingWaits > 0) return;
        SelectedModel.TileGroup = 0;
        _tilingWaits++;
        await UpdateImages();
        _tilingWaits--;
        SelectedModel.TileGroup = groupId;
        await UpdateImages();
        await CreateTiledItem(index, width, height);
        
    }
    /// <summary>
    /// Lays out the given template list, then selects its last item and flips its Switcher twice. A
    /// null list returns early. An empty list leaves SelectedModel null, and the exception that
    /// follows is swallowed.
    /// </summary>
    private async Task UpdateTilingForTemplate(List<ItemModel> items, double width, double height, int index)
    {
        try
        {
            if (items == null) return;
            await UpdateTiledItems(items, index, width, height);
            SelectedModel = items.LastOrDefault();
            SelectedModel.Switcher = !SelectedModel.Switcher;
            await Task.Delay(100);
            SelectedModel.Switcher = !SelectedModel.Switcher;
        }
        catch { }

    }
    /// <summary>
    /// Adds a white "Sample" text item, selects it and switches the panels to text editing. The
    /// item starts with both alignments at Center, so SaveSize stores centred borders and
    /// ChangeSize centres it. It is then set to Left and Top, and since its borders already match
    /// its centred spot, it stays where it is. Example: width 100 on an image 1000 wide gives
    /// XBorder 0.45, placing its left edge at 450 either way.
    /// </summary>
    [RelayCommand]
    private async Task CreateText()
    {

        // SingleOrDefault gives null when no font has this name, and throws if two fonts share it.
        var font1 = Fonts.SingleOrDefault(f => f.Name == "Bhiranni");
        ItemModel item = new ItemModel()
        {
            Text = "Sample",
            Font = font1,
            FontFamily = string.Empty,
            Size = 100f,
            Rotation = 0,
            IsImage = false,
            IsText = true,
            Transparency = 0f,
            IsMainTile = true,
            IsTileVisible = true,
            Color = Avalonia.Media.Color.FromArgb(255, 255, 255, 255),
            ShadowOpacity = 0.5,
            BlurRadius = 6,
            HAlignment = HorizontalWatermarkAlignment.Center,
            VAlignment = VerticalWatermarkAlignment.Center,

        };
        SelectedPhoto.Models.Add(item);
        SelectedModel = SelectedPhoto.Models.Last();
        SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
        IsText = true;
        IsPhoto = false;
        IsColor = false;
        IsShadowColor = false;
        IsSaved = false;
        MainVisibility = true;
        TemplateVisibility = false;
        TileIndex = -1;
        // Widths are measured and a short wait passes before the borders are taken, so SaveSize
        // sees the new item's size.
        await SetWidthForPhotos();
        await Task.Delay(250);
        await SaveSize(_imageInfo);
        await ChangeSize(_imageInfo);
        SelectedModel.HAlignment = HorizontalWatermarkAlignment.Left;
        SelectedModel.VAlignment = VerticalWatermarkAlignment.Top;
        SelectedModel.Transparency = 0.45f;
    }
    /// <summary>
    /// Each navigation builds a fresh view model and hands it the same navigation service.
    /// </summary>
    [RelayCommand]
    private async Task NavigateHome()
    {
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }
    [RelayCommand]
    private async Task NavigateSelection()
    {
        _navigationService.Navigate(new ImageSelectionViewModel(_navigationService));
    }
    /// <summary>
    /// Adds PNG and JPG photos picked by the user. Each path goes into the photo list, gets its own
    /// watermark entry and shared input entry, and has its thumbnail loaded. The left list shows
    /// the first 50 photos. Any exception, such as a missing main window, is swallowed.
    /// </summary>
    [RelayCommand]
    private async Task PickMorePhotos()
    {
        try
        {
            var fileDialog = new FilePickerOpenOptions();

            fileDialog.FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("Png Files (*.png)") { Patterns = new[] { "*.png" } },
                new FilePickerFileType("Jpg Files (*.jpg)") { Patterns = new[] { "*.jpg" } }
            };
            fileDialog.Title = "Pick Photo";
            fileDialog.AllowMultiple = true;
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // The picker opens in the folder of the last picked photos, if one was stored.
            fileDialog.SuggestedStartLocation = Singleton.Directory is null ? null : await window.StorageProvider.TryGetFolderFromPathAsync(Singleton.Directory);
            var fileNames = (await window.StorageProvider.OpenFilePickerAsync(fileDialog)).Select(f => f.TryGetLocalPath()).ToArray();
            if (fileNames != null)
            {
                foreach (var item in fileNames)
                {
                    FilePaths.Add(new TPhoto(Path.GetFileName(item)) { FilePath = item });
                    AllWatermarks.Add(new CustomItemModel() { FilePath = item });
                    // The thumbnail loads on the thread pool and is not awaited, so the photo
                    // shows in the lists before its thumbnail is ready.
                    _ = Task.Run(() => LoadThumbnailAsync(item, default).AsTask());
                    Singleton.InputPhotos.Add(new TPhoto(Path.GetFileName(item)) { FilePath = item });
                }
                // The left list is rebuilt from the start each time and holds at most the first 50
                // photos. For example, 70 photos show 50 there.
                if (FilePaths.Count > 50)
                {
                    var photos = FilePaths.Take(50);
                    LeftFilePaths.Clear();
                    foreach (var item in photos)
                    {
                        LeftFilePaths.Add(item);
                    }
                }
                else
                {
                    LeftFilePaths.Clear();
                    foreach (var item in FilePaths) LeftFilePaths.Add(item);
                }
            }

            // The folder of the first picked file is stored for the next picker's start location.
            if (fileNames != null && fileNames.Length > 0 && string.IsNullOrEmpty(fileNames[0]) == false)
            {
                Singleton.Directory = System.IO.Path.GetDirectoryName(fileNames[0]);
            }
        }
        catch (Exception ex)
        {
        }
    }
    [RelayCommand]
    private async Task CreateImage()
    {
        var selected = SelectedModel;
        await addPhoto();
        // The picker may be cancelled: no new image is selected then, and the marks stay as they are.
        if (SelectedModel is null || SelectedModel == selected) return;
        // The same save-then-place steps as CreateText, followed by switching the new image to
        // Left and Top at its current place.
        await SetWidthForPhotos();
        await SaveSize(_imageInfo);
        await ChangeSize(_imageInfo);
        SelectedModel.HAlignment = HorizontalWatermarkAlignment.Left;
        SelectedModel.VAlignment = VerticalWatermarkAlignment.Top;
    }
    [RelayCommand]
    private async Task NavigateToOutput(Tuple<double, double> t)
    {
        await SaveSize(_imageInfo);
        if (Singleton.IsActivated == false)
        {
            var font1 = Fonts.SingleOrDefault(f => f.Name == "Times New Roman");
            ItemModel item = new ItemModel()
            {
                Text = "Made with stampwise.example",
                Font = font1,
                FontFamily = "Regular.otf",
                Size = 24f,
                Width = 333,
                Rotation = 0,
                IsImage = false,
                IsText = true,
                Transparency = 1.0f,
                IsMainTile = true,
                IsTileVisible = true,
                Color = Avalonia.Media.Color.FromArgb(255, 245, 250, 255),
                YBorder = 0,
                XBorder = 0,
                HAlignment = HorizontalWatermarkAlignment.Right,
                VAlignment = VerticalWatermarkAlignment.Bottom,
                Height = 26.880000000000003,
                IsWatermarkCopyright = true,
            };
            foreach (var model in AllWatermarks)
            {
                model.Models.Add(item);
            }
        }
        // Maps view units onto the fixed 175 by 100 box for the selected photo's items. For
        // example, an image 500 high gives ScaleCoff 0.2, and one 700 wide gives XScaleCoff 0.25.
        for (int i = 0; i < SelectedPhoto.Models.Count; i++)
        {
            SelectedPhoto.Models[i].ScaleCoff = 100.0 / _imageInfo.Height;
            SelectedPhoto.Models[i].YScaleCoff = 100.0 / _imageInfo.Height;
            SelectedPhoto.Models[i].XScaleCoff = 175.0 / _imageInfo.Width;
        }


        // The file paths and watermark entries go in new lists, but the entries themselves are the
        // same objects used here.
        var newTuple = new Tuple<List<string>, List<CustomItemModel>, double, double>
            (
            new List<string>(FilePaths.Select(o => o.FilePath).ToList()),
            new List<CustomItemModel>(AllWatermarks),
             t.Item1,
             t.Item2
            );
        // The tile spacing is stored in the shared Singleton for the next view to read.
        Singleton.TileSpace = SpaceSize;
        _navigationService.Navigate(new ImageSaveWatermarkViewModel(_navigationService, newTuple));
    }
    /// <summary>
    /// Set by the view: lays out the photo shown and measures it.
    /// </summary>
    public Func<ImageInfo> MeasureMainImage { get; set; }
    /// <summary>
    /// Removes a photo, then rebuilds the left list as a new collection holding at most the first
    /// 50 remaining photos.
    /// </summary>
    [RelayCommand]
    private async Task RemovePhoto(TPhoto photo)
    {
        FilePaths.Remove(photo);
        LeftFilePaths = new ObservableCollection<TPhoto>();
        if (FilePaths.Count > 50)
        {
            var photos = FilePaths.Take(50);
            foreach (var item in photos)
            {
                LeftFilePaths.Add(item);
            }
        }
        else
        {
            foreach (var item in FilePaths)
            {
                LeftFilePaths.Add(item);
            }
        }
        // The photo's watermark entry goes with it. If it was on screen, the first photo left is
        // shown in its place, as a press on its card would show it (taking the shared layout
        // before the entry goes, should that entry be the first) and measured.
        var entry = AllWatermarks.FirstOrDefault(o => o.FilePath == photo.FilePath);
        if (entry == SelectedPhoto)
        {
            MainPath = FilePaths.FirstOrDefault()?.FilePath;
            SelectedModel = null;
            if (MainPath is null) SelectedPhoto = new CustomItemModel();
            else await SyncItemModels(new Tuple<string, string>(photo.FilePath, MainPath));
            // The photo now shown may have another size: its marks are placed from their borders on it.
            if (MainPath is not null && MeasureMainImage is not null) await ChangeSize(MeasureMainImage());
            if (MainPath is not null) await SetSelectedModel(SelectedPhoto.Models.FirstOrDefault());
        }
        // The entry is removed only after the switch above, so the layout sync can still read it.
        AllWatermarks.Remove(entry);
    }
    /// <summary>
    /// Shows the photo's remove button after an 80 ms delay. A null photo is ignored.
    /// </summary>
    [RelayCommand]
    private async Task ShowDeleteButton(TPhoto photo)
    {
        await Task.Delay(80);
        if (photo is null) return;
        photo.RemoveButtonVisibility = true;
    }
    /// <summary>
    /// Hides the photo's remove button after the same 80 ms delay. When the show and hide commands
    /// overlap, the one that finishes last decides.
    /// </summary>
    [RelayCommand]
    private async Task HideDeleteButton(TPhoto photo)
    {
        await Task.Delay(80);
        if (photo is null) return;
        photo.RemoveButtonVisibility = false;
    }
    /// <summary>
    /// Turns vertical centring on or off. When centring is turned off, SaveSize takes a new YBorder
    /// from the item's current position, so the item stays put. Example: a 100-high item centred on
    /// an image 1000 high becomes Top with YBorder 0.45.
    /// </summary>
    [RelayCommand]
    private async Task SetVerticalAlignment()
    {
        SelectedModel.IsVerticalCentered = !SelectedModel.IsVerticalCentered;
        if (SelectedModel.IsVerticalCentered)
        {
            SelectedModel.VAlignment = VerticalWatermarkAlignment.Center;
        }
        else
        {
            SelectedModel.VAlignment = VerticalWatermarkAlignment.Top;
            SelectedModel.YBorder = 0;
        }
        await SaveSize(_imageInfo);
        await ChangeSize(_imageInfo);
    }
    /// <summary>
    /// Turns horizontal centring on or off, in the same way as SetVerticalAlignment. When centring
    /// is turned off, the item keeps its place, now measured from the left.
    /// </summary>
    [RelayCommand]
    private async Task SetHorizontalAlignment()
    {
        SelectedModel.IsHorizontalCentered = !SelectedModel.IsHorizontalCentered;
        if (SelectedModel.IsHorizontalCentered)
        {
            SelectedModel.HAlignment = HorizontalWatermarkAlignment.Center;
        }
        else
        {
            SelectedModel.HAlignment = HorizontalWatermarkAlignment.Left;
            SelectedModel.XBorder = 0;
        }
        await SaveSize(_imageInfo);
        await ChangeSize(_imageInfo);
    }
    /// <summary>
    /// Applies a stored template, chosen by its index in the tuple, to the selected photo.
    /// isTemplating stays set while its items are added, so the placement commands leave their
    /// stored borders alone. At the end, untiled items are placed from those borders on the given
    /// bounds.
    /// </summary>
    [RelayCommand]
    private async Task SetTemplate(Tuple<ImageInfo, int> tuple)
    {
        isTemplating = true;
        // The template's items are added as clones, so edits here do not change the
        // stored template.
        var items = new List<ItemModel>(Singleton.FullCombinedTemplates[tuple.Item2].Where(o => o.IsMainTile == true));
        items = items.Select(o => ItemModel.CopyFast(o, "")).ToList();
        foreach (var item in items)
        {
            SelectedPhoto.Models.Add(item);
            SelectedModel = SelectedPhoto.Models.Last();
            // Colour alpha is forced to 255, while the Transparency value is left as the template
            // had it.
            SelectedModel.Color = new Avalonia.Media.Color(255, SelectedModel.Color.R, SelectedModel.Color.G, SelectedModel.Color.B);
            SelectedModel.Transparency = SelectedModel.Transparency;
            SelectedModel.PropertyChanged += SelectedModelPropertyChanged;


            IsText = true;
            IsPhoto = false;
            IsColor = false;
            IsSaved = false;
            IsShadowColor = false;
            MainVisibility = true;
            TemplateVisibility = false;
            TileIndex = -1;
            // The item stays hidden through the wait, and tiled items are shown again before their
            // tiling is made.
            SelectedModel.IsTileVisible = false;
            await Task.Delay(300);
            if (SelectedModel.TileGroup > 0)
            {
                // The font size comes from the template's last main item, not necessarily from the
                // item being added.
                float fontSize = Singleton.FullCombinedTemplates[tuple.Item2].Where(o => o.IsMainTile == true).Last().Size;
                SelectedModel.IsTileVisible = true;
                isTemplating = true;
                TileIndex = SelectedModel.TileIndex;
                await CreateTiling(new Tuple<ImageInfo, int>(tuple.Item1, TileIndex));
                // Items whose TileGroup equals the highest group on the photo, which is taken as
                // the group just made, get that font size.
                var count = SelectedPhoto.Models.Select(o => o.TileGroup).Max();
                for (int a = 0; a < SelectedPhoto.Models.Count; a++)
                {
                    if(SelectedPhoto.Models[a].TileGroup == count)
                    {
                        SelectedPhoto.Models[a].Size = fontSize;
                    }
                }
                isTemplating = false;
            }

        }
        await Task.Delay(300);
        isTemplating = false;
        _imageInfo = tuple.Item1;
        await SetWidthForPhotos();
        // Untiled items are placed from their borders here, since the tiled ones were already
        // placed through CreateTiling. The untiled items are made visible afterwards.
        await ChangeSizeForDefault(tuple.Item1);
        for (int i = 0; i < SelectedPhoto.Models.Count; i++)
        {
            if (SelectedPhoto.Models[i].TileGroup < 1)
            {
                SelectedPhoto.Models[i].IsTileVisible = true;
            }
        }
        foreach (var item in SelectedPhoto.Models)
        {
            // Each item's font is swapped for the instance in Fonts with the same name, if one
            // exists. Items whose font name is not in Fonts keep their own object.
            // A bold or italic mark keeps its own font object, which holds its face; the list's holds the Regular one.
            if (item.IsBold || item.IsItalic) continue;
            item.Font = Fonts.FirstOrDefault(o => o.Name == item.Font.Name) is null ? item.Font : Fonts.FirstOrDefault(o => o.Name == item.Font.Name);
        }
        TileIndex = SelectedModel.TileIndex;
        await Task.Delay(1000);
        // After a one-second wait, the selected item is moved by an amount too small to see. The
        // value does change, so the assignment still counts as a real position change.
        SelectedModel.XPos = SelectedModel.XPos + 0.00001;
    }
}
