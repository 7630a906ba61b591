/*
 * Keeps watermark marks placed consistently on the photo being edited and on the template previews
 * as the image frame, text, font or spacing change. SaveSize turns each mark's absolute position
 * into an edge anchor and a fractional border, and ChangeSize turns that back into a position for
 * a new frame; tiling reruns between these through UpdateTiling. Changes to a tiled mark are
 * copied to every mark in its tile group, and text or size changes reach RunTilingCoreAsync
 * through a throttle that merges bursts into one pending rerun. The shared flags isTemplating and
 * IsFontChanged suppress this work while templates are loading or a font change is under way.
 * SetTemplates prepares the template collections from Singleton and lays them out in a fixed 175
 * by 100 preview frame.
 */
using SkiaSharp;
using System;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Encodings.Web;
using System.Drawing;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PDFtoImage;
using AsyncImageLoader;
using System.Net.Http;
using Avalonia;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.ComponentModel;
using MsBox.Avalonia;
using Avalonia.Controls;
using WatermarkDesktop.Views;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using iText.Kernel.Pdf;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace WatermarkDesktop.ViewModels;

public partial class VideoWatermarkViewModel : ViewModelBase
{
    private async Task ChangeSizeForTemplates()
    {
        // The preview frame is the same 175 by 100 size that SetTemplates passes to CreateTiling,
        // so template marks are placed in the frame they were tiled for.
        var info = new ImageInfo() { Height = 100, Width = 175 };
        // For Templates, each alignment has its own formula: Left and Top measure the border from
        // the near edge, Right and Bottom from the far edge, and Center ignores the border. For
        // example, with Width 175, XBorder 0.1 and mark width 30, Right gives 175 - 17.5 - 30 =
        // 145.5 past info.XPos.
        for (int i = 0; i < Templates.Count; i++)
        {
            for (int j = 0; j < Templates[i].Count; j++)
            {
                ItemModel item = Templates[i][j];
                if (item.HAlignment == HorizontalWatermarkAlignment.Left)
                {
                    item.XPos = info.XPos + item.XBorder * info.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center)
                {
                    item.XPos = info.XPos + (info.Width / 2 - item.Width / 2);
                }
                else
                {
                    // The bottom-aligned vertical formulas in this method and in ChangeSize
                    // subtract item.Size rather than item.Height to leave room for the mark.
                    item.XPos = info.XPos + info.Width - item.XBorder * info.Width - item.Width;
                }
                if (item.VAlignment == VerticalWatermarkAlignment.Top)
                {
                    item.YPos = info.YPos + item.YBorder * info.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + (info.Height / 2 - item.Height / 2);
                }
                else
                {
                    item.YPos = info.YPos + info.Height - item.YBorder * info.Height - item.Size;
                }
            }
        }
        // For SavedTemplates and StartTemplates, a vertically centred mark uses the Top formula,
        // so its place comes from YBorder, which SaveSize sets for centred marks.
        for (int i = 0; i < SavedTemplates.Count; i++)
        {
            for (int j = 0; j < SavedTemplates[i].Count; j++)
            {
                ItemModel item = SavedTemplates[i][j];
                if (item.HAlignment == HorizontalWatermarkAlignment.Left)
                {
                    item.XPos = info.XPos + item.XBorder * info.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center)
                {
                    item.XPos = info.XPos + (info.Width / 2 - item.Width / 2);
                }
                else
                {
                    item.XPos = info.XPos + info.Width - item.XBorder * info.Width - item.Width;
                }
                if (item.VAlignment == VerticalWatermarkAlignment.Top || item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + item.YBorder * info.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + (info.Height / 2 - item.Height / 2);
                }
                else
                {
                    item.YPos = info.YPos + info.Height - item.YBorder * info.Height - item.Size;
                }
            }
        }
        for (int i = 0; i < StartTemplates.Count; i++)
        {
            for (int j = 0; j < StartTemplates[i].Count; j++)
            {
                ItemModel item = StartTemplates[i][j];
                if (item.HAlignment == HorizontalWatermarkAlignment.Left)
                {
                    item.XPos = info.XPos + item.XBorder * info.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center)
                {
                    item.XPos = info.XPos + (info.Width / 2 - item.Width / 2);
                }
                else
                {
                    item.XPos = info.XPos + info.Width - item.XBorder * info.Width - item.Width;
                }
                if (item.VAlignment == VerticalWatermarkAlignment.Top || item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + item.YBorder * info.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + (info.Height / 2 - item.Height / 2);
                }
                else
                {
                    item.YPos = info.YPos + info.Height - item.YBorder * info.Height - item.Size;
                }
            }
        }
    }

