/*
 * Flat, serialisable copy of a watermark item made from an ItemModel. The constructor copies each
 * plain value, splits the colours into integer channels, and reads the gradient's first and last
 * stop on the UI thread. Color and SelectedGradient rebuild Avalonia values from those channels on
 * every read and are left out of JSON, so only the numbers are stored.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using System.Linq;
using System.Text.Json.Serialization;

namespace WatermarkDesktop.Models;

/// <summary>
/// The form a watermark item takes in the template files: plain values only, colours as R/G/B numbers and the
/// gradient as its first and last stop.
/// </summary>
public class CompactItemModel
{
    public float Size { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// Scale factors start at 1, and borders, tile group, tile id and tile index start at -1; JSON
    /// that omits a value keeps these defaults, since the parameterless constructor is used.
    /// </summary>
    public double XScaleCoff { get; set; } = 1;
    public double YScaleCoff { get; set; } = 1;
    public double XBorder { get; set; } = -1;
    public double YBorder { get; set; } = -1;
    public string Text { get; set; } = string.Empty;
    public bool IsDiagonal { get; set; }
    public double SpaceSize { get; set; }
    public TFontCompact Font { get; set; } = new TFontCompact();
    public string FontFamily { get; set; } = string.Empty;
    public float Transparency { get; set; }
    public int Rotation { get; set; }
    public bool IsImage { get; set; }
    public bool IsText { get; set; }
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool IsUnderline { get; set; }
    public string ImagePath { get; set; } = string.Empty;
    [JsonIgnore]
    public Color Color => Color.FromRgb(( byte ) ColorR, ( byte ) ColorG, ( byte ) ColorB);
    public VerticalWatermarkAlignment VAlignment { get; set; }
    public HorizontalWatermarkAlignment HAlignment { get; set; }
    /// <summary>
    /// Built from the two stored stops, top to bottom, each time it is read.
    /// </summary>
    [JsonIgnore]
    public LinearGradientBrush SelectedGradient => new LinearGradientBrush {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = new GradientStops
        {
            new GradientStop(Color.FromRgb(( byte ) ColorR1, ( byte ) ColorG1, ( byte ) ColorB1), 0),
            new GradientStop(Color.FromRgb(( byte ) ColorR2, ( byte ) ColorG2, ( byte ) ColorB2), 1)
        }
    };
    public bool IsGradientSelected { get; set; }
    public bool IsMainTile { get; set; }
    public bool IsTileVisible { get; set; }
    public int TileGroup { get; set; } = -1;
    public bool Switcher { get; set; }
    public bool IsVerticalCentered { get; set; }
    public bool IsHorizontalCentered { get; set; }
    public int TileId { get; set; } = -1;
    public string Base64Photo { get; set; } = string.Empty;
    public int TileIndex { get; set; } = -1;
    /// <summary>
    /// Text colour channels default to 255 each, the shadow channels to 25 each, and the blur
    /// radius to 10.
    /// </summary>
    public int ColorR { get; set; } = 255;
    public int ColorG { get; set; } = 255;
    public int ColorB { get; set; } = 255;
    public int ShadowColorR { get; set; } = 25;
    public int ShadowColorG { get; set; } = 25;
    public int ShadowColorB { get; set; } = 25;
    public int BlurRadius { get; set; } = 10;
    public double ShadowOpacity { get; set; }
    /// <summary>
    /// Gradient stop channels start at 0, so a model whose source had no stops yields a
    /// black-to-black gradient.
    /// </summary>
    public int ColorR1 { get; set; }
    public int ColorG1 { get; set; }
    public int ColorB1 { get; set; }
    public int ColorR2 { get; set; }
    public int ColorG2 { get; set; }
    public int ColorB2 { get; set; }

    public CompactItemModel()
    {
    }

    /// <summary>
    /// Copies an ItemModel field by field; the plain values are read on the calling thread, and
    /// only the gradient stops are read through the dispatcher.
    /// </summary>
    public CompactItemModel(ItemModel model)
    {
        Size = model.Size;
        Width = model.Width;
        Height = model.Height;
        XScaleCoff = model.XScaleCoff;
        YScaleCoff = model.YScaleCoff;
        XBorder = model.XBorder;
        YBorder = model.YBorder;
        Text = model.Text;
        IsDiagonal = model.IsDiagonal;
        SpaceSize = model.SpaceSize;
        // Only the font's Name and EmptyPath are kept; a null Font gives a compact font with both
        // null rather than an exception.
        Font = new TFontCompact { Name = model.Font?.Name, EmptyPath = model.Font?.EmptyPath };
        FontFamily = model.FontFamily;
        Transparency = model.Transparency;
        Rotation = model.Rotation;
        IsImage = model.IsImage;
        IsText = model.IsText;
        IsBold = model.IsBold;
        IsItalic = model.IsItalic;
        IsUnderline = model.IsUnderline;
        ImagePath = model.ImagePath;
        VAlignment = model.VAlignment;
        HAlignment = model.HAlignment;
        IsGradientSelected = model.IsGradientSelected;
        IsMainTile = model.IsMainTile;
        IsTileVisible = model.IsTileVisible;
        TileGroup = model.TileGroup;
        Switcher = model.Switcher;
        IsVerticalCentered = model.IsVerticalCentered;
        IsHorizontalCentered = model.IsHorizontalCentered;
        TileId = model.TileId;
        Base64Photo = model.Base64Photo;
        TileIndex = model.TileIndex;
        // Byte channels are widened to int, so the stored values lie in 0..255.
        ColorR = model.Color.R;
        ColorG = model.Color.G;
        ColorB = model.Color.B;
        ShadowColorR = model.ShadowColor.R;
        ShadowColorG = model.ShadowColor.G;
        ShadowColorB = model.ShadowColor.B;
        BlurRadius = model.BlurRadius;
        ShadowOpacity = model.ShadowOpacity;
        // The brush belongs to the UI thread; the saves make templates on a worker thread.
        if ( Dispatcher.UIThread.Invoke(() => model.SelectedGradient?.GradientStops.Select(s => s.Color).ToList()) is { Count: > 0 } stops ) {
            // A null gradient or one with no stops skips this block and leaves the stop channels
            // at 0. With a single stop, first and last are the same colour, so the stored gradient
            // is flat; with three stops the middle one is dropped.
            Color first = stops.First();
            Color last = stops.Last();
            ColorR1 = first.R;
            ColorG1 = first.G;
            ColorB1 = first.B;
            ColorR2 = last.R;
            ColorG2 = last.G;
            ColorB2 = last.B;
        }
    }
}
