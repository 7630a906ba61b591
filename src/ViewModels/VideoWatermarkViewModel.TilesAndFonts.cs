/*
 * Runs the video watermark editor's preview toggling, font choice for text marks, video import and
 * tiled layout of marks. Picked videos go into FilePaths and LeftFilePaths as shared TPhoto
 * objects, and each gets at most one entry in AllWatermarks before SetPreview runs. Tiling acts on
 * the marks that share a TileGroup: a main tile sets the cell size from its rotated bounds, and
 * the other members are taken by TileId from 0 upward and placed row by row, after which
 * UpdateImages runs. Font setup turns the bold and italic flags into a style file, shows those
 * toggles only when the font folder has matching files, and loads an Avalonia FontFamily from an
 * avares URI. Every method except UploadVideos wraps its body in an empty catch, so a failure
 * keeps whatever changes were already made.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Models;
using Debug = System.Diagnostics.Debug;

namespace WatermarkDesktop.ViewModels;

public partial class VideoWatermarkViewModel : ViewModelBase
{
    /// <summary>
    /// Hides one preview by clearing IsVisible; a null photo throws inside the try and the call
    /// does nothing.
    /// </summary>
    private async Task NotPreview(TPhoto? photo)
    {
        try
        {
            photo.IsVisible = false;
        }
        catch
        {
        }
    }
    
    /// <summary>
    /// Shows one preview by setting IsVisible; null is handled the same way as in NotPreview.
    /// </summary>
    private async Task YesPreview(TPhoto? photo)
    {
        try
        {
            photo.IsVisible = true;
        }
        catch
        {
        }
    }
    
    /// <summary>
    /// Picks the font list for the selected mark's text: any character from U+0400 to U+04FF, the
    /// Cyrillic block, selects CyryllicFonts, and all other text, including null or empty text,
    /// selects Fonts. For example, "Ж" (U+0416) falls in that range, while "Hello" does not.
    /// </summary>
    public async Task UpdatePreviewFonts()
    {
        try
        {
            string n = SelectedModel.Text;
            TFont cur = SelectedModel.Font;

            if (string.IsNullOrEmpty(n))
            {
                ActualFonts = new ObservableCollection<TFont>(Fonts);
            }   
            else if(n.Any(ch => ch >= 0x400 && ch <= 0x4FF))
            {
                ActualFonts = new ObservableCollection<TFont>(CyryllicFonts);
            }
            else
            {
                ActualFonts = new ObservableCollection<TFont>(Fonts);
            }

            // Keeps the mark's font when the new list has one with the same Name, assigning that
            // list's own object. Otherwise it takes the first font, or null if the list is empty.
            if (cur != null && ActualFonts.Any(f => f.Name == cur.Name))
            {
                SelectedModel.Font = ActualFonts.First(f => f.Name == cur.Name);
            }
            else
            {
                SelectedModel.Font = ActualFonts.FirstOrDefault();
            }            
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task UploadVideos()
    {
        // The picker attaches to the main window of the classic desktop lifetime, so this command
        // needs that lifetime and a main window.
        var topLevel = TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);

        var videoFilter = new FilePickerFileType("Video")
        {
            Patterns = new[] {
                "*.mp4",
                "*.avi",
                "*.mov",
                "*.mkv",
                "*.wmv",
                "*.flv",
                "*.mpeg"
            },
            AppleUniformTypeIdentifiers = new[] { "public.movie", "public.mpeg-4" },
            MimeTypes = new[] { "video/*" }
        };

        // AllowMultiple lets one pick add several videos; the filter gives patterns for most
        // platforms, type identifiers for Apple systems and a MIME type.
        var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select videos",
            AllowMultiple = true,
            FileTypeFilter = new List<FilePickerFileType> { videoFilter }
        });

        // Cancelling the picker gives an empty result, so nothing is added and SetPreview is not
        // called.
        if (result.Count > 0)
        {
            // Each picked URI becomes an unescaped local path, so "%20" turns back into a space.
            // Paths already in FilePaths are skipped, and the list is built before the loop, so
            // adding to FilePaths inside the loop does not change it.
            foreach (var selected in result.Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath)).ToList().Where(o => !FilePaths.Select(f => f.FilePath).Contains(o)).ToList())
            {
                // The same TPhoto object goes into both lists, so a change to it shows in both. It
                // starts hidden.
                TPhoto p = new TPhoto { FilePath = selected, IsVisible = false };
                FilePaths.Add(p);
                LeftFilePaths.Add(p);
                // A video deleted from the list and added again keeps the one entry it has, so the marks shown for it are the ones its file draws.
                if (!AllWatermarks.Any(o => o.FilePath == selected))
                    AllWatermarks.Add(new CustomItemModel { FilePath = selected });
            }

            SetPreview();
        }
    }

    /// <summary>
    /// Deletes the selected mark. A positive TileGroup removes every mark of that group from the
    /// selected photo, and zero removes only the selected mark.
    /// </summary>
    [RelayCommand]
    private async Task SetTiledView()
    {
        try
        {
            int index = SelectedModel.TileGroup;

            if (index > 0)
            {
                // ToList copies the matches first, so Remove can change Models during the loop.
                foreach (ItemModel item in SelectedPhoto.Models.Where(o => o.TileGroup == index && o.TileGroup > 0).ToList())
                {
                    SelectedPhoto.Models.Remove(item);
                }
            }
            else
            {
                SelectedPhoto.Models.Remove(SelectedModel);
            }
            // Clearing the selection and every editing flag leaves nothing in the editor tied to a
            // mark that has been removed.
            SelectedModel = null;
            IsText = false;
            IsPhoto = false;
            IsColor = false;
            IsShadowColor = false;
            IsSaved = false;
        }
        catch
        {
        }
    }
    
    /// <summary>
    /// Lays out a tiled group from a given item list, such as a template, with width and height as
    /// the image size. An index of 1 gives a straight grid, 2 offsets alternate rows, and any other
    /// value only hides the tiles. Positions are in units of the image's width and height.
    /// </summary>
    public async Task AddTiledTask(List<ItemModel> items, double width, double height, int index)
    {
        try 
        {
            ItemModel main = items.FirstOrDefault(o => o.IsMainTile);
            // A template's tiled mark leads the pattern, not its first mark.
            main = items.FirstOrDefault(o => o.IsMainTile && o.TileGroup > 0) ?? main;
            // This local hides the editor's SpaceSize: a template is laid out with the spacing it was saved with, and its tiles keep it.
            var SpaceSize = main.SpaceSize;
            int modelIndex = 0;
            int positionIndex = 0;
            int lineIndex = 0;

            // Hides every non-main member of the group with a TileId from 0 to 511 first, so
            // members the layout never reaches stay hidden. Members with higher ids keep their
            // current visibility.
            for (int i = 0; i < 512; i++)
            {
                ItemModel hidden = items.FirstOrDefault(o => o.TileId == i && o.TileGroup == main.TileGroup && o.IsMainTile == false);
                if (hidden != null)
                {
                    hidden.IsTileVisible = false;
                }
            }
            
            // Members are used in TileId order from 0. If an id is missing, model becomes null,
            // the next placement throws into the catch, and UpdateImages is not reached.
            ItemModel model = items.FirstOrDefault(o => o.TileId == modelIndex && o.TileGroup == main.TileGroup && o.IsMainTile == false);

            // Every tiled mark in the list takes the template's spacing, not only the marks in
            // this group.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].TileGroup > 0)
                {
                    items[i].SpaceSize = SpaceSize;
                }
            }

            modelIndex++;
            
            // Works out the bounding box of the rotated main tile. At 30°, a 100×50 mark gives
            // 86.6+25=111.6 wide and 50+43.3=93.3 tall. At 90°, the width and height swap.
            double angle = main.Rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle));
            double sin = Math.Abs(Math.Sin(angle));
            double normalWidth = main.Width;
            // Image marks use Size for their height.
            double normalHeight = main.IsImage == true ? main.Size : main.Height;

            double firstWidth = (normalWidth * cos) + (normalHeight * sin);
            double firstHeight = (normalWidth * sin) + (normalHeight * cos);

            double width2 = (firstWidth) / width;

            // Starts three row steps above the top edge. With firstHeight 100, height 1000 and
            // SpaceSize 0.05, this gives -(0.1+0.05)*3 = -0.45.
            double height2 = -((firstHeight / height) + SpaceSize) * 3;

            main.YBorder = height2;
            main.XBorder = -(width2 + SpaceSize) * 3;

            // In the grid, row 0 starts one column step to the right of the main tile, because the
            // main tile fills the first cell; later rows start at its XBorder. Rows and columns
            // continue while their start is below 2.0. With a step of 0.15 from -0.45, row 0
            // places tiles at -0.3, -0.15 and so on, up to 1.95.
            if (index == 1)
            {
                while (height2 < 2.0)
                {
                    double width3 = -(width2 + SpaceSize) * 3;

                    if (lineIndex > 0)
                    {
                        width3 = main.XBorder;
                    }
                    else
                    {
                        width3 = main.XBorder + (firstWidth / width) +
                                 SpaceSize;
                    }

                    positionIndex++;

                    while (width3 < 2.0)
                    {
                        // Positions are rounded to three decimals. The loop keeps the unrounded
                        // width3, so rounding errors do not add up along a row.
                        model.XBorder = Math.Round(width3, 3);
                        model.YBorder = Math.Round(height2, 3);
                        model.IsTileVisible = true;
                        model.Text = main.Text;
                        model.NotifyTextChanged();

                        model = items.FirstOrDefault(o => o.TileId == modelIndex && o.TileGroup == main.TileGroup && o.IsMainTile == false);
                        
                        modelIndex++;
                        width3 = width3 + (firstWidth / width) + SpaceSize;
                    }

                    height2 = height2 + (firstHeight / height) + SpaceSize;
                    lineIndex++;
                }
            }

            // In the offset layout, odd rows move right by half a tile width; a tile 0.1 wide
            // gives a shift of 0.05. Row 0 takes the else branch, where lineIndex is 0, so it gets
            // no shift.
            if (index == 2)
            {
                while (height2 < 2.0)
                {
                    double width3 = -(width2 + SpaceSize) * 3;

                    if (lineIndex > 0)
                    {
                        double f = (lineIndex % 2) == 1 ? (firstWidth / width / 2) : 0;
                        width3 = main.XBorder + f;
                    }
                    else
                    {
                        double f = (lineIndex % 2) == 1 ? (firstWidth / width / 2) : 0;
                        width3 = main.XBorder + (firstWidth / width) + SpaceSize + f;
                    }

                    positionIndex++;

                    while (width3 < 2.0)
                    {
                        model.XBorder = Math.Round(width3, 3);
                        model.YBorder = Math.Round(height2, 3);
                        // Each placed tile moves into group Singleton.TileId. The next lookup
                        // still matches on main.TileGroup, so members not yet placed are still
                        // found.
                        model.TileGroup = Singleton.TileId;
                        model.IsTileVisible = true;
                        model.Text = main.Text;
                        model.NotifyTextChanged();

                        model = items.FirstOrDefault(o => o.TileId == modelIndex && o.TileGroup == main.TileGroup && o.IsMainTile == false);
                        
                        modelIndex++;
                        width3 = width3 + (firstWidth / width) + SpaceSize;
                    }

                    height2 = height2 + (firstHeight / height) + SpaceSize;
                    lineIndex++;
                }
            }

            UpdateImages();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does the same layout for the selected mark in the selected photo and uses the editor's
    /// SpaceSize. It starts two row steps up and one column step left, and it stops rows at 1.75
    /// and columns at 1.25. The start offsets divide by _imageInfo size, while the steps divide by
    /// the width and height arguments.
    /// </summary>
    public async Task AddTiledView(double width, double height, int index)
    {
        try
        {
            int modelIndex = 0;
            int positionIndex = 0;
            int lineIndex = 0;

            // Indexes the group's non-main members by TileId once, so each lookup is direct. When
            // two members share an id, the first in Models is kept, which matches FirstOrDefault
            // in AddTiledTask.
            Dictionary<int, ItemModel> itemsByTileId = new Dictionary<int, ItemModel>();
            int selectedGroup = SelectedModel.TileGroup;
            foreach (ItemModel item in SelectedPhoto.Models)
            {
                if (item.TileGroup == selectedGroup && !item.IsMainTile && !itemsByTileId.ContainsKey(item.TileId))
                {
                    itemsByTileId[item.TileId] = item;
                }
            }

            for (int i = 0; i < 512; i++)
            {
                if (itemsByTileId.TryGetValue(i, out ItemModel item) && item != null)
                {
                    item.IsTileVisible = false;
                }
            }

            // A missing id leaves model null; the loops below then throw on the next placement,
            // and the catch ends the layout.
            itemsByTileId.TryGetValue(modelIndex, out ItemModel model);

            // The editor spacing is written to the tiled marks of every group in the photo, not
            // only the selected group.
            for (int i = 0; i < SelectedPhoto.Models.Count; i++)
            {
                if (SelectedPhoto.Models[i].TileGroup > 0)
                {
                    SelectedPhoto.Models[i].SpaceSize = SpaceSize;
                }
            }
            
            modelIndex++;
            
            double angle = SelectedModel.Rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle));
            double sin = Math.Abs(Math.Sin(angle));
            double normalWidth = SelectedModel.Width;
            double normalHeight = SelectedModel.IsImage == true ? SelectedModel.Size : SelectedModel.Height;

            double firstWidth = (normalWidth * cos) + (normalHeight * sin);
            double firstHeight = (normalWidth * sin) + (normalHeight * cos);

            double width2 = (firstWidth) / _imageInfo.Width;

            // With firstHeight 100, _imageInfo.Height 1000 and SpaceSize 0.05, the first row sits
            // at -(0.1+0.05)*2 = -0.3, and the main tile goes there.
            double height2 = -((firstHeight / _imageInfo.Height) + SpaceSize) * 2;


            SelectedModel.YBorder = height2;
            SelectedModel.XBorder = -(width2 + SpaceSize) * 1;

            if (index == 1)
            {
                while (height2 < (1.75))
                {
                    double width3 = -(width2 + SpaceSize) * 1;
                    
                    if (lineIndex > 0)
                    {
                        width3 = SelectedModel.XBorder;
                    }
                    else
                    {
                        width3 = SelectedModel.XBorder + (firstWidth / width) +
                                 SpaceSize;
                    }
                    
                    positionIndex++;

                    while (width3 < (1.25))
                    {
                        model.XBorder = Math.Round(width3, 3);
                        model.YBorder = Math.Round(height2, 3);
                        model.IsTileVisible = true;
                        model.Text = SelectedModel.Text;
                        model.NotifyTextChanged();
                        itemsByTileId.TryGetValue(modelIndex, out model);

                        modelIndex++;
                        width3 = width3 + (firstWidth / width) + SpaceSize;
                    }

                    height2 = height2 + (firstHeight / height) + SpaceSize;
                    lineIndex++;
                }
            }

            // Same half-tile shift on odd rows as in AddTiledTask; placed tiles also move into
            // group Singleton.TileId.
            if (index == 2)
            {
                while (height2 < (1.75))
                {
                    double width3 = -(width2 + SpaceSize) * 3;
                    
                    if (lineIndex > 0)
                    {
                        double f = (lineIndex % 2) == 1 ? (firstWidth / width / 2) : 0;
                        width3 = SelectedModel.XBorder + f;
                    }
                    else
                    {
                        double f = (lineIndex % 2) == 1 ? (firstWidth / width / 2) : 0;
                        width3 = SelectedModel.XBorder + (firstWidth / width) + SpaceSize + f;
                    }
                    
                    positionIndex++;

                    while (width3 < (1.25))
                    {
                        model.XBorder = Math.Round(width3, 3);
                        model.YBorder = Math.Round(height2, 3);
                        model.TileGroup = Singleton.TileId;
                        model.IsTileVisible = true;
                        model.Text = SelectedModel.Text;
                        model.NotifyTextChanged();
                        itemsByTileId.TryGetValue(modelIndex, out model);
                        
                        modelIndex++;
                        width3 = width3 + (firstWidth / width) + SpaceSize;
                    }

                    height2 = height2 + (firstHeight / height) + SpaceSize;
                    lineIndex++;
                }
            }


            UpdateImages();
        }
        catch
        {
        }

    }
    
    /// <summary>
    /// Chooses the style file from the flags: both give BoldItalic.otf, neither gives Regular.otf,
    /// and one alone gives Bold.otf or Italic.otf.
    /// </summary>
    private async Task AddFont()
    {
        try
        {
            string style = "Regular.otf";
            if (SelectedModel.IsItalic && SelectedModel.IsBold)
            {
                style = "BoldItalic.otf";
            }
            else if (!SelectedModel.IsItalic && !SelectedModel.IsBold)
            {
                style = "Regular.otf";
            }
            else
            {
                if (SelectedModel.IsItalic)
                {
                    style = "Italic.otf";
                }
                if (SelectedModel.IsBold)
                {
                    style = "Bold.otf";
                }
            }

            // A mark with no font gets a built-in default, so the path building below always has a
            // name to use.
            if (SelectedModel.Font == null)
            {
                SelectedModel.Font = new TFont
                {
                    Name = "Serentina Script",
                    EmptyPath = "avares://WatermarkDesktop/Assets/Fonts/Serentina Script",
                };
            }
            
            AppPaths.FontFile(SelectedModel.Font.Name + $"/{style}");
            
            // The bold and italic toggles appear only when the font's folder has Bold.otf and
            // Italic.otf.
            if (!File.Exists(AppPaths.FontFile(SelectedModel.Font.Name + $"/Bold.otf")))
            {
                IsBoldVisible = false;
            }
            else
            {
                IsBoldVisible = true;
            }
            
            if (!File.Exists(AppPaths.FontFile(SelectedModel.Font.Name + $"/Italic.otf")))
            {
                IsItalicVisible = false;
            }
            else
            {
                IsItalicVisible = true;
            }
            
            // The style contains no "/", so Split(...).Last() returns the style itself. The file
            // check uses AppPaths, while the face loads from the app's avares assets with the same
            // folder and file name.
            if (File.Exists(AppPaths.FontFile(SelectedModel.Font.Name + $"/{style.Split("/").Last()}")))
            {
                // The "#" fragment holds the family name read from the file; Avalonia uses it to
                // pick the family inside the font file. Bold on font "X" gives
                // ".../Fonts/X/Bold.otf#<family name>".
                string realFontName = FontNames.FromFile(AppPaths.FontFile(SelectedModel.Font.Name + $"/{style.Split("/").Last()}"));
                string fullName = $"avares://WatermarkDesktop/Assets/Fonts/{SelectedModel.Font.Name}/{style}#{realFontName}";

                new FontFamily(fullName);

                // The face goes into a font object of this mark's own: the one it holds is the
                // font list's, shared by every mark in that font.
                SelectedModel.Font = new TFont { Name = SelectedModel.Font.Name, EmptyPath = SelectedModel.Font.EmptyPath };
                SelectedModel.Font.Path = new FontFamily(fullName);
                // FontFamily stores the style file name, for example "Bold.otf".
                SelectedModel.FontFamily = style;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same steps for a given mark, but without a default font, so a null Font throws into the
    /// catch. Path is written into the mark's existing TFont, so every mark that holds that same
    /// object gets the new face.
    /// </summary>
    public async Task AddFont(ItemModel model)
    {
        try
        {
            string style = "Regular.otf";
            if (model.IsItalic && model.IsBold)
            {
                style = "BoldItalic.otf";
            }
            else if (!model.IsItalic && !model.IsBold)
            {
                style = "Regular.otf";
            }
            else
            {
                if (model.IsItalic)
                {
                    style = "Italic.otf";
                }
                if (model.IsBold)
                {
                    style = "Bold.otf";
                }
            }
            
            AppPaths.FontFile(model.Font.Name + $"/{style}");
            
            if (!File.Exists(AppPaths.FontFile(model.Font.Name + $"/Bold.otf")))
            {
                IsBoldVisible = false;
            }
            else
            {
                IsBoldVisible = true;
            }
            
            if (!File.Exists(AppPaths.FontFile(model.Font.Name + $"/Italic.otf")))
            {
                IsItalicVisible = false;
            }
            else
            {
                IsItalicVisible = true;
            }

            if (File.Exists(AppPaths.FontFile(
                    model.Font.Name + $"/{style.Split("/").Last()}")))
            {
                string realFontName = FontNames.FromFile(AppPaths.FontFile(
                    model.Font.Name + $"/{style.Split("/").Last()}"));
                string fullName =
                    $"avares://WatermarkDesktop/Assets/Fonts/{model.Font.Name}/{style}#{realFontName}";

                new FontFamily(fullName);

                model.Font.Path = new FontFamily(fullName);
                model.FontFamily = style;
            }
        }
        catch
        {
        }
    }
}