    private async Task SetWidthForPhotos()
    {
    }

    private async void SetTemplates()
    {
        // The new outer lists reuse the same inner lists and ItemModel objects, so changes made
        // below to the items also show up through Singleton.
        Singleton.Templates = new List<List<ItemModel>>(Singleton.Templates);
        Singleton.CombinedTemplates = new List<List<ItemModel>>(Singleton.CombinedTemplates);

        // Every item in a collection gets its font family before any tiling runs on that
        // collection.
        for (int i = 0; i < Singleton.CombinedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.CombinedTemplates[i].Count; j++)
            {
                SetFontFamilyForTemplate(Singleton.CombinedTemplates[i][j]);
            }
        }
        for (int i = 0; i < Singleton.CombinedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.CombinedTemplates[i].Count; j++)
            {
                // Tiling is built once for each group's main tile, using that tile's TileIndex, in
                // the 175 by 100 preview frame. Items with TileGroup 0 are not tiled.
                if (Singleton.CombinedTemplates[i][j].TileGroup > 0 && Singleton.CombinedTemplates[i][j].IsMainTile)
                {
                    CreateTiling(Singleton.CombinedTemplates[i], Singleton.CombinedTemplates[i][j].TileIndex, 175
                        , 100);
                }
            }
        }
        // Combined templates go into Templates, plain templates into StartTemplates, and saved
        // ones into SavedTemplates. The Full* collections get fonts and tiling but are not added
        // to any view collection here.
        foreach (var i in Singleton.CombinedTemplates)
        {
            Templates.Add(i);
        }
        for (int i = 0; i < Singleton.Templates.Count; i++)
        {
            for (int j = 0; j < Singleton.Templates[i].Count; j++)
            {
                SetFontFamilyForTemplate(Singleton.Templates[i][j]);
            }
        }
        for (int i = 0; i < Singleton.Templates.Count; i++)
        {
            for (int j = 0; j < Singleton.Templates[i].Count; j++)
            {
                if (Singleton.Templates[i][j].TileGroup > 0 && Singleton.Templates[i][j].IsMainTile)
                {
                    CreateTiling(Singleton.Templates[i], Singleton.Templates[i][j].TileIndex, 175
                        , 100);
                }
            }
        }
        foreach (var i in Singleton.Templates)
        {
            StartTemplates.Add(i);
        }
        for (int i = 0; i < Singleton.SavedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.SavedTemplates[i].Count; j++)
            {
                SetFontFamilyForTemplate(Singleton.SavedTemplates[i][j]);
            }
        }
        for (int i = 0; i < Singleton.SavedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.SavedTemplates[i].Count; j++)
            {
                if (Singleton.SavedTemplates[i][j].TileGroup > 0 && Singleton.SavedTemplates[i][j].IsMainTile)
                {
                    CreateTiling(Singleton.SavedTemplates[i], Singleton.SavedTemplates[i][j].TileIndex, 175
                        , 100);
                }
            }
        }
        for (int i = 0; i < Singleton.FullTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.FullTemplates[i].Count; j++)
            {
                SetFontFamilyForTemplate(Singleton.FullTemplates[i][j]);
            }
        }
        for (int i = 0; i < Singleton.FullTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.FullTemplates[i].Count; j++)
            {
                if (Singleton.FullTemplates[i][j].TileGroup > 0 && Singleton.FullTemplates[i][j].IsMainTile)
                {
                    CreateTiling(Singleton.FullTemplates[i], Singleton.FullTemplates[i][j].TileIndex, 175
                        , 100);
                }
            }
        }
        for (int i = 0; i < Singleton.FullCombinedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.FullCombinedTemplates[i].Count; j++)
            {
                SetFontFamilyForTemplate(Singleton.FullCombinedTemplates[i][j]);
            }
        }
        for (int i = 0; i < Singleton.FullCombinedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.FullCombinedTemplates[i].Count; j++)
            {
                if (Singleton.FullCombinedTemplates[i][j].TileGroup > 0 && Singleton.FullCombinedTemplates[i][j].IsMainTile)
                {
                    CreateTiling(Singleton.FullCombinedTemplates[i], Singleton.FullCombinedTemplates[i][j].TileIndex, 175
                        , 100);
                }
            }
        }
        for (int i = 0; i < Singleton.FullSavedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.FullSavedTemplates[i].Count; j++)
            {
                SetFontFamilyForTemplate(Singleton.FullSavedTemplates[i][j]);
            }
        }
        for (int i = 0; i < Singleton.FullSavedTemplates.Count; i++)
        {
            for (int j = 0; j < Singleton.FullSavedTemplates[i].Count; j++)
            {
                if (Singleton.FullSavedTemplates[i][j].TileGroup > 0 && Singleton.FullSavedTemplates[i][j].IsMainTile)
                {
                    CreateTiling(Singleton.FullSavedTemplates[i], Singleton.FullSavedTemplates[i][j].TileIndex, 175
                        , 100);
                }
            }
        }
        foreach (var i in Singleton.SavedTemplates)
        {
            SavedTemplates.Add(i);
        }
        // HasSaved and HasNoSaved are always set as opposites so the view can show either the
        // saved list or its empty state.
        if (SavedTemplates.Count > 0)
        {
            HasSaved = true;
            HasNoSaved = false;
        }
        else
        {
            HasSaved = false;
            HasNoSaved = true;
        }
        // Positions are set only after every collection has been filled and tiled.
        ChangeSizeForTemplates();
    }

    private void ScheduleTiling()
    {
        // A request made while a run is in progress only raises the pending flag, and the running
        // loop picks it up. Requests made during one run and its delay collapse into a single
        // further run.
        _tilingPending = true;
        if (!_tilingRunning)
        {
            // The task is discarded; _tilingRunning stops a second loop from starting alongside
            // it.
            _ = RunTilingThrottledAsync();
        }
    }

    private async Task RunTilingThrottledAsync()
    {
        _tilingRunning = true;
        try
        {
            while (_tilingPending)
            {
                // The flag is cleared before the run, so a change that arrives during
                // RunTilingCoreAsync or the delay starts another pass.
                _tilingPending = false;
                await RunTilingCoreAsync();
                // After each pass the loop waits TilingThrottleMs, which caps how often tiling is
                // recomputed while the user types or drags.
                await Task.Delay(TilingThrottleMs);
            }
        }
        finally
        {
            // Resetting in finally means a later ScheduleTiling can start a new loop even if this
            // one ended with an exception.
            _tilingRunning = false;
        }
    }

    private async Task RunTilingCoreAsync()
    {
        // Tiling is only recomputed for a tiled selected mark when no template load or font change
        // is in progress.
        if (isTemplating == false && IsFontChanged == false && SelectedModel is not null && SelectedModel.TileGroup > 0)
        {
            try
            {
                var w = _imageInfo.Width;
                var h = _imageInfo.Height;
                // Diagonal tiling is passed to UpdateTiling as layout 2 and straight tiling as 1.
                var index = SelectedModel.IsDiagonal ? 2 : 1;
                await SetWidthForPhotos();
                await UpdateTiling(w, h, index);
                // ChangeSize follows UpdateTiling so the regenerated tiles get positions from
                // their borders in the current frame.
                await ChangeSize(_imageInfo);
                // After a text edit, the new text is pushed to the visible secondary tiles of the
                // group. When a tile already has that text, NotifyTextChanged is raised instead so
                // it still refreshes.
                if (_textDirty)
                {
                    _textDirty = false;
                    var text = SelectedModel.Text;
                    var tIdex = SelectedModel.TileGroup;
                    foreach (var model in SelectedPhoto.Models)
                    {
                        if (model.TileGroup == tIdex && !model.IsMainTile && model.IsTileVisible)
                        {
                            if (model.Text != text)
                            {
                                model.Text = text;
                            }
                            else
                            {
                                model.NotifyTextChanged();
                            }
                        }
                    }
                    return;
                }
            }
            catch
            {
            }
        }
    }

    private async void SelectedModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // While templates are being applied, property changes are not mirrored to other tiles and
        // do not trigger tiling.
        if (isTemplating)
        {
            return;
        }
        var model = (ItemModel)sender;
        if (model.TileGroup > 0)
        {
            var propertyName = e.PropertyName;
            // The change is copied to every other mark in the same tile group, so editing the main
            // tile edits the whole group. The sender itself is skipped by reference.
            foreach (var item in SelectedPhoto.Models)
            {
                if (item.TileGroup == model.TileGroup && !ReferenceEquals(item, model))
                {
                    CopyChangedProperty(item, model, propertyName);
                }
            }
            // Text edits do not rerun tiling at once. They set _textDirty and go through the
            // throttle, so RunTilingCoreAsync also resyncs the tile text.
            if (e.PropertyName == "Text")
            {
                if (IsFontChanged)
                {
                    return;
                }
                _textDirty = true;
                ScheduleTiling();
                return;
            }
            // Only changes to Height, Width or Rotation change the tile layout, so only they
            // schedule a tiling rerun. Other copied properties, such as Color, need no new layout.
            if (new List<string>() { "Height", "Width", "Rotation" }.Contains(e.PropertyName))
            {
                if (IsFontChanged)
                {
                    return;
                }
                ScheduleTiling();
            }
        }
        // A Size change calls SetWidthForPhotos for any mark, tiled or not.
        if (new List<string>() { "Size" }.Contains(e.PropertyName))
        {
            await SetWidthForPhotos();
        }
    }

    private static void CopyChangedProperty(ItemModel item, ItemModel model, string prop)
    {
        // Property names not listed here, such as the position and tiling fields, are never
        // copied, so each tile keeps its own place.
        switch (prop)
        {
            case "Text":
                item.Text = model.Text;
                break;
            case "Size":
                item.Size = model.Size;
                break;
            case "Width":
                item.Width = model.Width;
                break;
            case "Height":
                item.Height = model.Height;
                break;
            case "Color":
                item.Color = model.Color;
                break;
            case "Transparency":
                item.Transparency = model.Transparency;
                break;
            case "Font":
                // A null Font or SelectedGradient on the source is not copied, so tiles keep their
                // current value.
                if (model.Font is not null)
                {
                    item.Font = model.Font;
                }
                break;
            case "FontFamily":
                item.FontFamily = model.FontFamily;
                break;
            case "HAlignment":
                item.HAlignment = model.HAlignment;
                break;
            case "VAlignment":
                item.VAlignment = model.VAlignment;
                break;
            case "ImagePath":
                item.ImagePath = model.ImagePath;
                break;
            case "IsBold":
                item.IsBold = model.IsBold;
                break;
            case "IsItalic":
                item.IsItalic = model.IsItalic;
                break;
            case "IsUnderline":
                item.IsUnderline = model.IsUnderline;
                break;
            case "IsText":
                item.IsText = model.IsText;
                break;
            case "IsImage":
                item.IsImage = model.IsImage;
                break;
            case "IsGradientSelected":
                item.IsGradientSelected = model.IsGradientSelected;
                break;
            case "SelectedGradient":
                if (model.SelectedGradient is not null)
                {
                    item.SelectedGradient = model.SelectedGradient;
                }
                break;
            case "Rotation":
                item.Rotation = model.Rotation;
                break;
            case "BlurRadius":
                item.BlurRadius = model.BlurRadius;
                break;
            case "ShadowColor":
                item.ShadowColor = model.ShadowColor;
                break;
            case "ShadowOpacity":
                item.ShadowOpacity = model.ShadowOpacity;
                break;
        }
    }

    [RelayCommand]
    private async Task SetFontForTiling()
    {
        try
        {
            if (isTemplating)
            {
                return;
            }
            var model = SelectedModel;
            var w = _imageInfo.Width;
            var h = _imageInfo.Height;
            // The tiling layout is read from SelectedModel and the group from the same object
            // through model.
            var index = SelectedModel.IsDiagonal ? 2 : 1;
            if (model.TileGroup > 0)
            {
                var models = SelectedPhoto.Models.Where(o => o.TileGroup == model.TileGroup).ToList();
                // Tiles visible before the change are remembered by their GetHashCode values, so
                // their visibility can be restored after tiling is rebuilt.
                var tileModels = models.Where(o => o.IsTileVisible).ToList();
                var hashs = tileModels.Select(o => o.GetHashCode()).ToHashSet();
                foreach (var item in models)
                {
                    // Each mark in the group gets its own TFont built from the selected mark's
                    // fields rather than a reference to the same TFont.
                    item.Font = new TFont() { EmptyPath = model.Font.EmptyPath, Name = model.Font.Name, Path = model.Font.Path };
                    item.FontFamily = model.FontFamily;
                }
                // The whole group is hidden while the layout is recomputed, and only the
                // remembered tiles are shown again afterwards.
                models.ForEach(o => o.IsTileVisible = false);
                await SetWidthForPhotos();
                await UpdateTiling(w, h, index);
                await ChangeSize(_imageInfo);
                // The width, tiling and repositioning sequence runs a second time before
                // visibility is restored.
                await SetWidthForPhotos();
                await UpdateTiling(w, h, index);
                await ChangeSize(_imageInfo);
                models.ForEach(o =>
                {
                    if (hashs.Contains(o.GetHashCode()))
                    {
                        o.IsTileVisible = true;
                    }
                });
            }
        }
        catch
        {

        }
    }

    private async void SpaceSizePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (isTemplating)
        {
            return;
        }
        // Only SpaceSize changes are handled here. They recompute tiling at once with the last
        // saved frame, without going through the throttle.
        if (e.PropertyName != "SpaceSize")
        {
            return;
        }
        var w = _imageInfo.Width;
        var h = _imageInfo.Height;

        var index = SelectedModel.IsDiagonal ? 2 : 1;
        await UpdateTiling(w, h, index);
        await ChangeSize(_imageInfo);
    }

    private bool SupportsCyrillic(string fontPath)
    {
        // A missing file, a null typeface or any load error all count as no Cyrillic support.
        if (!System.IO.File.Exists(fontPath))
            return false;

        try
        {
            using var typeface = SKTypeface.FromFile(fontPath, 0);
            if (typeface is null)
                return false;

            var glyphs = "АБВГҐДЕЄЖЗИЙІЇКЛМНОПРСТУФХЦЧШЩЬЮЯабвгґдеєжзийіїклмнопрстуфхцчшщьюя";

            // One Cyrillic letter with a glyph in the font is enough for true.
            return glyphs.Any(c => typeface.ContainsGlyph(c));
        }
        catch
        {
            return false;
        }
    }

    private async void SetFonts()
    {
        if (!Directory.Exists(AppPaths.FontsDirectory))
            return;

        // Each subfolder of the fonts directory is treated as one font, in case-insensitive name
        // order, and is expected to contain Regular.otf.
        var directories = Directory.GetDirectories(AppPaths.FontsDirectory)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var filePath in directories)
        {
            try
            {
                var name = Path.GetFileName(filePath);
                var fileName = AppPaths.FontFile(name + "/Regular.otf");
                var fileFamilyName = FontNames.FromFile(fileName);
                // The part after '#' is the family name read from the file, which Avalonia uses to
                // pick the face inside the font resource.
                var path = $"avares://WatermarkDesktop/Assets/Fonts/{name}/Regular.otf#{fileFamilyName}";
                var emptyPath = "avares://WatermarkDesktop/Assets/Fonts/" + name;

                var font = new TFont
                {
                    Name = name,
                    Path = new FontFamily(path),
                    EmptyPath = emptyPath
                };

                // A font with Cyrillic glyphs is listed in both Fonts and CyryllicFonts.
                Fonts.Add(font);
                if (SupportsCyrillic(fileName))
                    CyryllicFonts.Add(font);

                // ActualFonts is rebuilt after each font is added, so it holds every font loaded
                // so far.
                ActualFonts = new ObservableCollection<TFont>(Fonts);
            }
            catch
            {

            }
        }
    }

    private string AddSpaceBeforeUpperCase(string input)
    {
        // A space goes before every capital except one at the start: "FontName" gives "Font Name"
        // and "HTML" gives "H T M L".
        return Regex.Replace(input, @"(?<!^)([A-Z])", " $1");
    }

    [RelayCommand]
    private async Task RemoveWatemark()
    {
        var index = SelectedModel.TileGroup;
        if (index > 0)
        {
            // For a tiled mark the whole tile group is removed. The matches are copied to a list
            // first so the collection is not changed while it is being enumerated.
            var remainingModels = SelectedPhoto.Models.Where(o => o.TileGroup == index).ToList();
            foreach (var i in remainingModels)
            {
                SelectedPhoto.Models.Remove(i);
            }
        }
        else
        {
            SelectedPhoto.Models.Remove(SelectedModel);
        }
        // The selection is cleared and every editor panel is closed, including the saved panel.
        SelectedModel = null;
        IsText = false;
        IsPhoto = false;
        IsColor = false;
        IsSaved = false;
        IsShadowColor = false;
    }

    [RelayCommand]
    private async Task SelectionEffectChanged()
    {
        // The list rebinds to each newly selected mark: one with no gradient keeps its colour.
        if (SelectedModel.SelectedGradient is null) return;
        // In gradient mode IsText and IsImage are cleared, leaving IsGradientSelected as the only
        // fill mode.
        SelectedModel.IsText = false;
        SelectedModel.IsImage = false;
        SelectedModel.IsGradientSelected = true;
    }

    [RelayCommand]
    private async Task MakeBold()
    {
        SelectedModel.IsBold = !SelectedModel.IsBold;
    }

    [RelayCommand]
    private async Task MakeItalic()
    {
        SelectedModel.IsItalic = !SelectedModel.IsItalic;
    }

    [RelayCommand]
    private async Task MakeUnderline()
    {
        SelectedModel.IsUnderline = !SelectedModel.IsUnderline;
    }

    [RelayCommand]
    private async Task RemoveSelectedModels()
    {
        // Clears both selection flags on every mark of the current photo without changing
        // SelectedModel.
        foreach (var item in SelectedPhoto.Models)
        {
            item.IsSelected = false;
            item.IsSelectedForAll = false;
        }
    }

    [RelayCommand]
    private async Task SetSelectedModel(ItemModel model)
    {
        try
        {
            // The selection flags are cleared on every mark before one is chosen, so at most the
            // new selection carries them.
            foreach (var item in SelectedPhoto.Models)
            {
                item.IsSelected = false;
                item.IsSelectedForAll = false;
            }
            if (model.TileGroup > 0)
            {
                // Clicking any tile of a group selects the group's main tile, because edits made
                // on it are copied to the rest of the group.
                SelectedModel = SelectedPhoto.Models.FirstOrDefault(o => o.TileGroup == model.TileGroup && o.IsMainTile);
            }
            else
            {
                SelectedModel = SelectedPhoto.Models.FirstOrDefault(m => m.Id == model.Id);
            }
            // A mark without a gradient cannot stay in gradient mode once it is selected.
            if (SelectedModel.SelectedGradient == null)
            {
                SelectedModel.IsGradientSelected = false;
            }
            SelectedModel.IsTileVisible = true;
            // Image marks get IsSelectedForAll but not IsSelected.
            SelectedModel.IsSelected = !SelectedModel.IsImage;
            SelectedModel.IsSelectedForAll = true;
            // Assigning -1 first means the real TileIndex is always a new value, even when it
            // equals the previous one, so a setter that reacts only to changes still sees it.
            TileIndex = -1;
            TileIndex = SelectedModel.TileIndex;
            // The panel that opens matches the mark type: image marks open the photo panel, and
            // every other mark opens the text panel.
            if (SelectedModel.IsImage)
            {
                await OpenPhoto();
                return;
            }
            await OpenText();
        }
        catch
        {

        }
    }

    [RelayCommand]
    private async Task OpenColor()
    {
        // Each Open* command leaves exactly one of the text, photo and colour panels on and turns
        // off the shadow colour panel. Only OpenSaved and RemoveWatemark change IsSaved.
        IsText = false;
        IsPhoto = false;
        IsColor = true;
        IsShadowColor = false;
    }

    [RelayCommand]
    private async Task OpenText()
    {
        IsText = true;
        IsPhoto = false;
        IsColor = false;
        IsShadowColor = false;
    }

    [RelayCommand]
    private async Task OpenPhoto()
    {
        IsText = false;
        IsPhoto = true;
        IsColor = false;
        IsShadowColor = false;
    }

    [RelayCommand]
    private async Task OpenSaved()
    {
        IsText = false;
        IsPhoto = false;
        IsColor = false;
        IsSaved = true;
        IsShadowColor = false;
    }

    [RelayCommand]
    private async Task ApplyColorToAll()
    {
        // The selected mark's colour is copied to every mark on the photo, including the selected
        // mark itself.
        foreach (var item in SelectedPhoto.Models)
        {
            item.Color = SelectedModel.Color;
        }
    }

    [RelayCommand]
    private async Task SaveSize(ImageInfo info)
    {
        if (isTemplating)
        {
            return;
        }
        // The frame is stored so later tiling and resize calls use the same image rectangle.
        _imageInfo = info;
        foreach (var item in SelectedPhoto.Models)
        {
            // The position relative to the frame, divided by the frame size, gives fractional
            // borders, so a mark keeps its relative place when the frame is resized.
            var xy = new PointF((float)(item.XPos - info.XPos), (float)(item.YPos - info.YPos));
            item.XBorder = xy.X / info.Width;
            item.YBorder = xy.Y / info.Height;
            if (item.HAlignment != HorizontalWatermarkAlignment.Center)
            {
                // An untiled mark past the middle is anchored to the far edge. For example, with
                // frame XPos 10 and Width 175, a mark 30 wide at XPos 137.5 gives 127.5 / 175 ≈
                // 0.73, which becomes a Right border of (185 - 167.5) / 175 = 0.1. Tiles are
                // always anchored Left or Top.
                if (item.XBorder > 0.5 && item.TileGroup < 1)
                {
                    item.XBorder = (info.XPos + info.Width - (info.XPos + xy.X + item.Width)) / info.Width;
                    item.HAlignment = HorizontalWatermarkAlignment.Right;
                }
                else
                {
                    item.HAlignment = HorizontalWatermarkAlignment.Left;
                }
            }
            else
            {
                // A centred mark keeps its alignment, and its border becomes the centred offset.
                // For example, a mark 35 wide in a frame 175 wide gives 0.5 - 0.1 = 0.4.
                item.XBorder = 0.5 - item.Width / 2 / info.Width;
            }
            if (item.VAlignment != VerticalWatermarkAlignment.Center)
            {
                if (item.YBorder > 0.5 && item.TileGroup < 1)
                {
                    item.YBorder = (info.YPos + info.Height - (info.YPos + xy.Y + item.Size)) / info.Height;
                    item.VAlignment = VerticalWatermarkAlignment.Bottom;
                }
                else
                {
                    item.YBorder = xy.Y / info.Height;
                    item.VAlignment = VerticalWatermarkAlignment.Top;
                }
            }
            else
            {
                // For a centred vertical mark, YBorder is the fraction that centres it. ChangeSize
                // reads that value with the Top formula, so with Height 100 and a mark 20 high,
                // 0.4 puts it 40 below the frame top.
                item.YBorder = 0.5 - item.Height / 2 / info.Height;
            }
        }
    }

    [RelayCommand]
    private async Task ChangeSize(ImageInfo info)
    {
        if (isTemplating)
        {
            return;
        }
        _imageInfo = info;
        foreach (var item in SelectedPhoto.Models)
        {
            // A frozen axis keeps its current coordinate, and only the other axis follows the new
            // frame.
            if (!item.FreezeX)
            {
                if (item.HAlignment == HorizontalWatermarkAlignment.Left)
                {
                    // This reverses SaveSize. With XPos 10, Width 175 and XBorder 0.2, a Left mark
                    // lands at 10 + 35 = 45.
                    item.XPos = info.XPos + item.XBorder * info.Width;
                }
                else if (item.HAlignment == HorizontalWatermarkAlignment.Center)
                {
                    item.XPos = info.XPos + (info.Width / 2 - item.Width / 2);
                }
                else
                {
                    item.XPos = info.XPos + info.Width - item.XBorder * info.Width - item.Width;
                }
            }
            if (!item.FreezeY)
            {
                // Centred vertical marks use the Top formula here, which works because SaveSize
                // stored their centring fraction in YBorder.
                if (item.VAlignment == VerticalWatermarkAlignment.Top || item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + item.YBorder * info.Height;
                }
                else if (item.VAlignment == VerticalWatermarkAlignment.Center)
                {
                    item.YPos = info.YPos + (info.Height / 2 - item.Height / 2);
                }
                else
                {
                    item.YPos = info.YPos + info.Height - item.YBorder * info.Height - item.Size;
                }
            }
        }
    }

    [RelayCommand]
    private async Task ChangeHeight(double coff)
    {
    }
}
