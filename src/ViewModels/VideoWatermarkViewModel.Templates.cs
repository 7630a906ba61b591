/*
 * Places watermark templates on the selected photo and handles the editor's smaller commands:
 * popup toggling with an opacity fade, removing a tiling group, nudging the selected mark,
 * refreshing tiles after a text or font change, and filtering the file list. Applying a template
 * clones its main marks, adds and selects each one in turn, and builds tiles through CreateTiling
 * for tiled marks. After all marks are added, widths and sizes are recomputed, fonts are rebound
 * to the editor's list, and UpdateTiling runs once. The isTemplating flag is shared with
 * SetFontForTilingNew, which does nothing while it is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class VideoWatermarkViewModel : ViewModelBase
{
    /// <summary>
    /// Item1 is the image the marks go on and Item2 indexes Singleton.FullTemplates. Only items
    /// with IsMainTile are taken, so tiles are rebuilt by CreateTiling rather than copied.
    /// </summary>
    [RelayCommand]
    private async Task SetStartTemplate(Tuple<ImageInfo, int> tuple)
    {
        IsSavedPopupOpen = false;
        IsTemplatePopupOpen = false;
        PopupOpacity = 0.0f;
        isTemplating = true;

        var item = new List<ItemModel>(Singleton.FullTemplates[tuple.Item2].Where(o => o.IsMainTile));
        // The marks are clones of the template's items, as in the image editor, so the template stays as it was saved.
        item = item.Select(o => ItemModel.CopyFast(o, "")).ToList();

        foreach (var o in item)
        {
            SelectedPhoto.Models.Add(o);
            SelectedModel = SelectedPhoto.Models.Last();
            // Alpha is forced to 255 while red, green and blue are kept, so the added mark is
            // fully opaque whatever alpha the template stored.
            SelectedModel.Color = new Avalonia.Media.Color(255, SelectedModel.Color.R, SelectedModel.Color.G, SelectedModel.Color.B);
            SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
            IsText = true;
            IsPhoto = false;
            IsShadowColor = false;
            IsColor = false;
            IsSaved = false;
            MainVisibility = true;
            TemplateVisibility = false;
            TileIndex = -1;
            // The mark stays hidden until it is laid out: tiled marks are shown just below, and
            // untiled ones after the loop.
            SelectedModel.IsTileVisible = false;
            // Each mark waits 300 ms before its tiles are built, so a template with three marks
            // spends at least 900 ms in this loop.
            await Task.Delay(300);
            if (SelectedModel.TileGroup > 0)
            {
                // The size comes from the template's last main mark, not from this one: with marks
                // sized 20 and 40, every tile group gets 40.
                var fontSize = Singleton.FullTemplates[tuple.Item2].Where(o => o.IsMainTile).Last().Size;
                SelectedModel.IsTileVisible = true;
                isTemplating = true;
                TileIndex = SelectedModel.TileIndex;
                await CreateTiling(new Tuple<ImageInfo, int>(tuple.Item1, TileIndex));
                // The group just created is taken to be the highest TileGroup on the photo, and
                // every model in it, the main mark included, gets fontSize.
                var tileGroup = SelectedPhoto.Models.Select(o => o.TileGroup).Max();
                for (int i = 0; i < SelectedPhoto.Models.Count; i++)
                {
                    if (SelectedPhoto.Models[i].TileGroup == tileGroup)
                    {
                        SelectedPhoto.Models[i].Size = fontSize;
                    }
                }
                isTemplating = false;
            }
        }

        await Task.Delay(300);
        isTemplating = false;

        // Widths and the default scale for the image are recomputed once, after every mark is on
        // the photo.
        await SetWidthForPhotos();
        await ChangeSizeForDefault(tuple.Item1);

        // Untiled marks hidden when they were added become visible here.
        for (int i = 0; i < SelectedPhoto.Models.Count; i++)
        {
            if (SelectedPhoto.Models[i].TileGroup < 1)
            {
                SelectedPhoto.Models[i].IsTileVisible = true;
            }
        }

        foreach (var item1 in SelectedPhoto.Models)
        {
            // Each mark's font is replaced by the entry of the same name in Fonts; when none
            // matches, the mark keeps its own font.
            item1.Font = Fonts.FirstOrDefault(o => o.Name == item1.Font.Name) ?? item1.Font;
        }
        // The last added mark's TileIndex becomes the tiling mode that UpdateTiling uses after an
        // 800 ms wait.
        TileIndex = SelectedModel.TileIndex;
        await Task.Delay(800);
        await UpdateTiling(tuple.Item1.Width, tuple.Item1.Height, TileIndex);
    }

    /// <summary>
    /// Same flow as SetStartTemplate over Singleton.FullSavedTemplates. It differs in setting the
    /// flag for each mark, restoring spacing, and sizing tiles from the mark itself.
    /// </summary>
    [RelayCommand]
    private async Task SetSavedTemplate(Tuple<ImageInfo, int> tuple)
    {
        IsSavedPopupOpen = false;
        IsTemplatePopupOpen = false;
        PopupOpacity = 0.0f;
        isTemplating = true;

        var item = new List<ItemModel>(Singleton.FullSavedTemplates[tuple.Item2].Where(o => o.IsMainTile));
        // The marks are clones of the template's items, as in the image editor, so the template stays as it was saved.
        item = item.Select(o => ItemModel.CopyFast(o, "")).ToList();

        foreach (var o in item)
        {
            // CreateTiling clears the flag after a tiled mark; the marks added after it keep it set, so SaveSize
            // does not take their borders from the positions they had on the template's card.
            isTemplating = true;
            // A tiled mark brings back its spacing, read before the mark is selected: laying it out then gives it the editor's.
            if (o.TileGroup > 0) SpaceSize = (float)o.SpaceSize;
            SelectedPhoto.Models.Add(o);
            SelectedModel = SelectedPhoto.Models.Last();
            SelectedModel.Color = new Avalonia.Media.Color(255, SelectedModel.Color.R, SelectedModel.Color.G, SelectedModel.Color.B);
            SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
            IsText = true;
            IsPhoto = false;
            IsColor = false;
            IsSaved = false;
            MainVisibility = true;
            TemplateVisibility = false;
            IsShadowColor = false;
            TileIndex = -1;
            SelectedModel.IsTileVisible = false;
            await Task.Delay(300);
            if (SelectedModel.TileGroup > 0)
            {
                // The tiles keep the tiled mark's own size, not the size of the template's last mark.
                var fontSize = SelectedModel.Size;
                SelectedModel.IsTileVisible = true;
                isTemplating = true;
                TileIndex = SelectedModel.TileIndex;
                await CreateTiling(new Tuple<ImageInfo, int>(tuple.Item1, TileIndex));
                var tileGroup = SelectedPhoto.Models.Select(o => o.TileGroup).Max();
                for (int i = 0; i < SelectedPhoto.Models.Count; i++)
                {
                    if (SelectedPhoto.Models[i].TileGroup == tileGroup)
                    {
                        SelectedPhoto.Models[i].Size = fontSize;
                    }
                }
                isTemplating = false;
            }
        }

        await Task.Delay(300);
        isTemplating = false;

        await SetWidthForPhotos();
        await ChangeSizeForDefault(tuple.Item1);

        for (int i = 0; i < SelectedPhoto.Models.Count; i++)
        {
            if (SelectedPhoto.Models[i].TileGroup < 1)
            {
                SelectedPhoto.Models[i].IsTileVisible = true;
            }
        }

        foreach (var item1 in SelectedPhoto.Models)
        {
            item1.Font = Fonts.FirstOrDefault(o => o.Name == item1.Font.Name) ?? item1.Font;
        }
        TileIndex = SelectedModel.TileIndex;
        await Task.Delay(800);
        await UpdateTiling(tuple.Item1.Width, tuple.Item1.Height, TileIndex);
    }

    /// <summary>
    /// Closes every side panel and returns the editor to its main view.
    /// </summary>
    [RelayCommand]
    private async Task UpdateAfterTemplate()
    {
        IsText = false;
        IsPhoto = false;
        IsColor = false;
        IsSaved = false;
        IsShadowColor = false;
        MainVisibility = true;
        TemplateVisibility = false;
    }

    [RelayCommand]
    private async Task OpenTemplates()
    {
        // The fade direction follows the current opacity, not the new flag value.
        IsTemplatePopupOpen = !IsTemplatePopupOpen;
        AnimateOpacity();
    }

    [RelayCommand]
    private async Task OpenSavedTemplates()
    {
        IsSavedPopupOpen = !IsSavedPopupOpen;
        AnimateOpacity();
    }



    /// <summary>
    /// Callers do not await this fade. It steps by 0.05 with a 1 ms delay per step, so going from 0
    /// to 0.65 takes about 13 steps, and the end value is then set exactly.
    /// </summary>
    private async void AnimateOpacity()
    {
        if (PopupOpacity > 0)
        {
            while (PopupOpacity > 0)
            {
                PopupOpacity -= 0.05f;
                await Task.Delay(1);
            }
            // Float steps can leave the value slightly below zero, so it is pinned to 0.
            PopupOpacity = 0;
        }
        else
        {
            while (PopupOpacity < 0.65f)
            {
                PopupOpacity += 0.05f;
                await Task.Delay(1);
            }
            PopupOpacity = 0.65f;
        }
    }

    [RelayCommand]
    private async Task OpenEditPopup()
    {
        // Image marks get no edit popup, and the flag is left unchanged.
        if (SelectedModel.IsImage)
            return;
        IsEditOpen = !IsEditOpen;
        AnimateOpacity();
    }

    [RelayCommand]
    private async Task RemoveTiling()
    {
        // Every item in the selected mark's group except the main tile is removed.
        var tileIndex = SelectedModel.TileGroup;
        var items = SelectedPhoto.Models.Where(o => o.TileGroup == tileIndex & !o.IsMainTile).ToList();

        SelectedModel = null;
        IsText = false;
        IsPhoto = false;
        isTiling = false;
        IsColor = false;
        IsShadowColor = false;
        foreach (var item in items)
        {
            SelectedPhoto.Models.Remove(item);
        }

        // The item left in the group is its main tile, which becomes the selection.
        SelectedModel = SelectedPhoto.Models.FirstOrDefault(o => o.TileGroup == tileIndex);
        // -1 marks the remaining item as untiled. Position and borders go back to zero.
        // Zero is the picture's top-left corner, from which the borders count, not the pane's.
        SelectedModel.TileGroup = -1;
        SelectedModel.TileId = -1;
        SelectedModel.TileIndex = 0;
        SelectedModel.XBorder = 0;
        SelectedModel.YBorder = 0;
        // Position returns to the picture's origin, matching the zeroed borders.
        SelectedModel.XPos = _imageInfo.XPos;
        SelectedModel.YPos = _imageInfo.YPos;
        TileIndex = 0;

        // The text or photo panel reopens, depending on the kind of mark left.
        if (SelectedModel.IsText)
        {
            IsText = true;
        }
        else
        {
            IsPhoto = true;
        }
    }

    [RelayCommand]
    private async Task AddC()
    {
        // Each call adds the prefix again: two calls turn "Name" into "© © Name".
        SelectedModel.Text = "© " + SelectedModel.Text;
    }

    [RelayCommand]
    private async Task OpenShadowColor()
    {
        IsPhoto = false;
        IsText = false;
        IsColor = false;
        IsSaved = false;
        IsShadowColor = true;
    }

    [RelayCommand]
    private async Task MoveX(int x)
    {
        if (SelectedModel != null)
        {
            // A null selection is ignored, and x is added to the position as given.
            SelectedModel.XPos += x;
        }
    }

    [RelayCommand]
    private async Task MoveY(int y)
    {
        // Same as MoveX, on the vertical axis.
        if (SelectedModel != null)
        {
            SelectedModel.YPos += y;
        }
    }

    [RelayCommand]
    private async Task ItemTextChanged()
    {
        // Deleting a mark clears the selection, and the emptied text box raises this change.
        if (SelectedModel == null)
            return;
        // The tiling mode passed is 2 for a diagonal pattern and 1 otherwise.
        if (SelectedModel.IsDiagonal)
        {
            // The frame's own width and height are passed, so the tiles cover the whole picture.
            await UpdateTiling(_imageInfo.Width, _imageInfo.Height, 2);
        }
        else
        {
            await UpdateTiling(_imageInfo.Width, _imageInfo.Height, 1);
        }
    }

    [RelayCommand]
    private async Task FilterFiles(string text)
    {
        // Only the part after the last "/" is searched, with case-sensitive Contains:
        // "a/b/photo.png" matches "photo" but not "Photo".
        LeftFilePaths = new ObservableCollection<TPhoto>(FilePaths.Where(o => o.FilePath.Split("/").Last().Contains(text)));
    }

    /// <summary>
    /// Copies the main mark's font onto its group's tiles, then lays them out again. Nothing
    /// happens while a template is loading, and any exception ends the command without reaching the
    /// caller.
    /// </summary>
    [RelayCommand]
    private async Task SetFontForTilingNew()
    {
        try
        {
            if (isTemplating)
                return;
            var model = SelectedModel;
            var width = _imageInfo.Width;
            var height = _imageInfo.Height;
            var isDiagonal = SelectedModel.IsDiagonal;
            // The value is also passed as the tiling mode, 2 for diagonal and 1 otherwise.
            int xmod = (isDiagonal) ? 2 : 1;

            // Only a tiled mark has tiles to update; for an untiled mark the method does nothing.
            if (model.TileGroup > 0)
            {
                var items = SelectedPhoto.Models.Where(o => o.TileGroup == model.TileGroup && !o.IsMainTile).ToList();

                // Tiles whose TileIndex is 0 keep their font.
                foreach (var item in items.ToList().Where(o => o.TileIndex != 0).ToList())
                {
                    // Each tile gets its own new TFont built from the main mark's three font
                    // fields, rather than the main mark's font object.
                    item.Font = new TFont() { EmptyPath = model.Font.EmptyPath, Name = model.Font.Name, Path = model.Font.Path };
                    item.FontFamily = model.FontFamily;
                }

                // Tiles are rebuilt first, then ChangeSize rescales the marks for the frame.
                await UpdateTiling(width, height, xmod);
                await ChangeSize(_imageInfo);
            }
        }
        catch { }
    }
}
