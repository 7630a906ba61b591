/*
 * Lays out text watermarks on the selected video's preview. It creates and tiles marks, applies
 * saved templates, repositions marks when alignment or the preview area changes, builds preview
 * images for the video list and hands the files and marks to the save screen. Marks live in
 * SelectedPhoto.Models, and the copies in one tiling share a TileGroup taken from the incremented
 * Singleton.TileId. The isTiling and isTemplating flags are shared across these commands:
 * SetTemplate sets isTemplating, which changes what CreateTiling and ChangeSizeForDefault do. The
 * current preview area is kept in _imageInfo for later SaveSize and ChangeSize calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Models;
using System.Collections.Concurrent;
namespace WatermarkDesktop.ViewModels;

public partial class VideoWatermarkViewModel : ViewModelBase
{
    /// <summary>
    /// Item1 is the preview area and Item2 the layout choice. 0 removes the tiling, 1 gives
    /// straight tiles and 2 diagonal ones, since IsDiagonal is true for every index but 1.
    /// </summary>
    [RelayCommand]
    private async Task CreateTiling(Tuple<ImageInfo, int> tuple)
    {
        if (SelectedModel != null)
            SelectedModel.PropertyChanged += SelectedModelPropertyChanged;

        var info = tuple.Item1;
        _imageInfo = info;
        int index = tuple.Item2;

        double labelBmpWidth = info.Width;
        double labelBmpHeight = info.Height;

        // A mark already in a tile group, outside a template, is only laid out again. No copies
        // are made or removed, and the existing group is repositioned for the new index.
        if (SelectedModel.TileGroup > 0 && !isTemplating)
        {
            isTiling = true;
            // Straight and Diagonal switch here too, so later rebuilds keep the chosen layout.
            SelectedModel.IsDiagonal = index != 1;
            await UpdateTiling(labelBmpWidth, labelBmpHeight, index);
            await ChangeSize(info);
            isTiling = false;
            return;
        }

        // Otherwise the mark gets a fresh group id. The old id is kept so the previous copies can
        // be found and removed.
        Singleton.TileId++;
        var oldTile = SelectedModel.TileGroup;
        SelectedModel.TileGroup = Singleton.TileId;
        SelectedModel.XBorder = -0.25;

        // Index 0 removes every mark carrying the id just assigned. It leaves the selected mark's
        // TileGroup at -1, the untiled value that the TileGroup <= 0 tests elsewhere rely on.
        if (index == 0)
        {
            var tile = SelectedModel.TileGroup;
            foreach (var item in SelectedPhoto.Models.Where(e => e.TileGroup == tile).ToList())
                SelectedPhoto.Models.Remove(item);
            SelectedModel.TileGroup = -1;
            return;
        }

        if (index == 1 || index == 2)
        {
            // Copies from the previous group are removed only when that group was positive, and
            // the selected mark is kept as the sample.
            foreach (var item in SelectedPhoto.Models.Where(e => e.TileGroup == oldTile && oldTile > 0 && e != SelectedModel).ToList())
                SelectedPhoto.Models.Remove(item);
            // Going through -1 makes the second assignment a real change, so a setter that ignores
            // equal values still reports it.
            SelectedModel.TileGroup = -1;
            SelectedModel.TileGroup = Singleton.TileId;
            SelectedModel.IsDiagonal = index != 1;
            // 512 copies are built from the sample, with TileId 0 to 511 as their slots and
            // TileIndex recording the layout chosen. UpdateTiling then places them.
            for (int i = 0; i < 512; i++)
            {
                var model = new ItemModel(SelectedModel);
                model.TileGroup = Singleton.TileId;
                model.TileId = i; 
                model.TileIndex = index;
                SelectedPhoto.Models.Add(model);
            }
        }

        await SetWidthForPhotos();
        await UpdateTiling(labelBmpWidth, labelBmpHeight, index);

        // Under a template the flag is cleared here, and ChangeSize runs the same way as in the
        // normal path.
        if (isTemplating)
        {
            isTemplating = false;
            await ChangeSize(info);
            isTiling = false;
            return;
        }

        await ChangeSize(info);
        isTiling = false;
    }

    /// <summary>
    /// Tiles a template's item list in place, not SelectedPhoto.Models, and positions every item in
    /// a fixed 175 by 100 space. That space is the same one NavigateToOutput scales the marks into.
    /// </summary>
    private async Task CreateTiling(List<ItemModel> items, int index, double width, double height)
    {
        Singleton.TileId++;
        // The sample is the first item with a font family, unless a tiled main item exists.
        var firstItem = items.Where(e => !string.IsNullOrEmpty(e.FontFamily)).FirstOrDefault();
        // The template's tiled main item is the sample, as in the image editor, not its first text.
        firstItem = items.FirstOrDefault(e => e.TileGroup > 0 && e.IsMainTile) ?? firstItem;
        var oldTile = firstItem.TileGroup;
        firstItem.TileGroup = Singleton.TileId;
        firstItem.XBorder = -0.25;

        // Index 0 removes every item sharing the sample's TileIndex, the sample included.
        if (index == 0)
        {
            var tile = items.Where(e => !string.IsNullOrEmpty(e.FontFamily)).FirstOrDefault().TileIndex;
            foreach (var item in items.Where(e => e.TileIndex == tile).ToList())
                items.Remove(item);
            return;
        }

        if (index == 1 || index == 2)
        {
            var tile = items.Where(e => !string.IsNullOrEmpty(e.FontFamily)).FirstOrDefault().TileGroup;
            foreach (var item in items.Where(e => e.TileGroup == oldTile && oldTile > 0 && e != firstItem).ToList())
                items.Remove(item);
            // Unlike the other overload, the copies keep whatever TileIndex they were built with.
            for (int i = 0; i < 512; i++)
            {
                var model = new ItemModel(firstItem);
                model.TileGroup = Singleton.TileId;
                model.TileId = i;
                items.Add(model); 
            }
        }

        await SetWidthForPhotos();
        await UpdateTilingForTemplate(items, width, height, index);

        // Left and Center use the border as a fraction from the left edge: XBorder -0.25 gives
        // XPos -43.75. Right measures from the right edge: XBorder 0.1 with Width 50 gives 175 -
        // 17.5 - 50 = 107.5. Bottom works the same way, with Size as the height.
        foreach (var item in items)
        {
            if (item.HAlignment == HorizontalWatermarkAlignment.Left || item.HAlignment == HorizontalWatermarkAlignment.Center)
                item.XPos = item.XBorder * 175;
            else item.XPos = 175 - (item.XBorder * 175) - item.Width;
            if (item.VAlignment == VerticalWatermarkAlignment.Top || item.VAlignment == VerticalWatermarkAlignment.Center)
                item.YPos = item.YBorder * 100;
            else item.YPos = 100 - (item.YBorder * 100) - item.Size;
        }

        isTiling = false;
    }

    /// <summary>
    /// Toggling Switcher and back after 100 ms leaves its value unchanged but gives anything bound
    /// to it two changes. Any exception is swallowed.
    /// </summary>
    private async Task UpdateImages()
    {
        try
        {
            if (SelectedModel == null)
            {
                return;
            }

            SelectedModel.Switcher = !SelectedModel.Switcher;
            await Task.Delay(100);
            SelectedModel.Switcher = !SelectedModel.Switcher;
        }
        catch
        {
            return;
        }
    }

    [RelayCommand]
    private async Task CreateText()
    {
        // SingleOrDefault gives null when no font has this name and throws if more than one has
        // it.
        var font = Fonts.SingleOrDefault(f => f.Name == "Bhiranni");

        var model = new ItemModel
        {
            Text = "Sample",
            Font = font,
            // The face it is shown in, which showing another video gives the copy of it there.
            FontFamily = "Regular.otf",
            Size = 100,
            Rotation = 0,
            IsImage = false,
            IsText = true,
            Transparency = 0,
            IsMainTile = true,
            IsTileVisible = true,
            Color = Color.FromArgb(255, 255, 255, 255),
            ShadowOpacity = 0.5,
            BlurRadius = 6,
            HAlignment = HorizontalWatermarkAlignment.Center,
            VAlignment = VerticalWatermarkAlignment.Center,
        };

        SelectedPhoto.Models.Add(model);
        
        // The new mark becomes the selection and is subscribed so its edits reach
        // SelectedModelPropertyChanged.
        SelectedModel = SelectedPhoto.Models.Last();
        SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
        
        IsText = true;
        IsPhoto = false;
        IsColor = false;
        IsSaved = false;
        IsShadowColor = false;
        MainVisibility = true;
        TemplateVisibility = false;
        // -1 shows no tiling as chosen for the new mark.
        TileIndex = -1;
        
        await SetWidthForPhotos();

        // The mark is placed while still centred. It is switched to Left and Top only after
        // SaveSize and ChangeSize, so the saved borders come from its centred position.
        await Task.Delay(250);
        await SaveSize(_imageInfo);
        await ChangeSize(_imageInfo);
        SelectedModel.HAlignment = HorizontalWatermarkAlignment.Left;
        SelectedModel.VAlignment = VerticalWatermarkAlignment.Top;
        SelectedModel.Transparency = 0.45f;
    }

    [RelayCommand]
    private async Task NavigateHome()
    {
        // Replaces the screen with a new view model. Nothing from this editor is passed along.
        _navigationService.Navigate(new MainViewModel(_navigationService));
    }

    [RelayCommand]
    private async Task NavigateSelection()
    {
        _navigationService.Navigate(new VideoSelectionViewModel(_navigationService));
    }
    
    private async void SetPreview()
    {
        // Only files without a preview are handled, so calling this again does not extract their
        // frames a second time.
        foreach (var file in FilePaths)
        {
            if (file.ImageSource is null)
            {
                using var ms = new MemoryStream(await FFmpegHelper.ExtractPreviewImageToMemory(file.FilePath)!);
                // A video with no frame to take (ffmpeg writes nothing) keeps no preview: a Bitmap of nothing throws.
                if (ms.Length == 0) continue;
                Bitmap bitmap = new(ms);
                // The file's card loads the picture as soon as the path is set, so it is written first.
                var cached = AppPaths.TempFile($"{Path.GetFileName(file.FilePath)}.jpg");
                File.WriteAllBytes(cached, ms.ToArray());
                file.CachedFilePath = cached;
                // The list on the left holds its own entries, matched by path, and gets the same
                // Bitmap instance.
                var __file = LeftFilePaths.FirstOrDefault(o => o.FilePath == file.FilePath);
                file.ImageSource = bitmap;
                __file.ImageSource = bitmap;
            }
        }
    }

    [RelayCommand]
    private async Task NavigateToOutput(Tuple<double, double> t)
    {
        // Borders are saved from the current positions before the marks are handed on.
        await SaveSize(_imageInfo);

        #region WMSCOPYRIGHT

        // When not activated, one credit text mark is added. The same instance goes into every
        // watermark's list.
        if (!Singleton.IsActivated)
        {
            var font = Fonts.SingleOrDefault(f => f.Name == "Times New Roman");

            var model = new ItemModel
            {
                Text = "Made with brandmaker.example",
                Font = font,
                FontFamily = "Regular.otf",
                Size = 24,
                Rotation = 0,
                Width = 333,
                IsImage = false,
                IsText = true,
                Transparency = 1,
                IsMainTile = true,
                IsTileVisible = true,
                Color = Color.FromArgb(255, 245, 250, 255),
                YPos = 0,
                XPos = 0,
                // Zero borders from the bottom-right corner, so the save draws the credit inside the frame.
                YBorder = 0,
                XBorder = 0,
                HAlignment = HorizontalWatermarkAlignment.Right,
                VAlignment = VerticalWatermarkAlignment.Bottom,
                IsWatermarkCopyright = true
            };

            foreach (var watermark in AllWatermarks)
            {
                watermark.Models.Add(model);
            }
        }

        // The scale factors map preview pixels into the 175 by 100 space. For a 700 by 400
        // preview, XScaleCoff is 0.25 and YScaleCoff and ScaleCoff are 0.25 too. Only the selected
        // video's marks are scaled.
        for (int i = 0; i < SelectedPhoto.Models.Count; i++)
        {
            SelectedPhoto.Models[i].ScaleCoff = (100d / _imageInfo.Height);
            SelectedPhoto.Models[i].YScaleCoff = 100d / _imageInfo.Height;
            SelectedPhoto.Models[i].XScaleCoff = (175.0d / _imageInfo.Width);
        }

        #endregion

        // The file paths and watermark list are copied into new lists, and t's two values pass
        // through unchanged.
        var tuple = new Tuple<List<string>, List<CustomItemModel>, double, double>(
            new List<string>(FilePaths.Select(static o => o.FilePath).ToList()),
            new List<CustomItemModel>(AllWatermarks),
            t.Item1,
            t.Item2);

        // The tile spacing reaches the save screen through Singleton, not through the tuple.
        Singleton.TileSpace = SpaceSize;

        _navigationService.Navigate(new VideoSaveWatermarkViewModel(_navigationService, tuple));
    }

    [RelayCommand]
    private async Task RemovePhoto(TPhoto photo)
    {
        // Entries are matched by path in both lists, since each list holds its own objects.
        var model = FilePaths.FirstOrDefault(p => p.FilePath == photo.FilePath);
        FilePaths.Remove(model);

        model = LeftFilePaths.FirstOrDefault(p => p.FilePath == photo.FilePath);
        LeftFilePaths.Remove(model);
    }

    [RelayCommand]
    private async Task SetVerticalAlignment()
    {
        // Turning centring off puts the mark at the top edge with a zero border. SaveSize then
        // ChangeSize lay it out again.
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

    [RelayCommand]
    private async Task SetHorizontalAlignment()
    {
        // Turning centring off puts the mark at the left edge with a zero border, the same way as
        // the vertical toggle.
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
    /// Places untiled marks in preview pixels; tiled ones are left to the tiling code. Take XPos
    /// 10, Width 400 and XBorder 0.1. Left gives 10 + 40 = 50; Center with a 100-wide mark gives 10
    /// + 150 = 160; Right gives 10 + 400 - 40 - 100 = 270.
    /// </summary>
    [RelayCommand]
    private async Task ChangeSizeForDefault(ImageInfo info)
    {
        if (isTemplating)
            return;
        _imageInfo = info;
        foreach (var model in SelectedPhoto.Models.Where(e => e.TileGroup <= 0))
        {
            if (model.HAlignment == HorizontalWatermarkAlignment.Left)
                model.XPos = info.XPos + model.XBorder * info.Width;
            else if (model.HAlignment == HorizontalWatermarkAlignment.Center)
            {
                model.XPos = info.XPos + (info.Width / 2 - model.Width / 2);
            }
            else model.XPos = info.XPos + info.Width - (model.XBorder * info.Width) - model.Width;
            // Vertically, Top and Center marks are placed from YBorder, and Bottom marks from the
            // bottom edge using Size as the height.
            if (model.VAlignment == VerticalWatermarkAlignment.Top || model.VAlignment == VerticalWatermarkAlignment.Center)
                model.YPos = info.YPos + model.YBorder * info.Height;
            else if (model.VAlignment == VerticalWatermarkAlignment.Center)
            {
                model.YPos = info.YPos + (info.Height / 2 - model.Height / 2);
            }
            else model.YPos = info.YPos + info.Height - (model.YBorder * info.Height) - model.Size;
        }
    }

    [RelayCommand]
    private async Task SetTemplate(Tuple<ImageInfo, int> tuple)
    {
        isTemplating = true;
        // Item2 indexes the combined templates, and only their main items are taken.
        var templateModels =
            Singleton.FullCombinedTemplates[tuple.Item2].Where(o => o.IsMainTile)
                .ToList();
        // The marks are clones of the template's items, as in the image editor, so the template stays as it was saved.
        templateModels = templateModels.Select(o => ItemModel.CopyFast(o, "")).ToList();
        foreach (var model in templateModels)
        {
            // CreateTiling clears the flag after a tiled mark; the marks added after it keep it set, so SaveSize
            // does not take their borders from the positions they had on the template's card.
            isTemplating = true;
            // A tiled mark brings back its spacing, read before the mark is selected: laying it out then gives it the editor's.
            if (model.TileGroup > 0) SpaceSize = (float)model.SpaceSize;
            SelectedPhoto.Models.Add(model);
            SelectedModel = SelectedPhoto.Models.Last();
            // Alpha is forced to 255, so how see-through the mark is comes from Transparency
            // alone.
            SelectedModel.Color = new Color(255, SelectedModel.Color.R, SelectedModel.Color.G, SelectedModel.Color.B);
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
            SelectedModel.IsTileVisible = false;

            // Each mark waits 300 ms before any tiling.
            await Task.Delay(300);

            if (SelectedModel.TileGroup > 0)
            {
                // The tiles keep the tiled mark's own size, not the size of the template's last mark.
                var fontSize = SelectedModel.Size;
                SelectedModel.IsTileVisible = true;
                isTemplating = true;
                TileIndex = SelectedModel.TileIndex;
                await CreateTiling(new(tuple.Item1, TileIndex));

                // TileId only grows, so the group just created holds the highest TileGroup. Its
                // members all get the sample's size.
                int count = SelectedPhoto.Models.Select(o => o.TileGroup).Max();
                for (int k = 0; k < SelectedPhoto.Models.Count; k++)
                {
                    if (SelectedPhoto.Models[k].TileGroup == count)
                    {
                        SelectedPhoto.Models[k].Size = fontSize;
                    }
                }
                isTemplating = false;
            }
        }

        await Task.Delay(300);
        isTemplating = false;

            // With every mark added, untiled marks are placed in the template's preview area and
            // shown again.
            _imageInfo = tuple.Item1;
        await SetWidthForPhotos();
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
            // Fonts are looked up by name in this editor's list so the marks share its font
            // objects. A name not found keeps the template's own font.
            item.Font = Fonts.FirstOrDefault(o => o.Name == item.Font.Name) ?? item.Font;
        }

        TileIndex = SelectedModel.TileIndex;
        await Task.Delay(1000);
        // After a second, XPos is nudged by an amount too small to see, which gives anything
        // watching it a change to react to.
        SelectedModel.XPos += 0.00001;
    }
}
