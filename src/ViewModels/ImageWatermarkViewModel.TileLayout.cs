/*
 * Lays out a field of tile copies of a watermark item across the image. Both methods hide the
 * group's non-main tiles and copy the shared SpaceSize to every tiled item. They then take the
 * bounding box of the rotated source item and walk rows top to bottom and columns left to right.
 * Each slot gets normalized X/Y borders, visibility and text, and tiles are consumed in TileId
 * order 0, 1, 2, and so on. Layout 1 is a straight grid, and layout 2 shifts odd rows by half a
 * tile width. CreateTiledItem works from SelectedModel and SelectedPhoto, UpdateTiledItems from a
 * supplied list and its main tile, and both end with UpdateImages.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Model;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class ImageWatermarkViewModel : ViewModelBase
{
    /// <summary>
    /// The index value picks the pattern: 1 gives a grid and 2 gives a staggered layout. Any other
    /// value still hides tiles and refreshes, but places nothing. Width and height divide the
    /// rotated box size to give the step between tiles.
    /// </summary>
    private async Task CreateTiledItem(int index, double width, double height)
    {
        try
        {
            // modelIndex is the TileId of the next tile to fill; itemIndex counts the rows laid
            // out so far.
            var modelIndex = 0;
            var itemIndex = 0;
            var fColumnCount = 0;
            var tileGroup = SelectedModel.TileGroup;

            // TileId'ye göre hızlı erişim için dictionary
            var tileDict = new Dictionary<int, ItemModel>();
            foreach (var item in SelectedPhoto.Models)
            {
                // The first item seen for each TileId wins, so duplicates never overwrite it. The
                // main tile is left out, so the layout loops never move it.
                if (item.TileGroup == tileGroup && !item.IsMainTile && !tileDict.ContainsKey(item.TileId))
                {
                    tileDict[item.TileId] = item;
                }
            }

            // Reset visibility
            for (var i = 0; i < 512; i++)
            {
                if (tileDict.TryGetValue(i, out var item) && item != null)
                {
                    item.IsTileVisible = false;
                }
            }

            // Tile 0 fills the first slot. If the group has no tile 0, the method returns further
            // down before any layout or UpdateImages call.
            tileDict.TryGetValue(modelIndex, out var m);

            // Update space sizes
            for (var i = 0; i < SelectedPhoto.Models.Count; i++)
            {
                if (SelectedPhoto.Models[i].TileGroup > 0)
                {
                    SelectedPhoto.Models[i].SpaceSize = SpaceSize;
                }
            }

            modelIndex++;

            if (m == null)
                return;


            // This builds the rotated bounding box. Take a 100x40 item at 30°: cos ≈ 0.866 and sin
            // = 0.5, so newWidth ≈ 100·0.866 + 40·0.5 ≈ 106.6 and newHeight ≈ 100·0.5 + 40·0.866 ≈
            // 84.6.
            var radians = SelectedModel.Rotation * (Math.PI / 180);
            var cosAngle = Math.Abs(Math.Cos(radians));
            var sinAngle = Math.Abs(Math.Sin(radians));
            var selectedWidth = SelectedModel.Width;
            // For image items, Size stands in for the height.
            var selectedHeight = SelectedModel.IsImage ? SelectedModel.Size : SelectedModel.Height;
            var newWidth = selectedWidth * cosAngle + selectedHeight * sinAngle;
            var newHeight = selectedWidth * sinAngle + selectedHeight * cosAngle;
            // These start offsets divide by the _imageInfo dimensions, not by the width and height
            // parameters. The results are written back to SelectedModel, so every later row
            // restarts from the same XBorder.
            var xBorderMove = (newWidth / _imageInfo.Width);
            var yBorderMove = (newHeight / _imageInfo.Height) + SpaceSize;
            // Negative starts push the first row and column past the top-left edge. For example,
            // with newHeight/imageHeight = 0.1, newWidth/imageWidth = 0.15 and SpaceSize 0.02,
            // YBorder = -0.24 and XBorder = -0.17.
            double yBorder = SelectedModel.YBorder = -(yBorderMove) * 2;
            double xBorder = SelectedModel.XBorder = -(xBorderMove + SpaceSize) * 1;

            if (index == 1)
            {
                // Rows continue while yBorder is below 1.75, and columns while xBorderLocal is
                // below 1.25, both in image-relative units.
                while (yBorder < 1.75)
                {
                    double xBorderLocal;
                    // The first row starts one step to the right of XBorder; later rows start at
                    // XBorder itself.
                    if (itemIndex > 0)
                    {
                        xBorderLocal = SelectedModel.XBorder;
                    }
                    else
                    {
                        xBorderLocal = SelectedModel.XBorder + (newWidth / width) + SpaceSize;
                    }

                    fColumnCount++;

                    while (xBorderLocal < 1.25)
                    {
                        // Borders are rounded to three decimals before they are stored.
                        m.XBorder = Math.Round(xBorderLocal, 3);
                        m.YBorder = Math.Round(yBorder, 3);
                        m.IsTileVisible = true;
                        m.TileGroup = tileGroup;
                        m.Text = SelectedModel.Text;
                        m.NotifyTextChanged(); // toplu özellikler için PropertyChanged bildir
                        // Each placement uses one TileId, so ids map to slots row by row. A
                        // missing id leaves m null for the next slot.
                        tileDict.TryGetValue(modelIndex, out m);
                        modelIndex++;
                        // The step is newWidth/width + SpaceSize. With newWidth 106.6, width 1000
                        // and SpaceSize 0.02 it is about 0.1266, so from -0.17 the next columns
                        // land near -0.043, 0.083 and onward up to 1.25.
                        xBorderLocal += (newWidth / width) + SpaceSize;
                    }

                    yBorder += (newHeight / height) + SpaceSize;
                    itemIndex++;
                }
            }
            else if (index == 2)
            {
                while (yBorder < 1.75)
                {
                    double xBorderLocal;
                    if (itemIndex > 0)
                    {
                        // Odd rows (itemIndex 1, 3, …) shift right by half a tile width. The else
                        // branch runs only for itemIndex 0, so its extra is always 0.
                        var extra = itemIndex % 2 == 1 ? (newWidth / width) / 2 : 0;
                        xBorderLocal = SelectedModel.XBorder + extra;
                    }
                    else
                    {
                        var extra = itemIndex % 2 == 1 ? (newWidth / width) / 2 : 0;
                        xBorderLocal = SelectedModel.XBorder + (newWidth / width) + SpaceSize + extra;
                    }

                    fColumnCount++;

                    while (xBorderLocal < 1.25)
                    {
                        m.XBorder = Math.Round(xBorderLocal, 3);
                        m.YBorder = Math.Round(yBorder, 3);
                        m.TileGroup = tileGroup;
                        m.IsTileVisible = true;
                        m.Text = SelectedModel.Text;
                        m.NotifyTextChanged(); // toplu özellikler için PropertyChanged bildir
                        tileDict.TryGetValue(modelIndex, out m);
                        modelIndex++;
                        xBorderLocal += (newWidth / width) + SpaceSize;
                    }

                    yBorder += (newHeight / height) + SpaceSize;
                    itemIndex++;
                }
            }

            // This is reached only when tile 0 existed, after every slot has been assigned.
            UpdateImages();
        }
        catch { }
    }

    /// <summary>
    /// Same two patterns for a given item list, anchored to its main tile. The start offsets are
    /// three steps up and left, measured against the width and height parameters, and both limits
    /// are 2.
    /// </summary>
    private async Task UpdateTiledItems(List<ItemModel> items, int index, double width, double height)
    {
        try
        {
            var mainItem = items.FirstOrDefault(o => o.IsMainTile);
            var modelIndex = 0;
            var fColumnCount = 0;
            var itemIndex = 0;

            // Reset visibility
            for (var i = 0; i < 512; i++)
            {
                // Each id scans the whole list, so the reset costs up to 512 passes over items.
                var tile = items.FirstOrDefault(o => o.TileId == i && o.TileGroup == mainItem.TileGroup && !o.IsMainTile);
                if (tile != null)
                {
                    tile.IsTileVisible = false;
                }
            }

            var m = items.FirstOrDefault(o => o.TileId == modelIndex && o.TileGroup == mainItem.TileGroup && !o.IsMainTile);

            // Update space sizes
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].TileGroup > 0)
                {
                    items[i].SpaceSize = SpaceSize;
                }
            }

            modelIndex++;

            var radians = mainItem.Rotation * (Math.PI / 180);
            var cosAngle = Math.Abs(Math.Cos(radians));
            var sinAngle = Math.Abs(Math.Sin(radians));
            var selectedWidth = mainItem.Width;
            var selectedHeight = mainItem.IsImage ? mainItem.Size : mainItem.Height;
            var newWidth = selectedWidth * cosAngle + selectedHeight * sinAngle;
            var newHeight = selectedWidth * sinAngle + selectedHeight * cosAngle;
            var xBorderMove = newWidth / width;
            // Taking newHeight/height = 0.1, newWidth/width = 0.15 and SpaceSize 0.02 gives
            // YBorder = -0.36 and XBorder = -0.51.
            double yBorder = mainItem.YBorder = -((newHeight / height) + SpaceSize) * 3;
            mainItem.XBorder = -(xBorderMove + SpaceSize) * 3;

            if (index == 1)
            {
                while (yBorder < 2)
                {
                    double xBorderLocal;
                    if (itemIndex > 0)
                    {
                        xBorderLocal = mainItem.XBorder;
                    }
                    else
                    {
                        xBorderLocal = mainItem.XBorder + (newWidth / width) + SpaceSize;
                    }

                    fColumnCount++;

                    // Columns stop at 2 here, against 1.25 in CreateTiledItem.
                    while (xBorderLocal < 2)
                    {
                        m.XBorder = Math.Round(xBorderLocal, 3);
                        m.YBorder = Math.Round(yBorder, 3);
                        m.IsTileVisible = true;
                        m.Text = mainItem.Text;
                        m.NotifyTextChanged();
                        m = items.FirstOrDefault(o => o.TileId == modelIndex && o.TileGroup == mainItem.TileGroup && !o.IsMainTile);
                        modelIndex++;
                        xBorderLocal += (newWidth / width) + SpaceSize;
                    }

                    yBorder += (newHeight / height) + SpaceSize;
                    itemIndex++;
                }
            }
            else if (index == 2)
            {
                while (yBorder < 2)
                {
                    double xBorderLocal;
                    if (itemIndex > 0)
                    {
                        var extra = itemIndex % 2 == 1 ? (newWidth / width) / 2 : 0;
                        xBorderLocal = mainItem.XBorder + extra;
                    }
                    else
                    {
                        var extra = itemIndex % 2 == 1 ? (newWidth / width) / 2 : 0;
                        xBorderLocal = mainItem.XBorder + (newWidth / width) + SpaceSize + extra;
                    }

                    fColumnCount++;

                    while (xBorderLocal < 2)
                    {
                        m.XBorder = Math.Round(xBorderLocal, 3);
                        m.YBorder = Math.Round(yBorder, 3);
                        // Only layout 2 reassigns TileGroup, here to Singleton.TileId. The next
                        // lookup still filters by mainItem.TileGroup.
                        m.TileGroup = Singleton.TileId;
                        m.IsTileVisible = true;
                        m.Text = mainItem.Text;
                        m.NotifyTextChanged();
                        m = items.FirstOrDefault(o => o.TileId == modelIndex && o.TileGroup == mainItem.TileGroup && !o.IsMainTile);
                        modelIndex++;
                        xBorderLocal += (newWidth / width) + SpaceSize;
                    }

                    yBorder += (newHeight / height) + SpaceSize;
                    itemIndex++;
                }
            }

            // UpdateImages runs after the loops, whichever index was given.
            UpdateImages();
        }
        catch { }
    }
}
