/*
 * Lays out watermark templates and keeps tiled watermark copies consistent for the image view
 * model. SetTemplates loads template lists from Singleton into the bound collections, resolving
 * fonts and building tiles on a fixed 175×100 preview box, and ChangeSizeForTemplates then places
 * each item inside that box. When a property of an ItemModel changes, SelectedModelPropertyChanged
 * copies it to the other items of the same TileGroup and may request a tiling pass. That pass is
 * throttled through ScheduleTiling and re-runs UpdateTiling and ChangeSize against the shared
 * _imageInfo. The tiling handlers return early while isTemplating or isCreatingTiling is set, and
 * some also while IsFontChanged is set. The commands at the end choose the editing panel by
 * setting IsText, IsPhoto, IsColor, IsShadowColor and IsSaved.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using SixLabors.ImageSharp;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using SkiaSharp;

namespace WatermarkDesktop.ViewModels;

public partial class ImageWatermarkViewModel : ViewModelBase
{
    /// <summary>
    /// Recomputes XPos and YPos for every item in Templates, SavedTemplates and StartTemplates
    /// against a 175×100 box offset by imageInfo's XPos and YPos. XBorder and YBorder are fractions
    /// of the box size, not pixels: a Left item with XBorder 0.1 gets XPos + 17.5, and a Right item
    /// of Width 40 with XBorder 0.1 gets XPos + 175 − 17.5 − 40 = XPos + 117.5.
    /// </summary>
    private async Task ChangeSizeForTemplates()
    {
        // Same 175×100 size that SetTemplates passes to CreateTiling, so positions and tiles are
        // computed for one preview size.
        ImageInfo imageInfo = new ImageInfo()
        {
            Height = 100, Width = 175
        };
        for (int i = 0; i < Templates.Count(); i++)
        {
            for (int j = 0; j < Templates[i].Count(); j++)
            {
                var item = Templates[i][j];
                if (item.HAlignment == HorizontalWatermarkAlignment.Left) {
                    // Left alignment: the gap from the left edge is XBorder times the box width.
                    item.XPos = imageInfo.XPos + item.XBorder * imageInfo.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center) {
                    // Centre alignment ignores XBorder; for an item of Width 50 this gives 87.5 −
                    // 25 = 62.5.
                    item.XPos = imageInfo.XPos + (imageInfo.Width / 2 - item.Width / 2);
                }
                else {
                    // Right alignment: the right-hand gap is XBorder times the box width, and the
                    // item's own Width is subtracted so its right side lands on that gap.
                    item.XPos = imageInfo.XPos + imageInfo.Width - item.XBorder * imageInfo.Width - item.Width;
                }
                if (item.VAlignment == VerticalWatermarkAlignment.Top) {
                    item.YPos = imageInfo.YPos + item.YBorder * imageInfo.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center) {
                    // Centre alignment ignores YBorder; for an item of Height 20 this gives 50 −
                    // 10 = 40.
                    item.YPos = imageInfo.YPos + (imageInfo.Height / 2 - item.Height / 2);
                }
                else {
                    // Bottom alignment: the gap below is YBorder times the box height, and the
                    // item's Size is subtracted from it.
                    item.YPos = imageInfo.YPos + imageInfo.Height - item.YBorder * imageInfo.Height - item.Size;
                }
            }
        }
        // Same placement rules, applied to the saved templates.
        for (int i = 0; i < SavedTemplates.Count(); i++)
        {
            for (int j = 0; j < SavedTemplates[i].Count(); j++)
            {
                var item = SavedTemplates[i][j];
                if (item.HAlignment == HorizontalWatermarkAlignment.Left) {
                    item.XPos = imageInfo.XPos + item.XBorder * imageInfo.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center) {
                    item.XPos = imageInfo.XPos + (imageInfo.Width / 2 - item.Width / 2);
                }
                else {
                    item.XPos = imageInfo.XPos + imageInfo.Width - item.XBorder * imageInfo.Width - item.Width;
                }
                if (item.VAlignment == VerticalWatermarkAlignment.Top) {
                    item.YPos = imageInfo.YPos + item.YBorder * imageInfo.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center) {
                    item.YPos = imageInfo.YPos + (imageInfo.Height / 2 - item.Height / 2);
                }
                else {
                    item.YPos = imageInfo.YPos + imageInfo.Height - item.YBorder * imageInfo.Height - item.Size;
                }
            }
        }
        // Same placement rules, applied to the start templates.
        for (int i = 0; i < StartTemplates.Count(); i++)
        {
            for (int j = 0; j < StartTemplates[i].Count(); j++)
            {
                var item = StartTemplates[i][j];
                if (item.HAlignment == HorizontalWatermarkAlignment.Left) {
                    item.XPos = imageInfo.XPos + item.XBorder * imageInfo.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center) {
                    item.XPos = imageInfo.XPos + (imageInfo.Width / 2 - item.Width / 2);
                }
                else {
                    item.XPos = imageInfo.XPos + imageInfo.Width - item.XBorder * imageInfo.Width - item.Width;
                }
                if (item.VAlignment == VerticalWatermarkAlignment.Top) {
                    item.YPos = imageInfo.YPos + item.YBorder * imageInfo.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center) {
                    item.YPos = imageInfo.YPos + (imageInfo.Height / 2 - item.Height / 2);
                }
                else {
                    item.YPos = imageInfo.YPos + imageInfo.Height - item.YBorder * imageInfo.Height - item.Size;
                }
            }
        }
    }

    private async Task SetWidthForPhotos()
    {
    }

    /// <summary>
    /// Fills the bound template collections from Singleton. Each list first gets
    /// SetFontFamilyForTemplate on every item, then CreateTiling for every main tile of a tile
    /// group. CombinedTemplates go into Templates, Singleton.Templates into StartTemplates and
    /// SavedTemplates into SavedTemplates. The three Full* lists are prepared in the same way but
    /// added to no collection here. Positions are recomputed last, and the saved-state flags are
    /// set from the result.
    /// </summary>
    private async void SetTemplates()
    {
        // Rebuilds the outer Singleton lists as new lists holding the same inner item lists, so
        // the item objects themselves stay shared.
        Singleton.Templates=new List<List<ItemModel>>(Singleton.Templates);
        Singleton.CombinedTemplates=new List<List<ItemModel>>(Singleton.CombinedTemplates);
        for (int i = 0; i < Singleton.CombinedTemplates.Count; ++i) {
            for(int j = 0; j < Singleton.CombinedTemplates[i].Count;++j)
                SetFontFamilyForTemplate(Singleton.CombinedTemplates[i][j]);
        }
        // Only items with TileGroup > 0 that are the main tile start tiling; their TileIndex and
        // the 175×100 preview size are passed along.
        for (int i = 0; i < Singleton.CombinedTemplates.Count; ++i)
        {
            for (int j = 0; j < Singleton.CombinedTemplates[i].Count; ++j)
            {
                if(Singleton.CombinedTemplates[i][j].TileGroup>0 && Singleton.CombinedTemplates[i][j].IsMainTile)
                    CreateTiling(Singleton.CombinedTemplates[i], Singleton.CombinedTemplates[i][j].TileIndex,175,100);
            }
        }
        // Inner lists are added by reference, so edits to items in Templates also show in
        // Singleton.CombinedTemplates.
        foreach (var template in Singleton.CombinedTemplates)
        {
            Templates.Add(template);
        }
        for (int i = 0; i < Singleton.Templates.Count; ++i) {
            for(int j = 0; j < Singleton.Templates[i].Count;++j)
                SetFontFamilyForTemplate(Singleton.Templates[i][j]);
        }
        for (int i = 0; i < Singleton.Templates.Count; ++i)
        {
            for (int j = 0; j < Singleton.Templates[i].Count; ++j)
            {
                if(Singleton.Templates[i][j].TileGroup>0 && Singleton.Templates[i][j].IsMainTile)
                    CreateTiling(Singleton.Templates[i], Singleton.Templates[i][j].TileIndex,175,100);
            }
        }
        foreach (var template in Singleton.Templates)
        {
            StartTemplates.Add(template);
        }
        for (int i = 0; i < Singleton.SavedTemplates.Count; ++i) {
            for(int j = 0; j < Singleton.SavedTemplates[i].Count;++j)
                SetFontFamilyForTemplate(Singleton.SavedTemplates[i][j]);
        }
        for (int i = 0; i < Singleton.SavedTemplates.Count; ++i)
        {
            for (int j = 0; j < Singleton.SavedTemplates[i].Count; ++j)
            {
                if(Singleton.SavedTemplates[i][j].TileGroup>0 && Singleton.SavedTemplates[i][j].IsMainTile)
                    CreateTiling(Singleton.SavedTemplates[i], Singleton.SavedTemplates[i][j].TileIndex,175,100);
            }
        }
        
        // The Full* lists get the same font and tiling passes as the lists above.
        for (int i = 0; i < Singleton.FullTemplates.Count; ++i) {
            for(int j = 0; j < Singleton.FullTemplates[i].Count;++j)
                SetFontFamilyForTemplate(Singleton.FullTemplates[i][j]);
        }
        for (int i = 0; i < Singleton.FullTemplates.Count; ++i)
        {
            for (int j = 0; j < Singleton.FullTemplates[i].Count; ++j)
            {
                if(Singleton.FullTemplates[i][j].TileGroup>0 && Singleton.FullTemplates[i][j].IsMainTile)
                    CreateTiling(Singleton.FullTemplates[i], Singleton.FullTemplates[i][j].TileIndex,175,100);
            }
        }
        
        for (int i = 0; i < Singleton.FullCombinedTemplates.Count; ++i) {
            for(int j = 0; j < Singleton.FullCombinedTemplates[i].Count;++j)
                SetFontFamilyForTemplate(Singleton.FullCombinedTemplates[i][j]);
        }
        for (int i = 0; i < Singleton.FullCombinedTemplates.Count; ++i)
        {
            for (int j = 0; j < Singleton.FullCombinedTemplates[i].Count; ++j)
            {
                if(Singleton.FullCombinedTemplates[i][j].TileGroup>0 && Singleton.FullCombinedTemplates[i][j].IsMainTile)
                    CreateTiling(Singleton.FullCombinedTemplates[i], Singleton.FullCombinedTemplates[i][j].TileIndex,175,100);
            }
        }
        
        for (int i = 0; i < Singleton.FullSavedTemplates.Count; ++i) {
            for(int j = 0; j < Singleton.FullSavedTemplates[i].Count;++j)
                SetFontFamilyForTemplate(Singleton.FullSavedTemplates[i][j]);
        }
        for (int i = 0; i < Singleton.FullSavedTemplates.Count; ++i)
        {
            for (int j = 0; j < Singleton.FullSavedTemplates[i].Count; ++j)
            {
                if(Singleton.FullSavedTemplates[i][j].TileGroup>0 && Singleton.FullSavedTemplates[i][j].IsMainTile)
                    CreateTiling(Singleton.FullSavedTemplates[i], Singleton.FullSavedTemplates[i][j].TileIndex,175,100);
            }
        }

        foreach (var template in Singleton.SavedTemplates)
        {
            SavedTemplates.Add(template);
        }
        // Runs after all three collections are filled because it reads them. It is not awaited,
        // but its body contains no await, so it completes before the HasSaved check.
        ChangeSizeForTemplates();
        // HasSaved and HasNoSaved are always set as opposites.
        if(SavedTemplates.Count > 0)
        {
            HasSaved = true;
            HasNoSaved = false;
        }
        else
        {
            HasSaved = false;
            HasNoSaved = true;
        }
    }

    /// <summary>
    /// Marks a pass as wanted and starts the loop only when none is running. Calls made while the
    /// loop runs just set the flag, so a burst of edits collapses into one more pass.
    /// </summary>
    private void ScheduleTiling()
    {
        _tilingPending = true;
        if (!_tilingRunning)
            RunTilingThrottledAsync();
    }

    /// <summary>
    /// Repeats tiling passes while _tilingPending is set. _tilingRunning is cleared in finally, so
    /// a pass that throws does not stop later ScheduleTiling calls from starting a new loop.
    /// </summary>
    private async Task RunTilingThrottledAsync()
    {
        _tilingRunning = true;
        try
        {
            while (_tilingPending)
            {
                // A photo being shown waits for its picture to be stored, which the pass reads.
                while (ChangingImage) await Task.Delay(TilingThrottleMs);
                // Cleared before the pass, not after, so a request arriving during
                // RunTilingCoreAsync sets the flag again and causes one more iteration.
                _tilingPending = false;
                await RunTilingCoreAsync();
                // The pause after each pass caps how often tiling runs while edits keep arriving.
                await Task.Delay(TilingThrottleMs);
            }
        }
        finally { _tilingRunning = false; }
    }

    /// <summary>
    /// One tiling pass for the selected item's group. It rebuilds the tiles for the current image
    /// size, then, if the text changed, pushes the main item's text to the visible non-main tiles
    /// of that group. Any exception ends the pass quietly.
    /// </summary>
    private async Task RunTilingCoreAsync()
    {
        if (isTemplating || isCreatingTiling || IsFontChanged) return;
        // Only a selected item that belongs to a tile group triggers a pass.
        if (SelectedModel == null || SelectedModel.TileGroup <= 0) return;

        try
        {
            double width = _imageInfo.Width, height = _imageInfo.Height;
            // The layout index is 2 for diagonal tiling and 1 otherwise; the same mapping is used
            // by every caller of UpdateTiling in this file.
            int index = SelectedModel.IsDiagonal ? 2 : 1;
            await SetWidthForPhotos();
            await UpdateTiling(width, height, index); await ChangeSize(_imageInfo);

            // _textDirty is set by SelectedModelPropertyChanged on Text changes and cleared here,
            // so text is copied once per batch of edits.
            if (_textDirty)
            {
                _textDirty = false;
                var text = SelectedModel.Text;
                var group = SelectedModel.TileGroup;
                foreach (var item in SelectedPhoto.Models)
                {
                    if (item.TileGroup == group && !item.IsMainTile && item.IsTileVisible)
                    {
                        // When a tile already holds the same text, NotifyTextChanged is called
                        // instead of assigning it again, so every visible tile still gets a text
                        // notification after the rebuild.
                        if (item.Text != text)
                            item.Text = text;
                        else
                            item.NotifyTextChanged();
                    }
                }
            }
        }
        catch { }
    }
    
    /// <summary>
    /// Handles a property change on an ItemModel, the sender. For a tiled item it copies the
    /// changed property to every other item of the same TileGroup in SelectedPhoto.Models. It
    /// schedules a tiling pass for Text, Height, Width or Rotation; other property names are only
    /// copied. A Size change also calls SetWidthForPhotos, tiled or not. Exceptions are caught
    /// because an async void handler would otherwise raise them outside any caller.
    /// </summary>
    private async void SelectedModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Tiling twins: mirror relevant properties to sibling ItemModels.
        try {
            // Ignores changes made while templates are applied, tiles are created or fonts are
            // being switched.
            if (isTemplating || isCreatingTiling || IsFontChanged) return;

            var model = (ItemModel) sender!;
            if(model.TileGroup>0)
            {
                string prop = e.PropertyName!;
                foreach (var item in SelectedPhoto.Models)
                {
                    // The sender itself is skipped; every other member of its group receives the
                    // value.
                    if (item.TileGroup == model.TileGroup && item != model)
                        CopyChangedProperty(item, model, prop);
                }

                if (e.PropertyName == nameof(ItemModel.Text))
                {
                    if (IsFontChanged) return;
                    // Marks the text for copying to tiles in the next pass, which also rebuilds
                    // tiles because the text size may change.
                    _textDirty = true;
                    ScheduleTiling();
                }
                else if (new List<string>{nameof(ItemModel.Height), nameof(ItemModel.Width), nameof(ItemModel.Rotation)}.Contains(e.PropertyName))
                {
                    if (IsFontChanged) return;
                    ScheduleTiling();
                }
            }

            if (new List<string>() { nameof(ItemModel.Size)}.Contains(e.PropertyName))
            {
                await SetWidthForPhotos();
            }
        }
        catch {  }
    }

    /// <summary>
    /// Copies only the one property named by prop from model to item. Names not listed, such as
    /// XPos, TileGroup or IsMainTile, fall through the switch, so positions and group roles are
    /// never copied between tiles.
    /// </summary>
    private static void CopyChangedProperty(ItemModel item, ItemModel model, string prop)
    {
        switch (prop)
        {
            case nameof(ItemModel.Text): item.Text = model.Text; break;
            case nameof(ItemModel.Size): item.Size = model.Size; break;
            case nameof(ItemModel.Width): item.Width = model.Width; break;
            case nameof(ItemModel.Height): item.Height = model.Height; break;
            case nameof(ItemModel.Color): item.Color = model.Color; break;
            case nameof(ItemModel.Transparency): item.Transparency = model.Transparency; break;
            // A null Font or SelectedGradient on the source leaves the target's current value in
            // place.
            case nameof(ItemModel.Font): if (model.Font != null) item.Font = model.Font; break;
            case nameof(ItemModel.FontFamily): item.FontFamily = model.FontFamily; break;
            case nameof(ItemModel.HAlignment): item.HAlignment = model.HAlignment; break;
            case nameof(ItemModel.VAlignment): item.VAlignment = model.VAlignment; break;
            case nameof(ItemModel.ImagePath): item.ImagePath = model.ImagePath; break;
            case nameof(ItemModel.IsBold): item.IsBold = model.IsBold; break;
            case nameof(ItemModel.IsItalic): item.IsItalic = model.IsItalic; break;
            case nameof(ItemModel.IsUnderline): item.IsUnderline = model.IsUnderline; break;
            case nameof(ItemModel.IsText): item.IsText = model.IsText; break;
            case nameof(ItemModel.IsImage): item.IsImage = model.IsImage; break;
            case nameof(ItemModel.IsGradientSelected): item.IsGradientSelected = model.IsGradientSelected; break;
            case nameof(ItemModel.SelectedGradient): if (model.SelectedGradient != null) item.SelectedGradient = model.SelectedGradient; break;
            case nameof(ItemModel.Rotation): item.Rotation = model.Rotation; break;
            case nameof(ItemModel.BlurRadius): item.BlurRadius = model.BlurRadius; break;
            case nameof(ItemModel.ShadowColor): item.ShadowColor = model.ShadowColor; break;
            case nameof(ItemModel.ShadowOpacity): item.ShadowOpacity = model.ShadowOpacity; break;
        }
    }

    /// <summary>
    /// Applies the selected item's font to its whole tile group. Main tiles get the font first;
    /// then all tiles are hidden and tiling is rebuilt twice. After that, only the tiles that were
    /// visible before are shown again, and finally the non-main tiles receive the font.
    /// </summary>
    [RelayCommand]
    private async Task SetFontForTiling()
    {
        try {
            if (isTemplating || isCreatingTiling) return;
            var model = SelectedModel!;
            var width = _imageInfo.Width;
            var height = _imageInfo.Height;
            var index = SelectedModel!.IsDiagonal ? 2 : 1;
            if(model.TileGroup>0)
            {
                // Includes the main tile and its copies, since both match on TileGroup.
                List<ItemModel> tilings = SelectedPhoto.Models.Where(o => o.TileGroup == model.TileGroup).ToList();
                // Records which tiles were visible, keyed by hash code, because every tile is
                // hidden during the rebuild.
                var hashIds = tilings.Where(o=>o.IsTileVisible).Select(o=>o.GetHashCode()).ToHashSet();
                var mainTile = tilings.Where(o=>o.IsMainTile);
                foreach(var tile in mainTile) 
                {  
                    // Each tile gets its own TFont holding the same values, so tiles do not share
                    // the selected item's TFont object.
                    tile.Font = new TFont
                    {
                        EmptyPath = model.Font.EmptyPath,
                        Name = model.Font.Name,
                        Path = model.Font.Path
                    };
                    tile.FontFamily = model.FontFamily;
                }

                // Tiles stay hidden while the layout is rebuilt with the new font.
                tilings.ForEach(o=>o.IsTileVisible=false);
                await SetWidthForPhotos();
                await UpdateTiling(width, height,index); await ChangeSize(_imageInfo);
                await SetWidthForPhotos();
                await UpdateTiling(width, height,index); await ChangeSize(_imageInfo);
                // Only tiles whose hash code was recorded as visible are shown again; tiles that
                // were hidden stay hidden.
                tilings.ForEach(o => { if (hashIds.Contains(o.GetHashCode()))o.IsTileVisible=true; });
                // Non-main tiles receive the font only after the rebuild has finished.
                foreach(var tile in tilings.Where(o=>!o.IsMainTile)) 
                {  
                    tile.Font = new TFont
                    {
                        EmptyPath = model.Font.EmptyPath,
                        Name = model.Font.Name,
                        Path = model.Font.Path
                    };
                    tile.FontFamily = model.FontFamily;
                }
            }
        } catch { }
    }
    
    /// <summary>
    /// Lighter variant of SetFontForTiling: it sets the font only on the non-main tiles of the
    /// group and rebuilds tiling once, without hiding tiles or changing the main tile.
    /// </summary>
    [RelayCommand]
    private async Task SetFontForTilingNew()
    {
        try {
            if (isTemplating || isCreatingTiling) return;
            var model = SelectedModel!;
            var width = _imageInfo.Width;
            var height = _imageInfo.Height;
            var index = model.IsDiagonal ? 2 : 1;
            if(model.TileGroup>0)
            {
                // Keeps items that are not main tiles and belong to the selected item's group.
                List<ItemModel> tilings = SelectedPhoto.Models.Where(o => !o.IsMainTile).ToList().Where(o => o.TileGroup == model.TileGroup).ToList();
                foreach(var tile in tilings) 
                {  
                    tile.Font = new TFont
                    {
                        EmptyPath = model.Font.EmptyPath,
                        Name = model.Font.Name,
                        Path = model.Font.Path
                    };
                    tile.FontFamily = model.FontFamily;
                }
                await UpdateTiling(width, height,index); await ChangeSize(_imageInfo);
            }
        } catch { }
    }
    
    /// <summary>
    /// Rebuilds tiling when SpaceSize changes. It has no IsFontChanged check. With no selected
    /// item, the dereference throws and the catch ends the handler.
    /// </summary>
    private async void SpaceSizePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        try {
            if (isTemplating) return;
            if (isCreatingTiling) return;
            if (e.PropertyName != nameof(SpaceSize)) return;
            var width = _imageInfo.Width;
            var height = _imageInfo.Height;
            var index = SelectedModel!.IsDiagonal ? 2 : 1;
            await UpdateTiling(width, height,index); await ChangeSize(_imageInfo);
        } catch { }
    }

    /// <summary>
    /// Builds the font lists from the subfolders of AppPaths.FontsDirectory, sorted
    /// case-insensitively by folder name. Each folder is expected to hold Regular.otf. The folder
    /// name becomes the display name, and the family name read from the file forms the resource
    /// path fragment after '#'. Fonts that contain Cyrillic glyphs are also added to CyryllicFonts.
    /// A folder that fails at any step is skipped, and the remaining folders still load.
    /// </summary>
    private async void SetFonts()
    {
        if (!Directory.Exists(AppPaths.FontsDirectory))
            return;

        foreach (var dir in Directory.GetDirectories(AppPaths.FontsDirectory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var fileName = Path.GetFileName(dir);
                var fontfile = AppPaths.FontFile(fileName + "/Regular.otf");
                var fontPath = FontNames.FromFile(fontfile);
                var path = "avares://WatermarkDesktop/Assets/Fonts/" + fileName + "/Regular.otf#" + fontPath;
                var emptyPath = "avares://WatermarkDesktop/Assets/Fonts/" + fileName + "";
                var fontFamily = new FontFamily(path);
                var font = new TFont { Name = fileName, Path = fontFamily, EmptyPath = emptyPath };
                Fonts.Add(font);
                var supportsCyrillic = SupportsCyrillic(fontfile);
                if(supportsCyrillic)
                    CyryllicFonts.Add(font);
                // ActualFonts is replaced with a fresh copy of Fonts after each font, so the bound
                // list grows as loading proceeds.
                ActualFonts = new ObservableCollection<TFont>(Fonts);
            }
            catch
            {
                // ignore font loading errors to keep app usable
            }
        }
    }

    /// <summary>
    /// Returns true if the font file has a glyph for at least one of the test letters. A missing
    /// file, a null typeface or any exception gives false.
    /// </summary>
    bool SupportsCyrillic(string fontPath)
    {
        if (!System.IO.File.Exists(fontPath))
            return false;

        try
        {
            // The typeface is disposed when the method returns.
            using var tf = SKTypeface.FromFile(fontPath);
            if (tf == null) return false;

            // Test a few Cyrillic characters
            string test = "АБВГҐДЕЄЖЗИЙІЇКЛМНОПРСТУФХЦЧШЩЬЮЯабвгґдеєжзийіїклмнопрстуфхцчшщьюя";
            // Any means a single matching glyph is enough for the font to count.
            return test.Any(ch => tf.ContainsGlyph(ch));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Inserts a space before every ASCII capital except one at the start, so "MyFontName" becomes
    /// "My Font Name". Runs of capitals are split letter by letter, so "ABC" becomes "A B C".
    /// </summary>
    private string AddSpaceBeforeUpperCase(string input)
    {
        return Regex.Replace(input, "(?<!^)([A-Z])", " $1");
    }

    /// <summary>
    /// Deletes the selected watermark; a tiled watermark is deleted together with every item of its
    /// group. Afterwards it clears the selection and closes all editing panels.
    /// </summary>
    [RelayCommand]
    private async Task RemoveWatermark()
    {
        var index = SelectedModel!.TileGroup;
        if(index>0)
            foreach (var template in SelectedPhoto.Models.Where(o => o.TileGroup == index).ToList())
            {
                SelectedPhoto.Models.Remove(template);
            }
        else
        {
            SelectedPhoto.Models.Remove(SelectedModel);
        }
        // Selection is cleared last, because the removal above reads SelectedModel.
        SelectedModel = null;
        IsText = false;
        IsPhoto = false;
        IsColor = false;
        IsShadowColor = false;
        IsSaved = false;
    }

    /// <summary>
    /// Flips IsBold on the selected item.
    /// </summary>
    [RelayCommand]
    private async Task MakeBold()
    {
        SelectedModel!.IsBold = !SelectedModel!.IsBold;
    }
    /// <summary>
    /// Flips IsItalic on the selected item.
    /// </summary>
    [RelayCommand]
    private async Task MakeItalic()
    {
        SelectedModel!.IsItalic = !SelectedModel!.IsItalic;
    }
    /// <summary>
    /// Flips IsUnderline on the selected item.
    /// </summary>
    [RelayCommand]
    private async Task MakeUnderline()
    {
        SelectedModel!.IsUnderline = !SelectedModel!.IsUnderline;
    }

    /// <summary>
    /// Deselects every item in the photo; no items are removed from Models.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSelectedModels()
    {
        foreach (var model in SelectedPhoto.Models)
        {
            model.IsSelected = false;
            model.IsSelectedForAll = false;
        }
    }

    /// <summary>
    /// Selects the item the user clicked. For a tiled model, the first main tile of its group is
    /// selected instead, so clicking any copy edits the main tile; otherwise the item with the same
    /// Id is chosen. All items are deselected along the way. If nothing matches, SelectedModel
    /// becomes null and no panel opens. Otherwise the text or photo panel opens according to
    /// IsImage.
    /// </summary>
    [RelayCommand]
    private async Task SetSelectedModel(ItemModel model)
    {
        try {
            ItemModel? selected = null;
            foreach (var o in SelectedPhoto.Models)
            {
                o.IsSelected = false;
                o.IsSelectedForAll = false;
                if (selected == null)
                {
                    if (model.TileGroup > 0 && (o.TileGroup == model.TileGroup) && o.IsMainTile)
                        selected = o;
                    else if (model.TileGroup <= 0 && (o.Id == model.Id))
                        selected = o;
                }
            }
            SelectedModel = selected;
            if (SelectedModel == null) return;
            // Without a gradient object, the gradient option is switched off.
            if (SelectedModel.SelectedGradient == null)
                SelectedModel.IsGradientSelected = false;
            SelectedModel.IsTileVisible = true;
            // Image items get IsSelected false but IsSelectedForAll true.
            SelectedModel.IsSelected = !SelectedModel.IsImage;
            SelectedModel.IsSelectedForAll = true;
            // Resetting to -1 first makes the next assignment differ from the current value, even
            // when the same tile index is selected again.
            TileIndex = -1;
            TileIndex = SelectedModel.TileIndex;
            if (SelectedModel.IsImage)
            {
                await OpenPhoto();
            }
            else
            {
                await OpenText();
            }
        }
        catch { }
    }

    /// <summary>
    /// Shows the colour panel and hides the other panels except the saved list, whose IsSaved flag
    /// is left as it is.
    /// </summary>
    [RelayCommand]
    private async Task OpenColor()
    {
        IsText = false;
        IsPhoto = false;
        IsShadowColor = false;
        IsColor = true;
    }

    /// <summary>
    /// Shows the text panel; IsSaved is left as it is.
    /// </summary>
    [RelayCommand]
    private async Task OpenText()
    {
        IsText = true;
        IsPhoto = false;
        IsColor = false;
        IsShadowColor = false;
    }

    /// <summary>
    /// Shows the photo panel; IsSaved is left as it is.
    /// </summary>
    [RelayCommand]
    private async Task OpenPhoto()
    {
        IsText = false;
        IsPhoto = true;
        IsColor = false;
        IsShadowColor = false;
    }

    /// <summary>
    /// Shows the saved-templates panel; it is the only panel command that sets IsSaved.
    /// </summary>
    [RelayCommand]
    private async Task OpenSaved()
    {
        IsText = false;
        IsPhoto = false;
        IsColor = false;
        IsSaved = true;
        IsShadowColor = false;
    }

    /// <summary>
    /// Copies the selected item's colour to every item in the photo, the selected one included.
    /// </summary>
    [RelayCommand]
    private async Task ApplyColorToAll()
    {
        foreach (var model in SelectedPhoto.Models)
        {
            model.Color = SelectedModel!.Color;
        }
    }
}
